/*
 * Keeps per-element cloud sync state, the last known server revision and update time, as an
 * extensible-storage entity on a Revit element. Read returns zero and empty values whenever the
 * schema, the entity or a read is unavailable. Write replaces the entity and, because SetEntity
 * changes the model, needs the caller to have a transaction open.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace JALNOTIA
{
    internal sealed class JalnotiaCloudElementState
    {
        public long ServerRevision;
        public string UpdatedAtUtc = "";
    }

    internal static class JalnotiaCloudElementStorage
    {
        private static readonly Guid SchemaGuid = new Guid("F9B08DD7-5F77-407B-B153-D9677194326F");

        internal static JalnotiaCloudElementState Read(Element element)
        {
            var state = new JalnotiaCloudElementState();
            if (element == null) return state;
            try
            {
                var schema = Schema.Lookup(SchemaGuid);
                if (schema == null) return state;
                var entity = element.GetEntity(schema);
                if (!entity.IsValid()) return state;
                // The schema field is an int, widened here to long. Any exception in this block is
                // swallowed, leaving the values already read.
                state.ServerRevision = entity.Get<int>(schema.GetField("ServerRevision"));
                state.UpdatedAtUtc = entity.Get<string>(schema.GetField("UpdatedAtUtc")) ?? "";
            }
            catch
            {
            }
            return state;
        }

        internal static void Write(Element element, long serverRevision, string updatedAtUtc)
        {
            if (element == null) return;
            var schema = GetOrCreateSchema();
            var entity = new Entity(schema);
            // Fits the long revision into the int field: 3,000,000,000 becomes 2,147,483,647, -5
            // becomes 0, and 42 stays 42.
            int clampedRevision = serverRevision > int.MaxValue
                ? int.MaxValue
                : (int)Math.Max(0, serverRevision);
            entity.Set(schema.GetField("ServerRevision"), clampedRevision);
            entity.Set(schema.GetField("UpdatedAtUtc"), updatedAtUtc ?? "");
            element.SetEntity(entity);
        }

        private static Schema GetOrCreateSchema()
        {
            var existing = Schema.Lookup(SchemaGuid);
            if (existing != null) return existing;

            var builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName("JALNOTIA_Cloud_Element_v1");
            builder.SetDocumentation("JALNOTIA Cloud optimistic concurrency state.");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField("ServerRevision", typeof(int));
            builder.AddSimpleField("UpdatedAtUtc", typeof(string));
            return builder.Finish();
        }
    }
}
