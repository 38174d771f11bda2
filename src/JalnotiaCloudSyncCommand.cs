using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace JALNOTIA
{
    /// <summary>
    /// Connects the model to a JALNOTIA Cloud project, uploads its managed openings, or downloads
    /// lifecycle updates, as the user chooses. The sync API's actions are connect_model,
    /// push_openings and pull_changes.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class JalnotiaCloudSyncCommand : IExternalCommand
    {
        private const string DialogTitle = "JALNOTIA - Cloud Sync";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                JalnotiaLogService.CommandStart("Cloud Sync");
                Document doc = commandData.Application.ActiveUIDocument.Document;
                string token = Wait(JalnotiaAccountService.GetValidAccessTokenAsync);
                if (string.IsNullOrWhiteSpace(token))
                {
                    TaskDialog.Show(DialogTitle, "Sign in with your JALNOTIA account (Account) before using Cloud Sync.");
                    return Result.Cancelled;
                }

                JalnotiaCloudDocumentSettings settings = JalnotiaCloudDocumentStorage.Read(doc);
                var dialog = new TaskDialog(DialogTitle)
                {
                    MainInstruction = string.IsNullOrWhiteSpace(settings.ProjectId)
                        ? "This model is not connected to a JALNOTIA Cloud project."
                        : "Connected to " + settings.ProjectName + " (" + settings.ProjectKey + ") as " + settings.Discipline + ".",
                    CommonButtons = TaskDialogCommonButtons.Cancel
                };
                dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Connect this model to a project");
                dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Upload opening updates");
                dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Download opening updates");
                string report;
                switch (dialog.Show())
                {
                    case TaskDialogResult.CommandLink1:
                        report = ConnectThroughSetupWindow(commandData, doc, token, settings);
                        if (report == null) return Result.Cancelled;
                        break;
                    case TaskDialogResult.CommandLink2:
                        report = Upload(doc, token);
                        break;
                    case TaskDialogResult.CommandLink3:
                        report = Download(doc, token);
                        break;
                    default:
                        return Result.Cancelled;
                }

                TaskDialog.Show(DialogTitle, report);
                JalnotiaLogService.CommandSuccess("Cloud Sync");
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                JalnotiaErrorService.Handle("Cloud Sync", "JALNOTIA-CS-001", ex);
                return Result.Failed;
            }
        }

        /// <summary>
        /// The setup window, then Connect with its values; null when the user cancels. A method of its
        /// own, so that Execute runs where the window's assemblies are not loaded until it is shown.
        /// </summary>
        private static string ConnectThroughSetupWindow(ExternalCommandData commandData, Document doc, string token, JalnotiaCloudDocumentSettings settings)
        {
            var window = new JalnotiaCloudSetupWindow(
                string.IsNullOrWhiteSpace(settings.ProjectKey) ? JalnotiaCloudDocumentStorage.DefaultProjectKey(doc) : settings.ProjectKey,
                string.IsNullOrWhiteSpace(settings.ProjectName) ? JalnotiaCloudDocumentStorage.DefaultProjectName(doc) : settings.ProjectName,
                settings.Discipline);
            new System.Windows.Interop.WindowInteropHelper(window).Owner = commandData.Application.MainWindowHandle;
            if (window.ShowDialog() != true) return null;
            return Connect(doc, token, window.ProjectKey, window.ProjectName, window.Discipline);
        }

        /// <summary>Connects the model with the values of the setup window and stores the project id in the model.</summary>
        internal static string Connect(Document doc, string token, string projectKey, string projectName, string discipline)
        {
            JalnotiaCloudDocumentSettings settings = JalnotiaCloudDocumentStorage.Read(doc);
            JalnotiaCloudResponseDto response = Call(token, new JalnotiaCloudRequestDto
            {
                Action = "connect_model",
                ProjectKey = projectKey,
                ProjectName = projectName,
                ModelKey = settings.ModelKey,
                ModelName = doc.Title,
                Discipline = discipline,
                RevitVersion = doc.Application.VersionNumber
            });
            if (!response.Ok || response.Project == null || string.IsNullOrWhiteSpace(response.Project.Id))
                return "Could not connect: " + (response.Error ?? "the server returned no project.");

            if (settings.ProjectId != response.Project.Id) settings.LastPullUtc = "";
            settings.ProjectId = response.Project.Id;
            settings.ProjectKey = response.Project.ProjectKey ?? projectKey;
            settings.ProjectName = response.Project.Name ?? projectName;
            settings.Discipline = discipline;
            JalnotiaCloudDocumentStorage.Write(doc, settings, "JALNOTIA Connect Cloud Project");
            return "Connected to " + settings.ProjectName + " (" + settings.ProjectKey + ") as " + settings.Discipline + ".";
        }

        /// <summary>Uploads the managed openings in batches; the server keeps its row where a base revision is stale.</summary>
        internal static string Upload(Document doc, string token)
        {
            JalnotiaCloudDocumentSettings settings = JalnotiaCloudDocumentStorage.Read(doc);
            if (string.IsNullOrWhiteSpace(settings.ProjectId))
                return "Connect this model to a JALNOTIA Cloud project first.";
            if (JalnotiaStructuralReviewService.IsStructuralReview(settings))
                return "A structural review model does not upload openings; use Approve, Request Change or Reject.";

            List<Element> openings = JalnotiaCloudSyncService.CollectManagedOpenings(doc);
            Dictionary<string, Element> index = JalnotiaCloudSyncService.IndexByJalnotiaId(openings);
            List<JalnotiaCloudOpeningDto> rows = openings.Select(x => JalnotiaCloudSyncService.CreateDto(doc, x)).Where(x => x != null).ToList();
            int accepted = 0;
            var conflicts = new List<JalnotiaCloudConflictDto>();
            for (int start = 0; start < rows.Count; start += JalnotiaCloudSyncService.UploadBatchSize)
            {
                JalnotiaCloudResponseDto response = Call(token, new JalnotiaCloudRequestDto
                {
                    Action = "push_openings",
                    ProjectId = settings.ProjectId,
                    ModelKey = settings.ModelKey,
                    ModelName = doc.Title,
                    Discipline = settings.Discipline,
                    RevitVersion = doc.Application.VersionNumber,
                    Openings = rows.Skip(start).Take(JalnotiaCloudSyncService.UploadBatchSize).ToList()
                });
                if (!response.Ok)
                    return "Upload stopped after " + accepted + " accepted rows: " + response.Error;
                JalnotiaCloudSyncService.RecordUploadedStates(doc, index, response.Openings);
                accepted += response.Accepted;
                if (response.Conflicts != null) conflicts.AddRange(response.Conflicts);
            }

            var text = new StringBuilder("Openings uploaded: " + rows.Count + "\nAccepted: " + accepted + "\nConflicts: " + conflicts.Count);
            foreach (JalnotiaCloudConflictDto conflict in conflicts.Take(12))
                text.Append("\n" + conflict.JalnotiaId + ": based on server revision " + conflict.ExpectedServerRevision
                    + ", the server holds " + conflict.ActualServerRevision + " (" + conflict.ServerStatus + ")");
            if (conflicts.Count > 0) text.Append("\n\nDownload the updates, then upload again.");
            return text.ToString();
        }

        /// <summary>Downloads the changes since the last pull page by page and applies them to the openings.</summary>
        internal static string Download(Document doc, string token)
        {
            JalnotiaCloudDocumentSettings settings = JalnotiaCloudDocumentStorage.Read(doc);
            if (string.IsNullOrWhiteSpace(settings.ProjectId))
                return "Connect this model to a JALNOTIA Cloud project first.";

            Dictionary<string, Element> index = JalnotiaCloudSyncService.IndexByJalnotiaId(JalnotiaCloudSyncService.CollectManagedOpenings(doc));
            var total = new JalnotiaCloudSyncResult();
            string until = null;
            int offset = 0;
            int pages = 0;
            while (true)
            {
                JalnotiaCloudResponseDto page = Call(token, new JalnotiaCloudRequestDto
                {
                    Action = "pull_changes",
                    ProjectId = settings.ProjectId,
                    ModelKey = settings.ModelKey,
                    Since = settings.LastPullUtc ?? "",
                    Until = until,
                    Offset = offset
                });
                if (!page.Ok)
                    return "Download stopped: " + page.Error;
                pages++;
                // The first page's server time bounds every later page, as PullAllAsync does.
                if (string.IsNullOrWhiteSpace(until)) until = page.ServerTime;
                JalnotiaCloudSyncResult result = JalnotiaCloudSyncService.ApplyDownloadedPage(doc, index, page.Openings);
                total.Processed += result.Processed;
                total.Updated += result.Updated;
                total.Missing += result.Missing;
                total.Skipped += result.Skipped;
                total.Details.AddRange(result.Details.Take(20 - Math.Min(20, total.Details.Count)));
                if (!page.HasMore || !page.NextOffset.HasValue) break;
                offset = page.NextOffset.Value;
            }

            if (!string.IsNullOrWhiteSpace(until))
            {
                settings.LastPullUtc = until;
                JalnotiaCloudDocumentStorage.Write(doc, settings, "JALNOTIA Record Cloud Pull");
            }
            return "Pages: " + pages + "\nRows: " + total.Processed + "\nUpdated: " + total.Updated + "\nNot in this model: " + total.Missing
                + "\nSkipped: " + total.Skipped + (total.Details.Count > 0 ? "\n\n" + string.Join("\n", total.Details) : "");
        }

        private static JalnotiaCloudResponseDto Call(string token, JalnotiaCloudRequestDto request)
        {
            return Wait(() => JalnotiaCloudApiClient.CallAsync(token, request))
                ?? new JalnotiaCloudResponseDto { Ok = false, Error = "No response from JALNOTIA Cloud." };
        }

        /// <summary>Runs the request off the UI thread, so its continuation cannot deadlock on it.</summary>
        internal static T Wait<T>(Func<Task<T>> call)
        {
            return Task.Run(call).GetAwaiter().GetResult();
        }
    }
}
