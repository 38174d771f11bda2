// Stand-in of the host's API (RevitAPIUI): asking for another active view. The host switches views
// once the command has ended; the stand-in switches at once.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public partial class UIDocument
    {
        public void RequestViewChange(View view) { ActiveView = view; }
    }
}
