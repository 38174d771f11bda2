// Stand-in of the host's API (RevitAPIUI): picking in the view, selecting linked elements, and the
// open views' zoom. The host lets the user click elements; here a test or the host queues the
// references the next PickObjects returns, and with none queued the pick ends as the user's Esc
// does (OperationCanceledException).
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing, Element, PointOnElement, Edge, Face, LinkedElement, Subelement }

    public partial class Selection
    {
        private readonly Queue<IList<Reference>> picks = new Queue<IList<Reference>>();
        private List<Reference> references = new List<Reference>();

        /// <summary>Queues what the user picks at the next PickObjects.</summary>
        public void QueuePick(IList<Reference> picked) { picks.Enqueue(picked.ToList()); }

        public IList<Reference> PickObjects(ObjectType objectType, string statusPrompt)
        {
            if (picks.Count == 0) throw new Exceptions.OperationCanceledException("The user cancelled the selection.");
            return picks.Dequeue();
        }

        /// <summary>Selects the references, linked elements among them; the element ids become the host elements among them.</summary>
        public void SetReferences(IList<Reference> selected)
        {
            references = selected.ToList();
            ids = references.Where(r => r.LinkedElementId == ElementId.InvalidElementId).Select(r => r.ElementId).ToList();
        }

        public IList<Reference> GetReferences() { return references.ToList(); }
    }
}

namespace Autodesk.Revit.UI
{
    /// <summary>A view open in a window: the stand-in keeps the rectangle it was last zoomed to.</summary>
    public class UIView
    {
        private IList<XYZ> corners = new List<XYZ>();

        internal UIView(ElementId viewId) { ViewId = viewId; }

        public ElementId ViewId { get; }

        public void ZoomAndCenterRectangle(XYZ viewCorner1, XYZ viewCorner2) { corners = new List<XYZ> { viewCorner1, viewCorner2 }; }

        public IList<XYZ> GetZoomCorners() { return corners.ToList(); }
    }

    public partial class UIDocument
    {
        private readonly Dictionary<long, UIView> openViews = new Dictionary<long, UIView>();

        /// <summary>The active view is the one open window.</summary>
        public IList<UIView> GetOpenUIViews()
        {
            UIView view;
            if (!openViews.TryGetValue(ActiveView.Id.Value, out view))
                openViews[ActiveView.Id.Value] = view = new UIView(ActiveView.Id);
            return new List<UIView> { view };
        }
    }
}
