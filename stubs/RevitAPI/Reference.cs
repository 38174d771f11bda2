// Stand-in of the host's API (RevitAPI): references to elements and their sub-elements, with a
// stable string form of this stand-in's own that round-trips.
using System;

namespace Autodesk.Revit.DB
{
    public enum ElementReferenceType
    {
        REFERENCE_TYPE_NONE,
        REFERENCE_TYPE_LINEAR,
        REFERENCE_TYPE_SURFACE,
        REFERENCE_TYPE_FOREIGN,
        REFERENCE_TYPE_INSTANCE,
        REFERENCE_TYPE_CUT_EDGE,
        REFERENCE_TYPE_MESH,
        REFERENCE_TYPE_SUBELEMENT
    }

    public partial class Reference
    {
        public Reference(Element element) : this(element, "", ElementReferenceType.REFERENCE_TYPE_NONE) { }

        internal Reference(Element element, string token, ElementReferenceType type)
        {
            Owner = element ?? throw new Exceptions.ArgumentException("element is null");
            ElementId = element.Id;
            Token = token ?? "";
            ElementReferenceType = type;
        }

        /// <summary>The element the reference points at (in the linked document for a link reference).</summary>
        internal Element Owner { get; }
        /// <summary>The sub-element within the element: "" for the element itself.</summary>
        internal string Token { get; }

        public ElementId ElementId { get; private set; }
        public ElementId LinkedElementId { get; private set; } = ElementId.InvalidElementId;
        public ElementReferenceType ElementReferenceType { get; private set; }

        public bool EqualTo(Reference other)
        {
            return other != null && ReferenceEquals(other.Owner, Owner) && other.Token == Token
                && other.ElementId == ElementId && other.LinkedElementId == LinkedElementId;
        }

        /// <summary>"element-unique-id|token", or "link-unique-id:RVTLINK:element-unique-id|token".</summary>
        public string ConvertToStableRepresentation(Document document)
        {
            var host = document.GetElement(ElementId);
            if (host == null) throw new Exceptions.ArgumentException("The reference does not belong to this document.");
            var head = LinkedElementId == ElementId.InvalidElementId ? "" : host.UniqueId + ":RVTLINK:";
            return head + Owner.UniqueId + "|" + Token;
        }

        public static Reference ParseFromStableRepresentation(Document document, string representation)
        {
            if (document == null || string.IsNullOrWhiteSpace(representation))
                throw new Exceptions.ArgumentException("The representation is empty.");
            var bar = representation.LastIndexOf('|');
            if (bar < 0) throw new Exceptions.ArgumentException("The representation is not a reference.");
            var path = representation.Substring(0, bar);
            var token = representation.Substring(bar + 1);
            var link = path.IndexOf(":RVTLINK:", StringComparison.Ordinal);
            Element owner;
            Element linkInstance = null;
            if (link >= 0)
            {
                linkInstance = document.GetElement(path.Substring(0, link));
                var linked = linkInstance?.LinkedDocument;
                owner = linked?.GetElement(path.Substring(link + ":RVTLINK:".Length));
            }
            else owner = document.GetElement(path);
            if (owner == null) throw new Exceptions.ArgumentException("The referenced element does not exist.");
            var reference = owner.ResolveReference(token);
            if (reference == null) throw new Exceptions.ArgumentException("The referenced sub-element does not exist.");
            return linkInstance == null ? reference : reference.InLink(linkInstance);
        }

        internal Reference InLink(Element linkInstance)
        {
            var copy = (Reference)MemberwiseClone();
            copy.LinkedElementId = ElementId;
            copy.ElementId = linkInstance.Id;
            return copy;
        }
    }

    public partial class Element
    {
        /// <summary>The reference for a sub-element token, or null when this element has no such part.</summary>
        internal virtual Reference ResolveReference(string token)
        {
            return token.Length == 0 ? new Reference(this) : ResolveGeometryReference(token);
        }

        /// <summary>The document a link instance shows; null for other elements.</summary>
        internal virtual Document LinkedDocument { get { return null; } }
    }
}
