// Stand-in of the host's API (RevitAPI): 3D views with their section box, the view family types
// they are made from, and section views (which the add-in only tells apart by class).
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewFamily { Invalid, ThreeDimensional }

    public class ViewFamilyType : ElementType
    {
        public ViewFamily ViewFamily { get; internal set; }
    }

    public partial class View3D : View
    {
        private BoundingBoxXYZ sectionBox;
        private bool sectionBoxActive;

        private View3D(string name) : base(ViewType.ThreeD, name, XYZ.Zero, new XYZ(1, -1, 0), new XYZ(-1, -1, 2)) { }

        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            var type = document.GetElement(viewFamilyTypeId) as ViewFamilyType;
            if (type == null || type.ViewFamily != ViewFamily.ThreeDimensional)
                throw new Exceptions.ArgumentException("viewFamilyTypeId is not a 3D view family type.");
            var view = new View3D("{3D}" + (document.AllElements.OfType<View3D>().Any() ? " " + (document.AllElements.OfType<View3D>().Count() + 1) : ""));
            view.InitType(type);
            return document.AddElement(view);
        }

        public bool IsSectionBoxActive { get { return sectionBoxActive; } }

        internal override View NewOfSameKind()
        {
            return new View3D(Name) { sectionBox = sectionBox, sectionBoxActive = sectionBoxActive };
        }

        /// <summary>The section box in model coordinates (through its Transform); a copy.</summary>
        public BoundingBoxXYZ GetSectionBox()
        {
            return sectionBox == null ? null
                : new BoundingBoxXYZ { Min = sectionBox.Min, Max = sectionBox.Max, Transform = new Transform(sectionBox.Transform) };
        }

        /// <summary>Sets the box and turns it on (this stand-in has no separate switch).</summary>
        public void SetSectionBox(BoundingBoxXYZ boundingBoxXYZ)
        {
            if (boundingBoxXYZ == null || boundingBoxXYZ.Max.X <= boundingBoxXYZ.Min.X || boundingBoxXYZ.Max.Y <= boundingBoxXYZ.Min.Y
                || boundingBoxXYZ.Max.Z <= boundingBoxXYZ.Min.Z)
                throw new Exceptions.ArgumentException("The section box is empty.");
            var old = sectionBox; var wasActive = sectionBoxActive;
            Document.Change(this, () => { sectionBox = old; sectionBoxActive = wasActive; });
            sectionBox = new BoundingBoxXYZ { Min = boundingBoxXYZ.Min, Max = boundingBoxXYZ.Max, Transform = new Transform(boundingBoxXYZ.Transform) };
            sectionBoxActive = true;
        }

        /// <summary>An active section box cuts away what lies wholly outside it.</summary>
        internal override bool MeetsScope(BoundingBoxXYZ box)
        {
            if (!base.MeetsScope(box)) return false;
            if (!sectionBoxActive) return true;
            var toBox = sectionBox.Transform.Inverse;
            var points = box.Corners().Select(toBox.OfPoint).ToList();
            return points.Max(p => p.X) >= sectionBox.Min.X && points.Min(p => p.X) <= sectionBox.Max.X
                && points.Max(p => p.Y) >= sectionBox.Min.Y && points.Min(p => p.Y) <= sectionBox.Max.Y
                && points.Max(p => p.Z) >= sectionBox.Min.Z && points.Min(p => p.Z) <= sectionBox.Max.Z;
        }
    }

    public class ViewSection : View
    {
        internal ViewSection(ViewType viewType, string name, XYZ origin, XYZ right, XYZ up) : base(viewType, name, origin, right, up) { }
    }
}
