/*
 * Records which walls and floors an automatic opening crosses, and classifies those hosts for
 * review. Host keys are stored on each opening marker as a sorted string array in an
 * extensible-storage entity. If that entity is absent, a single host key is read from the
 * element's Comments value after a fixed prefix. Wall-type classes live in a string map on the
 * document's Project Information. Classify resolves each recorded reference to an element in the
 * active model or a loaded link through ResolveHosts and ResolveRecordedHost, classifies each one
 * with ClassifyResolvedHost, and then merges them so that any Unknown or mixed class yields
 * Unknown. WriteHostKeys and SaveMappings need an open transaction in a non-linked document, while
 * Classify and ClassifyHost turn failures into Unknown results instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace JALNOTIA
{
    internal static class OpeningHostClassificationService
    {
        /// <summary>
        /// A Comments value starting with this exact prefix (ordinal) is a legacy record; the rest
        /// of the text is one crossing key of the form host|opening.
        /// </summary>
        private const string MarkerPrefix = "JALNOTIA_AUTO_OPENING|";
        /// <summary>
        /// Map field on Project Information; keys are modelKey:wallTypeUniqueId as built in
        /// ClassifyResolvedHost, and values are the class names accepted by IsWallMappingValue.
        /// </summary>
        private const string MappingField = "WallTypeClasses";
        /// <summary>
        /// Array field on each opening marker; every element is a host key in source:uniqueId form.
        /// </summary>
        private const string HostReferencesField = "HostReferences";
        /// <summary>
        /// Both lookup and creation of the mapping schema use this GUID, so changing it would stop
        /// existing projects' stored mappings from being found.
        /// </summary>
        private static readonly Guid SchemaGuid =
            new Guid("7D5660B8-B192-4582-A0FA-D6D418766B8B");
        /// <summary>
        /// Both lookup and creation of the per-opening host list schema use this GUID, so changing
        /// it would hide host lists already stored on openings.
        /// </summary>
        private static readonly Guid HostReferencesSchemaGuid =
            new Guid("FC64C17B-F258-49E2-98C4-F801C2EE7B0E");

        /// <summary>
        /// Host element paired with the model key used in mapping keys ("active" or a link type's
        /// UniqueId) and a model name for display.
        /// </summary>
        private sealed class ResolvedHost
        {
            public Element Element;
            public string ModelKey;
            public string ModelName;
        }

        /// <summary>
        /// Outcome of resolving one recorded reference; the code here sets either Host or Error,
        /// never both.
        /// </summary>
        private sealed class HostResolution
        {
            public ResolvedHost Host;
            public string Error;
        }

        /// <summary>
        /// Replaces any earlier host-reference entity on the marker with the full set of host keys
        /// taken from the crossing keys, plus the legacy primary host if one is present.
        /// </summary>
        public static void WriteHostKeys(Element marker, IEnumerable<string> crossingKeys)
        {
            if (marker == null) throw new ArgumentNullException("marker");
            if (crossingKeys == null) throw new ArgumentNullException("crossingKeys");
            // Writing an entity needs an open transaction in the active project; a linked document
            // cannot be written from here.
            if (marker.Document.IsLinked || !marker.Document.IsModifiable)
                throw new InvalidOperationException("An active transaction in the opening's host project is required.");

            // An ordinal set collapses repeated host parts, e.g. ACTIVE:a|ACTIVE:o1 and
            // ACTIVE:a|ACTIVE:o2 add ACTIVE:a only once.
            var hostKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (string key in crossingKeys)
            {
                string hostKey;
                // One malformed key aborts the whole call before anything is stored, so a partial
                // host list is never written.
                if (!TryGetCrossingHostKey(key, out hostKey))
                    throw new ArgumentException("An JALNOTIA crossing key is malformed; the full host list was not saved.", "crossingKeys");
                hostKeys.Add(hostKey);
            }
            // Without this check an empty list would be stored, and TryReadHostReferences later
            // rejects an empty list as an error.
            if (hostKeys.Count == 0)
                throw new ArgumentException("At least one complete crossing key is required.", "crossingKeys");

            // The host from a prefixed Comments record is merged in, so the stored array also
            // covers the host recorded there; a malformed record stops the write.
            string existingComments = ReadComments(marker);
            if (existingComments.StartsWith(MarkerPrefix, StringComparison.Ordinal))
            {
                string primaryHostKey;
                if (!TryGetCrossingHostKey(existingComments.Substring(MarkerPrefix.Length), out primaryHostKey))
                    throw new InvalidOperationException("The primary JALNOTIA crossing key is malformed.");
                hostKeys.Add(primaryHostKey);
            }

            Schema schema = GetOrCreateHostReferencesSchema();
            Entity entity = new Entity(schema);
            // An ordinal sort gives the same stored order whatever order the crossing keys arrive
            // in.
            IList<string> orderedKeys = hostKeys.OrderBy(delegate (string key) { return key; }, StringComparer.Ordinal).ToList();
            entity.Set(RequireHostReferencesField(schema), orderedKeys);
            marker.SetEntity(entity);
        }

        /// <summary>
        /// Prefers the stored array, deduplicated, and falls back to the single key in a prefixed
        /// Comments value. It throws rather than returning an empty list when neither source yields
        /// a key, and it also throws when a stored list is empty.
        /// </summary>
        internal static IList<string> GetSavedHostKeys(Element opening)
        {
            IList<string> references;
            if (TryReadHostReferences(opening, out references))
                return references;

            string comments = ReadComments(opening);
            string hostKey;
            if (!comments.StartsWith(MarkerPrefix, StringComparison.Ordinal) ||
                !TryGetCrossingHostKey(comments.Substring(MarkerPrefix.Length), out hostKey))
                throw new InvalidOperationException("The existing JALNOTIA opening host reference is malformed.");
            return new List<string> { hostKey };
        }

        /// <summary>
        /// Copies the stored wall-type map into a new ordinal dictionary. A missing document,
        /// schema, entity or map gives an empty result, but a blank key throws.
        /// </summary>
        public static Dictionary<string, string> LoadMappings(Document document)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            if (document == null || document.ProjectInformation == null) return result;
            Schema schema = Schema.Lookup(SchemaGuid);
            if (schema == null) return result;

            Entity entity = document.ProjectInformation.GetEntity(schema);
            // An element without this schema's entity gives an invalid entity here, which is
            // treated as having no mappings.
            if (!entity.IsValid()) return result;
            IDictionary<string, string> stored = entity.Get<IDictionary<string, string>>(RequireMappingField(schema));
            if (stored == null) return result;

            foreach (KeyValuePair<string, string> item in stored)
            {
                if (string.IsNullOrWhiteSpace(item.Key))
                    throw new InvalidOperationException("JALNOTIA wall-type mapping contains an empty identifier.");
                // A null value becomes "", which ClassifyResolvedHost treats the same as an
                // unassigned type.
                result.Add(item.Key, item.Value ?? "");
            }
            return result;
        }

        /// <summary>
        /// Merges the given entries into the stored map and writes the whole map back. Keys that
        /// are not passed keep their old values. A blank value is saved as "" rather than removing
        /// the key.
        /// </summary>
        public static void SaveMappings(Document document, IDictionary<string, string> mappings)
        {
            if (document == null || document.ProjectInformation == null)
                throw new InvalidOperationException("Project Information is unavailable.");
            if (document.IsLinked)
                throw new InvalidOperationException("JALNOTIA host mappings must be saved in the active project.");
            if (!document.IsModifiable)
                throw new InvalidOperationException("An active transaction is required to save JALNOTIA host mappings.");
            if (mappings == null) throw new ArgumentNullException("mappings");

            // Loading first is what makes this a merge; writing a fresh entity from only the
            // passed entries would drop every other stored mapping.
            Dictionary<string, string> current = LoadMappings(document);
            foreach (KeyValuePair<string, string> mapping in mappings)
            {
                if (string.IsNullOrWhiteSpace(mapping.Key))
                    throw new ArgumentException("Every wall-type mapping needs a model and type identifier.", "mappings");
                // The value is trimmed before validation, so " ConcreteWall " is saved as
                // "ConcreteWall"; the check is ordinal, so "concretewall" is rejected.
                string value = (mapping.Value ?? "").Trim();
                // A bad entry throws before the entity is written, which leaves the stored map
                // unchanged.
                if (!IsWallMappingValue(value))
                    throw new ArgumentException("Wall classification must be BlockWall, ConcreteWall, Other, Unknown or blank.", "mappings");
                current[mapping.Key] = value;
            }

            Schema schema = GetOrCreateSchema();
            Entity entity = new Entity(schema);
            // The cast makes the generic Set use IDictionary<string, string>, the same type
            // LoadMappings reads the field back as.
            entity.Set(RequireMappingField(schema), (IDictionary<string, string>)current);
            document.ProjectInformation.SetEntity(entity);
        }

        /// <summary>
        /// Builds one choice per distinct model-and-wall-type key among the hosts of the given
        /// openings. Classification runs with null mappings, so only the key and names are used.
        /// Floors and failed hosts carry no key, so AddWallChoice skips them.
        /// </summary>
        public static List<OpeningHostTypeChoice> GetWallTypeChoices(
            Document document, IEnumerable<Element> openings)
        {
            if (document == null) throw new ArgumentNullException("document");
            if (openings == null) throw new ArgumentNullException("openings");

            var choices = new Dictionary<string, OpeningHostTypeChoice>(StringComparer.Ordinal);
            foreach (Element opening in openings)
            {
                if (opening == null) continue;
                bool legacy;
                foreach (HostResolution resolution in ResolveHosts(opening, out legacy))
                {
                    if (resolution.Host == null) continue;
                    OpeningHostClassificationResult host = ClassifyResolvedHost(resolution.Host, null);
                    AddWallChoice(choices, host);
                }
            }
            return SortChoices(choices.Values);
        }

        /// <summary>
        /// Works like GetWallTypeChoices but for walls passed in directly under the active model
        /// key. ClassifyHost returns a linked wall as Unknown with no key, so such walls are left
        /// out.
        /// </summary>
        public static List<OpeningHostTypeChoice> GetNativeWallTypeChoices(IEnumerable<Wall> walls)
        {
            if (walls == null) throw new ArgumentNullException("walls");
            var choices = new Dictionary<string, OpeningHostTypeChoice>(StringComparer.Ordinal);
            foreach (Wall wall in walls)
            {
                if (wall == null) continue;
                AddWallChoice(choices, ClassifyHost(wall, "active", null));
            }
            return SortChoices(choices.Values);
        }

        /// <summary>
        /// Merges every recorded host of an opening into one result. The result is Unknown when
        /// there is no host, when any host is Unknown or when the classes differ; otherwise it is
        /// the shared class. Any exception becomes Unknown carrying its message.
        /// </summary>
        public static OpeningHostClassificationResult Classify(Element opening, IDictionary<string, string> mappings)
        {
            if (opening == null) return Unknown("The opening element is unavailable.");

            // Declared before the try block so the catch can still report the legacy flag that
            // ResolveHosts set before a later step threw.
            bool legacy = false;
            try
            {
                // Each resolution error becomes an Unknown result with the error text as its
                // reason, so it counts in the Unknown check below.
                List<OpeningHostClassificationResult> hosts = ResolveHosts(opening, out legacy)
                    .Select(delegate (HostResolution resolution)
                    {
                        return resolution.Host == null
                            ? Unknown(resolution.Error)
                            : ClassifyResolvedHost(resolution.Host, mappings);
                    })
                    .ToList();
                if (hosts.Count == 0) return Unknown("No recorded hosts are available.", legacy);
                // A single host keeps its own reason, key and names; only the legacy flag is
                // added.
                if (hosts.Count == 1) return WithLegacy(hosts[0], legacy);

                // The summaries list each non-blank model and type name once, joined by "; ", for
                // the combined result.
                string modelSummary = JoinDistinct(
                    hosts.Select(delegate (OpeningHostClassificationResult host) { return host.HostModelName; }));
                string typeSummary = JoinDistinct(
                    hosts.Select(delegate (OpeningHostClassificationResult host) { return host.HostTypeName; }));
                // Unknown is checked before mixed classes: hosts BlockWall, Unknown and
                // ConcreteWall give the Unknown message listing the unknown reasons, not the
                // mixed-class message.
                if (hosts.Any(delegate (OpeningHostClassificationResult host)
                    {
                        return host.Classification == OpeningHostClass.Unknown;
                    }))
                {
                    return new OpeningHostClassificationResult(
                        OpeningHostClass.Unknown,
                        "One or more crossed hosts are unavailable or unclassified: " +
                        JoinDistinct(hosts.Where(delegate (OpeningHostClassificationResult host)
                            {
                                return host.Classification == OpeningHostClass.Unknown;
                            }).Select(delegate (OpeningHostClassificationResult host) { return host.Reason; })),
                        "", modelSummary, typeSummary, legacy);
                }

                // Distinct enum values decide the outcome: BlockWall plus ConcreteWall gives two
                // entries and a mixed-class Unknown, while two ConcreteWall hosts give one entry.
                var classes = hosts.Select(delegate (OpeningHostClassificationResult host)
                {
                    return host.Classification;
                }).Distinct().ToList();
                if (classes.Count != 1)
                {
                    return new OpeningHostClassificationResult(
                        OpeningHostClass.Unknown,
                        "The opening crosses mixed host classes: " +
                        string.Join(", ", classes.Select(delegate (OpeningHostClass value) { return value.ToString(); })) + ".",
                        "", modelSummary, typeSummary, legacy);
                }

                // The key survives only when all hosts share it. Two walls of one type in one
                // model keep that key, while walls of different types give "".
                List<string> hostKeys = hosts
                    .Select(delegate (OpeningHostClassificationResult host) { return host.HostKey; })
                    .Distinct(StringComparer.Ordinal)
                    .ToList();
                return new OpeningHostClassificationResult(
                    classes[0],
                    "All recorded crossed hosts have the same class.",
                    hostKeys.Count == 1 ? hostKeys[0] : "", modelSummary, typeSummary, legacy);
            }
            catch (Exception exception)
            {
                return Unknown("Could not resolve the opening host: " + exception.Message, legacy);
            }
        }

        /// <summary>
        /// Classifies a single host element directly, using sourceLinkTypeKey as the model part of
        /// the mapping key. ResolveRecordedHost builds that part as "active" or as the link type's
        /// UniqueId.
        /// </summary>
        public static OpeningHostClassificationResult ClassifyHost(
            Element host, string sourceLinkTypeKey, IDictionary<string, string> mappings)
        {
            if (host == null) return Unknown("The host element is unavailable.");
            if (string.IsNullOrWhiteSpace(sourceLinkTypeKey)) return Unknown("The host model identifier is unavailable.");

            try
            {
                // A linked element passed with the active key is rejected, because its mapping key
                // has to name its link type.
                if (string.Equals(sourceLinkTypeKey, "active", StringComparison.Ordinal) && host.Document.IsLinked)
                    return Unknown("A linked host requires its link-type identifier, not the active-model key.");
                return ClassifyResolvedHost(
                    new ResolvedHost { Element = host, ModelKey = sourceLinkTypeKey, ModelName = host.Document.Title },
                    mappings);
            }
            catch (Exception exception)
            {
                return Unknown("Could not read the host model: " + exception.Message);
            }
        }

        /// <summary>
        /// Classifies a floor by its Structural parameter alone, and a wall by looking up
        /// modelKey:wallTypeUniqueId in mappings. Floor results carry no key. Wall results carry
        /// the key even when it is unassigned, which lets the choice lists offer it.
        /// </summary>
        private static OpeningHostClassificationResult ClassifyResolvedHost(
            ResolvedHost host, IDictionary<string, string> mappings)
        {
            try
            {
                Element typeElement = host.Element.Document.GetElement(host.Element.GetTypeId());
                string typeName = typeElement == null ? "" : typeElement.Name;
                if (host.Element is Floor)
                {
                    Parameter structural = host.Element.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL);
                    // The flag must be present and an integer; a missing or differently stored
                    // parameter gives Unknown instead of a guessed class.
                    if (structural == null || structural.StorageType != StorageType.Integer || !structural.HasValue)
                        return new OpeningHostClassificationResult(
                            OpeningHostClass.Unknown,
                            "The floor's Structural flag is unavailable; review its host classification.",
                            "", host.ModelName, typeName);
                    // A value of 0 maps to Other and 1 maps to Floor; any other integer falls
                    // through to the unsupported result below.
                    int structuralValue = structural.AsInteger();
                    if (structuralValue == 0)
                        return new OpeningHostClassificationResult(
                            OpeningHostClass.Other,
                            "The resolved host is a nonstructural floor, such as an architectural finish floor.",
                            "", host.ModelName, typeName);
                    if (structuralValue == 1)
                        return new OpeningHostClassificationResult(
                            OpeningHostClass.Floor,
                            "The resolved host is a Revit floor with Structural enabled.",
                            "", host.ModelName, typeName);
                    return new OpeningHostClassificationResult(
                        OpeningHostClass.Unknown,
                        "The floor's Structural flag has an unsupported value; review its host classification.",
                        "", host.ModelName, typeName);
                }
                if (!(host.Element is Wall)) return Unknown("The resolved host is not a supported wall or floor.");
                if (!(typeElement is WallType)) return Unknown("The wall's type is unavailable.");

                // Example: an active-model wall whose type UniqueId is t1 gives "active:t1"; in a
                // link whose type UniqueId is L, the same type gives "L:t1".
                string key = host.ModelKey + ":" + typeElement.UniqueId;
                string value;
                // Null mappings, a missing key, a blank value and the literal "Unknown" all
                // produce the unassigned result with the key attached.
                if (mappings == null || !mappings.TryGetValue(key, out value) ||
                    string.IsNullOrWhiteSpace(value) || string.Equals(value, "Unknown", StringComparison.Ordinal))
                    return new OpeningHostClassificationResult(
                        OpeningHostClass.Unknown, "This host model and wall type have not been assigned a wall class.", key, host.ModelName, typeName);

                OpeningHostClass wallClass;
                // Matching is exact and case-sensitive, like IsWallMappingValue; any other stored
                // value is reported as unsupported rather than guessed.
                if (string.Equals(value, "BlockWall", StringComparison.Ordinal)) wallClass = OpeningHostClass.BlockWall;
                else if (string.Equals(value, "ConcreteWall", StringComparison.Ordinal)) wallClass = OpeningHostClass.ConcreteWall;
                else if (string.Equals(value, "Other", StringComparison.Ordinal)) wallClass = OpeningHostClass.Other;
                else return new OpeningHostClassificationResult(
                    OpeningHostClass.Unknown, "The stored wall classification is unsupported; review the mapping.", key, host.ModelName, typeName);
                return new OpeningHostClassificationResult(
                    wallClass, "Classified using the explicit host model and wall-type mapping.", key, host.ModelName, typeName);
            }
            catch (Exception exception)
            {
                return Unknown("Could not classify the host element: " + exception.Message);
            }
        }

        /// <summary>
        /// Looks for hosts in this order: the stored reference array, then the prefixed Comments
        /// record (which sets legacy), then the family instance's own host if it is a wall or
        /// floor. Each path returns at least one entry, and failures and exceptions become a single
        /// error entry.
        /// </summary>
        private static List<HostResolution> ResolveHosts(Element opening, out bool legacy)
        {
            legacy = false;
            try
            {
                IList<string> references;
                if (TryReadHostReferences(opening, out references))
                    return references.Select(delegate (string reference)
                        {
                            return ResolveRecordedHost(opening.Document, reference);
                        })
                        .ToList();

                string comments = ReadComments(opening);
                if (comments.StartsWith(MarkerPrefix, StringComparison.Ordinal))
                {
                    legacy = true;
                    string hostKey;
                    // Only the host half of the crossing key is resolved; a malformed record
                    // becomes an error entry and legacy stays true.
                    return TryGetCrossingHostKey(comments.Substring(MarkerPrefix.Length), out hostKey)
                        ? new List<HostResolution> { ResolveRecordedHost(opening.Document, hostKey) }
                        : OneError("The JALNOTIA automatic-opening host record is malformed.");
                }

                var familyInstance = opening as FamilyInstance;
                Element directHost = familyInstance == null ? null : familyInstance.Host;
                // Only a direct Wall or Floor host is used. Other host types and non-family
                // elements get an error entry whose reason says which case applied.
                return directHost is Wall || directHost is Floor
                    ? new List<HostResolution>
                    {
                        new HostResolution
                        {
                            Host = new ResolvedHost
                            {
                                Element = directHost,
                                ModelKey = "active",
                                ModelName = opening.Document.Title
                            }
                        }
                    }
                    : OneError(familyInstance == null
                        ? "No JALNOTIA automatic-opening host record is available."
                        : "The family has no directly accessible wall or floor host.");
            }
            catch (Exception exception)
            {
                return OneError("Could not read the recorded host list: " + exception.Message);
            }
        }

        /// <summary>
        /// Turns one source:uniqueId reference into an element. A source of "ACTIVE" means the
        /// given document; any other source is read as the UniqueId of a link instance in that
        /// document, and its loaded link document is searched. Each step that can fail returns its
        /// own error text.
        /// </summary>
        private static HostResolution ResolveRecordedHost(Document document, string reference)
        {
            try
            {
                string source;
                string uniqueId;
                if (!TrySplitElementKey(reference, out source, out uniqueId))
                    return new HostResolution { Error = "A saved host reference is malformed." };

                Document hostDocument;
                string modelKey;
                string modelName;
                // The stored source is upper-case ACTIVE, while the model key used in mapping keys
                // is lower-case active.
                if (string.Equals(source, "ACTIVE", StringComparison.Ordinal))
                {
                    hostDocument = document;
                    modelKey = "active";
                    modelName = document.Title;
                }
                else
                {
                    // The lookup by string uses the link instance's UniqueId; a deleted instance
                    // or an element of another kind gives null.
                    var link = document.GetElement(source) as RevitLinkInstance;
                    if (link == null) return new HostResolution { Error = "The recorded host link instance no longer exists." };
                    hostDocument = link.GetLinkDocument();
                    if (hostDocument == null) return new HostResolution { Error = "The recorded host model is unloaded or unavailable." };
                    RevitLinkType linkType = document.GetElement(link.GetTypeId()) as RevitLinkType;
                    if (linkType == null) return new HostResolution { Error = "The recorded host model's link type is unavailable." };
                    // Mapping keys use the link type, not the instance, so every instance of the
                    // same linked model shares one set of wall-type classes.
                    modelKey = linkType.UniqueId;
                    modelName = linkType.Name;
                }

                Element host = hostDocument.GetElement(uniqueId);
                return host == null
                    ? new HostResolution { Error = "The recorded wall or floor no longer exists in its host model." }
                    : new HostResolution { Host = new ResolvedHost { Element = host, ModelKey = modelKey, ModelName = modelName } };
            }
            catch (Exception exception)
            {
                return new HostResolution { Error = "Could not resolve a saved host: " + exception.Message };
            }
        }

        /// <summary>
        /// A crossing key is host|opening, where each part is a valid source:uniqueId; only the
        /// host part is returned. Example: "ACTIVE:a1|ACTIVE:b2" yields "ACTIVE:a1", while
        /// "ACTIVE:a1" alone or a key with a third part fails.
        /// </summary>
        private static bool TryGetCrossingHostKey(string crossingKey, out string hostKey)
        {
            hostKey = "";
            if (string.IsNullOrWhiteSpace(crossingKey)) return false;
            string[] parts = crossingKey.Split('|');
            string hostSource;
            string hostUniqueId;
            string openingSource;
            string openingUniqueId;
            // The opening part is checked for form only; its values are not used.
            if (parts.Length != 2 ||
                !TrySplitElementKey(parts[0], out hostSource, out hostUniqueId) ||
                !TrySplitElementKey(parts[1], out openingSource, out openingUniqueId))
                return false;
            hostKey = parts[0];
            return true;
        }

        /// <summary>
        /// Returns "" when Comments is missing, not a string or unset, so callers can call
        /// StartsWith without a null check.
        /// </summary>
        private static string ReadComments(Element element)
        {
            Parameter comments = element.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            return comments == null || comments.StorageType != StorageType.String
                ? "" : (comments.AsString() ?? "");
        }

        /// <summary>
        /// Returns false when no stored list exists (no schema or no entity). A present but empty
        /// list throws, because WriteHostKeys never writes one.
        /// </summary>
        private static bool TryReadHostReferences(Element opening, out IList<string> references)
        {
            references = null;
            Schema schema = Schema.Lookup(HostReferencesSchemaGuid);
            if (schema == null) return false;

            Entity entity = opening.GetEntity(schema);
            if (!entity.IsValid()) return false;
            references = entity.Get<IList<string>>(RequireHostReferencesField(schema));
            if (references == null || references.Count == 0)
                throw new InvalidOperationException("The saved complete host list is empty.");
            // Ordinal deduplication, so a list holding the same key twice resolves that host only
            // once.
            references = references.Distinct(StringComparer.Ordinal).ToList();
            return true;
        }

        /// <summary>
        /// Keeps the first result seen for each non-empty key; later duplicates and keyless results
        /// such as floors or failures are ignored.
        /// </summary>
        private static void AddWallChoice(
            Dictionary<string, OpeningHostTypeChoice> choices, OpeningHostClassificationResult host)
        {
            if (string.IsNullOrEmpty(host.HostKey) || choices.ContainsKey(host.HostKey)) return;
            choices.Add(host.HostKey, new OpeningHostTypeChoice
            {
                Key = host.HostKey,
                ModelName = host.HostModelName,
                TypeName = host.HostTypeName
            });
        }

        /// <summary>
        /// Orders by model name, then type name, ignoring case in the current culture; the ordinal
        /// key breaks ties so equal names still sort the same way each time.
        /// </summary>
        private static List<OpeningHostTypeChoice> SortChoices(IEnumerable<OpeningHostTypeChoice> choices)
        {
            return choices
                .OrderBy(delegate (OpeningHostTypeChoice choice) { return choice.ModelName; }, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(delegate (OpeningHostTypeChoice choice) { return choice.TypeName; }, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(delegate (OpeningHostTypeChoice choice) { return choice.Key; }, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Drops blank values and ordinal duplicates; e.g. "A", "", "A", "B" gives "A; B".
        /// </summary>
        private static string JoinDistinct(IEnumerable<string> values)
        {
            return string.Join("; ", values.Where(delegate (string value) { return !string.IsNullOrWhiteSpace(value); }).Distinct(StringComparer.Ordinal));
        }

        private static List<HostResolution> OneError(string reason)
        {
            return new List<HostResolution> { new HostResolution { Error = reason } };
        }

        /// <summary>
        /// Copies a result with only the legacy flag replaced; the other fields are passed through
        /// unchanged.
        /// </summary>
        private static OpeningHostClassificationResult WithLegacy(OpeningHostClassificationResult result, bool legacy)
        {
            return new OpeningHostClassificationResult(
                result.Classification, result.Reason, result.HostKey,
                result.HostModelName, result.HostTypeName, legacy);
        }

        /// <summary>
        /// Accepts exactly one colon with non-empty sides, no pipe, and no leading or trailing
        /// whitespace on either side. Example: "ACTIVE:abc" splits into ACTIVE and abc, while
        /// ":abc", "ACTIVE:", "a:b:c" and "ACTIVE: abc" fail.
        /// </summary>
        private static bool TrySplitElementKey(string key, out string source, out string uniqueId)
        {
            source = "";
            uniqueId = "";
            if (string.IsNullOrWhiteSpace(key) || key.IndexOf('|') >= 0) return false;
            int separator = key.IndexOf(':');
            if (separator <= 0 || separator == key.Length - 1 || key.IndexOf(':', separator + 1) >= 0)
                return false;
            source = key.Substring(0, separator);
            uniqueId = key.Substring(separator + 1);
            return !string.IsNullOrWhiteSpace(source) && !string.IsNullOrWhiteSpace(uniqueId) &&
                string.Equals(source, source.Trim(), StringComparison.Ordinal) &&
                string.Equals(uniqueId, uniqueId.Trim(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Empty and "Unknown" are accepted so a mapping can be cleared; both read back as
        /// unassigned in ClassifyResolvedHost.
        /// </summary>
        private static bool IsWallMappingValue(string value)
        {
            return value.Length == 0 || string.Equals(value, "Unknown", StringComparison.Ordinal) ||
                string.Equals(value, "BlockWall", StringComparison.Ordinal) ||
                string.Equals(value, "ConcreteWall", StringComparison.Ordinal) ||
                string.Equals(value, "Other", StringComparison.Ordinal);
        }

        /// <summary>
        /// Unknown result with no key and no names; legacy defaults to false.
        /// </summary>
        private static OpeningHostClassificationResult Unknown(string reason, bool legacy = false)
        {
            return new OpeningHostClassificationResult(OpeningHostClass.Unknown, reason, "", "", "", legacy);
        }

        /// <summary>
        /// A schema found under the GUID but lacking this field counts as incompatible and throws,
        /// rather than returning null to Get or Set.
        /// </summary>
        private static Field RequireMappingField(Schema schema)
        {
            Field field = schema.GetField(MappingField);
            if (field == null)
                throw new InvalidOperationException("JALNOTIA wall-type mapping storage has an incompatible schema.");
            return field;
        }

        /// <summary>
        /// Reuses the schema if it is already registered; otherwise it builds one with
        /// document-level read and write access and a string-to-string map field.
        /// </summary>
        private static Schema GetOrCreateSchema()
        {
            Schema existing = Schema.Lookup(SchemaGuid);
            if (existing != null) return existing;

            SchemaBuilder builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName("JALNOTIA_Opening_Host_Wall_Class_v1");
            builder.SetDocumentation("Explicit host model and wall-type classes for splitting JALNOTIA opening review views.");
            builder.SetReadAccessLevel(AccessLevel.Document);
            builder.SetWriteAccessLevel(AccessLevel.Document);
            builder.AddMapField(MappingField, typeof(string), typeof(string));
            return builder.Finish();
        }

        /// <summary>
        /// A schema found under the host-list GUID but lacking the array field counts as
        /// incompatible and throws.
        /// </summary>
        private static Field RequireHostReferencesField(Schema schema)
        {
            Field field = schema.GetField(HostReferencesField);
            if (field == null)
                throw new InvalidOperationException("JALNOTIA crossed-host storage has an incompatible schema.");
            return field;
        }

        /// <summary>
        /// Reuses the host-list schema if it is already registered; otherwise it builds one with
        /// document-level access and a single string array field.
        /// </summary>
        private static Schema GetOrCreateHostReferencesSchema()
        {
            Schema existing = Schema.Lookup(HostReferencesSchemaGuid);
            if (existing != null) return existing;

            SchemaBuilder builder = new SchemaBuilder(HostReferencesSchemaGuid);
            builder.SetSchemaName("JALNOTIA_Opening_Crossed_Hosts_v1");
            builder.SetDocumentation("Every wall/floor host crossed by an JALNOTIA automatic opening, including merged layers.");
            builder.SetReadAccessLevel(AccessLevel.Document);
            builder.SetWriteAccessLevel(AccessLevel.Document);
            builder.AddArrayField(HostReferencesField, typeof(string));
            return builder.Finish();
        }
    }

    internal sealed class OpeningBackgroundLinkChoice
    {
        internal long ElementId;
        internal string Name;
        internal bool IsLoaded;
        internal bool InitiallyVisible;
    }
}
