/*
 * Supports structural review of openings that live in linked models. IsStructuralReview limits
 * review to documents set to the structure discipline with a project id. PullAllAsync pages
 * through the cloud's pull_changes action and merges every page, while ReviewAsync sends the
 * chosen rows in one request. IndexLinkedOpenings maps each opening id found in loaded links to
 * its link, its element and a host-space box computed by TransformBox. Failed builds the error
 * responses produced here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;

namespace JALNOTIA
{
    /// <summary>
    /// Minimum and Maximum bound an axis-aligned box in host coordinates, and both stay null when
    /// the element has no bounding box.
    /// </summary>
    internal sealed class JalnotiaLinkedOpeningLocation
    {
        internal ElementId LinkInstanceId;
        internal ElementId LinkedElementId;
        internal string LinkName = "";
        internal XYZ Minimum;
        internal XYZ Maximum;
    }

    internal static class JalnotiaStructuralReviewService
    {
        internal static bool IsStructuralReview(JalnotiaCloudDocumentSettings settings)
        {
            // The discipline comparison ignores case, so "Structure" also qualifies; a blank
            // project id disqualifies regardless of discipline.
            return settings != null
                && string.Equals(settings.Discipline, "structure", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(settings.ProjectId);
        }

        internal static async Task<JalnotiaCloudResponseDto> PullAllAsync(
            string accessToken,
            JalnotiaCloudDocumentSettings settings)
        {
            JalnotiaCloudResponseDto aggregate = new JalnotiaCloudResponseDto
            {
                Ok = true,
                Openings = new List<JalnotiaCloudOpeningDto>(),
                Conflicts = new List<JalnotiaCloudConflictDto>()
            };
            if (settings == null || string.IsNullOrWhiteSpace(settings.ProjectId))
                return Failed("Connect this model to an JALNOTIA Cloud project first.");

            // Since is sent empty on every page, and the offset advances only from the server's
            // NextOffset.
            int offset = 0;
            string until = null;
            while (true)
            {
                JalnotiaCloudRequestDto request = new JalnotiaCloudRequestDto
                {
                    Action = "pull_changes",
                    ProjectId = settings.ProjectId,
                    Since = "",
                    Until = until,
                    Offset = offset
                };
                JalnotiaCloudResponseDto page = await JalnotiaCloudApiClient.CallAsync(accessToken, request);
                // Any failed page abandons the whole pull, and rows already gathered from earlier
                // pages are discarded.
                if (page == null || !page.Ok)
                    return Failed(page == null ? "No response from JALNOTIA Cloud." : page.Error);
                // The first page's ServerTime is pinned as Until for all later pages, so every
                // page shares one cut-off, and that time becomes the aggregate's ServerTime.
                if (string.IsNullOrWhiteSpace(until))
                    until = page.ServerTime;
                if (page.Openings != null)
                    aggregate.Openings.AddRange(page.Openings);
                if (page.Conflicts != null)
                    aggregate.Conflicts.AddRange(page.Conflicts);
                // The loop stops when the server reports no more rows or omits the next offset, so
                // it never re-requests the same offset.
                if (!page.HasMore)
                    break;
                if (!page.NextOffset.HasValue)
                    break;
                offset = page.NextOffset.Value;
            }

            aggregate.ServerTime = until;
            // Total counts the openings gathered across all pages, not a figure reported by the
            // server.
            aggregate.Total = aggregate.Openings.Count;
            return aggregate;
        }

        internal static async Task<JalnotiaCloudResponseDto> ReviewAsync(
            string accessToken,
            JalnotiaCloudDocumentSettings settings,
            IEnumerable<JalnotiaCloudOpeningDto> rows)
        {
            // Rows are materialized before validation so the empty check can count them; a model
            // not set up for structural review fails before that check.
            List<JalnotiaCloudOpeningDto> reviewRows = rows == null
                ? new List<JalnotiaCloudOpeningDto>()
                : rows.ToList();
            if (settings == null || !IsStructuralReview(settings))
                return Failed("This model is not connected as Structural review.");
            if (reviewRows.Count == 0)
                return Failed("Select one or more openings first.");

            JalnotiaCloudRequestDto request = new JalnotiaCloudRequestDto
            {
                Action = "review_openings",
                ProjectId = settings.ProjectId,
                ModelKey = settings.ModelKey,
                Openings = reviewRows
            };
            return await JalnotiaCloudApiClient.CallAsync(accessToken, request);
        }

        internal static Dictionary<string, JalnotiaLinkedOpeningLocation> IndexLinkedOpenings(
            Document hostDocument)
        {
            Dictionary<string, JalnotiaLinkedOpeningLocation> result =
                new Dictionary<string, JalnotiaLinkedOpeningLocation>(StringComparer.OrdinalIgnoreCase);
            if (hostDocument == null)
                return result;

            ElementMulticategoryFilter filter = new ElementMulticategoryFilter(new List<BuiltInCategory>
            {
                BuiltInCategory.OST_PipeCurves,
                BuiltInCategory.OST_DuctCurves,
                BuiltInCategory.OST_GenericModel
            });

            foreach (RevitLinkInstance link in new FilteredElementCollector(hostDocument)
                     .OfClass(typeof(RevitLinkInstance))
                     .Cast<RevitLinkInstance>())
            {
                Document linked = null;
                // A link whose document cannot be obtained, or whose element collection throws, is
                // skipped and the other links are still processed.
                try { linked = link.GetLinkDocument(); } catch { }
                if (linked == null)
                    continue;

                Transform transform;
                // The total transform is tried first, with a fallback to the instance transform if
                // that call throws.
                try { transform = link.GetTotalTransform(); }
                catch { transform = link.GetTransform(); }

                IList<Element> linkedElements;
                try
                {
                    linkedElements = new FilteredElementCollector(linked)
                        .WherePasses(filter)
                        .WhereElementIsNotElementType()
                        .ToElements();
                }
                catch { continue; }
                foreach (Element linkedElement in linkedElements)
                {
                    OpeningLifecycleRecord record = OpeningLifecycleService.Read(linkedElement);
                    // Only the lifecycle record is checked here, with no opening-type test; the
                    // first element carrying an opening id keeps it, case-insensitively, across
                    // all links.
                    if (record == null
                        || string.IsNullOrWhiteSpace(record.OpeningId)
                        || result.ContainsKey(record.OpeningId))
                    {
                        continue;
                    }

                    BoundingBoxXYZ box = null;
                    try { box = linkedElement.get_BoundingBox(null); }
                    catch { }
                    XYZ min = null;
                    XYZ max = null;
                    if (box != null)
                        TransformBox(box, transform, out min, out max);

                    // LinkName falls back from the link instance name to the linked document
                    // title, then to "Revit Link".
                    result.Add(record.OpeningId, new JalnotiaLinkedOpeningLocation
                    {
                        LinkInstanceId = link.Id,
                        LinkedElementId = linkedElement.Id,
                        LinkName = link.Name ?? linked.Title ?? "Revit Link",
                        Minimum = min,
                        Maximum = max
                    });
                }
            }

            return result;
        }

        private static void TransformBox(
            BoundingBoxXYZ box,
            Transform linkTransform,
            out XYZ minimum,
            out XYZ maximum)
        {
            minimum = null;
            maximum = null;
            if (box == null)
                return;

            // All eight corners are mapped because a rotated box's extremes need not be its mapped
            // Min and Max; e.g. Min (0,0,0) and Max (1,2,0) rotated 90° about Z give Minimum
            // (-2,0,0) and Maximum (0,1,0).
            Transform boxTransform = box.Transform ?? Transform.Identity;
            double[] xs = new[] { box.Min.X, box.Max.X };
            double[] ys = new[] { box.Min.Y, box.Max.Y };
            double[] zs = new[] { box.Min.Z, box.Max.Z };
            foreach (double x in xs)
            foreach (double y in ys)
            foreach (double z in zs)
            {
                // Each corner goes from box space into linked-model space, then into host space
                // when a link transform exists.
                XYZ point = boxTransform.OfPoint(new XYZ(x, y, z));
                if (linkTransform != null)
                    point = linkTransform.OfPoint(point);
                minimum = minimum == null
                    ? point
                    : new XYZ(
                        Math.Min(minimum.X, point.X),
                        Math.Min(minimum.Y, point.Y),
                        Math.Min(minimum.Z, point.Z));
                maximum = maximum == null
                    ? point
                    : new XYZ(
                        Math.Max(maximum.X, point.X),
                        Math.Max(maximum.Y, point.Y),
                        Math.Max(maximum.Z, point.Z));
            }
        }

        private static JalnotiaCloudResponseDto Failed(string error)
        {
            // A null error text is replaced by a generic message, so the response always carries
            // text to show.
            return new JalnotiaCloudResponseDto
            {
                Ok = false,
                Error = error == null ? "Cloud operation failed." : error
            };
        }
    }
}
