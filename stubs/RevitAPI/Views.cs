// Stand-in of the host's API (RevitAPI): views, their scope (crop box and plan view range),
// per-view graphic overrides, hidden elements and categories, and temporary hide/isolate.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewType
    {
        Undefined,
        FloorPlan,
        CeilingPlan,
        EngineeringPlan,
        AreaPlan,
        Elevation,
        Section,
        ThreeD,
        DrawingSheet,
        Schedule,
        Legend,
        DraftingView,
        Detail
    }

    public enum TemporaryViewMode
    {
        TemporaryHideIsolate,
        RevealHiddenElements,
        WorksharingDisplay
    }

    public partial class View : Element
    {
        private readonly Dictionary<long, OverrideGraphicSettings> overrides = new Dictionary<long, OverrideGraphicSettings>();
        private readonly HashSet<long> hiddenElements = new HashSet<long>();
        private readonly HashSet<long> hiddenCategories = new HashSet<long>();
        private HashSet<long> temporaryIsolated;
        private int scale = 100;
        private BoundingBoxXYZ cropBox;
        private bool cropBoxActive;

        internal View(ViewType viewType, string name, XYZ origin, XYZ right, XYZ up)
        {
            ViewType = viewType;
            InitName(name);
            Origin = origin;
            RightDirection = right.Normalize();
            UpDirection = up.Normalize();
            ViewDirection = RightDirection.CrossProduct(UpDirection);
            InitCrop();
            AddPhaseParameter();
        }

        public ViewType ViewType { get; }
        public bool IsTemplate { get; internal set; }
        public XYZ Origin { get; }
        public XYZ RightDirection { get; }
        public XYZ UpDirection { get; }
        public XYZ ViewDirection { get; }

        public int Scale
        {
            get { return scale; }
            set
            {
                if (value < 1 || value > 24000) throw new Exceptions.ArgumentException("The scale is out of range.");
                var old = scale; Document.Change(this, () => scale = old); scale = value;
            }
        }

        /// <summary>The crop box; its Transform maps view coordinates (right, up, view direction) to the model.</summary>
        public BoundingBoxXYZ CropBox
        {
            get { return cropBox == null ? null : Copy(cropBox); }
            set { var old = cropBox; Document.Change(this, () => cropBox = old); cropBox = Copy(value); }
        }

        public bool CropBoxActive
        {
            get { return cropBoxActive; }
            set { var old = cropBoxActive; Document.Change(this, () => cropBoxActive = old); cropBoxActive = value; }
        }

        internal void InitCropBox(BoundingBoxXYZ box) { cropBox = box; }

        private static BoundingBoxXYZ Copy(BoundingBoxXYZ box)
        {
            return new BoundingBoxXYZ { Min = box.Min, Max = box.Max, Transform = new Transform(box.Transform), Enabled = box.Enabled };
        }

        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings)
        {
            var key = elementId.Value;
            OverrideGraphicSettings old;
            var had = overrides.TryGetValue(key, out old);
            Document.Change(this, () => { if (had) overrides[key] = old; else overrides.Remove(key); });
            overrides[key] = new OverrideGraphicSettings(overrideGraphicSettings);
        }

        public OverrideGraphicSettings GetElementOverrides(ElementId elementId)
        {
            OverrideGraphicSettings found;
            return overrides.TryGetValue(elementId.Value, out found) ? new OverrideGraphicSettings(found) : new OverrideGraphicSettings();
        }

        public void HideElements(ICollection<ElementId> elementIds)
        {
            // Nothing is checked here. Revit throws when any of the given elements cannot be
            // hidden in the view.
            var added = elementIds.Select(x => x.Value).Where(x => !hiddenElements.Contains(x)).ToList();
            Document.Change(this, () => hiddenElements.ExceptWith(added));
            hiddenElements.UnionWith(added);
        }

        public void UnhideElements(ICollection<ElementId> elementIds)
        {
            var removed = elementIds.Select(x => x.Value).Where(hiddenElements.Contains).ToList();
            Document.Change(this, () => hiddenElements.UnionWith(removed));
            hiddenElements.ExceptWith(removed);
        }

        public bool GetCategoryHidden(ElementId categoryId) { return (Template ?? this).hiddenCategories.Contains(categoryId.Value); }

        public void SetCategoryHidden(ElementId categoryId, bool hide)
        {
            // Any category id is accepted here. Revit throws when the category cannot be hidden in
            // this view.
            var key = categoryId.Value;
            var was = hiddenCategories.Contains(key);
            Document.Change(this, () => { if (was) hiddenCategories.Add(key); else hiddenCategories.Remove(key); });
            if (hide) hiddenCategories.Add(key); else hiddenCategories.Remove(key);
        }

        public bool IsTemporaryHideIsolateActive() { return temporaryIsolated != null; }

        /// <summary>Temporary modes are view state, not model changes: no transaction is needed.</summary>
        public void IsolateElementsTemporary(ICollection<ElementId> elementIds)
        {
            temporaryIsolated = new HashSet<long>(elementIds.Select(x => x.Value));
        }

        public void DisableTemporaryViewMode(TemporaryViewMode mode)
        {
            // Other modes are ignored here. In Revit, this call also turns off reveal-hidden and
            // worksharing display modes.
            if (mode != TemporaryViewMode.TemporaryHideIsolate) return;
            temporaryIsolated = null;
        }

        internal bool IsElementHidden(Element element)
        {
            if (hiddenElements.Contains(element.Id.Value)) return true;
            if (element.Category == null) return false;
            // A view that takes a template takes the template's category visibility.
            var categories = Template == null ? hiddenCategories : Template.hiddenCategories;
            return categories.Contains(element.Category.Id.Value);
        }

        internal bool IsTemporarilyHidden(Element element)
        {
            return temporaryIsolated != null && !temporaryIsolated.Contains(element.Id.Value);
        }

        /// <summary>
        /// What a view-scoped collector returns: annotations this view owns, and model elements whose
        /// box meets the view's scope, that the view does not hide.
        /// </summary>
        internal bool Shows(Element element)
        {
            if (element is View || element is ElementType || IsElementHidden(element) || IsTemporarilyHidden(element))
                return false;
            if (element.OwnerViewId != ElementId.InvalidElementId) return element.OwnerViewId == Id;
            if (!ShowsModelElements) return false;
            var box = element.get_BoundingBox(null);
            return box != null && MeetsScope(box);
        }

        internal virtual bool ShowsModelElements { get { return true; } }

        internal virtual bool MeetsScope(BoundingBoxXYZ box)
        {
            if (!CropBoxActive || cropBox == null) return true;
            var toView = cropBox.Transform.Inverse;
            var points = box.Corners().Select(toView.OfPoint).ToList();
            return points.Max(p => p.X) >= cropBox.Min.X && points.Min(p => p.X) <= cropBox.Max.X
                && points.Max(p => p.Y) >= cropBox.Min.Y && points.Min(p => p.Y) <= cropBox.Max.Y
                && (this is ViewPlan || (points.Max(p => p.Z) >= cropBox.Min.Z && points.Min(p => p.Z) <= cropBox.Max.Z));
        }
    }

    public partial class ViewPlan : View
    {
        private readonly PlanViewRange viewRange = new PlanViewRange();

        internal ViewPlan(ViewType viewType, string name, Level level)
            : base(viewType, name, new XYZ(0, 0, level.Elevation), XYZ.BasisX, XYZ.BasisY)
        {
            GenLevel = level;
            viewRange.LevelId = level.Id;
            // Every plan has a crop box (inactive until the user turns cropping on); this
            // stand-in's default spans 1000 ft square around the origin.
            InitCropBox(BoundingBoxXYZ.Of(new XYZ(-500, -500, -10), new XYZ(500, 500, 10)));
        }

        public Level GenLevel { get; }

        public PlanViewRange GetViewRange() { return new PlanViewRange(viewRange); }

        internal override bool MeetsScope(BoundingBoxXYZ box)
        {
            var bottom = GenLevel.Elevation + viewRange.GetOffset(PlanViewPlane.ViewDepthPlane);
            var top = GenLevel.Elevation + viewRange.GetOffset(PlanViewPlane.TopClipPlane);
            var zs = box.Corners().Select(p => p.Z).ToList();
            return zs.Max() >= bottom && zs.Min() <= top && base.MeetsScope(box);
        }
    }

    public enum PlanViewPlane { TopClipPlane, CutPlane, BottomClipPlane, UnderlayBottom, ViewDepthPlane }

    /// <summary>Offsets (feet) above the plan's level; this stand-in's defaults: top 10, cut 4, bottom and depth 0.</summary>
    public class PlanViewRange
    {
        private readonly Dictionary<PlanViewPlane, double> offsets = new Dictionary<PlanViewPlane, double>
        {
            { PlanViewPlane.TopClipPlane, 10 }, { PlanViewPlane.CutPlane, 4 },
            { PlanViewPlane.BottomClipPlane, 0 }, { PlanViewPlane.ViewDepthPlane, 0 }
        };

        internal PlanViewRange() { }

        internal PlanViewRange(PlanViewRange source)
        {
            offsets = new Dictionary<PlanViewPlane, double>(source.offsets);
            LevelId = source.LevelId;
        }

        internal ElementId LevelId { get; set; }
        public double GetOffset(PlanViewPlane plane) { double value; return offsets.TryGetValue(plane, out value) ? value : 0; }
        /// <summary>
        /// Every plane reports the plan's own level here. In Revit, each plane has its own level
        /// setting, which may differ from the plan's or be unlimited.
        /// </summary>
        public ElementId GetLevelId(PlanViewPlane plane) { return LevelId; }
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public bool IsValid { get; private set; } = true;
        /// <summary>"No override": the host reports an invalid colour.</summary>
        public static Color InvalidColorValue { get; } = new Color(0, 0, 0) { IsValid = false };
        public override bool Equals(object obj) { var c = obj as Color; return c != null && c.Red == Red && c.Green == Green && c.Blue == Blue; }
        public override int GetHashCode() { return (Red << 16) | (Green << 8) | Blue; }
    }

    public partial class OverrideGraphicSettings
    {
        public OverrideGraphicSettings() { }

        /// <summary>
        /// Copies only the seven settings this class has. Revit's class also holds line weights,
        /// background patterns, transparency and more.
        /// </summary>
        public OverrideGraphicSettings(OverrideGraphicSettings other)
        {
            ProjectionLineColor = other.ProjectionLineColor;
            CutLineColor = other.CutLineColor;
            SurfaceForegroundPatternId = other.SurfaceForegroundPatternId;
            SurfaceForegroundPatternColor = other.SurfaceForegroundPatternColor;
            CutForegroundPatternId = other.CutForegroundPatternId;
            CutForegroundPatternColor = other.CutForegroundPatternColor;
            Halftone = other.Halftone;
        }

        public Color ProjectionLineColor { get; private set; } = Color.InvalidColorValue;
        public Color CutLineColor { get; private set; } = Color.InvalidColorValue;
        public ElementId SurfaceForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public Color SurfaceForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public ElementId CutForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public Color CutForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public bool Halftone { get; private set; }

        public OverrideGraphicSettings SetProjectionLineColor(Color color) { ProjectionLineColor = color; return this; }
        public OverrideGraphicSettings SetCutLineColor(Color color) { CutLineColor = color; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) { SurfaceForegroundPatternId = id; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { SurfaceForegroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternId(ElementId id) { CutForegroundPatternId = id; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternColor(Color color) { CutForegroundPatternColor = color; return this; }
    }

    public class FillPattern
    {
        internal FillPattern(string name, bool solid) { Name = name; IsSolidFill = solid; }
        public string Name { get; }
        public bool IsSolidFill { get; }
    }

    public class FillPatternElement : Element
    {
        private readonly FillPattern pattern;
        internal FillPatternElement(FillPattern pattern) { this.pattern = pattern; InitName(pattern.Name); }
        public FillPattern GetFillPattern() { return pattern; }
    }
}
