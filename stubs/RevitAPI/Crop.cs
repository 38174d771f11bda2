// Stand-in of the host's API (RevitAPI): a view's crop region and annotation crop. The crop shape is
// the crop box's rectangle; the annotation crop is that rectangle widened on every side by the
// annotation crop offset (paper distance, so its model size grows with the view scale). Whether
// the annotation crop is on is the view's VIEWER_ANNOTATION_CROP_ACTIVE parameter (off by default).
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class View
    {
        /// <summary>The annotation crop offset on each side, in paper feet (4 mm).</summary>
        internal double AnnotationCropOffset { get; } = 4 / 304.8;

        /// <summary>Adds the crop parameters while the view is built.</summary>
        private void InitCrop()
        {
            Builtin(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE, "Annotation Crop", StorageType.Integer, 0);
        }

        public ViewCropRegionShapeManager GetCropRegionShapeManager() { return new ViewCropRegionShapeManager(this); }
    }

    public partial class ViewCropRegionShapeManager : IDisposable
    {
        private readonly View view;

        internal ViewCropRegionShapeManager(View view) { this.view = view; }

        /// <summary>One loop, the crop box's rectangle (none when the view has no crop box).</summary>
        public IList<CurveLoop> GetCropShape()
        {
            var crop = view.CropBox;
            return crop == null ? new List<CurveLoop>() : new List<CurveLoop> { Rectangle(crop, 0) };
        }

        public CurveLoop GetAnnotationCropShape()
        {
            var crop = view.CropBox;
            if (crop == null) throw new Exceptions.InvalidOperationException("The view has no crop region.");
            return Rectangle(crop, view.AnnotationCropOffset * view.Scale);
        }

        /// <summary>The crop box's rectangle widened by an offset, in the view plane, in model coordinates.</summary>
        private static CurveLoop Rectangle(BoundingBoxXYZ crop, double offset)
        {
            double x0 = crop.Min.X - offset, y0 = crop.Min.Y - offset, x1 = crop.Max.X + offset, y1 = crop.Max.Y + offset;
            var corners = new[] { new XYZ(x0, y0, 0), new XYZ(x1, y0, 0), new XYZ(x1, y1, 0), new XYZ(x0, y1, 0) };
            var loop = new CurveLoop();
            for (int i = 0; i < 4; i++)
                loop.Append(Line.CreateBound(crop.Transform.OfPoint(corners[i]), crop.Transform.OfPoint(corners[(i + 1) % 4])));
            return loop;
        }

        public void Dispose() { }
    }
}
