// Stand-in for Revit's API (RevitAPI.dll): extensible storage. Schemas finished in this process are
// registered by GUID, as Revit keeps them in memory; elements keep one entity per schema.
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel
    {
        Public = 1,
        Vendor = 2,
        Application = 3
    }

    public class Field
    {
        internal Field(string fieldName, Type valueType, string documentation)
        {
            FieldName = fieldName;
            ValueType = valueType;
            Documentation = documentation;
        }

        public string FieldName { get; }
        public Type ValueType { get; }
        public string Documentation { get; }

        // The value a field holds before anything is set: Revit's empty string, invalid id or zero.
        internal object DefaultValue()
        {
            if (ValueType == typeof(string))
                return string.Empty;
            if (ValueType == typeof(ElementId))
                return ElementId.InvalidElementId;
            return ValueType.IsValueType ? Activator.CreateInstance(ValueType) : null;
        }
    }

    public class FieldBuilder
    {
        internal FieldBuilder(string fieldName, Type valueType)
        {
            FieldName = fieldName;
            ValueType = valueType;
        }

        internal string FieldName { get; }
        internal Type ValueType { get; }
        internal string Documentation { get; private set; }

        public FieldBuilder SetDocumentation(string documentation)
        {
            Documentation = documentation;
            return this;
        }
    }

    public class Schema
    {
        static readonly Dictionary<Guid, Schema> registry = new Dictionary<Guid, Schema>();
        readonly List<Field> fields;

        internal Schema(Guid guid, string schemaName, string vendorId, AccessLevel readAccessLevel, AccessLevel writeAccessLevel, IEnumerable<Field> fields)
        {
            GUID = guid;
            SchemaName = schemaName;
            VendorId = vendorId;
            ReadAccessLevel = readAccessLevel;
            WriteAccessLevel = writeAccessLevel;
            this.fields = fields.ToList();
        }

        public Guid GUID { get; }
        public string SchemaName { get; }
        public string VendorId { get; }
        public AccessLevel ReadAccessLevel { get; }
        public AccessLevel WriteAccessLevel { get; }

        public static Schema Lookup(Guid guid)
        {
            lock (registry)
                return registry.TryGetValue(guid, out Schema schema) ? schema : null;
        }

        public Field GetField(string fieldName) => fields.FirstOrDefault(f => f.FieldName == fieldName);

        // Registers the schema; an identical one built again under the same GUID is the same schema.
        internal static Schema Register(Schema schema)
        {
            lock (registry)
            {
                if (registry.TryGetValue(schema.GUID, out Schema existing))
                {
                    bool same = existing.fields.Count == schema.fields.Count
                        && existing.fields.Zip(schema.fields).All(p => p.First.FieldName == p.Second.FieldName && p.First.ValueType == p.Second.ValueType);
                    if (!same)
                        throw new Exceptions.InvalidOperationException($"A different schema with the GUID {schema.GUID} already exists.");
                    return existing;
                }
                registry[schema.GUID] = schema;
                return schema;
            }
        }
    }

    public class SchemaBuilder
    {
        readonly Guid guid;
        readonly List<FieldBuilder> fields = new List<FieldBuilder>();
        string schemaName;
        string vendorId;
        AccessLevel readAccessLevel = AccessLevel.Public;
        AccessLevel writeAccessLevel = AccessLevel.Public;

        public SchemaBuilder(Guid guid)
        {
            this.guid = guid;
        }

        public SchemaBuilder SetSchemaName(string schemaName)
        {
            this.schemaName = schemaName;
            return this;
        }

        public SchemaBuilder SetReadAccessLevel(AccessLevel readAccessLevel)
        {
            this.readAccessLevel = readAccessLevel;
            return this;
        }

        public SchemaBuilder SetWriteAccessLevel(AccessLevel writeAccessLevel)
        {
            this.writeAccessLevel = writeAccessLevel;
            return this;
        }

        public SchemaBuilder SetVendorId(string vendorId)
        {
            this.vendorId = vendorId;
            return this;
        }

        /// <summary>
        /// Any type is accepted here, while Revit allows only its supported field value types and
        /// throws for others.
        /// </summary>
        public FieldBuilder AddSimpleField(string fieldName, Type fieldType)
        {
            if (fields.Any(f => f.FieldName == fieldName))
                throw new Exceptions.ArgumentException($"The schema already has a field named \"{fieldName}\".");
            var field = new FieldBuilder(fieldName, fieldType);
            fields.Add(field);
            return field;
        }

        public Schema Finish()
        {
            // Only a missing or empty name is refused here; Revit also checks the form of the
            // schema name and vendor id, and needs a vendor id when either access level is Vendor
            // or Application.
            if (string.IsNullOrEmpty(schemaName))
                throw new Exceptions.InvalidOperationException("The schema has no name.");
            var schema = new Schema(guid, schemaName, vendorId, readAccessLevel, writeAccessLevel,
                fields.Select(f => new Field(f.FieldName, f.ValueType, f.Documentation)));
            return Schema.Register(schema);
        }
    }

    public class Entity
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        // An invalid entity, as Element.GetEntity gives where none is stored.
        public Entity()
        {
        }

        public Entity(Schema schema)
        {
            Schema = schema;
        }

        public Schema Schema { get; }

        public bool IsValid() => Schema != null;

        public FieldType Get<FieldType>(string fieldName)
        {
            Field field = RequireField<FieldType>(fieldName);
            return values.TryGetValue(fieldName, out object value) ? (FieldType)value : (FieldType)field.DefaultValue();
        }

        public void Set<FieldType>(string fieldName, FieldType value)
        {
            RequireField<FieldType>(fieldName);
            values[fieldName] = value;
        }

        internal Entity Copy()
        {
            var copy = new Entity(Schema);
            foreach (var pair in values)
                copy.values[pair.Key] = pair.Value;
            return copy;
        }

        Field RequireField<FieldType>(string fieldName)
        {
            if (!IsValid())
                throw new Exceptions.InvalidOperationException("The entity is not valid.");
            Field field = Schema.GetField(fieldName)
                ?? throw new Exceptions.ArgumentException($"The name \"{fieldName}\" matches no field in this Entity's Schema.");
            if (field.ValueType != typeof(FieldType))
                throw new Exceptions.ArgumentException($"Requested type {typeof(FieldType).Name} does not match the field type {field.ValueType.Name}.");
            return field;
        }
    }
}
