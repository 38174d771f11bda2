// Stand-in of the host's API (RevitAPI): text notes and detail curves, annotations their view owns
// (deleting the view deletes them). A text note hangs from its point (the top-left corner of its
// text): each character is 0.8 × its type's Text Size wide and each line 1.5 × Text Size tall, paper
// sizes times the view's scale (a sheet is drawn at 1:1). A detail curve's box is its curve's.
// A new project holds one text note type, "2.5mm Arial", the default.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class TextNoteType : ElementType { }

    public partial class TextNote : Element
    {
        private XYZ coord;
        private string text;

        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, ElementId typeId)
        {
            var view = document.GetElement(viewId) as View;
            var type = document.GetElement(typeId) as TextNoteType;
            if (view == null || view.IsTemplate || view.ViewType == ViewType.ThreeD || type == null || position == null || string.IsNullOrEmpty(text))
                throw new Exceptions.ArgumentException("The view, type, position or text is invalid.");
            var note = new TextNote { Category = Category.Of(BuiltInCategory.OST_TextNotes), OwnerViewId = viewId, coord = position, text = text };
            note.InitType(type);
            return document.AddElement(note);
        }

        /// <summary>The box in the owner view (null in other views).</summary>
        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            var owner = Document?.GetElement(OwnerViewId) as View;
            if (owner == null || (view != null && view.Id != OwnerViewId)) return null;
            var size = (Type?.get_Parameter(BuiltInParameter.TEXT_SIZE)?.AsDouble() ?? 0) * owner.Scale;
            var lines = text.Replace("\r", "").Split('\n');
            var right = owner.RightDirection * (lines.Max(l => l.Length) * 0.8 * size);
            var down = owner.UpDirection * (-lines.Length * 1.5 * size);
            return Box(coord, coord + right, coord + down, coord + right + down);
        }

        internal static BoundingBoxXYZ Box(params XYZ[] points)
        {
            return BoundingBoxXYZ.Of(new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)));
        }

        internal override void MoveBy(Transform change)
        {
            var old = coord; Document.Change(this, () => coord = old, true); coord = change.OfPoint(coord);
        }

        internal override bool DependsOn(Element other) { return other.Id == OwnerViewId; }
    }

    public class DetailCurve : Element
    {
        private Curve curve;

        internal DetailCurve(View view, Curve curve)
        {
            Category = Category.Of(BuiltInCategory.OST_Lines);
            OwnerViewId = view.Id;
            this.curve = curve;
        }

        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            return view != null && view.Id != OwnerViewId ? null : TextNote.Box(curve.Tessellate().ToArray());
        }

        internal override void MoveBy(Transform change)
        {
            var old = curve; Document.Change(this, () => curve = old, true); curve = curve.CreateTransformed(change);
        }

        internal override bool DependsOn(Element other) { return other.Id == OwnerViewId; }
    }

    public partial class Document
    {
        private void AddTextNoteType()
        {
            var type = AddWithoutUndo(new TextNoteType());
            type.InitName("2.5mm Arial");
            type.Builtin(BuiltInParameter.TEXT_SIZE, "Text Size", StorageType.Double, 2.5 / 304.8, SpecTypeId.Length);
            defaultTypes[ElementTypeGroup.TextNoteType] = type.Id;
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Document
    {
        public DetailCurve NewDetailCurve(View view, Curve geometryCurve)
        {
            if (view == null || view.Document != Owner || view.IsTemplate || view.ViewType == ViewType.ThreeD || geometryCurve == null)
                throw new Exceptions.ArgumentException("The view or curve is invalid.");
            return Owner.AddElement(new DetailCurve(view, geometryCurve));
        }
    }
}
