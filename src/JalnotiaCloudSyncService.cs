/*
 * Moves managed opening data between the Revit model and cloud rows. Openings are gathered from
 * pipe, duct and generic model elements that pass the opening check and carry a lifecycle record.
 * They are indexed by opening id and turned into upload DTOs with parsed size, shape and cloud
 * revision state. After an upload, RecordUploadedStates stores each saved row's server revision on
 * its element. ApplyDownloadedPage writes downloaded status through OpeningLifecycleService and
 * stores the revision only where that succeeds. Both writers look elements up in the map
 * IndexByJalnotiaId builds and run in a transaction bracketed by OpeningChangeMonitor's
 * internal-update calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace JALNOTIA
{
    internal static partial class JalnotiaCloudSyncService
    {
        internal const int UploadBatchSize = 500;

        internal static List<Element> CollectManagedOpenings(Document document)
        {
            if (document == null)
                return new List<Element>();

            ElementMulticategoryFilter filter = new ElementMulticategoryFilter(new List<BuiltInCategory>
            {
                BuiltInCategory.OST_PipeCurves,
                BuiltInCategory.OST_DuctCurves,
                BuiltInCategory.OST_GenericModel
            });

            // Keeps only elements that pass the opening check and already have a lifecycle record,
            // then keeps the first element per element id value so each appears once.
            return new FilteredElementCollector(document)
                .WherePasses(filter)
                .WhereElementIsNotElementType()
                .ToElements()
                .Where(x => OpeningDetectionEngine.IsOpeningElement(x) && OpeningLifecycleService.Read(x) != null)
                .GroupBy(x => x.Id.Value)
                .Select(x => x.First())
                .ToList();
        }

        internal static JalnotiaCloudOpeningDto CreateDto(Document document, Element element)
        {
            OpeningLifecycleRecord record = OpeningLifecycleService.Read(element);
            // Elements without a lifecycle record or opening id produce no DTO, and null is
            // returned instead.
            if (record == null || string.IsNullOrWhiteSpace(record.OpeningId))
                return null;

            OpeningMetadataRecord metadata = OpeningMetadataService.Read(element);
            var sizeText = OpeningMetadataService.ResolveOpeningSize(element);
            double? width;
            double? height;
            double? diameter;
            ParseSize(sizeText, out width, out height, out diameter);
            var shape = metadata == null ? "" : metadata.Shape;
            // An explicit shape from metadata wins; otherwise a parsed diameter gives ROUND and
            // anything else, including a size that could not be parsed, gives RECTANGULAR.
            if (string.IsNullOrWhiteSpace(shape))
                shape = diameter.HasValue ? "ROUND" : "RECTANGULAR";

            JalnotiaCloudElementState state = JalnotiaCloudElementStorage.Read(element);
            // Revision is raised to at least 1, so a stored 0 is sent as 1; BaseServerRevision
            // carries the server revision last stored on the element.
            JalnotiaCloudOpeningDto dto = new JalnotiaCloudOpeningDto
            {
                JalnotiaId = record.OpeningId,
                RevitUniqueId = element.UniqueId,
                ElementId = element.Id.Value,
                Revision = Math.Max(1, record.Revision),
                Status = record.Status,
                LevelName = ResolveLevelName(document, element),
                SystemName = OpeningMetadataService.ResolveSystemName(element),
                Shape = shape,
                WidthMm = width,
                HeightMm = height,
                DiameterMm = diameter,
                ReviewNote = record.ReviewNote,
                SubmittedAt = record.SubmittedAtUtc,
                ReviewedAt = record.ReviewedAtUtc,
                BaseServerRevision = state.ServerRevision
            };
            // Each payload value falls back to an empty string rather than null.
            dto.Payload = new Dictionary<string, string>
            {
                { "opening_size", sizeText ?? "" },
                { "category", element.Category == null ? "" : element.Category.Name ?? "" },
                { "family_type", ResolveFamilyType(element) },
                { "source_model", document == null ? "" : document.Title ?? "" }
            };
            return dto;
        }

        internal static void RecordUploadedStates(
            Document document,
            IDictionary<string, Element> localByJalnotiaId,
            IEnumerable<JalnotiaCloudOpeningDto> savedRows)
        {
            // Rows are copied to a list once, so the empty check and the loop see the same
            // sequence; null or empty input returns before any transaction opens.
            List<JalnotiaCloudOpeningDto> rows = savedRows == null
                ? new List<JalnotiaCloudOpeningDto>()
                : savedRows.ToList();
            if (rows.Count == 0)
                return;

            Transaction transaction = new Transaction(document, "JALNOTIA Record Cloud Upload");
            try
            {
                // EndInternalUpdate runs in finally, so this call is closed whether the commit
                // succeeds or throws.
                OpeningChangeMonitor.BeginInternalUpdate();
                transaction.Start();
                foreach (JalnotiaCloudOpeningDto row in rows)
                {
                    Element element;
                    // Rows whose opening id has no local element are skipped silently; only
                    // matched elements get the server revision and update time.
                    if (row == null || !localByJalnotiaId.TryGetValue(row.JalnotiaId, out element))
                        continue;

                    JalnotiaCloudElementStorage.Write(
                        element,
                        row.ServerRevision,
                        row.UpdatedAt);
                }
                transaction.Commit();
            }
            catch
            {
                // Any failure rolls back every write in this batch, and the exception is rethrown
                // to the caller.
                if (transaction.HasStarted())
                    transaction.RollBack();
                throw;
            }
            finally
            {
                OpeningChangeMonitor.EndInternalUpdate();
                transaction.Dispose();
            }
        }

        internal static JalnotiaCloudSyncResult ApplyDownloadedPage(
            Document document,
            IDictionary<string, Element> localByJalnotiaId,
            IEnumerable<JalnotiaCloudOpeningDto> remoteRows)
        {
            JalnotiaCloudSyncResult result = new JalnotiaCloudSyncResult();
            List<JalnotiaCloudOpeningDto> rows = remoteRows == null
                ? new List<JalnotiaCloudOpeningDto>()
                : remoteRows.ToList();
            if (rows.Count == 0)
                return result;

            Transaction transaction = new Transaction(document, "JALNOTIA Apply Cloud Updates");
            try
            {
                OpeningChangeMonitor.BeginInternalUpdate();
                transaction.Start();
                foreach (JalnotiaCloudOpeningDto remote in rows)
                {
                    // Each row adds to Processed and then to exactly one of Missing, Updated or
                    // Skipped, so those three sum to Processed once the page completes.
                    result.Processed++;
                    Element local;
                    if (remote == null || !localByJalnotiaId.TryGetValue(remote.JalnotiaId, out local))
                    {
                        result.Missing++;
                        continue;
                    }

                    string error;
                    bool applied = OpeningLifecycleService.ApplyCloudState(
                        local,
                        remote.Status,
                        remote.Revision,
                        remote.ReviewNote,
                        remote.SubmittedAt,
                        remote.ReviewedAt,
                        out error);
                    // The server revision is stored only when the lifecycle state was applied, so
                    // a skipped row keeps the revision it had before.
                    if (applied)
                    {
                        JalnotiaCloudElementStorage.Write(
                            local,
                            remote.ServerRevision,
                            remote.UpdatedAt);
                        result.Updated++;
                    }
                    else
                    {
                        result.Skipped++;
                        // Only the first 20 skip messages are kept; later skips still count in
                        // Skipped.
                        if (result.Details.Count < 20)
                            result.Details.Add(remote.JalnotiaId + ": " + error);
                    }
                }
                transaction.Commit();
            }
            catch
            {
                // A failure part way through rolls back every element already updated on this page
                // and rethrows, so no result is returned for it.
                if (transaction.HasStarted())
                    transaction.RollBack();
                throw;
            }
            finally
            {
                OpeningChangeMonitor.EndInternalUpdate();
                transaction.Dispose();
            }

            return result;
        }

        internal static Dictionary<string, Element> IndexByJalnotiaId(IEnumerable<Element> elements)
        {
            // Keys ignore case, and when two elements share an opening id the first one seen is
            // kept and later ones are dropped.
            Dictionary<string, Element> result = new Dictionary<string, Element>(StringComparer.OrdinalIgnoreCase);
            if (elements == null)
                return result;
            foreach (Element element in elements)
            {
                OpeningLifecycleRecord record = OpeningLifecycleService.Read(element);
                if (record != null && !string.IsNullOrWhiteSpace(record.OpeningId) && !result.ContainsKey(record.OpeningId))
                    result.Add(record.OpeningId, element);
            }

            return result;
        }

        private static void ParseSize(string value, out double? width, out double? height, out double? diameter)
        {
            width = null;
            height = null;
            diameter = null;
            if (string.IsNullOrWhiteSpace(value))
                return;

            // Picks out numbers such as 200, 12.5 or 12,5 in the order they appear; a comma is
            // read as the decimal point.
            MatchCollection matches = Regex.Matches(value, @"[0-9]+(?:[\.,][0-9]+)?");
            if (matches.Count == 0)
                return;

            double first;
            if (!double.TryParse(matches[0].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out first))
                return;

            // Ø or DIA anywhere in the text makes the first number the diameter, e.g. "Ø150" gives
            // diameter 150 with width and height left null.
            if (value.IndexOf("Ø", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("DIA", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                diameter = first;
                return;
            }

            double second;
            // Otherwise two numbers are needed: "200x100" gives width 200 and height 100, while a
            // lone "200" leaves all three values null.
            if (matches.Count > 1 && double.TryParse(matches[1].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out second))
            {
                width = first;
                height = second;
            }
        }

        private static string ResolveFamilyType(Element element)
        {
            // Family instances report "Family / Type"; other elements fall back to their name or
            // an empty string.
            FamilyInstance instance = element as FamilyInstance;
            if (instance != null && instance.Symbol != null)
                return instance.Symbol.FamilyName + " / " + instance.Symbol.Name;

            return element == null || element.Name == null ? "" : element.Name;
        }
    }
}
