// Stand-in of the host's API (RevitAPI): what a reference points at, so that dimensions can measure
// it. A face reference is its plane; an edge, a pipe or duct centre line, a line; an end point of a
// centre line, a point; a family instance's centre references, the instance's three centre planes
// (normal to its hand, facing and up directions through its location); a grid, the vertical plane
// through its line. References into a link are placed by the link's transform. Also the
// references of link elements, of centre lines and of family instance planes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>A plane (Normal), a line (Along) or a point (neither), with a point on it (Anchor).</summary>
    internal sealed class ReferencedGeometry
    {
        internal XYZ Anchor;
        internal XYZ Normal;
        internal XYZ Along;

        internal ReferencedGeometry Transformed(Transform transform)
        {
            return new ReferencedGeometry
            {
                Anchor = transform.OfPoint(Anchor),
                Normal = Normal == null ? null : transform.OfVector(Normal).Normalize(),
                Along = Along == null ? null : transform.OfVector(Along).Normalize()
            };
        }

        /// <summary>True when a dimension along the direction can measure to it.</summary>
        internal bool Measurable(XYZ direction)
        {
            if (Normal != null) return Math.Abs(Normal.DotProduct(direction)) >= 1 - 1e-9;
            return Along == null || Math.Abs(Along.DotProduct(direction)) <= 1e-9;
        }

        /// <summary>Where a witness line starts: the anchor of a plane or point, a line's point nearest the given point.</summary>
        internal XYZ Foot(XYZ point)
        {
            return Along == null ? Anchor : Anchor + Along * (point - Anchor).DotProduct(Along);
        }

        /// <summary>Where the reference is in the host document's coordinates; null when it no longer resolves.</summary>
        internal static ReferencedGeometry Of(Document document, Reference reference)
        {
            if (reference == null || !reference.Owner.IsValidObject) return null;
            var toHost = Transform.Identity;
            if (reference.LinkedElementId != ElementId.InvalidElementId)
            {
                var link = document.GetElement(reference.ElementId) as RevitLinkInstance;
                if (link == null || link.GetLinkDocument() != reference.Owner.Document) return null;
                toHost = link.GetTotalTransform();
            }
            else if (reference.Owner.Document != document) return null;
            return reference.Owner.ReferenceGeometry(reference.Token)?.Transformed(toHost);
        }
    }

    public partial class Element
    {
        /// <summary>The geometry of a sub-element token in the element's own document: faces and edges of its solid.</summary>
        internal virtual ReferencedGeometry ReferenceGeometry(string token)
        {
            var reference = ResolveGeometryReference(token);
            if (reference == null) return null;
            var solid = Solids().First();
            var index = int.Parse(token.Substring(5));
            if (token.StartsWith("face:"))
            {
                var face = solid.Faces.Cast<PlanarFace>().ElementAt(index);
                var box = face.GetBoundingBox();
                var middle = face.Evaluate(new UV((box.Min.U + box.Max.U) / 2, (box.Min.V + box.Max.V) / 2));
                return new ReferencedGeometry { Anchor = middle, Normal = face.FaceNormal };
            }
            var edge = solid.Edges.Cast<Edge>().ElementAt(index).AsCurve();
            return new ReferencedGeometry { Anchor = edge.Evaluate(0.5, true), Along = (edge.GetEndPoint(1) - edge.GetEndPoint(0)).Normalize() };
        }

        /// <summary>Geometry besides the solids that the options ask for (centre lines).</summary>
        internal virtual IEnumerable<GeometryObject> ExtraGeometry(Options options) { yield break; }
    }

    public partial class Reference
    {
        /// <summary>This reference to an element of a linked document, as seen through the link instance.</summary>
        public Reference CreateLinkReference(RevitLinkInstance revitLinkInstance)
        {
            if (revitLinkInstance == null || LinkedElementId != ElementId.InvalidElementId
                || revitLinkInstance.GetLinkDocument() != Owner.Document)
                throw new Exceptions.ArgumentException("The reference is not in the document this link shows.");
            return InLink(revitLinkInstance);
        }

        /// <summary>A link reference as a reference within the linked document.</summary>
        public Reference CreateReferenceInLink()
        {
            if (LinkedElementId == ElementId.InvalidElementId)
                throw new Exceptions.InvalidOperationException("The reference is not a reference to a linked element.");
            var copy = (Reference)MemberwiseClone();
            copy.ElementId = LinkedElementId;
            copy.LinkedElementId = ElementId.InvalidElementId;
            return copy;
        }
    }

    public partial class Line
    {
        /// <summary>The reference of a centre line an element's geometry gives; null for other lines.</summary>
        public Reference Reference { get; internal set; }

        public Reference GetEndPointReference(int index)
        {
            if (index != 0 && index != 1) throw new Exceptions.ArgumentException("The index must be 0 or 1.");
            return Reference == null ? null
                : new Reference(Reference.Owner, Reference.Token + ":end" + index, ElementReferenceType.REFERENCE_TYPE_NONE);
        }
    }

    public partial class MEPCurve
    {
        /// <summary>The centre line ("center") with its end points, when references and non-visible objects are asked for.</summary>
        internal override IEnumerable<GeometryObject> ExtraGeometry(Options options)
        {
            if (options.ComputeReferences && options.IncludeNonVisibleObjects)
            {
                var line = Line.CreateBound(Start, End);
                line.Reference = new Reference(this, "center", ElementReferenceType.REFERENCE_TYPE_LINEAR);
                yield return line;
            }
        }

        internal override Reference ResolveReference(string token)
        {
            if (token == "center") return new Reference(this, token, ElementReferenceType.REFERENCE_TYPE_LINEAR);
            if (token == "center:end0" || token == "center:end1") return new Reference(this, token, ElementReferenceType.REFERENCE_TYPE_NONE);
            return base.ResolveReference(token);
        }

        internal override ReferencedGeometry ReferenceGeometry(string token)
        {
            if (token == "center") return new ReferencedGeometry { Anchor = Start, Along = Axis };
            if (token == "center:end0") return new ReferencedGeometry { Anchor = Start };
            if (token == "center:end1") return new ReferencedGeometry { Anchor = End };
            return base.ReferenceGeometry(token);
        }
    }

    public enum FamilyInstanceReferenceType { CenterLeftRight, CenterFrontBack, CenterElevation }

    public partial class FamilyInstance
    {
        /// <summary>The face the instance is placed on; this stand-in places instances on points only.</summary>
        public Reference HostFace { get { return null; } }

        /// <summary>The instance's centre plane of the kind: normal to its hand, facing or up direction.</summary>
        public IList<Reference> GetReferences(FamilyInstanceReferenceType referenceType)
        {
            return new List<Reference> { new Reference(this, "plane:" + referenceType, ElementReferenceType.REFERENCE_TYPE_NONE) };
        }

        internal override Reference ResolveReference(string token)
        {
            FamilyInstanceReferenceType type;
            if (token.StartsWith("plane:") && Enum.TryParse(token.Substring(6), out type)) return GetReferences(type)[0];
            return base.ResolveReference(token);
        }

        internal override ReferencedGeometry ReferenceGeometry(string token)
        {
            FamilyInstanceReferenceType type;
            if (!token.StartsWith("plane:") || !Enum.TryParse(token.Substring(6), out type)) return base.ReferenceGeometry(token);
            var frame = GetTransform();
            var normal = type == FamilyInstanceReferenceType.CenterLeftRight ? frame.BasisX
                : type == FamilyInstanceReferenceType.CenterFrontBack ? frame.BasisY : frame.BasisZ;
            return new ReferencedGeometry { Anchor = frame.Origin, Normal = normal.Normalize() };
        }
    }

    /// <summary>Placement-only hosts; the add-in only asks whether a host is one of them.</summary>
    public class ReferencePlane : Element { }

    public class SketchPlane : Element { }

    /// <summary>A triangulated surface; elements of this stand-in have solids only.</summary>
    public class Mesh : GeometryObject
    {
        internal Mesh() { }
        public int NumTriangles { get { return 0; } }
    }

    public partial class Curve
    {
        /// <summary>Curves here are parametrised by length, so the normalised parameter is the fraction of the length.</summary>
        public double ComputeNormalizedParameter(double rawParameter) { return rawParameter / Length; }
    }

    public partial class Outline : IDisposable
    {
        public void Dispose() { }
    }
}
