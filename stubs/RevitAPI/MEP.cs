// Stand-in of the host's API (RevitAPI): pipes and ducts (straight MEP curves with a round or
// rectangular profile), their types, system types, systems and end connectors.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB
{
    public enum ConnectorProfileType { Invalid, Round, Rectangular, Oval }

    public enum ConnectorType { Invalid, End, Curve, Physical, Logical }

    public abstract class MEPCurveType : ElementType
    {
        internal ConnectorProfileType Shape { get; set; } = ConnectorProfileType.Round;
    }

    public abstract class MEPSystemType : ElementType
    {
        /// <summary>The system classification shown by the host ("Domestic Cold Water", "Supply Air").</summary>
        internal string Classification { get; set; } = "";
    }

    public class MEPSystem : Element { }

    public partial class MEPCurve : Element
    {
        private Curve curve;
        private double diameter = 0.5;
        private double width = 1, height = 1;
        private XYZ widthAxis;
        private readonly ElementId systemTypeId;

        internal MEPCurve(BuiltInCategory category, ConnectorProfileType shape, ElementId systemTypeId, XYZ start, XYZ end)
        {
            Category = Category.Of(category);
            Shape = shape;
            this.systemTypeId = systemTypeId;
            curve = Line.CreateBound(start, end);
            widthAxis = DefaultWidthAxis((end - start).Normalize());
            Builtin(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, "Comments", StorageType.String, "");
            Builtin(BuiltInParameter.ALL_MODEL_MARK, "Mark", StorageType.String, "");
            Computed(BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM, "System Classification", StorageType.String,
                () => (Document?.GetElement(systemTypeId) as MEPSystemType)?.Classification ?? "");
            if (shape == ConnectorProfileType.Round)
            {
                Computed(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, "Diameter", StorageType.Double, () => diameter,
                    v => Resize(() => diameter, x => diameter = x, (double)v), SpecTypeId.Length);
                Computed(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER, "Outside Diameter", StorageType.Double,
                    () => diameter + 2 * WallThickness, null, SpecTypeId.Length);
            }
            else
            {
                Computed(BuiltInParameter.RBS_CURVE_WIDTH_PARAM, "Width", StorageType.Double, () => width,
                    v => Resize(() => width, x => width = x, (double)v), SpecTypeId.Length);
                Computed(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM, "Height", StorageType.Double, () => height,
                    v => Resize(() => height, x => height = x, (double)v), SpecTypeId.Length);
            }
        }

        /// <summary>The pipe wall this stand-in assumes: 5% of the inside diameter.</summary>
        private double WallThickness { get { return Category.BuiltInCategory == BuiltInCategory.OST_PipeCurves ? diameter * 0.05 : 0; } }

        internal ConnectorProfileType Shape { get; }
        internal double Diameter { get { return diameter; } }
        internal double Width { get { return width; } }
        internal double Height { get { return height; } }
        internal XYZ WidthAxis { get { return widthAxis; } }
        internal XYZ Start { get { return curve.GetEndPoint(0); } }
        internal XYZ End { get { return curve.GetEndPoint(1); } }
        internal XYZ Axis { get { return (End - Start).Normalize(); } }

        private void Resize(Func<double> get, Action<double> set, double value)
        {
            if (value <= 0) throw new Exceptions.ArgumentException("The size must be positive.");
            var old = get();
            Document.Change(this, () => set(old), true);
            set(value);
        }

        private static XYZ DefaultWidthAxis(XYZ axis)
        {
            var horizontal = axis.CrossProduct(XYZ.BasisZ);
            return horizontal.GetLength() < 1e-9 ? XYZ.BasisX : horizontal.Normalize();
        }

        public override Location Location
        {
            get
            {
                return new LocationCurve(() => curve, value =>
                {
                    var old = curve; var oldAxis = widthAxis;
                    Document.Change(this, () => { curve = old; widthAxis = oldAxis; }, true);
                    curve = value;
                    var axis = (value.GetEndPoint(1) - value.GetEndPoint(0)).Normalize();
                    var projected = widthAxis - axis * widthAxis.DotProduct(axis);
                    widthAxis = projected.GetLength() < 1e-9 ? DefaultWidthAxis(axis) : projected.Normalize();
                });
            }
        }

        /// <summary>Moves the curve by a transform (rotation or translation), keeping its profile orientation.</summary>
        internal void TransformBy(Transform transform)
        {
            var old = curve; var oldAxis = widthAxis;
            Document.Change(this, () => { curve = old; widthAxis = oldAxis; }, true);
            curve = curve.CreateTransformed(transform);
            widthAxis = transform.OfVector(widthAxis).Normalize();
        }

        /// <summary>Half-extents of the profile along the width and height axes.</summary>
        internal void ProfileHalfSizes(out XYZ w, out XYZ h)
        {
            var heightAxis = Axis.CrossProduct(widthAxis).Normalize();
            if (Shape == ConnectorProfileType.Round)
            {
                var r = diameter / 2 + WallThickness;
                w = widthAxis * r; h = heightAxis * r;
            }
            else
            {
                w = widthAxis * (width / 2); h = heightAxis * (height / 2);
            }
        }

        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            XYZ w, h;
            ProfileHalfSizes(out w, out h);
            var points = new List<XYZ>();
            foreach (var end in new[] { Start, End })
                foreach (var sw in new[] { -1.0, 1.0 })
                    foreach (var sh in new[] { -1.0, 1.0 })
                        points.Add(end + w * sw + h * sh);
            return BoundingBoxXYZ.Of(
                new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)));
        }

        public MEPSystem MEPSystem
        {
            get
            {
                var type = Document?.GetElement(systemTypeId) as MEPSystemType;
                if (type == null) return null;
                return Document.AllElements.OfType<MEPSystem>().FirstOrDefault(s => s.GetTypeId() == type.Id);
            }
        }

        public ConnectorManager ConnectorManager { get { return new ConnectorManager(this); } }

        internal static T Create<T>(T curve, Document document, ElementId systemTypeId, ElementId typeId, ElementId levelId)
            where T : MEPCurve
        {
            var type = document.GetElement(typeId) as MEPCurveType;
            if (type == null) throw new Exceptions.ArgumentException("The type is not a pipe or duct type.");
            if (!(document.GetElement(systemTypeId) is MEPSystemType) || !(document.GetElement(levelId) is Level))
                throw new Exceptions.ArgumentException("The system type or level is invalid.");
            curve.InitType(type);
            curve.LevelId = levelId;
            curve.InitName(type.Name);
            document.AddElement(curve);
            if (!document.AllElements.OfType<MEPSystem>().Any(s => s.GetTypeId() == systemTypeId))
            {
                var system = new MEPSystem();
                system.InitType((ElementType)document.GetElement(systemTypeId));
                system.InitName(document.GetElement(systemTypeId).Name + " 1");
                document.AddElement(system);
            }
            return curve;
        }
    }

    public class ConnectorManager
    {
        private readonly MEPCurve owner;
        internal ConnectorManager(MEPCurve owner) { this.owner = owner; }

        public ConnectorSet Connectors
        {
            get { return new ConnectorSet(new[] { new Connector(owner, 0), new Connector(owner, 1) }); }
        }
    }

    public class ConnectorSet : IEnumerable
    {
        private readonly List<Connector> items;
        internal ConnectorSet(IEnumerable<Connector> items) { this.items = items.ToList(); }
        public int Size { get { return items.Count; } }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public class Connector
    {
        private readonly MEPCurve owner;
        private readonly int end;

        internal Connector(MEPCurve owner, int end) { this.owner = owner; this.end = end; }

        public ConnectorProfileType Shape { get { return owner.Shape; } }
        public ConnectorType ConnectorType { get { return ConnectorType.End; } }
        public XYZ Origin { get { return end == 0 ? owner.Start : owner.End; } }
        /// <summary>
        /// Always false in this stub, unlike Revit, where a connector joined to another reports
        /// true.
        /// </summary>
        public bool IsConnected { get { return false; } }
        /// <summary>
        /// Half the diameter is returned for any shape here, while Revit throws when Radius is read
        /// on a connector that is not round.
        /// </summary>
        public double Radius { get { return owner.Diameter / 2; } }
        /// <summary>
        /// Width and Height are returned for any shape here, while Revit throws when they are read
        /// on a round connector.
        /// </summary>
        public double Width { get { return owner.Width; } }
        public double Height { get { return owner.Height; } }

        /// <summary>Z points out of the curve's end, X along the profile's width.</summary>
        public Transform CoordinateSystem
        {
            get
            {
                var z = end == 0 ? owner.Axis.Negate() : owner.Axis;
                var x = owner.WidthAxis;
                var t = Transform.Identity;
                t.Origin = Origin; t.BasisX = x; t.BasisY = z.CrossProduct(x); t.BasisZ = z;
                return t;
            }
        }
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public class PipeType : MEPCurveType { }

    public class PipingSystemType : MEPSystemType { }

    public class Pipe : MEPCurve
    {
        private Pipe(ElementId systemTypeId, XYZ start, XYZ end)
            : base(BuiltInCategory.OST_PipeCurves, ConnectorProfileType.Round, systemTypeId, start, end) { }

        public static Pipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
        {
            if (!(document.GetElement(systemTypeId) is PipingSystemType))
                throw new Exceptions.ArgumentException("The system type is not a piping system type.");
            return Create(new Pipe(systemTypeId, startPoint, endPoint), document, systemTypeId, pipeTypeId, levelId);
        }
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public class DuctType : MEPCurveType { }

    public class MechanicalSystemType : MEPSystemType { }

    public class Duct : MEPCurve
    {
        private Duct(ElementId systemTypeId, ConnectorProfileType shape, XYZ start, XYZ end)
            : base(BuiltInCategory.OST_DuctCurves, shape, systemTypeId, start, end) { }

        public static Duct Create(Document document, ElementId systemTypeId, ElementId ductTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
        {
            var type = document.GetElement(ductTypeId) as DuctType;
            if (type == null || !(document.GetElement(systemTypeId) is MechanicalSystemType))
                throw new Exceptions.ArgumentException("The duct type or system type is invalid.");
            return Create(new Duct(systemTypeId, type.Shape, startPoint, endPoint), document, systemTypeId, ductTypeId, levelId);
        }
    }
}
