/*
 * Finds the walls and floors whose solids overlap a selected opening, searching the active model
 * and its directly loaded links, and returns them as hosts. The constructor builds the list of
 * sources: the active document first, then each loaded direct link with its transform, mapped
 * phase and any phase issues. TryResolve runs a per-opening pipeline: a padded bounding-box filter
 * in each source, phase and design-option checks, then Boolean intersection volumes passed to
 * JalnotiaPhysicalHostEvidence.Evaluate. Host solids are kept in a bounded cache shared across
 * calls until Dispose. Count budgets and a clock bound each search, and reaching any limit fails
 * the opening.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;

namespace JALNOTIA
{
    /// <summary>
    /// Read-only, bounded host evidence for a selected opening: active-model
    /// walls/floors plus intersecting walls/floors in directly loaded linked
    /// models. Host identity is document-qualified; link solids are transformed
    /// into the active model's coordinates before bounds tests and
    /// BooleanOperationsUtils use them. A candidate budget is a hard search
    /// limit and therefore fails recovery rather than accepting partial evidence.
    /// </summary>
    internal sealed class JalnotiaPhysicalOpeningHosts : IDisposable
    {
        /// <summary>
        /// Counts the active document as well, so at most 63 links can be added, because the active
        /// source always sits at index 0.
        /// </summary>
        private const int MaxSources = 64;
        private const int MaxCandidates = 128;       // distinct hosts meeting bounding volume
        private const int MaxSolidsPerElement = 64;  // positive-volume solids retained per element
        /// <summary>
        /// These two limits apply per ReadShape call and are shared across every nested instance
        /// level of one element's geometry.
        /// </summary>
        private const int MaxGeometryObjects = 10000;
        private const int MaxGeometryFaces = 12000;
        private const int MaxCachedHosts = 256;      // tested hosts retained for repeated openings
        /// <summary>
        /// The per-opening pair count restarts on each TryResolve call, while the per-command count
        /// accumulates in commandPairs for this object's whole lifetime.
        /// </summary>
        private const int MaxPairsPerOpening = 512;
        private const int MaxPairsPerCommand = 12000;
        /// <summary>
        /// Widens the opening's box on every side, so elements whose bounds come within this margin
        /// still pass the bounding-box filter.
        /// </summary>
        private const double BoxPadding = 0.00032808398950131233; // 0.1 mm in feet
        /// <summary>
        /// Enforced only inside Check, so a single long Revit API call can run past it; the overrun
        /// is noticed at the next poll.
        /// </summary>
        private const double SearchSeconds = 10.0;

        private readonly Document document;
        private readonly Action checkpoint;
        private readonly Action<string> log;
        private readonly List<Source> sources = new List<Source>();
        /// <summary>
        /// Keyed by Host.Key, for example "ACTIVE:" plus the element UniqueId, or the link UniqueId
        /// plus ":" plus the element UniqueId; this object owns and disposes the cached shapes.
        /// </summary>
        private readonly Dictionary<string, Shape> hostShapes = new Dictionary<string, Shape>(StringComparer.Ordinal);
        /// <summary>
        /// Holds keys in insertion order so HostShape can evict the oldest cached shape first.
        /// </summary>
        private readonly Queue<string> cacheOrder = new Queue<string>();
        /// <summary>
        /// Remembers host geometry read failures by key, so a later opening fails at once with the
        /// same message instead of reading the geometry again.
        /// </summary>
        private readonly Dictionary<string, string> failedShapes = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly ElementId activePhase;
        /// <summary>
        /// Set only by the constructor; when non-empty, every TryResolve call fails with this
        /// message.
        /// </summary>
        private string sourceFailure;
        /// <summary>
        /// Restarted by each TryResolve call; Check measures the time limit against it.
        /// </summary>
        private Stopwatch clock;
        private int commandPairs;
        private bool disposed;

        internal JalnotiaPhysicalOpeningHosts(Document doc, View view, Action check, Action<string> logger)
        {
            if (doc == null) throw new ArgumentNullException("doc");
            if (view == null) throw new ArgumentNullException("view");
            document = doc;
            // Null callbacks are replaced with no-op delegates, so later code can call them
            // without null checks.
            checkpoint = check ?? delegate { };
            log = logger ?? delegate { };
            Parameter phase = view.get_Parameter(BuiltInParameter.VIEW_PHASE);
            // A missing parameter or one of the wrong storage type leaves the phase invalid, which
            // the next check turns into viewPhaseIssue.
            activePhase = phase != null && phase.StorageType == StorageType.ElementId
                ? phase.AsElementId()
                : ElementId.InvalidElementId;
            // A non-empty viewPhaseIssue is copied into every source and later becomes each
            // candidate's ContextIssue; TryResolve also rejects the opening when this phase does
            // not resolve.
            string viewPhaseIssue = doc.GetElement(activePhase) is Phase ? "" :
                "The active view's construction phase is unavailable.";

            // The active source has an identity transform and no Link; a null Link is how later
            // code recognises the active model.
            sources.Add(new Source { Document = doc, ToHost = Transform.Identity, Phase = activePhase,
                PhaseIssue = viewPhaseIssue });
            int unloaded = 0;
            int nested = 0;
            using (FilteredElementCollector links = new FilteredElementCollector(doc)
                .OfClass(typeof(RevitLinkInstance))) {
                foreach (RevitLinkInstance link in links.Cast<RevitLinkInstance>()) {
                    checkpoint();
                    try {
                        // Nested link types are counted as excluded rather than as unloaded.
                        RevitLinkType linkType = doc.GetElement(link.GetTypeId()) as RevitLinkType;
                        // Nested link types are skipped before the link document is read, and they
                        // count only toward the nested total in the log.
                        if (linkType != null && linkType.IsNestedLink) { nested++; continue; }
                        Document linked = link.GetLinkDocument();
                        if (linked == null) { unloaded++; continue; }
                        // The limit is checked before the new source is added; breaking out leaves
                        // sourceFailure set, so every later TryResolve call fails.
                        if (sources.Count >= MaxSources) {
                            sourceFailure = "More than 63 direct loaded links are present; physical host recovery cannot complete its bounded source search.";
                            break;
                        }
                        // Link sources start with an invalid phase and keep it unless the phase
                        // mapping below is verified.
                        Source source = new Source { Document = linked, Link = link,
                            ToHost = link.GetTotalTransform(), Phase = ElementId.InvalidElementId,
                            PhaseIssue = viewPhaseIssue };
                        // This default diagnostic stays in place when the view phase is invalid,
                        // in which case the link's lifetime and phase mapping are never read.
                        string diagnostic = "hasPhases=not-read nativeStatus=not-read basis=invalid-view-phase";
                        if (viewPhaseIssue.Length == 0) {
                            // Sets Inactive and LinkPhaseIssue on the source as a side effect and
                            // returns a text used only in the log line.
                            diagnostic = ReadLinkLifetime(source);
                            try {
                                IDictionary<ElementId, ElementId> phaseMap = linkType == null ? null : linkType.GetPhaseMap();
                                ElementId mapped;
                                // The active phase is looked up as a key, and the mapped value
                                // must resolve to a Phase in the linked document; otherwise
                                // PhaseIssue is replaced and Phase stays invalid.
                                if (phaseMap == null || !phaseMap.TryGetValue(activePhase, out mapped) ||
                                    !(linked.GetElement(mapped) is Phase)) {
                                    source.PhaseIssue = "The linked model's phase mapping could not be verified.";
                                } else source.Phase = mapped;
                            } catch (Exception ex) when (Recoverable(ex)) {
                                source.PhaseIssue = "The linked model's phase mapping could not be verified: " + ex.Message;
                            }
                        }
                        log("physical-hosts.link-phase linkId=" + IdText(link.Id) +
                            " activePhase=" + IdText(activePhase) + " mappedPhase=" + IdText(source.Phase) +
                            " " + diagnostic + " inactive=" + source.Inactive +
                            (string.IsNullOrEmpty(source.LinkPhaseIssue) ? "" : " linkIssue=" + source.LinkPhaseIssue) +
                            (string.IsNullOrEmpty(source.PhaseIssue) ? "" : " mapIssue=" + source.PhaseIssue));
                        // A source with phase issues is still added; the issue is attached to its
                        // candidates rather than excluding the source.
                        sources.Add(source);
                        using (FilteredElementCollector nestedCollector = new FilteredElementCollector(linked)) {
                            // Nested instances inside each linked document are only counted for
                            // the log and are never searched.
                            nested += nestedCollector.OfClass(typeof(RevitLinkInstance)).GetElementCount();
                        }
                    } catch (Exception ex) when (Recoverable(ex)) {
                        // A failure on one link records the message and moves on to the next link;
                        // the last failure wins, and the source is not added if the failure came
                        // before the Add call.
                        sourceFailure = "A directly loaded host source could not be inspected: " + ex.Message;
                    }
                }
            }
            // Subtracts one so that the active document is not counted as a link.
            log("physical-hosts.sources directLoadedLinks=" + (sources.Count - 1) +
                " unloadedExcluded=" + unloaded + " nestedLinkInstancesExcluded=" + nested +
                " visibility=all-active-and-direct-loaded" +
                (string.IsNullOrEmpty(sourceFailure) ? "" : " issue=" + sourceFailure));
        }

        /// <summary>
        /// Reads whether the link instance has phases, its native phase status, and its created and
        /// demolished phases, then hands them to JalnotiaLinkPhasePolicy.EvaluateLink, which
        /// decides Inactive and the issue text. If the phase capability cannot be read,
        /// LinkPhaseIssue is set and the method returns early, leaving Inactive false.
        /// </summary>
        private string ReadLinkLifetime(Source source)
        {
            bool hasPhases;
            try {
                hasPhases = source.Link.HasPhases();
            } catch (Exception ex) when (Recoverable(ex)) {
                source.LinkPhaseIssue = "The intersecting link's phase capability could not be read: " + ex.Message;
                return "hasPhases=unavailable nativeStatus=not-read basis=capability-read-failed";
            }
            // This value stays "NotQueried" when the link reports no phases, and that value is
            // what reaches the policy.
            string nativeStatus = "NotQueried";
            string readFailure = "";
            ElementId created = null, demolished = null;
            int viewIndex = -1, createdIndex = -1, demolishedIndex = -1;
            bool lifecycleRead = false;
            if (hasPhases) {
                try {
                    ElementOnPhaseStatus status = source.Link.GetPhaseStatus(activePhase);
                    nativeStatus = status.ToString();
                } catch (Exception ex) when (Recoverable(ex)) {
                    nativeStatus = "Unreadable";
                    readFailure = "status-read-failed: " + ex.Message;
                }
                try {
                    created = source.Link.CreatedPhaseId;
                    demolished = source.Link.DemolishedPhaseId;
                    // Phase indices are computed only when the status text is "None"; in every
                    // other case they stay -1 and lifecycleRead stays false.
                    if (nativeStatus == "None") {
                        List<ElementId> phaseOrder = new List<ElementId>();
                        // The order comes from the host document's phase sequence, so each index
                        // is a position within the active model's phases.
                        foreach (Phase phase in document.Phases) phaseOrder.Add(phase.Id);
                        viewIndex = PhaseIndex(phaseOrder, activePhase);
                        createdIndex = PhaseIndex(phaseOrder, created);
                        demolishedIndex = PhaseIndex(phaseOrder, demolished);
                        // The lifecycle counts as read whenever both ids are non-null, even if
                        // either id is InvalidElementId.
                        lifecycleRead = created != null && demolished != null;
                    }
                } catch (Exception ex) when (Recoverable(ex)) {
                    lifecycleRead = false;
                    readFailure += (readFailure.Length == 0 ? "" : " | ") + "lifecycle-read-failed: " + ex.Message;
                }
            }
            JalnotiaLinkPhasePolicy.Result decision = JalnotiaLinkPhasePolicy.EvaluateLink(hasPhases, nativeStatus,
                viewIndex, createdIndex, demolishedIndex, lifecycleRead);
            source.Inactive = decision.Inactive;
            source.LinkPhaseIssue = decision.Issue;
            return "hasPhases=" + hasPhases + " nativeStatus=" + nativeStatus +
                " effectiveStatus=" + decision.EffectiveStatus + " basis=" + decision.Basis +
                " createdPhase=" + (hasPhases ? IdText(created) : "not-applicable") +
                " demolishedPhase=" + (hasPhases ? IdText(demolished) : "not-applicable") +
                " viewPhaseIndex=" + viewIndex + " createdPhaseIndex=" + createdIndex +
                " demolishedPhaseIndex=" + demolishedIndex + " lifecycleRead=" + lifecycleRead +
                (readFailure.Length == 0 ? "" : " readIssue=" + readFailure);
        }

        /// <summary>
        /// Returns -1 for InvalidElementId and -2 for a null id or one that is not in the list. For
        /// example, with order [A, B, C], id B gives 1 and an unknown id gives -2.
        /// </summary>
        private static int PhaseIndex(IList<ElementId> order, ElementId id)
        {
            if (id == null) return -2;
            if (id == ElementId.InvalidElementId) return -1;
            for (int i = 0; i < order.Count; i++) if (order[i] == id) return i;
            return -2;
        }

        private static string IdText(ElementId id)
        {
            return id == null ? "unavailable" : id.ToString();
        }

        /// <summary>
        /// Always leaves hosts as a non-null list; on any failure it returns false with a reason
        /// and an empty list. The steps run in this order: guards, phase checks, reading the
        /// opening solids, collecting candidates per source, measuring intersection volumes, and
        /// evaluating the evidence.
        /// </summary>
        internal bool TryResolve(Element opening, JalnotiaDimensionReferences.Center center,
            out IList<JalnotiaDimensionReferences.Host> hosts, out string reason)
        {
            hosts = new List<JalnotiaDimensionReferences.Host>();
            reason = "";
            // After Dispose the cache has been cleared, so further searches are refused.
            if (disposed) { reason = "The physical host search has already completed."; return false; }
            if (opening == null || !opening.IsValidObject || !document.Equals(opening.Document) ||
                center == null || !Finite(center.Point)) {
                reason = "The opening has no readable local physical centre.";
                return false;
            }
            if (!string.IsNullOrEmpty(sourceFailure)) { reason = sourceFailure; return false; }
            // An exhausted command budget is checked before any geometry is read, so the remaining
            // openings are deferred cheaply.
            if (commandPairs >= MaxPairsPerCommand) {
                reason = "The command's " + MaxPairsPerCommand +
                    " solid-intersection budget is exhausted; this opening's physical hosts were not checked. Process a smaller selection.";
                log("physical-hosts.deferred opening=" + opening.Id.Value + " reason=" + reason);
                return false;
            }
            clock = Stopwatch.StartNew();
            int pairs = 0;
            List<JalnotiaPhysicalHostEvidence.Evidence> evidence = new List<JalnotiaPhysicalHostEvidence.Evidence>();
            List<Candidate> candidates = new List<Candidate>();
            try {
                // The checkpoint and time limit are polled between expensive Revit API calls.
                Check();
                // Re-checked on every call, because the phase is resolved against the document at
                // call time.
                if (!(document.GetElement(activePhase) is Phase)) {
                    reason = "The active view's construction phase is unavailable for physical host recovery.";
                    return false;
                }
                // Only openings that are New or Existing in the active phase go on to the host
                // search.
                ElementOnPhaseStatus status = opening.GetPhaseStatus(activePhase);
                if (status != ElementOnPhaseStatus.New && status != ElementOnPhaseStatus.Existing) {
                    reason = "The opening's phase status is " + status + " in active phase " +
                        IdText(activePhase) + "; automatic physical host recovery requires an existing/new opening.";
                    return false;
                }

                // The opening is read in active-model coordinates; the caller owns this shape and
                // disposes it in the finally below.
                Shape openingShape = ReadShape(opening, Transform.Identity);
                try {
                    // The list is empty when every solid was zero-volume or skipped, so an opening
                    // made only of voids stops here.
                    if (openingShape.Solids.Count == 0) {
                        reason = "The opening has no positive-volume physical solid; a void or symbolic outline cannot establish an intersecting host.";
                        return false;
                    }
                    // Stops the same source and element key from becoming two candidates within
                    // this call.
                    HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                    foreach (Source source in sources) {
                        Check();
                        // A whole link judged inactive contributes no candidates at all.
                        if (source.Inactive) continue;
                        // Convert the padded opening bounds into the source's coordinates
                        // as a conservative axis-aligned box.
                        XYZ pad = new XYZ(BoxPadding, BoxPadding, BoxPadding);
                        // Padding is applied before transforming. All eight corners go through the
                        // inverse link transform, so a rotated link still gets a box that contains
                        // the region; a 90° rotation, for example, swaps the X and Y extents.
                        Bounds local = TransformBounds(openingShape.Bounds.Min - pad,
                            openingShape.Bounds.Max + pad, source.ToHost.Inverse);
                        Outline outline = new Outline(local.Min, local.Max);
                        try {
                            using (BoundingBoxIntersectsFilter filter = new BoundingBoxIntersectsFilter(outline))
                            using (ElementMulticategoryFilter category = new ElementMulticategoryFilter(
                                new[] { BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors }))
                            using (FilteredElementCollector nearby = new FilteredElementCollector(source.Document))
                            {
                                foreach (Element item in nearby.WherePasses(category).WherePasses(filter)
                                                              .WhereElementIsNotElementType()) {
                                    Check();
                                    // Keeps only Wall and Floor instances, even though the
                                    // category filter alone could pass other classes.
                                    if (!(item is Wall || item is Floor)) continue;
                                    // Skip the opening itself in the active model; a linked
                                    // element with the same id remains a candidate.
                                    if (source.Link == null && item.Id == opening.Id) continue;
                                    string key = (source.Link == null ? "ACTIVE" : source.Link.UniqueId) + ":" + item.UniqueId;
                                    if (!seen.Add(key)) continue;
                                    // The limit counts distinct keys across all sources together,
                                    // and exceeding it fails the whole opening rather than
                                    // truncating the list.
                                    if (candidates.Count >= MaxCandidates) {
                                        throw new SearchLimitException("More than " + MaxCandidates +
                                            " nearby wall/floor candidates overlap the opening bounds; no partial host inference was retained.");
                                    }
                                    Candidate candidate = new Candidate {
                                        Source = source,
                                        Host = new JalnotiaDimensionReferences.Host { Element = item, Link = source.Link,
                                            ToHost = source.ToHost, Key = key } };
                                    // Phase and design-option context is decided before the
                                    // candidate is stored.
                                    ReadContext(candidate, opening);
                                    candidates.Add(candidate);
                                }
                            }
                        } finally { outline.Dispose(); }
                    }
                    // Ordinal sorting by key makes the evidence order and the returned host order
                    // independent of collector order.
                    candidates = candidates.OrderBy(c => c.Host.Key, StringComparer.Ordinal).ToList();

                    foreach (Candidate candidate in candidates) {
                        Check();
                        double best = 0.0;
                        // Inactive candidates skip reading geometry and are recorded with a volume
                        // of 0.
                        if (!candidate.Inactive) {
                            Shape hostShape = HostShape(candidate);
                            // A host with no solid cannot be ruled out, so it aborts the opening
                            // instead of counting as disjoint.
                            if (hostShape.Solids.Count == 0) {
                                throw new InvalidOperationException("A nearby wall/floor has no readable physical solid; its host relationship could not be ruled out (" + candidate.Host.Key + ").");
                            }
                            foreach (OwnedSolid left in openingShape.Solids) {
                                // Stops once any pair exceeds the tolerance, so best is not always
                                // the largest overlap, only the proof that one exists.
                                if (best > JalnotiaPhysicalHostEvidence.VolumeTolerance) break;
                                foreach (OwnedSolid right in hostShape.Solids) {
                                    Check();
                                    // Pairs whose boxes do not meet skip the Boolean operation and
                                    // do not count toward either budget.
                                    if (!left.Bounds.Intersects(right.Bounds)) continue;
                                    // Because of short-circuit evaluation, commandPairs is
                                    // incremented only when the per-opening count is still within
                                    // its limit.
                                    if (++pairs > MaxPairsPerOpening || ++commandPairs > MaxPairsPerCommand) {
                                        throw new SearchLimitException("The bounded solid-intersection budget was reached; no partial host inference was retained.");
                                    }
                                    using (Solid common = BooleanOperationsUtils.ExecuteBooleanOperation(
                                        left.Solid, right.Solid, BooleanOperationsType.Intersect)) {
                                        // Null is not an empty intersection; treating it as zero
                                        // would turn unknown evidence into disjoint proof.
                                        if (common == null) {
                                            throw new InvalidOperationException("Revit returned no solid-intersection result for " +
                                                candidate.Host.Key + ".");
                                        }
                                        // The absolute value is used so that the volume's sign
                                        // cannot hide an overlap.
                                        double volume = Math.Abs(common.Volume);
                                        if (!Finite(volume)) {
                                            throw new InvalidOperationException("Revit returned a non-finite intersection volume.");
                                        }
                                        best = Math.Max(best, volume);
                                    }
                                    if (best > JalnotiaPhysicalHostEvidence.VolumeTolerance) break;
                                }
                            }
                        }
                        // Evidence is complete when the overlap is within tolerance or the
                        // candidate has no context issue; the issue text travels along as
                        // FailureReason.
                        evidence.Add(new JalnotiaPhysicalHostEvidence.Evidence { Key = candidate.Host.Key,
                            IntersectionVolume = best, Complete = best <= JalnotiaPhysicalHostEvidence.VolumeTolerance || string.IsNullOrEmpty(candidate.ContextIssue),
                            FailureReason = candidate.ContextIssue ?? "" });
                    }
                } finally { openingShape.Dispose(); }

                Check();
                // Check is passed in, so the evaluation also honours the checkpoint and the time
                // limit.
                JalnotiaPhysicalHostEvidence.Result inference = JalnotiaPhysicalHostEvidence.Evaluate(evidence,
                    true, MaxCandidates, Check);
                if (!inference.Success) {
                    reason = inference.Reason;
                    // A disjoint opening is a separate, expected state. Do not say that the
                    // complete source search failed merely because no nearby host was found.
                    if (inference.HostKeys.Count == 0 && evidence.All(x => x.Complete && x.IntersectionVolume <= JalnotiaPhysicalHostEvidence.VolumeTolerance))
                        reason += " Physical recovery checks the active model and directly loaded links only; a host already cut away by a void cannot be recovered by overlap.";
                    Log(opening, candidates.Count, pairs, 0, reason);
                    return false;
                }
                HashSet<string> accepted = new HashSet<string>(inference.HostKeys, StringComparer.Ordinal);
                // Hosts come out in sorted key order, because candidates was re-sorted above.
                hosts = candidates.Where(c => accepted.Contains(c.Host.Key)).Select(c => c.Host).ToList();
                Log(opening, candidates.Count, pairs, hosts.Count, "");
                return true;
            } catch (Exception ex) when (Recoverable(ex)) {
                JalnotiaPhysicalHostEvidence.Evaluate(evidence, false, MaxCandidates, null);
                hosts = new List<JalnotiaDimensionReferences.Host>();
                reason = "Physical host recovery was incomplete; no host was inferred. " + ex.Message;
                Log(opening, candidates.Count, pairs, 0, reason);
                return false;
            } finally {
                // Stopping the clock means a later Check outside a search cannot hit the time
                // limit.
                if (clock != null) clock.Stop();
            }
        }

        /// <summary>
        /// Sets ContextIssue and Inactive for one candidate. Later assignments overwrite earlier
        /// ones, so only the last applicable message survives, in this order of precedence: link
        /// design option, host design option, phase status, LinkPhaseIssue, PhaseIssue.
        /// </summary>
        private void ReadContext(Candidate candidate, Element opening)
        {
            Source source = candidate.Source;
            candidate.ContextIssue = source.PhaseIssue;
            if (!string.IsNullOrEmpty(source.LinkPhaseIssue)) candidate.ContextIssue = source.LinkPhaseIssue;
            if (string.IsNullOrEmpty(source.PhaseIssue)) {
                // The host's phase status is read only when the source's phase mapping was
                // verified, so Phase is a valid id here.
                ElementOnPhaseStatus status = candidate.Host.Element.GetPhaseStatus(source.Phase);
                // Temporary and Past hosts are set aside as inactive; any other status except
                // Existing or New, such as Demolished or Future, is reported as an issue instead.
                candidate.Inactive = status == ElementOnPhaseStatus.Temporary || status == ElementOnPhaseStatus.Past;
                if (!candidate.Inactive && status != ElementOnPhaseStatus.Existing &&
                    status != ElementOnPhaseStatus.New) {
                    candidate.ContextIssue = "An intersecting wall/floor has phase status " + status +
                        " in mapped phase " + IdText(source.Phase) + "; an existing/new physical host is required.";
                }
            }
            DesignOption openingOption = opening.DesignOption;
            DesignOption hostOption = candidate.Host.Element.DesignOption;
            // A linked host in any design option is always an issue; an active-model host in an
            // option is accepted only when the opening is in that same option.
            if (hostOption != null && (source.Link != null || openingOption == null || openingOption.Id != hostOption.Id)) {
                candidate.ContextIssue = "An intersecting wall/floor belongs to a design option whose compatibility with this opening cannot be verified.";
            }
            if (source.Link != null) {
                DesignOption linkOption = source.Link.DesignOption;
                // A link placed in a design option is accepted only when the opening
                // belongs to the same option.
                if (linkOption != null && (openingOption == null || openingOption.Id != linkOption.Id)) {
                    candidate.ContextIssue = "An intersecting host link belongs to an unverified design option.";
                }
            }
        }

        /// <summary>
        /// Returns a shape owned by the cache, so callers must not dispose it. A recorded failure
        /// is thrown again as a new InvalidOperationException without reading the geometry.
        /// </summary>
        private Shape HostShape(Candidate candidate)
        {
            Shape cached;
            if (hostShapes.TryGetValue(candidate.Host.Key, out cached)) return cached;
            string cachedFailure;
            if (failedShapes.TryGetValue(candidate.Host.Key, out cachedFailure)) {
                throw new InvalidOperationException(cachedFailure);
            }
            try {
                cached = ReadShape(candidate.Host.Element, candidate.Source.ToHost);
                // Evicts the oldest entries until there is room, disposing each one removed; each
                // key is queued once, when it is added.
                while (hostShapes.Count >= MaxCachedHosts && cacheOrder.Count > 0) {
                    string oldest = cacheOrder.Dequeue();
                    Shape evicted;
                    if (hostShapes.TryGetValue(oldest, out evicted)) { hostShapes.Remove(oldest); evicted.Dispose(); }
                }
                hostShapes.Add(candidate.Host.Key, cached);
                cacheOrder.Enqueue(candidate.Host.Key);
                return cached;
            } catch (Exception ex) when (Recoverable(ex)) {
                // Limit exceptions are not remembered, so a limit such as the clock is retried for
                // a later opening instead of being recorded as a permanent failure.
                if (!(ex is SearchLimitException) && failedShapes.Count < MaxCachedHosts) {
                    failedShapes[candidate.Host.Key] = "A nearby host's physical solid could not be read (" + candidate.Host.Key + "): " + ex.Message;
                }
                throw;
            }
        }

        /// <summary>
        /// Reads Fine-detail geometry without non-visible objects into a new shape owned by the
        /// caller; any exception disposes the partly filled shape before it is rethrown.
        /// </summary>
        private Shape ReadShape(Element element, Transform toHost)
        {
            Shape shape = new Shape();
            int objects = 0; int faces = 0;
            try {
                Check();
                using (Options options = new Options { DetailLevel = ViewDetailLevel.Fine,
                    IncludeNonVisibleObjects = false, ComputeReferences = false })
                using (GeometryElement geometry = element.get_Geometry(options)) {
                    Gather(geometry, toHost, shape, ref objects, ref faces, 0);
                }
                return shape;
            } catch { shape.Dispose(); throw; }
        }

        /// <summary>
        /// Walks the geometry recursively, adding each positive-volume solid in active-model
        /// coordinates. The object and face counters are passed by reference, so they total over
        /// every nested level of one element.
        /// </summary>
        private void Gather(GeometryElement geometry, Transform toHost, Shape shape,
            ref int objects, ref int faces, int depth)
        {
            if (geometry == null) return;
            if (depth > 16) {
                throw new SearchLimitException("Physical family geometry exceeds 16 nested instance levels.");
            }
            foreach (GeometryObject raw in geometry) {
                Check();
                if (++objects > MaxGeometryObjects) {
                    throw new SearchLimitException("Physical geometry exceeds " + MaxGeometryObjects + " objects per element.");
                }
                Solid solid = raw as Solid;
                if (solid != null) {
                    // Faces are counted before the empty-solid skip, so every solid counts toward
                    // the face limit.
                    faces += solid.Faces.Size;
                    if (faces > MaxGeometryFaces) {
                        throw new SearchLimitException("Physical geometry exceeds " + MaxGeometryFaces + " faces per element.");
                    }
                    if (solid.Faces.Size == 0) continue;
                    double volume = Math.Abs(solid.Volume);
                    if (!Finite(volume)) {
                        throw new InvalidOperationException("Physical solid volume is non-finite.");
                    }
                    // The threshold is in cubic feet; solids at or below it are dropped rather
                    // than treated as hosts.
                    if (volume <= 0.0000001) continue; // a void is never a host
                    if (shape.Solids.Count >= MaxSolidsPerElement) {
                        throw new SearchLimitException("Physical geometry exceeds " + MaxSolidsPerElement + " positive-volume solids per element.");
                    }
                    Solid placed = null;
                    try {
                        // A copy is always made, so the shape owns solids that are independent of
                        // the geometry element disposed after Gather.
                        placed = toHost.IsIdentity ? SolidUtils.Clone(solid) : SolidUtils.CreateTransformed(solid, toHost);
                        if (placed == null) throw new InvalidOperationException("The physical solid could not be copied.");
                        BoundingBoxXYZ box = placed.GetBoundingBox();
                        if (box == null) throw new InvalidOperationException("The physical solid has no readable bounds.");
                        // The box is defined in its own transform, so its corners are mapped to
                        // get axis-aligned bounds.
                        Bounds bounds = TransformBounds(box.Min, box.Max, box.Transform);
                        shape.Solids.Add(new OwnedSolid { Solid = placed, Bounds = bounds });
                        // Clearing placed hands ownership to the shape, so the finally block will
                        // not dispose a solid that was stored.
                        placed = null;
                        shape.Bounds.Add(bounds);
                    } finally {
                        if (placed != null) { try { placed.Dispose(); } catch { } }
                    }
                    continue;
                }
                GeometryInstance instance = raw as GeometryInstance;
                if (instance != null) {
                    using (GeometryElement nested = instance.GetSymbolGeometry())
                        Gather(nested, toHost.Multiply(instance.Transform), shape, ref objects, ref faces, depth + 1);
                    continue;
                }
                Mesh mesh = raw as Mesh;
                // A mesh with triangles aborts the read, while curves, points and empty meshes are
                // ignored.
                if (mesh != null && mesh.NumTriangles > 0) {
                    throw new InvalidOperationException("Physical geometry includes a mesh without a verifiable native solid; the host search cannot be complete.");
                }
            }
        }

        /// <summary>
        /// Builds an axis-aligned box from all eight transformed corners. For example, the unit
        /// cube from (0,0,0) to (1,1,1) rotated 45° about Z gives an X range of about -0.707 to
        /// 0.707.
        /// </summary>
        private static Bounds TransformBounds(XYZ min, XYZ max, Transform transform)
        {
            Bounds bounds = new Bounds();
            for (int i = 0; i < 2; i++) for (int j = 0; j < 2; j++) for (int k = 0; k < 2; k++) {
                bounds.Add(transform.OfPoint(new XYZ(i == 0 ? min.X : max.X,
                    j == 0 ? min.Y : max.Y, k == 0 ? min.Z : max.Z)));
            }
            return bounds;
        }

        /// <summary>
        /// Polls the caller's checkpoint first, then the clock; the time limit applies only while a
        /// TryResolve clock is running.
        /// </summary>
        private void Check()
        {
            checkpoint();
            if (clock != null && clock.IsRunning && clock.Elapsed.TotalSeconds > SearchSeconds) {
                throw new SearchLimitException("The " + SearchSeconds + "-second physical host search limit was reached between Revit API calls.");
            }
        }

        private void Log(Element opening, int candidates, int pairs, int accepted, string reason)
        {
            log("physical-hosts.opening=" + opening.Id.Value + " candidates=" + candidates +
                " solidPairs=" + pairs + " accepted=" + accepted +
                " elapsedMs=" + (clock == null ? 0 : clock.ElapsedMilliseconds) +
                (string.IsNullOrEmpty(reason) ? "" : " reason=" + reason));
        }

        private static bool Finite(XYZ value)
        {
            return value != null && Finite(value.X) && Finite(value.Y) && Finite(value.Z);
        }

        private static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// Returns false for cancellation and regeneration failures, so they always propagate; only
        /// the argument and invalid-operation families, both .NET and Revit, are treated as
        /// recoverable.
        /// </summary>
        private static bool Recoverable(Exception exception)
        {
            if (exception is Autodesk.Revit.Exceptions.RegenerationFailedException ||
                exception is Autodesk.Revit.Exceptions.OperationCanceledException ||
                exception is OperationCanceledException) return false;
            return exception is ArgumentException ||
                exception is InvalidOperationException ||
                exception is Autodesk.Revit.Exceptions.ArgumentException ||
                exception is Autodesk.Revit.Exceptions.InvalidOperationException;
        }

        /// <summary>
        /// Calling this more than once has no effect; it disposes every cached host shape and makes
        /// later TryResolve calls fail.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            foreach (Shape shape in hostShapes.Values) {
                try { shape.Dispose(); } catch { }
            }
            hostShapes.Clear();
            cacheOrder.Clear();
            failedShapes.Clear();
        }

        /// <summary>
        /// One searchable document: the active model when Link is null, otherwise a linked model
        /// with its link-to-host transform and mapped phase.
        /// </summary>
        private sealed class Source {
            public Document Document;
            public RevitLinkInstance Link;
            public Transform ToHost;
            public ElementId Phase;
            public string PhaseIssue;
            public string LinkPhaseIssue;
            public bool Inactive;
        }

        /// <summary>
        /// A wall or floor found near the opening, with its source and the context verdict set by
        /// ReadContext.
        /// </summary>
        private sealed class Candidate {
            public JalnotiaDimensionReferences.Host Host;
            public Source Source;
            public string ContextIssue;
            public bool Inactive;
        }

        /// <summary>
        /// A solid in active-model coordinates with its axis-aligned box precomputed, used for the
        /// cheap overlap test.
        /// </summary>
        private sealed class OwnedSolid {
            public Solid Solid;
            public Bounds Bounds;
        }

        /// <summary>
        /// Owns its solids and disposes them; Bounds is the union of the boxes of all its solids.
        /// </summary>
        private sealed class Shape : IDisposable {
            public void Dispose() {
                foreach (OwnedSolid solid in Solids) {
                    try { if (solid.Solid != null) solid.Solid.Dispose(); } catch { }
                }
                Solids.Clear();
            }
            public readonly List<OwnedSolid> Solids = new List<OwnedSolid>();
            public readonly Bounds Bounds = new Bounds();
        }

        /// <summary>
        /// An axis-aligned box that stays empty until the first point is added; every point must be
        /// finite.
        /// </summary>
        private sealed class Bounds {
            public XYZ Min;
            public XYZ Max;
            public bool HasValue { get { return Min != null; } }

            public void Add(XYZ point) {
                if (!JalnotiaPhysicalOpeningHosts.Finite(point)) {
                    throw new InvalidOperationException("Physical geometry has non-finite bounds.");
                }
                // The first point sets both corners; each later point widens Min and Max per axis.
                if (Min == null) { Min = Max = point; return; }
                Min = new XYZ(Math.Min(Min.X, point.X), Math.Min(Min.Y, point.Y), Math.Min(Min.Z, point.Z));
                Max = new XYZ(Math.Max(Max.X, point.X), Math.Max(Max.Y, point.Y), Math.Max(Max.Z, point.Z));
            }
            /// <summary>
            /// Adding an empty Bounds throws, because its null Min fails the finiteness check.
            /// </summary>
            public void Add(Bounds other) { Add(other.Min); Add(other.Max); }
            /// <summary>
            /// Comparisons are inclusive, so boxes that only touch count as intersecting; an empty
            /// box never intersects.
            /// </summary>
            public bool Intersects(Bounds other) {
                return HasValue && other != null && other.HasValue &&
                    Max.X >= other.Min.X && other.Max.X >= Min.X &&
                    Max.Y >= other.Min.Y && other.Max.Y >= Min.Y &&
                    Max.Z >= other.Min.Z && other.Max.Z >= Min.Z;
            }
        }

        /// <summary>
        /// Derives from InvalidOperationException so that Recoverable catches it, while HostShape
        /// can still tell limits apart from read failures.
        /// </summary>
        private sealed class SearchLimitException : InvalidOperationException {
            internal SearchLimitException(string message) : base(message) { }
        }
    }
}
