// Stand-in of the host's API (RevitAPI): the architecture namespace. The add-in names it in a
// using directive but calls nothing in it, so it holds a single plain element class.
namespace Autodesk.Revit.DB.Architecture
{
    public class Room : Element { }
}
