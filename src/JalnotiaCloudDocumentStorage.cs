/*
 * Stores a model's cloud connection settings as one extensible-storage entity on the document's
 * Project Information element. The settings are project id, key and name, model key, discipline
 * and the last pull time. Read never throws: when the schema, entity or a field is missing, it
 * falls back to defaults and supplies a model key. Write replaces the whole entity, opens its own
 * transaction only when the document is not already modifiable, and wraps the change in
 * OpeningChangeMonitor's begin/end internal-update calls. DefaultProjectKey and DefaultProjectName
 * derive starting values from Project Information, falling back to the document title.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace JALNOTIA
{
    /// <summary>
    /// Holds the plain values read from or written to storage. New instances have empty strings and
    /// discipline "openings".
    /// </summary>
    internal sealed class JalnotiaCloudDocumentSettings
    {
        public string ProjectId = "";
        public string ProjectKey = "";
        public string ProjectName = "";
        public string ModelKey = "";
        public string Discipline = "openings";
        public string LastPullUtc = "";
    }

    internal static class JalnotiaCloudDocumentStorage
    {
        /// <summary>
        /// Schema.Lookup finds the stored data by this GUID. Another GUID would not see entities
        /// already saved in models.
        /// </summary>
        private static readonly Guid SchemaGuid = new Guid("A8D8F2E9-B77A-4E45-B8C0-70AC239F4D36");

        internal static JalnotiaCloudDocumentSettings Read(Document document)
        {
            var settings = new JalnotiaCloudDocumentSettings();
            if (document == null || document.ProjectInformation == null) return settings;

            try
            {
                var schema = Schema.Lookup(SchemaGuid);
                if (schema == null)
                {
                    // Read does not save the generated key. When CreateModelKey falls back to a
                    // random GUID, each Read of an unsaved model returns a different key until
                    // Write stores one.
                    settings.ModelKey = CreateModelKey(document);
                    return settings;
                }

                var entity = document.ProjectInformation.GetEntity(schema);
                if (!entity.IsValid())
                {
                    settings.ModelKey = CreateModelKey(document);
                    return settings;
                }

                settings.ProjectId = Get(entity, schema, "ProjectId");
                settings.ProjectKey = Get(entity, schema, "ProjectKey");
                settings.ProjectName = Get(entity, schema, "ProjectName");
                settings.ModelKey = Get(entity, schema, "ModelKey");
                // Get returns "" for a missing field or null value, so the two blank checks below
                // cover both cases.
                settings.Discipline = Get(entity, schema, "Discipline");
                settings.LastPullUtc = Get(entity, schema, "LastPullUtc");

                if (string.IsNullOrWhiteSpace(settings.ModelKey))
                    settings.ModelKey = CreateModelKey(document);
                if (string.IsNullOrWhiteSpace(settings.Discipline))
                    settings.Discipline = "openings";
            }
            catch
            {
                // Fields assigned before the exception keep their values. Only ModelKey is
                // replaced, and Discipline may still be blank if the failure came after it was
                // read.
                settings.ModelKey = CreateModelKey(document);
            }

            return settings;
        }

        internal static void Write(Document document, JalnotiaCloudDocumentSettings settings, string transactionName)
        {
            if (document == null || settings == null || document.ProjectInformation == null)
                throw new InvalidOperationException("Project Information is not available.");

            var schema = GetOrCreateSchema();
            // A fresh entity replaces any stored one, so each field is written from settings, and
            // a blank settings field overwrites the stored value with "".
            var entity = new Entity(schema);
            Set(entity, schema, "ProjectId", settings.ProjectId);
            Set(entity, schema, "ProjectKey", settings.ProjectKey);
            Set(entity, schema, "ProjectName", settings.ProjectName);
            Set(entity, schema, "ModelKey", settings.ModelKey);
            Set(entity, schema, "Discipline", settings.Discipline);
            Set(entity, schema, "LastPullUtc", settings.LastPullUtc);

            // If the caller already has an open transaction, the write joins it, and commit or
            // rollback is left to the caller.
            bool ownTransaction = !document.IsModifiable;
            var tx = ownTransaction ? new Transaction(document, transactionName ?? "JALNOTIA Cloud Settings") : null;
            try
            {
                // EndInternalUpdate runs in finally, so the begin/end pair stays balanced even
                // when Start, SetEntity or Commit throws.
                OpeningChangeMonitor.BeginInternalUpdate();
                if (tx != null) tx.Start();
                document.ProjectInformation.SetEntity(entity);
                if (tx != null) tx.Commit();
            }
            catch
            {
                // Rolls back only a transaction this method started, then rethrows the original
                // exception.
                if (tx != null && tx.HasStarted()) tx.RollBack();
                throw;
            }
            finally
            {
                OpeningChangeMonitor.EndInternalUpdate();
                if (tx != null) tx.Dispose();
            }
        }

        /// <summary>
        /// Trims the project number, so " P-100 " becomes "P-100". A blank or missing number falls
        /// back to the trimmed document title.
        /// </summary>
        internal static string DefaultProjectKey(Document document)
        {
            if (document == null) return "";
            string number = document.ProjectInformation != null
                ? (document.ProjectInformation.Number ?? "").Trim()
                : "";
            if (string.IsNullOrWhiteSpace(number))
                return (document.Title ?? "").Trim();
            return number;
        }

        internal static string DefaultProjectName(Document document)
        {
            if (document == null) return "";
            string name = document.ProjectInformation != null
                ? (document.ProjectInformation.Name ?? "").Trim()
                : "";
            if (string.IsNullOrWhiteSpace(name))
                return (document.Title ?? "").Trim();
            return name;
        }

        /// <summary>
        /// Prefers the Project Information UniqueId as a stable key. Otherwise it returns "MODEL-"
        /// followed by 32 uppercase hex digits, new on each call.
        /// </summary>
        private static string CreateModelKey(Document document)
        {
            if (document != null &&
                document.ProjectInformation != null &&
                !string.IsNullOrWhiteSpace(document.ProjectInformation.UniqueId))
            {
                return document.ProjectInformation.UniqueId;
            }
            return "MODEL-" + Guid.NewGuid().ToString("N").ToUpperInvariant();
        }

        /// <summary>
        /// The field names here must match the strings passed to Get and Set. Read access and write
        /// access are both Public.
        /// </summary>
        private static Schema GetOrCreateSchema()
        {
            var existing = Schema.Lookup(SchemaGuid);
            if (existing != null) return existing;

            var builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName("JALNOTIA_Cloud_Document_v1");
            builder.SetDocumentation("JALNOTIA Cloud project connection and sync cursor.");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField("ProjectId", typeof(string));
            builder.AddSimpleField("ProjectKey", typeof(string));
            builder.AddSimpleField("ProjectName", typeof(string));
            builder.AddSimpleField("ModelKey", typeof(string));
            builder.AddSimpleField("Discipline", typeof(string));
            builder.AddSimpleField("LastPullUtc", typeof(string));
            return builder.Finish();
        }

        private static string Get(Entity entity, Schema schema, string name)
        {
            var field = schema.GetField(name);
            return field == null ? "" : (entity.Get<string>(field) ?? "");
        }

        /// <summary>
        /// Skips fields the schema lacks and stores null as "".
        /// </summary>
        private static void Set(Entity entity, Schema schema, string name, string value)
        {
            var field = schema.GetField(name);
            if (field != null) entity.Set(field, value ?? "");
        }
    }
}
