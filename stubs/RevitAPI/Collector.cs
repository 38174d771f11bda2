// Stand-in of the host's API (RevitAPI): element collectors and filters over the in-memory model.
// A collector built with a view returns what that view shows (see View.Shows).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class FilteredElementCollector : IEnumerable<Element>, IDisposable
    {
        private IEnumerable<Element> items;

        /// <summary>
        /// A collector with no filter applied still yields every element here, unlike Revit, which
        /// throws InvalidOperationException when an unfiltered collector is read.
        /// </summary>
        public FilteredElementCollector(Document document)
        {
            items = document.AllElements;
        }

        public FilteredElementCollector(Document document, ElementId viewId)
        {
            var view = document.GetElement(viewId) as View;
            if (view == null) throw new Exceptions.ArgumentException("viewId is not a view.");
            items = document.AllElements.Where(view.Shows);
        }

        private FilteredElementCollector Narrow(Func<Element, bool> predicate)
        {
            items = items.Where(predicate).ToList();
            return this;
        }

        /// <summary>
        /// Any type is accepted in this stub, unlike Revit, which throws for classes it cannot
        /// filter natively, such as Room.
        /// </summary>
        public FilteredElementCollector OfClass(Type type) { return Narrow(type.IsInstanceOfType); }

        public FilteredElementCollector OfCategory(BuiltInCategory category)
        {
            return Narrow(e => e.Category != null && e.Category.BuiltInCategory == category);
        }

        public FilteredElementCollector WhereElementIsNotElementType() { return Narrow(e => !(e is ElementType)); }
        public FilteredElementCollector WherePasses(ElementFilter filter) { return Narrow(filter.Passes); }

        public IList<Element> ToElements() { return items.ToList(); }
        public ICollection<ElementId> ToElementIds() { return items.Select(e => e.Id).ToList(); }
        public int GetElementCount() { return items.Count(); }

        public IEnumerator<Element> GetEnumerator() { return items.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public void Dispose() { }
    }

    public abstract class ElementFilter : IDisposable
    {
        internal abstract bool Passes(Element element);
        public void Dispose() { }
    }

    public class ElementMulticategoryFilter : ElementFilter
    {
        private readonly HashSet<BuiltInCategory> categories;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) { this.categories = new HashSet<BuiltInCategory>(categories); }
        internal override bool Passes(Element element) { return element.Category != null && categories.Contains(element.Category.BuiltInCategory); }
    }

    public class ElementClassFilter : ElementFilter
    {
        private readonly Type type;
        public ElementClassFilter(Type type) { this.type = type; }
        internal override bool Passes(Element element) { return type.IsInstanceOfType(element); }
    }

    public class LogicalOrFilter : ElementFilter
    {
        private readonly List<ElementFilter> filters;
        public LogicalOrFilter(IList<ElementFilter> filters) { this.filters = filters.ToList(); }
        internal override bool Passes(Element element) { return filters.Any(f => f.Passes(element)); }
    }

    public class BoundingBoxIntersectsFilter : ElementFilter
    {
        private readonly Outline outline;
        public BoundingBoxIntersectsFilter(Outline outline) { this.outline = outline; }

        internal override bool Passes(Element element)
        {
            var box = element.get_BoundingBox(null);
            if (box == null) return false;
            var corners = box.Corners().ToList();
            var own = new Outline(
                new XYZ(corners.Min(p => p.X), corners.Min(p => p.Y), corners.Min(p => p.Z)),
                new XYZ(corners.Max(p => p.X), corners.Max(p => p.Y), corners.Max(p => p.Z)));
            return own.Intersects(outline, 0);
        }
    }
}
