/*
 * Places Revit dimensions that locate JALNOTIA openings from nearby datum references in a plan,
 * section or elevation view. Each new dimension is checked against its native references and value
 * before it is kept, and compatible singles are then merged into chain dimensions. Execute checks
 * the view and the styles, shows the options window and hands over to Create. Create plans every
 * opening under a time limit, creates the missing axes through CreateVerified, runs
 * ConsolidateChains in the same transaction, commits, then arranges and reports.
 * ConsolidateExisting reuses the chain step for single dimensions that already exist, and an
 * Operation carries cancellation checks and stage logging throughout.
 */
namespace JALNOTIA;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

/// <summary>
/// Manual transaction mode lets the command open its own transactions and subtransactions. Manual
/// regeneration is why every creation or deletion below is followed by an explicit doc.Regenerate
/// before anything is re-read.
/// </summary>
[Transaction(TransactionMode.Manual), Regeneration(RegenerationOption.Manual)]
public sealed class JalnotiaOpeningDimensionsCommand : IExternalCommand
{
    /// <summary>
    /// A distance tolerance in model feet. It is used directly for model-space comparisons, and
    /// divided by frame.Unit wherever values have been converted to paper millimetres.
    /// </summary>
    private const double Tolerance = 0.00032808398950131233;
    /// <summary>
    /// A wall-clock limit in seconds for each bounded phase: reference planning, creation, chain
    /// consolidation and AttemptBudget.Next. Going over it defers the remaining items to a later
    /// run; it does not fail the command.
    /// </summary>
    private const double PhaseSeconds = 120.0;

