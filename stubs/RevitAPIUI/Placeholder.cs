// Stand-in of the host API (RevitAPIUI): see README.md.
namespace Autodesk.Revit.UI { }
