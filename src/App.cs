/*
 * Revit add-in entry point: on startup it initializes logging with the Revit version, builds the
 * ribbon, starts the opening change monitor and then the hourly background license check. On
 * shutdown it stops the check and the monitor. A failure in any startup step is logged, shown in a
 * dialog and reported to Revit as a failed load.
 */
using Autodesk.Revit.UI;
using System;

namespace JALNOTIA
{
    public class App : IExternalApplication
    {
        public Result OnStartup(UIControlledApplication application)
        {
            try
            {
                // Logging is set up first so that the later steps and the catch block below can
                // write to it.
                JalnotiaLogService.Initialize(application.ControlledApplication.VersionNumber);
                RibbonSetup.CreateRibbon(application);
                OpeningChangeMonitor.Start(application);

                JalnotiaLogService.Info("SYSTEM", "JALNOTIA Ribbon created successfully.");
                JalnotiaLicenseGateService.StartBackgroundValidation(application.ControlledApplication.VersionNumber);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                JalnotiaLogService.Error("STARTUP", "JALNOTIA failed during startup.", ex);
                TaskDialog.Show("JALNOTIA - Startup Error", ex.Message);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Errors during shutdown are swallowed and success is still reported, so a failure here
        /// never reaches Revit.
        /// </summary>
        public Result OnShutdown(UIControlledApplication application)
        {
            try
            {
                JalnotiaLicenseGateService.StopBackgroundValidation();
                OpeningChangeMonitor.Stop(application);
                JalnotiaLogService.Info("SYSTEM", "JALNOTIA shutdown.");
                return Result.Succeeded;
            }
            catch
            {
                return Result.Succeeded;
            }
        }
    }
}
