using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace JALNOTIA
{
    /// <summary>What Create Openings knew about an opening when it made it.</summary>
    internal sealed class OpeningMetadataRecord
    {
        public string SystemName = "";
        public string OpeningSize = "";
        public string Shape = "";
        public string SourceKey = "";
    }

    internal static class OpeningMetadataService
    {
        private const double MmPerFoot = 304.8;
        private static readonly Guid SchemaGuid = new Guid("A8D62323-77AC-4498-BE8F-6D7425EFFD74");
        private static readonly string[] Fields = { "SystemName", "OpeningSize", "Shape", "SourceKey" };

        /// <summary>Replaces the opening's metadata; needs an open transaction.</summary>
        internal static void Write(Element element, string systemName, string openingSize, string shape, string sourceKey)
        {
            var schema = Schema.Lookup(SchemaGuid) ?? CreateSchema();
            var entity = new Entity(schema);
            entity.Set("SystemName", systemName ?? "");
            entity.Set("OpeningSize", openingSize ?? "");
            entity.Set("Shape", shape ?? "");
            entity.Set("SourceKey", sourceKey ?? "");
            element.SetEntity(entity);
        }

        /// <summary>Null when the opening has no metadata.</summary>
        internal static OpeningMetadataRecord Read(Element element)
        {
            var schema = element == null ? null : Schema.Lookup(SchemaGuid);
            if (schema == null) return null;
            var entity = element.GetEntity(schema);
            if (!entity.IsValid()) return null;
            return new OpeningMetadataRecord
            {
                SystemName = entity.Get<string>("SystemName") ?? "",
                OpeningSize = entity.Get<string>("OpeningSize") ?? "",
                Shape = entity.Get<string>("Shape") ?? "",
                SourceKey = entity.Get<string>("SourceKey") ?? ""
            };
        }

        /// <summary>
        /// The stored size text, else one read from the element's own size in the form Create
        /// Openings writes ("Ø160 mm", "300 × 200 mm"), else "".
        /// </summary>
        internal static string ResolveOpeningSize(Element element)
        {
            var record = Read(element);
            if (record != null && !string.IsNullOrWhiteSpace(record.OpeningSize)) return record.OpeningSize;
            if (element == null) return "";
            var diameter = Length(element, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
            if (diameter > 0) return "Ø" + Math.Round(diameter * MmPerFoot, 1) + " mm";
            var width = Length(element, BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
            var height = Length(element, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
            return width > 0 && height > 0 ? Math.Round(width * MmPerFoot, 1) + " × " + Math.Round(height * MmPerFoot, 1) + " mm" : "";
        }

        /// <summary>The stored source system name, else the element's own system classification, else "".</summary>
        internal static string ResolveSystemName(Element element)
        {
            var record = Read(element);
            if (record != null && !string.IsNullOrWhiteSpace(record.SystemName)) return record.SystemName;
            var classification = element?.get_Parameter(BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM);
            return classification == null ? "" : classification.AsString() ?? "";
        }

        private static double Length(Element element, BuiltInParameter id)
        {
            var parameter = element.get_Parameter(id);
            return parameter != null && parameter.StorageType == StorageType.Double && parameter.HasValue ? parameter.AsDouble() : 0;
        }

        private static Schema CreateSchema()
        {
            var builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName("JALNOTIA_Opening_Metadata_v1");
            builder.SetDocumentation("JALNOTIA opening source system, size, shape and source key.");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            foreach (var field in Fields) builder.AddSimpleField(field, typeof(string));
            return builder.Finish();
        }
    }
}
