using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using static JALNOTIA.JalnotiaDimensionArrangementPolicy;
using Point2 = JALNOTIA.JalnotiaDimensionLayout.Point2;
using Rect2 = JALNOTIA.JalnotiaDimensionLayout.Rect2;
using Segment2 = JALNOTIA.JalnotiaDimensionLayout.Segment2;

namespace JALNOTIA
{
    /// <summary>
    /// Arranges committed JALNOTIA dimensions in a view. Each dimension's lines and values, as the
    /// host draws them, are tried at their place and then moved sideways in paper steps of 5 mm up
    /// to 50 mm either way, until they clear the other dimensions, the tags, the openings, the text
    /// notes and the annotation crop. A move must leave the references, values and segment positions as they
    /// were; a dimension with no clear place is left where it is and reported.
    /// </summary>
    internal static class JalnotiaDimensionArrangement
    {
        /// <summary>0.1 mm in feet: how far a value or segment position may differ after a move.</summary>
        private const double Tolerance = 0.00032808398950131233;

        internal sealed class Result
        {
            internal int Arranged;
            internal int NeedsArrangement;
            internal int Skipped;
            internal bool Cancelled;
            internal List<ElementId> DimensionIds = new List<ElementId>();
            internal List<string> Issues = new List<string>();
        }

        internal static Result Arrange(Document doc, View view, IList<ElementId> ids, Action checkpoint,
            Action<string> log)
        {
            // The obstacle reading and the moves open their own transactions.
            if (doc == null || view == null || ids == null || doc.IsModifiable)
                throw new ArgumentException("Arrange JALNOTIA dimensions outside an active transaction.");
            var result = new Result { DimensionIds = ids.Where(id => id != null).Distinct().ToList() };
            var unit = Math.Max(1, view.Scale) / 304.8;
            Func<XYZ, Point2> paper = p => new Point2((p - view.Origin).DotProduct(view.RightDirection) / unit,
                (p - view.Origin).DotProduct(view.UpDirection) / unit);
            Func<BoundingBoxXYZ, Rect2> box = b =>
            {
                var corners = (from x in new[] { b.Min.X, b.Max.X } from y in new[] { b.Min.Y, b.Max.Y }
                    from z in new[] { b.Min.Z, b.Max.Z } select paper(b.Transform.OfPoint(new XYZ(x, y, z)))).ToList();
                return new Rect2(corners.Min(p => p.X), corners.Min(p => p.Y), corners.Max(p => p.X), corners.Max(p => p.Y));
            };
            try
            {
                var entries = JalnotiaDimensionRegistry.Read(doc, view, checkpoint);
                var targets = new List<JalnotiaDimensionRegistry.Entry>();
                foreach (var id in result.DimensionIds)
                {
                    var entry = entries.FirstOrDefault(e => e.Dimension.Id == id);
                    if (entry == null || !entry.IsJalnotia || !entry.IsLinear || entry.Dimension.OwnerViewId != view.Id)
                        Skip(result, id, "Not a visible JALNOTIA linear dimension of this view.");
                    else if (entry.Dimension.Pinned || entry.Dimension.GroupId != ElementId.InvalidElementId
                        || doc.IsWorkshared && WorksharingUtils.GetCheckoutStatus(doc, id) == CheckoutStatus.OwnedByOtherUser)
                        Skip(result, id, "Pinned, grouped or borrowed dimensions are protected.");
                    else
                        targets.Add(entry);
                }
                if (targets.Count == 0)
                    return result;

                // Obstacles: tag heads and leaders, the openings and text notes the view shows, every
                // dimension of the view as drawn, and the annotation crop when it is on.
                var tags = new FilteredElementCollector(doc, view.Id).OfClass(typeof(IndependentTag))
                    .Cast<IndependentTag>().Where(tag => !tag.IsHidden(view)).ToList();
                var areas = new List<Area>();
                foreach (var tag in JalnotiaDimensionObstacles.Read(doc, view, tags, checkpoint, log))
                {
                    foreach (var obstacle in JalnotiaDimensionObstacles.ToPaper(tag, paper, box))
                    {
                        var leader = obstacle.LeaderLine.HasValue || obstacle.LeaderPolygon != null;
                        areas.Add(new Area
                        {
                            Key = tag.TagId.ToString(CultureInfo.InvariantCulture), Bounds = obstacle.Bounds,
                            Kind = leader ? "a tag leader" : "a tag", Leader = leader,
                            Polygon = obstacle.LeaderLine.HasValue
                                ? new List<Point2> { obstacle.LeaderLine.Value.A, obstacle.LeaderLine.Value.B }
                                : obstacle.LeaderPolygon,
                        });
                    }
                }
                foreach (var opening in OpeningHostViewCollector.Collect(doc, view))
                {
                    var bounds = opening.get_BoundingBox(view);
                    if (bounds != null)
                        areas.Add(new Area { Key = opening.UniqueId, Bounds = box(bounds), Kind = "an opening", Opening = true });
                }
                foreach (TextNote note in new FilteredElementCollector(doc, view.Id).OfClass(typeof(TextNote)))
                {
                    var bounds = note.IsHidden(view) ? null : note.get_BoundingBox(view);
                    if (bounds != null)
                        areas.Add(new Area { Key = note.UniqueId, Bounds = box(bounds), Kind = "a text note" });
                }
                Rect2? crop = null;
                Func<Rect2, bool> contains = null;
                var annotationCrop = view.get_Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE);
                if (view.CropBoxActive && annotationCrop != null && annotationCrop.AsInteger() != 0)
                {
                    using (var manager = view.GetCropRegionShapeManager())
                    {
                        var points = manager.GetAnnotationCropShape().SelectMany(c => c.Tessellate()).Select(paper).ToList();
                        crop = new Rect2(points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y));
                        contains = r => new[] { new Point2(r.MinX, r.MinY), new Point2(r.MaxX, r.MinY),
                            new Point2(r.MaxX, r.MaxY), new Point2(r.MinX, r.MaxY) }.All(p => InConvex(p, points));
                    }
                }
                var graphics = JalnotiaDimensionNativeGraphics.Read(doc, view,
                    entries.Select(e => e.Dimension.Id).ToList(), checkpoint, log);
                var drawings = new Dictionary<long, Drawing>();
                foreach (var entry in entries)
                {
                    JalnotiaDimensionNativeGraphics.Graphics drawn;
                    var drawing = graphics.TryGetValue(entry.Dimension.Id.Value, out drawn) && drawn.Complete
                        ? ToDrawing(entry, drawn, paper, view, areas) : null;
                    if (drawing != null)
                        drawings.Add(entry.Dimension.Id.Value, drawing);
                }

