// Stand-in of the host's API (RevitAPI): the annotation classes Arrange View collects as obstacles
// (text notes and dimensions in the view). Only what its collector and loop use; the dimension
// stand-in proper lives with the dimension jobs.
namespace Autodesk.Revit.DB
{
    public partial class TextNote : Element { }

    public partial class Dimension : Element
    {
        public bool IsValid { get { return IsValidObject; } }
    }
}
