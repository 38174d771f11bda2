// Stand-in of the host's API (RevitAPI): the reference to an element of a linked model as seen
// through a link instance in the host model.
namespace Autodesk.Revit.DB
{
    public partial class Reference
    {
        public Reference CreateLinkReference(RevitLinkInstance linkInstance)
        {
            if (linkInstance == null || !ReferenceEquals(linkInstance.GetLinkDocument(), Owner.Document))
                throw new Exceptions.ArgumentException("The reference is not in the document the link shows.");
            return InLink(linkInstance);
        }
    }
}
