/*
 * Shows an About dialog for the add-in with its product version, build stage, supported Revit
 * version, the running Revit version and the local log folder. It logs the command's start and
 * success, and routes any failure to the shared error handler.
 */
using System;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace JALNOTIA
{
    /// <summary>
    /// ReadOnly mode fits because the command only reads application data and shows a dialog, and
    /// makes no model changes.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public class AboutCommand : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            try
            {
                JalnotiaLogService.CommandStart("About");

                // Fallback shown in both texts if the running version cannot be read.
                string revitVersion = "Unknown";

                // The inner try stops a failure to read the version from aborting the whole
                // dialog.
                try
                {
                    if (commandData != null &&
                        commandData.Application != null &&
                        commandData.Application.Application != null)
                    {
                        revitVersion = commandData.Application.Application.VersionNumber;
                    }
                }
                catch
                {
                    // נמשיך עם Unknown
                }

                string mainContent =
                    "Opening Management Suite for Autodesk Revit\n\n" +
                    "Version: " + JalnotiaProductInfo.Version + "\n" +
                    "Build: " + JalnotiaProductInfo.BuildStage + "\n" +
                    "Revit: " + revitVersion;

                // The expanded section sits behind the dialog's expander and puts the supported
                // and the current Revit versions side by side, so a mismatch is visible.
                string expandedContent =
                    "Product: Opening Management Suite\n\n" +
                    "Short Name: JALNOTIA\n\n" +
                    "JALNOTIA Version: " + JalnotiaProductInfo.Version + "\n\n" +
                    "Build Stage: " + JalnotiaProductInfo.BuildStage + "\n\n" +
                    "Supported Revit Version: " + JalnotiaProductInfo.RevitVersion + "\n\n" +
                    "Current Revit Version: " + revitVersion + "\n\n" +
                    "Local Log Folder:\n" +
                    JalnotiaLogService.LogsFolder;

                TaskDialog dialog = new TaskDialog("JALNOTIA - About");
                // Without this, Revit prefixes the add-in name to the title, duplicating the "JALNOTIA"
                // already in it.
                dialog.TitleAutoPrefix = false;
                dialog.MainInstruction = "Opening Management Suite";
                dialog.MainContent = mainContent;
                dialog.ExpandedContent = expandedContent;
                dialog.CommonButtons = TaskDialogCommonButtons.Close;
                // Show is modal, so success is logged only after the user closes the dialog.
                dialog.Show();

                JalnotiaLogService.CommandSuccess("About");
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Any failure is logged under code JALNOTIA-AB-001 and reported as Failed, so Revit
                // does not treat the About command as completed.
                JalnotiaErrorService.Handle("About", "JALNOTIA-AB-001", ex);
                return Result.Failed;
            }
        }
    }
}
