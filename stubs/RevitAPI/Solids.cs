// Stand-in of the host's API (RevitAPI): element geometry. Every solid is a convex polyhedron
// (elements are boxes: walls, floors, MEP curves and family instances); faces are planar with
// edges and references; the intersection of two solids is computed exactly by clipping.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Builds element geometry from convex polygons: a box placed by a frame becomes a Solid whose
    /// polygons each become a PlanarFace, and edges shared by two faces are kept once. A face or
    /// edge reference carries a "face:i" or "edge:i" token, which is resolved against the owning
    /// element's first solid. The solid's own Edges are deduplicated and indexed, but a face's
    /// EdgeLoops use that face's edge objects, which the "edge:i" tokens do not index.
    /// </summary>
    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }

    public class Options : IDisposable
    {
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public View View { get; set; }
        public void Dispose() { }
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>, IDisposable
    {
        private readonly List<GeometryObject> items;
        internal GeometryElement(IEnumerable<GeometryObject> items) { this.items = items.ToList(); }
        public IEnumerator<GeometryObject> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public void Dispose() { }
    }

    public class GeometryInstance : GeometryObject
    {
        private readonly GeometryElement symbol;
        internal GeometryInstance(GeometryElement symbol, Transform transform) { this.symbol = symbol; Transform = transform; }
        public Transform Transform { get; }
        public GeometryElement GetSymbolGeometry() { return symbol; }
    }

    public class UV
    {
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
    }

    public class BoundingBoxUV
    {
        internal BoundingBoxUV(UV min, UV max) { Min = min; Max = max; }
        public UV Min { get; }
        public UV Max { get; }
    }

    public class Solid : GeometryObject, IDisposable
    {
        private const double Tolerance = 1e-9;
        private readonly List<List<XYZ>> polygons;
        private readonly List<PlanarFace> faces;
        private readonly List<Edge> edges;

        /// <summary>Polygons with outward normals (vertices counter-clockwise seen from outside).</summary>
        internal Solid(IEnumerable<List<XYZ>> polygons, Element owner)
        {
            this.polygons = polygons.Where(p => p.Count >= 3 && PolygonArea(p) > Tolerance).ToList();
            Owner = owner;
            faces = this.polygons.Select((p, i) => new PlanarFace(this, i, p)).ToList();
            edges = new List<Edge>();
            foreach (var face in faces)
                foreach (var edge in face.OwnEdges)
                    if (!edges.Any(e => e.Joins(edge))) edges.Add(edge);
            for (int i = 0; i < edges.Count; i++) edges[i].Index = i;
        }

        /// <summary>The element whose geometry this is, when it gives references.</summary>
        internal Element Owner { get; }

        public FaceArray Faces { get { return new FaceArray(faces); } }
        public EdgeArray Edges { get { return new EdgeArray(edges); } }

        public double Volume
        {
            get
            {
                double sum = 0;
                foreach (var p in polygons)
                {
                    var normal = PolygonNormal(p);
                    sum += p[0].DotProduct(normal) * PolygonArea(p);
                }
                return Math.Abs(sum) / 3.0;
            }
        }

        public BoundingBoxXYZ GetBoundingBox()
        {
            var points = polygons.SelectMany(p => p).ToList();
            if (points.Count == 0) return BoundingBoxXYZ.Of(XYZ.Zero, XYZ.Zero);
            return BoundingBoxXYZ.Of(
                new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)));
        }

        public void Dispose() { }

        internal Solid Transformed(Transform transform, Element owner)
        {
            return new Solid(polygons.Select(p => p.Select(transform.OfPoint).ToList()), owner);
        }

        /// <summary>A box: the local extents min..max placed by the frame.</summary>
        internal static Solid Box(Transform frame, XYZ min, XYZ max, Element owner)
        {
            Func<double, double, double, XYZ> c = (x, y, z) => frame.OfPoint(new XYZ(x, y, z));
            double x0 = min.X, y0 = min.Y, z0 = min.Z, x1 = max.X, y1 = max.Y, z1 = max.Z;
            var sides = new List<List<XYZ>>
            {
                new List<XYZ> { c(x0, y0, z0), c(x0, y1, z0), c(x1, y1, z0), c(x1, y0, z0) }, // bottom (-Z)
                new List<XYZ> { c(x0, y0, z1), c(x1, y0, z1), c(x1, y1, z1), c(x0, y1, z1) }, // top (+Z)
                new List<XYZ> { c(x0, y0, z0), c(x1, y0, z0), c(x1, y0, z1), c(x0, y0, z1) }, // front (-Y)
                new List<XYZ> { c(x0, y1, z0), c(x0, y1, z1), c(x1, y1, z1), c(x1, y1, z0) }, // back (+Y)
                new List<XYZ> { c(x0, y0, z0), c(x0, y0, z1), c(x0, y1, z1), c(x0, y1, z0) }, // left (-X)
                new List<XYZ> { c(x1, y0, z0), c(x1, y1, z0), c(x1, y1, z1), c(x1, y0, z1) }, // right (+X)
            };
            // A frame with a reflection turns the polygons inside out; reverse them to keep normals outward.
            if (frame.BasisX.CrossProduct(frame.BasisY).DotProduct(frame.BasisZ) < 0) foreach (var s in sides) s.Reverse();
            return new Solid(sides, owner);
        }

        /// <summary>The part of this solid inside the other (both convex).</summary>
        internal Solid IntersectWith(Solid other)
        {
            var current = polygons.Select(p => p.ToList()).ToList();
            foreach (var face in other.faces)
            {
                current = Clip(current, face.Origin, face.FaceNormal);
                if (current.Count == 0) break;
            }
            return new Solid(current, null);
        }

        /// <summary>Keeps the half-space behind the plane (opposite its normal) and caps the cut.</summary>
        private static List<List<XYZ>> Clip(List<List<XYZ>> input, XYZ origin, XYZ normal)
        {
            var result = new List<List<XYZ>>();
            var cut = new List<XYZ>();
            foreach (var polygon in input)
            {
                var kept = new List<XYZ>();
                for (int i = 0; i < polygon.Count; i++)
                {
                    var a = polygon[i];
                    var b = polygon[(i + 1) % polygon.Count];
                    double da = (a - origin).DotProduct(normal), db = (b - origin).DotProduct(normal);
                    if (da <= Tolerance) kept.Add(a);
                    if ((da < -Tolerance && db > Tolerance) || (da > Tolerance && db < -Tolerance))
                    {
                        var p = a + (b - a) * (da / (da - db));
                        kept.Add(p);
                        cut.Add(p);
                    }
                    else if (Math.Abs(da) <= Tolerance) cut.Add(a);
                }
                if (kept.Count >= 3) result.Add(kept);
            }
            var cap = OrderAround(Distinct(cut), normal);
            if (cap.Count >= 3) result.Add(cap);
            return result;
        }

        private static List<XYZ> Distinct(List<XYZ> points)
        {
            var result = new List<XYZ>();
            foreach (var p in points) if (!result.Any(q => q.DistanceTo(p) < 1e-7)) result.Add(p);
            return result;
        }

        /// <summary>Orders coplanar points counter-clockwise around the normal.</summary>
        private static List<XYZ> OrderAround(List<XYZ> points, XYZ normal)
        {
            if (points.Count < 3) return points;
            var centre = points.Aggregate(XYZ.Zero, (s, p) => s + p) / points.Count;
            var u = (points[0] - centre).Normalize();
            var v = normal.CrossProduct(u);
            return points.OrderBy(p => Math.Atan2((p - centre).DotProduct(v), (p - centre).DotProduct(u))).ToList();
        }

        internal static XYZ PolygonNormal(List<XYZ> p)
        {
            var sum = XYZ.Zero;
            for (int i = 0; i < p.Count; i++) sum += p[i].CrossProduct(p[(i + 1) % p.Count]);
            return sum.Normalize();
        }

        internal static double PolygonArea(List<XYZ> p)
        {
            var sum = XYZ.Zero;
            for (int i = 0; i < p.Count; i++) sum += p[i].CrossProduct(p[(i + 1) % p.Count]);
            return sum.GetLength() / 2;
        }
    }

    public abstract class Face : GeometryObject
    {
        public abstract double Area { get; }
        public abstract Reference Reference { get; }
        public abstract EdgeArrayArray EdgeLoops { get; }
        public abstract XYZ Evaluate(UV parameters);
        public abstract bool IsInside(UV point);
        public abstract IntersectionResult Project(XYZ point);
        public abstract BoundingBoxUV GetBoundingBox();
    }

    public class PlanarFace : Face
    {
        private readonly Solid solid;
        private readonly List<XYZ> vertices;

        internal PlanarFace(Solid solid, int index, List<XYZ> vertices)
        {
            this.solid = solid;
            this.vertices = vertices;
            Index = index;
            FaceNormal = Solid.PolygonNormal(vertices);
            Origin = vertices[0];
            XVector = (vertices[1] - vertices[0]).Normalize();
            YVector = FaceNormal.CrossProduct(XVector);
            OwnEdges = vertices.Select((v, i) => new Edge(solid, this, v, vertices[(i + 1) % vertices.Count])).ToList();
        }

        internal int Index { get; }
        internal List<Edge> OwnEdges { get; }

        public XYZ FaceNormal { get; }
        public XYZ Origin { get; }
        public XYZ XVector { get; }
        public XYZ YVector { get; }
        public override double Area { get { return Solid.PolygonArea(vertices); } }

        public override Reference Reference
        {
            get { return solid.Owner == null ? null : new Reference(solid.Owner, "face:" + Index, ElementReferenceType.REFERENCE_TYPE_SURFACE); }
        }

        public override EdgeArrayArray EdgeLoops { get { return new EdgeArrayArray(new[] { new EdgeArray(OwnEdges) }); } }

        private UV ToUV(XYZ point) { var d = point - Origin; return new UV(d.DotProduct(XVector), d.DotProduct(YVector)); }

        public override XYZ Evaluate(UV parameters) { return Origin + XVector * parameters.U + YVector * parameters.V; }

        public override bool IsInside(UV point)
        {
            var uv = vertices.Select(ToUV).ToList();
            for (int i = 0; i < uv.Count; i++)
            {
                var a = uv[i]; var b = uv[(i + 1) % uv.Count];
                if ((b.U - a.U) * (point.V - a.V) - (b.V - a.V) * (point.U - a.U) < -1e-9) return false;
            }
            return true;
        }

        /// <summary>The nearest point of the face's plane; null when it falls outside the face.</summary>
        public override IntersectionResult Project(XYZ point)
        {
            var uv = ToUV(point);
            if (!IsInside(uv)) return null;
            var foot = Evaluate(uv);
            return new IntersectionResult { XYZPoint = foot, UVPoint = uv, Distance = foot.DistanceTo(point) };
        }

        public override BoundingBoxUV GetBoundingBox()
        {
            var uv = vertices.Select(ToUV).ToList();
            return new BoundingBoxUV(new UV(uv.Min(p => p.U), uv.Min(p => p.V)), new UV(uv.Max(p => p.U), uv.Max(p => p.V)));
        }
    }

    public class Edge : GeometryObject
    {
        private readonly Solid solid;
        private readonly XYZ start, end;

        internal Edge(Solid solid, PlanarFace face, XYZ start, XYZ end) { this.solid = solid; this.start = start; this.end = end; }

        internal int Index { get; set; }

        internal bool Joins(Edge other)
        {
            return (start.IsAlmostEqualTo(other.start, 1e-7) && end.IsAlmostEqualTo(other.end, 1e-7))
                || (start.IsAlmostEqualTo(other.end, 1e-7) && end.IsAlmostEqualTo(other.start, 1e-7));
        }

        public Curve AsCurve() { return Line.CreateBound(start, end); }

        public Reference Reference
        {
            get { return solid.Owner == null ? null : new Reference(solid.Owner, "edge:" + Index, ElementReferenceType.REFERENCE_TYPE_LINEAR); }
        }
    }

    public class FaceArray : IEnumerable
    {
        private readonly List<PlanarFace> items;
        internal FaceArray(IEnumerable<PlanarFace> items) { this.items = items.ToList(); }
        public int Size { get { return items.Count; } }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public class EdgeArray : IEnumerable
    {
        private readonly List<Edge> items;
        internal EdgeArray(IEnumerable<Edge> items) { this.items = items.ToList(); }
        public int Size { get { return items.Count; } }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public class EdgeArrayArray : IEnumerable
    {
        private readonly List<EdgeArray> items;
        internal EdgeArrayArray(IEnumerable<EdgeArray> items) { this.items = items.ToList(); }
        public int Size { get { return items.Count; } }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public static class SolidUtils
    {
        public static Solid CreateTransformed(Solid solid, Transform transform) { return solid.Transformed(transform, null); }
        public static Solid Clone(Solid solid) { return solid.Transformed(Transform.Identity, solid.Owner); }
    }

    public enum BooleanOperationsType { Union, Difference, Intersect }

    public static class BooleanOperationsUtils
    {
        public static Solid ExecuteBooleanOperation(Solid solid0, Solid solid1, BooleanOperationsType booleanType)
        {
            // Union and Difference throw in this stub, whereas the host's ExecuteBooleanOperation
            // computes all three operation types. Only Intersect reaches the clipping code, and
            // that code is exact only when both solids are convex.
            if (booleanType != BooleanOperationsType.Intersect)
                throw new Exceptions.InvalidOperationException("This stand-in computes intersections only.");
            return solid0.IntersectWith(solid1);
        }
    }

    public partial class Element
    {
        /// <summary>The element's solids in model coordinates; none for elements without geometry.</summary>
        internal virtual IEnumerable<Solid> Solids() { yield break; }

        public GeometryElement get_Geometry(Options options)
        {
            var items = Solids().Cast<GeometryObject>().Concat(ExtraGeometry(options)).ToList();
            return items.Count == 0 ? null : new GeometryElement(items);
        }

        /// <summary>Resolves "face:i" and "edge:i" tokens against the element's solid.</summary>
        internal Reference ResolveGeometryReference(string token)
        {
            var solid = Solids().FirstOrDefault();
            if (solid == null) return null;
            int index;
            if (token.StartsWith("face:") && int.TryParse(token.Substring(5), out index))
                return solid.Faces.Cast<PlanarFace>().ElementAtOrDefault(index)?.Reference;
            if (token.StartsWith("edge:") && int.TryParse(token.Substring(5), out index))
                return solid.Edges.Cast<Edge>().ElementAtOrDefault(index)?.Reference;
            return null;
        }
    }

    public partial class MEPCurve
    {
        /// <summary>A box around the curve with the profile's (outer) width and height.</summary>
        internal override IEnumerable<Solid> Solids()
        {
            XYZ w, h;
            ProfileHalfSizes(out w, out h);
            var frame = Transform.Identity;
            frame.Origin = Start; frame.BasisX = w.Normalize(); frame.BasisY = h.Normalize(); frame.BasisZ = Axis;
            yield return Solid.Box(frame, new XYZ(-w.GetLength(), -h.GetLength(), 0), new XYZ(w.GetLength(), h.GetLength(), Start.DistanceTo(End)), this);
        }
    }

    public partial class FamilyInstance
    {
        internal override IEnumerable<Solid> Solids()
        {
            // Every family instance in this stub gets one box from its Width, Depth and Height
            // values, centred on its transform's origin. It gets no solid when any of those values
            // is zero or negative. The host instead gives an instance the geometry its family
            // defines.
            var half = new XYZ(Size("Width") / 2, Size("Depth") / 2, Size("Height") / 2);
            if (half.X <= 0 || half.Y <= 0 || half.Z <= 0) yield break;
            yield return Solid.Box(GetTransform(), half.Negate(), half, this);
        }
    }
}
