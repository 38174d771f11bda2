// Stand-in of the host's API (RevitAPI): walls and floors, the hosts openings cross. A wall is a
// box along its location line (the type's width, the given height); a floor is a box over its
// boundary's extents, the type's thickness below its level.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum WallKind { Unknown = -1, Basic, Curtain, Stacked }

    public class WallType : ElementType
    {
        private double width = 200 / 304.8;

        public double Width
        {
            get { return width; }
            set { var old = width; Document.Change(this, () => width = old, true); width = value; }
        }

        /// <summary>
        /// Every wall type reports Basic in this stub, unlike Revit, which reports the type's
        /// actual kind, such as Curtain or Stacked.
        /// </summary>
        public WallKind Kind { get { return WallKind.Basic; } }
    }

    public class FloorType : ElementType
    {
        internal double Thickness { get; set; } = 200 / 304.8;
    }

    public class Wall : Element
    {
        private Curve curve;
        private double height;
        private bool flipped;

        /// <summary>
        /// The structural flag is ignored in this stub, while Revit uses it to make the wall
        /// structural.
        /// </summary>
        public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId, double height,
            double offset, bool flip, bool structural)
        {
            var type = document.GetElement(wallTypeId) as WallType;
            var level = document.GetElement(levelId) as Level;
            // Only a Line is accepted here, whereas Revit also builds walls along arcs.
            if (type == null || level == null || !(curve is Line)) throw new Exceptions.ArgumentException("The wall type, level or line is invalid.");
            var lift = XYZ.BasisZ * (level.Elevation + offset - curve.GetEndPoint(0).Z);
            var wall = new Wall
            {
                Category = Category.Of(BuiltInCategory.OST_Walls),
                curve = Line.CreateBound(curve.GetEndPoint(0) + lift, curve.GetEndPoint(1) + lift),
                height = height,
                flipped = flip
            };
            wall.InitType(type);
            wall.InitName(type.Name);
            wall.LevelId = levelId;
            return document.AddElement(wall);
        }

        public override Location Location
        {
            get { return new LocationCurve(() => curve, value => { var old = curve; Document.Change(this, () => curve = old, true); curve = value; }); }
        }

        public WallType WallType { get { return Type as WallType; } }
        public double Width { get { return WallType == null ? 0 : WallType.Width; } }

        /// <summary>The exterior side: left of the location line, turned round when flipped.</summary>
        public XYZ Orientation
        {
            get
            {
                var along = (curve.GetEndPoint(1) - curve.GetEndPoint(0)).Normalize();
                var side = XYZ.BasisZ.CrossProduct(along).Negate();
                return flipped ? side.Negate() : side;
            }
        }

        internal override void MoveBy(Transform change)
        {
            var old = curve; Document.Change(this, () => curve = old, true); curve = curve.CreateTransformed(change);
        }

        private Transform Frame()
        {
            var along = (curve.GetEndPoint(1) - curve.GetEndPoint(0)).Normalize();
            var frame = Transform.Identity;
            frame.Origin = curve.GetEndPoint(0); frame.BasisX = along; frame.BasisY = XYZ.BasisZ.CrossProduct(along); frame.BasisZ = XYZ.BasisZ;
            return frame;
        }

        internal override IEnumerable<Solid> Solids()
        {
            yield return Solid.Box(Frame(), new XYZ(0, -Width / 2, 0), new XYZ(curve.Length, Width / 2, height), this);
        }

        public override BoundingBoxXYZ get_BoundingBox(View view) { return Solids().First().GetBoundingBox(); }

        internal override void OrientHosted(FamilyInstance instance)
        {
            instance.Orient(Frame().BasisX, Orientation);
        }
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> curves = new List<Curve>();
        public void Append(Curve curve) { curves.Add(curve); }
        public IEnumerator<Curve> GetEnumerator() { return curves.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class Floor : Element
    {
        private XYZ min, max;

        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId)
        {
            var type = document.GetElement(floorTypeId) as FloorType;
            var level = document.GetElement(levelId) as Level;
            var points = profile.SelectMany(loop => loop).SelectMany(c => new[] { c.GetEndPoint(0), c.GetEndPoint(1) }).ToList();
            if (type == null || level == null || points.Count == 0) throw new Exceptions.ArgumentException("The floor type, level or profile is invalid.");
            var floor = new Floor
            {
                Category = Category.Of(BuiltInCategory.OST_Floors),
                min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), level.Elevation - type.Thickness),
                max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), level.Elevation)
            };
            floor.InitType(type);
            floor.InitName(type.Name);
            floor.LevelId = levelId;
            floor.Builtin(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL, "Structural", StorageType.Integer, 0);
            return document.AddElement(floor);
        }

        internal override IEnumerable<Solid> Solids() { yield return Solid.Box(Transform.Identity, min, max, this); }
        public override BoundingBoxXYZ get_BoundingBox(View view) { return BoundingBoxXYZ.Of(min, max); }

        internal override void MoveBy(Transform change)
        {
            var oldMin = min; var oldMax = max;
            Document.Change(this, () => { min = oldMin; max = oldMax; }, true);
            min = change.OfPoint(min); max = change.OfPoint(max);
        }
    }
}
