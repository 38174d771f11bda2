/*
 * Opens the account window as a modal dialog, passing it the running Revit version, and logs start
 * and success or hands any exception to the shared error handler.
 */
using System;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace JALNOTIA
{
    [Transaction(TransactionMode.Manual)]
    public class AccountCommand : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            try
            {
                JalnotiaLogService.CommandStart("Account");
                // An empty string, not "Unknown" as in the About command, is passed when the
                // version is unavailable; an exception from the lookup itself falls to the outer
                // catch.
                string revitVersion = string.Empty;
                if (commandData != null && commandData.Application != null && commandData.Application.Application != null)
                {
                    revitVersion = commandData.Application.Application.VersionNumber;
                }

                JalnotiaAccountWindow window = new JalnotiaAccountWindow(revitVersion);
                // Succeeded is returned once the window closes, whatever its dialog result.
                window.ShowDialog();

                JalnotiaLogService.CommandSuccess("Account");
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Errors are logged as JALNOTIA-AC-001 and Failed is returned to Revit.
                JalnotiaErrorService.Handle("Account", "JALNOTIA-AC-001", ex);
                return Result.Failed;
            }
        }
    }
}
