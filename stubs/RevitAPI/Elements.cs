// Stand-in for Revit's API (RevitAPI.dll): elements, their ids, categories and parameters, the
// element collector and moving elements.
using System.Collections;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_GenericModel = -2000100,
        OST_Planting = -2000101,
        OST_Topography = -2000102,
        OST_Toposolid = -2000103,
        OST_Levels = -2000104,
        OST_Materials = -2000105,
        OST_Views = -2000106,
        OST_IOSModelGroups = -2000107,
        OST_ProjectInformation = -2000108
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        ALL_MODEL_INSTANCE_COMMENTS = -1010100,
        GENERIC_HEIGHT = -1010101,
        TOPOGRAPHY_ELEVATION = -1010102,
        TOPOSOLID_HEIGHTABOVELEVEL_PARAM = -1010103,
        TOPOSURFACE_LEVEL_OFFSET_PARAM = -1010104
    }

    internal enum StorageType
    {
        None = 0,
        Integer = 1,
        Double = 2,
        String = 3,
        ElementId = 4
    }

    public class ElementId : IEquatable<ElementId>
    {
        public ElementId(long id)
        {
            Value = id;
        }

        public ElementId(BuiltInCategory id) : this((long)id) { }

        public long Value { get; }

        public static ElementId InvalidElementId { get; } = new ElementId(-1);

        public bool Equals(ElementId other) => other is not null && Value == other.Value;

        public override bool Equals(object obj) => Equals(obj as ElementId);

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => Value.ToString();

        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public class Category
    {
        internal Category(BuiltInCategory category, string name)
        {
            Id = new ElementId(category);
            Name = name;
            BuiltInCategory = category;
        }

        public ElementId Id { get; }
        internal string Name { get; }
        internal BuiltInCategory BuiltInCategory { get; }
    }

    public class Categories
    {
        readonly Dictionary<BuiltInCategory, Category> categories = new Dictionary<BuiltInCategory, Category>
        {
            { BuiltInCategory.OST_GenericModel, new Category(BuiltInCategory.OST_GenericModel, "Generic Models") },
            { BuiltInCategory.OST_Planting, new Category(BuiltInCategory.OST_Planting, "Planting") },
            { BuiltInCategory.OST_Topography, new Category(BuiltInCategory.OST_Topography, "Topography") },
            { BuiltInCategory.OST_Toposolid, new Category(BuiltInCategory.OST_Toposolid, "Toposolid") },
            { BuiltInCategory.OST_Levels, new Category(BuiltInCategory.OST_Levels, "Levels") },
            { BuiltInCategory.OST_Materials, new Category(BuiltInCategory.OST_Materials, "Materials") },
            { BuiltInCategory.OST_Views, new Category(BuiltInCategory.OST_Views, "Views") },
            { BuiltInCategory.OST_IOSModelGroups, new Category(BuiltInCategory.OST_IOSModelGroups, "Model Groups") },
            { BuiltInCategory.OST_ProjectInformation, new Category(BuiltInCategory.OST_ProjectInformation, "Project Information") }
        };

        internal Categories() { }

        public Category get_Item(BuiltInCategory categoryId) => categories.TryGetValue(categoryId, out Category category) ? category : null;
    }

    public class Settings
    {
        internal Settings() { }

        public Categories Categories { get; } = new Categories();
    }

    public class Parameter
    {
        readonly Element element;
        object value;

        internal Parameter(Element element, StorageType storageType)
        {
            this.element = element;
            StorageType = storageType;
        }

        internal StorageType StorageType { get; }

        /// <summary>
        /// IsReadOnly is never set here, so it is always false and Set refuses nothing on that
        /// ground, while Revit reports true for read-only parameters and will not change them.
        /// </summary>
        public bool IsReadOnly { get; }

        public bool Set(double value) => Store(StorageType.Double, value);

        public bool Set(string value) => Store(StorageType.String, value);

        public bool Set(ElementId value) => Store(StorageType.ElementId, value);

        public double AsDouble() => value is double number ? number : 0;

        public string AsString() => value as string;

        public ElementId AsElementId() => value as ElementId ?? ElementId.InvalidElementId;

        // Like Revit, a value of another storage type is refused with false.
        bool Store(StorageType type, object newValue)
        {
            if (type != StorageType)
                return false;
            object old = value;
            element.Document.Record(() => value = old);
            value = newValue;
            return true;
        }

        internal Parameter CopyFor(Element owner) => new Parameter(owner, StorageType) { value = value };
    }

    public class Element
    {
        Dictionary<BuiltInParameter, Parameter> parameters = new Dictionary<BuiltInParameter, Parameter>();
        Dictionary<Guid, Entity> entities = new Dictionary<Guid, Entity>();
        ElementId typeId = ElementId.InvalidElementId;

        // The comments parameter every model instance carries.
        internal static readonly (BuiltInParameter, StorageType)[] InstanceParameters =
        {
            (BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String)
        };

        internal Element(Document document, BuiltInCategory category = BuiltInCategory.INVALID)
        {
            Document = document;
            Category = document.Settings.Categories.get_Item(category);
        }

        public ElementId Id { get; internal set; }

        public string UniqueId { get; internal set; }

        public Document Document { get; }

        public virtual string Name { get; set; } = string.Empty;

        public Category Category { get; internal set; }

        public bool Pinned { get; set; }

        public bool IsValidObject => Document.Contains(this);

        public ElementId GetTypeId() => typeId;

        /// <summary>
        /// Any id is taken here without checking that it names a type that fits the element, a
        /// check Revit makes before it changes the type.
        /// </summary>
        public ElementId ChangeTypeId(ElementId typeId)
        {
            this.typeId = typeId;
            return Id;
        }

        // A parameter of the built-in kinds this element carries, holding what was last set; null for
        // any other kind.
        public Parameter get_Parameter(BuiltInParameter parameterId)
        {
            if (parameters.TryGetValue(parameterId, out Parameter parameter))
                return parameter;
            foreach (var (id, storageType) in ParameterKinds)
            {
                if (id == parameterId)
                    return parameters[id] = new Parameter(this, storageType);
            }
            return null;
        }

        public virtual GeometryElement get_Geometry(Options options) => null;

        // The box around the element's geometry or points, or null where it has none.
        public BoundingBoxXYZ get_BoundingBox(View view) => BoundingBoxXYZ.Around(GeometryPoints);

        /// <summary>
        /// No read access level or vendor is checked here, unlike Revit, which refuses entities of
        /// a schema the calling add-in may not read.
        /// </summary>
        public Entity GetEntity(Schema schema)
        {
            return entities.TryGetValue(schema.GUID, out Entity entity) ? entity.Copy() : new Entity();
        }

        /// <summary>
        /// Neither the schema's write access level nor its vendor is checked here, while Revit
        /// refuses to store entities of a schema the calling add-in may not write.
        /// </summary>
        public void SetEntity(Entity entity)
        {
            if (!entity.IsValid())
                throw new Exceptions.ArgumentException("The entity is not valid.");
            Guid key = entity.Schema.GUID;
            entities.TryGetValue(key, out Entity old);
            Document.Record(() => RestoreEntity(key, old));
            entities[key] = entity.Copy();
        }

        public bool DeleteEntity(Schema schema)
        {
            if (!entities.TryGetValue(schema.GUID, out Entity old))
                return false;
            Document.Record(() => RestoreEntity(schema.GUID, old));
            entities.Remove(schema.GUID);
            return true;
        }

        void RestoreEntity(Guid key, Entity entity)
        {
            if (entity == null)
                entities.Remove(key);
            else
                entities[key] = entity;
        }

        internal virtual IEnumerable<(BuiltInParameter, StorageType)> ParameterKinds => Array.Empty<(BuiltInParameter, StorageType)>();

        internal virtual IEnumerable<XYZ> GeometryPoints => get_Geometry(new Options())?.Points ?? Enumerable.Empty<XYZ>();

        // Elements Revit deletes along with this one.
        internal virtual IEnumerable<Element> Dependents => Enumerable.Empty<Element>();

        internal virtual void Move(XYZ translation)
        {
            throw new Exceptions.ArgumentException($"The element {Id} cannot be moved.");
        }

        // A copy with its own parameters and storage, not yet in the document.
        internal virtual Element CopyElement()
        {
            var copy = (Element)MemberwiseClone();
            copy.Id = null;
            copy.UniqueId = null;
            copy.parameters = parameters.ToDictionary(p => p.Key, p => p.Value.CopyFor(copy));
            copy.entities = entities.ToDictionary(e => e.Key, e => e.Value.Copy());
            return copy;
        }
    }

    public class ElementType : Element
    {
        internal ElementType(Document document, BuiltInCategory category = BuiltInCategory.INVALID) : base(document, category) { }

        public ElementType Duplicate(string name)
        {
            var copy = (ElementType)CopyElement();
            copy.Name = name;
            return Document.AddElement(copy);
        }
    }

    public class ElementSet : IEnumerable
    {
        readonly List<Element> elements = new List<Element>();

        public bool Insert(Element element)
        {
            if (elements.Contains(element))
                return false;
            elements.Add(element);
            return true;
        }

        public IEnumerator GetEnumerator() => elements.GetEnumerator();
    }

    public abstract class Location
    {
    }

    public class LocationPoint : Location
    {
        internal LocationPoint(XYZ point)
        {
            Point = point;
        }

        public XYZ Point { get; internal set; }
    }

    public abstract class ElementFilter
    {
        internal abstract bool Passes(Element element);
    }

    // Passes elements of the class or of a class derived from it.
    public class ElementClassFilter : ElementFilter
    {
        readonly Type type;

        public ElementClassFilter(Type type)
        {
            this.type = type;
        }

        internal override bool Passes(Element element) => type.IsInstanceOfType(element);
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        readonly Document document;
        readonly List<Func<Element, bool>> filters = new List<Func<Element, bool>>();

        public FilteredElementCollector(Document document)
        {
            this.document = document;
        }

        public FilteredElementCollector OfClass(Type type) => WherePasses(new ElementClassFilter(type));

        public FilteredElementCollector OfCategory(BuiltInCategory category)
        {
            filters.Add(e => e.Category != null && e.Category.BuiltInCategory == category);
            return this;
        }

        public FilteredElementCollector WherePasses(ElementFilter filter)
        {
            filters.Add(filter.Passes);
            return this;
        }

        public IList<Element> ToElements() => this.ToList();

        /// <summary>
        /// With no filter added this yields every element of the document, while Revit throws when
        /// a collector without any filter is iterated or its elements are extracted.
        /// </summary>
        public IEnumerator<Element> GetEnumerator()
        {
            return document.Elements.Where(e => filters.All(f => f(e))).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class ElementTransformUtils
    {
        public static void MoveElements(Document document, ICollection<ElementId> elementsToMove, XYZ translation)
        {
            var elements = elementsToMove.Select(id => document.GetElement(id)
                ?? throw new Exceptions.ArgumentException($"The element {id} does not exist in the document.")).ToList();
            foreach (var element in elements)
            {
                element.Move(translation);
                document.Record(() => element.Move(-translation));
            }
        }
    }
}
