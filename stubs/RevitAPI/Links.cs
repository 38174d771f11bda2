// Stand-in of the host's API (RevitAPI): linked models. A link type holds another in-memory
// document (the host loads it from a file; here a test or the host hands the document over);
// a link instance places it with a transform.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class RevitLinkType : ElementType
    {
        private Document linked;

        /// <summary>Links another document into <paramref name="document"/>; the linked document becomes read-only.</summary>
        public static RevitLinkType Create(Document document, Document linkedDocument)
        {
            var type = new RevitLinkType { linked = linkedDocument, Category = Category.Of(BuiltInCategory.OST_RvtLinks) };
            type.InitName(linkedDocument.Title + ".rvt");
            linkedDocument.IsLinked = true;
            return document.AddElement(type);
        }

        internal Document LinkedDocumentOrNull { get { return IsLoaded ? linked : null; } }
        internal bool IsLoaded { get; private set; } = true;
        /// <summary>
        /// Always false in this stub, unlike Revit, which reports true for a link loaded through
        /// another link.
        /// </summary>
        public bool IsNestedLink { get { return false; } }

        /// <summary>
        /// The save callback is ignored here, and unloading only clears the loaded flag that link
        /// lookups read.
        /// </summary>
        public void Unload(object saveCallback)
        {
            var old = IsLoaded; Document.Change(this, () => IsLoaded = old); IsLoaded = false;
        }
    }

    public partial class RevitLinkInstance : Element
    {
        private Transform transform = Transform.Identity;

        public static RevitLinkInstance Create(Document document, ElementId revitLinkTypeId)
        {
            var type = document.GetElement(revitLinkTypeId) as RevitLinkType;
            if (type == null) throw new Exceptions.ArgumentException("revitLinkTypeId is not a link type.");
            var instance = new RevitLinkInstance { Category = Category.Of(BuiltInCategory.OST_RvtLinks) };
            instance.InitType(type);
            var count = document.AllElements.OfType<RevitLinkInstance>().Count(x => x.GetTypeId() == type.Id) + 1;
            instance.InitName(type.Name + " : " + count + " : location <Not Shared>");
            return document.AddElement(instance);
        }

        public Document GetLinkDocument() { return (Type as RevitLinkType)?.LinkedDocumentOrNull; }
        internal override Document LinkedDocument { get { return GetLinkDocument(); } }
        public Transform GetTransform() { return new Transform(transform); }
        public Transform GetTotalTransform() { return new Transform(transform); }

        internal override void MoveBy(Transform change)
        {
            var old = transform; Document.Change(this, () => transform = old, true); transform = change.Multiply(transform);
        }

        /// <summary>The box of the linked model's elements, placed by the link's transform.</summary>
        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            var linked = GetLinkDocument();
            if (linked == null) return null;
            var corners = linked.AllElements.Where(e => e.OwnerViewId == ElementId.InvalidElementId)
                .Select(e => e.get_BoundingBox(null)).Where(b => b != null)
                .SelectMany(b => b.Corners()).Select(transform.OfPoint).ToList();
            if (corners.Count == 0) return null;
            return BoundingBoxXYZ.Of(
                new XYZ(corners.Min(p => p.X), corners.Min(p => p.Y), corners.Min(p => p.Z)),
                new XYZ(corners.Max(p => p.X), corners.Max(p => p.Y), corners.Max(p => p.Z)));
        }
    }

    public static partial class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementId, XYZ translation)
        {
            Require(document, elementId).MoveBy(Transform.CreateTranslation(translation));
        }

        public static void RotateElement(Document document, ElementId elementId, Line axis, double angle)
        {
            Require(document, elementId).MoveBy(Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin));
        }

        private static Element Require(Document document, ElementId elementId)
        {
            var element = document.GetElement(elementId);
            if (element == null) throw new Exceptions.ArgumentException("The element does not exist.");
            return element;
        }
    }

    public partial class Element
    {
        /// <summary>Moves or turns the element; elements that cannot be moved refuse.</summary>
        internal virtual void MoveBy(Transform change)
        {
            throw new Exceptions.ArgumentException("The element cannot be moved.");
        }
    }

    public partial class MEPCurve
    {
        internal override void MoveBy(Transform change) { TransformBy(change); }
    }

    public partial class FamilyInstance
    {
        internal override void MoveBy(Transform change)
        {
            var oldPoint = Location is LocationPoint p ? p.Point : null;
            var oldHand = HandOrientation; var oldFacing = FacingOrientation;
            Document.Change(this, () => { Place(oldPoint); Orient(oldHand, oldFacing); }, true);
            Place(change.OfPoint(oldPoint));
            Orient(change.OfVector(oldHand).Normalize(), change.OfVector(oldFacing).Normalize());
        }
    }
}
