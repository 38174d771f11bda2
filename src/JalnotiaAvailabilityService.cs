/*
 * Revit availability classes that decide whether ribbon buttons are enabled. All three first
 * require the cached license check to pass. The coordination and structural-review variants also
 * require an active project document that is not a family, and then split on the document's stored
 * review metadata. For a given document, exactly one of those two groups is enabled.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace JALNOTIA
{
    public class JalnotiaLicensedCommandAvailability : IExternalCommandAvailability
    {
        /// <summary>
        /// Needs no open document, so license-only buttons stay enabled in an empty Revit session
        /// once the license is valid.
        /// </summary>
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            string reason;
            return JalnotiaLicenseGateService.CanUseLicensedCommands(out reason);
        }
    }

    public class JalnotiaCoordinationCommandAvailability : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            string reason;
            if (!JalnotiaLicenseGateService.CanUseLicensedCommands(out reason))
                return false;

            var document = applicationData == null || applicationData.ActiveUIDocument == null
                ? null
                : applicationData.ActiveUIDocument.Document;

            if (document == null || document.IsFamilyDocument)
                return false;

            // Structural Review keeps navigation commands available for the reviewer,
            // but disables coordinator-only modification commands on the Ribbon.
            var metadata = JalnotiaCloudDocumentStorage.Read(document);
            return !JalnotiaStructuralReviewService.IsStructuralReview(metadata);
        }
    }

    public class JalnotiaStructuralReviewCommandAvailability : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            string reason;
            if (!JalnotiaLicenseGateService.CanUseLicensedCommands(out reason))
                return false;

            var document = applicationData == null || applicationData.ActiveUIDocument == null
                ? null
                : applicationData.ActiveUIDocument.Document;

            if (document == null || document.IsFamilyDocument)
                return false;

            // Mirror of the coordination check: enabled only when the stored metadata marks the
            // document as a structural review.
            return JalnotiaStructuralReviewService.IsStructuralReview(
                JalnotiaCloudDocumentStorage.Read(document));
        }
    }
}
