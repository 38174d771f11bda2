// Stand-in of the host's API (RevitAPI): sheets, their title blocks, viewports and schedules, and
// copying view-owned elements from one view to another.
// - A sheet is a view drawn at 1:1 whose coordinates are paper feet. ViewSheet.Create places one
//   title block of the given type at the origin; sheet numbers are unique (ignoring case). A view's
//   name is unique among the views of its kind (sheets and templates aside).
// - A title-block family (LoadFamily of a file whose name contains TITLEBLOCK or TITLE BLOCK) has a
//   type with `Paper Height` (841 mm) and a `Sheet Length` (1189 mm) on each instance, or on the
//   type when the file name also contains TYPE. A title block's paper runs from its location point
//   `Sheet Length` to the right and `Paper Height` up (the instance's value, else its type's); its
//   SHEET_WIDTH and SHEET_HEIGHT report that paper and its box on the sheet is that rectangle. The
//   stand-in keeps these sizes current (the host updates them when it regenerates).
// - A viewport shows its view's crop box at the view's scale, widened by the annotation crop offsets
//   when the annotation crop is on, turned a quarter when rotated, around its box centre. Its title
//   is not shown, so its label outline is empty. A view other than a legend goes on one sheet only;
//   detail numbers are unique on a sheet (a new viewport takes the first free number).
// - A schedule on a sheet hangs from its point (its top-left corner): 60 mm wide and 8 mm per row
//   (a title, a header and one row per element of its category). The stand-in never splits one.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewportRotation { None, Clockwise, Counterclockwise }

    public partial class View
    {
        internal void InitScale(int value) { scale = value; }

        public override string Name
        {
            get { return base.Name; }
            set
            {
                if (Document != null && ViewType != ViewType.DrawingSheet && !IsTemplate && Document.AllElements.OfType<View>()
                    .Any(v => v != this && !v.IsTemplate && v.ViewType == ViewType && string.Equals(v.Name, value, StringComparison.OrdinalIgnoreCase)))
                    throw new Exceptions.ArgumentException("The name is already used by another view.");
                base.Name = value;
            }
        }
    }

    public class ViewSheet : View
    {
        private string sheetNumber;

        private ViewSheet() : base(ViewType.DrawingSheet, "Unnamed", XYZ.Zero, XYZ.BasisX, XYZ.BasisY) { InitScale(1); }

        /// <summary>A new sheet with the next free number A101, A102, … and a title block of the type (none for InvalidElementId).</summary>
        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            FamilySymbol symbol = null;
            if (titleBlockTypeId != ElementId.InvalidElementId)
            {
                symbol = document.GetElement(titleBlockTypeId) as FamilySymbol;
                if (symbol == null || symbol.Category.BuiltInCategory != BuiltInCategory.OST_TitleBlocks)
                    throw new Exceptions.ArgumentException("titleBlockTypeId is not a title block type.");
            }
            var numbers = new HashSet<string>(document.AllElements.OfType<ViewSheet>().Select(s => s.sheetNumber), StringComparer.OrdinalIgnoreCase);
            int next = 101;
            while (numbers.Contains("A" + next)) next++;
            var sheet = document.AddElement(new ViewSheet { sheetNumber = "A" + next });
            if (symbol != null) document.AddElement(new TitleBlockInstance(symbol, sheet));
            return sheet;
        }

        public string SheetNumber
        {
            get { return sheetNumber; }
            set
            {
                if (string.IsNullOrWhiteSpace(value) || Document.AllElements.OfType<ViewSheet>()
                    .Any(s => s != this && string.Equals(s.sheetNumber, value, StringComparison.OrdinalIgnoreCase)))
                    throw new Exceptions.ArgumentException("The sheet number is empty or already in use.");
                var old = sheetNumber; Document.Change(this, () => sheetNumber = old); sheetNumber = value;
            }
        }

        /// <summary>This stand-in makes no placeholder sheets.</summary>
        public bool IsPlaceholder { get { return false; } }

        internal override bool ShowsModelElements { get { return false; } }
    }

    /// <summary>The parameters LoadFamily gives a title-block family (see the file's notes).</summary>
    internal static class TitleBlockFamily
    {
        internal const string Length = "Sheet Length", Height = "Paper Height";

        internal static bool Matches(string upperName) { return upperName.Contains("TITLEBLOCK") || upperName.Contains("TITLE BLOCK"); }

        internal static void InitType(FamilySymbol symbol, string upperName)
        {
            symbol.AddParameter(Parameter(Height, 841 / 304.8));
            if (upperName.Contains("TYPE")) symbol.AddParameter(Parameter(Length, 1189 / 304.8));
        }

        /// <summary>A family parameter; it has the same id on every type and instance of the family.</summary>
        internal static Parameter Parameter(string name, double value)
        {
            return new Parameter(new InternalDefinition(name, SpecTypeId.Length), StorageType.Double, value, id: new ElementId(name == Length ? 2 : 3));
        }
    }

    /// <summary>A title block on a sheet (see the file's notes).</summary>
    internal sealed class TitleBlockInstance : FamilyInstance
    {
        internal TitleBlockInstance(FamilySymbol symbol, ViewSheet sheet) : base(symbol, XYZ.Zero, null)
        {
            OwnerViewId = sheet.Id;
            if (symbol.LookupParameter(TitleBlockFamily.Length) == null) AddParameter(TitleBlockFamily.Parameter(TitleBlockFamily.Length, 1189 / 304.8));
            Computed(BuiltInParameter.SHEET_WIDTH, "Sheet Width", StorageType.Double, () => Size(TitleBlockFamily.Length), spec: SpecTypeId.Length);
            Computed(BuiltInParameter.SHEET_HEIGHT, "Sheet Height", StorageType.Double, () => Size(TitleBlockFamily.Height), spec: SpecTypeId.Length);
        }

        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            if (view != null && view.Id != OwnerViewId) return null;
            var corner = ((LocationPoint)Location).Point;
            return BoundingBoxXYZ.Of(corner, corner + new XYZ(Size(TitleBlockFamily.Length), Size(TitleBlockFamily.Height), 0));
        }

        internal override bool DependsOn(Element other) { return other.Id == OwnerViewId; }
    }

    public class Viewport : Element
    {
        private XYZ center;
        private ViewportRotation rotation;
        private string detailNumber;
        private XYZ labelOffset = XYZ.Zero;
        private double labelLineLength;

        private Viewport() { Category = Category.Of(BuiltInCategory.OST_Viewports); }

        public ElementId ViewId { get; private set; }

        public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId)
        {
            var view = document.GetElement(viewId) as View;
            return document.GetElement(viewSheetId) is ViewSheet && view != null && !(view is ViewSheet) && !(view is ViewSchedule) && !view.IsTemplate
                && (view.ViewType == ViewType.Legend || !document.AllElements.OfType<Viewport>().Any(v => v.ViewId == viewId));
        }

        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
        {
            if (!CanAddViewToSheet(document, viewSheetId, viewId)) throw new Exceptions.ArgumentException("The view cannot be placed on the sheet.");
            var taken = Numbers(document, viewSheetId, null);
            int next = 1;
            while (taken.Contains(next.ToString())) next++;
            var viewport = new Viewport { OwnerViewId = viewSheetId, ViewId = viewId, center = point, detailNumber = next.ToString() };
            viewport.Computed(BuiltInParameter.VIEWPORT_DETAIL_NUMBER, "Detail Number", StorageType.String, () => viewport.detailNumber, viewport.SetDetailNumber);
            return document.AddElement(viewport);
        }

        private static HashSet<string> Numbers(Document document, ElementId sheetId, Viewport except)
        {
            return new HashSet<string>(document.AllElements.OfType<Viewport>().Where(v => v.OwnerViewId == sheetId && v != except).Select(v => v.detailNumber));
        }

        private void SetDetailNumber(object value)
        {
            var text = (string)value;
            if (string.IsNullOrEmpty(text) || Numbers(Document, OwnerViewId, this).Contains(text))
                throw new Exceptions.ArgumentException("The detail number is empty or already used on the sheet.");
            var old = detailNumber; Document.Change(this, () => detailNumber = old); detailNumber = text;
        }

        public ViewportRotation Rotation
        {
            get { return rotation; }
            set { var old = rotation; Document.Change(this, () => rotation = old, true); rotation = value; }
        }

        public XYZ LabelOffset
        {
            get { return labelOffset; }
            set { var old = labelOffset; Document.Change(this, () => labelOffset = old); labelOffset = value; }
        }

        public double LabelLineLength
        {
            get { return labelLineLength; }
            set { var old = labelLineLength; Document.Change(this, () => labelLineLength = old); labelLineLength = value; }
        }

        public XYZ GetBoxCenter() { return center; }

        public void SetBoxCenter(XYZ newCenterPoint)
        {
            var old = center; Document.Change(this, () => center = old, true); center = newCenterPoint;
        }

        public Outline GetBoxOutline()
        {
            var half = PaperSize() / 2;
            return new Outline(center - half, center + half);
        }

        /// <summary>The title is not shown: an empty outline at the label offset from the box's lower-left corner.</summary>
        public Outline GetLabelOutline()
        {
            var at = GetBoxOutline().MinimumPoint + labelOffset;
            return new Outline(at, at);
        }

        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            if (view != null && view.Id != OwnerViewId) return null;
            var box = GetBoxOutline();
            return BoundingBoxXYZ.Of(box.MinimumPoint, box.MaximumPoint);
        }

        internal override bool DependsOn(Element other) { return other.Id == OwnerViewId || other.Id == ViewId; }

        /// <summary>The box's width and height on the sheet (paper feet).</summary>
        private XYZ PaperSize()
        {
            var view = Document.GetElement(ViewId) as View;
            var crop = view?.CropBox;
            if (crop == null) return XYZ.Zero;
            double width = (crop.Max.X - crop.Min.X) / view.Scale, height = (crop.Max.Y - crop.Min.Y) / view.Scale;
            if (view.AnnotationCropActive)
            {
                width += view.AnnotationCropOffset(0) + view.AnnotationCropOffset(1);
                height += view.AnnotationCropOffset(2) + view.AnnotationCropOffset(3);
            }
            return rotation == ViewportRotation.None ? new XYZ(width, height, 0) : new XYZ(height, width, 0);
        }
    }

    public class ViewSchedule : View
    {
        private ElementId categoryId;

        private ViewSchedule(string name) : base(ViewType.Schedule, name, XYZ.Zero, XYZ.BasisX, XYZ.BasisY) { }

        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId)
        {
            var category = Category.GetCategory(document, (BuiltInCategory)categoryId.Value);
            return document.AddElement(new ViewSchedule(category.Name + " Schedule") { categoryId = categoryId });
        }

        public int GetSegmentCount() { return 1; }

        /// <summary>A title, a header and one row per element of the category.</summary>
        internal int Rows { get { return 2 + Document.AllElements.Count(e => !(e is ElementType) && e.Category != null && e.Category.Id == categoryId); } }
    }

    public class ScheduleSheetInstance : Element
    {
        private XYZ point;

        private ScheduleSheetInstance() { Category = Category.Of(BuiltInCategory.OST_ScheduleGraphics); }

        public ElementId ScheduleId { get; private set; }
        public bool IsTitleblockRevisionSchedule { get { return false; } }
        public XYZ Point { get { return point; } }

        public static ScheduleSheetInstance Create(Document document, ElementId viewSheetId, ElementId scheduleId, XYZ origin)
        {
            if (!(document.GetElement(viewSheetId) is ViewSheet) || !(document.GetElement(scheduleId) is ViewSchedule) || origin == null)
                throw new Exceptions.ArgumentException("The sheet, schedule or point is invalid.");
            return document.AddElement(new ScheduleSheetInstance { OwnerViewId = viewSheetId, ScheduleId = scheduleId, point = origin });
        }

        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            if (view != null && view.Id != OwnerViewId) return null;
            var rows = ((ViewSchedule)Document.GetElement(ScheduleId)).Rows;
            return BoundingBoxXYZ.Of(point - new XYZ(0, rows * 8 / 304.8, 0), point + new XYZ(60 / 304.8, 0, 0));
        }

        internal override bool DependsOn(Element other) { return other.Id == OwnerViewId || other.Id == ScheduleId; }
    }

    public class CopyPasteOptions : IDisposable
    {
        public void Dispose() { }
    }

    public static partial class ElementTransformUtils
    {
        /// <summary>Copies elements the source view owns into the destination view, moved by the transform.</summary>
        public static ICollection<ElementId> CopyElements(View sourceView, ICollection<ElementId> elementsToCopy, View destinationView,
            Transform additionalTransform, CopyPasteOptions options)
        {
            var document = sourceView.Document;
            if (destinationView.Document != document) throw new Exceptions.ArgumentException("This stand-in copies between views of one document.");
            var copies = new List<ElementId>();
            foreach (var id in elementsToCopy)
            {
                var element = document.GetElement(id);
                if (element == null || element.OwnerViewId != sourceView.Id) throw new Exceptions.ArgumentException("An element is not owned by the source view.");
                var copy = element.CloneElement();
                copy.OwnerViewId = destinationView.Id;
                document.AddElement(copy);
                if (additionalTransform != null && !additionalTransform.IsIdentity) copy.MoveBy(additionalTransform);
                copies.Add(copy.Id);
            }
            return copies;
        }
    }
}
