/*
 * Stores and reads metadata that ties native Revit dimensions to openings, using two Extensible
 * Storage schemas: a version-1 record for one datum-to-center dimension and a version-2 record for
 * a chain of opening centers. Read gathers the visible dimensions of a view and its primary view
 * and fills one Entry each, trying the chain record first. It then rewrites the stored keys in the
 * entry to the current native reference order. Write and WriteChain first map the requested
 * references onto the dimension's own References through JalnotiaDimensionReferenceIdentity, and
 * only then store stable keys. Match chooses a reusable dimension for an opening, first from
 * entries with metadata and then from adjacent native reference pairs. The optional checkpoint
 * callback runs inside the loops and is passed on to the identity helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace JALNOTIA
{
    // Native JALNOTIA dimensions carry an authority record plus the native Revit reference stable keys.
    // The record remains JALNOTIA-owned metadata; native dimension labels and geometry stay untouched.
    internal static class JalnotiaDimensionRegistry
    {
        /// <summary>
        /// Identifies the version-1 single-opening schema; Read, Write, CopyMetadata and
        /// GetOrCreateSchema all look it up by this value.
        /// </summary>
        private static readonly Guid SchemaGuid = new Guid("A904DB1B-8744-4EDE-91A1-8B43BEDA3AD7");
        /// <summary>
        /// Identifies the version-2 chain schema, which Read checks before the single schema.
        /// </summary>
        private static readonly Guid ChainSchemaGuid = new Guid("E2AAEF33-05FD-46E7-925C-5B6A4BCF6B6D");
        /// <summary>
        /// Readers ignore a version-1 entity whose stored Version differs from this value, so
        /// changing it hides every record already written.
        /// </summary>
        private const int CurrentVersion = 1;
        /// <summary>
        /// Same rule for chain entities: ReadChainMetadata and CopyMetadata accept only this stored
        /// Version.
        /// </summary>
        private const int ChainVersion = 2;
        /// <summary>
        /// Upper bound on both member count and native reference count in
        /// HasCompleteChainReferences; a larger chain is never treated as complete.
        /// </summary>
        private const int MaximumChainReferences = 128;

        /// <summary>
        /// One opening's membership in a dimension, paired with the stable key of its center
        /// reference.
        /// </summary>
        internal sealed class Member
        {
            public string OpeningUniqueId = "";
            public string CenterStableKey = "";
        }

        /// <summary>
        /// In-memory view of one native dimension as produced by Read or built by WriteChain;
        /// nothing here persists until a Write call stores it.
        /// </summary>
        internal sealed class Entry
        {
            public Dimension Dimension;
            /// <summary>
            /// Set only by ReadMetadata or ReadChainMetadata, or directly by WriteChain for its
            /// prospective entry.
            /// </summary>
            public bool IsJalnotia;
            /// <summary>
            /// True for Linear and LinearFixed dimension styles; Match and
            /// HasCompleteChainReferences reject anything else.
            /// </summary>
            public bool IsLinear;
            public bool IsChain;
            public string OpeningUniqueId = "";
            // Empty means the view-level/no-opening chain datum.
            public string DatumStableKey = "";
            /// <summary>
            /// Used by single-opening entries only; chain centers live in Members.
            /// </summary>
            public string CenterStableKey = "";
            /// <summary>
            /// Compared ordinally against the requested direction in Match, so keys must match
            /// exactly, including case.
            /// </summary>
            public string DirectionKey = "";
            public List<Member> Members = new List<Member>();
            // Stable keys in native Dimension.References order.
            public List<string> ReferenceKeys = new List<string>();

            /// <summary>
            /// Looks in Members first. A non-chain entry whose list holds no match falls back to
            /// its scalar fields. For example, OpeningUniqueId "A" with an empty Members list
            /// yields a new Member for "A" that is not added to the list.
            /// </summary>
            internal Member FindMember(string openingUniqueId)
            {
                // A non-JALNOTIA entry never owns an opening, and an empty id never matches.
                if (!IsJalnotia || string.IsNullOrEmpty(openingUniqueId)) return null;
                // A null Members list or a null member simply means no match here.
                Member match = Members == null ? null : Members.FirstOrDefault(m =>
                    m != null && string.Equals(m.OpeningUniqueId, openingUniqueId, StringComparison.Ordinal));
                if (match != null) return match;
                // Chains never fall back to the scalar fields, since their openings live only in
                // Members.
                if (IsChain || !string.Equals(OpeningUniqueId, openingUniqueId, StringComparison.Ordinal))
                    return null;
                return new Member { OpeningUniqueId = OpeningUniqueId, CenterStableKey = CenterStableKey };
            }

            internal bool OwnsOpening(string openingUniqueId)
            {
                // Ownership means FindMember resolves, either from the list or from the scalar
                // fallback.
                return FindMember(openingUniqueId) != null;
            }
        }

        /// <summary>
        /// Throws on a null document or view; otherwise returns one entry per valid dimension not
        /// hidden in the view, with or without metadata.
        /// </summary>
        internal static List<Entry> Read(Document doc, View view, Action checkpoint = null)
        {
            if (doc == null) throw new ArgumentNullException("doc");
            if (view == null) throw new ArgumentNullException("view");
            var entries = new List<Entry>();
            // Dimensions owned by the view and by its primary view are both read,
            // so a dimension placed in the primary view is also found through a
            // dependent view. A dimension without an JALNOTIA entity is returned with
            // IsJalnotia unset.
            List<ElementId> ownerIds = new List<ElementId>{ view.Id };
            // A view that is not dependent reports InvalidElementId, so then only the view itself
            // is searched.
            ElementId primaryId = view.GetPrimaryViewId();
            if (primaryId != ElementId.InvalidElementId && primaryId != view.Id)
                ownerIds.Add(primaryId);
            // Lookup yields null when the schema is not present; the metadata readers then leave
            // the entry non-JALNOTIA.
            Schema schema = Schema.Lookup(SchemaGuid);
            Schema chainSchema = Schema.Lookup(ChainSchemaGuid);
            // A fresh collector is made and disposed for each owner view id.
            foreach (ElementId ownerId in ownerIds)
            using (FilteredElementCollector col = new FilteredElementCollector(doc))
            foreach (Dimension d in col.OfClass(typeof(Dimension)).OwnedByView(ownerId).Cast<Dimension>())
            {
                // Runs for every collected dimension, including the ones skipped just below.
                if (checkpoint != null) checkpoint();
                // Visibility is tested against the requested view even for dimensions owned by the
                // primary view.
                if (d == null || !d.IsValidObject || d.IsHidden(view))
                    continue;
                var entry = new Entry { Dimension = d };
                DimensionType type = d.DimensionType;
                entry.IsLinear = type != null &&
                    (type.StyleType == DimensionStyleType.Linear ||
                     type.StyleType == DimensionStyleType.LinearFixed);
                // Keys keep native order, and a reference that cannot be converted adds an empty
                // string, so indexes stay aligned with References.
                ReferenceArray refs = d.References;
                if (refs != null)
                    foreach (Reference r in refs)
                        entry.ReferenceKeys.Add(Stable(doc, r));
                // A valid version-2 chain entity takes precedence; the version-1 record is read
                // only when none is found.
                if (!ReadChainMetadata(d, chainSchema, entry))
                    ReadMetadata(d, schema, entry);
                // Align the stored keys with the current native reference order
                // as part of this read.
                CanonicalizeStoredReferences(entry, checkpoint);
                // Keep a valid dimension of unknown/older JALNOTIA identity if present.
                // Reuse still requires a full native-reference match, so this cannot
                // grant authority by itself.
                entries.Add(entry);
            }
            return entries;
        }

        /// <summary>
        /// Stores a version-1 record for one opening. The keys come from the dimension's own
        /// references that the datum and center map to, not from the arguments, so they match what
        /// Read later sees. A second call replaces the dimension's previous version-1 entity.
        /// </summary>
        internal static void Write(Dimension dim, Element opening, Reference datum, Reference center,
            string directionKey, Action checkpoint = null)
        {
            if (dim == null) throw new ArgumentNullException("dim");
            if (opening == null) throw new ArgumentNullException("opening");
            if (string.IsNullOrWhiteSpace(directionKey))
                throw new ArgumentException("Dimension direction is required.", "directionKey");
            // Store the keys of the native Dimension.References that match the
            // requested datum and center.
            if (dim.Document == null || !dim.Document.Equals(opening.Document))
                throw new InvalidOperationException("The opening and dimension belong to different documents.");
            // Throws when the two requested references cannot be matched against the native ones;
            // ordered[0] is the datum and ordered[1] the center.
            List<Reference> ordered = MapForStorage(dim, new[] { datum, center }, checkpoint);
            string datumKey = Stable(dim.Document, ordered[0]);
            string centerKey = Stable(dim.Document, ordered[1]);
            // An empty key means Stable could not convert the matched native reference.
            if (string.IsNullOrEmpty(datumKey) || string.IsNullOrEmpty(centerKey))
                throw new InvalidOperationException("The dimension references could not be stored.");
            Schema schema = GetOrCreateSchema();
            var entity = new Entity(schema);
            entity.Set(schema.GetField("OpeningUniqueId"), opening.UniqueId);
            entity.Set(schema.GetField("DatumStableKey"), datumKey);
            entity.Set(schema.GetField("CenterStableKey"), centerKey);
            entity.Set(schema.GetField("DirectionKey"), directionKey);
            // Writing CurrentVersion is what lets ReadMetadata accept this entity.
            entity.Set(schema.GetField("Version"), CurrentVersion);
            dim.SetEntity(entity);
        }

        /// <summary>
        /// centers[i] is the center reference of openings[i]. The datum is optional and, when
        /// given, is appended after the centers before mapping.
        /// </summary>
        internal static void WriteChain(Dimension dim, IList<Element> openings,
            IList<Reference> centers, Reference datum, string directionKey, Action checkpoint = null)
        {
            if (dim == null) throw new ArgumentNullException("dim");
            if (openings == null) throw new ArgumentNullException("openings");
            if (centers == null) throw new ArgumentNullException("centers");
            if (openings.Count < 2 || openings.Count != centers.Count)
                throw new ArgumentException(
                    "A chain requires at least two openings and one center reference per opening.");
            if (string.IsNullOrWhiteSpace(directionKey))
                throw new ArgumentException("Dimension direction is required.", "directionKey");
            // With three centers and a datum, requested has four items and the datum's native
            // match lands at ordered[3], which is ordered[centers.Count].
            List<Reference> requested = centers.ToList();
            if (datum != null) requested.Add(datum);
            List<Reference> ordered = MapForStorage(dim, requested, checkpoint);

            DimensionType type = dim.DimensionType;
            // Built the same way Read would rebuild it, so the completeness check below judges
            // exactly what a later read will see.
            Entry prospective = new Entry {
                Dimension = dim,
                IsJalnotia = true,
                IsChain = true,
                IsLinear = type != null &&
                    (type.StyleType == DimensionStyleType.Linear ||
                     type.StyleType == DimensionStyleType.LinearFixed),
                DatumStableKey = datum == null ? "" : Stable(dim.Document, ordered[centers.Count]),
                DirectionKey = directionKey
            };
            // A datum was supplied, but its matched native reference gave no stable key.
            if (datum != null && string.IsNullOrEmpty(prospective.DatumStableKey))
                throw new InvalidOperationException("The chain datum reference could not be stored.");
            // Any throw here or later happens before SetEntity, so the dimension keeps whatever
            // metadata it had.
            for (int i = 0; i < openings.Count; i++)
            {
                if (openings[i] == null || dim.Document == null || !dim.Document.Equals(openings[i].Document))
                    throw new ArgumentException(
                        "A chain opening is missing or belongs to a different document.", "openings");
                prospective.Members.Add(new Member {
                    OpeningUniqueId = openings[i].UniqueId,
                    CenterStableKey = Stable(dim.Document, ordered[i])
                });
            }
            // Native-order keys, which HasCompleteChainReferences compares against the role keys.
            if (dim.References != null)
                foreach (Reference reference in dim.References)
                    prospective.ReferenceKeys.Add(Stable(dim.Document, reference));
            // Verify complete storage before publishing, so a partial checkpoint/write
            // cannot leave stale or mismatched authority on a native dimension.
            if (!HasCompleteChainReferences(prospective, checkpoint))
                throw new InvalidOperationException(
                    "The native chain references do not match all recorded opening centers and its datum.");

            // The two arrays are parallel by index; ReadChainMetadata pairs them back by position.
            Schema schema = GetOrCreateChainSchema();
            var entity = new Entity(schema);
            entity.Set(schema.GetField("OpeningUniqueIds"),
                (IList<string>)prospective.Members.Select(m => m.OpeningUniqueId).ToList());
            entity.Set(schema.GetField("CenterStableKeys"),
                (IList<string>)prospective.Members.Select(m => m.CenterStableKey).ToList());
            entity.Set(schema.GetField("DatumStableKey"), prospective.DatumStableKey);
            entity.Set(schema.GetField("DirectionKey"), directionKey);
            entity.Set(schema.GetField("Version"), ChainVersion);
            dim.SetEntity(entity);
        }

        /// <summary>
        /// A chain is complete when it is linear, has a direction, and has 2 to 128 members with
        /// distinct openings and distinct centers. A datum, if present, must differ from every
        /// center, and the native references must match those keys one for one. For example, three
        /// members plus a datum give four keys, so the dimension must have exactly four references.
        /// </summary>
        internal static bool HasCompleteChainReferences(Entry entry, Action checkpoint = null)
        {
            if (entry == null || !entry.IsJalnotia || !entry.IsChain || !entry.IsLinear ||
                string.IsNullOrWhiteSpace(entry.DirectionKey) ||
                entry.Members == null || entry.Members.Count < 2 ||
                entry.Members.Count > MaximumChainReferences ||
                entry.ReferenceKeys == null ||
                entry.ReferenceKeys.Count > MaximumChainReferences)
                return false;
            // Ordinal sets, so keys differing only in case count as distinct.
            var openings = new HashSet<string>(StringComparer.Ordinal);
            var centers = new HashSet<string>(StringComparer.Ordinal);
            foreach (var member in entry.Members)
            {
                // HashSet.Add returns false on a repeat, which rejects duplicate openings or
                // centers.
                if (member == null || string.IsNullOrWhiteSpace(member.OpeningUniqueId) ||
                    string.IsNullOrWhiteSpace(member.CenterStableKey) ||
                    !openings.Add(member.OpeningUniqueId) || !centers.Add(member.CenterStableKey))
                    return false;
            }
            // Datum is optional for block modes (empty key) but must be
            // unique when present so it can't ambiguously match a center.
            if (!string.IsNullOrEmpty(entry.DatumStableKey) &&
                !centers.Add(entry.DatumStableKey))
                return false;
            // Each native reference must be claimed by exactly one role, so an extra unclaimed
            // reference makes the chain incomplete.
            if (entry.ReferenceKeys.Count != centers.Count)
                return false;
            // Only the success of the mapping matters here; the index mapping itself is discarded.
            int[] ignored;
            string error;
            return JalnotiaDimensionReferenceIdentity.TryMapStableKeys(
                entry.Dimension == null ? null : entry.Dimension.Document, centers.ToList(),
                entry.ReferenceKeys, out ignored, out error, checkpoint);
        }

        /// <summary>
        /// Copies any current-version single and chain entities from source to target. It returns
        /// quietly when the source has none. It throws without touching the target when the two
        /// dimensions are in different documents or their native references cannot be mapped to
        /// each other.
        /// </summary>
        internal static void CopyMetadata(Dimension source, Dimension target, Action checkpoint = null)
        {
            if (source == null) throw new ArgumentNullException("source");
            if (target == null) throw new ArgumentNullException("target");
            var entities = new List<Entity>();
            foreach (var version in new[] {
                new { Guid = SchemaGuid, Version = CurrentVersion },
                new { Guid = ChainSchemaGuid, Version = ChainVersion }
            })
            {
                Schema schema = Schema.Lookup(version.Guid);
                if (schema == null) continue;
                Entity entity = source.GetEntity(schema);
                // IsValid is false when the source holds no entity for this schema; entities with
                // another stored Version are skipped too.
                if (!entity.IsValid() || entity.Get<int>(schema.GetField("Version")) != version.Version)
                    continue;
                entities.Add(entity);
            }
            if (entities.Count == 0) return;
            int[] mapping;
            string error;
            // The check runs once for all collected entities, before any is written.
            if (source.Document == null || !source.Document.Equals(target.Document) ||
                !JalnotiaDimensionReferenceIdentity.TryMap(source.Document,
                    source.References == null ? null : source.References.Cast<Reference>().ToList(),
                    target.References == null ? null : target.References.Cast<Reference>().ToList(),
                    out mapping, out error, checkpoint))
                throw new InvalidOperationException(
                    "JALNOTIA dimension identity cannot be copied to different native references.");
            // The stored keys are copied unchanged, so they still name the source's references,
            // which TryMap has just related to the target's.
            foreach (Entity entity in entities)
                target.SetEntity(entity);
        }

        // Resolve a dimension relative to the opening being edited.
        // A no-opening view-level chain may be supplied by its datum identity for
        // the synchronous pipe/linked/structure edit hooks.
        internal static Entry Match(IEnumerable<Entry> entries, Element opening,
            string datumStable, IEnumerable<string> candidateCenterStables, string directionKey,
            Action checkpoint = null)
        {
            // Missing input simply yields no match.
            if (entries == null || opening == null) return null;
            // Materialized once because both passes below walk the list.
            List<Entry> entryList = entries as List<Entry> ?? entries.ToList();
            string openingId = opening.UniqueId;
            foreach (Entry entry in entryList)
            {
                if (checkpoint != null) checkpoint();
                // First pass: the first entry in list order wins. Single entries need a datum
                // argument. Datums match through EqualStable, or by both being empty for a chain
                // without a datum. Chains must pass the completeness check; single entries are
                // checked by CanonicalizeStoredReferences, which also rewrites their keys in
                // place.
                if (entry != null && entry.IsLinear && entry.IsJalnotia &&
                    (entry.IsChain || !string.IsNullOrEmpty(datumStable)) &&
                    entry.OwnsOpening(openingId) &&
                    ((entry.IsChain && string.IsNullOrEmpty(entry.DatumStableKey) && string.IsNullOrEmpty(datumStable)) ||
                     JalnotiaDimensionReferenceIdentity.EqualStable(
                        opening.Document, entry.DatumStableKey, datumStable)) &&
                    string.Equals(entry.DirectionKey, directionKey, StringComparison.Ordinal) &&
                    (entry.IsChain ? HasCompleteChainReferences(entry, checkpoint)
                        : CanonicalizeStoredReferences(entry, checkpoint)))
                    return entry;
            }
            // Fall back to a linear, non-chain dimension with two adjacent native
            // references that match the datum and one of the candidate centers.
            // Without a datum there is nothing to fall back on.
            if (string.IsNullOrEmpty(datumStable)) return null;
            // Candidates exclude empty keys and any key equal to the datum, and are de-duplicated
            // ordinally.
            List<string> candidates = (candidateCenterStables ?? Enumerable.Empty<string>())
                .Where(x => !string.IsNullOrEmpty(x) && !JalnotiaDimensionReferenceIdentity.EqualStable(
                    opening.Document, x, datumStable)).Distinct(StringComparer.Ordinal).ToList();
            if (candidates.Count == 0) return null;
            // The fallback considers dimensions without JALNOTIA metadata too, so an untagged native
            // dimension can be reused when it already measures datum-to-center.
            foreach (Entry entry in entryList)
            {
                if (checkpoint != null) checkpoint();
                // Chains are skipped, but metadata is not required here.
                if (entry != null && entry.IsLinear && entry.ReferenceKeys != null &&
                    !entry.IsChain)
                    for (int i = 1; i < entry.ReferenceKeys.Count; i++)
                    {
                        string priorKey = entry.ReferenceKeys[i - 1];
                        string referenceKey = entry.ReferenceKeys[i];
                        foreach (string candidate in candidates)
                        {
                            int[] ignored;
                            string error;
                            if (JalnotiaDimensionReferenceIdentity.TryMapStableKeys(
                                opening.Document, new[] { datumStable, candidate},
                                new[] { priorKey, referenceKey },
                                out ignored, out error, checkpoint))
                                return entry;
                        }
                    }
            }
            // No dimension with metadata matched, and no adjacent pair measured datum to any
            // candidate.
            return null;
        }

        /// <summary>
        /// TryMap gives mapping[i] as the requested slot filled by native reference i, and the
        /// result is rebuilt in requested order. For example, requested [datum, center] against
        /// native [c, d] with mapping [1, 0] yields [d, c].
        /// </summary>
        private static List<Reference> MapForStorage(Dimension dim, IList<Reference> requested,
            Action checkpoint)
        {
            List<Reference> existing = dim.References == null ? null : dim.References.Cast<Reference>().ToList();
            int[] mapping;
            string error;
            if (!JalnotiaDimensionReferenceIdentity.TryMap(dim.Document, requested, existing,
                out mapping, out error, checkpoint))
                throw new InvalidOperationException(
                    "The dimension references could not be stored: " + error);
            // A requested slot that no native reference maps to stays null in the result.
            var ordered = new Reference[requested.Count];
            for (int i = 0; i < mapping.Length; i++)
                ordered[mapping[i]] = existing[i];
            return ordered.ToList();
        }

        // Replace the stored JALNOTIA reference keys of an entry with the matching
        // keys from its native reference list, in place (the caller persists).
        // Returns whether every stored role resolved against the native references.
        //
        // CONTRACT: call this ONLY on an entry produced by the CURRENT read (so
        // ReferenceKeys is in native Reference order).
        internal static bool CanonicalizeStoredReferences(Entry entry, Action checkpoint = null)
        {
            // Returns false without changes for a non-JALNOTIA entry, so Read can call this on every
            // dimension.
            if (entry == null || !entry.IsJalnotia || entry.Dimension == null)
                return false;
            // The key order sets the meaning of each slot: for a chain, member centers then the
            // optional datum; for a single entry, datum then center.
            var requested = new List<string>();
            if (entry.IsChain)
            {
                // Fewer than two members, a blank opening id or a repeated opening makes the chain
                // unusable, and the entry is left unchanged.
                if (entry.Members == null || entry.Members.Count < 2 ||
                    entry.Members.Any(m => m == null || string.IsNullOrWhiteSpace(m.OpeningUniqueId)) ||
                    entry.Members.Select(m => m.OpeningUniqueId).Distinct(StringComparer.Ordinal).Count() != entry.Members.Count)
                    return false;
                requested.AddRange(entry.Members.Select(m => m.CenterStableKey));
                // Datum is optional for block/center-list chains (saved
                // empty); when present it is a required native participant.
                if (!string.IsNullOrEmpty(entry.DatumStableKey))
                    requested.Add(entry.DatumStableKey);
            }
            else
            {
                requested.Add(entry.DatumStableKey);
                requested.Add(entry.CenterStableKey);
            }
            int[] mapping;
            string error;
            // Fails when the stored keys no longer correspond to the native references; the entry
            // is then left unchanged.
            if (!JalnotiaDimensionReferenceIdentity.TryMapStableKeys(entry.Dimension.Document, requested,
                entry.ReferenceKeys, out mapping, out error, checkpoint))
                return false;
            // Same inversion as in MapForStorage, so ordered[k] is the native key matched to
            // requested slot k.
            string[] ordered = new string[requested.Count];
            for (int i = 0; i < mapping.Length; i++)
                ordered[mapping[i]] = entry.ReferenceKeys[i];
            if (entry.IsChain)
            {
                for (int i = 0; i < entry.Members.Count; i++)
                    entry.Members[i].CenterStableKey = ordered[i];
                // Preserve an empty datum (no datum role for this chain);
                // only heal it when a reference is actually mapped to it.
                if (!string.IsNullOrEmpty(entry.DatumStableKey))
                    entry.DatumStableKey = ordered[entry.Members.Count];
            }
            else
            {
                // Slot 0 was the datum and slot 1 the center, per the order above.
                entry.DatumStableKey = ordered[0];
                entry.CenterStableKey = ordered[1];
                // Keep the membership view in sync, including an entry
                // synthesized from legacy scalar fields.
                foreach (Member m in entry.Members)
                    if (m != null && m.OpeningUniqueId == entry.OpeningUniqueId)
                        m.CenterStableKey = ordered[1];
            }
            // The new keys live only in the entry; persisting them is the caller's task.
            return true;
        }

        /// <summary>
        /// Returns an empty string when the document or reference is null or Revit rejects the
        /// conversion. Regeneration failures are rethrown rather than hidden.
        /// </summary>
        internal static string Stable(Document doc, Reference reference)
        {
            if (doc == null || reference == null) return "";
            try { return reference.ConvertToStableRepresentation(doc) ?? ""; }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch (Autodesk.Revit.Exceptions.ArgumentException) { return ""; }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException) { return ""; }
        }

        /// <summary>
        /// Leaves the entry untouched when the schema is absent, no entity exists, or its Version
        /// differs from CurrentVersion.
        /// </summary>
        private static void ReadMetadata(Dimension dim, Schema schema, Entry entry)
        {
            if (schema == null) return;
            Entity entity = dim.GetEntity(schema);
            if (!entity.IsValid()) return;
            if (entity.Get<int>(schema.GetField("Version")) != CurrentVersion) return;
            entry.OpeningUniqueId = entity.Get<string>(schema.GetField("OpeningUniqueId")) ?? "";
            entry.DatumStableKey = entity.Get<string>(schema.GetField("DatumStableKey")) ?? "";
            entry.CenterStableKey = entity.Get<string>(schema.GetField("CenterStableKey")) ?? "";
            entry.DirectionKey = entity.Get<string>(schema.GetField("DirectionKey")) ?? "";
            // A single entry counts as JALNOTIA only when all four stored strings are non-empty;
            // otherwise the entry keeps the empty-member list and stays non-JALNOTIA.
            entry.IsJalnotia = !string.IsNullOrEmpty(entry.OpeningUniqueId) &&
                !string.IsNullOrEmpty(entry.DatumStableKey) &&
                !string.IsNullOrEmpty(entry.CenterStableKey) &&
                !string.IsNullOrEmpty(entry.DirectionKey);
            if (entry.IsJalnotia)
                entry.Members.Add(new Member {
                    OpeningUniqueId = entry.OpeningUniqueId,
                    CenterStableKey = entry.CenterStableKey
                });
        }

        /// <summary>
        /// Returns true only when a version-2 chain entity was read, which makes Read skip the
        /// version-1 record.
        /// </summary>
        private static bool ReadChainMetadata(Dimension dim, Schema schema, Entry entry)
        {
            if (schema == null) return false;
            Entity entity = dim.GetEntity(schema);
            if (!entity.IsValid()) return false;
            if (entity.Get<int>(schema.GetField("Version")) != ChainVersion) return false;
            // A version-2 chain entity marks the entry as JALNOTIA even with empty fields; completeness
            // is judged later by HasCompleteChainReferences.
            entry.IsJalnotia = true;
            entry.IsChain = true;
            entry.DatumStableKey = entity.Get<string>(schema.GetField("DatumStableKey")) ?? "";
            entry.DirectionKey = entity.Get<string>(schema.GetField("DirectionKey")) ?? "";
            IList<string> openingIds = entity.Get<IList<string>>(schema.GetField("OpeningUniqueIds"));
            IList<string> centerKeys = entity.Get<IList<string>>(schema.GetField("CenterStableKeys"));
            // Members are padded to the longer array with empty strings; a member with an empty
            // field later fails HasCompleteChainReferences and CanonicalizeStoredReferences.
            int count = Math.Max(openingIds == null ? 0 : openingIds.Count,
                                 centerKeys == null ? 0 : centerKeys.Count);
            for (int i = 0; i < count; i++)
                entry.Members.Add(new Member {
                    OpeningUniqueId = openingIds == null || i >= openingIds.Count ? "" : openingIds[i] ?? "",
                    CenterStableKey = centerKeys == null || i >= centerKeys.Count ? "" : centerKeys[i] ?? ""
                });
            return true;
        }

        /// <summary>
        /// Reuses the registered chain schema or builds it; its field names must match those used
        /// by WriteChain and ReadChainMetadata.
        /// </summary>
        private static Schema GetOrCreateChainSchema()
        {
            Schema schema = Schema.Lookup(ChainSchemaGuid);
            if (schema != null) return schema;
            var builder = new SchemaBuilder(ChainSchemaGuid);
            builder.SetSchemaName("JALNOTIA_Opening_Dimension_Chain_v2");
            builder.SetDocumentation("JALNOTIA native dimension chain opening memberships and exact center reference keys.");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddArrayField("OpeningUniqueIds", typeof(string));
            builder.AddArrayField("CenterStableKeys", typeof(string));
            builder.AddSimpleField("DatumStableKey", typeof(string));
            builder.AddSimpleField("DirectionKey", typeof(string));
            builder.AddSimpleField("Version", typeof(int));
            return builder.Finish();
        }

        /// <summary>
        /// Reuses the registered single schema or builds it; its field names must match those used
        /// by Write and ReadMetadata.
        /// </summary>
        private static Schema GetOrCreateSchema()
        {
            Schema schema = Schema.Lookup(SchemaGuid);
            if (schema != null) return schema;
            var builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName("JALNOTIA_Opening_Dimension_v1");
            builder.SetDocumentation("JALNOTIA center-location dimension identity and reference keys.");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField("OpeningUniqueId", typeof(string));
            builder.AddSimpleField("DatumStableKey", typeof(string));
            builder.AddSimpleField("CenterStableKey", typeof(string));
            builder.AddSimpleField("DirectionKey", typeof(string));
            builder.AddSimpleField("Version", typeof(int));
            return builder.Finish();
        }
    }
}
