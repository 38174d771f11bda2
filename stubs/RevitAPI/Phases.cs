// Stand-in of the host's API (RevitAPI): phases and design options. A project holds the phases
// "Existing" and "New Construction" in that order. A model element (one with a solid, or a link
// instance) is created in a phase (by default the last) and may be demolished in a later one; its
// status in a phase follows from that order. A view shows one phase (VIEW_PHASE, by default the
// last). A link type maps each host phase to the linked phase of the same name, else to the
// linked document's last phase.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ElementOnPhaseStatus { None, Past, Existing, Demolished, New, Future, Temporary, NotApplicable }

    public class Phase : Element { }

    public class PhaseArray : IEnumerable
    {
        private readonly List<Phase> items;
        internal PhaseArray(IEnumerable<Phase> items) { this.items = items.ToList(); }
        public int Size { get { return items.Count; } }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    /// <summary>A design option; this stand-in has no way to make one, so no element belongs to one.</summary>
    public class DesignOption : Element { }

    public partial class Document
    {
        /// <summary>The phases in their order.</summary>
        public PhaseArray Phases { get { return new PhaseArray(AllElements.OfType<Phase>()); } }

        internal ElementId LastPhaseId { get { return AllElements.OfType<Phase>().LastOrDefault()?.Id ?? ElementId.InvalidElementId; } }

        private void AddPhases()
        {
            AddWithoutUndo(new Phase()).InitName("Existing");
            AddWithoutUndo(new Phase()).InitName("New Construction");
        }
    }

    public partial class Element
    {
        private ElementId createdPhaseId;
        private ElementId demolishedPhaseId = ElementId.InvalidElementId;

        public DesignOption DesignOption { get { return null; } }

        private bool IsPhased { get { return this is RevitLinkInstance || Solids().Any(); } }

        public ElementId CreatedPhaseId
        {
            get { return !IsPhased ? ElementId.InvalidElementId : createdPhaseId ?? Document?.LastPhaseId ?? ElementId.InvalidElementId; }
            set { SetPhase(value, () => createdPhaseId, v => createdPhaseId = v); }
        }

        public ElementId DemolishedPhaseId
        {
            get { return !IsPhased ? ElementId.InvalidElementId : demolishedPhaseId; }
            set { SetPhase(value ?? ElementId.InvalidElementId, () => demolishedPhaseId, v => demolishedPhaseId = v); }
        }

        private void SetPhase(ElementId value, System.Func<ElementId> get, System.Action<ElementId> set)
        {
            if (!IsPhased || (value != ElementId.InvalidElementId && !(Document.GetElement(value) is Phase)))
                throw new Exceptions.ArgumentException("The element has no phases or the phase is not in its document.");
            var old = get(); Document.Change(this, () => set(old)); set(value);
        }

        /// <summary>The element's status in a phase, from the order of its creation and demolition phases.</summary>
        public ElementOnPhaseStatus GetPhaseStatus(ElementId phaseId)
        {
            var order = Document.Phases.Cast<Phase>().Select(p => p.Id).ToList();
            var view = order.IndexOf(phaseId);
            if (view < 0) throw new Exceptions.ArgumentException("The phase is not in the element's document.");
            if (!IsPhased) return ElementOnPhaseStatus.None;
            int created = order.IndexOf(CreatedPhaseId), demolished = order.IndexOf(DemolishedPhaseId);
            if (created > view) return ElementOnPhaseStatus.Future;
            if (demolished >= 0 && demolished < view) return ElementOnPhaseStatus.Past;
            if (demolished == view) return created == view ? ElementOnPhaseStatus.Temporary : ElementOnPhaseStatus.Demolished;
            return created == view ? ElementOnPhaseStatus.New : ElementOnPhaseStatus.Existing;
        }
    }

    public partial class View
    {
        private ElementId phaseId;

        private void AddPhaseParameter()
        {
            Computed(BuiltInParameter.VIEW_PHASE, "Phase", StorageType.ElementId,
                () => phaseId ?? Document?.LastPhaseId,
                value =>
                {
                    if (!(Document.GetElement((ElementId)value) is Phase)) throw new Exceptions.ArgumentException("The value is not a phase.");
                    var old = phaseId; Document.Change(this, () => phaseId = old); phaseId = (ElementId)value;
                });
        }
    }

    public partial class RevitLinkInstance
    {
        /// <summary>Link instances are phased elements in this stand-in.</summary>
        public bool HasPhases() { return true; }
    }

    public partial class RevitLinkType
    {
        /// <summary>Host phase id to linked phase id: the linked phase of the same name, else the linked last phase.</summary>
        public IDictionary<ElementId, ElementId> GetPhaseMap()
        {
            var linked = LinkedDocumentOrNull;
            if (linked == null) throw new Exceptions.InvalidOperationException("The link is not loaded.");
            var phases = linked.Phases.Cast<Phase>().ToList();
            return Document.Phases.Cast<Phase>().ToDictionary(p => p.Id,
                p => (phases.FirstOrDefault(q => q.Name == p.Name) ?? phases.LastOrDefault())?.Id ?? ElementId.InvalidElementId);
        }
    }
}
