/*
 * Builds a readiness report for a Revit document by running a fixed series of checks and adding
 * one item per check, each marked Ready, Warning or Missing. A null document yields a single
 * Missing item; otherwise seven items are added in order: the Revit version, the opening-number
 * project parameter, three tag families and two review view templates. Legacy tag names only
 * change the message text, never the state. The lookup helpers catch exceptions and return "not
 * found" instead of throwing, so a failing API call shows up as a Missing or Warning item.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JALNOTIA
{
    /// <summary>
    /// Holds the outcome of one check; Name and Description are display text, and State is what the
    /// report counts.
    /// </summary>
    internal class JalnotiaHealthItem
    {
        public string? Name { get; set; }
        public string? Description { get; set; }
        public JalnotiaHealthState State { get; set; }

        public bool IsReady => State == JalnotiaHealthState.Ready;
    }

    /// <summary>
    /// Items starts as an empty list, so the counting properties below can be read before any check
    /// is added.
    /// </summary>
    internal class JalnotiaProjectHealthReport
    {
        public string? JalnotiaVersion { get; set; }
        public string? RevitVersion { get; set; }
        public List<JalnotiaHealthItem> Items { get; set; }

        public JalnotiaProjectHealthReport()
        {
            Items = new List<JalnotiaHealthItem>();
        }

        /// <summary>
        /// Each count scans Items again on every read, so items added later are included.
        /// </summary>
        public int ReadyCount => Items.Count(x => x.State == JalnotiaHealthState.Ready);
        public int WarningCount => Items.Count(x => x.State == JalnotiaHealthState.Warning);
        public int MissingCount => Items.Count(x => x.State == JalnotiaHealthState.Missing);

        /// <summary>
        /// Only Missing items block readiness. For example, an unsupported Revit version and two
        /// absent templates give three Warnings, yet IsProjectReady is still true if the parameter
        /// and all three tags are present.
        /// </summary>
        public bool IsProjectReady => MissingCount == 0;
    }

    internal static class ProjectHealthService
    {
        /// <summary>
        /// Compared case-insensitively against the names of the document's bound parameter
        /// definitions, so "jalnotia_opening_number" also counts as installed.
        /// </summary>
        private const string OpeningNumberParameter = "JALNOTIA_OPENING_NUMBER";

        private const string PipeTagName = "JALNOTIA_PIPE_TAG";
        private const string DuctTagName = "JALNOTIA_DUCT_TAG";
        private const string OpeningTagName = "JALNOTIA_OPENING_TAG";

        // Backward compatibility for projects after the terminology cleanup.
        private const string LegacyPipeTagName = "TD-Pipe Diam-SS_Tag";
        private const string LegacyDuctTagName = "TD__MDuct Size Tag";
        private const string LegacyOpeningTagName = "מקרא לפתח";

        /// <summary>
        /// These are prefixes matched with StartsWith, so a template named with any suffix after
        /// this text also satisfies the check.
        /// </summary>
        private const string CleanTemplatePrefix = "JALNOTIA - Openings Clean Review";
        private const string ContextTemplatePrefix = "JALNOTIA - Openings Context Review";

        public static JalnotiaProjectHealthReport CheckProject(Document doc)
        {
            var report = new JalnotiaProjectHealthReport();
            report.JalnotiaVersion = JalnotiaProductInfo.Version;

            // Returns early with a single Missing item, so IsProjectReady is false and no other
            // check runs.
            if (doc == null)
            {
                report.RevitVersion = "Unknown";
                report.Items.Add(new JalnotiaHealthItem
                {
                    Name = "Revit Document",
                    Description = "No active Revit document.",
                    State = JalnotiaHealthState.Missing
                });

                return report;
            }

            string revitVersion = GetRevitVersion(doc);
            report.RevitVersion = revitVersion;

            // Requires an exact, case-insensitive string match with the product's Revit version.
            // "Unknown" or any other version produces a Warning rather than a Missing item, so it
            // does not block readiness.
            bool supported2026 =
                string.Equals(revitVersion, JalnotiaProductInfo.RevitVersion, StringComparison.OrdinalIgnoreCase);

            report.Items.Add(new JalnotiaHealthItem
            {
                Name = "Revit Version",
                Description = supported2026
                    ? "Revit " + revitVersion + " is supported."
                    : "JALNOTIA 0.4.24 is currently built for Revit 2026.",
                State = supported2026 ? JalnotiaHealthState.Ready : JalnotiaHealthState.Warning
            });

            bool hasOpeningNumberParameter = HasProjectParameter(doc, OpeningNumberParameter);

            report.Items.Add(new JalnotiaHealthItem
            {
                Name = OpeningNumberParameter,
                Description = hasOpeningNumberParameter
                    ? "JALNOTIA opening number parameter is installed."
                    : "JALNOTIA opening number parameter is missing.",
                State = hasOpeningNumberParameter ? JalnotiaHealthState.Ready : JalnotiaHealthState.Missing
            });

            // The legacy family is looked up only to choose the message; the state depends solely
            // on whether the required family name is found.
            Family pipeTagFamily = FindFamily(doc, new[] { PipeTagName });
            Family legacyPipeTagFamily = FindFamily(doc, new[] { LegacyPipeTagName });
            bool hasPipeTag = pipeTagFamily != null;

            report.Items.Add(new JalnotiaHealthItem
            {
                Name = "Pipe Opening Tag",
                Description = hasPipeTag
                    ? "Required JALNOTIA pipe tag is loaded: " + pipeTagFamily.Name
                    : legacyPipeTagFamily != null
                        ? "Legacy pipe tag is loaded (" + legacyPipeTagFamily.Name + "), but required family JALNOTIA_PIPE_TAG is missing. Run Repair / Install Missing Components."
                        : "Required JALNOTIA pipe tag family is missing: JALNOTIA_PIPE_TAG",
                State = hasPipeTag ? JalnotiaHealthState.Ready : JalnotiaHealthState.Missing
            });

            Family ductTagFamily = FindFamily(doc, new[] { DuctTagName });
            Family legacyDuctTagFamily = FindFamily(doc, new[] { LegacyDuctTagName });
            bool hasDuctTag = ductTagFamily != null;

            report.Items.Add(new JalnotiaHealthItem
            {
                Name = "Duct Opening Tag",
                Description = hasDuctTag
                    ? "Required JALNOTIA duct tag is loaded: " + ductTagFamily.Name
                    : legacyDuctTagFamily != null
                        ? "Legacy duct tag is loaded (" + legacyDuctTagFamily.Name + "), but required family JALNOTIA_DUCT_TAG is missing. Run Repair / Install Missing Components."
                        : "Required JALNOTIA duct tag family is missing: JALNOTIA_DUCT_TAG",
                State = hasDuctTag ? JalnotiaHealthState.Ready : JalnotiaHealthState.Missing
            });

            Family openingTagFamily = FindFamily(doc, new[] { OpeningTagName });
            Family legacyOpeningTagFamily = FindFamily(doc, new[] { LegacyOpeningTagName });
            bool hasOpeningTag = openingTagFamily != null;

            report.Items.Add(new JalnotiaHealthItem
            {
                Name = "Generic Opening Tag",
                Description = hasOpeningTag
                    ? "Required JALNOTIA generic opening tag is loaded: " + openingTagFamily.Name
                    : legacyOpeningTagFamily != null
                        ? "Legacy generic opening tag is loaded (" + legacyOpeningTagFamily.Name + "), but required family JALNOTIA_OPENING_TAG is missing. Run Repair / Install Missing Components."
                        : "Required JALNOTIA generic opening tag family is missing: JALNOTIA_OPENING_TAG",
                State = hasOpeningTag ? JalnotiaHealthState.Ready : JalnotiaHealthState.Missing
            });

            // A missing template is only a Warning, so it never makes the project unready.
            View cleanTemplate = FindViewTemplate(doc, CleanTemplatePrefix);
            bool hasCleanTemplate = cleanTemplate != null;

            report.Items.Add(new JalnotiaHealthItem
            {
                Name = "Clean Review Template",
                Description = hasCleanTemplate
                    ? "JALNOTIA Clean Review View Template exists: " + cleanTemplate.Name
                    : "Template has not been created yet. JALNOTIA will create it when Clean Review is used.",
                State = hasCleanTemplate ? JalnotiaHealthState.Ready : JalnotiaHealthState.Warning
            });

            View contextTemplate = FindViewTemplate(doc, ContextTemplatePrefix);
            bool hasContextTemplate = contextTemplate != null;

            report.Items.Add(new JalnotiaHealthItem
            {
                Name = "Context Review Template",
                Description = hasContextTemplate
                    ? "JALNOTIA Context Review View Template exists: " + contextTemplate.Name
                    : "Template has not been created yet. JALNOTIA will create it when Context Review is used.",
                State = hasContextTemplate ? JalnotiaHealthState.Ready : JalnotiaHealthState.Warning
            });

            return report;
        }

        /// <summary>
        /// Walks every definition in the document's parameter bindings and compares names
        /// case-insensitively. Only the name is compared, so any bound definition with this name
        /// counts. An exception during iteration is treated as "not found", as is a null document
        /// or a blank name.
        /// </summary>
        private static bool HasProjectParameter(Document doc, string parameterName)
        {
            if (doc == null || string.IsNullOrWhiteSpace(parameterName))
            {
                return false;
            }

            try
            {
                DefinitionBindingMapIterator iterator = doc.ParameterBindings.ForwardIterator();
                // Positions the iterator before the first binding so that the first MoveNext lands
                // on it.
                iterator.Reset();

                while (iterator.MoveNext())
                {
                    Definition definition = iterator.Key;

                    if (definition == null)
                    {
                        continue;
                    }

                    if (string.Equals(definition.Name, parameterName, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Returns the first family, in collector order, whose normalized name equals any
        /// normalized expected name, ignoring case. For example, the expected name "
        /// JALNOTIA_PIPE_TAG.rfa" matches a family named "jalnotia_pipe_tag".
        /// </summary>
        private static Family FindFamily(Document doc, IEnumerable<string> expectedNames)
        {
            if (doc == null || expectedNames == null)
            {
                return null;
            }

            // Blank names are dropped before normalizing, and duplicates that differ only in case
            // or in a ".rfa" suffix collapse to one entry.
            List<string> normalizedExpectedNames = expectedNames
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Select(NormalizeFamilyName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // With no usable names the collector is never run, so blank input cannot match a
            // family that also normalizes to an empty string.
            if (normalizedExpectedNames.Count == 0)
            {
                return null;
            }

            // Any exception while collecting or reading family names ends the search with null,
            // even if a match would have appeared later.
            try
            {
                var collector = new FilteredElementCollector(doc);
                IEnumerable<Family> families = collector.OfClass(typeof(Family)).Cast<Family>();

                foreach (Family family in families)
                {
                    if (family == null)
                    {
                        continue;
                    }

                    string familyName = NormalizeFamilyName(family.Name);

                    foreach (string expectedName in normalizedExpectedNames)
                    {
                        if (string.Equals(familyName, expectedName, StringComparison.OrdinalIgnoreCase))
                        {
                            return family;
                        }
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// For example, "  JALNOTIA_PIPE_TAG.rfa " becomes "JALNOTIA_PIPE_TAG". The second trim turns "X
        /// .rfa" into "X". A null or blank name becomes empty.
        /// </summary>
        private static string NormalizeFamilyName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return string.Empty;
            }

            string result = name.Trim();

            // Only one trailing ".rfa" is removed, so "A.rfa.rfa" becomes "A.rfa".
            if (result.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase))
            {
                result = result.Substring(0, result.Length - 4);
            }

            return result.Trim();
        }

        /// <summary>
        /// Returns the first view that is a template and whose name starts with the prefix,
        /// ignoring case. Non-template views with matching names are skipped, and when several
        /// templates match, collector order decides which is returned. Any exception yields null,
        /// which the caller reports as a Warning.
        /// </summary>
        private static View FindViewTemplate(Document doc, string templatePrefix)
        {
            if (doc == null || string.IsNullOrWhiteSpace(templatePrefix))
            {
                return null;
            }

            try
            {
                var collector = new FilteredElementCollector(doc);
                IEnumerable<View> views = collector.OfClass(typeof(View)).Cast<View>();

                return views.FirstOrDefault(view =>
                    view != null &&
                    view.IsTemplate &&
                    !string.IsNullOrWhiteSpace(view.Name) &&
                    view.Name.StartsWith(templatePrefix, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the application's VersionNumber trimmed, or "Unknown" when the application is
        /// null, the value is blank, or reading it throws.
        /// </summary>
        private static string GetRevitVersion(Document doc)
        {
            if (doc == null || doc.Application == null)
            {
                return "Unknown";
            }

            try
            {
                string appVersion = doc.Application.VersionNumber;

                if (!string.IsNullOrWhiteSpace(appVersion))
                {
                    return appVersion.Trim();
                }
            }
            catch
            {
            }

            return "Unknown";
        }
    }
}
