// Stand-in of the host's API (RevitAPI): the element ids a tag points at, local or in a link.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class LinkElementId
    {
        public LinkElementId(ElementId hostElementId)
        {
            HostElementId = hostElementId; LinkInstanceId = ElementId.InvalidElementId; LinkedElementId = ElementId.InvalidElementId;
        }

        public LinkElementId(ElementId linkInstanceId, ElementId linkedElementId)
        {
            HostElementId = ElementId.InvalidElementId; LinkInstanceId = linkInstanceId; LinkedElementId = linkedElementId;
        }

        public ElementId HostElementId { get; }
        public ElementId LinkInstanceId { get; }
        public ElementId LinkedElementId { get; }
    }

    public partial class IndependentTag
    {
        public ICollection<LinkElementId> GetTaggedElementIds()
        {
            return GetTaggedReferences().Select(r => r.LinkedElementId == ElementId.InvalidElementId
                ? new LinkElementId(r.ElementId) : new LinkElementId(r.ElementId, r.LinkedElementId)).ToList();
        }
    }
}
