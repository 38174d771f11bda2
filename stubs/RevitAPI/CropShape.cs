// Stand-in of the host's API (RevitAPI): setting a view's crop shape and annotation crop offsets,
// and whether the crop region is drawn. This stand-in holds rectangular crops only (the crop box):
// SetCropShape takes a rectangle in the view plane and never splits a crop.
using System;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class View
    {
        private bool cropBoxVisible = true;

        public bool CropBoxVisible
        {
            get { return cropBoxVisible; }
            set { var old = cropBoxVisible; Document.Change(this, () => cropBoxVisible = old); cropBoxVisible = value; }
        }

        internal bool AnnotationCropActive { get { return get_Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE)?.AsInteger() == 1; } }

        internal void SetAnnotationCropOffset(int side, double value)
        {
            var old = annotationCropOffsets;
            Document.Change(this, () => annotationCropOffsets = old);
            annotationCropOffsets = (double[])old.Clone();
            annotationCropOffsets[side] = value;
        }
    }

    public partial class ViewCropRegionShapeManager
    {
        public bool CanHaveShape { get { return view.CropBox != null; } }

        public int NumberOfSplitRegions { get { return GetCropShape().Count; } }

        /// <summary>This stand-in never splits a crop, so there is no split to remove.</summary>
        public void RemoveSplit() { }

        /// <summary>Makes the crop box the given rectangle (its depth stays).</summary>
        public void SetCropShape(CurveLoop boundary)
        {
            var crop = view.CropBox;
            if (crop == null) throw new Exceptions.InvalidOperationException("The view cannot have a crop shape.");
            var toView = crop.Transform.Inverse;
            var points = boundary.Select(c => toView.OfPoint(c.GetEndPoint(0))).ToList();
            double x0 = points.Min(p => p.X), y0 = points.Min(p => p.Y), x1 = points.Max(p => p.X), y1 = points.Max(p => p.Y);
            Func<double, double, double, bool> either = (v, a, b) => Math.Abs(v - a) < 1e-9 || Math.Abs(v - b) < 1e-9;
            if (points.Count != 4 || x1 - x0 < 1e-9 || y1 - y0 < 1e-9 || points.Any(p => !either(p.X, x0, x1) || !either(p.Y, y0, y1)))
                throw new Exceptions.ArgumentException("This stand-in holds rectangular crop shapes only.");
            view.CropBox = new BoundingBoxXYZ { Min = new XYZ(x0, y0, crop.Min.Z), Max = new XYZ(x1, y1, crop.Max.Z), Transform = crop.Transform };
        }

        public double LeftAnnotationCropOffset { get { return view.AnnotationCropOffset(0); } set { view.SetAnnotationCropOffset(0, value); } }
        public double RightAnnotationCropOffset { get { return view.AnnotationCropOffset(1); } set { view.SetAnnotationCropOffset(1, value); } }
        public double TopAnnotationCropOffset { get { return view.AnnotationCropOffset(2); } set { view.SetAnnotationCropOffset(2, value); } }
        public double BottomAnnotationCropOffset { get { return view.AnnotationCropOffset(3); } set { view.SetAnnotationCropOffset(3, value); } }
    }
}
