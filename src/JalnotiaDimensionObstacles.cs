/*
 * Captures obstacle shapes for visible tags before dimensions are placed, then turns them into
 * paper-space obstacles. Read checks each tag against the document and records its full view
 * bounds. For a free-end, single-reference leader it queues a probe. Each probe collapses its
 * leader onto its head inside a temporary transaction that is rolled back, regenerates, and reads
 * the head-only bounds. ToPaper then emits a head rectangle plus leader line and hull obstacles,
 * or only the full envelope when no exact head was measured.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;

namespace JALNOTIA
{
    internal static class JalnotiaDimensionObstacles
    {
        /// <summary>
        /// Caps how many leadered tags are collapsed in one temporary transaction; tags beyond it
        /// keep their full envelope.
        /// </summary>
        private const int ProbeLimit=1500;

        internal sealed class LeaderPath
        {
            internal XYZ End;
            internal XYZ Elbow;
        }

        internal sealed class TagGeometry
        {
            internal long TagId;
            internal BoundingBoxXYZ HeadBounds;
            /// <summary>
            /// Bounds of the whole tag including its leader, used whenever IsExactHead is false.
            /// </summary>
            internal BoundingBoxXYZ ConservativeBounds;
            /// <summary>
            /// True for leaderless tags, whose head equals the envelope, and for tags whose probe
            /// measured head-only bounds.
            /// </summary>
            internal bool IsExactHead;
            /// <summary>
            /// UniqueId of the tagged host when it is a single local opening element; otherwise
            /// empty.
            /// </summary>
            internal string OpeningKey="";
            /// <summary>
            /// Why the envelope fallback was kept; stays empty when measurement succeeds.
            /// </summary>
            internal string Reason="";
            internal List<LeaderPath> Leaders=new List<LeaderPath>();
        }

        /// <summary>
        /// Pairs a queued tag with its original head position so the head can be checked for
        /// movement after regeneration.
        /// </summary>
        private sealed class Probe
        {
            internal IndependentTag Tag;
            internal Reference Reference;
            internal XYZ Head;
            internal TagGeometry Geometry;
            /// <summary>
            /// Set only when every collapse edit succeeded, so only these probes are read after
            /// regeneration.
            /// </summary>
            internal bool Prepared;
        }

        internal static List<TagGeometry> Read(Document doc,View view,IList<IndependentTag> tags,Action checkpoint,Action<string> stage)
        {
            if(doc==null||view==null||tags==null)throw new ArgumentNullException("Tag obstacle snapshot is required.");
            if(!doc.IsValidObject)throw new InvalidOperationException("The document for tag obstacle capture is no longer valid.");
            // Read starts its own temporary transaction below, which cannot open while the
            // document is already modifiable.
            if(doc.IsModifiable)throw new InvalidOperationException("Read tag obstacles before starting the dimension transaction.");
            var result=new List<TagGeometry>();var probes=new List<Probe>();int index=0;
            Step(stage,"tag-obstacles.capture.begin count="+tags.Count);
            foreach(var captured in tags)
            {
                Check(checkpoint);index++;
                // Snapshot items are re-resolved by Id and compared by UniqueId, so a deleted or
                // replaced tag fails the whole read instead of silently losing an obstacle.
                if(captured==null)throw new InvalidOperationException("Tag obstacle snapshot item "+index+" is null; no visible obstacle was omitted.");
                if(!captured.IsValidObject)throw new InvalidOperationException("Tag obstacle snapshot item "+index+" is stale; collect the visible tags again.");
                var capturedId=captured.Id;var capturedDoc=captured.Document;var uniqueId=captured.UniqueId;
                if(capturedDoc==null||!capturedDoc.IsValidObject||!doc.Equals(capturedDoc))throw new InvalidOperationException("Captured tag "+capturedId.Value+" belongs to another or unavailable document.");
                var tag=doc.GetElement(capturedId) as IndependentTag;
                if(tag==null||!tag.IsValidObject)throw new InvalidOperationException("Captured tag "+capturedId.Value+" could not be resolved in the active document; no visible obstacle was omitted.");
                if(string.IsNullOrEmpty(uniqueId)||!string.Equals(uniqueId,tag.UniqueId,StringComparison.Ordinal))throw new InvalidOperationException("Captured tag "+capturedId.Value+" changed identity; collect the visible tags again.");
                // View bounds are tried first, then model bounds; Copy returns null for non-finite
                // coordinates, so those also reach the error below.
                var geom=new TagGeometry{TagId=tag.Id.Value,ConservativeBounds=Copy(tag.get_BoundingBox(view)??tag.get_BoundingBox(null))};
                if(geom.ConservativeBounds==null)throw new InvalidOperationException("Cannot reserve visible tag "+tag.Id.Value+": no readable bounds.");
                // Added before leader analysis so each tag keeps at least its envelope when a
                // later step exits with continue.
                result.Add(geom);
                if(!tag.HasLeader){geom.HeadBounds=geom.ConservativeBounds;geom.IsExactHead=true;continue;}
                try
                {
                    var refs=tag.GetTaggedReferences();
                    // Only leaders that can be edited freely are measured: one reference, free
                    // end, unpinned, ungrouped, not orphaned and not owned by another user.
                    if(refs.Count!=1||tag.LeaderEndCondition!=LeaderEndCondition.Free||tag.Pinned||tag.GroupId!=ElementId.InvalidElementId||tag.IsOrphaned||(doc.IsWorkshared&&WorksharingUtils.GetCheckoutStatus(doc,tag.Id)==CheckoutStatus.OwnedByOtherUser)){geom.Reason="Uneditable, attached or multiple-reference leader; original complete envelope retained.";continue;}
                    var head=tag.TagHeadPosition;XYZ end=tag.GetLeaderEnd(refs[0]);XYZ elbow=tag.HasLeaderElbow(refs[0])?tag.GetLeaderElbow(refs[0]):null;
                    if(!Finite(head)||!Finite(end)||(elbow!=null&&!Finite(elbow))){geom.Reason="Unreadable native leader points; complete envelope retained.";continue;}
                    // The opening key is kept only when the single local tagged element is the
                    // reference's own non-linked element and the opening engine accepts it.
                    var ids=tag.GetTaggedLocalElementIds();if(ids.Count==1){var host=doc.GetElement(ids.First());if(host!=null&&refs[0].ElementId==host.Id&&refs[0].LinkedElementId==ElementId.InvalidElementId&&OpeningDetectionEngine.IsOpeningElement(host))geom.OpeningKey=host.UniqueId;}
                    geom.Leaders.Add(new LeaderPath{End=end,Elbow=elbow});
                    if(probes.Count>=ProbeLimit){geom.Reason="Tag measurement batch limit; complete envelope retained.";continue;}
                    probes.Add(new Probe{Tag=tag,Reference=refs[0],Head=head,Geometry=geom});
                }
                catch(Exception ex) when(Recoverable(ex)){geom.Reason="Leader unavailable; complete envelope retained: "+ex.Message;}
            }
            Step(stage,"tag-obstacles.capture.end measurable="+probes.Count);
            // Without probes no transaction is needed and every leadered tag keeps its envelope.
            if(probes.Count==0)return result;
            using(var t=new Transaction(doc,"JALNOTIA Measure Tag Obstacles (rollback only)"))
            {
                t.Start();
                try
                {
                    Step(stage,"tag-obstacles.collapse.begin");
                    // Moving the end and elbow onto the head and turning off the leader leaves
                    // only the head; a failure marks that probe alone and the others continue.
                    foreach(var p in probes){Check(checkpoint);try{p.Tag.SetLeaderEnd(p.Reference,p.Head);if(p.Geometry.Leaders[0].Elbow!=null)p.Tag.SetLeaderElbow(p.Reference,p.Head);p.Tag.HasLeader=false;p.Prepared=true;}catch(Exception ex) when(Recoverable(ex)){p.Geometry.Reason="Cannot measure tag head; complete envelope retained: "+ex.Message;}}
                    // One regeneration serves all prepared probes; afterwards, missing bounds or a
                    // head that moved more than 1e-8 discards that measurement.
                    if(probes.Any(p=>p.Prepared)){Check(checkpoint);Step(stage,"tag-obstacles.regenerate.begin");doc.Regenerate();Step(stage,"tag-obstacles.regenerate.end");foreach(var p in probes.Where(p=>p.Prepared))
                    {Check(checkpoint);try{var b=Copy(p.Tag.get_BoundingBox(view));if(b==null||p.Tag.TagHeadPosition.DistanceTo(p.Head)>1e-8){p.Geometry.Reason="Head geometry changed unexpectedly; complete envelope retained.";continue;}p.Geometry.HeadBounds=b;p.Geometry.IsExactHead=true;}catch(Exception ex) when(Recoverable(ex)){p.Geometry.Reason="Head bounds unavailable; complete envelope retained: "+ex.Message;}}}
                }
                finally{if(t.GetStatus()==TransactionStatus.Started){Step(stage,"tag-obstacles.rollback.begin");if(t.RollBack()!=TransactionStatus.RolledBack)throw new InvalidOperationException("Revit did not roll back the temporary tag measurement.");Step(stage,"tag-obstacles.rollback.end");}}
            }
            // The measured count includes leaderless tags, whose envelope already counts as the
            // exact head.
            Check(checkpoint);Step(stage,"tag-obstacles.end measured="+result.Count(t=>t.IsExactHead)+" fallback="+result.Count(t=>!t.IsExactHead));return result;
        }

        internal static List<JalnotiaDimensionLayout.Obstacle> ToPaper(TagGeometry tag,Func<XYZ,JalnotiaDimensionLayout.Point2> project,Func<BoundingBoxXYZ,JalnotiaDimensionLayout.Rect2> projectBox)
        {
            if(tag==null||project==null||projectBox==null)throw new ArgumentNullException("Tag geometry projection is required.");
            var result=new List<JalnotiaDimensionLayout.Obstacle>();
            // Without an exact head the tag becomes a single envelope obstacle.
            if(!tag.IsExactHead||tag.HeadBounds==null){result.Add(new JalnotiaDimensionLayout.Obstacle{Bounds=projectBox(tag.ConservativeBounds)});return result;}
            var head=projectBox(tag.HeadBounds);result.Add(new JalnotiaDimensionLayout.Obstacle{Bounds=head});
            foreach(var leader in tag.Leaders)
            {
                // Without an elbow, the leader end serves as the hull apex.
                var end=project(leader.End);var elbow=leader.Elbow==null?end:project(leader.Elbow);
                if(leader.Elbow!=null)
                {
                    // The end-to-elbow segment is its own thin obstacle; the elbow-to-head part is
                    // covered by the hull below.
                    var line=new JalnotiaDimensionLayout.Segment2(end,elbow);
                    result.Add(new JalnotiaDimensionLayout.Obstacle{Bounds=line.Bounds,LeaderLine=line,OpeningKey=tag.OpeningKey});
                }
                // The hull joins the elbow, or end, with the four head corners; for example, elbow
                // (10,0) with a head spanning 0..2 by 0..1 gives a hull whose box spans 0..10 by
                // 0..1.
                var hull=JalnotiaDimensionLayout.ConvexHull(new List<JalnotiaDimensionLayout.Point2>{elbow,new JalnotiaDimensionLayout.Point2(head.MinX,head.MinY),new JalnotiaDimensionLayout.Point2(head.MaxX,head.MinY),new JalnotiaDimensionLayout.Point2(head.MaxX,head.MaxY),new JalnotiaDimensionLayout.Point2(head.MinX,head.MaxY)});
                // A degenerate hull drops every piece built so far and returns only the envelope.
                if(hull.Count<3)return new List<JalnotiaDimensionLayout.Obstacle>{new JalnotiaDimensionLayout.Obstacle{Bounds=projectBox(tag.ConservativeBounds)}};
                result.Add(new JalnotiaDimensionLayout.Obstacle{Bounds=new JalnotiaDimensionLayout.Rect2(hull.Min(p=>p.X),hull.Min(p=>p.Y),hull.Max(p=>p.X),hull.Max(p=>p.Y)),LeaderPolygon=hull,OpeningKey=tag.OpeningKey});
            }
            return result;
        }

        /// <summary>
        /// Null or non-finite boxes yield null, which callers treat as unreadable bounds.
        /// </summary>
        private static BoundingBoxXYZ Copy(BoundingBoxXYZ box){if(box==null||!Finite(box.Min)||!Finite(box.Max))return null;return new BoundingBoxXYZ{Min=box.Min,Max=box.Max,Transform=box.Transform};}
        private static bool Finite(XYZ p){return p!=null&&Finite(p.X)&&Finite(p.Y)&&Finite(p.Z);}
        private static bool Finite(double d){return !double.IsNaN(d)&&!double.IsInfinity(d);}
        private static void Check(Action checkpoint){if(checkpoint!=null)checkpoint();}
        private static void Step(Action<string> stage,string message){if(stage!=null)stage(message);}
        /// <summary>
        /// Regeneration failures and cancellations propagate and abort the read; only argument and
        /// invalid-operation errors, from Revit or .NET, reduce a tag to its envelope.
        /// </summary>
        private static bool Recoverable(Exception ex){if(ex is Autodesk.Revit.Exceptions.RegenerationFailedException||ex is Autodesk.Revit.Exceptions.OperationCanceledException||ex is OperationCanceledException)return false;return ex is Autodesk.Revit.Exceptions.ArgumentException||ex is Autodesk.Revit.Exceptions.InvalidOperationException||ex is ArgumentException||ex is InvalidOperationException;}
    }
}
