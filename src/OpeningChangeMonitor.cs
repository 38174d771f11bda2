using System;
using System.Collections.Generic;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace JALNOTIA
{
    /// <summary>
    /// Watches geometry changes of openings. A change made by the user raises the opening's
    /// lifecycle revision (see OpeningLifecycleService.RecordUserGeometryChange); changes made
    /// between BeginInternalUpdate and EndInternalUpdate are the add-in's own and are ignored.
    /// </summary>
    internal static class OpeningChangeMonitor
    {
        private static readonly Guid UpdaterGuid = new Guid("3A3F8F66-AB0D-4C4F-B1BB-070BF097BC6A");
        private static int internalDepth;
        private static OpeningUpdater updater;

        internal static void Start(UIControlledApplication application)
        {
            if (updater != null) return;
            updater = new OpeningUpdater(new UpdaterId(application.ActiveAddInId, UpdaterGuid));
            UpdaterRegistry.RegisterUpdater(updater, true);
            UpdaterRegistry.AddTrigger(updater.GetUpdaterId(), new ElementMulticategoryFilter(new List<BuiltInCategory>
            {
                BuiltInCategory.OST_PipeCurves,
                BuiltInCategory.OST_DuctCurves,
                BuiltInCategory.OST_GenericModel
            }), Element.GetChangeTypeGeometry());
        }

        internal static void Stop(UIControlledApplication application)
        {
            if (updater == null) return;
            if (UpdaterRegistry.IsUpdaterRegistered(updater.GetUpdaterId()))
                UpdaterRegistry.UnregisterUpdater(updater.GetUpdaterId());
            updater = null;
        }

        internal static void BeginInternalUpdate() { Interlocked.Increment(ref internalDepth); }

        internal static void EndInternalUpdate()
        {
            if (Interlocked.Decrement(ref internalDepth) < 0) Interlocked.Exchange(ref internalDepth, 0);
        }

        internal static bool IsInternalUpdate { get { return Volatile.Read(ref internalDepth) > 0; } }

        private sealed class OpeningUpdater : IUpdater
        {
            private readonly UpdaterId id;

            internal OpeningUpdater(UpdaterId id) { this.id = id; }

            public void Execute(UpdaterData data)
            {
                if (IsInternalUpdate) return;
                var document = data.GetDocument();
                foreach (var elementId in data.GetModifiedElementIds())
                {
                    try
                    {
                        var element = document.GetElement(elementId);
                        if (OpeningDetectionEngine.IsOpeningElement(element))
                            OpeningLifecycleService.RecordUserGeometryChange(element);
                    }
                    catch (Exception ex)
                    {
                        JalnotiaLogService.Error("OpeningChangeMonitor", ex);
                    }
                }
            }

            public UpdaterId GetUpdaterId() { return id; }
            public ChangePriority GetChangePriority() { return ChangePriority.DoorsOpeningsWindows; }
            public string GetUpdaterName() { return "JALNOTIA Opening Change Monitor"; }
            public string GetAdditionalInformation() { return "Raises the lifecycle revision of openings the user edits."; }
        }
    }
}
