// Stand-in of the host's API (RevitAPI): the host application and its documents.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        private int documentCount;

        public string VersionNumber { get; } = "2026";

        /// <summary>Creates an empty project document, as the host's New Project does.</summary>
        public Document NewProjectDocument(UnitSystem unitSystem)
        {
            return new Document(this, "Project" + (++documentCount));
        }
    }
}

namespace Autodesk.Revit.DB
{
    public enum UnitSystem { Imperial, Metric }
}
