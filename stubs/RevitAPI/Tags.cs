// Stand-in of the host's API (RevitAPI): independent tags. A tag is an annotation its view owns; it
// tags one element, shows that element's opening number as its label (the tag family files are not
// read) and may have a leader, attached to the element's point or with a free end, with or without
// an elbow. Its box in the view is the label (its size on paper times the view scale, centred on
// the head) plus the leader's points. Every setter goes through Document.Change, so a rolled-back
// transaction or sub-transaction restores the tag as it was.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum TagOrientation { Horizontal, Vertical, AnyModelDirection }

    public enum LeaderEndCondition { Attached, Free }

    public partial class IndependentTag : Element
    {
        /// <summary>The parameter of the tagged element that the JALNOTIA tag families' label shows.</summary>
        internal const string LabelParameter = "JALNOTIA_OPENING_NUMBER";
        /// <summary>Label size on paper (mm): per character, per line, and the margin on each side.</summary>
        internal const double CharacterMm = 2.0, LineMm = 3.5, MarginMm = 1.0;

        private static readonly Dictionary<BuiltInCategory, BuiltInCategory> TaggedCategory = new Dictionary<BuiltInCategory, BuiltInCategory>
        {
            { BuiltInCategory.OST_PipeTags, BuiltInCategory.OST_PipeCurves },
            { BuiltInCategory.OST_DuctTags, BuiltInCategory.OST_DuctCurves },
            { BuiltInCategory.OST_GenericModelTags, BuiltInCategory.OST_GenericModel },
        };

        /// <summary>Everything a tag's setters change, copied whole into the undo log.</summary>
        private sealed class State
        {
            internal XYZ Head, FreeEnd, Elbow;
            internal bool HasLeader;
            internal LeaderEndCondition EndCondition;
            internal TagOrientation Orientation;
            internal State Copy() { return (State)MemberwiseClone(); }
        }

        private State state;
        private Reference tagged;

        private IndependentTag() { }

        public static IndependentTag Create(Document document, ElementId symbolId, ElementId ownerDBViewId, Reference referenceToTag,
            bool addLeader, TagOrientation tagOrientation, XYZ pnt)
        {
            var view = document.GetElement(ownerDBViewId) as View;
            var symbol = document.GetElement(symbolId) as FamilySymbol;
            var element = referenceToTag == null ? null : document.GetElement(referenceToTag.ElementId);
            BuiltInCategory taggable;
            if (view == null || view.IsTemplate || pnt == null) throw new Exceptions.ArgumentException("The view or the head point is invalid.");
            if (symbol == null || element == null || element.Category == null || !TaggedCategory.TryGetValue(symbol.Category.BuiltInCategory, out taggable)
                || element.Category.BuiltInCategory != taggable)
                throw new Exceptions.ArgumentException("The tag type cannot tag the referenced element.");
            var tag = new IndependentTag
            {
                Category = symbol.Category,
                OwnerViewId = view.Id,
                tagged = referenceToTag,
                state = new State { Head = pnt, HasLeader = addLeader, Orientation = tagOrientation }
            };
            tag.InitType(symbol);
            tag.InitName(symbol.Name);
            return document.AddElement(tag);
        }

        private void Change(System.Action<State> apply)
        {
            var before = state.Copy();
            Document.Change(this, () => state = before, true);
            var after = state.Copy();
            apply(after);
            state = after;
        }

        public XYZ TagHeadPosition
        {
            get { return state.Head; }
            set { if (value == null) throw new Exceptions.ArgumentException("The head point is null."); Change(s => s.Head = value); }
        }

        public TagOrientation TagOrientation
        {
            get { return state.Orientation; }
            set { Change(s => s.Orientation = value); }
        }

        /// <summary>Turning the leader on starts it at the element's point with no elbow; turning it off drops both.</summary>
        public bool HasLeader
        {
            get { return state.HasLeader; }
            set { Change(s => { s.HasLeader = value; s.FreeEnd = value ? AttachedEnd() : null; s.Elbow = null; }); }
        }

        /// <summary>Switching to a free end keeps the end where it was attached.</summary>
        public LeaderEndCondition LeaderEndCondition
        {
            get { return state.EndCondition; }
            set
            {
                if (!state.HasLeader) throw new Exceptions.InvalidOperationException("The tag has no leader.");
                Change(s => { s.FreeEnd = value == LeaderEndCondition.Free ? LeaderEnd() : AttachedEnd(); s.EndCondition = value; });
            }
        }

        public bool CanLeaderEndConditionBeAssigned(LeaderEndCondition condition) { return true; }

        public ISet<ElementId> GetTaggedLocalElementIds() { return new HashSet<ElementId> { tagged.ElementId }; }

        public IList<Reference> GetTaggedReferences() { return new List<Reference> { tagged }; }

        public bool IsOrphaned { get { return Document.GetElement(tagged.ElementId) == null; } }

        public XYZ GetLeaderEnd(Reference referenceTagged)
        {
            RequireLeader(referenceTagged);
            return LeaderEnd();
        }

        public void SetLeaderEnd(Reference referenceTagged, XYZ pntEnd)
        {
            RequireLeader(referenceTagged);
            if (state.EndCondition != LeaderEndCondition.Free) throw new Exceptions.InvalidOperationException("The leader end is attached.");
            Change(s => s.FreeEnd = pntEnd);
        }

        public bool HasLeaderElbow(Reference referenceTagged)
        {
            RequireReference(referenceTagged);
            return state.HasLeader && state.Elbow != null;
        }

        public XYZ GetLeaderElbow(Reference referenceTagged)
        {
            if (!HasLeaderElbow(referenceTagged)) throw new Exceptions.InvalidOperationException("The leader has no elbow.");
            return state.Elbow;
        }

        public void SetLeaderElbow(Reference referenceTagged, XYZ pntElbow)
        {
            RequireLeader(referenceTagged);
            Change(s => s.Elbow = pntElbow);
        }

        /// <summary>The tagged element's opening number, or "?" when it has none.</summary>
        public string TagText
        {
            get
            {
                var value = Document.GetElement(tagged.ElementId)?.LookupParameter(LabelParameter)?.AsString();
                return string.IsNullOrEmpty(value) ? "?" : value;
            }
        }

        /// <summary>The box in the owner view (null in other views): the label plus the leader's end and elbow.</summary>
        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            var owner = Document.GetElement(OwnerViewId) as View;
            if (owner == null || (view != null && view.Id != OwnerViewId)) return null;
            var lines = TagText.Replace("\r", "").Split('\n');
            var unit = owner.Scale / 304.8;
            var right = owner.RightDirection * ((lines.Max(l => l.Length) * CharacterMm / 2 + MarginMm) * unit);
            var up = owner.UpDirection * ((lines.Length * LineMm / 2 + MarginMm) * unit);
            var points = new List<XYZ> { state.Head - right - up, state.Head + right - up, state.Head - right + up, state.Head + right + up };
            if (state.HasLeader) points.Add(LeaderEnd());
            if (state.HasLeader && state.Elbow != null) points.Add(state.Elbow);
            return BoundingBoxXYZ.Of(
                new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)));
        }

        internal override bool DependsOn(Element other) { return other.Id == tagged.ElementId || other.Id == OwnerViewId; }

        private XYZ LeaderEnd() { return state.EndCondition == LeaderEndCondition.Free ? state.FreeEnd : AttachedEnd(); }

        /// <summary>An attached end sits on the element's point: its curve's middle, its location point, else its box centre.</summary>
        private XYZ AttachedEnd()
        {
            var element = Document.GetElement(tagged.ElementId);
            var curve = element?.Location as LocationCurve;
            if (curve != null) return curve.Curve.Evaluate(0.5, true);
            var point = element?.Location as LocationPoint;
            if (point != null) return point.Point;
            var box = element?.get_BoundingBox(null);
            return box == null ? state.Head : box.Transform.OfPoint((box.Min + box.Max) / 2);
        }

        private void RequireReference(Reference reference)
        {
            if (reference == null || reference.ElementId != tagged.ElementId || reference.LinkedElementId != tagged.LinkedElementId)
                throw new Exceptions.ArgumentException("The reference is not tagged by this tag.");
        }

        private void RequireLeader(Reference reference)
        {
            RequireReference(reference);
            if (!state.HasLeader) throw new Exceptions.InvalidOperationException("The tag has no leader.");
        }
    }
}
