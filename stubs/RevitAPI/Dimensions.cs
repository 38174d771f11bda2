// Stand-in of the host's API (RevitAPI): linear dimensions. A dimension is owned by the view it
// was made in and keeps its references and its line (a point and a direction in the view plane);
// everything else is computed from the referenced geometry as it is now:
// - each reference's coordinate is a point of its plane, line or point taken along the direction;
//   NewDimension orders the references by that coordinate;
// - Value is the distance between the two references (none for a chain, whose segments run
//   between neighbouring references); Origin is the middle of the measured span on the line;
// - the text of a segment sits TEXT_DIST_TO_LINE (paper) above the middle of its span, its height
//   TEXT_SIZE and each character 0.8 TEXT_SIZE wide (times the width factor), paper sizes times
//   the view scale; the value is shown in whole millimetres;
// - witness lines run from the referenced geometry (a face's middle, an instance's centre, a grid's
//   start, a line's point nearest the dimension line) to the line, starting WITNS_LINE_GAP_TO_ELMT off it and ending WITNS_LINE_EXTENSION past the line;
//   each end carries a diagonal tick of the tick mark's size. These lines and texts are what the
//   exporter emits and what the view box covers.
// Deleting a referenced element (or the link it is in) deletes the dimension.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum DimensionStyleType { Linear, Angular, Radial, ArcLength, SpotElevation, SpotCoordinate, SpotSlope, LinearFixed, Diameter }

    public enum ElementTypeGroup { LinearDimensionType, TextNoteType }

    public partial class DimensionType
    {
        public DimensionStyleType StyleType { get; internal set; } = DimensionStyleType.Linear;

        /// <summary>A paper length of the type in feet (0 when it has none).</summary>
        internal double Paper(BuiltInParameter id)
        {
            var parameter = get_Parameter(id);
            return parameter != null && parameter.StorageType == StorageType.Double ? parameter.AsDouble() : 0;
        }
    }

    public partial class Document
    {
        private readonly Dictionary<ElementTypeGroup, ElementId> defaultTypes = new Dictionary<ElementTypeGroup, ElementId>();

        public ElementId GetDefaultElementTypeId(ElementTypeGroup defaultTypeId)
        {
            ElementId id;
            return defaultTypes.TryGetValue(defaultTypeId, out id) ? id : ElementId.InvalidElementId;
        }

        /// <summary>A diagonal tick mark and the linear style "Linear - 2.5mm Arial" that uses it (the default).</summary>
        private void AddDimensionTypes()
        {
            const double mm = 1 / 304.8;
            var tick = AddWithoutUndo(new ElementType());
            tick.InitName("Diagonal 3mm");
            tick.Builtin(BuiltInParameter.FAMILY_WIDTH_PARAM, "Tick Size", StorageType.Double, 3 * mm, SpecTypeId.Length);
            var type = AddWithoutUndo(new DimensionType { Category = Category.Of(BuiltInCategory.OST_Dimensions) });
            type.InitName("Linear - 2.5mm Arial");
            type.Builtin(BuiltInParameter.LINEAR_DIM_TYPE, "Dimension String Type", StorageType.Integer, 0);
            type.Builtin(BuiltInParameter.DIM_WITNS_LINE_CNTRL_PARAM, "Witness Line Control", StorageType.Integer, 0);
            type.Builtin(BuiltInParameter.DIM_STYLE_ALTERNATE_UNITS, "Alternate Units", StorageType.Integer, 0);
            type.Builtin(BuiltInParameter.DIM_STYLE_TICK_MARK, "Tick Mark", StorageType.ElementId, tick.Id);
            type.Builtin(BuiltInParameter.WITNS_LINE_GAP_TO_ELMT, "Witness Line Gap to Element", StorageType.Double, 2 * mm, SpecTypeId.Length);
            type.Builtin(BuiltInParameter.WITNS_LINE_EXTENSION, "Witness Line Extension", StorageType.Double, 2.5 * mm, SpecTypeId.Length);
            type.Builtin(BuiltInParameter.TEXT_DIST_TO_LINE, "Text Offset", StorageType.Double, 1 * mm, SpecTypeId.Length);
            type.Builtin(BuiltInParameter.TEXT_SIZE, "Text Size", StorageType.Double, 2.5 * mm, SpecTypeId.Length);
            type.Builtin(BuiltInParameter.TEXT_FONT, "Text Font", StorageType.String, "Arial");
            type.Builtin(BuiltInParameter.TEXT_WIDTH_SCALE, "Width Factor", StorageType.Double, 1.0);
            type.Builtin(BuiltInParameter.TEXT_STYLE_BOLD, "Bold", StorageType.Integer, 0);
            type.Builtin(BuiltInParameter.TEXT_STYLE_ITALIC, "Italic", StorageType.Integer, 0);
            type.Builtin(BuiltInParameter.TEXT_STYLE_UNDERLINE, "Underline", StorageType.Integer, 0);
            defaultTypes[ElementTypeGroup.LinearDimensionType] = type.Id;
        }
    }

    public partial class FilteredElementCollector
    {
        public FilteredElementCollector OwnedByView(ElementId viewId) { return Narrow(e => e.OwnerViewId == viewId); }
    }

    public partial class View
    {
        /// <summary>The view this one depends on; this stand-in makes no dependent views.</summary>
        public ElementId GetPrimaryViewId() { return ElementId.InvalidElementId; }
    }

    public class ReferenceArray : IEnumerable
    {
        private readonly List<Reference> items = new List<Reference>();
        public ReferenceArray() { }
        internal ReferenceArray(IEnumerable<Reference> references) { items.AddRange(references); }
        public int Size { get { return items.Count; } }
        public bool IsEmpty { get { return items.Count == 0; } }
        public Reference get_Item(int index) { return items[index]; }
        public void Append(Reference reference) { items.Add(reference); }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
        internal List<Reference> ToList() { return items.ToList(); }
    }

    public class DimensionSegment
    {
        private readonly Dimension owner;
        private readonly int index;
        internal DimensionSegment(Dimension owner, int index) { this.owner = owner; this.index = index; }

        public double? Value { get { return owner.SpanValue(index); } }
        public string ValueOverride { get { return owner.SegmentOverride(index); } }
        public XYZ Origin { get { return owner.SpanOrigin(index); } }
    }

    public class DimensionSegmentArray : IEnumerable
    {
        private readonly List<DimensionSegment> items;
        internal DimensionSegmentArray(IEnumerable<DimensionSegment> items) { this.items = items.ToList(); }
        public int Size { get { return items.Count; } }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    /// <summary>A text of a dimension with its box (Position is the middle of its bottom edge).</summary>
    internal sealed class DimensionText
    {
        internal string Text;
        internal XYZ Position, Base, Up;
        internal double Width, Height;
    }

    public class Dimension : Element
    {
        private readonly List<Reference> references;
        private XYZ linePoint, direction;
        private XYZ[] textPositions;
        private string[] segmentOverrides;
        private string valueOverride = "", prefix = "", suffix = "", above = "", below = "";
        private bool locked, hasLeader;

        internal Dimension(View view, XYZ point, XYZ direction, List<Reference> references, DimensionType type)
        {
            Category = Category.Of(BuiltInCategory.OST_Dimensions);
            OwnerViewId = view.Id;
            InitType(type);
            linePoint = point;
            this.direction = direction;
            this.references = references;
            textPositions = new XYZ[Spans];
            segmentOverrides = Enumerable.Repeat("", Spans).ToArray();
            Builtin(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, "Comments", StorageType.String, "");
            Builtin(BuiltInParameter.ALL_MODEL_MARK, "Mark", StorageType.String, "");
        }

        private int Spans { get { return references.Count - 1; } }
        private View OwnerView { get { return Document?.GetElement(OwnerViewId) as View; } }

        public DimensionType DimensionType
        {
            get { return Type as DimensionType; }
            set { ChangeTypeId(value.Id); }
        }

        public ReferenceArray References { get { return new ReferenceArray(references); } }
        public int NumberOfSegments { get { return Spans > 1 ? Spans : 0; } }
        public DimensionSegmentArray Segments { get { return new DimensionSegmentArray(Enumerable.Range(0, NumberOfSegments).Select(i => new DimensionSegment(this, i))); } }

        /// <summary>True while every reference still points at geometry in a loaded document.</summary>
        public bool AreReferencesAvailable { get { return references.All(r => ReferencedGeometry.Of(Document, r) != null); } }

        /// <summary>True while every reference can be measured along the dimension's line.</summary>
        public bool IsValid { get { return Coordinates() != null; } }

        /// <summary>An unbound line along the dimension (its origin lies on it).</summary>
        public Curve Curve { get { return Line.CreateUnbound(linePoint, direction); } }

        public double? Value { get { return NumberOfSegments == 0 ? SpanValue(0) : null; } }

        public XYZ Origin
        {
            get
            {
                var c = Coordinates();
                return c == null ? PointAt(linePoint.DotProduct(direction)) : PointAt((c.First() + c.Last()) / 2);
            }
        }

        public XYZ TextPosition
        {
            get { RequireSingle(); return TextAt(0).Position; }
            set
            {
                RequireSingle();
                var old = textPositions; Document.Change(this, () => textPositions = old);
                textPositions = new[] { value };
            }
        }

        public void ResetTextPosition()
        {
            var old = textPositions;
            Document.Change(this, () => textPositions = old);
            textPositions = new XYZ[Spans];
        }

        public bool IsTextPositionAdjustable() { return true; }

        public string ValueOverride { get { return valueOverride; } set { Set(() => valueOverride, v => valueOverride = v, value); } }
        public string Prefix { get { return prefix; } set { Set(() => prefix, v => prefix = v, value); } }
        public string Suffix { get { return suffix; } set { Set(() => suffix, v => suffix = v, value); } }
        public string Above { get { return above; } set { Set(() => above, v => above = v, value); } }
        public string Below { get { return below; } set { Set(() => below, v => below = v, value); } }

        public bool IsLocked
        {
            get { return locked; }
            set { var old = locked; Document.Change(this, () => locked = old); locked = value; }
        }

        public bool HasLeader
        {
            get { return hasLeader; }
            set { var old = hasLeader; Document.Change(this, () => hasLeader = old); hasLeader = value; }
        }

        private void Set(Func<string> get, Action<string> set, string value)
        {
            var old = get(); Document.Change(this, () => set(old)); set(value ?? "");
        }

        private void RequireSingle()
        {
            if (NumberOfSegments != 0) throw new Exceptions.InvalidOperationException("The dimension has several segments; use its segments.");
        }

        internal override bool DependsOn(Element other)
        {
            return references.Any(r => r.Owner == other || (r.LinkedElementId != ElementId.InvalidElementId && r.ElementId == other.Id));
        }

        /// <summary>Moving a dimension moves its line (and any text placed by hand); the references stay.</summary>
        internal override void MoveBy(Transform change)
        {
            var oldPoint = linePoint; var oldDirection = direction; var oldTexts = textPositions;
            Document.Change(this, () => { linePoint = oldPoint; direction = oldDirection; textPositions = oldTexts; }, true);
            linePoint = change.OfPoint(linePoint);
            direction = change.OfVector(direction).Normalize();
            textPositions = textPositions.Select(p => p == null ? null : change.OfPoint(p)).ToArray();
        }

        /// <summary>Each reference's coordinate along the line, in order; null when one cannot be measured.</summary>
        internal List<double> Coordinates()
        {
            var result = new List<double>();
            foreach (var reference in references)
            {
                var geometry = ReferencedGeometry.Of(Document, reference);
                if (geometry == null || !geometry.Measurable(direction)) return null;
                result.Add(geometry.Anchor.DotProduct(direction));
            }
            return result;
        }

        private XYZ PointAt(double coordinate) { return linePoint + direction * (coordinate - linePoint.DotProduct(direction)); }

        internal double? SpanValue(int index)
        {
            var c = Coordinates();
            return c == null ? (double?)null : Math.Abs(c[index + 1] - c[index]);
        }

        internal XYZ SpanOrigin(int index)
        {
            var c = Coordinates();
            return c == null ? null : PointAt((c[index] + c[index + 1]) / 2);
        }

        internal string SegmentOverride(int index) { return segmentOverrides[index]; }

        /// <summary>The displayed text of a span: prefixes, the value (or its override) in whole millimetres, suffixes.</summary>
        private string Display(int index)
        {
            var type = DimensionType;
            var over = NumberOfSegments == 0 ? valueOverride : segmentOverrides[index];
            var value = string.IsNullOrEmpty(over)
                ? Math.Round((SpanValue(index) ?? 0) * 304.8).ToString("0", CultureInfo.InvariantCulture) : over;
            return (type?.Prefix ?? "") + prefix + value + suffix + (type?.Suffix ?? "");
        }

        /// <summary>The text of a span with its box, at the place set by hand or above the middle of the span.</summary>
        internal DimensionText TextAt(int index)
        {
            var view = OwnerView;
            var type = DimensionType;
            var scale = view.Scale;
            var along = direction;
            // Texts read from left to right, or from bottom to top.
            if (along.DotProduct(view.RightDirection) < -1e-9 || (Math.Abs(along.DotProduct(view.RightDirection)) <= 1e-9 && along.DotProduct(view.UpDirection) < 0))
                along = along.Negate();
            var up = view.ViewDirection.CrossProduct(along).Normalize();
            var text = Display(index);
            var size = type == null ? 2.5 / 304.8 : type.Paper(BuiltInParameter.TEXT_SIZE);
            var factor = type?.get_Parameter(BuiltInParameter.TEXT_WIDTH_SCALE)?.AsDouble() ?? 1;
            var position = textPositions[index] ?? SpanOrigin(index) + up * ((type?.Paper(BuiltInParameter.TEXT_DIST_TO_LINE) ?? 0) * scale);
            return new DimensionText
            {
                Text = text, Position = position, Base = along, Up = up,
                Width = text.Length * 0.8 * size * factor * scale, Height = size * scale
            };
        }

        /// <summary>The lines the view draws: the dimension line, one witness line and one tick per reference.</summary>
        internal List<Line> Strokes()
        {
            var view = OwnerView;
            var c = Coordinates();
            var result = new List<Line>();
            if (view == null || c == null) return result;
            var type = DimensionType;
            var scale = view.Scale;
            var across = view.ViewDirection.CrossProduct(direction).Normalize();
            var depth = view.ViewDirection * linePoint.DotProduct(view.ViewDirection);
            Func<double, double, XYZ> at = (u, v) => direction * u + across * v + depth;
            var line = linePoint.DotProduct(across);
            if (c.Last() - c.First() > 1e-9) result.Add(Line.CreateBound(at(c.First(), line), at(c.Last(), line)));
            var gap = (type?.Paper(BuiltInParameter.WITNS_LINE_GAP_TO_ELMT) ?? 0) * scale;
            var extension = (type?.Paper(BuiltInParameter.WITNS_LINE_EXTENSION) ?? 0) * scale;
            var tickId = type?.get_Parameter(BuiltInParameter.DIM_STYLE_TICK_MARK)?.AsElementId();
            var tick = tickId == null ? 0 : (Document.GetElement(tickId)?.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM)?.AsDouble() ?? 0) * scale;
            for (int i = 0; i < references.Count; i++)
            {
                var from = ReferencedGeometry.Of(Document, references[i]).Foot(linePoint).DotProduct(across);
                var side = Math.Sign(line - from);
                if (side != 0 && Math.Abs(line - from) > gap)
                    result.Add(Line.CreateBound(at(c[i], from + side * gap), at(c[i], line + side * extension)));
                if (tick > 0)
                {
                    var half = (direction + across).Normalize() * (tick / 2);
                    result.Add(Line.CreateBound(at(c[i], line) - half, at(c[i], line) + half));
                }
            }
            return result;
        }

        internal List<DimensionText> Texts()
        {
            return Coordinates() == null || OwnerView == null ? new List<DimensionText>() : Enumerable.Range(0, Spans).Select(TextAt).ToList();
        }

        /// <summary>The box of the dimension's lines and texts.</summary>
        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            var points = Strokes().SelectMany(l => l.Tessellate()).ToList();
            foreach (var t in Texts())
            {
                var corner = t.Position - t.Base * (t.Width / 2);
                points.AddRange(new[] { corner, corner + t.Base * t.Width, corner + t.Up * t.Height, corner + t.Base * t.Width + t.Up * t.Height });
            }
            if (points.Count == 0) return null;
            return BoundingBoxXYZ.Of(new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)));
        }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        /// <summary>The shortest curve this stand-in accepts (Line.CreateBound's limit).</summary>
        public double ShortCurveTolerance { get { return 1e-9; } }
    }
}

