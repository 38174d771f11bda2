// Stand-in of the host's API (RevitAPI): text notes, which Arrange View collects as obstacles.
namespace Autodesk.Revit.DB
{
    public partial class TextNote : Element { }
}
