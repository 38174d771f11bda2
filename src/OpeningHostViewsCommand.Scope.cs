using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace JALNOTIA
{
    /// <summary>
    /// An opening view's collected openings compared with the openings it must show: what is
    /// missing, what is additional (to be hidden), and what lies outside the source view's scope.
    /// </summary>
    internal sealed class OpeningHostViewScope
    {
        internal long[] MissingRequiredIds;
        internal long[] AdditionalIds;
        internal long[] OutsideSourceIds;
        internal HashSet<long> ExcludedIds;

        internal static OpeningHostViewScope Compare(HashSet<long> sourceIds, HashSet<long> expected, HashSet<long> actual)
        {
            var additional = actual.Where(id => !expected.Contains(id)).OrderBy(id => id).ToArray();
            return new OpeningHostViewScope
            {
                MissingRequiredIds = expected.Where(id => !actual.Contains(id)).OrderBy(id => id).ToArray(),
                AdditionalIds = additional,
                OutsideSourceIds = actual.Where(id => !sourceIds.Contains(id)).OrderBy(id => id).ToArray(),
                ExcludedIds = new HashSet<long>(additional)
            };
        }
    }

    public sealed partial class OpeningHostViewsCommand
    {
        /// <summary>
        /// Categories an execution view does not need: section and elevation markers, furniture,
        /// and the service runs the openings were made for.
        /// </summary>
        private static readonly BuiltInCategory[] UnrelatedCategories =
        {
            BuiltInCategory.OST_Sections,
            BuiltInCategory.OST_Elev,
            BuiltInCategory.OST_Furniture,
            BuiltInCategory.OST_CableTray,
            BuiltInCategory.OST_Conduit
        };

        /// <summary>
        /// Detaches the copy's view template (so its own visibility applies) and hides the unrelated
        /// categories, never the categories of the group's openings nor links.
        /// </summary>
        private static void CleanExecutionView(Document doc, View view, IEnumerable<Element> groupOpenings, List<string> warnings)
        {
            if (view.ViewTemplateId != ElementId.InvalidElementId)
            {
                view.ViewTemplateId = ElementId.InvalidElementId;
                warnings.Add(view.Name + ": the source view template was detached.");
            }
            var keep = new HashSet<long>(groupOpenings.Where(x => x.Category != null).Select(x => x.Category.Id.Value));
            foreach (var category in UnrelatedCategories)
                if (!keep.Contains((long)category)) view.SetCategoryHidden(new ElementId(category), true);
        }
    }
}
