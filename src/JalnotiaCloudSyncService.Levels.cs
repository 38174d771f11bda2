using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace JALNOTIA
{
    /// <summary>Counts of one applied download page; Details holds the first refusal messages.</summary>
    internal sealed class JalnotiaCloudSyncResult
    {
        public int Processed;
        public int Missing;
        public int Updated;
        public int Skipped;
        public List<string> Details = new List<string>();
    }

    internal static partial class JalnotiaCloudSyncService
    {
        /// <summary>
        /// The element's own level, else the highest level at or below its centre, else "".
        /// </summary>
        internal static string ResolveLevelName(Document document, Element element)
        {
            if (document == null || element == null) return "";
            var own = document.GetElement(element.LevelId) as Level;
            if (own != null) return own.Name ?? "";
            var box = element.get_BoundingBox(null);
            if (box == null) return "";
            var z = (box.Min.Z + box.Max.Z) / 2.0;
            var below = new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>()
                .Where(x => x.Elevation <= z + 1e-9)
                .OrderByDescending(x => x.Elevation)
                .FirstOrDefault();
            return below == null ? "" : below.Name ?? "";
        }
    }
}
