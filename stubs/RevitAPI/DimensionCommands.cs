// Stand-in of the host's API (RevitAPI): what Automatic Dimensions and Arrange Dimensions read
// besides the dimensions themselves: the graphic overrides they compare with the defaults, the
// crop region's split state and annotation crop offsets, a level's project elevation and
// multi-reference annotations (which this stand-in never makes).
using System;

namespace Autodesk.Revit.DB
{
    public partial class OverrideGraphicSettings : IDisposable
    {
        // The overrides nothing here sets: the host's "no override" values.
        public ElementId CutBackgroundPatternId { get; } = ElementId.InvalidElementId;
        public ElementId SurfaceBackgroundPatternId { get; } = ElementId.InvalidElementId;
        public ElementId CutLinePatternId { get; } = ElementId.InvalidElementId;
        public ElementId ProjectionLinePatternId { get; } = ElementId.InvalidElementId;
        public Color CutBackgroundPatternColor { get; } = Color.InvalidColorValue;
        public Color SurfaceBackgroundPatternColor { get; } = Color.InvalidColorValue;
        public int CutLineWeight { get; } = -1;
        public int ProjectionLineWeight { get; } = -1;
        public int Transparency { get; }
        public ViewDetailLevel DetailLevel { get; } = ViewDetailLevel.Undefined;
        public bool IsCutBackgroundPatternVisible { get; } = true;
        public bool IsCutForegroundPatternVisible { get; } = true;
        public bool IsSurfaceBackgroundPatternVisible { get; } = true;
        public bool IsSurfaceForegroundPatternVisible { get; } = true;
        public void Dispose() { }
    }

    public partial class ViewCropRegionShapeManager
    {
        /// <summary>This stand-in's crop regions are never split.</summary>
        public bool Split { get { return false; } }
    }

    public partial class Level
    {
        /// <summary>The elevation from the project base point, which this stand-in keeps at the origin.</summary>
        public double ProjectElevation { get { return Elevation; } }
    }

    /// <summary>A multi-reference annotation and the dimension it owns.</summary>
    public class MultiReferenceAnnotation : Element
    {
        public ElementId DimensionId { get; internal set; } = ElementId.InvalidElementId;
    }
}
