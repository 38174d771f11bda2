/*
 * Keeps a map from each linked model's key (its link type's UniqueId) to a Related Discipline
 * text, stored as one extensible-storage entity on the project information. LoadMappings reads
 * that map and SaveMappings overwrites it inside the caller's transaction. GetModelChoices lists
 * the linked models a user can assign. Apply resolves an opening's source key to a model key
 * through TryGetModelKey, looks it up in the loaded map, and writes the discipline only into an
 * empty parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace JALNOTIA
{
    /// <summary>
    /// The Related Discipline of each linked source model, kept on the project information and
    /// keyed by the link type's UniqueId, so every instance of one linked model shares it.
    /// </summary>
    internal static class ModelDisciplineService
    {
        /// <summary>
        /// Looked up by name on each opening, so any parameter with this name is used.
        /// </summary>
        private const string ParameterName = "Related Discipline";
        private const string MappingField = "ModelDisciplines";
        private static readonly Guid SchemaGuid = new Guid("4EA14A61-D5FC-4E0C-BB75-0269B0B98AE6");

        internal static Dictionary<string, string> LoadMappings(Document doc)
        {
            // Ordinal keys match UniqueIds exactly, including case.
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            var schema = Schema.Lookup(SchemaGuid);
            // Callers always get a dictionary, empty when there is no document, project
            // information or registered schema.
            if (doc == null || doc.ProjectInformation == null || schema == null) return result;
            var entity = doc.ProjectInformation.GetEntity(schema);
            // The entity is invalid while nothing has been saved with this schema.
            if (!entity.IsValid()) return result;
            // Null values become "". Values are trimmed only on save, not here.
            foreach (var pair in entity.Get<IDictionary<string, string>>(MappingField))
                result[pair.Key] = pair.Value ?? "";
            return result;
        }

        /// <summary>Replaces the stored mappings; needs an open transaction.</summary>
        internal static void SaveMappings(Document doc, IDictionary<string, string> mappings)
        {
            // The schema is registered the first time a save needs it.
            var schema = Schema.Lookup(SchemaGuid) ?? CreateSchema();
            var entity = new Entity(schema);
            // The new entity replaces the whole map, so keys absent from mappings are dropped.
            // Values are trimmed and null becomes "".
            entity.Set<IDictionary<string, string>>(MappingField,
                mappings.ToDictionary(x => x.Key, x => (x.Value ?? "").Trim(), StringComparer.Ordinal));
            doc.ProjectInformation.SetEntity(entity);
        }

        /// <summary>One choice per linked model (link type), with whether it is loaded.</summary>
        internal static List<ModelDisciplineChoice> GetModelChoices(Document doc)
        {
            // Nested links are left out. A model counts as loaded when any of its instances
            // currently has a link document.
            return new FilteredElementCollector(doc).OfClass(typeof(RevitLinkType)).Cast<RevitLinkType>()
                .Where(type => !type.IsNestedLink)
                .Select(type => new ModelDisciplineChoice
                {
                    ModelKey = type.UniqueId,
                    ModelName = type.Name,
                    IsLoaded = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>()
                        .Any(link => link.GetTypeId() == type.Id && link.GetLinkDocument() != null)
                })
                .OrderBy(x => x.ModelName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// A source key is "linkInstanceUniqueId:elementUniqueId"; its model key is the UniqueId of
        /// that link instance's type, as GetModelChoices gives it.
        /// </summary>
        internal static bool TryGetModelKey(Document doc, string sourceKey, out string modelKey)
        {
            modelKey = "";
            // For "abc:def" the separator is 3 and "abc" is looked up as the link instance. A
            // missing colon (-1) or a leading one (0) fails.
            var separator = string.IsNullOrWhiteSpace(sourceKey) ? -1 : sourceKey.IndexOf(':');
            if (doc == null || separator <= 0) return false;
            var link = doc.GetElement(sourceKey.Substring(0, separator)) as RevitLinkInstance;
            var type = link == null ? null : doc.GetElement(link.GetTypeId()) as RevitLinkType;
            if (type == null) return false;
            modelKey = type.UniqueId;
            return true;
        }

        /// <summary>The source key Create Openings stored with the opening, else "".</summary>
        internal static string GetSourceKey(Element opening)
        {
            // Openings without stored metadata give "".
            var metadata = OpeningMetadataService.Read(opening);
            return metadata == null ? "" : metadata.SourceKey ?? "";
        }

        /// <summary>Fills an empty Related Discipline from the source model's mapping; a value already there is kept.</summary>
        internal static DisciplineWriteResult Apply(Element opening, string sourceKey, IDictionary<string, string> mappings)
        {
            var parameter = opening.LookupParameter(ParameterName);
            if (parameter == null)
                return new DisciplineWriteResult(DisciplineWriteStatus.MissingParameter, "The opening has no Related Discipline parameter.");
            if (parameter.StorageType != StorageType.String)
                return new DisciplineWriteResult(DisciplineWriteStatus.InvalidParameter, "Related Discipline is not a text parameter.");
            string modelKey, discipline;
            // A model counts as mapped only if the key resolves and its mapping is not blank.
            bool mapped = TryGetModelKey(opening.Document, sourceKey, out modelKey)
                && mappings.TryGetValue(modelKey, out discipline) && !string.IsNullOrWhiteSpace(discipline);
            // The out value is not assigned when TryGetModelKey fails, so discipline is set again
            // here. The trimmed mapping is what gets compared and written.
            discipline = mapped ? mappings[modelKey].Trim() : "";
            // A value already there is kept whatever the mapping says.
            var current = parameter.AsString() ?? "";
            // With an existing value " MEP " and mapping "MEP", the result is Unchanged. Any other
            // existing value, even with no mapping, gives Preserved.
            if (!string.IsNullOrWhiteSpace(current))
                return mapped && string.Equals(current.Trim(), discipline, StringComparison.Ordinal)
                    ? new DisciplineWriteResult(DisciplineWriteStatus.Unchanged, "Already " + discipline + ".")
                    : new DisciplineWriteResult(DisciplineWriteStatus.Preserved, "Existing value kept: " + current + ".");
            // modelKey stays "" only when the source key did not resolve to a link type. That case
            // is reported before Unmapped.
            if (modelKey.Length == 0)
                return new DisciplineWriteResult(DisciplineWriteStatus.SourceUnavailable, "The source model link is no longer available.");
            if (!mapped)
                return new DisciplineWriteResult(DisciplineWriteStatus.Unmapped, "The source model has no Related Discipline mapping.");
            // Read-only is checked only once a write is actually needed.
            if (parameter.IsReadOnly)
                return new DisciplineWriteResult(DisciplineWriteStatus.ReadOnly, "Related Discipline is read-only.");
            // A false from Set is reported as Failed rather than thrown.
            return parameter.Set(discipline)
                ? new DisciplineWriteResult(DisciplineWriteStatus.Assigned, "Set to " + discipline + ".")
                : new DisciplineWriteResult(DisciplineWriteStatus.Failed, "Related Discipline could not be set.");
        }

        private static Schema CreateSchema()
        {
            // One string-to-string map field, readable and writable by any add-in.
            var builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName("JALNOTIA_Model_Disciplines_v1");
            builder.SetDocumentation("JALNOTIA Related Discipline of each linked source model.");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddMapField(MappingField, typeof(string), typeof(string));
            return builder.Finish();
        }
    }
}
