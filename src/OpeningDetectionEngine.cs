using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace JALNOTIA
{
    /// <summary>
    /// Openings are the Pipe and Duct markers of this model (automatic ones carry the
    /// JALNOTIA_AUTO_OPENING| comment, manual ones do not) and generic-model opening instances.
    /// </summary>
    internal static class OpeningDetectionEngine
    {
        private static readonly BuiltInCategory[] OpeningCategories =
        {
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_DuctCurves,
            BuiltInCategory.OST_GenericModel
        };

        internal static bool IsOpeningElement(Element element)
        {
            if (element == null || element is ElementType || element.Category == null) return false;
            var category = element.Category.Id.Value;
            return OpeningCategories.Any(x => (long)x == category);
        }

        /// <summary>The openings the view shows; hidden ones are left out.</summary>
        internal static List<Element> GetOpeningsInActiveView(Document doc, View view)
        {
            if (doc == null || view == null) return new List<Element>();
            return new FilteredElementCollector(doc, view.Id)
                .WherePasses(new ElementMulticategoryFilter(OpeningCategories))
                .WhereElementIsNotElementType()
                .Where(IsOpeningElement)
                .ToList();
        }
    }

    internal static class OpeningHostViewCollector
    {
        /// <summary>The document's own openings the view shows, hidden ones left out.</summary>
        internal static List<Element> Collect(Document doc, View view)
        {
            return OpeningDetectionEngine.GetOpeningsInActiveView(doc, view);
        }

        /// <summary>A log suffix with the visibility facts of one element in the view.</summary>
        internal static string DescribeElement(Element element, View view)
        {
            if (element == null || view == null) return "";
            return " opening=" + OpeningDetectionEngine.IsOpeningElement(element)
                + " categoryHidden=" + (element.Category != null && view.GetCategoryHidden(element.Category.Id))
                + " ownerView=" + element.OwnerViewId.Value;
        }
    }

    internal static class StatusService
    {
        /// <summary>
        /// The review status in the words Color Status matches: a lifecycle record's status, with a
        /// submitted opening read as PENDING; without a record, the status parameter.
        /// </summary>
        internal static string GetStatus(Element element)
        {
            var record = OpeningLifecycleService.Read(element);
            if (record == null) return JalnotiaParameterUtils.GetStatus(element);
            return record.Status == OpeningLifecycleStatus.Submitted ? "PENDING" : record.Status;
        }
    }
}
