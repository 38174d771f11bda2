// Stand-in of the host's API (RevitAPI): the custom exporter of a 2D view. The renderer is not
// rebuilt: exporting a view calls the context with the view, then, when annotations are included,
// each dimension the view shows (an element node holding its lines as curve nodes and one text
// node per segment, see Dimensions.cs), in model coordinates. Model elements give no 2D nodes.
// The export stops, without Finish, when the context reports that it is cancelled.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum RenderNodeAction { Proceed, Skip }

    public enum HorizontalTextAlignment { Left, Center, Right }

    public enum VerticalTextAlignment { Top, Middle, Bottom }

    public abstract class RenderNode { }

    public class ViewNode : RenderNode
    {
        internal ViewNode(ElementId viewId) { ViewId = viewId; }
        internal ElementId ViewId { get; }
    }

    public class ElementNode : RenderNode
    {
        internal ElementNode(Element element) { ElementId = element.Id; Document = element.Document; }
        public ElementId ElementId { get; }
        public Document Document { get; }
        /// <summary>
        /// Always the invalid id in this stub. In the host, an element that comes from a linked
        /// model gives the id of its link instance.
        /// </summary>
        public ElementId LinkInstanceId { get { return ElementId.InvalidElementId; } }
    }

    public class CurveNode : RenderNode
    {
        private readonly Curve curve;
        internal CurveNode(Curve curve) { this.curve = curve; }
        public Curve GetCurve() { return curve; }
    }

    public class TextNode : RenderNode
    {
        internal TextNode(DimensionText text)
        {
            Text = text.Text; Position = text.Position; BaseDirection = text.Base; UpDirection = text.Up;
            Width = text.Width; Height = text.Height;
        }

        public string Text { get; }
        public XYZ Position { get; }
        public XYZ BaseDirection { get; }
        public XYZ UpDirection { get; }
        public double Width { get; }
        public double Height { get; }
        /// <summary>
        /// These three values are fixed in this stub. The host reports each text's own alignment
        /// and transparency.
        /// </summary>
        public HorizontalTextAlignment HorizontalAlignment { get { return HorizontalTextAlignment.Center; } }
        public VerticalTextAlignment VerticalAlignment { get { return VerticalTextAlignment.Bottom; } }
        public bool IsTransparent { get { return false; } }
    }

    /// <summary>A chain of points; this exporter draws lines only, so it makes none.</summary>
    public class PolyLine : GeometryObject
    {
        private readonly List<XYZ> points;
        internal PolyLine(IEnumerable<XYZ> points) { this.points = points.ToList(); }
        public IList<XYZ> GetCoordinates() { return points.ToList(); }
    }

    public class PolylineNode : RenderNode
    {
        private readonly PolyLine polyline;
        internal PolylineNode(PolyLine polyline) { this.polyline = polyline; }
        public PolyLine GetPolyline() { return polyline; }
    }

    // Nodes of graphics this exporter never emits (faces, instances, links, meshes, materials...).
    public class InstanceNode : RenderNode { internal InstanceNode() { } }
    public class LinkNode : RenderNode { internal LinkNode() { } }
    public class FaceNode : RenderNode { internal FaceNode() { } }
    public class FaceEdgeNode : RenderNode { internal FaceEdgeNode() { } }
    public class FaceSilhouetteNode : RenderNode { internal FaceSilhouetteNode() { } }
    public class MaterialNode : RenderNode { internal MaterialNode() { } }
    public class LightNode : RenderNode { internal LightNode() { } }
    public class RPCNode : RenderNode { internal RPCNode() { } }
    public class LineSegment : RenderNode { internal LineSegment() { } }
    public class PolylineSegments : RenderNode { internal PolylineSegments() { } }
    public class PolymeshTopology { internal PolymeshTopology() { } }

    public interface IExportContext
    {
        bool Start();
        void Finish();
        bool IsCanceled();
        RenderNodeAction OnViewBegin(ViewNode node);
        void OnViewEnd(ElementId elementId);
        RenderNodeAction OnElementBegin(ElementId elementId);
        void OnElementEnd(ElementId elementId);
        RenderNodeAction OnInstanceBegin(InstanceNode node);
        void OnInstanceEnd(InstanceNode node);
        RenderNodeAction OnLinkBegin(LinkNode node);
        void OnLinkEnd(LinkNode node);
        RenderNodeAction OnFaceBegin(FaceNode node);
        void OnFaceEnd(FaceNode node);
        void OnRPC(RPCNode node);
        void OnLight(LightNode node);
        void OnMaterial(MaterialNode node);
        void OnPolymesh(PolymeshTopology node);
    }

    public interface IExportContext2D : IExportContext
    {
        RenderNodeAction OnElementBegin2D(ElementNode node);
        void OnElementEnd2D(ElementNode node);
        RenderNodeAction OnFaceEdge2D(FaceEdgeNode node);
        RenderNodeAction OnFaceSilhouette2D(FaceSilhouetteNode node);
        RenderNodeAction OnCurve(CurveNode node);
        RenderNodeAction OnPolyline(PolylineNode node);
        void OnLineSegment(LineSegment segment);
        void OnPolylineSegments(PolylineSegments segments);
        void OnText(TextNode node);
    }

    public class CustomExporter : IDisposable
    {
        private readonly Document document;
        private readonly IExportContext2D context;

        public CustomExporter(Document document, IExportContext context)
        {
            this.document = document ?? throw new Exceptions.ArgumentException("document is null");
            // Throws for any context that is not 2D, unlike the host's exporter, which also takes
            // 3D contexts.
            this.context = context as IExportContext2D
                ?? throw new Exceptions.ArgumentException("This stand-in exports 2D contexts only.");
        }

        /// <summary>
        /// Export reads none of these three settings in this stub, so they have no effect. In the
        /// host, they choose whether geometry and pattern lines are sent and whether an error stops
        /// the export.
        /// </summary>
        public bool IncludeGeometricObjects { get; set; }
        public bool Export2DIncludingAnnotationObjects { get; set; }
        public bool Export2DGeometricObjectsIncludingPatternLines { get; set; }
        public bool ShouldStopOnError { get; set; } = true;

        public void Export(View view)
        {
            if (view == null || view.Document != document) throw new Exceptions.ArgumentException("The view is not in this document.");
            if (!context.Start()) return;
            if (context.OnViewBegin(new ViewNode(view.Id)) == RenderNodeAction.Proceed && Export2DIncludingAnnotationObjects)
            {
                foreach (var dimension in document.AllElements.OfType<Dimension>().Where(view.Shows).ToList())
                {
                    if (context.IsCanceled()) return;
                    var node = new ElementNode(dimension);
                    if (context.OnElementBegin2D(node) == RenderNodeAction.Proceed)
                    {
                        foreach (var line in dimension.Strokes()) context.OnCurve(new CurveNode(line));
                        foreach (var text in dimension.Texts()) context.OnText(new TextNode(text));
                    }
                    context.OnElementEnd2D(node);
                }
            }
            if (context.IsCanceled()) return;
            context.OnViewEnd(view.Id);
            context.Finish();
        }

        /// <summary>
        /// Frees nothing in this stub. The host's exporter releases its resources here.
        /// </summary>
        public void Dispose() { }
    }
}
