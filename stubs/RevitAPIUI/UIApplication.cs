// Stand-in of the host's API (RevitAPIUI): the UI application, its active document, selection,
// and the command interfaces the host calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
    }

    public class UIApplication
    {
        private UIDocument active;

        public UIApplication(ApplicationServices.Application application) { Application = application; }

        public ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get { return active; } }
        public IntPtr MainWindowHandle { get { return IntPtr.Zero; } }

        /// <summary>Makes a document the one the user works in (the host opens it in a window).</summary>
        public UIDocument OpenAndActivateDocument(Document document)
        {
            return active = new UIDocument(document);
        }
    }

    public partial class UIDocument
    {
        public UIDocument(Document document) { Document = document; Selection = new Selection.Selection(); }

        public Document Document { get; }
        public Selection.Selection Selection { get; }

        /// <summary>The host zooms the active view to the elements; the stand-in has no window to zoom.</summary>
        public void ShowElements(ICollection<ElementId> elementIds)
        {
            if (elementIds.Any(id => Document.GetElement(id) == null))
                throw new Exceptions.ArgumentException("An element does not exist in the document.");
        }

        public View ActiveView
        {
            get { return Document.ActiveView; }
            set { Document.ActivateView(value); }
        }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        private List<ElementId> ids = new List<ElementId>();
        public ICollection<ElementId> GetElementIds() { return ids.ToList(); }
        public void SetElementIds(ICollection<ElementId> elementIds) { ids = elementIds.ToList(); }
    }
}
