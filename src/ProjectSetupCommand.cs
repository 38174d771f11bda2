/*
 * Runs the Project Setup command. It checks the active document's health, shows the report in a
 * dialog and offers a repair link only when something is missing. If the user picks that link on a
 * writable document, it repairs the project, checks health again and shows both reports. Every
 * exception is sent to the shared error handler. Success is logged only on the paths that finish
 * normally.
 */
using System;
using System.Text;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace JALNOTIA
{
    /// <summary>
    /// In manual mode Revit opens no transaction for the command, so any model change made during
    /// repair has to run inside a transaction opened by the code that makes it.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ProjectSetupCommand : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            // One catch covers checking, dialogs and repair, so any exception turns into a handled
            // error and a Failed result rather than escaping to Revit.
            try
            {
                JalnotiaLogService.CommandStart("Project Setup");

                UIApplication uiApp = commandData.Application;
                UIDocument uiDoc = uiApp.ActiveUIDocument;
                // ActiveUIDocument is null when no project is open, and the null-conditional
                // leaves doc null so the guard below can cancel cleanly.
                Document doc = uiDoc?.Document;

                if (doc == null)
                {
                    TaskDialog.Show(
                        "JALNOTIA - Project Setup",
                        "No active Revit project is available.");

                    return Result.Cancelled;
                }

                JalnotiaProjectHealthReport healthBefore =
                    ProjectHealthService.CheckProject(doc);

                TaskDialogResult result = ShowHealthDialog(
                    doc,
                    healthBefore);

                // Any other result, such as the Close button or dismissing the dialog, ends the
                // command as succeeded without changes. The link only exists when MissingCount is
                // above zero, so a project with nothing missing always leaves here.
                if (result != TaskDialogResult.CommandLink1)
                {
                    JalnotiaLogService.CommandSuccess("Project Setup");
                    return Result.Succeeded;
                }

                // Read-only is checked only after the user asks for repair, so viewing the health
                // report still works on a read-only document.
                if (doc.IsReadOnly)
                {
                    TaskDialog.Show(
                        "JALNOTIA - Project Setup",
                        "The active Revit document is read-only.\n\n" +
                        "JALNOTIA cannot install missing project components.");

                    return Result.Cancelled;
                }

                JalnotiaProjectRepairReport repairReport =
                    ProjectRepairService.RepairProject(doc);

                // Health is checked again after repair so the result dialog shows the project's
                // real state, not only what the repair report claims.
                JalnotiaProjectHealthReport healthAfter =
                    ProjectHealthService.CheckProject(doc);

                ShowRepairResult(
                    doc,
                    repairReport,
                    healthAfter);

                JalnotiaLogService.CommandSuccess("Project Setup");

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // The command name and a fixed error code go to the shared handler. CommandSuccess
                // is not logged on this path.
                JalnotiaErrorService.Handle(
                    "Project Setup",
                    "JALNOTIA-PS-001",
                    ex);

                return Result.Failed;
            }
        }

        private static TaskDialogResult ShowHealthDialog(
            Document doc,
            JalnotiaProjectHealthReport report)
        {
            TaskDialog dialog = new TaskDialog("JALNOTIA - Project Setup");

            dialog.TitleAutoPrefix = false;
            dialog.MainInstruction = "JALNOTIA Project Health";

            // Missing items take precedence over warnings. For example, 1 missing and 3 warnings
            // gives the attention message.
            if (report.MissingCount > 0)
            {
                dialog.MainContent =
                    "The project requires attention before all JALNOTIA features are available.";
            }
            else if (report.WarningCount > 0)
            {
                dialog.MainContent =
                    "The project is ready for JALNOTIA, with non-critical items to review.";
            }
            else
            {
                dialog.MainContent =
                    "The project is ready for JALNOTIA.";
            }

            // The full item list goes in the expandable section, so the dialog stays short until
            // the user expands it.
            dialog.ExpandedContent = BuildHealthText(doc, report);

            // The repair link is added only when something is missing, which is the only way
            // Execute can receive CommandLink1.
            if (report.MissingCount > 0)
            {
                dialog.AddCommandLink(
                    TaskDialogCommandLinkId.CommandLink1,
                    "Repair / Install Missing Components",
                    "Install missing JALNOTIA parameter and tag families.");
            }

            dialog.CommonButtons = TaskDialogCommonButtons.Close;

            // Returns which control closed the dialog, and Execute compares this against
            // CommandLink1.
            return dialog.Show();
        }

        private static void ShowRepairResult(
            Document doc,
            JalnotiaProjectRepairReport repair,
            JalnotiaProjectHealthReport health)
        {
            TaskDialog dialog = new TaskDialog("JALNOTIA - Project Setup");

            dialog.TitleAutoPrefix = false;

            // Full success needs both zero repair failures and zero missing items in the re-check.
            // For example, FailedCount 2 with ChangedCount 1 shows warnings, and FailedCount 0
            // with 1 still missing and nothing changed shows the could-not-complete message.
            if (repair.FailedCount == 0 &&
                health.MissingCount == 0)
            {
                dialog.MainInstruction =
                    "JALNOTIA Project Setup completed successfully";

                dialog.MainContent =
                    "All required JALNOTIA components are now installed.";
            }
            else if (repair.ChangedCount > 0)
            {
                dialog.MainInstruction =
                    "JALNOTIA Project Setup completed with warnings";

                dialog.MainContent =
                    "Some components were installed, but attention is still required.";
            }
            else
            {
                dialog.MainInstruction =
                    "JALNOTIA Project Setup could not complete";

                dialog.MainContent =
                    "One or more required components could not be installed.";
            }

            dialog.ExpandedContent = BuildRepairText(
                doc,
                repair,
                health);

            dialog.CommonButtons = TaskDialogCommonButtons.Close;

            // The dialog is informational, so its result is ignored.
            dialog.Show();
        }

        private static string BuildHealthText(
            Document doc,
            JalnotiaProjectHealthReport report)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("Opening Management Suite");
            sb.AppendLine(JalnotiaProductInfo.FullVersion);
            // The Revit version shown comes from the health report, not from the document.
            sb.AppendLine("Revit " + report.RevitVersion);
            sb.AppendLine();

            sb.AppendLine("Project:");
            // Execute never passes a null document, but the text builder still falls back to
            // "Unknown".
            sb.AppendLine(doc != null
                ? doc.Title
                : "Unknown");

            sb.AppendLine();
            sb.AppendLine("PROJECT HEALTH");
            sb.AppendLine("--------------------------------");

            foreach (JalnotiaHealthItem item in report.Items)
            {
                sb.AppendLine(GetHealthStateText(item.State)
                    + "  " + item.Name);

                // A blank or whitespace description adds no indented line, so the item takes only
                // its state line and the blank separator.
                if (!string.IsNullOrWhiteSpace(
                        item.Description))
                {
                    sb.AppendLine("     " + item.Description);
                }

                sb.AppendLine();
            }

            sb.AppendLine("--------------------------------");
            sb.AppendLine("Ready: " + report.ReadyCount);
            sb.AppendLine("Warnings: " + report.WarningCount);
            sb.AppendLine("Missing: " + report.MissingCount);
            sb.AppendLine();

            // This uses the same precedence as the dialog's main content: any missing item gives
            // attention, otherwise any warning gives ready with warnings.
            string overall;

            if (report.MissingCount > 0)
            {
                overall = "ATTENTION REQUIRED";
            }
            else if (report.WarningCount > 0)
            {
                overall = "READY WITH WARNINGS";
            }
            else
            {
                overall = "READY";
            }

            sb.AppendLine(
                "Overall Status: " +
                overall);

            return sb.ToString();
        }

        private static string BuildRepairText(
            Document doc,
            JalnotiaProjectRepairReport repair,
            JalnotiaProjectHealthReport health)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("Opening Management Suite");
            sb.AppendLine(JalnotiaProductInfo.FullVersion);
            sb.AppendLine();

            sb.AppendLine("Project:");
            sb.AppendLine(doc != null
                ? doc.Title
                : "Unknown");

            sb.AppendLine();
            sb.AppendLine("REPAIR RESULT");
            sb.AppendLine("--------------------------------");

            foreach (JalnotiaRepairItem item in repair.Items)
            {
                string state;

                // Failure is checked first, so an item that both changed and failed is shown as
                // FAILED. Success without change is shown as READY.
                if (!item.Success)
                {
                    state = "[FAILED]";
                }
                else if (item.Changed)
                {
                    state = "[INSTALLED]";
                }
                else
                {
                    state = "[READY]";
                }

                sb.AppendLine(state + "  " + item.Name);

                if (!string.IsNullOrWhiteSpace(item.Message))
                {
                    sb.AppendLine("     " + item.Message);
                }

                sb.AppendLine();
            }

            sb.AppendLine("--------------------------------");
            sb.AppendLine("Installed: " + repair.ChangedCount);
            sb.AppendLine("Already Ready: " + repair.AlreadyReadyCount);
            sb.AppendLine("Failed: " + repair.FailedCount);
            sb.AppendLine();

            sb.AppendLine("PROJECT HEALTH AFTER REPAIR");
            sb.AppendLine("--------------------------------");

            // The after-repair list shows only state and name, without descriptions or an overall
            // status line, because the counts below summarise it.
            foreach (JalnotiaHealthItem item in health.Items)
            {
                sb.AppendLine(GetHealthStateText(item.State)
                    + "  " + item.Name);
            }

            sb.AppendLine();
            sb.AppendLine("Ready: " + health.ReadyCount);
            sb.AppendLine("Warnings: " + health.WarningCount);
            sb.AppendLine("Missing: " + health.MissingCount);

            return sb.ToString();
        }

        private static string GetHealthStateText(
            JalnotiaHealthState state)
        {
            // The default branch covers values outside the three defined states, such as an
            // integer cast to the enum, and returns UNKNOWN.
            switch (state)
            {
                case JalnotiaHealthState.Ready:
                    return "[READY]";

                case JalnotiaHealthState.Warning:
                    return "[WARNING]";

                case JalnotiaHealthState.Missing:
                    return "[MISSING]";

                default:
                    return "[UNKNOWN]";
            }
        }
    }
}
