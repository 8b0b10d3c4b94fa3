using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using System;
using System.Linq;

namespace WelraDex
{
    /// <summary>
    /// Stores per-project WelraDex values on a Revit element through extensible storage, reading
    /// a V1 schema as a fallback and moving its data to V2 on the first write.
    /// </summary>
    public static class WelraDexStorage
    {
        private const string VendorId = "zalnotro";
        private const string SchemaGuid_V1 = "d68d6425-1b96-41dc-8729-4646d2350782";
        private const string SchemaGuid_V2 = "e79e7536-2c07-42ed-9830-5757e3461893";

        /// <summary>
        /// Lazy so the schema is looked up or built once per session, on first use, when a document
        /// is open.
        /// </summary>
        private static readonly Lazy<Schema> _PMSchemaV2 = new Lazy<Schema>(() => GetSchema());


        private static Schema GetSchemaV1()
        {
            return Schema.Lookup(new Guid(SchemaGuid_V1));
        }

        private static Schema PMSchema => _PMSchemaV2.Value;

        /// <summary>
        /// Schema.Lookup returns null if no loaded document has registered this GUID, so the schema
        /// is built here; field names and types must never change under the same GUID.
        /// </summary>
        private static Schema GetSchema()
        {
            var schemaGuid = new Guid(SchemaGuid_V2);
            var schema = Schema.Lookup(schemaGuid);

            if (schema == null)
            {
                var builder = new SchemaBuilder(schemaGuid);

                builder.SetSchemaName("WelraDexSchema_V2");
                builder.SetReadAccessLevel(AccessLevel.Public);
                // Vendor write access means only an add-in whose vendor id matches VendorId can
                // write entities of this schema.
                builder.SetWriteAccessLevel(AccessLevel.Vendor);
                builder.SetVendorId(VendorId);

                // V1 fields

                builder.AddSimpleField(StorageParameters.IsGeoLocated, typeof(bool)).SetDocumentation(
                  "Determines whether a location has been geo-located.");

                // V2 fields

                builder.AddSimpleField(StorageParameters.TargetTopoID, typeof(string)).SetDocumentation(
                    "Element ID of the users most recent target topo for this project.");

                builder.AddSimpleField(StorageParameters.ImageryFolder, typeof(string)).SetDocumentation(
                    "The folder to save imagery files to.");

                schema = builder.Finish();
            }

            return schema;
        }

        /// <summary>
        /// Returns default(T) for a null or deleted element, or when neither schema holds the data;
        /// reading V1 also needs the key to exist there, since V1 has fewer fields.
        /// </summary>
        public static T ReadData<T>(this Element element, string key)
        {
            if (element == null || !element.IsValidObject)
                return default(T);

            var entity = element.GetEntity(PMSchema);

            // Is the data on the latest schema?

            if (entity.IsValid())
                return entity.Get<T>(key);

            // Is the V1 schema populated?

            var schemaV1 = GetSchemaV1();

            if (schemaV1 != null)
            {
                entity = element.GetEntity(schemaV1);

                // V1 only knows IsGeoLocation, so asking for TargetTopoID or ImageryFolder against
                // it would throw without the field check.
                if (entity.IsValid() && schemaV1.GetField(key) != null)
                {
                    return entity.Get<T>(key);
                }
            }

            return default(T);
        }

        /// <summary>
        /// Must run inside an open transaction. T must match the field type declared in GetSchema,
        /// or Entity.Set throws.
        /// </summary>
        public static void WriteData<T>(this Element element, string key, T inputValue)
        {
            var schemaV1 = GetSchemaV1();

            // Load V1 entity if it exists

            var prevEntity = schemaV1 != null ? element.GetEntity(schemaV1) : null;

            // If the entity isn't populated - create it

            var entity = element.GetEntity(PMSchema);

            // A fresh V2 entity is seeded from V1 so that writing one key does not lose
            // IsGeoLocation.
            if (!entity.IsValid())
            {
                entity = new Entity(PMSchema);

                if (prevEntity != null && prevEntity.IsValid())
                {
                    // First copy the old data over

                    var isGeoLocated = prevEntity.Get<bool>(StorageParameters.IsGeoLocated);

                    entity.Set<bool>(StorageParameters.IsGeoLocated, isGeoLocated);
                }
            }

            // Set the entity value

            entity.Set<T>(key, inputValue);

            // Saving V2 first means the V1 data is dropped only after its value has been copied
            // into the stored V2 entity.
            element.SetEntity(entity);

            // Remove V1 entity if it exists

            if (prevEntity != null && prevEntity.IsValid())
            {
                // After this the element holds only V2, and later reads never reach the fallback.
                element.DeleteEntity(schemaV1);
            }
        }
    }
}
