/*
 * Collects the 2D strokes and text boxes Revit draws for selected dimensions in one view, by
 * running a CustomExporter over that view with a 2D export context. Read first builds one Graphics
 * record per distinct id and marks ids that are not local dimensions of the view with an Issue. It
 * then exports the view, and the Context routes curve, polyline and text callbacks to the record
 * of the element being exported. Point, path, text and time limits can stop one record or the
 * whole batch, and a batch-wide stop marks every record through FailAll. Exceptions thrown inside
 * callbacks are stored and rethrown after the export, and the records without an Issue are then
 * checked for completeness.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.ExceptionServices;
using Autodesk.Revit.DB;

namespace JALNOTIA
{
    internal static class JalnotiaDimensionNativeGraphics
    {
        /// <summary>
        /// Distinct ids allowed per call; above this no export runs and every record fails.
        /// </summary>
        private const int MaxTargets = 2000;
        /// <summary>
        /// Point budget for one dimension, counting stroke points and four per text box; exceeding
        /// it rejects only that dimension.
        /// </summary>
        private const int MaxPointsPerTarget = 20000;
        /// <summary>
        /// Point budget for the whole batch; exceeding it stops the entire export through
        /// StopReason.
        /// </summary>
        private const int MaxPointsTotal = 250000;
        private const int MaxPathsPerTarget = 4096;
        private const int MaxTextsPerTarget = 256;
        /// <summary>
        /// Wall-clock limit in seconds, measured from the moment the Context is constructed.
        /// </summary>
        private const double MaxSeconds = 20.0;

        /// <summary>
        /// Result for one dimension. An empty Issue means no problem has been found so far, and
        /// once Issue is set Reject and FailAll never overwrite it, so the first reason is the one
        /// kept. TextPolygons and TextOpaque are parallel lists indexed like the text nodes.
        /// </summary>
        internal sealed class Graphics
        {
            internal readonly List<List<XYZ>> Curves = new List<List<XYZ>>();
            internal readonly List<List<XYZ>> TextPolygons = new List<List<XYZ>>();
            internal readonly List<bool> TextOpaque = new List<bool>();
            internal bool Complete;
            internal string Issue = "";
            internal int TextCount;
            /// <summary>
            /// Number of text boxes the dimension must produce before it can count as Complete.
            /// </summary>
            internal int RequiredTexts;
            internal int PointCount;
            internal bool Seen;
        }

        /// <summary>
        /// Returns a record for every distinct non-null id, keyed by its numeric value. The
        /// checkpoint is invoked once per id and again inside export callbacks, and any exception
        /// it throws ends the read.
        /// </summary>
        internal static Dictionary<long, Graphics> Read(Document doc, View view,
            IList<ElementId> ids, Action checkpoint, Action<string> log)
        {
            if (doc == null || view == null || ids == null)
                throw new ArgumentNullException("Native graphics input");
            var output = new Dictionary<long, Graphics>();
            foreach (var id in ids)
            {
                if (checkpoint != null)
                    checkpoint();
                // Only the first occurrence of a repeated id gets a record; null ids get none.
                if (id == null || output.ContainsKey(id.Value))
                    continue;
                var target = new Graphics();
                output.Add(id.Value, target);
                var dim = doc.GetElement(id) as Dimension;
                // A dimension qualifies only if it is a valid object, is owned by this view, and
                // is in the Dimensions category.
                bool localDimension = dim != null && dim.IsValidObject
                    && dim.OwnerViewId.Equals(view.Id) && dim.Category != null
                    && dim.Category.Id.Value == (long)BuiltInCategory.OST_Dimensions;
                if (!localDimension)
                    target.Issue = "Only local native dimensions in the active view can be measured.";
                else
                    target.RequiredTexts = Math.Max(1, dim.NumberOfSegments);
            }
            if (output.Count == 0)
                return output;
            // Every record counts toward the limit, including records that already carry an Issue.
            if (output.Count > MaxTargets)
            {
                FailAll(output, "Native graphics target limit reached; process a smaller selection.");
                return output;
            }

            var context = new Context(doc, output, checkpoint);
            try
            {
                // Annotation objects are included and pattern lines are excluded, so only the
                // dimension's own strokes and text reach the context.
                using (var exporter = new CustomExporter(doc, context))
                {
                    exporter.IncludeGeometricObjects = true;
                    exporter.Export2DIncludingAnnotationObjects = true;
                    exporter.Export2DGeometricObjectsIncludingPatternLines = false;
                    exporter.ShouldStopOnError = true;
                    exporter.Export(view);
                }
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
            {
                throw;
            }
            catch (OperationCanceledException)
            {
                context.ThrowCallbackFailure();
                if (string.IsNullOrEmpty(context.StopReason))
                    throw;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                context.ThrowCallbackFailure();
                if (string.IsNullOrEmpty(context.StopReason))
                    throw;
            }
            catch (Exception ex)
            {
                context.ThrowCallbackFailure();
                FailAll(output, "Native graphics export was unavailable: " + ex.Message);
            }
            // Callbacks never let their exceptions escape; they make Check return false, which
            // halts the export quietly. A checkpoint exception therefore surfaces only here, after
            // a normally ended export.
            context.ThrowCallbackFailure();
            // A batch stop takes priority; an export that never reached Finish also fails every
            // record.
            if (!string.IsNullOrEmpty(context.StopReason))
                FailAll(output, context.StopReason);
            else if (!context.Finished)
                FailAll(output, "Native graphics export did not finish.");
            // Each remaining record must have been entered, have at least one stroke, have enough
            // texts, and have text lists whose lengths match TextCount. For example, RequiredTexts
            // 2 with TextCount 1 sets the visibility and crop Issue.
            foreach (var target in output.Values)
            {
                if (!string.IsNullOrEmpty(target.Issue))
                    continue;
                if (!target.Seen || target.Curves.Count == 0
                    || target.TextCount < target.RequiredTexts
                    || target.TextPolygons.Count != target.TextCount
                    || target.TextOpaque.Count != target.TextCount)
                    target.Issue = "Native dimension strokes or text were not fully output; check visibility and crop.";
                else
                    target.Complete = true;
            }
            if (log != null)
                log("nativeGraphics targets=" + output.Count + " complete="
                    + output.Values.Count(g => g.Complete) + " paths="
                    + output.Values.Sum(g => g.Curves.Count) + " textNodes="
                    + output.Values.Sum(g => g.TextCount) + " points="
                    + context.TotalPoints + " ms=" + context.ElapsedMilliseconds);
            return output;
        }

        /// <summary>
        /// Receives the exporter's 2D callbacks. current is the record for the element being
        /// exported, and it is null while a non-target element is being exported, so every geometry
        /// callback is ignored or only rejects when current is set.
        /// </summary>
        private sealed class Context : IExportContext2D
        {
            private readonly Document document;
            private readonly Dictionary<long, Graphics> output;
            private readonly Action checkpoint;
            private readonly Stopwatch timer = Stopwatch.StartNew();
            /// <summary>
            /// Holds the current value of each enclosing element, so that nested element nodes
            /// restore the outer target when they end.
            /// </summary>
            private readonly Stack<Graphics> elements = new Stack<Graphics>();
            private Graphics current;
            /// <summary>
            /// First exception that a callback must rethrow rather than turn into an Issue, such as
            /// a cancellation from the checkpoint.
            /// </summary>
            private Exception callbackFailure;
            internal bool Finished;
            internal int TotalPoints;
            internal string StopReason = "";
            internal long ElapsedMilliseconds
            {
                get { return timer.ElapsedMilliseconds; }
            }

            internal Context(Document doc, Dictionary<long, Graphics> result, Action check)
            {
                document = doc;
                output = result;
                checkpoint = check;
            }

            /// <summary>
            /// ExceptionDispatchInfo rethrows the stored exception with its original stack trace.
            /// </summary>
            internal void ThrowCallbackFailure()
            {
                if (callbackFailure != null)
                    ExceptionDispatchInfo.Capture(callbackFailure).Throw();
            }

            /// <summary>
            /// Once a failure or StopReason exists, Check returns false without calling the
            /// checkpoint again. That false value makes IsCanceled report true and stop the
            /// exporter.
            /// </summary>
            private bool Check()
            {
                if (callbackFailure != null || !string.IsNullOrEmpty(StopReason))
                    return false;
                try
                {
                    if (checkpoint != null)
                        checkpoint();
                }
                catch (Exception ex)
                {
                    callbackFailure = ex;
                    return false;
                }
                if (timer.Elapsed.TotalSeconds > MaxSeconds)
                {
                    StopReason = "Native graphics time limit reached; process a smaller selection.";
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Does nothing when no target is active or the target already has an Issue.
            /// </summary>
            private void Reject(string reason)
            {
                if (current != null && string.IsNullOrEmpty(current.Issue))
                    current.Issue = reason;
            }

            /// <summary>
            /// Charges count points to both budgets. The limits are tested by subtraction, so the
            /// sums cannot overflow. For example, with PointCount at 19990 a request for 20 exceeds
            /// the 10 points left and rejects the target.
            /// </summary>
            private bool Reserve(int count)
            {
                if (current == null || !Check() || !string.IsNullOrEmpty(current.Issue))
                    return false;
                if (count < 0 || count > MaxPointsPerTarget - current.PointCount)
                {
                    Reject("Native dimension graphics point limit reached.");
                    return false;
                }
                if (count > MaxPointsTotal - TotalPoints)
                {
                    StopReason = "Native graphics batch point limit reached; process a smaller selection.";
                    return false;
                }
                current.PointCount += count;
                TotalPoints += count;
                return true;
            }

            /// <summary>
            /// Stores one stroke as its own copy of the points. A stroke with fewer than two points
            /// is rejected before any other check runs.
            /// </summary>
            private void Path(IList<XYZ> source)
            {
                if (source == null || source.Count < 2)
                {
                    Reject("Native dimension returned an empty stroke.");
                    return;
                }
                if (current == null || !Check() || !string.IsNullOrEmpty(current.Issue))
                    return;
                if (current.Curves.Count >= MaxPathsPerTarget)
                {
                    Reject("Native dimension stroke limit reached.");
                    return;
                }
                // Points are reserved before they are validated, so a stroke rejected as
                // non-finite has still consumed budget.
                if (!Reserve(source.Count))
                    return;
                var copy = new List<XYZ>(source.Count);
                foreach (var p in source)
                {
                    if (!Finite(p))
                    {
                        Reject("Native dimension returned a non-finite stroke.");
                        return;
                    }
                    copy.Add(new XYZ(p.X, p.Y, p.Z));
                }
                current.Curves.Add(copy);
            }

            /// <summary>
            /// Returning false here makes the exporter skip the whole export, which Read reports
            /// through StopReason or the unfinished check.
            /// </summary>
            public bool Start() { return Check(); }
            /// <summary>
            /// Read treats an export that never calls Finish as incomplete.
            /// </summary>
            public void Finish() { Finished = true; }
            public bool IsCanceled() { return !Check(); }
            public RenderNodeAction OnViewBegin(ViewNode node)
            {
                return Check() ? RenderNodeAction.Proceed : RenderNodeAction.Skip;
            }
            public void OnViewEnd(ElementId id) { }

            /// <summary>
            /// The push happens before any early return so that OnElementEnd2D's pop always stays
            /// balanced with it. Elements from another document or from links, ids without a
            /// record, and records that have already failed are all skipped.
            /// </summary>
            public RenderNodeAction OnElementBegin2D(ElementNode node)
            {
                elements.Push(current);
                current = null;
                if (!Check() || node == null || node.Document == null
                    || !document.Equals(node.Document) || node.ElementId == null
                    || (node.LinkInstanceId != null
                        && !node.LinkInstanceId.Equals(ElementId.InvalidElementId)))
                    return RenderNodeAction.Skip;
                Graphics target;
                if (!output.TryGetValue(node.ElementId.Value, out target)
                    || !string.IsNullOrEmpty(target.Issue))
                    return RenderNodeAction.Skip;
                current = target;
                current.Seen = true;
                return RenderNodeAction.Proceed;
            }

            public void OnElementEnd2D(ElementNode node)
            {
                // With an empty stack, current becomes null rather than throwing.
                current = elements.Count == 0 ? null : elements.Pop();
            }

            /// <summary>
            /// The curve is read here, so the node is always skipped. Unbounded curves are rejected
            /// and bounded ones are tessellated into points. Regeneration and cancellation
            /// exceptions are stored for rethrow, while other errors mark only this target.
            /// </summary>
            public RenderNodeAction OnCurve(CurveNode node)
            {
                if (current == null || !Check() || !string.IsNullOrEmpty(current.Issue))
                    return RenderNodeAction.Skip;
                try
                {
                    var curve = node.GetCurve();
                    if (curve == null || !curve.IsBound)
                        Reject("Native dimension exported an unbounded stroke.");
                    else
                        Path(curve.Tessellate());
                }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException ex) { callbackFailure = ex; }
                catch (OperationCanceledException ex) { callbackFailure = ex; }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException ex) { callbackFailure = ex; }
                catch (Exception ex) { Reject("Native dimension stroke could not be read: " + ex.Message); }
                return RenderNodeAction.Skip;
            }

            /// <summary>
            /// Handles polylines the same way as curves, taking the polyline's coordinates directly
            /// as the stroke.
            /// </summary>
            public RenderNodeAction OnPolyline(PolylineNode node)
            {
                if (current == null || !Check() || !string.IsNullOrEmpty(current.Issue))
                    return RenderNodeAction.Skip;
                try
                {
                    var poly = node.GetPolyline();
                    if (poly == null)
                        Reject("Native dimension exported an empty polyline.");
                    else
                        Path(poly.GetCoordinates());
                }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException ex) { callbackFailure = ex; }
                catch (OperationCanceledException ex) { callbackFailure = ex; }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException ex) { callbackFailure = ex; }
                catch (Exception ex) { Reject("Native dimension polyline could not be read: " + ex.Message); }
                return RenderNodeAction.Skip;
            }

            /// <summary>
            /// Builds the text's bounding rectangle from its position, frame and size. Text that is
            /// empty or whitespace-only is ignored and does not count toward RequiredTexts.
            /// </summary>
            public void OnText(TextNode node)
            {
                if (current == null || !Check() || !string.IsNullOrEmpty(current.Issue))
                    return;
                try
                {
                    if (string.IsNullOrWhiteSpace(node.Text))
                        return;
                    if (current.TextCount >= MaxTextsPerTarget)
                    {
                        Reject("Native dimension text limit reached.");
                        return;
                    }
                    double width = node.Width;
                    double height = node.Height;
                    XYZ position = node.Position;
                    XYZ right = node.BaseDirection;
                    XYZ up = node.UpDirection;
                    // The base and up directions must each be unit length and perpendicular to
                    // each other within 1e-6, so that width and height map onto real lengths.
                    if (!Finite(width) || !Finite(height) || width <= 0 || height <= 0
                        || !Finite(position) || !Finite(right) || !Finite(up)
                        || Math.Abs(right.GetLength() - 1.0) > 1e-6
                        || Math.Abs(up.GetLength() - 1.0) > 1e-6
                        || Math.Abs(right.DotProduct(up)) > 1e-6)
                    {
                        Reject("Native dimension text bounds were unavailable.");
                        return;
                    }
                    // Offsets move from the alignment anchor to the lower-left corner. For
                    // example, Center with Middle on text of width 2 and height 1 puts the corner
                    // at position − right·1 − up·0.5.
                    double horizontal;
                    switch (node.HorizontalAlignment)
                    {
                        case HorizontalTextAlignment.Left: horizontal = 0.0; break;
                        case HorizontalTextAlignment.Right: horizontal = -width; break;
                        case HorizontalTextAlignment.Center: horizontal = -width / 2.0; break;
                        default:
                            Reject("Native dimension text has unsupported horizontal alignment.");
                            return;
                    }
                    double vertical;
                    switch (node.VerticalAlignment)
                    {
                        case VerticalTextAlignment.Bottom: vertical = 0.0; break;
                        case VerticalTextAlignment.Top: vertical = -height; break;
                        case VerticalTextAlignment.Middle: vertical = -height / 2.0; break;
                        default:
                            Reject("Native dimension text has unsupported vertical alignment.");
                            return;
                    }
                    // Each text box is charged four points, one per corner.
                    if (!Reserve(4))
                        return;
                    XYZ left = position + right * horizontal + up * vertical;
                    // Corners run from lower-left through lower-right and upper-right to
                    // upper-left in the text's own frame.
                    var polygon = new List<XYZ>
                    {
                        left,
                        left + right * width,
                        left + right * width + up * height,
                        left + up * height
                    };
                    if (polygon.Any(p => !Finite(p)))
                    {
                        Reject("Native dimension text corners were non-finite.");
                        return;
                    }
                    bool opaque = !node.IsTransparent;
                    current.TextPolygons.Add(polygon);
                    current.TextOpaque.Add(opaque);
                    // TextCount is incremented only after both lists have been appended, which
                    // keeps the equality checks in Read valid.
                    current.TextCount++;
                }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException ex) { callbackFailure = ex; }
                catch (OperationCanceledException ex) { callbackFailure = ex; }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException ex) { callbackFailure = ex; }
                catch (Exception ex) { Reject("Native dimension text could not be read: " + ex.Message); }
            }
            /// <summary>
            /// Segment-level callbacks are unused; strokes come from OnCurve and OnPolyline
            /// instead.
            /// </summary>
            public void OnLineSegment(LineSegment segment) { }
            public void OnPolylineSegments(PolylineSegments segments) { }
            /// <summary>
            /// Instance, face, edge, silhouette and mesh output each invalidate the active target,
            /// and they have no effect while no target is active.
            /// </summary>
            public RenderNodeAction OnInstanceBegin(InstanceNode node)
            {
                Reject("Native dimension contained unsupported instance graphics.");
                return RenderNodeAction.Skip;
            }
            public void OnInstanceEnd(InstanceNode node) { }
            /// <summary>
            /// Links are skipped without rejecting anything.
            /// </summary>
            public RenderNodeAction OnLinkBegin(LinkNode node)
            {
                return RenderNodeAction.Skip;
            }
            public void OnLinkEnd(LinkNode node) { }
            public RenderNodeAction OnFaceBegin(FaceNode node)
            {
                Reject("Native dimension contained unsupported face graphics.");
                return RenderNodeAction.Skip;
            }
            public void OnFaceEnd(FaceNode node) { }
            public RenderNodeAction OnFaceEdge2D(FaceEdgeNode node)
            {
                Reject("Native dimension contained unsupported face-edge graphics.");
                return RenderNodeAction.Skip;
            }
            public RenderNodeAction OnFaceSilhouette2D(FaceSilhouetteNode node)
            {
                Reject("Native dimension contained unsupported silhouette graphics.");
                return RenderNodeAction.Skip;
            }
            public void OnPolymesh(PolymeshTopology node)
            {
                Reject("Native dimension contained unsupported filled mesh graphics.");
            }
            /// <summary>
            /// The 3D element callback is skipped; only the 2D element callbacks select targets.
            /// </summary>
            public RenderNodeAction OnElementBegin(ElementId id) { return RenderNodeAction.Skip; }
            public void OnElementEnd(ElementId id) { }
            public void OnMaterial(MaterialNode node) { }
            public void OnLight(LightNode node) { }
            public void OnRPC(RPCNode node) { }
        }

        /// <summary>
        /// Clears Complete on every record but keeps any earlier, more specific Issue.
        /// </summary>
        private static void FailAll(Dictionary<long, Graphics> output, string reason)
        {
            foreach (var target in output.Values)
            {
                target.Complete = false;
                if (string.IsNullOrEmpty(target.Issue))
                    target.Issue = reason;
            }
        }

        /// <summary>
        /// Rejects NaN and both infinities.
        /// </summary>
        private static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        private static bool Finite(XYZ value)
        {
            // A null point counts as not finite.
            return value != null && Finite(value.X) && Finite(value.Y) && Finite(value.Z);
        }
    }
}
