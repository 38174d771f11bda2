// Stand-in of the host's API (RevitAPI): a view's crop region and annotation crop. The crop shape is
// the crop box's rectangle; the annotation crop is that rectangle widened on each side by that
// side's annotation crop offset (paper distance, so its model size grows with the view scale).
// Whether the annotation crop is on is the view's VIEWER_ANNOTATION_CROP_ACTIVE parameter (off by
// default). CropShape.cs sets the shape and the offsets.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class View
    {
        /// <summary>The annotation crop offsets (left, right, top, bottom), in paper feet (4 mm each until set).</summary>
        private double[] annotationCropOffsets = { 4 / 304.8, 4 / 304.8, 4 / 304.8, 4 / 304.8 };

        internal double AnnotationCropOffset(int side) { return annotationCropOffsets[side]; }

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
            return crop == null ? new List<CurveLoop>() : new List<CurveLoop> { Rectangle(crop, 0, 0, 0, 0) };
        }

        public CurveLoop GetAnnotationCropShape()
        {
            var crop = view.CropBox;
            if (crop == null) throw new Exceptions.InvalidOperationException("The view has no crop region.");
            return Rectangle(crop, view.AnnotationCropOffset(0) * view.Scale, view.AnnotationCropOffset(1) * view.Scale,
                view.AnnotationCropOffset(2) * view.Scale, view.AnnotationCropOffset(3) * view.Scale);
        }

        /// <summary>The crop box's rectangle widened by offsets, in the view plane, in model coordinates.</summary>
        private static CurveLoop Rectangle(BoundingBoxXYZ crop, double left, double right, double top, double bottom)
        {
            double x0 = crop.Min.X - left, y0 = crop.Min.Y - bottom, x1 = crop.Max.X + right, y1 = crop.Max.Y + top;
            var corners = new[] { new XYZ(x0, y0, 0), new XYZ(x1, y0, 0), new XYZ(x1, y1, 0), new XYZ(x0, y1, 0) };
            var loop = new CurveLoop();
            for (int i = 0; i < 4; i++)
                loop.Append(Line.CreateBound(crop.Transform.OfPoint(corners[i]), crop.Transform.OfPoint(corners[(i + 1) % 4])));
            return loop;
        }

        public void Dispose() { }
    }
}
