/*
 * Arranges IndependentTag heads and leaders in the active plan, section or elevation view. Arrange
 * checks the view and its crop, then wraps every tag in a TagState whose Item goes to
 * JalnotiaPaperTagLayout.Solve. It collects text notes, dimensions and opening bounds as
 * obstacles. Inside one Transaction it measures label bodies in a SubTransaction it rolls back,
 * solves, applies the placements, regenerates and verifies them, and only then commits. Frame
 * converts between model feet and paper millimetres for the solver, while Operation logs each step
 * and lets a held Esc key cancel at each Check. An exception before commit leaves the transaction
 * uncommitted, so disposing it discards the edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using InvalidOperationException = System.InvalidOperationException;
using OperationCanceledException = System.OperationCanceledException;

namespace JALNOTIA
{
    internal static class JalnotiaArrangeTagsService
    {
        /// <summary>
        /// Converts millimetres to Revit's internal feet, where one foot is 304.8 mm.
        /// </summary>
        private const double FeetPerMm = 1.0 / 304.8;
        /// <summary>
        /// Tolerance in paper millimetres, used by VerifyPlacement when it reads back applied
        /// positions and by AxisAligned when it tests leader legs.
        /// </summary>
        private const double PositionToleranceMm = 0.02;

        /// <summary>
        /// Gate before Arrange. When ModelDisciplineWorkflow.CanEdit returns false, its out message
        /// is shown in a dialog and left in message, and the command returns Cancelled without
        /// touching the document.
        /// </summary>
        internal static Result Run(ExternalCommandData data, ref string message, bool allInView)
        {
                if (!ModelDisciplineWorkflow.CanEdit(data.Application, out message))
                {
                    TaskDialog.Show("JALNOTIA - Arrange Tags", message);
                    return Result.Cancelled;
                }
            return Arrange(data, ref message, allInView);
        }

        /// <summary>The work after the licence check in Run.</summary>
        internal static Result Arrange(ExternalCommandData data, ref string message, bool allInView)
        {
            // One Operation per run, so every log line shares a run id and Check polls Esc against
            // Revit's main window handle.
            var operation = new Operation(data.Application.MainWindowHandle);
            operation.Step("start mode=" + (allInView ? "ArrangeView" : "AlignSelected"));
            try
            {
                var uidoc = data.Application.ActiveUIDocument;
                var doc = uidoc.Document;
                var view = uidoc.ActiveView;
                // Only floor, ceiling and engineering plans, sections and elevations pass;
                // templates and other view types stop here with no changes.
                if (!SupportedView(view))
                {
                    TaskDialog.Show("JALNOTIA - Arrange Tags", "Open a floor/ceiling/engineering plan, section or elevation.");
                    return Result.Cancelled;
                }
                if (view.IsTemporaryHideIsolateActive())
                {
                    TaskDialog.Show("JALNOTIA - Arrange Tags", "Restore Temporary Hide/Isolate before arranging tags so hidden annotations can be protected.");
                    return Result.Cancelled;
                }
                // Unit is the model length in feet of one paper millimetre. At 1:100 it is
                // 100/304.8 ≈ 0.328 ft, so a point 3.28 ft right of the view origin projects to 10
                // mm. Math.Max keeps a scale of zero or less from producing a zero divisor.
                var frame = new Frame { View = view, Unit = Math.Max(1, view.Scale) * FeetPerMm };
                var settings = new JalnotiaPaperTagLayout.Settings();
                string boundaryNote;
                // ReadCrop may also install the crop rectangle and the ContainsLabel test on
                // settings. False means a split crop, and its note is shown. Any other
                // boundaryNote is carried into the final report.
                if (!ReadCrop(view, frame, settings, out boundaryNote))
                {
                    TaskDialog.Show("JALNOTIA - Arrange Tags", boundaryNote);
                    return Result.Cancelled;
                }
                // The selection is kept as raw id values, so CollectStates can match both tag ids
                // and the ids of tagged openings.
                var selected = new HashSet<long>(uidoc.Selection.GetElementIds().Select(delegate(ElementId id) { return id.Value; }));
                if (!allInView && selected.Count == 0)
                {
                    TaskDialog.Show("JALNOTIA - Align Selected", "Select tags or openings in the active view, then run Align Selected.");
                    return Result.Cancelled;
                }
                operation.Step("collect-tags.begin view=" + view.Id.Value + " scale=" + view.Scale + " selected=" + selected.Count);
                // Every tag in the view is returned, including non-JALNOTIA and skipped ones as
                // fixed items. Only Requested ones count as work.
                var states = CollectStates(doc, view, frame, selected, allInView, operation);
                operation.Step("collect-tags.end total=" + states.Count);
                if (states.Count(s => s.Requested) == 0)
                {
                    TaskDialog.Show("JALNOTIA - Arrange Tags", "No matching JALNOTIA tags were found in this view.");
                    return Result.Cancelled;
                }
                // The confirmation defaults to No, so pressing Enter cancels before any obstacle
                // scan or transaction.
                TaskDialog confirm = new TaskDialog("JALNOTIA - Arrange Tags");
                confirm.TitleAutoPrefix = false;
                confirm.MainInstruction = "Arrange " + states.Count(s => s.Requested) + " JALNOTIA tags at view scale 1:" + view.Scale + "?";
                confirm.MainContent = (allInView
                    ? "Arrange View may also move manually positioned JALNOTIA tags. Pin tags that should stay in place.\n"
                    : "Only selected JALNOTIA tags, or tags belonging to selected openings, will be considered.\n")
                    + "Pinned or unsupported tags will remain in place. Leaders will use free ends anchored at the opening location. Use one Undo to restore the previous arrangement.\n"
                    + "Hold Esc to cancel between processing steps. Revit must finish any graphics update already in progress.";
                confirm.CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No;
                confirm.DefaultButton = TaskDialogResult.No;
                if (confirm.Show() != TaskDialogResult.Yes)
                {
                    return Result.Cancelled;
                }
                // Polls Esc again once the dialog closes, before the obstacle scan starts.
                operation.Check();
                operation.Step("collect-obstacles.begin");
                // Obstacles are read outside the transaction, from the view as it stands before
                // any probing edits.
                var obstacles = CollectObstacles(doc, view, frame, operation);
                operation.Step("collect-obstacles.end count=" + obstacles.Count);
                int processed = 0, changed = 0;
                JalnotiaPaperTagLayout.Result plan;
                // Everything below runs in one transaction, so a single Undo reverts it. Leaving
                // this block without Commit, by return or by exception, discards the edits when
                // the transaction is disposed.
                using (Transaction transaction = new Transaction(doc, allInView ? "JALNOTIA Arrange View Tags" : "JALNOTIA Align Selected Tags"))
                {
                    operation.Check();
                    operation.Step("transaction.begin");
                    transaction.Start();
                    // Measurement edits tags inside a SubTransaction that it rolls back, so the
                    // document is back at its starting state when Solve runs. Only the measured
                    // sizes and leader shapes stored on each Item survive.
                    MeasureBodies(doc, view, frame, states, operation);
                    // Logs the exact solver input before solving, so the data is on record even if
                    // Solve throws.
                    LogLayout(states, obstacles, settings, view.Scale);
                    operation.Step("solve.begin");
                    Stopwatch planningClock = Stopwatch.StartNew();
                    // When invoked, the checkpoint throws OperationCanceledException on Esc or
                    // once planning passes 30 000 ms. That lands in the cancel catch and leaves
                    // the transaction uncommitted.
                    settings.Checkpoint = delegate {
                        operation.Check();
                        if (planningClock.ElapsedMilliseconds > 30000) throw new OperationCanceledException("The layout calculation reached its 30-second limit. Try a smaller selection.");
                    };
                    // Fixed items are passed alongside movable ones; IsFixed is what tells them
                    // apart.
                    plan = JalnotiaPaperTagLayout.Solve(states.Select(s => s.Item).ToList(), obstacles, new List<JalnotiaPaperTagLayout.Segment2>(), settings);
                    operation.Step("solve.end placements=" + plan.Placements.Count + " retained=" + plan.UnresolvedIds.Count);
                    // Keyed by tag element id, which is unique per element, so each placement maps
                    // back to its TagState.
                    var byId = states.ToDictionary(s => s.Tag.Id.Value);
                    operation.Step("apply.begin");
                    foreach (var placement in plan.Placements)
                    {
                        operation.Check();
                        var state = byId[placement.Id];
                        // Placements for unrequested or fixed tags are ignored, so tags that were
                        // pinned, skipped or failed measurement are not edited here.
                        if (!state.Requested || state.Item.IsFixed)
                        {
                            continue;
                        }
                        // processed counts every tag handed to ApplyPlacement; changed counts only
                        // those where at least one property actually moved.
                        if (ApplyPlacement(state, placement, frame)) changed++;
                        processed++;
                        // Progress is logged every 25 processed tags.
                        if (processed % 25 == 0) operation.Step("apply.progress processed=" + processed + " changed=" + changed);
                    }
                    operation.Step("apply.end processed=" + processed + " changed=" + changed);
                    operation.Check();
                    // With nothing changed, the transaction is rolled back rather than committed,
                    // so no empty Undo entry is left, and the report is still shown.
                    if (changed == 0)
                    {
                        operation.Step("transaction.rollback-no-changes.begin");
                        transaction.RollBack();
                        operation.Step("transaction.rollback-no-changes.end");
                        ShowReport(view, frame, states, plan, processed, changed, boundaryNote);
                        return Result.Succeeded;
                    }
                    operation.Step("regenerate-final.begin");
                    // Regenerate before VerifyPlacement, so it reads back positions after Revit
                    // has recomputed the edited tags.
                    doc.Regenerate();
                    operation.Step("regenerate-final.end");
                    foreach (var placement in plan.Placements)
                    {
                        operation.Check();
                        var state = byId[placement.Id];
                        if (state.Requested && !state.Item.IsFixed)
                        {
                            // A single tag that drifted from its plan throws. Control goes to the
                            // generic catch, and the whole arrangement is abandoned rather than
                            // committed in part.
                            VerifyPlacement(state, placement, frame);
                        }
                    }
                    operation.Step("commit.begin");
                    // A commit that does not report Committed returns Failed with a message for
                    // Revit, and no report is shown.
                    if (transaction.Commit() != TransactionStatus.Committed)
                    {
                        message = "Revit did not commit the tag arrangement.";
                        return Result.Failed;
                    }
                    operation.Step("commit.end");
                }
                ShowReport(view, frame, states, plan, processed, changed, boundaryNote);
                return Result.Succeeded;
            }
            catch (OperationCanceledException ex)
            {
                operation.Step("cancelled reason=" + ex.Message);
                message = ex.Message;
                TaskDialog.Show("JALNOTIA - Arrange Tags", ex.Message + "\nNo arrangement changes were saved.");
                return Result.Cancelled;
            }
            catch (RegenerationFailedException ex)
            {
                message = "Revit could not regenerate the tag arrangement. The operation was aborted.";
                JalnotiaLogService.Error("ArrangeTagsRegeneration", ex);
                return Result.Failed;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                JalnotiaLogService.Error("ArrangeTags", ex);
                TaskDialog.Show("JALNOTIA - Arrange Tags", "Tag arrangement failed. Changes were rolled back.\n" + ex.Message);
                return Result.Failed;
            }
            finally
            {
                operation.Step("command-return");
            }
        }

        /// <summary>
        /// Accepts only the five listed view types; a view template is rejected even when its type
        /// matches.
        /// </summary>
        private static bool SupportedView(View view)
        {
            if (view == null || view.IsTemplate) return false;
            return view.ViewType == ViewType.FloorPlan || view.ViewType == ViewType.CeilingPlan
                || view.ViewType == ViewType.EngineeringPlan || view.ViewType == ViewType.Section
                || view.ViewType == ViewType.Elevation;
        }

        /// <summary>
        /// Builds one TagState per IndependentTag in the view, ordered by element id so repeated
        /// runs see tags in the same order. Each tag becomes a solver Item that is movable only
        /// when it is a requested JALNOTIA tag with no skip reason; otherwise it is fixed.
        /// </summary>
        private static List<TagState> CollectStates(Document doc, View view, Frame frame, HashSet<long> selected, bool allInView, Operation operation)
        {
            var result = new List<TagState>();
            var tags = new FilteredElementCollector(doc, view.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>().OrderBy(delegate(IndependentTag t) { return t.Id.Value; });
            foreach (IndependentTag tag in tags)
            {
                operation.Check();
                XYZ head;
                // A tag whose head position cannot be read is left out entirely, not even kept as
                // a fixed item.
                try { head = tag.TagHeadPosition; } catch { continue; }
                ICollection<ElementId> localIds; IList<Reference> references;
                // Reference reads that fail for any reason other than regeneration fall back to
                // empty lists. Unless an earlier reason applies, that later yields the
                // one-local-opening skip.
                try { localIds = tag.GetTaggedLocalElementIds(); references = tag.GetTaggedReferences(); }
                catch (RegenerationFailedException) { throw; }
                catch { localIds = new List<ElementId>(); references = new List<Reference>(); }
                // The opening target is taken only when exactly one local element is tagged; tags
                // on several elements get no anchor.
                Element localTarget = localIds.Count == 1 ? doc.GetElement(localIds.First()) : null;
                // Non-JALNOTIA tags are still collected, as fixed items, so that the solver avoids
                // them. Only JALNOTIA tags that are selected, or tag a selected element, are requested,
                // and only when running in AlignSelected mode; ArrangeView requests all JALNOTIA tags.
                bool requested = IsJalnotiaTag(doc, tag) && (allInView || selected.Contains(tag.Id.Value) || localIds.Any(delegate(ElementId id) { return selected.Contains(id.Value); }));
                // Reasons are tested in this order and the first match wins, so a pinned tag that
                // is also grouped reports Pinned.
                string skipReason = null;
                if (tag.Pinned) skipReason = "Pinned";
                else if (tag.GroupId != ElementId.InvalidElementId) skipReason = "Grouped tag";
                else if (tag.IsOrphaned) skipReason = "Orphaned tag";
                else if (tag.TagOrientation != TagOrientation.Horizontal) skipReason = "Non-horizontal tag; review orientation manually";
                else if (references.Count != 1 || localTarget == null || !OpeningDetectionEngine.IsOpeningElement(localTarget)) skipReason = "Requires one local opening reference";
                else if (RotatesWithComponent(doc, tag)) skipReason = "Family rotates with component";
                else if (doc.IsWorkshared && WorksharingUtils.GetCheckoutStatus(doc, tag.Id) == CheckoutStatus.OwnedByOtherUser) skipReason = "Owned by another user";
                // Anchor is the opening's own point: its curve midpoint, location point or box
                // centre. Without it, the tag head stands in for projection only.
                XYZ anchor = localTarget == null ? null : ElementPoint(localTarget);
                // The unavailable-point reason applies only to requested tags and never overwrites
                // an earlier reason.
                if (anchor == null && requested) skipReason = skipReason ?? "Opening point unavailable";
                // Positions are in paper millimetres relative to the view origin. LabelOffsets
                // starts as a text-based estimate. GroupKey buckets the anchor into 60 mm cells;
                // for example, an anchor at (125.3, -10) gives key 2:-1.
                var item = new JalnotiaPaperTagLayout.Item
                {
                    Id = tag.Id.Value,
                    Anchor = frame.Project(anchor ?? head),
                    OriginalHead = frame.Project(head),
                    LabelOffsets = EstimateBody(tag),
                    IsFixed = !requested || skipReason != null,
                    IsMeasured = false,
                    OriginalGeometryKnown = !tag.HasLeader,
                    GroupKey = Math.Floor(frame.Project(anchor ?? head).X / 60).ToString() + ":" + Math.Floor(frame.Project(anchor ?? head).Y / 60).ToString(),
                    OriginalLeader = new List<JalnotiaPaperTagLayout.Segment2>()
                };
                // ProbeAllowed marks tags that MeasureBodies may temporarily edit: requested, with
                // no skip reason and with an anchor.
                var state = new TagState
                {
                    Tag = tag,
                    Reference = references.Count == 1 ? references[0] : null,
                    Opening = localTarget,
                    Anchor = anchor,
                    OriginalHead = head,
                    Requested = requested,
                    Item = item,
                    SkipReason = skipReason,
                    HadLeader = tag.HasLeader,
                    ProbeAllowed = requested && skipReason == null && anchor != null
                };
                // The tag's current view extent is kept as RetainedBounds. CaptureOriginalLeader
                // later compares against it to see whether preparing the leader moved the tag.
                BoundingBoxXYZ box = tag.get_BoundingBox(view);
                if (box != null) item.RetainedBounds = frame.Box(box);
                // Leader segments are recorded only for leadered tags; for the others the loop
                // stops at once.
                foreach (Reference reference in references)
                {
                    if (!tag.HasLeader) break;
                    // The default end is the tagged element's point, following links into linked
                    // models, and falls back to the opening anchor.
                    XYZ end = ResolveReferencePoint(doc, reference) ?? anchor;
                    // With a free end condition, the actual stored leader end replaces the
                    // computed point.
                    if (tag.LeaderEndCondition == LeaderEndCondition.Free)
                    {
                        try { end = tag.GetLeaderEnd(reference); } catch { }
                    }
                    if (end == null) continue;
                    XYZ elbow = null;
                    try { if (tag.HasLeaderElbow(reference)) elbow = tag.GetLeaderElbow(reference); } catch { }
                    // Without an elbow, one straight segment runs from end to head; with an elbow,
                    // end-to-elbow and elbow-to-head are both recorded.
                    item.OriginalLeader.Add(new JalnotiaPaperTagLayout.Segment2(frame.Project(end), frame.Project(elbow ?? head)));
                    if (elbow != null) item.OriginalLeader.Add(new JalnotiaPaperTagLayout.Segment2(frame.Project(elbow), frame.Project(head)));
                }
                // Unleadered tags are measured directly from their current bounding box around the
                // head, which lets MeasureBodies skip probing them.
                if (!tag.HasLeader && box != null) TryAssignBody(state, frame.Box(box), frame.Project(head));
                result.Add(state);
            }
            return result;
        }

        /// <summary>
        /// Measures each probe-eligible tag's real label size by editing it inside a SubTransaction
        /// that is rolled back at the end. The phases are: give leadered tags a free end condition,
        /// regenerate, capture the original leader, collapse each tag onto its anchor without a
        /// leader, regenerate, then read the collapsed bounding box as the label body. Originals
        /// must be captured before collapsing moves the heads, and each read depends on the
        /// Regenerate before it.
        /// </summary>
        private static void MeasureBodies(Document doc, View view, Frame frame, List<TagState> states, Operation operation)
        {
            operation.Step("measure.begin");
            using (SubTransaction sub = new SubTransaction(doc))
            {
            sub.Start();
            var converted = new List<TagState>(); int preparedCount = 0;
            operation.Step("measure.prepare.begin");
            foreach (var state in states.Where(s => s.ProbeAllowed))
            {
                operation.Check();
                // Tags that can take a free end and need no conversion skip the prepare
                // sub-transaction. Unleadered tags already measured in CollectStates are dropped
                // from probing altogether.
                if (state.Tag.CanLeaderEndConditionBeAssigned(LeaderEndCondition.Free) && (!state.HadLeader || state.Tag.LeaderEndCondition == LeaderEndCondition.Free)) { if (!state.HadLeader && state.Item.IsMeasured) continue; converted.Add(state); continue; }
                using (SubTransaction prepare = new SubTransaction(doc))
                {
                    prepare.Start();
                    try
                    {
                        // A tag that cannot take a free leader end fails preparation and ends up
                        // fixed with this message.
                        if (state.Requested && !state.Tag.CanLeaderEndConditionBeAssigned(LeaderEndCondition.Free)) throw new InvalidOperationException("Free leader is unavailable for this tag.");
                        if (state.HadLeader) state.Tag.LeaderEndCondition = LeaderEndCondition.Free;
                        // Only tags actually converted count toward preparedCount, which decides
                        // whether a regenerate is needed.
                        if (prepare.Commit() == TransactionStatus.Committed) { converted.Add(state); preparedCount++; }
                        else throw new InvalidOperationException("Measurement preparation was rolled back.");
                    }
                    catch (RegenerationFailedException) { throw; }
                    catch (Exception ex)
                    {
                        // Rolls back only while the sub-transaction is still started, so one that
                        // Commit already ended is not rolled back again.
                        if (prepare.GetStatus() == TransactionStatus.Started) prepare.RollBack();
                        if (state.Requested) { state.Item.IsFixed = true; state.SkipReason = "Cannot prepare tag: " + ex.Message; }
                    }
                }
            }
            operation.Step("measure.prepare.end count=" + converted.Count + " converted=" + preparedCount);
            // Regenerates only when some end condition was changed.
            if (preparedCount > 0) { operation.Check(); operation.Step("measure.regenerate-preparation.begin"); doc.Regenerate(); operation.Step("measure.regenerate-preparation.end"); }
            operation.Step("measure.capture-originals.begin");
            foreach (var state in converted)
            {
                operation.Check();
                // Runs with the heads still at their original places, after the preparation has
                // been regenerated.
                CaptureOriginalLeader(state, view, frame);
            }
            operation.Step("measure.capture-originals.end");
            var collapsed = new List<TagState>();
            operation.Step("measure.collapse.begin");
            foreach (var state in converted)
            {
                operation.Check();
                // Each tag is collapsed in its own sub-transaction, so one failure fixes only that
                // tag.
                using (SubTransaction probe = new SubTransaction(doc))
                {
                    probe.Start();
                    try
                    {
                        // Leader end and elbow are pulled to the anchor before the leader is
                        // removed, then the head is placed on the anchor. The regenerated bounding
                        // box then describes the bare label at the opening point.
                        if (state.HadLeader) { state.Tag.SetLeaderEnd(state.Reference, state.Anchor); if (state.Tag.HasLeaderElbow(state.Reference)) state.Tag.SetLeaderElbow(state.Reference, state.Anchor); }
                        state.Tag.TagHeadPosition = state.Anchor;
                        state.Tag.HasLeader = false;
                        if (probe.Commit() == TransactionStatus.Committed) collapsed.Add(state);
                        else throw new InvalidOperationException("Label measurement was rolled back.");
                    }
                    catch (RegenerationFailedException) { throw; }
                    catch (Exception ex)
                    {
                        if (probe.GetStatus() == TransactionStatus.Started) probe.RollBack();
                        state.Item.IsFixed = true; state.SkipReason = "Cannot measure tag: " + ex.Message;
                    }
                }
            }
            operation.Step("measure.collapse.end count=" + collapsed.Count);
            if (collapsed.Count > 0)
            {
                // A single regenerate after all collapses makes every bounding box read below
                // current.
                operation.Check(); operation.Step("measure.regenerate-bodies.begin"); doc.Regenerate(); operation.Step("measure.regenerate-bodies.end");
            }
            operation.Step("measure.read-bodies.begin");
            foreach (var state in collapsed)
            {
                operation.Check();
                // Reset, then re-measure. The estimate stays when the box is missing or fails
                // TryAssignBody's size limits.
                state.Item.IsMeasured = false;
                state.Item.LabelOffsets = EstimateBody(state.Tag);
                BoundingBoxXYZ box = state.Tag.get_BoundingBox(view);
                if (box != null) TryAssignBody(state, frame.Box(box), frame.Project(state.Tag.TagHeadPosition));
                // Uses the body just measured, so it must follow TryAssignBody.
                ReserveOriginalAttachments(state, frame);
            }
            operation.Step("measure.read-bodies.end");
            operation.Step("measure.rollback.begin");
            // Rolling back discards every probing edit, returning the document to its
            // pre-measurement state. Values stored on each Item remain.
            sub.RollBack();
            operation.Step("measure.rollback.end");
            }
            operation.Step("measure.end");
        }

        /// <summary>
        /// For leadered tags, records the leader after the free-end preparation, but only when the
        /// tag's view box still matches RetainedBounds within 0.01 mm on every side. Otherwise, or
        /// if reading the leader throws, OriginalGeometryKnown stays false. Unleadered tags have no
        /// leader and are marked known.
        /// </summary>
        private static void CaptureOriginalLeader(TagState state, View view, Frame frame)
        {
            if (!state.HadLeader) { state.Item.OriginalGeometryKnown = true; return; }
            state.Item.OriginalGeometryKnown = false;
            try
            {
                BoundingBoxXYZ box = state.Tag.get_BoundingBox(view);
                if (box == null || !state.Item.RetainedBounds.HasValue) return;
                var retained = state.Item.RetainedBounds.Value; var current = frame.Box(box);
                if (Math.Abs(retained.MinX - current.MinX) > 0.01 || Math.Abs(retained.MaxX - current.MaxX) > 0.01 || Math.Abs(retained.MinY - current.MinY) > 0.01 || Math.Abs(retained.MaxY - current.MaxY) > 0.01) return;
                XYZ end = state.Tag.GetLeaderEnd(state.Reference);
                XYZ elbow = state.Tag.HasLeaderElbow(state.Reference) ? state.Tag.GetLeaderElbow(state.Reference) : null;
                state.OriginalLeaderEnd = end; state.OriginalLeaderElbow = elbow;
                // These segments are rebuilt from the free-end geometry and replace the ones
                // gathered in CollectStates.
                var segments = new List<JalnotiaPaperTagLayout.Segment2> { new JalnotiaPaperTagLayout.Segment2(frame.Project(end), frame.Project(elbow ?? state.OriginalHead)) };
                if (elbow != null) segments.Add(new JalnotiaPaperTagLayout.Segment2(frame.Project(elbow), frame.Project(state.OriginalHead)));
                state.Item.OriginalLeader = segments; state.Item.OriginalGeometryKnown = true;
            }
            catch (RegenerationFailedException) { throw; }
            catch { }
        }

        /// <summary>
        /// Accepts a projected box only when both sides are finite, 0.5 to 200 mm wide and 0.5 to
        /// 150 mm tall, then stores it relative to the head. For example, box X 10..40, Y 5..17
        /// with head (25, 11) gives offsets (-15, -6, 15, 6). A rejected box leaves LabelOffsets
        /// and IsMeasured unchanged.
        /// </summary>
        private static bool TryAssignBody(TagState state, JalnotiaPaperTagLayout.Rect2 box, JalnotiaPaperTagLayout.Point2 head)
        {
            double width = box.MaxX - box.MinX, height = box.MaxY - box.MinY;
            if (!Finite(width) || !Finite(height) || width < .5 || height < .5 || width > 200 || height > 150) return false;
            state.Item.LabelOffsets = new JalnotiaPaperTagLayout.Rect2(box.MinX - head.X, box.MinY - head.Y, box.MaxX - head.X, box.MaxY - head.Y);
            state.Item.IsMeasured = true;
            return true;
        }

        /// <summary>
        /// Applies only to measured leadered tags with a known original leader. OriginalLeader
        /// becomes the elbow leg, if any, plus four legs from the elbow (or from the end when there
        /// is no elbow). Those legs run to points on the left, right, bottom and top edges of the
        /// label body at its original head, built from Center, so every side the leader could have
        /// met is represented.
        /// </summary>
        private static void ReserveOriginalAttachments(TagState state, Frame frame)
        {
            if (!state.HadLeader || !state.Item.IsMeasured || !state.Item.OriginalGeometryKnown || state.OriginalLeaderEnd == null) return;
            var body = state.Item.LabelOffsets.Move(state.Item.OriginalHead);
            JalnotiaPaperTagLayout.Point2 end = frame.Project(state.OriginalLeaderEnd);
            JalnotiaPaperTagLayout.Point2 elbow = state.OriginalLeaderElbow == null ? end : frame.Project(state.OriginalLeaderElbow);
            var segments = new List<JalnotiaPaperTagLayout.Segment2>();
            if (state.OriginalLeaderElbow != null) segments.Add(new JalnotiaPaperTagLayout.Segment2(end, elbow));
            foreach (var attach in new[] { new JalnotiaPaperTagLayout.Point2(body.MinX, body.Center.Y), new JalnotiaPaperTagLayout.Point2(body.MaxX, body.Center.Y), new JalnotiaPaperTagLayout.Point2(body.Center.X, body.MinY), new JalnotiaPaperTagLayout.Point2(body.Center.X, body.MaxY) }) segments.Add(new JalnotiaPaperTagLayout.Segment2(elbow, attach));
            state.Item.OriginalLeader = segments;
        }

        /// <summary>
        /// Guesses a label rectangle centred on the head from TagText. Width is 6 plus 1.8 per
        /// character of the longest line, height is 4 plus 3.8 per line, each at least 18 mm. Two
        /// lines, the longest of 20 characters, give 42 by 18, offsets (-21, -9, 21, 9). Unreadable
        /// text counts as empty, which yields the 18 by 18 minimum.
        /// </summary>
        private static JalnotiaPaperTagLayout.Rect2 EstimateBody(IndependentTag tag)
        {
            string text = ""; try { text = tag.TagText ?? ""; } catch { }
            string[] lines = text.Replace("\r", "").Split('\n');
            int width = lines.Select(delegate(string l) { return l.Length; }).DefaultIfEmpty(10).Max();
            double w = Math.Max(18, 6 + width * 1.8), h = Math.Max(18, 4 + lines.Length * 3.8);
            return new JalnotiaPaperTagLayout.Rect2(-w / 2, -h / 2, w / 2, h / 2);
        }

        /// <summary>
        /// Gathers the obstacles passed to Solve. Text notes, and dimensions that are valid and not
        /// hidden, use their view extents and block leaders. Opening elements among pipe, duct and
        /// generic model instances use their model bounding box and do not block leaders. A missing
        /// opening box aborts the run, and the opening scan is capped at 30 seconds.
        /// </summary>
        private static List<JalnotiaPaperTagLayout.Obstacle> CollectObstacles(Document doc, View view, Frame frame, Operation operation)
        {
            var obstacles = new List<JalnotiaPaperTagLayout.Obstacle>();
            operation.Step("collect-text-notes.begin");
            foreach (TextNote note in new FilteredElementCollector(doc, view.Id).OfClass(typeof(TextNote)))
            {
                operation.Check();
                var box = note.get_BoundingBox(view); if (box != null) obstacles.Add(new JalnotiaPaperTagLayout.Obstacle { Bounds = frame.Box(box), BlocksLeaders = true });
            }
            operation.Step("collect-dimensions.begin");
            int dimensionCount = 0;
            foreach (Dimension dimension in new FilteredElementCollector(doc, view.Id).OfClass(typeof(Dimension)))
            {
                operation.Check();
                if (!dimension.IsValid || dimension.IsHidden(view)) continue;
                var box = dimension.get_BoundingBox(view); if (box != null) { obstacles.Add(new JalnotiaPaperTagLayout.Obstacle { Bounds = frame.Box(box), BlocksLeaders = true }); dimensionCount++; }
            }
            operation.Step("collect-dimensions.end count=" + dimensionCount);
            operation.Step("collect-opening-bounds.begin");
            Stopwatch openingClock = Stopwatch.StartNew();
            // checkOpening combines the Esc poll with the 30-second budget measured from
            // openingClock.
            Action checkOpening = delegate { operation.Check(); if (openingClock.ElapsedMilliseconds > 30000) throw new OperationCanceledException("Opening obstacle collection reached its 30-second limit. No tags were changed."); };
            var categories = new List<BuiltInCategory> { BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_GenericModel };
            int openingCount = 0;
            operation.Step("collect-opening-candidates.begin");
            using (var collector = new FilteredElementCollector(doc, view.Id))
            {
                // Filters to instances of the three categories first, so IsOpeningElement runs
                // only on candidates.
                collector.WhereElementIsNotElementType().WherePasses(new ElementMulticategoryFilter(categories));
                checkOpening();
                foreach (Element opening in collector)
                {
                    checkOpening();
                    if (OpeningDetectionEngine.IsOpeningElement(opening))
                    {
                        operation.Step("opening-model-bounds.begin id=" + opening.Id.Value);
                        // Model bounds (null view) are used here rather than the view extents used
                        // for notes and dimensions.
                        var box = opening.get_BoundingBox(null);
                        operation.Step("opening-model-bounds.end id=" + opening.Id.Value + " available=" + (box != null));
                        checkOpening();
                        if (box == null)
                        {
                            throw new InvalidOperationException("Cannot read model bounds for opening " + opening.Id.Value + ". Arrangement stopped to preserve obstacle protection.");
                        }
                        obstacles.Add(new JalnotiaPaperTagLayout.Obstacle { Bounds = frame.Box(box), BlocksLeaders = false });
                        openingCount++;
                    }
                }
            }
            checkOpening();
            operation.Step("collect-opening-bounds.end count=" + openingCount + " elapsedMs=" + openingClock.ElapsedMilliseconds);
            return obstacles;
        }

        /// <summary>
        /// Reads the crop into settings. With no active crop, label space is unconstrained and the
        /// method returns true. Several crop shapes return false with a note. With annotation crop
        /// off, only a note is set. Otherwise the tessellated annotation crop sets Crop to its
        /// enclosing rectangle, and ContainsLabel becomes a convex-polygon test on all four label
        /// corners.
        /// </summary>
        private static bool ReadCrop(View view, Frame frame, JalnotiaPaperTagLayout.Settings settings, out string note)
        {
            note = "";
            if (!view.CropBoxActive) return true;
            using (var manager = view.GetCropRegionShapeManager())
            {
                if (manager.GetCropShape().Count > 1) { note = "Split-crop views are not supported by this layout. Use an unsplit view or a separate detail view."; return false; }
                Parameter annotationCrop = view.get_Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE);
                if (annotationCrop == null || annotationCrop.AsInteger() == 0)
                {
                    note = "Annotation crop is off; labels can use space outside the model crop.";
                    return true;
                }
                // Curves are tessellated into points and projected to paper millimetres before any
                // test.
                var flattened = manager.GetAnnotationCropShape().SelectMany(delegate(Curve curve) { return curve.Tessellate(); }).Select(frame.Project).ToList();
                if (flattened.Count < 4) throw new InvalidOperationException("Cannot read the active annotation crop.");
                settings.Crop = Bounds(flattened);
                var polygon = new List<JalnotiaPaperTagLayout.Point2>();
                // Consecutive points closer than 1e-6 mm are merged, and a closing point equal to
                // the first is dropped, so each polygon edge has non-zero length.
                foreach (JalnotiaPaperTagLayout.Point2 p in flattened) { if (polygon.Count == 0 || Distance(p, polygon[polygon.Count - 1]) > 1e-6) polygon.Add(p); }
                if (polygon.Count > 1 && Distance(polygon[0], polygon[polygon.Count - 1]) < 1e-6) polygon.RemoveAt(polygon.Count - 1);
                if (polygon.Count < 3) throw new InvalidOperationException("The annotation crop has no usable boundary.");
                // A label passes only if all four corners lie inside the polygon or on its edges.
                // For a 0..100 square crop, a rectangle spanning X 95..105 fails.
                settings.ContainsLabel = delegate(JalnotiaPaperTagLayout.Rect2 rectangle) {
                    return new[] { new JalnotiaPaperTagLayout.Point2(rectangle.MinX, rectangle.MinY), new JalnotiaPaperTagLayout.Point2(rectangle.MaxX, rectangle.MinY), new JalnotiaPaperTagLayout.Point2(rectangle.MaxX, rectangle.MaxY), new JalnotiaPaperTagLayout.Point2(rectangle.MinX, rectangle.MaxY) }
                        .All(delegate(JalnotiaPaperTagLayout.Point2 point) { return InConvexPolygon(point, polygon); });
                };
                note = "The active annotation crop limits available label space.";
            }
            return true;
        }

        /// <summary>
        /// Writes one placement onto the tag and reports whether any property changed. The head
        /// goes to the planned point, keeping the original head's depth along the view direction,
        /// and the leader end is set to the opening anchor. The planned attachment shapes only the
        /// fallback elbow, halfway between anchor and attachment: anchor (0,0,0) and attachment
        /// (2,4,0) give elbow (1,2,0).
        /// </summary>
        private static bool ApplyPlacement(TagState state, JalnotiaPaperTagLayout.Placement placement, Frame frame)
        {
            var tag = state.Tag;
            bool changed = false;
            // Horizontal orientation, a leader and a free end are switched on before positions are
            // set. Each counts as a change only when it was not already so.
            if (tag.TagOrientation != TagOrientation.Horizontal)
            {
                tag.TagOrientation = TagOrientation.Horizontal;
                changed = true;
            }
            if (!tag.HasLeader)
            {
                tag.HasLeader = true;
                changed = true;
            }
            if (tag.LeaderEndCondition != LeaderEndCondition.Free)
            {
                tag.LeaderEndCondition = LeaderEndCondition.Free;
                changed = true;
            }
            XYZ head = frame.World(placement.Head, state.OriginalHead);
            XYZ end = frame.World(placement.Attachment, state.Anchor);
            // Differences below 1e-9 ft count as already in place, so a rerun on an arranged view
            // can report zero changes and roll back.
            if (tag.TagHeadPosition.DistanceTo(head) > 1e-9)
            {
                tag.TagHeadPosition = head;
                changed = true;
            }
            if (tag.GetLeaderEnd(state.Reference).DistanceTo(state.Anchor) > 1e-9)
            {
                tag.SetLeaderEnd(state.Reference, state.Anchor);
                changed = true;
            }
            XYZ elbow = placement.Elbow.HasValue ? frame.World(placement.Elbow.Value, state.Anchor) : state.Anchor + (end - state.Anchor) * 0.5;
            bool wasBent = tag.HasLeaderElbow(state.Reference);
            // An elbow is written when the plan has one or the tag already had one; a straight
            // leader with no planned elbow stays straight.
            if (placement.Elbow.HasValue || wasBent)
            {
                if (!wasBent || tag.GetLeaderElbow(state.Reference).DistanceTo(elbow) > 1e-9)
                {
                    tag.SetLeaderElbow(state.Reference, elbow);
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>
        /// Checks a regenerated tag against its plan within PositionToleranceMm: the head on the
        /// planned head, the leader end on the anchor, both leader legs horizontal or vertical, and
        /// any planned elbow present at its point. Without an elbow, the attachment stands in for
        /// it, so end to attachment must itself be axis-aligned. End (10,10), elbow (10,25),
        /// attachment (30,25) passes. Any mismatch throws.
        /// </summary>
        private static void VerifyPlacement(TagState state, JalnotiaPaperTagLayout.Placement placement, Frame frame)
        {
            JalnotiaPaperTagLayout.Point2 head = frame.Project(state.Tag.TagHeadPosition);
            JalnotiaPaperTagLayout.Point2 end = frame.Project(state.Tag.GetLeaderEnd(state.Reference));
            bool hasElbow = state.Tag.HasLeaderElbow(state.Reference);
            JalnotiaPaperTagLayout.Point2 elbow = hasElbow ? frame.Project(state.Tag.GetLeaderElbow(state.Reference)) : placement.Attachment;
            if (Distance(head, placement.Head) > PositionToleranceMm || Distance(end, state.Item.Anchor) > PositionToleranceMm || !AxisAligned(end, elbow) || !AxisAligned(elbow, placement.Attachment) || (placement.Elbow.HasValue && (!hasElbow || Distance(elbow, placement.Elbow.Value) > PositionToleranceMm)))
            {
                throw new InvalidOperationException("Tag " + state.Tag.Id.Value + " did not retain its planned head/orthogonal leader. The arrangement was rolled back.");
            }
        }

        /// <summary>
        /// Counts placements whose head moved more than 0.1 mm from the original head as
        /// repositioned, and the rest of processed as retained. Unresolved ids come from the plan,
        /// and requested tags left fixed count as skipped. The summary and the detailed report are
        /// both logged and shown in one dialog.
        /// </summary>
        private static void ShowReport(View view, Frame frame, List<TagState> states, JalnotiaPaperTagLayout.Result plan, int processed, int changed, string boundaryNote)
        {
            var byId = states.ToDictionary(s => s.Item.Id);
            int repositioned = plan.Placements.Count(p => Distance(p.Head, frame.Project(byId[p.Id].OriginalHead)) > .1);
            int skipped = states.Count(s => s.Requested && s.Item.IsFixed);
            string summary = "Labels repositioned: " + repositioned + "\nProcessed with head position retained: " + (processed - repositioned) + "\nNo safe placement found: " + plan.UnresolvedIds.Count + "\nSkipped (pinned or unsupported): " + skipped + "\n\nReview the drawing and expand the details for remaining issues.";
            if (processed > 0 && repositioned == 0) summary += "\nTag heads stayed in place; leader routing was processed.";
            string expanded = BuildReport(view, states, plan, processed, changed, boundaryNote);
            JalnotiaLogService.Info("ArrangeTags", summary + "\n\n" + expanded);
            new TaskDialog("JALNOTIA - Arrange Tags")
            {
                TitleAutoPrefix = false,
                MainInstruction = "Tag arrangement results",
                MainContent = summary,
                ExpandedContent = expanded,
                CommonButtons = TaskDialogCommonButtons.Close
            }.Show();
        }

        /// <summary>
        /// Logs the solver input, one line per record. A header with the scale comes first, then
        /// SETTINGS and an optional CROP. Each tag gets a TAG line (id, flags, anchor, original
        /// head, label offsets), an optional ENVELOPE with RetainedBounds and one LEADER per
        /// original segment. Each obstacle adds an OBSTACLE line.
        /// </summary>
        private static void LogLayout(List<TagState> states, List<JalnotiaPaperTagLayout.Obstacle> obstacles, JalnotiaPaperTagLayout.Settings settings, int scale)
        {
            var text = new StringBuilder("JALNOTIA_LAYOUT_V40 scale=" + scale + "\n");
            text.AppendLine("SETTINGS," + Numbers(settings.GapMm, settings.MaxLeaderMm, settings.CellMm, settings.CandidateLimit));
            if (settings.Crop.HasValue)
            {
                var crop = settings.Crop.Value;
                text.AppendLine("CROP," + Numbers(crop.MinX, crop.MinY, crop.MaxX, crop.MaxY));
            }
            foreach (var state in states)
            {
                var item = state.Item;
                text.AppendLine("TAG," + item.Id + "," + item.IsFixed + "," + item.IsMeasured + "," + item.OriginalGeometryKnown + "," + Numbers(item.Anchor.X, item.Anchor.Y, item.OriginalHead.X, item.OriginalHead.Y, item.LabelOffsets.MinX, item.LabelOffsets.MinY, item.LabelOffsets.MaxX, item.LabelOffsets.MaxY));
                if (item.RetainedBounds.HasValue)
                {
                    var envelope = item.RetainedBounds.Value;
                    text.AppendLine("ENVELOPE," + item.Id + "," + Numbers(envelope.MinX, envelope.MinY, envelope.MaxX, envelope.MaxY));
                }
                foreach (var segment in item.OriginalLeader)
                {
                    text.AppendLine("LEADER," + item.Id + "," + Numbers(segment.A.X, segment.A.Y, segment.B.X, segment.B.Y));
                }
            }
            foreach (var obstacle in obstacles)
            {
                text.AppendLine("OBSTACLE," + obstacle.BlocksLeaders + "," + Numbers(obstacle.Bounds.MinX, obstacle.Bounds.MinY, obstacle.Bounds.MaxX, obstacle.Bounds.MaxY));
            }
            JalnotiaLogService.Info("ArrangeTagsGeometry", text.ToString());
        }

        /// <summary>
        /// The round-trip format with invariant culture keeps each double exact and always uses a
        /// dot decimal separator, so values never clash with the comma delimiters.
        /// </summary>
        private static string Numbers(params double[] values)
        {
            return string.Join(",", values.Select(delegate(double x) { return x.ToString("R", CultureInfo.InvariantCulture); }));
        }

        /// <summary>
        /// Builds the expanded dialog text. Problems are requested tags that are fixed or that the
        /// plan left unresolved. At most 30 ids, 6 skip reasons and 8 collision lines are listed.
        /// The scale advice differs between 1:50 or coarser and finer scales.
        /// </summary>
        private static string BuildReport(View view, List<TagState> states, JalnotiaPaperTagLayout.Result plan, int processed, int changed, string boundaryNote)
        {
            var unresolved = new HashSet<long>(plan.UnresolvedIds);
            var problems = states.Where(delegate(TagState s) { return s.Requested && (s.Item.IsFixed || unresolved.Contains(s.Item.Id)); }).ToList();
            // Counts requested tags whose size is still the text estimate rather than a measured
            // box.
            int unmeasured = states.Count(delegate(TagState s) { return s.Requested && !s.Item.IsMeasured; });
            StringBuilder report = new StringBuilder();
            report.AppendLine("Tags processed: " + processed);
            report.AppendLine("Tags changed: " + changed);
            report.AppendLine("Retained for review: " + problems.Count);
            report.AppendLine("Target tags with estimated bounds: " + unmeasured);
            if (problems.Count > 0)
            {
                report.AppendLine("Tag IDs: " + string.Join(", ", problems.Take(30).Select(delegate(TagState s) { return s.Tag.Id.Value; })));
                foreach (var problem in problems.Where(delegate(TagState s) { return s.SkipReason != null; }).Take(6))
                {
                    report.AppendLine(problem.Tag.Id.Value + ": " + problem.SkipReason);
                }
            }
            if (plan.CollisionReport.Count > 0)
            {
                report.AppendLine("Clearance checks requiring review:");
                foreach (string collision in plan.CollisionReport.Take(8)) report.AppendLine(collision);
            }
            if (unresolved.Count > 0 || plan.CollisionReport.Count > 0)
            {
                report.AppendLine();
                report.AppendLine("Some tags still need review.");
                if (view.Scale >= 50)
                    report.AppendLine("Consider a copy at 1:25 instead of 1:" + view.Scale + ", check crop and sheet fit, then run Arrange View again.");
                else
                    report.AppendLine("Consider a detail view of the crowded area and check its sheet fit.");
                report.AppendLine("Review View can separate architectural and structural openings.");
            }
            report.AppendLine("Checks cover tags, text notes and openings. Visually review other model geometry and dimensions.");
            if (unmeasured > 0) report.AppendLine("Some labels could not be measured; actual overlap clearance is not fully verified.");
            if (!string.IsNullOrEmpty(boundaryNote)) report.AppendLine(boundaryNote);
            report.Append("View scale preserved. " + (changed > 0 ? "One Undo restores the previous arrangement." : "Tag positions were preserved."));
            return report.ToString();
        }

        /// <summary>
        /// Matches the tag type's family name, ignoring case, against the three JALNOTIA tag
        /// families. A type that is not a FamilySymbol, or has no family, never matches.
        /// </summary>
        private static bool IsJalnotiaTag(Document doc, IndependentTag tag)
        {
            FamilySymbol t = doc.GetElement(tag.GetTypeId()) as FamilySymbol;
            string family = t == null || t.Family == null ? "" : t.Family.Name;
            return new[] { "JALNOTIA_PIPE_TAG", "JALNOTIA_DUCT_TAG", "JALNOTIA_OPENING_TAG" }.Contains(family, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads the family's rotate-with-component flag, looking the BuiltInParameter up by name
        /// at run time. A missing enum member, family or integer parameter counts as not rotating.
        /// </summary>
        private static bool RotatesWithComponent(Document doc, IndependentTag tag)
        {
            FamilySymbol t = doc.GetElement(tag.GetTypeId()) as FamilySymbol;
            BuiltInParameter parameter;
            if (t == null || t.Family == null || !Enum.TryParse("FAMILY_ROTATE_WITH_COMPONENT", out parameter)) return false;
            Parameter value = t.Family.get_Parameter(parameter);
            return value != null && value.StorageType == StorageType.Integer && value.AsInteger() != 0;
        }

        /// <summary>
        /// Finds the tagged element's point. For a link instance, it looks the element up in the
        /// link document and maps the point back with the link's total transform. Returns null when
        /// the element, the link document or the linked element id is missing.
        /// </summary>
        private static XYZ ResolveReferencePoint(Document doc, Reference reference)
        {
            Element element = doc.GetElement(reference.ElementId);
            RevitLinkInstance link = element as RevitLinkInstance;
            if (link == null) return element == null ? null : ElementPoint(element);
            Document linked = link.GetLinkDocument();
            if (linked == null || reference.LinkedElementId == ElementId.InvalidElementId) return null;
            Element linkedElement = linked.GetElement(reference.LinkedElementId);
            XYZ local = linkedElement == null ? null : ElementPoint(linkedElement);
            return local == null ? null : link.GetTotalTransform().OfPoint(local);
        }

        /// <summary>
        /// Prefers the midpoint of a location curve (normalized parameter 0.5), then a location
        /// point, then the centre of the model bounding box mapped through its transform. Returns
        /// null when none of these exists.
        /// </summary>
        private static XYZ ElementPoint(Element element)
        {
            LocationCurve curve = element.Location as LocationCurve;
            if (curve != null && curve.Curve != null) return curve.Curve.Evaluate(.5, true);
            LocationPoint point = element.Location as LocationPoint;
            if (point != null) return point.Point;
            BoundingBoxXYZ box = element.get_BoundingBox(null);
            return box == null ? null : box.Transform.OfPoint((box.Min + box.Max) * .5);
        }

        /// <summary>
        /// Returns the points' enclosing rectangle. The source must be non-empty, as Min and Max
        /// throw on an empty list; callers pass eight box corners or at least four crop points.
        /// </summary>
        private static JalnotiaPaperTagLayout.Rect2 Bounds(IEnumerable<JalnotiaPaperTagLayout.Point2> source)
        {
            var points = source.ToList();
            return new JalnotiaPaperTagLayout.Rect2(points.Min(delegate(JalnotiaPaperTagLayout.Point2 p) { return p.X; }), points.Min(delegate(JalnotiaPaperTagLayout.Point2 p) { return p.Y; }), points.Max(delegate(JalnotiaPaperTagLayout.Point2 p) { return p.X; }), points.Max(delegate(JalnotiaPaperTagLayout.Point2 p) { return p.Y; }));
        }
        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }

        /// <summary>
        /// Treats the polygon as convex: the point is inside when every edge's cross product with
        /// it has the same sign, for either winding. Near-zero products are skipped, so points on
        /// an edge line count as inside. For the square (0,0),(10,0),(10,10),(0,10), point (15,5)
        /// gives +50 on the first edge and -50 on the second, so the result is false.
        /// </summary>
        private static bool InConvexPolygon(JalnotiaPaperTagLayout.Point2 point, IList<JalnotiaPaperTagLayout.Point2> polygon)
        {
            int sign = 0;
            for (int i = 0; i < polygon.Count; i++)
            {
                var a = polygon[i]; var b = polygon[(i + 1) % polygon.Count];
                double c = (b.X - a.X) * (point.Y - a.Y) - (b.Y - a.Y) * (point.X - a.X);
                if (Math.Abs(c) <= 1e-6) continue;
                int current = c > 0 ? 1 : -1;
                if (sign != 0 && current != sign) return false;
                sign = current;
            }
            return true;
        }

        private static double Distance(JalnotiaPaperTagLayout.Point2 a, JalnotiaPaperTagLayout.Point2 b) { return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y)); }
        /// <summary>
        /// True when the two points share X or Y within tolerance, meaning the leg between them is
        /// horizontal or vertical.
        /// </summary>
        private static bool AxisAligned(JalnotiaPaperTagLayout.Point2 a, JalnotiaPaperTagLayout.Point2 b) { return Math.Abs(a.X - b.X) <= PositionToleranceMm || Math.Abs(a.Y - b.Y) <= PositionToleranceMm; }

        /// <summary>
        /// Per-run log and cancellation helper. Step writes a timestamped line tagged with a short
        /// random run id. Check polls the Esc key through user32 at most every 50 ms, and only
        /// while Revit's main window is in front. Once Esc is seen the cancel sticks, and later
        /// Check calls throw without polling.
        /// </summary>
        private sealed class Operation
        {
            [DllImport("user32.dll")]
            private static extern short GetAsyncKeyState(int key);
            [DllImport("user32.dll")]
            private static extern IntPtr GetForegroundWindow();
            private readonly IntPtr mainWindow;
            private readonly Stopwatch clock = Stopwatch.StartNew();
            /// <summary>
            /// The first 8 hex digits of a new Guid, enough to tell interleaved runs apart in the
            /// log.
            /// </summary>
            private readonly string run = Guid.NewGuid().ToString("N").Substring(0, 8);
            private long nextKeyCheck;
            private bool cancelRequested;
            internal Operation(IntPtr window) { mainWindow = window; }
            internal void Step(string phase)
            {
                JalnotiaLogService.Info("ArrangeTagsStage", "run=" + run + " version=0.4.24 elapsedMs=" + clock.ElapsedMilliseconds + " step=" + phase);
            }
            internal void Check()
            {
                if (cancelRequested) throw new OperationCanceledException("Tag arrangement was cancelled.");
                long now = clock.ElapsedMilliseconds;
                if (now < nextKeyCheck) return;
                nextKeyCheck = now + 50;
                // A negative GetAsyncKeyState result means the high bit is set, so Esc is down at
                // this moment. A zero window handle turns the poll off.
                if (mainWindow != IntPtr.Zero && GetForegroundWindow() == mainWindow && GetAsyncKeyState(0x1B) < 0)
                {
                    cancelRequested = true;
                    throw new OperationCanceledException("Tag arrangement was cancelled.");
                }
            }
        }

        /// <summary>
        /// Maps model XYZ in feet to paper millimetres in the view plane and back. Project drops
        /// depth along the view direction; World restores it from a reference point.
        /// </summary>
        private sealed class Frame
        {
            internal View View;
            internal double Unit;
            internal JalnotiaPaperTagLayout.Point2 Project(XYZ point)
            {
                XYZ local = point - View.Origin;
                return new JalnotiaPaperTagLayout.Point2(local.DotProduct(View.RightDirection) / Unit, local.DotProduct(View.UpDirection) / Unit);
            }
            internal XYZ World(JalnotiaPaperTagLayout.Point2 point, XYZ depthReference)
            {
                // Depth is copied from depthReference's distance along ViewDirection, so a placed
                // head stays in the original tag's plane.
                return View.Origin + View.RightDirection * (point.X * Unit) + View.UpDirection * (point.Y * Unit) + View.ViewDirection * (depthReference - View.Origin).DotProduct(View.ViewDirection);
            }
            /// <summary>
            /// Projects and encloses all eight corners of the box after its transform, giving a 2D
            /// rectangle that covers the whole box.
            /// </summary>
            internal JalnotiaPaperTagLayout.Rect2 Box(BoundingBoxXYZ box)
            {
                var points = new List<JalnotiaPaperTagLayout.Point2>();
                for (int x = 0; x < 2; x++) for (int y = 0; y < 2; y++) for (int z = 0; z < 2; z++)
                            points.Add(Project(box.Transform.OfPoint(new XYZ(x == 0 ? box.Min.X : box.Max.X, y == 0 ? box.Min.Y : box.Max.Y, z == 0 ? box.Min.Z : box.Max.Z))));
                return Bounds(points);
            }
        }

        /// <summary>
        /// Per-tag working record that links the Revit tag to its solver Item and to the facts
        /// gathered while collecting and measuring it.
        /// </summary>
        private sealed class TagState
        {
            internal IndependentTag Tag;
            internal Reference Reference;
            internal Element Opening;
            /// <summary>
            /// Model point of the tagged opening. When it is null, the tag is not probed.
            /// </summary>
            internal XYZ Anchor;
            internal XYZ OriginalHead;
            internal JalnotiaPaperTagLayout.Item Item;
            internal bool Requested;
            internal bool ProbeAllowed;
            internal bool HadLeader;
            /// <summary>
            /// Leader end and elbow as read after preparation. They stay null unless
            /// CaptureOriginalLeader confirmed that the tag did not move.
            /// </summary>
            internal XYZ OriginalLeaderEnd;
            internal XYZ OriginalLeaderElbow;
            /// <summary>
            /// The first reason the tag was kept fixed; the report shows it for up to six problem
            /// tags.
            /// </summary>
            internal string SkipReason;
        }
    }
}