                using (var transaction = new Transaction(doc, "JALNOTIA Arrange Dimensions"))
                {
                    transaction.Start();
                    var moved = 0;
                    foreach (var entry in targets)
                    {
                        checkpoint?.Invoke();
                        var dimension = entry.Dimension;
                        Drawing drawing;
                        JalnotiaDimensionNativeGraphics.Graphics drawn;
                        var reason = graphics.TryGetValue(dimension.Id.Value, out drawn) && !string.IsNullOrEmpty(drawn.Issue)
                            ? drawn.Issue : "The dimension's lines and values could not be read.";
                        var placed = false;
                        if (drawings.TryGetValue(dimension.Id.Value, out drawing))
                        {
                            reason = null;
                            var others = drawings.Values.ToList();
                            foreach (var offset in Offsets())
                            {
                                var candidate = Shift(drawing, offset, checkpoint);
                                string blocked = null;
                                if (candidate == null || !Clear(candidate, others, areas, crop, contains, checkpoint, out blocked))
                                {
                                    // The reason given is the one at the dimension's own place.
                                    reason = reason ?? (candidate == null ? "The witness lines leave no room to move the dimension." : blocked);
                                    continue;
                                }
                                if (offset != 0 && !Move(doc, view, dimension, drawing.Direction, offset * unit, out blocked))
                                {
                                    reason = blocked;
                                    break;
                                }
                                moved += offset != 0 ? 1 : 0;
                                drawings[dimension.Id.Value] = candidate;
                                placed = true;
                                break;
                            }
                        }
                        if (placed)
                        {
                            result.Arranged++;
                        }
                        else
                        {
                            result.NeedsArrangement++;
                            result.Issues.Add(dimension.Id.Value + ": " + reason);
                        }
                    }
                    if (moved == 0)
                        transaction.RollBack();
                    else if (transaction.Commit() != TransactionStatus.Committed)
                        throw new InvalidOperationException("Revit did not commit the dimension arrangement.");
                    log?.Invoke("arrange.end arranged=" + result.Arranged + " moved=" + moved
                        + " pending=" + result.NeedsArrangement + " skipped=" + result.Skipped);
                }
                return result;
            }
            catch (Exception exception) when (exception is OperationCanceledException
                || exception is Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Nothing is committed before the end, so a cancelled run leaves every dimension as
                // it was.
                return new Result
                {
                    Cancelled = true,
                    DimensionIds = result.DimensionIds,
                    Skipped = result.Skipped,
                    NeedsArrangement = result.DimensionIds.Count - result.Skipped,
                    Issues = result.Issues,
                };
            }
        }

        private static void Skip(Result result, ElementId id, string reason)
        {
            result.Skipped++;
            result.Issues.Add(id.Value + ": " + reason);
        }

        /// <summary>
        /// Moves the dimension across its line by a model distance, in a sub-transaction that is
        /// kept only when the references, values and segment positions along the line are unchanged.
        /// </summary>
        private static bool Move(Document doc, View view, Dimension dimension, Point2 direction, double distance,
            out string reason)
        {
            var along = view.RightDirection * direction.X + view.UpDirection * direction.Y;
            var across = view.RightDirection * -direction.Y + view.UpDirection * direction.X;
            var before = Measure(doc, dimension, along);
            using (var sub = new SubTransaction(doc))
            {
                sub.Start();
                ElementTransformUtils.MoveElement(doc, dimension.Id, across * distance);
                doc.Regenerate();
                if (!SameMeasurement(before, Measure(doc, dimension, along), Tolerance, out reason))
                {
                    sub.RollBack();
                    return false;
                }
                sub.Commit();
                return true;
            }
        }

        private static Measurement Measure(Document doc, Dimension dimension, XYZ along)
        {
            var measurement = new Measurement();
            measurement.References.AddRange(dimension.References.Cast<Reference>()
                .Select(reference => JalnotiaDimensionRegistry.Stable(doc, reference)));
            if (dimension.NumberOfSegments == 0)
            {
                measurement.Values.Add(dimension.Value ?? double.NaN);
                measurement.Midpoints.Add(dimension.Origin?.DotProduct(along) ?? double.NaN);
            }
            foreach (DimensionSegment segment in dimension.Segments)
            {
                measurement.Values.Add(segment.Value ?? double.NaN);
                measurement.Midpoints.Add(segment.Origin?.DotProduct(along) ?? double.NaN);
            }
            return measurement;
        }

        /// <summary>
        /// The dimension as drawn, in paper millimetres. A stroke across the dimension line is a
        /// witness line: its end nearer the line is the extension past it, and its other end lies
        /// the style's gap off the measured element; a witness starting in one of the dimension's
        /// own openings may touch that opening.
        /// </summary>
        private static Drawing ToDrawing(JalnotiaDimensionRegistry.Entry entry, JalnotiaDimensionNativeGraphics.Graphics drawn,
            Func<XYZ, Point2> paper, View view, IList<Area> areas)
        {
            var line = entry.Dimension.Curve as Line;
            if (line == null)
                return null;
            var along = new Point2(line.Direction.DotProduct(view.RightDirection), line.Direction.DotProduct(view.UpDirection));
            along = Mul(along, 1 / Length(along));
            var normal = new Point2(-along.Y, along.X);
            var gapParameter = entry.Dimension.DimensionType.get_Parameter(BuiltInParameter.WITNS_LINE_GAP_TO_ELMT);
            var gap = gapParameter == null ? 0 : gapParameter.AsDouble() * 304.8;
            var drawing = new Drawing
            {
                Key = entry.Dimension.Id.Value.ToString(CultureInfo.InvariantCulture),
                Direction = along,
                Baseline = Dot(paper(line.Origin), normal),
            };
            foreach (var curve in drawn.Curves)
            {
                for (var i = 1; i < curve.Count; i++)
                {
                    Point2 a = paper(curve[i - 1]), b = paper(curve[i]);
                    var stroke = new Stroke { Line = new Segment2(a, b) };
                    double da = Dot(a, normal) - drawing.Baseline, db = Dot(b, normal) - drawing.Baseline;
                    var inner = Math.Abs(da) >= Math.Abs(db) ? a : b;
                    var side = -Math.Sign(Math.Abs(da) >= Math.Abs(db) ? da : db);
                    var length = Length(Sub(b, a));
                    if (length > 1e-6 && Math.Abs(Dot(Sub(b, a), along)) <= 1e-6 * length && side != 0)
                    {
                        stroke.Witness = true;
                        stroke.StartGap = gap;
                        stroke.Overrun = Math.Min(Math.Abs(da), Math.Abs(db));
                        stroke.Anchor = Sub(inner, Mul(normal, side * gap));
                        var anchor = new Rect2(stroke.Anchor.X, stroke.Anchor.Y, stroke.Anchor.X, stroke.Anchor.Y);
                        stroke.OpeningKey = areas.Where(area => area.Opening && entry.OwnsOpening(area.Key) && area.Bounds.Contains(anchor))
                            .Select(area => area.Key).FirstOrDefault() ?? "";
                    }
                    drawing.Strokes.Add(stroke);
                }
            }
            for (var i = 0; i < drawn.TextPolygons.Count; i++)
            {
                var polygon = drawn.TextPolygons[i].Select(paper).ToList();
                drawing.Text.Add(new Rect2(polygon.Min(p => p.X), polygon.Min(p => p.Y), polygon.Max(p => p.X), polygon.Max(p => p.Y)));
                drawing.TextOpaque.Add(drawn.TextOpaque[i]);
                drawing.TextMasks.Add(AlignedTextMask(polygon));
            }
            return Valid(drawing) ? drawing : null;
        }
    }
}