    /// <summary>
    /// Rebuilds already placed single JALNOTIA dimensions as chain dimensions. The caller must not
    /// hold an open transaction, because this method starts its own. On success DimensionIds holds
    /// the input ids that were not eligible, the eligible singles that stayed single, and the new
    /// chains. Failures and ineligible inputs are reported through Issues rather than thrown,
    /// except for regeneration failures.
    /// </summary>
    internal static ChainResult ConsolidateExisting(Document doc, View view, IList<ElementId> dimensions,
        Action checkpoint, Action<string> log)
    {
        // A modifiable document means a transaction is already open, and the Transaction started
        // further down could not be started inside it.
        if (doc == null || view == null || dimensions == null || doc.IsModifiable)
        {
            throw new ArgumentException("Consolidate JALNOTIA dimensions outside an active transaction.");
        }

        // Null ids are dropped and duplicates collapse, so the same dimension is never prepared
        // twice.
        var result = new ChainResult
        {
            DimensionIds = dimensions.Where(id => id != null).Distinct().ToList(),
        };
        // With nothing to do, the result comes back with Changed false and no issues.
        if (result.DimensionIds.Count == 0)
        {
            return result;
        }

        // Over 500 ids nothing is attempted at all; every id counts as skipped and the dimensions
        // stay unchanged.
        if (result.DimensionIds.Count > 500)
        {
            result.Skipped = result.DimensionIds.Count;
            result.Issues.Add("Consolidate at most 500 selected JALNOTIA dimensions at a time.");
            return result;
        }

        // This constructor routes Check and Stage to the caller's delegates instead of polling the
        // Escape key and writing to the command log.
        var operation = new Operation(checkpoint, log);
        // Declared outside the try block so that the finally clause can dispose it if preparation
        // throws. It is set to null after its normal disposal so that finally does not dispose it
        // again.
        JalnotiaPhysicalOpeningHosts hostCache = null;
        try
        {
            // This exception is thrown inside the try block, so the general catch turns it into an
            // Issue instead of letting it reach the caller.
            if (doc.IsFamilyDocument || !Supported(view) || view.IsTemporaryHideIsolateActive())
            {
                throw new InvalidOperationException("Use a supported project view with Temporary Hide/Isolate restored.");
            }
            // Unit is model feet per paper millimetre at the view scale. At scale 100 it is 100 /
            // 304.8 ≈ 0.328, so 3.28 ft in the model maps to 10 paper mm. Scale is clamped to at
            // least 1.
            var frame = new Frame
            {
                Origin = DimensionPlaneOrigin(view),
                Right = view.RightDirection.Normalize(),
                Up = view.UpDirection.Normalize(),
                Normal = view.ViewDirection.Normalize(),
                Unit = Math.Max(1, view.Scale) / 304.8,
            };
            // The default settings carry no offsets from an options window. They are used here
            // only to hold the crop limits that each new chain must fit inside.
            var settings = new JalnotiaDimensionLayout.Settings();
            // Can throw for a split crop region; the general catch then records it as an Issue.
            ReadCrop(view, frame, settings);
            // Registry entries are indexed by element id value, so only the requested dimensions
            // are looked up in the loop below.
            var requested = new HashSet<long>(result.DimensionIds.Select(id => id.Value));
            var metadata = JalnotiaDimensionRegistry.Read(doc, view, operation.Check)
                .Where(entry => requested.Contains(entry.Dimension.Id.Value))
                .ToDictionary(entry => entry.Dimension.Id.Value);
            // Read once and stored on every prepared axis, so that the later recheck in
            // CheckDefaultSourceText uses the same ownership snapshot.
            var multiReferenceDimensionIds = ReadMultiReferenceDimensions(doc, view, operation.Check);
            // The host cache resolves opening hosts for TryReadOpeningContext. It must be disposed
            // before the transaction starts.
            hostCache = new JalnotiaPhysicalOpeningHosts(doc, view, operation.Check, operation.Stage);
            var created = new List<CreatedAxis>();
            // This stopwatch limits only the preparation loop. The chain phase gets a fresh one
            // later.
            var phase = Stopwatch.StartNew();
            operation.Stage("chain.existing.begin requested=" + result.DimensionIds.Count);
            foreach (var id in result.DimensionIds)
            {
                operation.Check();
                // Breaking out leaves the remaining ids unprepared. They still count in Skipped,
                // because Skipped is the total minus the prepared count.
                if (phase.Elapsed.TotalSeconds > PhaseSeconds)
                {
                    result.Issues.Add("Existing-chain preparation time limit reached; remaining dimensions were retained.");
                    break;
                }
                // Each dimension is prepared on its own. An ordinary exception skips just that
                // dimension with an Issue, while cancellation and regeneration failures reach the
                // outer handlers.
                try
                {
                    // Only single-member JALNOTIA entries qualify: chains and dimensions from other
                    // sources are never merged again.
                    if (!metadata.TryGetValue(id.Value, out var entry) || !entry.IsJalnotia
                        || entry.IsChain || entry.Members.Count != 1)
                    {
                        operation.Stage("chain.existing.skip id=" + id.Value + " reason=not-single-JALNOTIA-member");
                        continue;
                    }
                    // A null or non-Dimension element is rejected by CanConsolidateSource with its
                    // generic reason.
                    var dimension = doc.GetElement(id) as Dimension;
                    if (!CanConsolidateSource(dimension, view, multiReferenceDimensionIds, out var sourceReason))
                    {
                        result.Issues.Add(id.Value + ": " + sourceReason);
                        operation.Stage("chain.existing.skip id=" + id.Value + " reason=" + LogText(sourceReason));
                        continue;
                    }
                    // The single member's recorded opening UniqueId identifies the opening this
                    // dimension locates.
                    var opening = doc.GetElement(entry.Members[0].OpeningUniqueId);
                    if (opening == null || !OpeningDetectionEngine.IsOpeningElement(opening))
                    {
                        throw new InvalidOperationException("The recorded opening is unavailable.");
                    }
                    // Reads the opening centre and its host context the same way Create does, so a
                    // consolidated chain obeys the same host rules as a newly created one.
                    if (!JalnotiaDimensionReferences.TryReadCenter(opening, out var center, out var reason)
                        || !JalnotiaDimensionReferences.TryReadOpeningContext(opening, center, view,
                            hostCache.TryResolve, out var context, out reason))
                    {
                        throw new InvalidOperationException(reason);
                    }
                    // The dimension must be a straight line lying in the view plane, and its
                    // context must support chains. For wall openings it must also run along the
                    // wall, with a cosine of at least 0.999999 to AlongWall.
                    if (!(dimension.Curve is Line line) || !SupportsChainContext(context)
                        || Math.Abs(line.Direction.Normalize().DotProduct(frame.Normal)) > 1e-6
                        || (!context.FloorMode && Math.Abs(line.Direction.Normalize().DotProduct(context.AlongWall)) < 0.999999))
                    {
                        throw new InvalidOperationException("The dimension is not aligned with its verified host and view plane.");
                    }
                    // The current native references of the dimension, in the order Revit reports
                    // them.
                    var references = dimension.References.Cast<Reference>().ToList();
                    // Expected keys are listed as [datum, centre], so in the returned map the
                    // value 0 marks the datum reference and 1 marks the centre reference.
                    if (!JalnotiaDimensionReferenceIdentity.TryMapStable(doc, new List<string>
                        {
                            entry.DatumStableKey,
                            entry.Members[0].CenterStableKey,
                        }, references, out var map, out reason, operation.Check))
                    {
                        throw new InvalidOperationException(reason);
                    }
                    // Array.IndexOf finds which reference was matched to key 1 (the centre) and
                    // which to key 0 (the datum), whatever order Revit holds them in.
                    var sourceCenter = references[Array.IndexOf(map, 1)];
                    var sourceDatum = references[Array.IndexOf(map, 0)];
                    // The datum is read from the live reference, so its origin and normal reflect
                    // the current model.
                    if (!JalnotiaDimensionReferences.TryReadDatum(doc, view, sourceDatum, out var datum, out reason))
                    {
                        throw new InvalidOperationException(reason);
                    }
                    // At most eight centre references are tried, and they are taken in the datum's
                    // normal direction so that they can be measured along it.
                    var candidates = JalnotiaDimensionReferences.CenterCandidates(opening, center, datum.Normal, view).Take(8).ToList();
                    // Confirms that the stored dimension still measures from this datum to the
                    // current centre before it may join a chain.
                    if (!ExistingAtCenter(entry, center.Point, datum, candidates, doc, frame, out reason))
                    {
                        throw new InvalidOperationException(reason);
                    }
                    // ExistingSource makes CheckDefaultSourceText revalidate the source and test
                    // its text position inside the chain subtransaction. SourceUniqueId detects
                    // whether the element was replaced in the meantime.
                    var axis = new CreatedAxis
                    {
                        Dimension = dimension,
                        SourceId = id,
                        SourceUniqueId = dimension.UniqueId,
                        MultiReferenceDimensionIds = multiReferenceDimensionIds,
                        ExistingSource = true,
                        CenterReference = sourceCenter,
                        DatumReference = sourceDatum,
                        Axis = new AxisWork
                        {
                            Datum = datum,
                            Candidates = candidates,
                            Key = DirectionKey(frame.Direction(datum.Normal)),
                            Existing = entry,
                        },
                        Work = new Work { Opening = opening, Center = center, Context = context },
                    };
                    // Resolves fresh creation references now, before any transaction, so that an
                    // axis whose inputs cannot be reacquired is skipped here rather than failing a
                    // chain.
                    RefreshCreationInputs(doc, view, axis, operation.Check);
                    created.Add(axis);
                }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
                {
                    throw;
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    throw;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    // The opening is left untouched and the message is kept, prefixed with the
                    // dimension id.
                    result.Issues.Add(id.Value + ": " + exception.Message);
                    operation.Stage("chain.existing.skip id=" + id.Value + " reason=" + LogText(exception.Message));
                }
            }
            // Covers ineligible ids, failed preparations and any ids left when the time limit cut
            // the loop short.
            result.Skipped = result.DimensionIds.Count - created.Count;
            // Disposed explicitly before the transaction; setting it to null keeps finally from
            // disposing it again.
            hostCache.Dispose();
            hostCache = null;
            operation.Stage("chain.existing.prepared eligible=" + created.Count + " skipped=" + result.Skipped);
            // A chain needs at least two members, so with fewer eligible sources nothing is
            // changed.
            if (created.Count < 2)
            {
                return result;
            }
            // Records the first Revit error texts and turns errors into a rollback, so a commit
            // failure can report why.
            var failures = new FailedDimensions();
            using (var transaction = new Transaction(doc, "JALNOTIA Consolidate Existing Opening Dimensions"))
            {
                transaction.Start();
                // The failure handling options are installed before any chain is built, so errors
                // raised during commit go through FailedDimensions.
                var options = transaction.GetFailureHandlingOptions();
                options.SetFailuresPreprocessor(failures);
                // Clears the failure messages after a rollback, so a failed conversion does not
                // leave Revit warnings behind.
                options.SetClearAfterRollback(true);
                transaction.SetFailureHandlingOptions(options);
                var chainPhase = Stopwatch.StartNew();
                // 8.0 is passed as the paper-millimetre offset, which ConsolidateChains converts
                // to model feet as its grouping distance.
                var chains = ConsolidateChains(doc, view, frame, settings, 8.0, created, operation,
                    chainPhase, result.Issues, out var chainCount);
                // No lane produced a chain, so the transaction is rolled back and the result keeps
                // Changed false.
                if (chainCount == 0)
                {
                    transaction.RollBack();
                    return result;
                }
                operation.Check();
                // Ids of every prepared source, all of which were offered to ConsolidateChains.
                var eligibleIds = new HashSet<long>(created.Select(source => source.SourceId.Value));
                var ids = result.DimensionIds
                    .Where(id => !eligibleIds.Contains(id.Value))
                    .Concat(chains).ToList();
                // The chain list holds the singles that stayed single plus one id per chain, so
                // subtracting the chain count leaves the unconverted singles. Example: 5 prepared
                // and one 3-member chain gives a list of 3 ids; 5 - (3 - 1) = 3 replaced.
                var replaced = created.Count - (chains.Count - chainCount);
                // A failed commit throws into the general catch, so the result stays unchanged
                // apart from the issue text.
                if (transaction.Commit() != TransactionStatus.Committed)
                {
                    throw new InvalidOperationException("Existing-chain conversion was rolled back. " + failures.Reason);
                }
                // Result fields are set only after a successful commit, so callers never see
                // counts for a rolled-back conversion.
                result.DimensionIds = ids;
                result.Chains = chainCount;
                result.ReplacedSingles = replaced;
                result.Changed = true;
            }
            operation.Stage("chain.existing.end chains=" + result.Chains
                + " replacedSingles=" + result.ReplacedSingles + " finalAnnotations="
                + result.DimensionIds.Count);
            return result;
        }
        catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
        {
            // Regeneration failures are the one kind of exception passed on to the caller.
            throw;
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            // Revit's own cancellation exception is reported through the result. The open
            // transaction is disposed without a commit, so nothing from this run is kept.
            result.Cancelled = true;
            result.Issues.Add("Chain conversion cancelled; uncommitted conversions were rolled back.");
            return result;
        }
        catch (OperationCanceledException)
        {
            result.Cancelled = true;
            result.Issues.Add("Chain conversion cancelled; uncommitted conversions were rolled back.");
            return result;
        }
        catch (Exception exception)
        {
            // Any other failure, including a rejected commit, becomes a single Issue and returns
            // the partly filled result.
            result.Issues.Add(exception.Message);
            return result;
        }
        finally
        {
            // Disposes the host cache only when an exception left it open before the explicit
            // disposal.
            hostCache?.Dispose();
        }
    }
    /// <summary>
    /// Collects the ids of dimensions that belong to multi-reference annotations owned by this
    /// view, so that such dimensions are never deleted during chain conversion.
    /// </summary>
    private static ISet<long> ReadMultiReferenceDimensions(Document doc, View view, Action checkpoint)
    {
        var result = new HashSet<long>();
        var checkedItems = 0;
        using (var collector = new FilteredElementCollector(doc)
            .OfClass(typeof(MultiReferenceAnnotation)).OwnedByView(view.Id))
        {
            foreach (MultiReferenceAnnotation annotation in collector)
            {
                checkpoint?.Invoke();
                // The scan stops with an exception after 5000 annotations. In ConsolidateExisting
                // that becomes an Issue and no dimension is converted.
                if (++checkedItems > 5000)
                {
                    throw new InvalidOperationException(
                        "Multi-reference annotation ownership exceeds the bounded check; existing dimensions were retained.");
                }
                // Null and invalid ids are skipped, so the set holds only real dimension ids.
                var id = annotation.DimensionId;
                if (id != null && id != ElementId.InvalidElementId)
                {
                    result.Add(id.Value);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Decides whether a single dimension can be deleted and replaced by a chain without losing
    /// anything attached to it. On false, reason names the first failed check group.
    /// </summary>
    private static bool CanConsolidateSource(Dimension dimension, View view,
        ISet<long> multiReferenceDimensionIds, out string reason)
    {
        // The generic reason covers every condition in the first check, for example a pinned
        // dimension, a grouped one, or one owned by another user.
        reason = "The source dimension is unavailable or constrained.";
        // Besides state and ownership checks, NumberOfSegments must be 0 and exactly two
        // references are required, so only two-reference single-segment dimensions qualify. A
        // workshared element owned by another user cannot be deleted here.
        if (dimension == null || !dimension.IsValidObject || !dimension.IsValid
            || !dimension.AreReferencesAvailable || dimension.OwnerViewId != view.Id
            || dimension.IsHidden(view) || dimension.Pinned
            || dimension.GroupId != ElementId.InvalidElementId
            || multiReferenceDimensionIds == null
            || multiReferenceDimensionIds.Contains(dimension.Id.Value)
            || dimension.IsLocked || dimension.NumberOfSegments != 0
            || dimension.References.Size != 2
            || !dimension.Value.HasValue || !dimension.IsTextPositionAdjustable()
            || dimension.Document.IsWorkshared
                && WorksharingUtils.GetCheckoutStatus(dimension.Document, dimension.Id) == CheckoutStatus.OwnedByOtherUser)
        {
            return false;
        }
        // Any text override, prefix, suffix, or above or below text would be lost in the chain, so
        // the single is kept.
        if (!string.IsNullOrEmpty(dimension.ValueOverride) || !string.IsNullOrEmpty(dimension.Prefix)
            || !string.IsNullOrEmpty(dimension.Suffix) || !string.IsNullOrEmpty(dimension.Above)
            || !string.IsNullOrEmpty(dimension.Below))
        {
            reason = "Customized dimension text was retained.";
            return false;
        }
        // The command's own extensible storage schema. Data under it is expected on a JALNOTIA
        // dimension and does not block conversion.
        var ownSchema = new Guid("A904DB1B-8744-4EDE-91A1-8B43BEDA3AD7");
        // Data under any other schema belongs to another feature and would be deleted with the
        // element.
        if (dimension.GetEntitySchemaGuids().Any(guid => guid != ownSchema))
        {
            reason = "Dimension metadata from another feature was retained.";
            return false;
        }

        // Parameters without a value are ignored. The custom-parameter check runs before the
        // read-only skip, so even read-only custom parameters block conversion.
        foreach (Parameter parameter in dimension.Parameters)
        {
            if (!parameter.HasValue)
            {
                continue;
            }

            // Built-in Revit parameters have negative ids, so a positive id or a shared parameter
            // means a project or shared parameter that the chain would not carry.
            if (parameter.Id.Value > 0 || parameter.IsShared)
            {
                reason = "Custom instance parameters were retained.";
                return false;
            }
            // The remaining read-only built-in parameters cannot have been set by a user and are
            // not compared.
            if (parameter.IsReadOnly)
            {
                continue;
            }
            #pragma warning disable CS0618
            // The obsolete-API warning is suppressed around this comparison only. A non-empty
            // Comments or Mark value is user data on this element and blocks conversion.
            if ((parameter.Id.Value == (long)BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS
                || parameter.Id.Value == (long)BuiltInParameter.ALL_MODEL_MARK)
                && !string.IsNullOrEmpty(parameter.AsString()))
            {
                #pragma warning restore CS0618
                reason = "Dimension comments or mark were retained.";
                return false;
            }
        }
        // Per-element overrides would be lost with the element. The settings object is disposable,
        // so it is released after the check.
        using (var graphics = view.GetElementOverrides(dimension.Id))
        {
            if (HasGraphicOverrides(graphics))
            {
                reason = "Per-element dimension graphic overrides were retained.";
                return false;
            }
        }

        // The last check is the style profile. Its result and reason become the method's result.
        var settings = new JalnotiaDimensionLayout.Settings();
        return JalnotiaDimensionStyleProfile.Configure(dimension.DimensionType, settings, out reason);
    }

    /// <summary>
    /// Runs inside a chain's subtransaction before the chain is created. It revalidates existing
    /// sources, resets their text, and rejects any source whose text moves on reset, because a move
    /// shows that the text had been placed by hand.
    /// </summary>
    private static void CheckDefaultSourceText(Document doc, View view,
        IList<CreatedAxis> sources, Action checkpoint)
    {
        var placements = new Dictionary<long, XYZ>();
        // Resolve every source and ask Revit to discard source-local text offsets
        // in one document recalculation, before creating the chain.
        foreach (var source in sources)
        {
            // Each source is reloaded by id and must keep its UniqueId; otherwise the element was
            // replaced since preparation.
            checkpoint?.Invoke();
            if (!(doc.GetElement(source.SourceId) is Dimension dimension)
                || dimension.UniqueId != source.SourceUniqueId)
            {
                throw new InvalidOperationException("A source dimension identity changed before conversion.");
            }
            source.Dimension = dimension;
            // Only sources that existed before this run are revalidated and reset. Dimensions
            // created in this run keep their text as created.
            if (source.ExistingSource)
            {
                if (!CanConsolidateSource(dimension, view, source.MultiReferenceDimensionIds,
                    out var sourceReason))
                {
                    throw new InvalidOperationException(sourceReason);
                }
                // The current text position is stored before the reset, so the second loop can
                // tell whether the reset moved it.
                placements.Add(source.SourceId.Value, dimension.TextPosition);
                dimension.ResetTextPosition();
            }
        }

        // Regeneration is needed only when some text was reset.
        if (placements.Count > 0)
        {
            doc.Regenerate();
        }

        // Reacquire every input after the single recalculation.
        foreach (var source in sources)
        {
            checkpoint?.Invoke();
            // The regeneration can invalidate earlier element handles, so each dimension is
            // fetched again.
            source.Dimension = doc.GetElement(source.SourceId) as Dimension;
            if (source.Dimension == null || source.Dimension.UniqueId != source.SourceUniqueId)
            {
                throw new InvalidOperationException("A source dimension identity changed during text verification.");
            }
            // If the reset moved the text by more than the tolerance, the text had a manual
            // position that the chain would lose, so the subtransaction is abandoned.
            if (placements.TryGetValue(source.SourceId.Value, out var placement)
                && source.Dimension.TextPosition.DistanceTo(placement) > Tolerance)
            {
                throw new InvalidOperationException("Manually adjusted dimension text was retained.");
            }
            // References taken before the regeneration may be stale, so the creation inputs are
            // resolved again from the reloaded dimension.
            RefreshCreationInputs(doc, view, source, checkpoint);
        }
    }

    /// <summary>
    /// Resolves fresh geometry references that NewDimension can use for the source's centre and
    /// datum, and maps them back to the source's verified references. Throws if either cannot be
    /// reacquired or the two end up on the same reference.
    /// </summary>
    private static void RefreshCreationInputs(Document doc, View view,
        CreatedAxis source, Action checkpoint)
    {
        var references = source.Dimension.References.Cast<Reference>().ToList();
        // Maps the centre's stable key to its opening UniqueId, as input to the fresh reference
        // resolution.
        var stableInputs = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { JalnotiaDimensionRegistry.Stable(doc, source.CenterReference), source.Work.Opening.UniqueId },
        };
        // TryResolve produces fresh inputs along the datum normal. TryMap then pairs each fresh
        // input with the dimension's current reference that has the same identity.
        if (!JalnotiaDimensionCreationReferences.TryResolve(doc, view, references, stableInputs,
                source.Axis.Datum.Normal, out var freshInputs, out var reason, checkpoint, false)
            || !JalnotiaDimensionReferenceIdentity.TryMap(doc, references, freshInputs, out var map,
                out reason, checkpoint))
        {
            throw new InvalidOperationException("Fresh chain inputs could not be reacquired: " + reason);
        }

        // The stored centre and datum are located among the current references by identity, not by
        // position.
        var centerIndex = references.FindIndex(reference =>
            JalnotiaDimensionReferenceIdentity.Equal(doc, reference, source.CenterReference));
        var datumIndex = references.FindIndex(reference =>
            JalnotiaDimensionReferenceIdentity.Equal(doc, reference, source.DatumReference));
        // Both must be found, and on different references, or the centre–datum assignment cannot
        // be trusted.
        if (centerIndex < 0 || datumIndex < 0 || centerIndex == datumIndex)
        {
            throw new InvalidOperationException("Fresh chain inputs lost their source centre/datum assignment.");
        }

        // The stored references are replaced by the current instances, so later identity checks
        // compare against live references.
        source.CenterReference = references[centerIndex];
        source.DatumReference = references[datumIndex];
        // The fresh input whose mapped index equals the centre's index in the current references
        // becomes the centre reference used to build the chain.
        source.CreationCenterReference = freshInputs[Array.IndexOf(map, centerIndex)];
        source.CreationDatumReference = freshInputs[Array.IndexOf(map, datumIndex)];
    }

    /// <summary>
    /// Refuses to delete an existing single if the chain would not reproduce its leader setting and
    /// every writable parameter that has a value. Throwing here rolls the chain's subtransaction
    /// back and keeps the singles.
    /// </summary>
    private static void VerifySourceInstanceSettings(Dimension chain, IList<CreatedAxis> sources, Action checkpoint)
    {
        // Only dimensions that existed before this run are compared; singles created in the same
        // run carry no user settings yet.
        foreach (var source in sources.Where(item => item.ExistingSource))
        {
            checkpoint?.Invoke();
            if (!(chain.Document.GetElement(source.SourceId) is Dimension existing)
                || existing.UniqueId != source.SourceUniqueId)
            {
                throw new InvalidOperationException("The source annotation changed before its settings could be preserved.");
            }
            // A different leader setting would change how the measurement is drawn.
            if (existing.HasLeader != chain.HasLeader)
            {
                throw new InvalidOperationException("Existing dimension leader settings differ from the chain; singles were retained.");
            }
            // Parameters are paired with the chain's by definition, and their values are compared
            // according to storage type.
            foreach (Parameter sourceParameter in existing.Parameters)
            {
                checkpoint?.Invoke();
                if (sourceParameter.IsReadOnly || !sourceParameter.HasValue)
                {
                    continue;
                }
                // A missing parameter on the chain, or a different storage type, counts as a
                // mismatch.
                var targetParameter = chain.get_Parameter(sourceParameter.Definition);
                var same = targetParameter != null && targetParameter.StorageType == sourceParameter.StorageType;
                if (same)
                {
                    if (sourceParameter.StorageType == StorageType.String)
                    {
                        // Null strings count as empty, so an empty value and a null value match.
                        same = string.Equals(sourceParameter.AsString() ?? "", targetParameter.AsString() ?? "", StringComparison.Ordinal);
                    }
                    else if (sourceParameter.StorageType == StorageType.Integer)
                    {
                        same = sourceParameter.AsInteger() == targetParameter.AsInteger();
                    }
                    else if (sourceParameter.StorageType == StorageType.ElementId)
                    {
                        same = sourceParameter.AsElementId().Equals(targetParameter.AsElementId());
                    }
                    else if (sourceParameter.StorageType == StorageType.Double)
                    {
                        // Doubles match within 1e-9. Storage types not listed here count as
                        // matching once their types agree.
                        same = Math.Abs(sourceParameter.AsDouble() - targetParameter.AsDouble()) <= 1e-9;
                    }
                }
                if (!same)
                {
                    throw new InvalidOperationException("Existing instance setting cannot be merged into this chain: "
                        + sourceParameter.Definition.Name + ". Singles were retained.");
                }
            }
        }
    }

    /// <summary>
    /// Reports any difference from a freshly constructed OverrideGraphicSettings, that is, any
    /// per-element graphic override on the dimension.
    /// </summary>
    private static bool HasGraphicOverrides(OverrideGraphicSettings value)
    {
        // The defaults object is disposable and lives only for this comparison.
        using (var defaults = new OverrideGraphicSettings())
        {
            return !value.CutBackgroundPatternId.Equals(defaults.CutBackgroundPatternId)
                || !value.CutForegroundPatternId.Equals(defaults.CutForegroundPatternId)
                || !value.SurfaceBackgroundPatternId.Equals(defaults.SurfaceBackgroundPatternId)
                || !value.SurfaceForegroundPatternId.Equals(defaults.SurfaceForegroundPatternId)
                || !value.CutLinePatternId.Equals(defaults.CutLinePatternId)
                || !value.ProjectionLinePatternId.Equals(defaults.ProjectionLinePatternId)
                || !SameColor(value.CutBackgroundPatternColor, defaults.CutBackgroundPatternColor)
                || !SameColor(value.CutForegroundPatternColor, defaults.CutForegroundPatternColor)
                || !SameColor(value.SurfaceBackgroundPatternColor, defaults.SurfaceBackgroundPatternColor)
                || !SameColor(value.SurfaceForegroundPatternColor, defaults.SurfaceForegroundPatternColor)
                || !SameColor(value.CutLineColor, defaults.CutLineColor)
                || !SameColor(value.ProjectionLineColor, defaults.ProjectionLineColor)
                || value.CutLineWeight != defaults.CutLineWeight
                || value.ProjectionLineWeight != defaults.ProjectionLineWeight
                || value.Transparency != defaults.Transparency
                || value.Halftone != defaults.Halftone
                || value.DetailLevel != defaults.DetailLevel
                || value.IsCutBackgroundPatternVisible != defaults.IsCutBackgroundPatternVisible
                || value.IsCutForegroundPatternVisible != defaults.IsCutForegroundPatternVisible
                || value.IsSurfaceBackgroundPatternVisible != defaults.IsSurfaceBackgroundPatternVisible
                || value.IsSurfaceForegroundPatternVisible != defaults.IsSurfaceForegroundPatternVisible;
        }
    }

    /// <summary>
    /// Two invalid colours count as equal. A valid colour never equals an invalid one, and valid
    /// colours are compared by red, green and blue.
    /// </summary>
    private static bool SameColor(Color a, Color b)
    {
        return a.IsValid == b.IsValid && (!a.IsValid || (a.Red == b.Red && a.Green == b.Green && a.Blue == b.Blue));
    }

    /// <summary>
    /// The Revit entry point. It checks editing rights and the view, collects openings and
    /// compatible styles, shows the options window, and delegates the work to Create. Whenever the
    /// first transaction has committed, every catch returns Succeeded, so dimensions already saved
    /// are reported as a success even if arrangement or reporting fails.
    /// </summary>
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        // This constructor makes Check poll the Escape key while the Revit main window is in the
        // foreground.
        var operation = new Operation(data.Application.MainWindowHandle);
        operation.Stage("automatic.start");
        // Passed by reference into Create and set once the creation transaction commits, so each
        // catch can tell whether changes were saved.
        var committed = false;
        HashSet<long> selected = null;
        Document doc = null;
        JalnotiaDimensionOptions options = null;
        // Held here so the finally clause can dispose the cache Create allocates if Create throws
        // before disposing it.
        JalnotiaPhysicalOpeningHosts hostCache = null;
        try
        {
            // A failed edit check shows its message and cancels before anything is read.
            if (!ModelDisciplineWorkflow.CanEdit(data.Application, out message))
            {
                TaskDialog.Show("JALNOTIA - Automatic Dimensions", message);
                return Result.Cancelled;
            }

            var uiDocument = data.Application.ActiveUIDocument;
            doc = uiDocument.Document;
            var view = uiDocument.ActiveView;
            if (!Supported(view))
            {
                return Explain("Open a plan, reflected ceiling plan, section or elevation.");
            }
            if (view.IsTemporaryHideIsolateActive())
            {
                return Explain("Restore Temporary Hide/Isolate before creating dimensions.");
            }
            // Dimensions created in a view that hides the category could not be checked for
            // visible bounds.
            if (view.GetCategoryHidden(new ElementId(BuiltInCategory.OST_Dimensions)))
            {
                return Explain("Dimensions are hidden in this view. Enable their visibility before running this command.");
            }

            operation.Stage("collect-openings.begin");
            // Sorted by element id, so openings are processed in a repeatable order and
            // time-limited runs defer the same tail.
            var targets = OpeningHostViewCollector.Collect(doc, view)
                .OrderBy(element => element.Id.Value).ToList();
            // Computed before the window opens, so the window can show how many of the targets are
            // selected.
            selected = SelectedOpeningIds(uiDocument, doc);
            operation.Stage("collect-openings.end count=" + targets.Count);
            if (targets.Count == 0)
            {
                return Explain("No JALNOTIA openings were found in this view.");
            }

            var styles = new List<DimensionType>();
            var issue = "No readable linear dimension styles were found.";
            // Every DimensionType is profiled, in name order. issue is overwritten on each call,
            // so after the loop it holds the reason from the last style checked.
            foreach (DimensionType candidate in new FilteredElementCollector(doc)
                         .OfClass(typeof(DimensionType))
                         .Cast<DimensionType>()
                         .OrderBy(type => type.Name))
            {
                operation.Check();
                #pragma warning disable CS0618
                // Only linear styles that JalnotiaDimensionStyleProfile accepts are offered. The
                // obsolete StyleType warning is suppressed only around this check.
                if (candidate.StyleType == DimensionStyleType.Linear
                    && JalnotiaDimensionStyleProfile.Configure(candidate, new JalnotiaDimensionLayout.Settings(), out issue))
                {
                    styles.Add(candidate);
                }
                #pragma warning restore CS0618
            }
            if (styles.Count == 0)
            {
                return Explain("No compatible dimension style is available. Use a continuous linear style with Gap to Element witnesses and no alternate units.\n" + issue);
            }
            // The project's default linear type is passed to the options window.
            var defaultStyle = doc.GetElement(doc.GetDefaultElementTypeId(ElementTypeGroup.LinearDimensionType)) as DimensionType;

            var optionsWindow = new JalnotiaDimensionOptionsWindow(styles,
                targets.Count(element => selected.Contains(element.Id.Value)),
                targets.Count, defaultStyle);
            // Setting the owner parents the WPF window to Revit's main window.
            new WindowInteropHelper(optionsWindow).Owner = data.Application.MainWindowHandle;
            if (optionsWindow.ShowDialog() != true)
            {
                return Result.Cancelled;
            }
            // Options are read only after the user accepts the window.
            options = optionsWindow.Options;
            return Create(uiDocument, targets, selected, options, operation, ref committed, ref hostCache);
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            // Revit's cancellation exception shows a dialog only when something was committed.
            operation.Stage("cancelled committed=" + committed);
            if (committed)
            {
                TaskDialog.Show("JALNOTIA - Automatic Dimensions", "Verified dimensions were retained. Arrangement was cancelled and can be run again.");
            }
            return committed ? Result.Succeeded : Result.Cancelled;
        }
        catch (OperationCanceledException cancelled)
        {
            operation.Stage("cancelled");
            // The command's own cancellation, from Escape, always shows a dialog. Its wording
            // depends on whether the creation transaction had committed.
            TaskDialog.Show("JALNOTIA - Automatic Dimensions", cancelled.Message + (committed
                ? "\nVerified dimensions were retained. Arrangement can be run again."
                : "\nThe current creation operation was rolled back."));
            return committed ? Result.Succeeded : Result.Cancelled;
        }
        catch (Autodesk.Revit.Exceptions.RegenerationFailedException exception)
        {
            // When nothing was committed, the message is returned to Revit through the ref
            // parameter together with Failed, and no dialog is shown here.
            message = committed
                ? "Verified dimensions were saved. Revit could not regenerate the arrangement; its current operation was aborted."
                : "Revit could not regenerate the dimensions. The creation operation was aborted.";
            JalnotiaLogService.Error("OpeningDimensionsRegeneration", exception);
            if (committed)
            {
                TaskDialog.Show("JALNOTIA - Automatic Dimensions", message);
            }
            return committed ? Result.Succeeded : Result.Failed;
        }
        catch (Exception exception)
        {
            // Any other failure is logged and shown, with text chosen by whether creation had
            // already committed.
            message = exception.Message;
            JalnotiaLogService.Error("OpeningDimensions", exception);
            TaskDialog.Show("JALNOTIA - Automatic Dimensions", (committed
                ? "Verified dimensions were saved, but arrangement or reporting did not finish.\n"
                : "The dimension operation failed. Uncommitted changes were rolled back.\n")
                + exception.Message);
            return committed ? Result.Succeeded : Result.Failed;
        }
        finally
        {
            // Runs on every exit path, so the host cache is released even after an exception.
            hostCache?.Dispose();
            operation.Stage("command-return");
        }
    }

    /// <summary>
    /// The work after the options window in Execute, with what the window returned. Execute
    /// handles its failures, so committed and hostCache are Execute's own.
    /// </summary>
    internal static Result Create(UIDocument uiDocument, List<Element> targets, HashSet<long> selected,
        JalnotiaDimensionOptions options, Operation operation, ref bool committed, ref JalnotiaPhysicalOpeningHosts hostCache)
    {
            // The view passed to Create is the active view, the same one Execute checked.
            var doc = uiDocument.Document;
            var view = uiDocument.ActiveView;
            // With SelectedOnly, only targets whose ids were in the selection are processed. The
            // full target list still feeds IndexExisting.
            var queue = targets.Where(element => !options.SelectedOnly || selected.Contains(element.Id.Value)).ToList();
            // The same paper frame as ConsolidateExisting: Point converts model points to paper
            // millimetres at the view scale.
            var frame = new Frame
            {
                Origin = DimensionPlaneOrigin(view),
                Right = view.RightDirection.Normalize(),
                Up = view.UpDirection.Normalize(),
                Normal = view.ViewDirection.Normalize(),
                Unit = Math.Max(1, view.Scale) / 304.8,
            };
            // The maximum offset is at least 50 paper mm and otherwise the chosen offset plus 40.
            // An offset of 10 gives a maximum of 50; an offset of 20 gives 60.
            var settings = new JalnotiaDimensionLayout.Settings
            {
                MinOffsetMm = options.OffsetMm,
                MaxOffsetMm = Math.Max(50.0, options.OffsetMm + 40.0),
                Checkpoint = operation.Check,
            };
            // Reads text and witness measurements from the chosen style into the settings. A style
            // that no longer qualifies stops the run with an explanation.
            if (!JalnotiaDimensionStyleProfile.Configure(doc.GetElement(options.DimensionTypeId) as DimensionType, settings, out var styleIssue))
            {
                return Explain(styleIssue);
            }
            // May throw for a split crop, which Execute reports as a failure before any
            // transaction opens.
            ReadCrop(view, frame, settings);
            LogLayoutConfiguration(operation, view, frame, doc.GetElement(options.DimensionTypeId) as DimensionType, settings);
            operation.Stage("collect-dimensions.begin");
            // All registry dimensions in the view. They are indexed against the full target list,
            // so dimensions of unselected openings are still recognised.
            var dimensions = JalnotiaDimensionRegistry.Read(doc, view, operation.Check);
            var exact = IndexExisting(targets, dimensions, operation);
            // Searches for datum references near each opening. It lives until the method returns
            // and is not disposed here.
            var nearby = new JalnotiaNearbyDimensionDatums(doc, view, operation.Check, operation.Stage);
            // Assigned through the ref parameter, so Execute's finally clause can dispose it if
            // this method throws.
            hostCache = new JalnotiaPhysicalOpeningHosts(doc, view, operation.Check, operation.Stage);
            var work = new List<Work>();
            var issues = new List<string>();
            var notices = new List<string>();
            var deferred = 0;
            var complete = 0;
            var existingCount = 0;
            // UniqueIds of floor openings with only one verified direction. Entries are removed
            // when a later step completes the opening.
            var pendingReview = new HashSet<string>(StringComparer.Ordinal);
            // Caches chain verification by dimension id, so a chain shared by several openings is
            // verified only once per run.
            var chainChecks = new Dictionary<long, ChainCheck>();
            // Limits the planning loop; the creation loop restarts the same stopwatch.
            var phase = Stopwatch.StartNew();
            operation.Stage("automatic-references.begin targets=" + queue.Count);
            for (var index = 0; index < queue.Count; index++)
            {
                operation.Check();
                // When time runs out, all unplanned openings are counted as deferred for another
                // run.
                if (phase.Elapsed.TotalSeconds > PhaseSeconds)
                {
                    deferred += queue.Count - index;
                    break;
                }
                var opening = queue[index];
                // An opening whose centre or host context cannot be read is reported and not
                // planned.
                if (!JalnotiaDimensionReferences.TryReadCenter(opening, out var center, out var reason)
                    || !JalnotiaDimensionReferences.TryReadOpeningContext(opening, center, view,
                        hostCache.TryResolve, out var context, out reason))
                {
                    Issue(issues, opening, reason);
                    continue;
                }
                // Openings with no indexed dimension get an empty list, so ReadRetainedAxes simply
                // finds nothing retained.
                if (!exact.TryGetValue(opening.UniqueId, out var retained))
                {
                    retained = new List<JalnotiaDimensionRegistry.Entry>();
                }
                // Any existing dimension owned by this opening that no longer verifies makes the
                // opening an issue instead of producing duplicates.
                if (!ReadRetainedAxes(doc, view, frame, opening, center, context, retained,
                    operation, chainChecks, out var retainedAxes, out reason))
                {
                    Issue(issues, opening, reason);
                    continue;
                }
                // Wall openings need one along-wall axis and floor openings need two perpendicular
                // axes.
                var axisCount = context.FloorMode ? 2 : 1;
                existingCount += retainedAxes.Count;
                // A floor opening with one retained direction is marked partial until the second
                // is verified.
                if (context.FloorMode && retainedAxes.Count == 1)
                {
                    pendingReview.Add(opening.UniqueId);
                }
                // Already fully located openings are counted as complete and need no datum search.
                if (retainedAxes.Count == axisCount)
                {
                    complete++;
                    continue;
                }
                // The nearby search can return candidates together with a reason. The reason is
                // kept as a notice rather than an issue.
                var candidates = nearby.Find(opening, center, context, out reason)
                    .ToList();
                if (!string.IsNullOrEmpty(reason))
                {
                    notices.Add(opening.Id.Value + ": " + reason);
                }
                foreach (var retainedAxis in retainedAxes)
                {
                    // Keep the single verified representative of that line
                    // instead of offering a second dimension over its inputs.
                    candidates.RemoveAll(datum => JalnotiaDimensionReferenceIdentity.Equal(
                        doc, datum.Reference, retainedAxis.Datum.Reference));
                    // Proximity of a retained datum is its perpendicular model distance from the
                    // opening centre along the datum normal.
                    retainedAxis.Datum.Proximity = Math.Abs(
                        (center.Point - retainedAxis.Datum.Origin).DotProduct(retainedAxis.Datum.Normal));
                    candidates.Add(retainedAxis.Datum);
                }
                // Keeps the first datum for each stable key, so duplicate finds do not become
                // separate policy candidates.
                var directionDatums = candidates
                    .GroupBy(datum => datum.StableKey, StringComparer.Ordinal)
                    .Select(group => group.First())
                    .ToDictionary(datum => datum.StableKey, StringComparer.Ordinal);
                // Floor openings have no along-wall direction, so a default point is passed and
                // FloorMode tells the policy to ignore it.
                var along = context.FloorMode
                    ? default(JalnotiaDimensionLayout.Point2)
                    : frame.Direction(context.AlongWall);
                // Distances go to the policy in millimetres; SignedDistanceMm keeps the side of
                // the datum the centre lies on. RequiredExistingKeys asks the policy to keep the
                // retained datums in its plans.
                var policy = JalnotiaAutomaticDatumPolicy.Select(
                    directionDatums.Values.Select(datum => new JalnotiaAutomaticDatumPolicy.Candidate
                    {
                        StableKey = datum.StableKey,
                        PhysicalSourceKey = datum.PhysicalSourceKey ?? "",
                        NormalX = frame.Direction(datum.Normal).X,
                        NormalY = frame.Direction(datum.Normal).Y,
                        SignedDistanceMm = (center.Point - datum.Origin)
                            .DotProduct(datum.Normal) * 304.8,
                        ProximityMm = datum.Proximity * 304.8,
                    }),
                    new JalnotiaAutomaticDatumPolicy.Settings
                    {
                        FloorMode = context.FloorMode,
                        AlongWallX = along.X,
                        AlongWallY = along.Y,
                        Checkpoint = operation.Check,
                        RequiredExistingKeys = retainedAxes.Select(axis => axis.Datum.StableKey).ToList(),
                    });
                // A wall opening with no plan is an issue. The candidate search reason is used
                // when no candidates were found, otherwise the policy's reason. Floor openings go
                // on to the fallback below.
                if (policy.Plans.Count == 0 && !context.FloorMode)
                {
                    Issue(issues, opening, candidates.Count == 0 && !string.IsNullOrEmpty(reason)
                        ? reason : policy.Reason);
                    continue;
                }
                // A truncated policy search is only a notice; the plans it did return are still
                // used.
                if (policy.Truncated)
                {
                    notices.Add(opening.Id.Value + ": " + policy.Reason);
                }
                // Each policy plan becomes a list of AxisWork. A datum without usable centre
                // references is dropped from its plan, and its reason is kept for reporting.
                var plans = new List<List<AxisWork>>();
                foreach (var policyPlan in policy.Plans)
                {
                    operation.Check();
                    var plan = new List<AxisWork>();
                    foreach (var candidateDatum in policyPlan.Candidates)
                    {
                        operation.Check();
                        // Candidate stable keys come from directionDatums, so this lookup always
                        // finds the datum.
                        var datum = directionDatums[candidateDatum.StableKey];
                        // A retained axis is reused as it is, so it is not re-created or
                        // re-verified.
                        var retainedMatch = retainedAxes.FirstOrDefault(axis => JalnotiaDimensionReferenceIdentity
                            .Equal(doc, axis.Datum.Reference, datum.Reference));
                        if (retainedMatch != null)
                        {
                            plan.Add(retainedMatch);
                            continue;
                        }
                        // The direction key also ties the axis to the registry entry that owns it.
                        var key = DirectionKey(frame.Direction(datum.Normal));
                        var alternatives = JalnotiaDimensionReferences.CenterCandidates(opening, center, datum.Normal, view)
                            .Take(8).ToList();
                        // With no centre reference in this direction, the datum is skipped but the
                        // rest of the plan is still built.
                        if (alternatives.Count == 0)
                        {
                            reason = "No native centre reference can be dimensioned in the automatically selected direction.";
                            continue;
                        }
                        // Finds an existing registry dimension that already measures this opening
                        // from this datum.
                        var owned = JalnotiaDimensionRegistry.Match(retained, opening, datum.StableKey,
                            alternatives.Select(reference => JalnotiaDimensionRegistry.Stable(doc, reference)), key, operation.Check);
                        // An owned dimension that no longer verifies the centre stops the plan
                        // here; the datums already added are kept.
                        if (owned != null && !ExistingAtCenter(owned, center.Point, datum, alternatives,
                            doc, frame, out reason))
                        {
                            reason = "An existing dimension needs review; its native references do not verify the current centre.";
                            break;
                        }
                        plan.Add(new AxisWork { Datum = datum, Candidates = alternatives, Key = key, Existing = owned });
                    }
                    // Empty plans are discarded.
                    if (plan.Count > 0)
                    {
                        plans.Add(plan);
                    }
                }
                // A plan whose required axes are all already covered by existing dimensions means
                // nothing has to be created.
                var best = plans.FirstOrDefault(plan => plan.Count == axisCount
                    && plan.All(axis => axis.Existing != null));
                if (best != null)
                {
                    complete++;
                    pendingReview.Remove(opening.UniqueId);
                    // Adds the owned axes found in this plan, beyond those counted by
                    // ReadRetainedAxes, to the existing-measurement total.
                    existingCount += best.Count - retainedAxes.Count;
                    continue;
                }
                // Drops plans with nothing new to create, then removes duplicates: plans with the
                // same set of datum keys, in any order, collapse to the first.
                plans = plans.Where(plan => plan.Any(axis => axis.Existing == null))
                    .GroupBy(plan => string.Join("|", plan.Select(axis => axis.Datum.StableKey)
                        .OrderBy(stableKey => stableKey, StringComparer.Ordinal)), StringComparer.Ordinal)
                    .Select(group => group.First()).ToList();
                // For a floor opening without a full two-axis plan, up to six single-axis fallback
                // plans are added from the 80 nearest datums. Datums already used, datums through
                // the centre and datums not perpendicular to every retained axis are skipped.
                if (context.FloorMode && !plans.Any(plan => plan.Count == axisCount))
                {
                    foreach (var datum in directionDatums.Values
                        .OrderBy(datum => datum.Proximity)
                        .ThenBy(datum => Math.Abs((center.Point - datum.Origin).DotProduct(datum.Normal)))
                        .ThenBy(datum => datum.StableKey, StringComparer.Ordinal)
                        .Take(80))
                    {
                        operation.Check();
                        // Stops once six plans exist in total, counting those from the policy.
                        if (plans.Count >= 6)
                        {
                            break;
                        }
                        // A datum at zero distance from the centre would measure nothing, and a
                        // datum not perpendicular to a retained axis could not form the second
                        // floor direction.
                        if (plans.Any(plan => plan.Any(axis => axis.Datum.StableKey == datum.StableKey))
                            || Math.Abs((center.Point - datum.Origin).DotProduct(datum.Normal)) <= Tolerance
                            || retainedAxes.Any(axis =>
                                Math.Abs(axis.Datum.Normal.DotProduct(datum.Normal)) > 1e-6))
                        {
                            continue;
                        }
                        // Each fallback datum needs its own centre references in its own normal
                        // direction.
                        var alternatives = JalnotiaDimensionReferences.CenterCandidates(opening, center, datum.Normal, view)
                            .Take(8).ToList();
                        if (alternatives.Count > 0)
                        {
                            plans.Add(new List<AxisWork>
                            {
                                new AxisWork
                                {
                                    Datum = datum,
                                    Candidates = alternatives,
                                    Key = DirectionKey(frame.Direction(datum.Normal)),
                                },
                            });
                        }
                    }
                }
                // With no plan left, the last reason recorded during planning explains the issue.
                if (plans.Count == 0)
                {
                    Issue(issues, opening, reason);
                    continue;
                }
                // View bounds are preferred; model bounds are used when the view gives none, and
                // with neither the Work has no bounds.
                var bounds = opening.get_BoundingBox(view) ?? opening.get_BoundingBox(null);
                work.Add(new Work
                {
                    Opening = opening, Center = center, Context = context, Plans = plans,
                    Bounds = bounds == null ? (JalnotiaDimensionLayout.Rect2?)null : frame.Box(bounds),
                    Retained = retainedAxes,
                });
                // Logs progress on every 20th opening, counting from the first.
                if (index % 20 == 0)
                {
                    operation.Stage("automatic-references.progress checked=" + (index + 1) + " ready=" + work.Count);
                }
            }
            operation.Stage("automatic-references.end ready=" + work.Count
                + " retained=" + complete + " skipped=" + issues.Count);
            // Disposed before the transaction; set to null so Execute's finally does not dispose
            // it again.
            hostCache.Dispose();
            hostCache = null;
            var created = new List<CreatedAxis>();
            var annotationIds = new List<ElementId>();
            var chainCount = 0;
            // No transaction is opened when no opening needs a new dimension.
            if (work.Count > 0)
            {
                // Captures error texts and forces a rollback, so a failed commit can explain
                // itself.
                var failures = new FailedDimensions();
                using (var transaction = new Transaction(doc, "JALNOTIA Create Opening Dimensions"))
                {
                    transaction.Start();
                    var failureOptions = transaction.GetFailureHandlingOptions();
                    failureOptions.SetFailuresPreprocessor(failures);
                    failureOptions.SetClearAfterRollback(true);
                    transaction.SetFailureHandlingOptions(failureOptions);
                    // The creation phase gets its own full time limit.
                    phase.Restart();
                    for (var index = 0; index < work.Count; index++)
                    {
                        operation.Check();
                        if (phase.Elapsed.TotalSeconds > PhaseSeconds)
                        {
                            deferred += work.Count - index;
                            break;
                        }
                        var item = work[index];
                        // Each opening gets a fresh attempt budget that shares the phase
                        // stopwatch, so both the per-opening and the phase limits apply.
                        var budget = new AttemptBudget { Phase = phase };
                        // Two axes for floor openings and one for walls, matching the planning
                        // step.
                        var requiredAxes = item.Context.FloorMode ? 2 : 1;
                        // Retained axes are registered first, so that only the missing directions
                        // are created.
                        var progress = new JalnotiaDimensionAxisProgress(requiredAxes);
                        foreach (var retainedAxis in item.Retained)
                        {
                            var retainedDirection = frame.Direction(retainedAxis.Datum.Normal);
                            // Retained directions that the tracker cannot accept are an
                            // inconsistency. Throwing aborts the whole transaction through
                            // Execute's handlers.
                            if (!progress.TryAdd(retainedDirection.X, retainedDirection.Y))
                            {
                                throw new InvalidOperationException("Verified existing dimensions have incompatible directions.");
                            }
                        }
                        // The default reason stays only if no attempt reports a more specific one.
                        var itemReason = "No native reference combination could be created and verified.";
                        // Remembered so the log can count how many axes this opening added.
                        var emittedBefore = created.Count;
                        foreach (var plan in item.Plans)
                        {
                            foreach (var axis in plan)
                            {
                                // Once all required directions are present, the remaining axes in
                                // the plan are skipped.
                                if (progress.Complete) break;
                                operation.Check();
                                var axisDirection = frame.Direction(axis.Datum.Normal);
                                // Axes in a direction that is already covered, or that is
                                // incompatible with it, are skipped.
                                if (!progress.CanAdd(axisDirection.X, axisDirection.Y)) continue;
                                // An existing owned axis counts toward the required directions
                                // without creating anything.
                                if (axis.Existing != null)
                                {
                                    progress.TryAdd(axisDirection.X, axisDirection.Y);
                                    continue;
                                }
                                // Each attempt runs in its own subtransaction, so a failed attempt
                                // leaves no element behind. itemReason takes the latest failure
                                // reason.
                                if (CreateVerified(doc, view, item, axis, frame, options.OffsetMm,
                                    options.DimensionTypeId, settings, operation, budget,
                                    out var dimension, out var chosenCenter,
                                    out var datumReference, out var creationCenter, out itemReason))
                                {
                                    // CanAdd succeeded just before, so a failure here means the
                                    // tracker's state changed and the opening cannot be trusted.
                                    if (!progress.TryAdd(axisDirection.X, axisDirection.Y))
                                    {
                                        throw new InvalidOperationException(
                                            "The verified dimension could not be registered in its required direction.");
                                    }
                                    created.Add(new CreatedAxis
                                    {
                                        Work = item, Axis = axis, Dimension = dimension,
                                        CenterReference = chosenCenter, DatumReference = datumReference,
                                        CreationCenterReference = creationCenter,
                                        CreationDatumReference = axis.Datum.Reference,
                                        SourceId = dimension.Id,
                                        SourceUniqueId = dimension.UniqueId,
                                    });
                                }
                            }
                            if (progress.Complete) break;
                        }
                        // A complete opening is counted and leaves the partial list. Otherwise it
                        // becomes an issue, with a partial note when one floor direction was
                        // verified.
                        if (progress.Complete)
                        {
                            complete++;
                            pendingReview.Remove(item.Opening.UniqueId);
                        }
                        else
                        {
                            if (progress.Partial)
                            {
                                pendingReview.Add(item.Opening.UniqueId);
                            }
                            Issue(issues, item.Opening, progress.Partial
                                ? "One floor direction is verified and retained; the second needs review. " + itemReason
                                : itemReason);
                        }
                        operation.Stage("opening.end id=" + item.Opening.Id.Value
                            + " mode=" + (item.Context.FloorMode ? "floor" : "wall")
                            + " verifiedAxes=" + progress.Count
                            + " requiredAxes=" + requiredAxes
                            + " newAxes=" + (created.Count - emittedBefore));
                    }

                    // Nothing was created, so the transaction is rolled back rather than committed
                    // empty.
                    if (created.Count == 0)
                    {
                        transaction.RollBack();
                    }
                    else
                    {
                        // Chains are built inside the open transaction, each in its own
                        // subtransaction. The returned list replaces chained singles with their
                        // chain ids.
                        annotationIds = ConsolidateChains(doc, view, frame, settings, options.OffsetMm,
                            created, operation, Stopwatch.StartNew(), notices, out chainCount);
                        operation.Check();
                        operation.Stage("commit.begin annotations=" + annotationIds.Count
                            + " newMeasurements=" + created.Count + " chains=" + chainCount);
                        // A rejected commit throws with the preprocessor's error text, and
                        // committed stays false.
                        if (transaction.Commit() != TransactionStatus.Committed)
                        {
                            throw new InvalidOperationException("Revit did not commit the dimensions. " + failures.Reason);
                        }
                        // Set right after the commit, so every later failure still returns
                        // Succeeded with the measurements kept.
                        committed = true;
                        operation.Stage("commit.end");
                    }
                }
            }
            // Both counts stay 0 when nothing was committed or arranged.
            var arranged = 0;
            var pendingArrangement = 0;
            // Arrangement runs only after the commit, so problems during arrangement cannot undo
            // the verified measurements.
            if (committed && annotationIds.Count > 0)
            {
                var arrangement = JalnotiaDimensionArrangement.Arrange(doc, view, annotationIds,
                    operation.Check, operation.Stage);
                arranged = arrangement.Arranged;
                // Annotations that still need arranging and those the arrangement skipped are both
                // reported as pending.
                pendingArrangement = arrangement.NeedsArrangement + arrangement.Skipped;
                // The arrangement's id list replaces the created ids, so the report selects what
                // is now in the model.
                annotationIds = arrangement.DimensionIds;
                notices.AddRange(arrangement.Issues);
                if (arrangement.Cancelled)
                {
                    notices.Add("Arrangement was cancelled. Verified dimensions remain in the model.");
                }
            }
            // Issue texts start with the opening id and a colon, as written by Issue. That prefix
            // is parsed back into element ids for the review link; notices are not parsed.
            var reviewKeys = new HashSet<long>();
            foreach (var issueText in issues)
            {
                // A colon at position 0, or a non-numeric prefix, gives no review id.
                var separator = issueText.IndexOf(':');
                if (separator > 0 && long.TryParse(issueText.Substring(0, separator), out var openingKey))
                {
                    reviewKeys.Add(openingKey);
                }
            }

            // Only elements still valid in this run's queue are offered for review.
            var reviewIds = queue
                .Where(element => element.IsValidObject && reviewKeys.Contains(element.Id.Value))
                .Select(element => element.Id).ToList();
            operation.Stage("automatic.service-return complete=" + complete
                + " newDimensions=" + annotationIds.Count + " chains=" + chainCount
                + " arranged=" + arranged + " pendingArrangement=" + pendingArrangement
                + " review=" + reviewIds.Count);
            ShowReport(uiDocument, queue.Count, complete, annotationIds.Count, created.Count,
                chainCount, pendingReview.Count, arranged, pendingArrangement, existingCount,
                deferred, issues, notices, annotationIds, reviewIds);
            // Succeeded when something committed or some opening was already complete; otherwise
            // Cancelled, so an empty run leaves no undo entry.
            return committed || complete > 0 ? Result.Succeeded : Result.Cancelled;
    }

    /// <summary>
    /// Writes one log line with the frame, the style's paper measurements, the limits and the crop
    /// state used for layout, then compares crops when an annotation crop was applied.
    /// </summary>
    private static void LogLayoutConfiguration(Operation operation, View view, Frame frame,
        DimensionType type, JalnotiaDimensionLayout.Settings settings)
    {
        // Reported as "unavailable" when the parameter is missing or not an integer.
        var annotationCrop = view.get_Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE);
        // The integer is formatted with invariant culture, so the log is the same whatever the
        // locale.
        var annotationCropActive = annotationCrop == null || annotationCrop.StorageType != StorageType.Integer
            ? "unavailable" : annotationCrop.AsInteger().ToString(CultureInfo.InvariantCulture);
        operation.Stage("layout.config view=" + view.Id.Value + " viewType=" + view.ViewType
            + " scale=" + view.Scale + " originModelFeet=" + XyzText(frame.Origin)
            + " right=" + XyzText(frame.Right) + " up=" + XyzText(frame.Up)
            + " normal=" + XyzText(frame.Normal) + " feetPerPaperMm=" + Number(frame.Unit)
            + " dimensionType=" + (type == null ? "none" : type.Id.Value.ToString(CultureInfo.InvariantCulture))
            + " dimensionTypeName=" + LogText(type == null ? "" : type.Name, 160)
            + " paperMm={textWidth:" + Number(settings.TextWidthMm)
            + ",textHeight:" + Number(settings.TextHeightMm)
            + ",gap:" + Number(settings.GapMm)
            + ",endpointRadius:" + Number(settings.EndpointRadiusMm)
            + ",textOffset:" + Number(settings.TextOffsetMm)
            + ",leaderClearance:" + Number(settings.LeaderClearanceMm)
            + ",witnessStartGap:" + Number(settings.WitnessStartGapMm)
            + ",witnessOverrun:" + Number(settings.WitnessOverrunMm)
            + ",minOffset:" + Number(settings.MinOffsetMm)
            + ",maxOffset:" + Number(settings.MaxOffsetMm)
            + ",laneStep:" + Number(settings.LaneStepMm)
            + "} candidateLimit=" + settings.CandidateLimit
            + " comparisonLimit=" + settings.ComparisonLimit
            + " modelCropActive=" + view.CropBoxActive
            + " annotationCropActive=" + annotationCropActive
            + " cropApplied=" + settings.Crop.HasValue
            + " envelopeCheckApplied=" + (settings.ContainsEnvelope != null)
            + " cropPaperMm=" + RectText(settings.Crop));
        // A comparison is logged only when ReadCrop set a crop rectangle.
        if (settings.Crop.HasValue)
        {
            LogCropComparison(operation, view, frame, settings.Crop.Value);
        }
    }

    /// <summary>
    /// Logs the crop box widened by the annotation crop offsets next to the crop actually applied,
    /// with the largest edge difference. It is diagnostic only and never changes the settings.
    /// </summary>
    private static void LogCropComparison(Operation operation, View view, Frame frame,
        JalnotiaDimensionLayout.Rect2 appliedCrop)
    {
        try
        {
            // A missing crop box is logged and the comparison ends.
            var crop = view.CropBox;
            if (crop == null)
            {
                operation.Stage("layout.crop-comparison unavailable reason=missing-native-crop-box");
                return;
            }
            // The crop box transform gives its own axes. Both must match the frame's right and up
            // directions within 1e-6 before the rectangles are comparable.
            var transform = crop.Transform;
            var rightAlignment = transform.BasisX.Normalize().DotProduct(frame.Right);
            var upAlignment = transform.BasisY.Normalize().DotProduct(frame.Up);
            var native = frame.Box(crop);
            // When the axes differ, only the native box is logged.
            if (Math.Abs(rightAlignment - 1.0) > 1e-6 || Math.Abs(upAlignment - 1.0) > 1e-6)
            {
                operation.Stage("layout.crop-comparison unavailable reason=crop-box-axes-do-not-align"
                    + " rightAlignment=" + Number(rightAlignment)
                    + " upAlignment=" + Number(upAlignment)
                    + " nativeModelCropPaperMm=" + RectText(native));
                return;
            }
            // The offsets manager is disposed once the offsets are read.
            var manager = view.GetCropRegionShapeManager();
            using (manager)
            {
                // Each annotation crop offset is multiplied by 304.8 before it is applied to the
                // native box.
                var left = manager.LeftAnnotationCropOffset * 304.8;
                var right = manager.RightAnnotationCropOffset * 304.8;
                var bottom = manager.BottomAnnotationCropOffset * 304.8;
                var top = manager.TopAnnotationCropOffset * 304.8;
                // The left and bottom offsets move the minimum edges outward, and the right and
                // top offsets the maximum edges.
                var independentlyDerived = new JalnotiaDimensionLayout.Rect2(native.MinX - left,
                    native.MinY - bottom, native.MaxX + right, native.MaxY + top);
                // The largest absolute difference over the four edges. Example: edges differing by
                // 0.2, 0.5, 0.1 and 0 give 0.5.
                var delta = Math.Max(
                    Math.Max(Math.Abs(independentlyDerived.MinX - appliedCrop.MinX),
                        Math.Abs(independentlyDerived.MinY - appliedCrop.MinY)),
                    Math.Max(Math.Abs(independentlyDerived.MaxX - appliedCrop.MaxX),
                        Math.Abs(independentlyDerived.MaxY - appliedCrop.MaxY)));
                operation.Stage("layout.crop-comparison nativeModelCropPaperMm=" + RectText(native)
                    + " rightAlignment=" + Number(rightAlignment) + " upAlignment=" + Number(upAlignment)
                    + " offsetsPaperMm={left:" + Number(left) + ",right:" + Number(right)
                    + ",bottom:" + Number(bottom) + ",top:" + Number(top) + "}"
                    + " independentlyDerivedPaperMm=" + RectText(independentlyDerived)
                    + " appliedPaperMm=" + RectText(appliedCrop)
                    + " maxEdgeDeltaPaperMm=" + Number(delta));
            }
        }
        catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
        {
            throw;
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            throw;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception) when (exception is Autodesk.Revit.Exceptions.ArgumentException
            || exception is Autodesk.Revit.Exceptions.InvalidOperationException
            || exception is ArgumentException || exception is InvalidOperationException)
        {
            // Only argument and invalid-operation exceptions, from Revit or .NET, are logged.
            // Anything else propagates.
            operation.Stage("layout.crop-comparison unavailable reason=" + LogText(exception.Message));
        }
    }

    /// <summary>
    /// Formats one log line about a rejected layout placement. The first blocking obstacle is
    /// described only when its index lies within the blockers list.
    /// </summary>
    private static void LogLayoutFailure(Operation operation, Work item, AxisWork axis,
        Frame frame, JalnotiaDimensionLayout.Placement plan, int planIndex, int axisIndex,
        IList<Blocker> blockers, int reservationCount)
    {
        // A negative or out-of-range index leaves the blocker text as "none".
        var firstIndex = plan.FirstBlockedObstacleIndex;
        var firstBlocker = "none";
        if (firstIndex >= 0 && firstIndex < blockers.Count)
        {
            var blocker = blockers[firstIndex];
            firstBlocker = "{index:" + firstIndex + ",kind:" + LogText(blocker.Kind)
                + ",element:" + blocker.ElementId + ",source:" + LogText(blocker.SourceKey, 256)
                + ",boundsPaperMm:" + RectText(blocker.Obstacle.Bounds) + "}";
        }
        operation.Stage("layout.rejected opening=" + item.Opening.Id.Value
            + " mode=" + (item.Context.FloorMode ? "floor" : "wall")
            + " plan=" + planIndex + "/" + item.Plans.Count
            + " axis=" + axisIndex
            + " datum=" + LogText(axis.Datum.StableKey, 512)
            + " datumSource=" + LogText(axis.Datum.PhysicalSourceKey, 256)
            + " datumLinked=" + axis.Datum.IsLinked
            + " centerPaperMm=" + PointText(frame.Point(item.Center.Point))
            + " datumPaperMm=" + PointText(frame.Point(axis.Datum.Origin))
            + " datumProjectionPaperMm=" + PointText(plan.DatumProjection)
            + " normal=" + PointText(frame.Direction(axis.Datum.Normal))
            + " ownBoundsPaperMm=" + RectText(item.Bounds)
            + " measuredPaperMm=" + Number(plan.MeasuredDistanceMm)
            + " nativeCenterCandidates=" + axis.Candidates.Count
            + " obstacles=" + blockers.Count
            + " reservations=" + reservationCount
            + " attempts=" + plan.Attempts
            + " reason=" + LogText(plan.Reason)
            + " " + plan.RejectionSummary()
            + " firstBlocker=" + firstBlocker);
    }

    /// <summary>
    /// Invariant culture with up to nine decimals and no trailing zeros. 2.0 prints as "2" and 1.25
    /// as "1.25".
    /// </summary>
    private static string Number(double value)
    {
        return value.ToString("0.#########", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Formats a paper point as "(x,y)" using Number.
    /// </summary>
    private static string PointText(JalnotiaDimensionLayout.Point2 point)
    {
        return "(" + Number(point.X) + "," + Number(point.Y) + ")";
    }

    /// <summary>
    /// A null point prints as "none".
    /// </summary>
    private static string XyzText(XYZ point)
    {
        return point == null ? "none" : "("
            + Number(point.X) + "," + Number(point.Y) + "," + Number(point.Z) + ")";
    }

    /// <summary>
    /// A missing rectangle prints as "none"; otherwise "(minX,minY,maxX,maxY)".
    /// </summary>
    private static string RectText(JalnotiaDimensionLayout.Rect2? rectangle)
    {
        if (!rectangle.HasValue)
        {
            return "none";
        }
        var value = rectangle.Value;
        return "(" + Number(value.MinX) + "," + Number(value.MinY) + ","
            + Number(value.MaxX) + "," + Number(value.MaxY) + ")";
    }

    /// <summary>
    /// Quotes a value for one log line. Null becomes "", and text longer than the maximum is cut
    /// and followed by "...".
    /// </summary>
    private static string LogText(string value, int maximum = 400)
    {
        var text = value ?? "";
        // The cut keeps the first characters. With the default limit of 400, a 500-character value
        // logs 400 characters plus "...".
        if (text.Length > maximum)
        {
            text = text.Substring(0, maximum) + "...";
        }
        // Backslashes are escaped first, so escaping the quotes afterwards cannot double-escape
        // them. Line breaks and tabs become spaces, so each entry stays on one line.
        return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"")
            .Replace("\r", " ").Replace("\n", " ").Replace("\t", " ") + "\"";
    }

    /// <summary>
    /// Records native reference identity in reproducible order without
    /// affecting use, warning, or failure behavior.
    /// </summary>
    private static void LogReferenceIdentity(Operation operation, Document doc, string scope,
        IList<Reference> expected, IList<Reference> actual, int[] actualToExpected, string reason)
    {
        // Scopes starting with "chain" draw from a separate, smaller quota, so chain diagnostics
        // are not crowded out by per-opening ones.
        if (!operation.TakeReferenceDiagnostic(scope.StartsWith("chain", StringComparison.Ordinal)))
        {
            return;
        }

        // At most eight references from each side are logged, which bounds the equality matrix at
        // 8 × 8.
        var checkedExpected = (expected ?? new List<Reference>()).Take(8).ToList();
        var returned = (actual ?? new List<Reference>()).Take(8).ToList();
        var equality = new List<string>();
        // For each returned reference the line lists its scoped and raw equality against every
        // expected reference.
        for (var i = 0; i < returned.Count; i++)
        {
            equality.Add("a" + i + ":[" + string.Join(",",
                checkedExpected.Select((reference, e) => "e" + e + "={scoped:"
                    + DiagnosticReferenceEquality(doc, reference, returned[i], true)
                    + ",raw:" + DiagnosticReferenceEquality(doc, reference, returned[i], false)
                    + "}")) + "]");
        }
        operation.Stage("reference-identity " + scope + " reason=" + LogText(reason)
            + " expectedCount=" + (expected == null ? 0 : expected.Count)
            + " actualCount=" + (actual == null ? 0 : actual.Count)
            + " expected=[" + string.Join(",", checkedExpected.Select((reference, i) =>
                "e" + i + "=" + ReferenceText(doc, reference))) + "]"
            + " actual=[" + string.Join(",", returned.Select((reference, i) =>
                "a" + i + "=" + ReferenceText(doc, reference))) + "]"
            + " nativeEquality=[" + string.Join(";", equality) + "]"
            + " actualToExpected=" + (actualToExpected == null ? "none"
                : string.Join(",", actualToExpected.Take(128))));
    }

    /// <summary>
    /// Describes a reference by its element id, linked element id, type and stable key. A read that
    /// throws is logged as unreadable instead of interrupting diagnostics.
    /// </summary>
    private static string ReferenceText(Document doc, Reference reference)
    {
        if (reference == null)
        {
            return "null";
        }

        try
        {
            return "{element:" + reference.ElementId.Value
                + ",linkedElement:" + reference.LinkedElementId.Value
                + ",type:" + reference.ElementReferenceType
                + ",stable:" + LogText(JalnotiaDimensionRegistry.Stable(doc, reference), 1024) + "}";
        }
        catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
        {
            throw;
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            throw;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            // Only the message is kept, so a broken reference still gives a readable line.
            return "{unreadable:" + LogText(exception.Message) + "}";
        }
    }

    /// <summary>
    /// Scoped compares through JalnotiaDimensionReferenceIdentity; raw uses Revit's EqualTo. Logging
    /// both shows where the two disagree.
    /// </summary>
    private static string DiagnosticReferenceEquality(Document doc, Reference expected,
        Reference actual, bool scoped)
    {
        // Either side being null prints "null" and skips the comparison.
        if (expected == null || actual == null)
        {
            return "null";
        }

        try
        {
            // Scoped uses the command's identity comparison; raw uses Reference.EqualTo.
            var equal = scoped ? JalnotiaDimensionReferenceIdentity.Equal(doc, expected, actual)
                : expected.EqualTo(actual);
            return equal.ToString();
        }
        catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
        {
            throw;
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            throw;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            return "unreadable:" + exception.GetType().Name;
        }
    }

    /// <summary>
    /// A chain is allowed only for openings with at least one resolved host.
    /// </summary>
    private static bool SupportsChainContext(JalnotiaDimensionReferences.OpeningContext context)
    {
        if (context == null || context.Hosts == null || context.Hosts.Count == 0)
        {
            return false;
        }
        // Wall openings need an along-wall direction and every host must be a wall located by a
        // straight line, so the chain axis stays straight.
        if (!context.FloorMode)
        {
            return context.AlongWall != null && context.Hosts.All(h =>
                h.Element is Wall wall && wall.Location is LocationCurve location
                && location.Curve is Line);
        }
        // Floor openings qualify only when every host is a Floor.
        return context.Hosts.All(h => h.Element is Floor);
    }

    /// <summary>
    /// Converts every verified compatible adjacent single into one native chain and then
    /// removes only the exact source singles.
    /// </summary>
    private static List<ElementId> ConsolidateChains(Document doc, View view, Frame frame,
        JalnotiaDimensionLayout.Settings settings, double offsetPaperMm,
        IList<CreatedAxis> created, Operation operation, Stopwatch phase,
        List<string> notices, out int chainCount)
    {
        // Stays 0 unless some lane commits a chain.
        chainCount = 0;
        // Every created single starts in the returned list. Singles that join a chain are swapped
        // for the chain id, so unchained singles are still returned.
        var annotationIds = created.Select(c => c.SourceId).ToList();
        // Singles whose context does not support chains, or whose creation references could not be
        // reacquired, never enter a group and stay single.
        var eligible = created.Where(c => SupportsChainContext(c.Work.Context)
            && c.CreationDatumReference != null
            && c.CreationCenterReference != null).ToList();
        // Groups by floor or wall mode, host keys, direction key and dimension type, so a chain
        // only joins singles that share hosts, direction and style.
        var groups = eligible.GroupBy(c => JalnotiaDimensionChainGrouping.ScopeKey(
            c.Work.Context.FloorMode,
            c.Work.Context.Hosts.Select(h => h.Key), c.Axis.Key,
            c.Dimension.GetTypeId().ToString()), StringComparer.Ordinal).ToList();
        operation.Stage("chain.phase.begin singles=" + created.Count
            + " eligible=" + eligible.Count + " hostDirectionTypeGroups=" + groups.Count);
        foreach (var group in groups)
        {
            // The time limit is checked before each group and again before each lane; singles not
            // yet processed stay as they are.
            if (phase.Elapsed.TotalSeconds > PhaseSeconds)
            {
                notices.Add("Chain consolidation time limit reached; remaining singles were retained.");
                break;
            }
            operation.Check();
            // All members of a group share a direction key, so the first member's datum normal
            // stands for the group.
            var direction = group.First().Axis.Datum.Normal.Normalize();
            // Canonicalises the direction so its paper X is positive, or Y is positive when X is
            // zero. Along-coordinates then increase rightward or upward whichever way the datum
            // faced.
            if (frame.Direction(direction).X < -1e-6
                || (Math.Abs(frame.Direction(direction).X) < 1e-6
                    && frame.Direction(direction).Y < 0))
            {
                direction = -direction;
            }
            // The in-view tangent is perpendicular to the chain direction; perpendicular
            // coordinates are measured along it.
            var tangent = frame.Normal.CrossProduct(direction).Normalize();
            var grouped = group.ToList();
            // Members are described by their centres' along and perpendicular coordinates. The 8
            // mm or user offset is converted to model feet as the grouping distance, and 32 is
            // passed as the member limit.
            if (!JalnotiaDimensionChainGrouping.TryGroup(grouped.Select(c =>
                    new JalnotiaDimensionChainGrouping.Item
                    {
                        OpeningKey = c.Work.Opening.UniqueId,
                        Along = c.Work.Center.Point.DotProduct(direction),
                        Perpendicular = c.Work.Center.Point.DotProduct(tangent),
                    }).ToList(), Tolerance, offsetPaperMm * frame.Unit, 32,
                out var lanes, out var groupingReason, operation.Check))
            {
                // A failed grouping keeps every single in this group and moves on to the next
                // group.
                notices.Add("Chain grouping retained its singles: " + groupingReason);
                operation.Stage("chain.group.rejected members=" + grouped.Count
                    + " reason=" + LogText(groupingReason));
                continue;
            }
            operation.Stage("chain.group members=" + grouped.Count
                + " lanes=" + lanes.Count + " hostDirectionType=" + LogText(group.Key, 1024));
            // Each lane becomes at most one chain, built and verified in its own subtransaction.
            foreach (var lane in lanes)
            {
            // Lane indices refer back into grouped.
            var ordered = lane.Indices.Select(index => grouped[index]).ToList();
            // A lane with one member cannot form a chain and stays single.
            if (ordered.Count < 2)
            {
                operation.Stage("chain.group.skipped reason=single-projected-coordinate opening="
                    + ordered[0].Work.Opening.Id.Value);
                continue;
            }
            if (phase.Elapsed.TotalSeconds > PhaseSeconds)
            {
                notices.Add("Chain consolidation time limit reached; remaining singles were retained.");
                break;
            }
            operation.Check();
            // The first and last member's along-coordinates are taken as the lane's extent.
            var minimum = ordered.First().Work.Center.Point.DotProduct(direction);
            var maximum = ordered.Last().Work.Center.Point.DotProduct(direction);
            // The chain datum must lie outside the lane's extent by more than the tolerance, so it
            // can be an end reference. Of those, the one nearest to either end wins. Example:
            // centres at 2 and 5 ft with datums at 0 and 3 picks the datum at 0.
            var datum = ordered.Where(c =>
            {
                var coordinate = c.Axis.Datum.Origin.DotProduct(direction);
                return coordinate < minimum - Tolerance || coordinate > maximum + Tolerance;
            }).OrderBy(c => Math.Min(Math.Abs(c.Axis.Datum.Origin.DotProduct(direction) - minimum),
                Math.Abs(c.Axis.Datum.Origin.DotProduct(direction) - maximum))).FirstOrDefault();
            // With no datum outside the extent, the lane stays as singles.
            if (datum == null)
            {
                operation.Stage("chain.group.skipped reason=no-end-datum members=" + ordered.Count);
                continue;
            }
            // The exact ids that may be deleted once the chain verifies.
            var sourceIds = ordered.Select(c => c.SourceId).ToList();
            // The subtransaction covers the text reset, the chain and the deletions, so a rollback
            // restores the singles as they were.
            using var sub = new SubTransaction(doc);
            sub.Start();
            // Records the step reached, so a retained-singles log line shows where conversion
            // stopped.
            var stage = "source-customization";
            try
            {
                // Resets and checks the source text and refreshes the creation references before
                // they are used below.
                CheckDefaultSourceText(doc, view, ordered, operation.Check);
                // The datum's along-coordinate in the same canonical direction as the centres.
                var datumAlong = datum.Axis.Datum.Origin.DotProduct(direction);
                // Verified references paired with their expected along-coordinates, datum first.
                // creationReferences holds the fresh inputs in the same order.
                var referenceCoordinates = new List<Tuple<Reference, double>>
                {
                    Tuple.Create(datum.DatumReference, datumAlong),
                };
                // The chain is built from fresh creation references, but verified against the
                // source references listed in referenceCoordinates.
                var creationReferences = new List<Reference> { datum.CreationDatumReference };
                foreach (var source in ordered)
                {
                    var along = source.Work.Center.Point.DotProduct(direction);
                    referenceCoordinates.Add(Tuple.Create(source.CenterReference, along));
                    creationReferences.Add(source.CreationCenterReference);
                }
                stage = "creation-reference-identity";
                // Each fresh input must map to the verified reference at the same index; any other
                // pairing would attach a coordinate to the wrong member.
                if (!JalnotiaDimensionReferenceIdentity.TryMap(doc, creationReferences,
                    referenceCoordinates.Select(pair => pair.Item1).ToList(), out var identityMap,
                    out var identityReason, operation.Check) || identityMap.Where((value, index) =>
                    value != index).Any())
                {
                    throw new InvalidOperationException("Fresh chain geometry references do not preserve member identity. " + identityReason);
                }
                // References are added in order of along-coordinate, so the chain's segments run
                // from one end to the other.
                var references = new ReferenceArray();
                foreach (var index in Enumerable.Range(0, referenceCoordinates.Count)
                    .OrderBy(index => referenceCoordinates[index].Item2))
                {
                    references.Append(creationReferences[index]);
                }
                // The full extent, datum included. Example: datum at 0 and centres from 2 to 5
                // span 0 to 5.
                var coordinateMinimum = Math.Min(minimum, datumAlong);
                var coordinateMaximum = Math.Max(maximum, datumAlong);
                var representative = ordered[0].Work.Center.Point;
                // The anchor sits at the middle of the extent along the direction, and on the
                // lane's baseline perpendicular coordinate.
                var anchor = representative + direction * (((coordinateMinimum + coordinateMaximum) / 2.0)
                    - representative.DotProduct(direction))
                    + tangent * (lane.BaselinePerpendicular - representative.DotProduct(tangent));
                // Converting to paper and back projects the anchor onto the view plane through the
                // frame origin.
                anchor = frame.World(frame.Point(anchor));
                // Half the extent, but at least twice Revit's short curve tolerance, so the
                // dimension line is never too short to create.
                var halfLength = Math.Max((coordinateMaximum - coordinateMinimum) / 2.0,
                    doc.Application.ShortCurveTolerance * 2.0);
                stage = "new-dimension";
                operation.Stage("chain.native.begin members=" + ordered.Count + " requestedRefs="
                    + references.Size + " sourceDimensions=" + string.Join(",",
                        sourceIds.Select(id => id.Value))
                    + " openings=" + string.Join(",", ordered.Select(c => c.Work.Opening.Id.Value)));
                // Logs the mapping that was just checked, within the chain diagnostic quota.
                LogReferenceIdentity(operation, doc, "chain-input members=" + ordered.Count,
                    creationReferences, referenceCoordinates.Select(pair => pair.Item1).ToList(),
                    identityMap, "Fresh geometry input versus verified source identities.");
                // The chain uses the first member's dimension type, which the grouping key shares
                // with every member.
                var chain = doc.Create.NewDimension(view,
                    Line.CreateBound(anchor - direction * halfLength,
                        anchor + direction * halfLength), references,
                    ordered[0].Dimension.DimensionType);
                if (chain == null) throw new InvalidOperationException("Revit returned no chain dimension.");
                stage = "native-verification";
                // Regenerates so the new chain's references and segment values can be read.
                doc.Regenerate();
                operation.Stage("chain.native.created dimension=" + chain.Id.Value
                    + " returnedRefs=" + chain.References.Size + " segments=" + chain.NumberOfSegments);
                // Checks that the chain's segments reproduce the expected coordinates. On failure
                // the references are logged before the subtransaction is abandoned.
                if (!VerifyChainGeometry(chain, direction, referenceCoordinates, out var chainReason,
                    operation.Check))
                {
                    LogReferenceIdentity(operation, doc, "chain=" + chain.Id.Value, referenceCoordinates
                        .Select(pair => pair.Item1).ToList(), chain.References.Cast<Reference>().ToList(),
                        null, chainReason);
                    throw new InvalidOperationException(chainReason);
                }
                // A chain that is hidden or has no view bounds cannot be checked against the crop.
                var chainBounds = chain.get_BoundingBox(view);
                if (chainBounds == null || chain.IsHidden(view))
                {
                    throw new InvalidOperationException("The chain has no visible bounds.");
                }
                var chainBox = frame.Box(chainBounds);
                // When an annotation crop applies, the chain's paper box must lie inside its
                // bounding rectangle and inside the crop shape itself.
                if (settings.Crop.HasValue && !settings.Crop.Value.Contains(chainBox)
                    || settings.ContainsEnvelope != null && !settings.ContainsEnvelope(chainBox))
                {
                    throw new InvalidOperationException("The initial chain extends outside the annotation crop.");
                }
                // Writes chain metadata: member openings, their centre references, the datum and
                // the canonical direction key.
                JalnotiaDimensionRegistry.WriteChain(chain, ordered.Select(c => c.Work.Opening).ToList(),
                    ordered.Select(c => c.CenterReference).ToList(), datum.DatumReference,
                    DirectionKey(frame.Direction(direction)), operation.Check);
                stage = "source-settings-preservation";
                // Leader and parameter settings are compared before any single is deleted.
                VerifySourceInstanceSettings(chain, ordered, operation.Check);
                // Ids that may be deleted. Anything else Revit deletes along with them aborts the
                // conversion.
                var allowedDeletes = new HashSet<long>(sourceIds.Select(id => id.Value));
                stage = "replace-source-singles";
                foreach (var sourceId in sourceIds)
                {
                    operation.Check();
                    // If deleting a source also removes an element outside the source ids, the
                    // conversion throws and the subtransaction rolls the deletion back.
                    if (doc.Delete(sourceId).Any(deleted => !allowedDeletes.Contains(deleted.Value)))
                    {
                        throw new InvalidOperationException("Chain conversion would affect another element; the singles were retained.");
                    }
                }
                // Regenerates after the deletions, so the chain is checked again without its
                // sources.
                doc.Regenerate();
                if (!VerifyChainGeometry(chain, direction, referenceCoordinates, out var cleanupReason,
                    operation.Check))
                {
                    throw new InvalidOperationException("The final chain did not retain its measurements: " + cleanupReason);
                }
                // A rejected subtransaction commit keeps the singles through the catch below.
                if (sub.Commit() != TransactionStatus.Committed)
                {
                    throw new InvalidOperationException("Revit rolled back the chain conversion.");
                }
                // Only after the commit are the chained singles swapped for the chain id in the
                // returned list.
                annotationIds.RemoveAll(id => allowedDeletes.Contains(id.Value));
                annotationIds.Add(chain.Id);
                chainCount++;
                operation.Stage("chain.created dimension=" + chain.Id.Value + " members=" + ordered.Count
                    + " openings=" + string.Join(",", ordered.Select(c => c.Work.Opening.Id.Value)));
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
            {
                throw;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                throw;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                if (sub.GetStatus() == TransactionStatus.Started)
                {
                    // Keep every verified ordinary dimension if native conversion
                    // itself cannot be verified. Only the uncommitted nested
                    // transaction is discarded.
                    sub.RollBack();
                }
                // Every member of the failed lane is reported as kept. The other lanes are
                // unaffected.
                notices.Add("Chain conversion left " + ordered.Count
                    + " verified single dimensions in place: " + exception.Message);
                operation.Stage("chain.retained-singles count=" + ordered.Count
                    + " stage=" + stage
                    + " reason=" + LogText(exception.Message));
            }
            }
        }
        // Logs the chain count and the elapsed time of this phase.
        operation.Stage("chain.phase.end chains=" + chainCount + " annotations=" + annotationIds.Count
            + " elapsedMs=" + phase.ElapsedMilliseconds);
        return annotationIds;
    }

    /// <summary>
    /// Checks a chain dimension against expected reference coordinates. It needs matching direction
    /// and reference count, a one-to-one identity map, segment values without overrides, and
    /// segment values and origins that fit the expected ordered coordinates within the tolerance.
    /// </summary>
    private static bool VerifyChainGeometry(Dimension dimension, XYZ direction,
        IList<Tuple<Reference, double>> expectedCoordinates, out string reason, Action checkpoint = null)
    {
        // The default reason covers the structural checks just below.
        reason = "The chain's native references or direction are unavailable.";
        // The reference count must equal the number of expected coordinates, so an extra or
        // missing reference fails here.
        if (dimension == null || !dimension.IsValid || !dimension.AreReferencesAvailable
            || !DirectionMatches(dimension, direction) || dimension.References.Size != expectedCoordinates.Count)
        {
            return false;
        }
        // The map gives, for each reference in chain order, the index of its expected entry.
        if (!JalnotiaDimensionReferenceIdentity.TryMap(dimension.Document,
            expectedCoordinates.Select(pair => pair.Item1).ToList(),
            dimension.References.Cast<Reference>().ToList(), out var map, out reason, checkpoint))
        {
            return false;
        }
        // Expected coordinates are reordered to the chain's own reference order before they are
        // compared with segments.
        var expected = map.Select(index => expectedCoordinates[index].Item2).ToList();
        var segments = dimension.Segments.Cast<DimensionSegment>().ToList();
        // A segment without a value or with an override could not confirm its measurement.
        if (segments.Any(s => !s.Value.HasValue || !string.IsNullOrEmpty(s.ValueOverride)))
        {
            reason = "The chain has unavailable or overridden segment values.";
            return false;
        }
        // Segment origins are projected onto the chain direction, so positions and values are
        // compared on one axis.
        return JalnotiaDimensionChainVerification.VerifyOrdered(expected,
            segments.Select(s => s.Value.Value).ToList(),
            segments.Select(s => s.Origin.DotProduct(direction)).ToList(),
            Tolerance, out reason);
    }

    /// <summary>
    /// Rechecks a saved chain from its registry entry. The entry must hold complete chain
    /// references and a datum key, and the line must lie in the view plane with the stored
    /// direction key. Every member must still have its saved centre reference. The chain's datum is
    /// returned for reuse.
    /// </summary>
    private static bool VerifyExistingChain(Document doc, View view, Frame frame, JalnotiaDimensionRegistry.Entry entry,
        out JalnotiaDimensionReferences.Datum datum, out string reason, Action checkpoint = null)
    {
        datum = null;
        reason = "The existing JALNOTIA chain needs review before adding dimensions.";
        // Entries without complete chain references or a datum key cannot be checked and count as
        // needing review.
        if (!entry.IsChain || !JalnotiaDimensionRegistry.HasCompleteChainReferences(entry, checkpoint) || string.IsNullOrEmpty(entry.DatumStableKey))
        {
            return false;
        }
        if (!(entry.Dimension.Curve is Line line))
        {
            return false;
        }
        var direction = line.Direction.Normalize();
        // Rejects a chain that has left the view plane or whose canonical direction no longer
        // matches the one it was saved with.
        if (Math.Abs(direction.DotProduct(frame.Normal)) > 1e-6
            || DirectionKey(frame.Direction(direction)) != entry.DirectionKey)
        {
            return false;
        }
        var references = entry.Dimension.References.Cast<Reference>().ToList();
        var stableKeys = new List<string> { entry.DatumStableKey };
        stableKeys.AddRange(entry.Members.Select(member => member.CenterStableKey));
        // Expected keys are the datum first and then each member's centre, so key index i + 1
        // belongs to member i.
        if (!JalnotiaDimensionReferenceIdentity.TryMapStable(doc, stableKeys, references,
            out var map, out reason, checkpoint))
        {
            return false;
        }
        // The reference whose mapped key index is 0 is the datum.
        var datumReference = references[Array.IndexOf(map, 0)];
        // The datum must be parallel to the chain direction, so that it measures along the chain.
        if (!JalnotiaDimensionReferences.TryReadDatum(doc, view, datumReference, out datum, out reason)
            || Math.Abs(datum.Normal.DotProduct(direction)) < 0.999999)
        {
            return false;
        }
        // The expected coordinates start with the datum's along-coordinate.
        var expected = new List<Tuple<Reference, double>> { Tuple.Create(datumReference, datum.Origin.DotProduct(direction)) };
        for (var i = 0; i < entry.Members.Count; i++)
        {
            checkpoint?.Invoke();
            var member = entry.Members[i];
            // Each member's current reference is found through the stable-key map, not by
            // position.
            var actualCenter = references[Array.IndexOf(map, i + 1)];
            var opening = doc.GetElement(member.OpeningUniqueId);
            if (opening == null || !OpeningDetectionEngine.IsOpeningElement(opening)
                || !JalnotiaDimensionReferences.TryReadCenter(opening, out var center, out reason))
            {
                return false;
            }
            // The saved centre reference must still be one of the opening's current centre
            // candidates, so a moved or rebuilt opening fails here.
            if (!JalnotiaDimensionReferences.CenterCandidates(opening, center, direction, view).Any(reference =>
                    JalnotiaDimensionReferenceIdentity.Equal(doc, reference, actualCenter)))
            {
                reason = "A chain member no longer has its saved native centre reference.";
                return false;
            }
            expected.Add(Tuple.Create(actualCenter, center.Point.DotProduct(direction)));
        }
        // The final check compares the chain's segments with the datum and current centre
        // coordinates.
        return VerifyChainGeometry(entry.Dimension, direction, expected, out reason, checkpoint);
    }

    /// <summary>
    /// Collects the verified existing axes for one opening. Dimensions owned by the opening that
    /// fail any check make it return false; dimensions from other sources that fail are ignored.
    /// Returns false when more axes exist than the opening needs.
    /// </summary>
    private static bool ReadRetainedAxes(Document doc, View view, Frame frame,
        Element opening, JalnotiaDimensionReferences.Center center, JalnotiaDimensionReferences.OpeningContext context,
        List<JalnotiaDimensionRegistry.Entry> entries, Operation operation,
        Dictionary<long, ChainCheck> chainChecks, out List<AxisWork> axes, out string reason)
    {
        // Kept as a delegate so it can be passed to helpers.
        Action checkpoint = operation.Check;
        axes = new List<AxisWork>();
        reason = "";
        foreach (var entry in entries)
        {
            checkpoint();
            // The opening is the entry's own when a JALNOTIA entry lists it as a member.
            var sameOpening = entry.IsJalnotia && entry.OwnsOpening(opening.UniqueId);
            // A non-linear dimension is ignored unless it is this opening's own, in which case the
            // opening needs review.
            if (!entry.IsLinear)
            {
                if (!sameOpening) continue;
                reason = "An existing JALNOTIA dimension has an incompatible style.";
                return false;
            }
            var references = entry.Dimension.References.Cast<Reference>().ToList();
            // Dimensions from other sources are considered when one of their references points at
            // the opening element.
            var sharesOpening = sameOpening || references.Any(r => r.ElementId == opening.Id);
            // Dimensions unrelated to this opening are skipped.
            if (!sharesOpening) continue;
            if (!(entry.Dimension.Curve is Line line))
            {
                if (!sameOpening) continue;
                reason = "An existing JALNOTIA dimension has an invalid direction.";
                return false;
            }
            var direction = line.Direction.Normalize();
            // A dimension must lie in the view plane and, for walls, run along the wall. Foreign
            // ones that fail are skipped; own ones block the opening.
            if (Math.Abs(direction.DotProduct(frame.Normal)) > 1e-6
                || (!context.FloorMode && Math.Abs(direction.DotProduct(context.AlongWall)) < 0.999999))
            {
                if (!sameOpening) continue;
                reason = "An existing JALNOTIA dimension no longer measures in the opening's required direction.";
                return false;
            }
            // Up to eight centre candidates along this dimension's direction.
            var candidates = JalnotiaDimensionReferences.CenterCandidates(opening, center, direction, view)
                .Take(8).ToList();
            // Chains need their own checks, and each chain is verified only once per run.
            if (entry.IsChain)
            {
                // A chain referencing the opening without listing it as a member is inconsistent
                // and blocks the opening.
                if (!sameOpening)
                {
                    reason = "An existing JALNOTIA chain has inconsistent opening membership.";
                    return false;
                }
                // The first opening to meet a chain verifies it; later openings reuse the cached
                // result and datum.
                if (!chainChecks.TryGetValue(entry.Dimension.Id.Value, out var chainCheck))
                {
                    chainCheck = new ChainCheck();
                    chainCheck.Valid = VerifyExistingChain(doc, view, frame, entry,
                        out chainCheck.Datum, out chainCheck.Reason, checkpoint);
                    chainChecks.Add(entry.Dimension.Id.Value, chainCheck);
                }
                // A failed chain logs its identity diagnostics and blocks the opening.
                if (!chainCheck.Valid)
                {
                    reason = chainCheck.Reason;
                    LogReferenceIdentity(operation, doc, "retained-chain=" + entry.Dimension.Id.Value
                        + " opening=" + opening.Id.Value, candidates, references, null, reason);
                    return false;
                }
                var chainDatum = chainCheck.Datum;
                // An axis parallel to an existing one adds nothing. A new axis must be exactly
                // perpendicular to every existing axis, within a 1e-6 cosine.
                if (!axes.Any(axis => Math.Abs(axis.Datum.Normal.DotProduct(chainDatum.Normal)) >= 0.999999))
                {
                    if (axes.Any(axis => Math.Abs(axis.Datum.Normal.DotProduct(chainDatum.Normal)) > 1e-6))
                    {
                        reason = "Existing measurements use incompatible directions.";
                        return false;
                    }
                    axes.Add(new AxisWork
                    {
                        Datum = chainDatum, Candidates = candidates,
                        Key = entry.DirectionKey, Existing = entry,
                    });
                }
                continue;
            }
            // For singles and foreign dimensions, adjacent reference pairs are scanned for a
            // centre candidate next to a datum.
            var matched = false;
            var matchReason = "No adjacent native reference matches a current opening-centre candidate.";
            // Only pairs where exactly one side is a centre candidate qualify, and the other side
            // is taken as the datum. With references [W, C, X] and C a candidate, both W and X are
            // tested.
            for (var i = 1; i < references.Count; i++)
            {
                checkpoint();
                var previousIsCenter = candidates.Any(candidate =>
                    JalnotiaDimensionReferenceIdentity.Equal(doc, candidate, references[i - 1]));
                var currentIsCenter = candidates.Any(candidate =>
                    JalnotiaDimensionReferenceIdentity.Equal(doc, candidate, references[i]));
                // Pairs of two centres, or of no centre, give no datum.
                var datumReference = previousIsCenter != currentIsCenter
                    ? previousIsCenter ? references[i] : references[i - 1]
                    : null;
                if (datumReference == null) continue;
                if (!JalnotiaDimensionReferences.TryReadDatum(doc, view, datumReference, out var datum, out var datumReason))
                {
                    matchReason = "The existing datum could not be read: " + datumReason;
                    continue;
                }
                // The datum is accepted only when the dimension's value still measures the current
                // centre from it.
                if (!ExistingAtCenter(entry, center.Point, datum, candidates, doc, frame, out var centerReason))
                {
                    matchReason = centerReason;
                    continue;
                }
                matched = true;
                // As for chains, parallel duplicates are ignored and axes that are neither
                // parallel nor perpendicular fail the opening.
                if (!axes.Any(axis => Math.Abs(axis.Datum.Normal.DotProduct(datum.Normal)) >= 0.999999))
                {
                    if (axes.Any(axis => Math.Abs(axis.Datum.Normal.DotProduct(datum.Normal)) > 1e-6))
                    {
                        reason = "Existing dimensions use incompatible directions; review them before automatic placement.";
                        return false;
                    }
                    axes.Add(new AxisWork
                    {
                        Datum = datum, Candidates = candidates,
                        Key = DirectionKey(frame.Direction(datum.Normal)), Existing = entry,
                    });
                }
            }
            // An own dimension without one verified pair shows the opening changed since it was
            // dimensioned.
            if (sameOpening && !matched)
            {
                reason = "An existing JALNOTIA dimension needs review; its native references/value do not verify the current opening centre.";
                LogReferenceIdentity(operation, doc, "retained-dimension=" + entry.Dimension.Id.Value
                    + " opening=" + opening.Id.Value, candidates, references, null, matchReason);
                return false;
            }
        }
        // More verified axes than the opening needs would leave the choice of axis unclear.
        if (axes.Count > (context.FloorMode ? 2 : 1))
        {
            reason = "Too many existing locating dimensions require review.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Tries each centre candidate at three offsets, each in its own subtransaction, until a
    /// dimension is created whose native references, direction, value, position and crop fit all
    /// pass. On success the subtransaction is committed into the outer transaction and the verified
    /// references are returned. Otherwise the most frequent failure reason is reported.
    /// </summary>
    private static bool CreateVerified(Document doc, View view, Work item, AxisWork axis, Frame frame,
        double initialOffsetMm, ElementId typeId, JalnotiaDimensionLayout.Settings settings, Operation operation,
        AttemptBudget budget, out Dimension dimension, out Reference chosenCenter,
        out Reference chosenDatum, out Reference creationCenter, out string reason)
    {
        dimension = null;
        chosenCenter = null;
        chosenDatum = null;
        creationCenter = null;
        reason = "Revit could not create a verified centre dimension.";
        // The dimension line runs along the datum normal.
        var normal = axis.Datum.Normal.Normalize();
        var paperOpening = frame.Point(item.Center.Point);
        var paperDatum = frame.Point(axis.Datum.Origin);
        var paperNormal = frame.Direction(normal);
        // The signed paper distance from the datum to the opening centre along the normal.
        // Example: centre (30, 20), datum origin (10, 5), normal (1, 0) gives 20.
        var paperMeasured = (paperOpening.X - paperDatum.X) * paperNormal.X
            + (paperOpening.Y - paperDatum.Y) * paperNormal.Y;
        // The foot of the perpendicular from the centre onto the datum line; in the example, (10,
        // 20).
        var paperDatumPoint = new JalnotiaDimensionLayout.Point2(
            paperOpening.X - paperNormal.X * paperMeasured,
            paperOpening.Y - paperNormal.Y * paperMeasured);
        // The normal rotated by 90 degrees, used to shift the line sideways; for normal (1, 0) it
        // is (0, 1).
        var paperTangent = new JalnotiaDimensionLayout.Point2(-paperNormal.Y, paperNormal.X);
        var candidateNumber = 0;
        foreach (var candidate in axis.Candidates)
        {
            candidateNumber++;
            // The user offset to one side, then the other side, then zero. Eight candidates with
            // three offsets make 24 attempts, the same as the budget's per-opening cap.
            foreach (var offset in new[] { initialOffsetMm, -initialOffsetMm, 0.0 })
            {
                operation.Check();
                // The budget stops attempts once the phase time, the per-opening time or the
                // attempt count is spent.
                if (!budget.Next(out reason))
                {
                    return false;
                }
                // Each attempt gets its own subtransaction, so a rejected dimension is rolled back
                // without touching earlier verified ones.
                using (var sub = new SubTransaction(doc))
                {
                    sub.Start();
                    // Listed as [datum, candidate], so source index 0 is the datum and 1 the
                    // centre.
                    var sourceReferences = new List<Reference> { axis.Datum.Reference, candidate };
                    List<Reference> readReferences = null;
                    int[] sourceToRead = null;
                    try
                    {
                        // The midpoint between centre and datum point, shifted sideways by the
                        // offset in paper millimetres.
                        var middle = new JalnotiaDimensionLayout.Point2(
                            (paperOpening.X + paperDatumPoint.X) / 2 + paperTangent.X * offset,
                            (paperOpening.Y + paperDatumPoint.Y) / 2 + paperTangent.Y * offset);
                        var middleWorld = frame.World(middle);
                        // The line length equals the measured distance in model feet, but is at
                        // least twice the short curve tolerance.
                        var halfLength = Math.Max(Math.Abs(paperMeasured) * frame.Unit / 2,
                            doc.Application.ShortCurveTolerance * 2);
                        var dimensionLine = Line.CreateBound(middleWorld - normal * halfLength,
                            middleWorld + normal * halfLength);
                        var references = new ReferenceArray();
                        references.Append(axis.Datum.Reference);
                        references.Append(candidate);
                        operation.Stage("native-attempt.begin opening=" + item.Opening.Id.Value
                            + " attempt=" + budget.Count + " candidate=" + candidateNumber
                            + " initialOffsetPaperMm=" + Number(offset));
                        // The type comes from the options; the references are the datum and this
                        // centre candidate.
                        var created = doc.Create.NewDimension(view, dimensionLine, references,
                            doc.GetElement(typeId) as DimensionType);
                        if (created == null) throw new InvalidOperationException("Revit returned no dimension.");
                        // Regenerates so the dimension's value and references can be read back.
                        doc.Regenerate();
                        // The created dimension must have readable references, exactly two of
                        // them, a value and no override.
                        if (!created.IsValid || !created.AreReferencesAvailable || !created.Value.HasValue
                            || created.References.Size != 2 || !string.IsNullOrEmpty(created.ValueOverride))
                        {
                            throw new InvalidOperationException("The new dimension's native references/value are unavailable.");
                        }
                        readReferences = created.References.Cast<Reference>().ToList();
                        // An identity failure raises ReferenceIdentityException, which ends the
                        // offset loop for this candidate below.
                        if (!JalnotiaDimensionReferenceIdentity.TryMap(doc, sourceReferences, readReferences,
                            out sourceToRead, out var identityReason, operation.Check))
                        {
                            throw new ReferenceIdentityException("Native reference identity could not be verified. " + identityReason);
                        }
                        // The read reference mapped to source index 0 is the datum, and the one
                        // mapped to index 1 is the centre.
                        var nativeDatum = readReferences[Array.IndexOf(sourceToRead, 0)];
                        var nativeCenter = readReferences[Array.IndexOf(sourceToRead, 1)];
                        // The created line must be parallel to the datum normal.
                        if (!DirectionMatches(created, normal))
                        {
                            throw new InvalidOperationException("The native dimension direction does not match the chosen datum.");
                        }
                        // Converts the value to paper millimetres and checks it against the
                        // planned centre and datum geometry, within the tolerance in paper units.
                        if (!JalnotiaDimensionVerification.Verify(paperOpening, paperDatumPoint, paperNormal,
                            created.Value.Value / frame.Unit, frame.Point(created.Origin),
                            Tolerance / frame.Unit, out var verificationReason))
                        {
                            throw new InvalidOperationException(verificationReason);
                        }
                        // The origin must stay at the planned midpoint within the view plane; a
                        // moved origin means Revit placed it elsewhere.
                        if (Math.Abs((created.Origin - middleWorld).DotProduct(frame.Right)) > Tolerance
                            || Math.Abs((created.Origin - middleWorld).DotProduct(frame.Up)) > Tolerance)
                        {
                            throw new InvalidOperationException("The native dimension line does not match the verified initial position.");
                        }
                        var bounds = created.get_BoundingBox(view);
                        if (bounds == null || created.IsHidden(view))
                        {
                            throw new InvalidOperationException("The dimension has no visible bounds in this view.");
                        }
                        var rectangle = frame.Box(bounds);
                        // The dimension's paper box must fit inside the annotation crop rectangle
                        // and shape when a crop applies.
                        if ((settings.Crop.HasValue && !settings.Crop.Value.Contains(rectangle))
                            || (settings.ContainsEnvelope != null && !settings.ContainsEnvelope(rectangle)))
                        {
                            throw new InvalidOperationException("No initial dimension position is wholly inside the annotation crop.");
                        }
                        // Metadata is written from the native references Revit kept, not from the
                        // inputs.
                        JalnotiaDimensionRegistry.Write(created, item.Opening, nativeDatum, nativeCenter,
                            axis.Key, operation.Check);
                        // When the stable keys differ but identity matched, a diagnostic is
                        // logged, limited to two per opening.
                        if ((!string.Equals(JalnotiaDimensionRegistry.Stable(doc, nativeDatum),
                                axis.Datum.StableKey, StringComparison.Ordinal)
                            || !string.Equals(JalnotiaDimensionRegistry.Stable(doc, nativeCenter),
                                JalnotiaDimensionRegistry.Stable(doc, candidate), StringComparison.Ordinal))
                            && budget.TakeDiagnostic())
                        {
                            LogReferenceIdentity(operation, doc, "opening=" + item.Opening.Id.Value
                                + " attempt=" + budget.Count, sourceReferences, readReferences,
                                sourceToRead, "Native reference equality verified despite different stable representations.");
                        }
                        // A rolled-back subtransaction goes to the catch below, which moves on to
                        // the next offset.
                        if (sub.Commit() != TransactionStatus.Committed)
                        {
                            throw new InvalidOperationException("Revit rolled back the dimension.");
                        }
                        operation.Stage("native-attempt.verified opening=" + item.Opening.Id.Value
                            + " dimension=" + created.Id.Value + " valueModelFeet="
                            + Number(created.Value.Value) + " pendingCreationCommit=true");
                        // The created dimension, its verified native references and the candidate
                        // used for creation are returned.
                        dimension = created;
                        chosenCenter = nativeCenter;
                        chosenDatum = nativeDatum;
                        creationCenter = candidate;
                        reason = "";
                        return true;
                    }
                    catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
                    {
                        throw;
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        throw;
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception exception)
                    {
                        // Identity failures, including Revit's "not geometric references" message,
                        // do not depend on the offset.
                        var identityDiagnostic = exception is ReferenceIdentityException
                            || exception.Message.IndexOf("not geometric references", StringComparison.OrdinalIgnoreCase) >= 0;
                        if (identityDiagnostic && budget.TakeDiagnostic())
                        {
                            LogReferenceIdentity(operation, doc, "opening=" + item.Opening.Id.Value
                                + " attempt=" + budget.Count, sourceReferences, readReferences,
                                sourceToRead, exception.Message);
                        }
                        // Rolls back only if the subtransaction is still open.
                        if (sub.GetStatus() == TransactionStatus.Started)
                        {
                            sub.RollBack();
                        }
                        reason = exception.Message;
                        // Counts the reason, so the summary can report the most frequent one.
                        budget.Failed(reason);
                        operation.Stage("reference-rejected opening=" + item.Opening.Id.Value
                            + " attempt=" + budget.Count + " reason=" + LogText(reason));
                        // Identity failures skip the remaining offsets for this candidate. Other
                        // failures try the next offset.
                        if (identityDiagnostic) break;
                        continue;
                    }
                }
            }
        }
        // After all candidates and offsets fail, the most frequent failure is reported.
        reason = budget.FailureSummary(reason);
        return false;
    }

    /// <summary>
    /// Decides whether an existing dimension still measures this opening's current centre from the
    /// given datum. Chains are checked through VerifyExistingChain and the datum identity. Singles
    /// or multi-segment dimensions are checked through the adjacent pair that matches, then by
    /// value and position.
    /// </summary>
    private static bool ExistingAtCenter(JalnotiaDimensionRegistry.Entry entry, XYZ center,
        JalnotiaDimensionReferences.Datum datum, IList<Reference> candidates, Document doc,
        Frame frame, out string reason)
    {
        reason = "The existing dimension's native references/value or direction are unavailable.";
        var dimension = entry.Dimension;
        // Fails with the default reason if the dimension is invalid, has unreadable references, or
        // is not parallel to the datum normal.
        if (!dimension.IsValid || !dimension.AreReferencesAvailable || !DirectionMatches(dimension, datum.Normal))
        {
            return false;
        }
        var references = dimension.References.Cast<Reference>().ToList();
        // A chain must contain one of the centre candidates, verify as a whole, and use this same
        // datum.
        if (entry.IsChain)
        {
            // A chain holding none of the current candidates no longer measures this opening.
            if (!references.Any(reference => candidates.Any(candidate =>
                    JalnotiaDimensionReferenceIdentity.Equal(doc, candidate, reference))))
            {
                reason = "No current centre candidate has the chain member's native identity.";
                return false;
            }
            // Uses the document's active view for the chain datum read.
            if (!VerifyExistingChain(doc, doc.ActiveView, frame, entry, out var chainDatum, out reason))
            {
                return false;
            }
            // The chain's datum must be the datum being checked, compared by identity.
            if (!JalnotiaDimensionReferenceIdentity.Equal(doc, chainDatum.Reference, datum.Reference))
            {
                reason = "The existing chain datum has another native identity.";
                return false;
            }
            reason = "";
            return true;
        }
        // A single-segment dimension has a value; a multi-segment one has a null Value and values
        // per segment.
        double? measured = dimension.Value;
        XYZ dimensionOrigin = null;
        if (measured.HasValue)
        {
            // An overridden value cannot confirm the measurement; the default reason is kept.
            if (!string.IsNullOrEmpty(dimension.ValueOverride))
            {
                return false;
            }
            // The pair must be exactly {datum, centre candidate}, in either order.
            if (references.Count != 2 || !MatchCenterDatumPair(doc, references[0], references[1], datum, candidates))
            {
                reason = "The existing native pair does not match the current centre and datum identities.";
                return false;
            }
            dimensionOrigin = dimension.Origin;
        }
        else
        {
            // The first adjacent pair matching datum and centre selects the segment to check.
            var segments = dimension.Segments.Cast<DimensionSegment>().ToList();
            // Stops at the last reference or the last segment, whichever comes first, so a segment
            // index never runs past the list.
            for (var i = 1; i < references.Count && i <= segments.Count; i++)
            {
                if (!MatchCenterDatumPair(doc, references[i - 1], references[i], datum, candidates))
                {
                    continue;
                }
                // An overridden segment text fails the check.
                if (!string.IsNullOrEmpty(segments[i - 1].ValueOverride))
                {
                    return false;
                }
                measured = segments[i - 1].Value;
                dimensionOrigin = segments[i - 1].Origin;
                break;
            }
        }
        // No matching pair leaves measured or origin unset.
        if (!measured.HasValue || dimensionOrigin == null)
        {
            reason = "No adjacent existing native segment verifies the current centre and datum identities.";
            return false;
        }
        // The verification works in paper millimetres, so the value and tolerance are divided by
        // frame.Unit.
        return JalnotiaDimensionVerification.Verify(frame.Point(center), frame.Point(datum.Origin), frame.Direction(datum.Normal),
            measured.Value / frame.Unit, frame.Point(dimensionOrigin), Tolerance / frame.Unit, out reason);
    }

    /// <summary>
    /// True if the two references are the datum and any one candidate, in either order, as judged
    /// by reference identity.
    /// </summary>
    private static bool MatchCenterDatumPair(Document doc, Reference a, Reference b,
        JalnotiaDimensionReferences.Datum datum, IList<Reference> candidates)
    {
        var pair = new List<Reference> { a, b };
        foreach (var candidate in candidates)
        {
            // The discarded outputs are the map and reason; only success matters here.
            if (JalnotiaDimensionReferenceIdentity.TryMap(doc, new List<Reference> { datum.Reference, candidate },
                pair, out _, out _))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// True when the dimension is a straight line parallel to the direction in either sense, within
    /// a 0.999999 cosine.
    /// </summary>
    private static bool DirectionMatches(Dimension dimension, XYZ expected)
    {
        return dimension.Curve is Line line && Math.Abs(line.Direction.Normalize().DotProduct(expected)) >= 0.999999;
    }

    /// <summary>
    /// Builds a text key for a direction, the same for both senses, in the same canonical
    /// orientation as ConsolidateChains. Example: (0, -2) becomes "0.000000:1.000000"; (-1, 1)
    /// becomes "0.707107:-0.707107".
    /// </summary>
    private static string DirectionKey(JalnotiaDimensionLayout.Point2 direction)
    {
        var length = Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y);
        var x = direction.X / length;
        var y = direction.Y / length;
        // Flips the vector so X is positive, or Y is positive when X is near zero, making opposite
        // directions share a key.
        if (x < -1e-6 || (Math.Abs(x) < 1e-6 && y < 0))
        {
            x = -x;
            y = -y;
        }
        // Near-zero components are snapped to 0, so a "-0" or tiny noise never produces a
        // different key.
        if (Math.Abs(x) < 1e-6) x = 0;
        if (Math.Abs(y) < 1e-6) y = 0;
        // Six decimals and invariant culture keep keys the same across locales.
        return x.ToString("F6", CultureInfo.InvariantCulture) + ":" + y.ToString("F6", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Ids of selected opening elements, plus every local element tagged by a selected tag,
    /// whatever its kind. Only ids that are also targets affect the run.
    /// </summary>
    private static HashSet<long> SelectedOpeningIds(UIDocument ui, Document doc)
    {
        var result = new HashSet<long>();
        foreach (var id in ui.Selection.GetElementIds())
        {
            var selected = doc.GetElement(id);
            if (selected != null && OpeningDetectionEngine.IsOpeningElement(selected))
            {
                result.Add(id.Value);
            }
            // Selecting a tag counts as selecting the elements it tags.
            if (selected is IndependentTag tag)
            {
                foreach (var taggedId in tag.GetTaggedLocalElementIds()) result.Add(taggedId.Value);
            }
        }
        return result;
    }

    /// <summary>
    /// Builds paper-space obstacles from the openings, visible text notes, registry dimensions and
    /// tag geometry, each labelled with its kind for logging.
    /// </summary>
    private static List<Blocker> ReadBlockers(Document doc, View view, Frame frame,
        List<Element> openings, List<JalnotiaDimensionRegistry.Entry> dimensions, Operation operation)
    {
        var result = new List<Blocker>();
        foreach (var opening in openings) AddBlocker(result, opening, view, frame, opening.UniqueId, operation);
        foreach (TextNote note in new FilteredElementCollector(doc, view.Id).OfClass(typeof(TextNote)))
        {
            // Hidden text notes are left out.
            if (!note.IsHidden(view)) AddBlocker(result, note, view, frame, null, operation);
        }
        foreach (var entry in dimensions)
        {
            AddBlocker(result, entry.Dimension, view, frame, null, operation);
        }
        // Only visible tags feed the tag obstacle reader.
        var tags = new FilteredElementCollector(doc, view.Id)
            .OfClass(typeof(IndependentTag)).Cast<IndependentTag>()
            .Where(t => !t.IsHidden(view)).ToList();
        foreach (var geometry in JalnotiaDimensionObstacles.Read(doc, view, tags, operation.Check, operation.Stage))
        {
            foreach (var box in JalnotiaDimensionObstacles.ToPaper(geometry, frame.Point, frame.Box))
            {
                // Each tag's shapes become separate blockers, labelled as a leader segment, a
                // leader envelope, an exact head or a conservative envelope.
                result.Add(new Blocker
                {
                    Obstacle = box,
                    ElementId = geometry.TagId,
                    SourceKey = geometry.OpeningKey,
                    Kind = box.LeaderLine.HasValue ? "tag-leader-segment"
                        : box.LeaderPolygon != null ? "tag-leader-envelope"
                        : geometry.IsExactHead ? "tag-head" : "tag-conservative-envelope",
                });
            }
        }
        return result;
    }

    /// <summary>
    /// Each dimension is listed under every target opening it either claims in JALNOTIA metadata or
    /// references by element id.
    /// </summary>
    private static Dictionary<string, List<JalnotiaDimensionRegistry.Entry>> IndexExisting(List<Element> openings,
        List<JalnotiaDimensionRegistry.Entry> dimensions, Operation operation)
    {
        // Maps opening id values to UniqueIds, so references, which carry element ids, can be
        // keyed by UniqueId.
        var elementById = openings.ToDictionary(element => element.Id.Value, element => element.UniqueId);
        var uniqueIds = new HashSet<string>(elementById.Values, StringComparer.Ordinal);
        var result = new Dictionary<string, List<JalnotiaDimensionRegistry.Entry>>(StringComparer.Ordinal);
        foreach (var entry in dimensions)
        {
            operation.Check();
            // A set, so a dimension both claiming and referencing an opening is listed under it
            // once.
            var keys = new HashSet<string>(StringComparer.Ordinal);
            // Metadata claims count only for JALNOTIA entries and only for openings in the target
            // list.
            if (entry.IsJalnotia)
            {
                foreach (var member in entry.Members)
                {
                    if (uniqueIds.Contains(member.OpeningUniqueId)) keys.Add(member.OpeningUniqueId);
                }
            }
            // Any dimension, including ones from other sources, is indexed under each target
            // opening its references point at.
            foreach (Reference reference in entry.Dimension.References)
            {
                if (reference != null && elementById.TryGetValue(reference.ElementId.Value, out var key)) keys.Add(key);
            }
            foreach (var key in keys)
            {
                if (!result.TryGetValue(key, out var list))
                {
                    result.Add(key, list = new List<JalnotiaDimensionRegistry.Entry>());
                }
                list.Add(entry);
            }
        }
        return result;
    }

    /// <summary>
    /// Adds one rectangular obstacle for an element. The kind is "opening" when an opening id is
    /// given, otherwise it follows the element's type.
    /// </summary>
    private static void AddBlocker(List<Blocker> result, Element element, View view, Frame frame,
        string openingId, Operation operation)
    {
        operation.Check();
        // View bounds are preferred, with model bounds as the fallback. An element with neither
        // adds nothing.
        var box = element.get_BoundingBox(view) ?? element.get_BoundingBox(null);
        if (box != null)
        {
            result.Add(new Blocker
            {
                OpeningId = openingId,
                Kind = openingId != null ? "opening" : element is Dimension ? "dimension" : element is TextNote ? "text-note" : "element",
                ElementId = element.Id.Value,
                SourceKey = element.UniqueId,
                Obstacle = new JalnotiaDimensionLayout.Obstacle { Bounds = frame.Box(box) },
            });
        }
    }

    /// <summary>
    /// Sets the crop limits used for layout checks. There are none when the crop box or annotation
    /// crop is off. A split or multi-loop crop throws.
    /// </summary>
    private static void ReadCrop(View view, Frame frame, JalnotiaDimensionLayout.Settings settings)
    {
        // Without an active crop box no crop limit is applied.
        if (!view.CropBoxActive)
        {
            return;
        }
        using (var manager = view.GetCropRegionShapeManager())
        {
            // Split or multi-loop crops are refused, because the checks assume one convex region.
            if (manager.Split || manager.GetCropShape().Count > 1)
            {
                throw new InvalidOperationException("Use an unsplit crop view for opening dimensions.");
            }
            var annotationCrop = view.get_Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE);
            // A missing parameter or a value of 0 leaves annotations unlimited by crop.
            if (annotationCrop == null || annotationCrop.AsInteger() == 0)
            {
                return;
            }
            // The annotation crop curves are tessellated and converted to paper points.
            var points = manager.GetAnnotationCropShape()
                .SelectMany(c => c.Tessellate()).Select(frame.Point).ToList();
            if (points.Count < 4)
            {
                throw new InvalidOperationException("Cannot read the annotation crop.");
            }
            // Crop is the bounding rectangle of those points, a quick first test.
            settings.Crop = new JalnotiaDimensionLayout.Rect2(points.Min(p => p.X), points.Min(p => p.Y),
                points.Max(p => p.X), points.Max(p => p.Y));
            // ContainsEnvelope requires all four rectangle corners to lie inside the point
            // polygon.
            settings.ContainsEnvelope = r => new[]
            {
                new JalnotiaDimensionLayout.Point2(r.MinX, r.MinY), new JalnotiaDimensionLayout.Point2(r.MaxX, r.MinY),
                new JalnotiaDimensionLayout.Point2(r.MaxX, r.MaxY), new JalnotiaDimensionLayout.Point2(r.MinX, r.MaxY),
            }.All(p => InConvex(p, points));
        }
    }

    /// <summary>
    /// Tests a point against a convex polygon given in either winding. The point is inside or on an
    /// edge unless the edge cross products have both signs.
    /// </summary>
    private static bool InConvex(JalnotiaDimensionLayout.Point2 p, List<JalnotiaDimensionLayout.Point2> polygon)
    {
        var hasPositive = false;
        var hasNegative = false;
        for (var i = 0; i < polygon.Count; i++)
        {
            var a = polygon[i];
            var b = polygon[(i + 1) % polygon.Count];
            // The cross product's sign shows which side of edge a–b the point lies on. Values
            // within 1e-6 count as on the edge.
            var cross = (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);
            hasPositive |= cross > 1e-6;
            hasNegative |= cross < -1e-6;
        }
        // Example: for the square (0,0),(1,0),(1,1),(0,1), the point (0.5, 0.5) gives only
        // positive values and is inside; (2, 0.5) gives both signs and is outside.
        return !(hasPositive && hasNegative);
    }

    /// <summary>
    /// Accepts non-template floor, ceiling and engineering plans, sections and elevations.
    /// </summary>
    private static bool Supported(View view)
    {
        return view != null && !view.IsTemplate
            && (view.ViewType == ViewType.FloorPlan || view.ViewType == ViewType.CeilingPlan
                || view.ViewType == ViewType.EngineeringPlan || view.ViewType == ViewType.Section
                || view.ViewType == ViewType.Elevation);
    }

    /// <summary>
    /// Plans use a point at their level's elevation as the plane origin; other views use the view
    /// origin.
    /// </summary>
    private static XYZ DimensionPlaneOrigin(View view)
    {
        if (!(view is ViewPlan plan))
        {
            return view.Origin;
        }
        // A plan without a generating level cannot give the dimension plane, so it throws.
        if (plan.GenLevel == null)
        {
            throw new InvalidOperationException("The plan has no associated level for dimension placement.");
        }
        // Only Z matters for projecting onto a horizontal plan plane, so X and Y are 0.
        return new XYZ(0, 0, plan.GenLevel.ProjectElevation);
    }

    /// <summary>
    /// Shows the message and returns Cancelled, so the command makes no change.
    /// </summary>
    private static Result Explain(string text)
    {
        TaskDialog.Show("JALNOTIA - Opening Dimensions", text);
        return Result.Cancelled;
    }

    /// <summary>
    /// The "id: reason" format is what Create parses back into review ids and what ShowReport
    /// groups by reason.
    /// </summary>
    private static void Issue(List<string> issues, Element opening, string reason)
    {
        issues.Add(opening.Id.Value + ": " + reason);
    }

    /// <summary>
    /// Builds the summary dialog and log entry, and offers command links that select and show the
    /// created dimensions or the openings needing review.
    /// </summary>
    private static void ShowReport(UIDocument ui, int targets, int complete, int created, int measurements,
        int chains, int partial, int arranged, int needsArrangement, int existing, int deferred,
        List<string> issues, List<string> notices, List<ElementId> createdIds, List<ElementId> reviewIds)
    {
        // The heading depends on whether dimensions were created, whether arrangement is pending,
        // and whether a run with nothing new was fully clean.
        var heading = created > 0
            ? needsArrangement > 0 ? "Measurements created; arrangement needs review"
                : "Created " + created + " dimensions"
            : complete > 0 && issues.Count == 0 && deferred == 0
                ? "No new dimensions needed" : "No dimensions were created";
        var report = "Openings in this run: " + targets
            + "\nOpenings fully located: " + complete
            + "\nNew dimension annotations: " + created + " (chains: " + chains + ")"
            + "\nNew opening measurements: " + measurements
            + "\nPartially located floor openings: " + partial
            + "\nArranged annotations: " + arranged
            + "\nAnnotations needing arrangement: " + needsArrangement
            + "\nExisting verified measurements: " + existing
            + "\nOpenings requiring review: " + issues.Count
            + "\nRemaining for another run: " + deferred;
        if (issues.Count > 0)
        {
            // Strips the "id: " prefix and groups identical reasons. The four most frequent are
            // shown, ties in ordinal order.
            var summary = issues.Select(issue =>
                {
                    var separator = issue.IndexOf(": ", StringComparison.Ordinal);
                    return separator >= 0 ? issue.Substring(separator + 2) : issue;
                })
                .GroupBy(reason => reason, StringComparer.Ordinal)
                .OrderByDescending(group => group.Count())
                .ThenBy(group => group.Key, StringComparer.Ordinal)
                .Take(4)
                .Select(group => group.Count() + " openings: " + group.Key);
            // Shown as "count openings: reason" lines.
            report += "\n\nMain reasons:\n" + string.Join("\n", summary);
        }
        var details = new StringBuilder("Automatic mode uses nearby native wall/column references and verified opening centres.\n");
        details.AppendLine("Wall openings need one along-wall dimension. Floor openings need two perpendicular dimensions.");
        details.AppendLine("Existing dimensions were retained. Floor openings with one verified direction remain partial; rerun adds only missing directions. Review text and witness lines at the final drawing scale.");
        if (created > 0)
        {
            details.AppendLine("Creation and arrangement are separate steps. Valid measurements remain even when arrangement needs review. Use Show created dimensions below to locate them.");
        }
        if (needsArrangement > 0)
        {
            details.AppendLine("Use Arrange Dimensions to arrange the retained annotations. Running Automatic Dimensions again adds only missing measurements.");
        }
        if (deferred > 0)
        {
            details.AppendLine("The bounded time limit was reached. Run again: valid existing dimensions are retained and missing measurements are processed.");
        }
        details.AppendLine("Hold Esc to cancel between steps. A native Revit call must return before cancellation can be handled.");
        foreach (var issue in issues.Take(40))
        {
            details.AppendLine(issue);
        }
        foreach (var notice in notices.Take(10))
        {
            details.AppendLine("Search note: " + notice);
        }
        // The log gets every issue and notice; the dialog shows at most 40 issues and 10 notices.
        JalnotiaLogService.Info("OpeningDimensionsReport", heading + "\n" + report + "\nAll issues:\n"
            + string.Join("\n", issues) + "\nSearch notes:\n" + string.Join("\n", notices));
        // A warning icon shows for pending arrangement, partial openings, issues or deferred work.
        var dialog = new TaskDialog("JALNOTIA - Automatic Dimensions")
        {
            TitleAutoPrefix = false,
            MainInstruction = heading,
            MainIcon = needsArrangement > 0 || partial > 0 || issues.Count > 0 || deferred > 0
                ? TaskDialogIcon.TaskDialogIconWarning : TaskDialogIcon.TaskDialogIconInformation,
            MainContent = report,
            ExpandedContent = details.ToString(),
            CommonButtons = TaskDialogCommonButtons.Close,
        };
        // Links appear only when there is something to select.
        if (createdIds.Count > 0)
        {
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Show created dimensions in this view");
        }
        if (reviewIds.Count > 0)
        {
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Show openings requiring review");
        }
        // The chosen link selects the ids and zooms the view to them.
        var selection = dialog.Show();
        if (selection == TaskDialogResult.CommandLink1)
        {
            ui.Selection.SetElementIds(createdIds);
            ui.ShowElements(createdIds);
        }
        else if (selection == TaskDialogResult.CommandLink2)
        {
            ui.Selection.SetElementIds(reviewIds);
            ui.ShowElements(reviewIds);
        }
    }

    /// <summary>
    /// Shared cancellation and logging for one run. Built with a window handle, Check polls Escape
    /// and Stage writes to the command log; built with delegates, both are forwarded to the caller.
    /// </summary>
    internal sealed class Operation
    {
        private readonly IntPtr window;
        private readonly Action externalCheck;
        private readonly Action<string> externalLog;
        /// <summary>
        /// The next elapsed-milliseconds time at which Escape may be polled.
        /// </summary>
        private long keyCheck;
        /// <summary>
        /// Count of general reference diagnostics already handed out.
        /// </summary>
        private int referenceDiagnostics;
        /// <summary>
        /// Count of chain reference diagnostics already handed out.
        /// </summary>
        private int chainReferenceDiagnostics;
        /// <summary>
        /// Win32 key state and foreground window calls used by Check.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int key);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
        /// <summary>
        /// Started when the Operation is created; gives the elapsed time for logs and the poll
        /// throttle.
        /// </summary>
        private readonly Stopwatch timer = Stopwatch.StartNew();
        /// <summary>
        /// The first eight characters of a new GUID label every log line of one run.
        /// </summary>
        private readonly string run = Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// Check polls Escape only while this window is in the foreground.
        /// </summary>
        internal Operation(IntPtr handle) { window = handle; }
        /// <summary>
        /// Caller-driven mode: no window handle, so key polling never happens.
        /// </summary>
        internal Operation(Action checkpoint, Action<string> log)
        {
            externalCheck = checkpoint;
            externalLog = log;
        }
        /// <summary>
        /// Throws OperationCanceledException when the user holds Escape in the Revit window. The
        /// caller's own checkpoint, when given, replaces the key poll.
        /// </summary>
        internal void Check()
        {
            if (externalCheck != null)
            {
                externalCheck();
                return;
            }
            // Polls at most once every 50 ms, so frequent calls stay cheap.
            if (timer.ElapsedMilliseconds < keyCheck) return;
            keyCheck = timer.ElapsedMilliseconds + 50;
            // 0x1b is the Escape virtual-key code; a negative key state means it is held.
            if (window != IntPtr.Zero && GetForegroundWindow() == window && GetAsyncKeyState(0x1b) < 0)
                throw new OperationCanceledException("Opening dimensions cancelled.");
        }

        /// <summary>
        /// Log lines carry the run label and elapsed milliseconds, unless a caller log replaces
        /// them.
        /// </summary>
        internal void Stage(string text)
        {
            if (externalLog != null)
            {
                externalLog(text);
                return;
            }
            JalnotiaLogService.Info("OpeningDimensions", "run=" + run + " version=0.4.24"
                + " ms=" + timer.ElapsedMilliseconds + " " + text);
        }

        /// <summary>
        /// Returns true for the first 160 general and the first 32 chain diagnostic requests, then
        /// false.
        /// </summary>
        internal bool TakeReferenceDiagnostic(bool chain)
        {
            if (!chain)
            {
                return referenceDiagnostics++ < 160;
            }
            return chainReferenceDiagnostics++ < 32;
        }
    }

    /// <summary>
    /// Converts between model coordinates and the view's paper plane in millimetres, using the
    /// view's right, up and normal directions.
    /// </summary>
    private sealed class Frame
    {
        internal XYZ Origin;
        internal XYZ Right;
        internal XYZ Up;
        internal XYZ Normal;
        /// <summary>
        /// Model feet per paper millimetre at the view scale.
        /// </summary>
        internal double Unit;
        /// <summary>
        /// Projects a model point onto the right and up axes relative to Origin and divides by
        /// Unit, giving paper millimetres.
        /// </summary>
        internal JalnotiaDimensionLayout.Point2 Point(XYZ p) { var v = p - Origin; return new JalnotiaDimensionLayout.Point2(v.DotProduct(Right) / Unit, v.DotProduct(Up) / Unit); }
        /// <summary>
        /// A direction is projected but not scaled, so a unit vector in the view plane stays unit
        /// length.
        /// </summary>
        internal JalnotiaDimensionLayout.Point2 Direction(XYZ d) { return new JalnotiaDimensionLayout.Point2(d.DotProduct(Right), d.DotProduct(Up)); }
        /// <summary>
        /// The inverse of Point. The result lies on the view plane through Origin, so
        /// World(Point(p)) drops p's normal component.
        /// </summary>
        internal XYZ World(JalnotiaDimensionLayout.Point2 p) { return Origin + Right * (p.X * Unit) + Up * (p.Y * Unit); }

        /// <summary>
        /// Projects all eight corners of a possibly transformed box and returns their paper
        /// bounding rectangle.
        /// </summary>
        internal JalnotiaDimensionLayout.Rect2 Box(BoundingBoxXYZ box)
        {
            var points = new List<JalnotiaDimensionLayout.Point2>();
            for (var x = 0; x < 2; x++)
            {
                for (var y = 0; y < 2; y++)
                {
                    for (var z = 0; z < 2; z++)
                    {
                        points.Add(Point(box.Transform.OfPoint(new XYZ(x == 0 ? box.Min.X : box.Max.X,
                            y == 0 ? box.Min.Y : box.Max.Y, z == 0 ? box.Min.Z : box.Max.Z))));
                    }
                }
            }
            return new JalnotiaDimensionLayout.Rect2(points.Min(p => p.X), points.Min(p => p.Y),
                points.Max(p => p.X), points.Max(p => p.Y));
        }
    }

    /// <summary>
    /// A paper-space obstacle with the element and source key used when logging layout failures.
    /// </summary>
    private sealed class Blocker
    {
        internal string OpeningId;
        internal JalnotiaDimensionLayout.Obstacle Obstacle;
        internal string Kind;
        internal long ElementId;
        internal string SourceKey;
    }

    /// <summary>
    /// One planned measuring direction for an opening: the datum, up to eight centre candidates,
    /// the direction key, and an existing registry entry when the axis is already measured.
    /// </summary>
    private sealed class AxisWork
    {
        /// <summary>
        /// Datum whose normal is the measuring direction.
        /// </summary>
        internal JalnotiaDimensionReferences.Datum Datum;
        /// <summary>
        /// Native centre references that can be dimensioned along the datum normal.
        /// </summary>
        internal List<Reference> Candidates;
        /// <summary>
        /// The canonical direction key from DirectionKey.
        /// </summary>
        internal string Key;
        /// <summary>
        /// Non-null when an existing dimension already covers this axis, so nothing is created for
        /// it.
        /// </summary>
        internal JalnotiaDimensionRegistry.Entry Existing;
    }

    /// <summary>
    /// An opening ready for creation, with its centre, host context, candidate plans, paper bounds
    /// and retained axes.
    /// </summary>
    private sealed class Work
    {
        internal Element Opening;
        internal JalnotiaDimensionReferences.Center Center;
        internal JalnotiaDimensionReferences.OpeningContext Context;
        /// <summary>
        /// Alternative plans in order; creation stops once the required directions are covered.
        /// </summary>
        internal List<List<AxisWork>> Plans;
        /// <summary>
        /// Null when neither view nor model bounds were available.
        /// </summary>
        internal JalnotiaDimensionLayout.Rect2? Bounds;
        /// <summary>
        /// Retained axes are registered first, so only missing directions are created.
        /// </summary>
        internal List<AxisWork> Retained = new List<AxisWork>();
    }

    /// <summary>
    /// One single dimension offered for chain consolidation: either created in this run or existing
    /// (ExistingSource). It carries the verified references and the fresh creation references.
    /// </summary>
    private sealed class CreatedAxis
    {
        internal Work Work;
        internal AxisWork Axis;
        internal Dimension Dimension;
        /// <summary>
        /// Verified native references of the current dimension, checked against the chain
        /// afterwards.
        /// </summary>
        internal Reference CenterReference;
        internal Reference DatumReference;
        /// <summary>
        /// Fresh references passed to NewDimension when building a chain.
        /// </summary>
        internal Reference CreationCenterReference;
        internal Reference CreationDatumReference;
        /// <summary>
        /// True for dimensions from before this run; they get the text, settings and
        /// multi-reference checks.
        /// </summary>
        internal bool ExistingSource;
        /// <summary>
        /// Element id and UniqueId together detect a replaced element.
        /// </summary>
        internal ElementId SourceId;
        internal string SourceUniqueId;
        /// <summary>
        /// Ids of dimensions that belong to multi-reference annotations, used to re-check sources
        /// before conversion.
        /// </summary>
        internal ISet<long> MultiReferenceDimensionIds;
    }

    /// <summary>
    /// The outcome of ConsolidateExisting. Changed is true only after a committed conversion.
    /// </summary>
    internal sealed class ChainResult
    {
        internal int Chains;
        internal int ReplacedSingles;
        internal int Skipped;
        internal bool Cancelled;
        internal bool Changed;
        /// <summary>
        /// Starts as the deduplicated input ids and is replaced with the final ids after a commit.
        /// </summary>
        internal List<ElementId> DimensionIds = new List<ElementId>();
        internal List<string> Issues = new List<string>();
    }

    /// <summary>
    /// The cached result of VerifyExistingChain for one chain, with its datum and reason.
    /// </summary>
    private sealed class ChainCheck
    {
        internal bool Valid;
        internal JalnotiaDimensionReferences.Datum Datum;
        internal string Reason;
    }

    /// <summary>
    /// Limits native creation attempts for one opening by phase time, 12 seconds per opening and 24
    /// attempts. It counts failure reasons so the most frequent one can be reported.
    /// </summary>
    private sealed class AttemptBudget
    {
        internal Stopwatch Phase;
        private int attempts;
        /// <summary>
        /// Starts when the budget is made, that is, when the opening's creation begins.
        /// </summary>
        private readonly Stopwatch opening = Stopwatch.StartNew();
        /// <summary>
        /// Failure reason counts, keyed by exact text.
        /// </summary>
        private readonly Dictionary<string, int> failures = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Count of reference identity diagnostics logged for this opening.
        /// </summary>
        private int diagnostics;

        internal int Count { get { return attempts; } }

        /// <summary>
        /// Allows two diagnostics per opening.
        /// </summary>
        internal bool TakeDiagnostic()
        {
            return diagnostics++ < 2;
        }

        /// <summary>
        /// Blank reasons are not counted.
        /// </summary>
        internal void Failed(string reason)
        {
            if (string.IsNullOrWhiteSpace(reason))
            {
                return;
            }
            int count;
            failures.TryGetValue(reason, out count);
            failures[reason] = count + 1;
        }

        /// <summary>
        /// The most frequent reason wins, ties going to the ordinal-first text; with no failures
        /// the fallback is returned.
        /// </summary>
        internal string FailureSummary(string fallback)
        {
            if (failures.Count > 0)
            {
                return failures.OrderByDescending(pair => pair.Value)
                    .ThenBy(pair => pair.Key, StringComparer.Ordinal).First().Key;
            }
            return fallback;
        }

        /// <summary>
        /// Returns true and counts the attempt while limits remain. Otherwise it returns false with
        /// the limit reason, prefixed by the most frequent failure when one exists.
        /// </summary>
        internal bool Next(out string reason)
        {
            reason = "";
            // The phase limit is checked first, so its message wins when both limits are reached.
            if (Phase.Elapsed.TotalSeconds > PhaseSeconds)
            {
                reason = "Time limit reached; continue on the next run.";
            }
            else if (opening.Elapsed.TotalSeconds > 12 || attempts >= 24)
            {
                // 12 seconds or 24 attempts for one opening.
                reason = "Native-reference attempt limit reached for this opening.";
            }
            else
            {
                attempts++;
                return true;
            }
            // Keeps the limit text, so it can be appended when a failure reason is reported
            // instead.
            var limitReason = reason;
            reason = FailureSummary(reason);
            // Example: "Revit rolled back the dimension. (Native-reference attempt limit reached
            // for this opening.)".
            if (reason != limitReason)
            {
                reason += " (" + limitReason + ")";
            }
            return false;
        }
    }

    /// <summary>
    /// Marks identity failures in CreateVerified, which skip the remaining offsets for a candidate.
    /// </summary>
    private sealed class ReferenceIdentityException : InvalidOperationException
    {
        internal ReferenceIdentityException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// A failures preprocessor that rolls the transaction back on any error-severity failure and
    /// keeps their texts; warnings alone let it continue.
    /// </summary>
    private sealed class FailedDimensions : IFailuresPreprocessor
    {
        internal string Reason;

        /// <summary>
        /// Called by Revit during commit with the failures raised so far.
        /// </summary>
        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            // Only errors are considered; warnings are left to Revit.
            var errors = accessor.GetFailureMessages()
                .Where(message => message.GetSeverity() == FailureSeverity.Error).ToList();
            if (errors.Count == 0)
            {
                return FailureProcessingResult.Continue;
            }
            // Keeps at most five error descriptions, joined by "; ", for the commit failure
            // message.
            Reason = string.Join("; ", errors.Select(error => error.GetDescriptionText()).Take(5));
            // Rolling back makes the commit status differ from Committed, which the callers turn
            // into an exception carrying Reason.
            return FailureProcessingResult.ProceedWithRollBack;
        }
    }
}
