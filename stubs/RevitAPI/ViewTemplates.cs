// Stand-in of the host's API (RevitAPI): view templates. A template is a view of the model whose
// IsTemplate is true; a test makes one from a view as the user does ("Create Template from View").
namespace Autodesk.Revit.DB
{
    public partial class View
    {
        public View CreateViewTemplate()
        {
            if (IsTemplate) throw new Exceptions.InvalidOperationException("The view is already a template.");
            return Document.AddElement(new View(ViewType, Name, Origin, RightDirection, UpDirection) { IsTemplate = true });
        }
    }
}
