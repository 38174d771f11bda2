using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace JALNOTIA
{
    /// <summary>
    /// One opening of the Opening Manager's list: its cloud row (from the server for a reviewer,
    /// built from the model for a coordinator) and where it is, in this model or in a link.
    /// </summary>
    internal sealed class OpeningManagerRow
    {
        internal JalnotiaCloudOpeningDto Opening;
        internal ElementId ElementId;
        internal JalnotiaLinkedOpeningLocation Linked;

        public string JalnotiaId => Opening.JalnotiaId ?? "";
        public string Level => Opening.LevelName ?? "";
        public string Status => Opening.Status ?? "";
        public int Revision => Opening.Revision;
        public string System => Opening.SystemName ?? "";
        public string Size
        {
            get
            {
                string size;
                return Opening.Payload != null && Opening.Payload.TryGetValue("opening_size", out size) ? size ?? "" : "";
            }
        }
        public string Note => Opening.ReviewNote ?? "";
        public string Source => ElementId != null ? "This model" : Linked != null ? Linked.LinkName : "Not in a loaded link";
    }

    [Transaction(TransactionMode.Manual)]
    public class OpeningManagerCommand : IExternalCommand
    {
        private const string DialogTitle = "JALNOTIA - Opening Manager";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                JalnotiaLogService.CommandStart("Opening Manager");
                Document doc = commandData.Application.ActiveUIDocument.Document;
                List<OpeningManagerRow> rows;
                if (JalnotiaStructuralReviewService.IsStructuralReview(JalnotiaCloudDocumentStorage.Read(doc)))
                {
                    string token = JalnotiaCloudSyncCommand.Wait(JalnotiaAccountService.GetValidAccessTokenAsync);
                    if (string.IsNullOrWhiteSpace(token))
                    {
                        TaskDialog.Show(DialogTitle, "Sign in with your JALNOTIA account (Account) to list the cloud project's openings.");
                        return Result.Cancelled;
                    }
                    string error;
                    rows = ReviewerRows(doc, token, out error);
                    if (rows == null)
                    {
                        TaskDialog.Show(DialogTitle, "Could not read the cloud project: " + error);
                        return Result.Cancelled;
                    }
                }
                else rows = ModelRows(doc);

                if (rows.Count == 0)
                {
                    TaskDialog.Show(DialogTitle, "No managed openings found.");
                    return Result.Succeeded;
                }
                ShowWindow(commandData, rows);
                JalnotiaLogService.CommandSuccess("Opening Manager");
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                JalnotiaErrorService.Handle("Opening Manager", "JALNOTIA-OM-001", ex);
                return Result.Failed;
            }
        }

        private static void ShowWindow(ExternalCommandData commandData, List<OpeningManagerRow> rows)
        {
            var window = new OpeningManagerWindow(commandData.Application.ActiveUIDocument, rows);
            new System.Windows.Interop.WindowInteropHelper(window).Owner = commandData.Application.MainWindowHandle;
            window.ShowDialog();
        }

        /// <summary>The coordinator's list: the model's managed openings as they would be uploaded.</summary>
        internal static List<OpeningManagerRow> ModelRows(Document doc)
        {
            var rows = new List<OpeningManagerRow>();
            foreach (Element opening in JalnotiaCloudSyncService.CollectManagedOpenings(doc))
            {
                JalnotiaCloudOpeningDto dto = JalnotiaCloudSyncService.CreateDto(doc, opening);
                if (dto != null) rows.Add(new OpeningManagerRow { Opening = dto, ElementId = opening.Id });
            }
            return rows;
        }

        /// <summary>The reviewer's list: the cloud project's rows, each placed in the loaded link that holds it; null when the pull fails.</summary>
        internal static List<OpeningManagerRow> ReviewerRows(Document doc, string token, out string error)
        {
            JalnotiaCloudResponseDto pulled = JalnotiaCloudSyncCommand.Wait(() => JalnotiaStructuralReviewService.PullAllAsync(token, JalnotiaCloudDocumentStorage.Read(doc)));
            error = pulled.Ok ? "" : pulled.Error;
            if (!pulled.Ok) return null;
            Dictionary<string, JalnotiaLinkedOpeningLocation> linked = JalnotiaStructuralReviewService.IndexLinkedOpenings(doc);
            var rows = new List<OpeningManagerRow>();
            foreach (JalnotiaCloudOpeningDto opening in pulled.Openings.Where(x => x != null && !string.IsNullOrWhiteSpace(x.JalnotiaId)))
            {
                JalnotiaLinkedOpeningLocation location;
                linked.TryGetValue(opening.JalnotiaId, out location);
                rows.Add(new OpeningManagerRow { Opening = opening, Linked = location });
            }
            return rows;
        }

        /// <summary>The rows on the level and with the status; a blank level or status takes every one.</summary>
        internal static List<OpeningManagerRow> Filter(IEnumerable<OpeningManagerRow> rows, string level, string status)
        {
            return rows.Where(x => (string.IsNullOrEmpty(level) || x.Level == level) && (string.IsNullOrEmpty(status) || x.Status == status)).ToList();
        }

        /// <summary>
        /// Selects the row's opening and shows it: an opening of this model is zoomed to, a linked
        /// one is selected through its link and the active view zoomed to its box. Returns "" or
        /// why the opening cannot be located.
        /// </summary>
        internal static string Locate(UIDocument uiDoc, OpeningManagerRow row)
        {
            Document doc = uiDoc.Document;
            if (row.ElementId != null && doc.GetElement(row.ElementId) != null)
            {
                uiDoc.Selection.SetElementIds(new List<ElementId> { row.ElementId });
                uiDoc.ShowElements(new List<ElementId> { row.ElementId });
                return "";
            }

            var link = row.Linked == null ? null : doc.GetElement(row.Linked.LinkInstanceId) as RevitLinkInstance;
            Document linkDoc = link == null ? null : link.GetLinkDocument();
            Element opening = linkDoc == null ? null : linkDoc.GetElement(row.Linked.LinkedElementId);
            if (opening == null)
                return "Opening " + row.JalnotiaId + " is not in this model or in a loaded link.";
            uiDoc.Selection.SetReferences(new List<Reference> { new Reference(opening).CreateLinkReference(link) });
            UIView view = uiDoc.GetOpenUIViews().FirstOrDefault(x => x.ViewId == doc.ActiveView.Id);
            if (view != null && row.Linked.Minimum != null && row.Linked.Maximum != null)
                view.ZoomAndCenterRectangle(row.Linked.Minimum, row.Linked.Maximum);
            return "";
        }
    }
}
