// Stand-in of the host's API (RevitAPI): the tag members the dimension obstacles read
// (JalnotiaDimensionObstacles), and worksharing checkout status. Tags are made and drawn by the
// tags stand-in (issue 11, Tags.cs), which replaces this file when both are merged: here a tag
// only keeps its tagged reference, head, leader end and elbow, and its box is the head point
// with its leader points.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum LeaderEndCondition { Attached, Free }

    public enum CheckoutStatus { OwnedByCurrentUser, OwnedByOtherUser, NotOwned }

    public static class WorksharingUtils
    {
        /// <summary>This stand-in has one user, so no element is owned by another.</summary>
        public static CheckoutStatus GetCheckoutStatus(Document document, ElementId elementId)
        {
            return document.IsWorkshared ? CheckoutStatus.OwnedByCurrentUser : CheckoutStatus.NotOwned;
        }
    }

    public class IndependentTag : Element
    {
        private readonly Reference tagged;
        private XYZ head, end, elbow;
        private bool hasLeader;

        internal IndependentTag(Reference tagged, XYZ head, bool hasLeader)
        {
            this.tagged = tagged; this.head = head; this.hasLeader = hasLeader;
        }

        public LeaderEndCondition LeaderEndCondition { get { return LeaderEndCondition.Free; } }
        public bool IsOrphaned { get { return !tagged.Owner.IsValidObject; } }
        public XYZ TagHeadPosition { get { return head; } }

        public bool HasLeader
        {
            get { return hasLeader; }
            set { var old = hasLeader; Document.Change(this, () => hasLeader = old); hasLeader = value; }
        }

        public IList<Reference> GetTaggedReferences() { return new List<Reference> { tagged }; }

        public ICollection<ElementId> GetTaggedLocalElementIds()
        {
            return tagged.LinkedElementId == ElementId.InvalidElementId ? new List<ElementId> { tagged.ElementId } : new List<ElementId>();
        }

        public XYZ GetLeaderEnd(Reference reference) { return end ?? head; }
        public bool HasLeaderElbow(Reference reference) { return elbow != null; }
        public XYZ GetLeaderElbow(Reference reference) { return elbow; }

        public void SetLeaderEnd(Reference reference, XYZ point)
        {
            var old = end; Document.Change(this, () => end = old); end = point;
        }

        public void SetLeaderElbow(Reference reference, XYZ point)
        {
            var old = elbow; Document.Change(this, () => elbow = old); elbow = point;
        }

        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            var points = new[] { head, hasLeader ? end : null, hasLeader ? elbow : null }.Where(p => p != null).ToList();
            return BoundingBoxXYZ.Of(new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)));
        }
    }
}
