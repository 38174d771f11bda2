// Stand-in of the host's API (RevitAPI): the host application and its documents.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        private int documentCount;

        public string VersionNumber { get; } = "2026";

        /// <summary>Creates an empty project document, as the host's New Project does.</summary>
        public Document NewProjectDocument(UnitSystem unitSystem)
        {
            var document = new Document(this, "Project" + (++documentCount));
            document.AddTemplateContent();
            return document;
        }
    }
}

namespace Autodesk.Revit.DB
{
    public enum UnitSystem { Imperial, Metric }
}

namespace Autodesk.Revit.ApplicationServices
{
    /// <summary>The application as an add-in sees it while it starts.</summary>
    public class ControlledApplication
    {
        internal ControlledApplication(Application application) { Application = application; }
        internal Application Application { get; }
        public string VersionNumber { get { return Application.VersionNumber; } }
    }
}