namespace Autodesk.Revit.Creation
{
    using System.Linq;
    using Autodesk.Revit.DB;

    public partial class Document
    {
        /// <summary>
        /// A dimension in the view along the line, measuring the references (at least two, each a plane
        /// normal to the line, a line across it or a point), which it orders along the line.
        /// </summary>
        public Dimension NewDimension(View view, Line line, ReferenceArray references, DimensionType dimensionType)
        {
            if (view == null || view.Document != Owner || view.IsTemplate)
                throw new Exceptions.ArgumentException("The view is not a view of this document that can hold dimensions.");
            if (line == null || Math.Abs(line.Direction.DotProduct(view.ViewDirection)) > 1e-9)
                throw new Exceptions.ArgumentException("The line is not in the view's plane.");
            var type = dimensionType ?? Owner.GetElement(Owner.GetDefaultElementTypeId(ElementTypeGroup.LinearDimensionType)) as DimensionType;
            if (type == null || type.Document != Owner) throw new Exceptions.ArgumentException("The dimension type is not in this document.");
            var list = references == null ? new List<Reference>() : references.ToList();
            if (list.Count < 2) throw new Exceptions.ArgumentException("A dimension needs at least two references.");
            var direction = line.Direction;
            var measured = list.Select(r => new { Reference = r, Geometry = ReferencedGeometry.Of(Owner, r) }).ToList();
            if (measured.Any(m => m.Geometry == null || !m.Geometry.Measurable(direction)))
                throw new Exceptions.ArgumentException("One or more references cannot be measured along the line.");
            for (int i = 0; i < list.Count; i++)
                for (int j = i + 1; j < list.Count; j++)
                    if (list[i].EqualTo(list[j])) throw new Exceptions.ArgumentException("A reference is given twice.");
            var ordered = measured.OrderBy(m => m.Geometry.Anchor.DotProduct(direction)).Select(m => m.Reference).ToList();
            return Owner.AddElement(new Dimension(view, line.Origin, direction, ordered, type));
        }
    }
}
