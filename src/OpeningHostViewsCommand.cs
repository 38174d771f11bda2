/*
 * Splits the local openings visible in the active Revit view into separate views duplicated with
 * detailing, one per host group: block walls, concrete walls and structural floors, and unresolved
 * openings for review. Run checks the view and gathers openings, background walls, floors and
 * links. It then shows the mapping window, and Split does the model work. Split classifies the
 * openings and asks for confirmation. Inside one transaction group it then duplicates the view,
 * hides other groups' openings, their tags and unwanted background, re-checks the scope, verifies
 * the result and saves the mappings. Any exception inside the group rolls back every step, so
 * either all new views and mapping changes are kept or none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace JALNOTIA
{
    [Transaction(TransactionMode.Manual)]
    public sealed partial class OpeningHostViewsCommand : IExternalCommand
    {
        private const string DialogTitle = "JALNOTIA - Split Opening Views";

        /// <summary>
        /// Revit's entry point always runs with Both, so both execution groups and the review group
        /// can be produced.
        /// </summary>
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            return Run(data, ref message, OpeningHostViewMode.Both);
        }

        /// <summary>
        /// Shared entry that takes the view mode as a parameter. Each failed precondition shows a
        /// dialog and returns Cancelled before anything in the model changes. Any exception,
        /// including one thrown from Split after its rollback, is logged and shown, and becomes
        /// Failed with message set.
        /// </summary>
        internal static Result Run(ExternalCommandData data, ref string message, OpeningHostViewMode mode)
        {
            try
            {
                // CanEdit fills message through its out parameter, and that text is what the user
                // sees.
                if (!ModelDisciplineWorkflow.CanEdit(data.Application, out message))
                {
                    TaskDialog.Show(DialogTitle, message);
                    return Result.Cancelled;
                }
                var uiDoc = data.Application.ActiveUIDocument;
                var doc = uiDoc.Document;
                var source = uiDoc.ActiveView;

                if (!IsSupported(source))
                {
                    TaskDialog.Show(DialogTitle, "Open a floor, ceiling or engineering plan, section or elevation that supports Duplicate with Detailing.");
                    return Result.Cancelled;
                }
                // The command refuses while Temporary Hide/Isolate is active in the source view;
                // the dialog asks the user to restore it so that the new views get the same
                // opening scope.
                if (source.IsTemporaryHideIsolateActive())
                {
                    TaskDialog.Show(DialogTitle, "Restore Temporary Hide/Isolate, then run this command again so the new views contain the same opening scope.");
                    return Result.Cancelled;
                }

                // This list is the captured source scope. Split turns it into openingIds, which
                // tell openings that belong to the source apart from extra ones that appear in a
                // copy.
                var openings = OpeningHostViewCollector.Collect(doc, source);
                if (openings.Count == 0)
                {
                    TaskDialog.Show(DialogTitle, "No local openings were found in the active view.");
                    return Result.Cancelled;
                }

                // The stored mappings are loaded here but written back only in the last
                // transaction of Split, after every check has passed.
                var mappings = OpeningHostClassificationService.LoadMappings(doc);
                // Choices come first from the openings' hosts. Native wall types of the walls
                // visible in the view are then added, skipping any Key already present, so each
                // type appears once.
                var wallTypes = OpeningHostClassificationService.GetWallTypeChoices(doc, openings);
                // Despite its name, this list holds both walls and floors drawn in the source
                // view, minus those individually hidden there. ConfigureBackground later decides
                // per element whether to hide it.
                var backgroundWalls = new FilteredElementCollector(doc, source.Id)
                    .WhereElementIsNotElementType()
                    .Where(x => (x is Wall || x is Floor) && !x.IsHidden(source))
                    .ToList();
                foreach (var choice in OpeningHostClassificationService.GetNativeWallTypeChoices(backgroundWalls.OfType<Wall>()))
                    if (!wallTypes.Any(x => x.Key == choice.Key)) wallTypes.Add(choice);
                // All link instances in the document are offered, including those not shown in
                // this view; visibility is worked out separately just below.
                var backgroundLinks = new FilteredElementCollector(doc)
                    .OfClass(typeof(RevitLinkInstance))
                    .Cast<RevitLinkInstance>()
                    .ToList();
                // A link counts as visible only if the view's collector returns it and it is not
                // hidden in the view. InitiallyVisible checks both conditions against the same
                // view.
                var visibleLinkIds = new HashSet<long>(new FilteredElementCollector(doc, source.Id)
                    .OfClass(typeof(RevitLinkInstance))
                    .Where(x => !x.IsHidden(source))
                    .Select(x => x.Id.Value));
                // The element id is appended to the display name so two instances of the same link
                // can be told apart. IsLoaded reflects whether a linked document is available.
                var backgroundLinkChoices = backgroundLinks.Select(link => new OpeningBackgroundLinkChoice
                {
                    ElementId = link.Id.Value,
                    Name = link.Name + " [" + link.Id.Value + "]",
                    IsLoaded = link.GetLinkDocument() != null,
                    InitiallyVisible = visibleLinkIds.Contains(link.Id.Value) && !link.IsHidden(source)
                }).ToList();

                HashSet<long> architecturalLinks, structuralLinks;
                // Returning false means the user closed the window without confirming; nothing has
                // been changed yet.
                if (!ChooseMappings(data, wallTypes, backgroundLinkChoices, mode, ref mappings, out architecturalLinks, out structuralLinks))
                    return Result.Cancelled;
                return Split(doc, source, openings, backgroundWalls, backgroundLinks, mode,
                    mappings, architecturalLinks, structuralLinks);
            }
            catch (Exception ex)
            {
                message = ex.Message;
                JalnotiaLogService.Error("OpeningHostViews", ex);
                TaskDialog.Show(DialogTitle, "Opening view creation failed.\n" + ex.Message);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Shows the mapping window (WPF, kept out of Run so that Run runs where WPF does not).
        /// </summary>
        private static bool ChooseMappings(ExternalCommandData data, List<OpeningHostTypeChoice> wallTypes,
            List<OpeningBackgroundLinkChoice> backgroundLinkChoices, OpeningHostViewMode mode, ref Dictionary<string, string> mappings,
            out HashSet<long> architecturalLinks, out HashSet<long> structuralLinks)
        {
            // The out sets are cleared first so that the cancel path leaves them defined as null.
            architecturalLinks = structuralLinks = null;
            var window = new OpeningHostMappingWindow(wallTypes, mappings, backgroundLinkChoices, mode);
            // Setting the Win32 owner to Revit's main window keeps the modal WPF window tied to
            // Revit.
            new WindowInteropHelper(window).Owner = data.Application.MainWindowHandle;
            // ShowDialog returns a nullable bool; both false and null count as cancel.
            if (window.ShowDialog() != true) return false;
            // The ref parameter replaces the caller's mappings with the edited ones, which Split
            // then uses for both classification and saving.
            mappings = window.Mappings;
            architecturalLinks = window.ArchitecturalLinks;
            structuralLinks = window.StructuralLinks;
            return true;
        }

        /// <summary>
        /// The work after the mapping window: classifies the openings with the mappings it returned
        /// and makes one view per group, each hiding the other groups' openings and their tags.
        /// </summary>
        internal static Result Split(Document doc, View source, List<Element> openings, List<Element> backgroundWalls,
            List<RevitLinkInstance> backgroundLinks, OpeningHostViewMode mode, Dictionary<string, string> mappings,
            HashSet<long> architecturalLinks, HashSet<long> structuralLinks)
        {

            // Every opening is classified once here. The same results feed grouping, the legacy
            // count and the review text in both dialogs.
            var classified = openings.Select(opening => new ClassifiedOpening
            {
                Element = opening,
                Result = OpeningHostClassificationService.Classify(opening, mappings)
            }).ToList();
            // Example: with 10 openings (4 block, 5 concrete, 1 other) and mode Architectural,
            // groups hold Architectural (4) and Review (1). The Review group is kept in any mode.
            var groups = BuildGroups(classified, mode);
            int legacy = classified.Count(x => x.Result.IsLegacyPrimaryHost);
            // Counts openings that belong to the execution group not chosen by the mode; in the
            // example above this is 5. They stay only in the source view.
            int excluded = openings.Count - groups.Sum(x => x.Openings.Count);
            // Empty only when no opening falls into any group kept for this mode, for example when
            // all openings are concrete and the mode is Architectural.
            if (groups.Count == 0)
            {
                TaskDialog.Show(DialogTitle, "No openings belong to the selected group. Openings in the other group remain in the source view.");
                return Result.Cancelled;
            }
            string groupDescription = DescribeGroups(groups);

            // The confirmation defaults to No, so pressing Enter does not create views.
            var confirm = new TaskDialog(DialogTitle)
            {
                TitleAutoPrefix = false,
                MainInstruction = "Create " + groups.Count + " separate opening views?",
                MainContent = "Source view: " + source.Name
                    + "\nLocal openings found: " + openings.Count
                    + "\n\n" + groupDescription
                    + (excluded > 0 ? "\nOpenings in the other group remaining in the source view: " + excluded : "")
                    + "\n\nViews are duplicated with detailing at the same scale. The source view is preserved. Background visibility follows your selected links and local wall classifications. Execution copies hide section/elevation markers, furniture and unrelated background categories; their source template is detached. A link containing both block and concrete walls is shown or hidden as a whole. Tags referencing multiple groups remain for review. One Undo reverses the operation. These views reflect current openings. Recreate them from the complete source view after adding openings."
                    + (legacy > 0 ? "\n\n" + legacy + " legacy openings use only their primary host. Review openings crossing multiple wall layers; older records do not contain all intersections." : ""),
                ExpandedContent = DescribeReview(classified),
                CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                DefaultButton = TaskDialogResult.No
            };
            if (confirm.Show() != TaskDialogResult.Yes) return Result.Cancelled;

            // Source scope as plain ids. Every scope comparison below measures the copies against
            // it.
            var openingIds = new HashSet<long>(openings.Select(x => x.Id.Value));
            var warnings = new List<string>();
            var created = new List<string>();
            JalnotiaLogService.Info("OpeningHostViews", "JALNOTIA_HOST_V42 source=" + source.Id.Value
                + " primary=" + source.GetPrimaryViewId().Value
                + " scale=" + source.Scale + " crop=" + source.CropBoxActive
                + " template=" + source.ViewTemplateId.Value + " mode=" + mode + " openings=" + openingIds.Count);
            // Paired with EndInternalUpdate in the finally block, so the bracket is closed on
            // every exit path, including exceptions and rollback.
            OpeningChangeMonitor.BeginInternalUpdate();
            try
            {
                // All transactions below run inside this group. Assimilate merges them into one
                // undo step, and the catch rolls all of them back if any step throws.
                using (var transactionGroup = new TransactionGroup(doc, "JALNOTIA split opening views by host"))
                {
                    transactionGroup.Start();
                    try
                    {
                        // Existing view names are compared case-insensitively. MakeUniqueName adds
                        // each new name to this set, so later groups in the same run cannot
                        // collide with earlier ones.
                        var viewNames = new HashSet<string>(new FilteredElementCollector(doc)
                            .OfClass(typeof(View)).Cast<View>().Select(x => x.Name), StringComparer.OrdinalIgnoreCase);
                        var duplicateStage = new List<KeyValuePair<OpeningGroup, View>>();
                        using (var transaction = new Transaction(doc, "JALNOTIA duplicate opening views"))
                        {
                            transaction.Start();
                            foreach (var group in groups)
                            {
                                // The duplicate must be an independent view. A dependent copy
                                // would report a primary view id, so anything other than
                                // InvalidElementId is rejected.
                                var duplicateId = source.Duplicate(ViewDuplicateOption.WithDetailing);
                                var duplicate = doc.GetElement(duplicateId) as View;
                                if (duplicate == null || duplicate.GetPrimaryViewId() != ElementId.InvalidElementId)
                                    throw new InvalidOperationException("Revit did not create an independent opening view.");
                                duplicate.Name = MakeUniqueName(source.Name, group.Suffix, viewNames);
                                // A scale mismatch throws, and the group's rollback then discards
                                // every duplicate made so far.
                                if (duplicate.Scale != source.Scale)
                                    throw new InvalidOperationException("The copied view has a different scale. No views were retained.");
                                duplicateStage.Add(new KeyValuePair<OpeningGroup, View>(group, duplicate));
                                created.Add(duplicate.Name + " — " + group.Openings.Count + " openings");
                            }
                            // Duplication is committed as its own step inside the group, before
                            // any hiding starts.
                            CommitOrThrow(transaction);
                        }

                        var plans = new List<ViewIsolationPlan>();
                        using (var transaction = new Transaction(doc, "JALNOTIA isolate opening groups"))
                        {
                            transaction.Start();
                            foreach (var pair in duplicateStage)
                            {
                                var group = pair.Key;
                                var duplicate = pair.Value;
                                // expected is this group's openings, actual is what the collector
                                // finds in the copy. The comparison's ExcludedIds become the
                                // openings to hide.
                                var expected = new HashSet<long>(group.Openings.Select(x => x.Element.Id.Value));
                                var actual = CollectOpeningIds(doc, duplicate);
                                var duplicateScope = OpeningHostViewScope.Compare(openingIds, expected, actual);
                                LogScope(doc, duplicate, "after duplication", expected.Count, actual.Count, duplicateScope);
                                // The plan starts with the excluded openings and the tags that
                                // point only at them. ConfigureBackground may add background
                                // elements to it before anything is hidden.
                                var plan = BuildIsolationPlan(doc, duplicate, duplicateScope.ExcludedIds, warnings);
                                // Both sets are kept on the plan because normalization and final
                                // verification compare against them again later.
                                plan.IncludedOpeningIds = expected;
                                plan.ExcludedOpeningIds = duplicateScope.ExcludedIds;
                                NoteAdditionalScope(duplicate, duplicateScope, warnings);
                                // Only execution groups have a Mode; the review view keeps the
                                // source background untouched.
                                if (group.Mode.HasValue)
                                {
                                    // The link set passed in is the one the user chose for this
                                    // group's discipline.
                                    ConfigureBackground(doc, duplicate, plan, backgroundWalls, backgroundLinks, group.Mode.Value == OpeningHostViewMode.Architectural ? architecturalLinks : structuralLinks, group.Mode.Value, mappings, warnings);
                                }
                                if (group.Mode.HasValue)
                                {
                                    // Execution views also pass their own openings to
                                    // CleanExecutionView, which the review view skips.
                                    CleanExecutionView(doc, duplicate, group.Openings.Select(x => x.Element), warnings);
                                }
                                plans.Add(plan);
                            }
                            // Hiding happens only after all plans are built, so ApplyIsolation can
                            // validate every id across all views before it hides anything.
                            ApplyIsolation(doc, plans);
                            CommitOrThrow(transaction);
                        }

                        // Hiding can change what the collector returns, so the scope is measured
                        // again here. Newly appearing extra openings are hidden in a further
                        // transaction.
                        NormalizeAdditionalScope(doc, plans, openingIds, warnings);
                        foreach (var plan in plans)
                        {
                            // The final check is strict: any missing or additional opening throws,
                            // and the rollback keeps the user from getting views with mixed
                            // groups.
                            VerifyDuplicatedScope(doc, plan.View, openingIds, plan.IncludedOpeningIds, "final verification");
                            // RequiredHiddenIds has gathered every id hidden in both isolation
                            // passes. A deleted element or one still visible fails the run.
                            foreach (var id in plan.RequiredHiddenIds)
                            {
                                var element = doc.GetElement(new ElementId(id));
                                if (element == null || !element.IsHidden(plan.View))
                                    throw new InvalidOperationException("Cannot verify that element is hidden: " + id + ". View creation was rolled back to avoid mixed opening groups.");
                            }
                            // Links are checked both through the view's collector and through
                            // IsHidden, since a link could pass one test and still not show up in
                            // the other.
                            var collected = new FilteredElementCollector(doc, plan.View.Id)
                                .OfClass(typeof(RevitLinkInstance))
                                .Where(x => !x.IsHidden(plan.View))
                                .Select(x => x.Id.Value)
                                .ToHashSet();
                            // Each link the user picked as background for this view must pass both
                            // tests, or the whole operation is undone.
                            foreach (var id in plan.RequiredVisibleLinks)
                            {
                                var link = doc.GetElement(new ElementId(id));
                                if (link == null || link.IsHidden(plan.View) || !collected.Contains(id))
                                    throw new InvalidOperationException("Link " + id + " selected as background is not visible in view " + plan.View.Name + ". Check link loading, crop, categories and view template. No views were created.");
                            }
                        }

                        // Mappings are written last, so a cancelled or failed run leaves the
                        // stored mappings as they were.
                        using (var transaction = new Transaction(doc, "JALNOTIA save host mappings"))
                        {
                            transaction.Start();
                            OpeningHostClassificationService.SaveMappings(doc, mappings);
                            CommitOrThrow(transaction);
                        }
                        // Assimilate folds the transactions into the single undo step described in
                        // the confirmation text.
                        if (transactionGroup.Assimilate() != TransactionStatus.Committed)
                            throw new InvalidOperationException("Revit did not complete the opening views.");
                    }
                    catch
                    {
                        // Roll back only while the group is still open; then rethrow so Run
                        // reports the failure.
                        if (transactionGroup.GetStatus() == TransactionStatus.Started) transactionGroup.RollBack();
                        throw;
                    }
                }
            }
            finally
            {
                OpeningChangeMonitor.EndInternalUpdate();
            }

            // The same note can be added more than once, for example by both scope passes for the
            // same view, so duplicates are dropped before counting.
            warnings = warnings.Distinct().ToList();
            // The dialog lists at most 30 legacy ids and 30 warnings; the loop below writes every
            // warning to the log.
            var result = new TaskDialog(DialogTitle)
            {
                TitleAutoPrefix = false,
                MainInstruction = "Opening views created",
                MainContent = string.Join("\n", created)
                    + "\n\nThe source view and scale are preserved. Open the new views in Project Browser and run Arrange View there."
                    + "\n\nThe view separation reflects the current model. Future openings are not filtered automatically. After adding openings, recreate these views from the complete source view. Review copied dimensions and notes referring to hidden background elements."
                    + (warnings.Count > 0 ? "\n\n" + warnings.Count + " tag or background notes require review. Expand the details." : ""),
                ExpandedContent = DescribeReview(classified)
                    + (legacy > 0 ? "\n\n" + legacy + " legacy openings use only their primary host. Review openings crossing multiple wall layers. IDs: " + string.Join(", ", classified.Where(x => x.Result.IsLegacyPrimaryHost).Take(30).Select(x => x.Element.Id.Value)) : "")
                    + (warnings.Count > 0 ? "\n\nReview notes:\n" + string.Join("\n", warnings.Take(30)) + (warnings.Count > 30 ? "\nAdditional details were written to the JALNOTIA log." : "") : ""),
                CommonButtons = TaskDialogCommonButtons.Ok
            };
            foreach (var warning in warnings) JalnotiaLogService.Warning("OpeningHostViews", warning);
            result.Show();
            return Result.Succeeded;
        }

        /// <summary>
        /// Rejects null views and view templates, then accepts only the five listed view types, and
        /// only when Revit allows a duplicate with detailing.
        /// </summary>
        private static bool IsSupported(View view)
        {
            if (view == null || view.IsTemplate) return false;
            return (view.ViewType == ViewType.FloorPlan || view.ViewType == ViewType.CeilingPlan || view.ViewType == ViewType.EngineeringPlan || view.ViewType == ViewType.Section || view.ViewType == ViewType.Elevation)
                && view.CanViewBeDuplicated(ViewDuplicateOption.WithDetailing);
        }

        /// <summary>
        /// The three classification filters do not overlap, so each opening lands in exactly one
        /// candidate group. Empty groups are dropped. An execution group is kept only when the mode
        /// is Both or matches it; the mode-less Review group is kept whenever it has openings.
        /// </summary>
        private static List<OpeningGroup> BuildGroups(List<ClassifiedOpening> openings, OpeningHostViewMode mode)
        {
            return new List<OpeningGroup>
            {
                new OpeningGroup("JALNOTIA Architectural Openings", "Architectural - Block walls",
                    openings.Where(x => x.Result.Classification == OpeningHostClass.BlockWall).ToList(), OpeningHostViewMode.Architectural),
                new OpeningGroup("JALNOTIA Structural Openings", "Structural - Concrete walls and structural floors",
                    openings.Where(x => x.Result.Classification == OpeningHostClass.ConcreteWall || x.Result.Classification == OpeningHostClass.Floor).ToList(), OpeningHostViewMode.Structural),
                new OpeningGroup("JALNOTIA Review", "Review - Other or unclassified",
                    openings.Where(x => x.Result.Classification != OpeningHostClass.BlockWall && x.Result.Classification != OpeningHostClass.ConcreteWall && x.Result.Classification != OpeningHostClass.Floor).ToList(), null)
            }.Where(x => x.Openings.Count > 0 && (!x.Mode.HasValue || mode == OpeningHostViewMode.Both || x.Mode.Value == mode)).ToList();
        }

        private static string DescribeGroups(IEnumerable<OpeningGroup> groups)
        {
            return string.Join("\n", groups.Select(x => x.Label + ": " + x.Openings.Count));
        }

        /// <summary>
        /// Uses the same filter as the Review group. Reasons are grouped, with null shown as
        /// "Unknown", sorted by frequency and capped at 15. At most 30 opening ids are listed, with
        /// " ..." when there are more.
        /// </summary>
        private static string DescribeReview(IEnumerable<ClassifiedOpening> openings)
        {
            var review = openings.Where(x => x.Result.Classification != OpeningHostClass.BlockWall && x.Result.Classification != OpeningHostClass.ConcreteWall && x.Result.Classification != OpeningHostClass.Floor).ToList();
            if (review.Count == 0) return "All openings were classified as block walls or concrete walls/structural floors.";
            var sb = new StringBuilder("The review view contains openings without a resolved execution group:\n");
            var reasons = review.GroupBy(x => x.Result.Reason ?? "Unknown").OrderByDescending(x => x.Count()).ToList();
            foreach (var reason in reasons.Take(15)) sb.AppendLine(reason.Count() + " — " + reason.Key);
            if (reasons.Count > 15) sb.AppendLine("Additional reasons exist. All affected openings are included in the review view.");
            sb.AppendLine("Opening IDs for review: " + string.Join(", ", review.Take(30).Select(x => x.Element.Id.Value)) + (review.Count > 30 ? " ..." : ""));
            return sb.ToString();
        }

        /// <summary>
        /// Runs the same collector used on the source view, so the source and its copies are
        /// compared under the same rules.
        /// </summary>
        private static HashSet<long> CollectOpeningIds(Document doc, View view)
        {
            return new HashSet<long>(OpeningHostViewCollector.Collect(doc, view).Select(x => x.Id.Value));
        }

        /// <summary>
        /// Any status other than Committed becomes an exception, which then reaches the transaction
        /// group's rollback.
        /// </summary>
        private static void CommitOrThrow(Transaction transaction)
        {
            if (transaction.Commit() != TransactionStatus.Committed)
                throw new InvalidOperationException("Revit did not commit an opening-view step. No new views were retained.");
        }

        /// <summary>
        /// First pass: every id in every plan must exist and be hideable in its view, or the method
        /// throws before any HideElements call. This prevents a partly isolated set of views.
        /// </summary>
        private static void ApplyIsolation(Document doc, IEnumerable<ViewIsolationPlan> plans)
        {
            foreach (var plan in plans)
            {
                foreach (var id in plan.HideIds)
                {
                    var element = doc.GetElement(id);
                    if (element == null || !element.CanBeHidden(plan.View))
                        throw new InvalidOperationException("Cannot isolate element " + id.Value + " in view " + plan.View.Name + ". No views were retained. Check groups and visibility restrictions.");
                }
            }
            // Second pass hides the elements and adds their ids to RequiredHiddenIds. The set
            // keeps growing across calls, so the final check also covers ids hidden during
            // normalization.
            foreach (var plan in plans)
            {
                if (plan.HideIds.Count > 0) plan.View.HideElements(plan.HideIds);
                plan.RequiredHiddenIds.UnionWith(plan.HideIds.Select(x => x.Value));
            }
        }

        /// <summary>
        /// For each view, collects again after hiding. Any missing required opening throws. When
        /// extra openings appear, they join the plan's excluded set and the hide list is rebuilt,
        /// including tags. Only the views that changed get the new hides, in a separate
        /// transaction.
        /// </summary>
        private static void NormalizeAdditionalScope(Document doc, List<ViewIsolationPlan> plans,
            HashSet<long> sourceIds, List<string> warnings)
        {
            var changed = new List<ViewIsolationPlan>();
            foreach (var plan in plans)
            {
                var actual = CollectOpeningIds(doc, plan.View);
                var scope = OpeningHostViewScope.Compare(sourceIds, plan.IncludedOpeningIds, actual);
                LogScope(doc, plan.View, "after isolation", plan.IncludedOpeningIds.Count,
                    actual.Count, scope);
                if (scope.MissingRequiredIds.Length > 0)
                {
                    ThrowScopeMismatch(plan.View, "after isolation", plan.IncludedOpeningIds.Count,
                        actual.Count, scope);
                }
                if (scope.AdditionalIds.Length == 0) continue;
                plan.ExcludedOpeningIds.UnionWith(scope.ExcludedIds);
                // The rebuild covers all excluded openings. Elements that are already hidden are
                // filtered out by BuildIsolationPlan, so only newly needed ids reach
                // ApplyIsolation.
                var updated = BuildIsolationPlan(doc, plan.View, plan.ExcludedOpeningIds, warnings);
                plan.HideIds = updated.HideIds;
                changed.Add(plan);
                NoteAdditionalScope(plan.View, scope, warnings);
            }
            // When no view gained extra openings, no extra transaction is opened.
            if (changed.Count == 0) return;
            using (var transaction = new Transaction(doc, "JALNOTIA normalize copied opening scope"))
            {
                transaction.Start();
                ApplyIsolation(doc, changed);
                CommitOrThrow(transaction);
            }
        }

        /// <summary>
        /// Logs the comparison, then throws on any missing or additional opening.
        /// </summary>
        private static void VerifyDuplicatedScope(Document doc, View duplicate,
            HashSet<long> sourceIds, HashSet<long> expected, string stage)
        {
            var actual = CollectOpeningIds(doc, duplicate);
            var scope = OpeningHostViewScope.Compare(sourceIds, expected, actual);
            LogScope(doc, duplicate, stage, expected.Count, actual.Count, scope);
            if (scope.MissingRequiredIds.Length > 0 || scope.AdditionalIds.Length > 0)
            {
                ThrowScopeMismatch(duplicate, stage, expected.Count, actual.Count, scope);
            }
        }

        /// <summary>
        /// Adds a note only for candidates outside the captured source scope. Other differences are
        /// handled by the callers.
        /// </summary>
        private static void NoteAdditionalScope(View view, OpeningHostViewScope scope,
            List<string> warnings)
        {
            if (scope.OutsideSourceIds.Length == 0) return;
            warnings.Add(view.Name + ": excluded " + scope.OutsideSourceIds.Length
                + " additional opening candidates outside the captured source scope. IDs: "
                + ShortIds(scope.OutsideSourceIds));
        }

        /// <summary>
        /// Shows at most 12 ids; for example, 15 ids print the first 12 followed by " ...", and an
        /// empty array prints "none".
        /// </summary>
        private static string ShortIds(long[] ids)
        {
            return ids.Length == 0 ? "none" : string.Join(", ", ids.Take(12)) + (ids.Length > 12 ? " ..." : "");
        }

        /// <summary>
        /// Always throws. The rollback described in the message is done by the transaction group's
        /// catch in Split.
        /// </summary>
        private static void ThrowScopeMismatch(View view, string stage, int expectedCount,
            int actualCount, OpeningHostViewScope scope)
        {
            throw new InvalidOperationException("Opening scope could not be preserved " + stage + "."
                + "\nView: " + view.Name
                + "\nRequired: " + expectedCount + "; found: " + actualCount
                + "; missing: " + scope.MissingRequiredIds.Length
                + "; additional: " + scope.AdditionalIds.Length + "."
                + "\nMissing opening IDs: " + ShortIds(scope.MissingRequiredIds)
                + "\nAdditional opening IDs: " + ShortIds(scope.AdditionalIds)
                + "\n\nAll new views and mapping changes were rolled back. The JALNOTIA log contains the full scope details. Check view crop, visibility and view template.");
        }

        /// <summary>
        /// Writes a summary line, then the full id lists, then details for at most the first 20
        /// missing elements. Each detail is in its own try, so a failure while logging never breaks
        /// the run that is being diagnosed.
        /// </summary>
        private static void LogScope(Document doc, View view, string stage, int expectedCount,
            int actualCount, OpeningHostViewScope scope)
        {
            JalnotiaLogService.Info("OpeningHostViews", "JALNOTIA_HOST_V42 stage=" + stage
                + " view=" + view.Id.Value + " required=" + expectedCount + " collected=" + actualCount
                + " missing=" + scope.MissingRequiredIds.Length
                + " additional=" + scope.AdditionalIds.Length
                + " outsideSource=" + scope.OutsideSourceIds.Length
                + " template=" + view.ViewTemplateId.Value + " scale=" + view.Scale
                + " crop=" + view.CropBoxActive);
            LogScopeIds("missing", scope.MissingRequiredIds);
            LogScopeIds("additional", scope.AdditionalIds);
            LogScopeIds("outsideSource", scope.OutsideSourceIds);
            foreach (var id in scope.MissingRequiredIds.Take(20))
            {
                try
                {
                    var element = doc.GetElement(new ElementId(id));
                    JalnotiaLogService.Info("OpeningHostViews", "JALNOTIA_HOST_V42 missingElement=" + id
                        + " exists=" + (element != null)
                        + (element == null ? "" : " class=" + element.GetType().Name
                            + " individuallyHidden=" + element.IsHidden(view)
                            + " category=" + (element.Category == null ? "none" : element.Category.Id.Value.ToString())
                            + OpeningHostViewCollector.DescribeElement(element, view)));
                }
                catch (Exception ex)
                {
                    JalnotiaLogService.Warning("OpeningHostViews", "Scope diagnostic: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Splits long lists into lines of 100 ids; 250 ids give three lines (100, 100, 50), and an
        /// empty array writes nothing.
        /// </summary>
        private static void LogScopeIds(string kind, long[] ids)
        {
            for (int offset = 0; offset < ids.Length; offset += 100)
            {
                JalnotiaLogService.Info("OpeningHostViews", "JALNOTIA_HOST_V42 " + kind + "IDs="
                    + string.Join(",", ids.Skip(offset).Take(100)));
            }
        }

        /// <summary>
        /// The hide list starts with the excluded openings. Only tags owned by this view and not
        /// yet hidden are looked at. A tag is hidden only when every reference is non-null, not
        /// through a link, and hosts an excluded opening. Example: a tag on excluded A and included
        /// B is kept with a warning.
        /// </summary>
        private static ViewIsolationPlan BuildIsolationPlan(Document doc, View view, HashSet<long> excluded,
            List<string> warnings)
        {
            var toHide = new HashSet<long>(excluded);
            foreach (var tag in new FilteredElementCollector(doc, view.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>())
            {
                if (tag.OwnerViewId != view.Id || tag.IsHidden(view)) continue;
                try
                {
                    var ids = tag.GetTaggedElementIds();
                    // A tag without resolvable targets is kept and reported rather than guessed
                    // at.
                    if (ids == null || ids.Count == 0)
                    {
                        warnings.Add(view.Name + ": tag " + tag.Id.Value + " has no resolved targets; retained.");
                        continue;
                    }
                    bool includesExcluded = ids.Any(x => x != null && x.HostElementId != ElementId.InvalidElementId && excluded.Contains(x.HostElementId.Value));
                    bool exclusivelyLocal = ids.All(x => x != null && x.LinkInstanceId == ElementId.InvalidElementId
                        && x.HostElementId != ElementId.InvalidElementId && excluded.Contains(x.HostElementId.Value));
                    if (exclusivelyLocal) toHide.Add(tag.Id.Value);
                    else if (includesExcluded) warnings.Add(view.Name + ": tag " + tag.Id.Value + " has mixed targets, including an excluded opening; retained for review.");
                }
                catch (Exception ex)
                {
                    warnings.Add(view.Name + ": tag " + tag.Id.Value + " could not be resolved; retained. " + ex.Message);
                }
            }
            // Ids whose elements are already hidden in the view are dropped. Ids with no element
            // are kept, and ApplyIsolation then rejects them.
            var hide = toHide.Select(id => new ElementId(id)).Where(id =>
            {
                var element = doc.GetElement(id);
                return element == null || !element.IsHidden(view);
            }).ToList();
            return new ViewIsolationPlan { View = view, HideIds = hide };
        }

        /// <summary>
        /// Native walls and floors whose classification matches this view's own execution group are
        /// hidden. Other walls and floors are left visible. Wall types outside both execution
        /// classes, and floors not classified as Floor, are reported; walls of the other execution
        /// class stay visible without a note. Chosen links must be loaded and are unhidden at once.
        /// Links not chosen are queued for hiding.
        /// </summary>
        private static void ConfigureBackground(Document doc, View view, ViewIsolationPlan plan,
            IEnumerable<Element> nativeBackground, IEnumerable<RevitLinkInstance> links,
            HashSet<long> selectedLinks, OpeningHostViewMode mode,
            IDictionary<string, string> mappings, List<string> warnings)
        {
            // Starts from the plan's current hide list so that opening and tag ids are kept when
            // the list is replaced at the end.
            var hideIds = new HashSet<long>(plan.HideIds.Select(x => x.Value));
            var localReview = new List<long>();
            var localFloorReview = new List<long>();
            foreach (var element in nativeBackground)
            {
                var classification = OpeningHostClassificationService
                    .ClassifyHost(element, "active", mappings).Classification;
                bool primary = mode == OpeningHostViewMode.Structural
                    ? classification == OpeningHostClass.ConcreteWall ||
                      classification == OpeningHostClass.Floor
                    : classification == OpeningHostClass.BlockWall;
                if (primary && !element.IsHidden(view)) hideIds.Add(element.Id.Value);
                else if (element is Wall && classification != OpeningHostClass.BlockWall
                    && classification != OpeningHostClass.ConcreteWall)
                    localReview.Add(element.Id.Value);
                else if (element is Floor && classification != OpeningHostClass.Floor)
                    localFloorReview.Add(element.Id.Value);
            }
            if (localReview.Count > 0)
                warnings.Add(view.Name + ": " + localReview.Count + " unclassified/other local background walls were retained: "
                    + string.Join(", ", localReview.Take(20)) + (localReview.Count > 20 ? " ..." : ""));
            if (localFloorReview.Count > 0)
                warnings.Add(view.Name + ": " + localFloorReview.Count + " non-structural or unclassified local background floors were retained: "
                    + string.Join(", ", localFloorReview.Take(20))
                    + (localFloorReview.Count > 20 ? " ..." : ""));
            var unhide = new List<ElementId>();
            foreach (var link in links)
            {
                if (selectedLinks.Contains(link.Id.Value))
                {
                    // A chosen link that is not loaded throws, since the final visibility check
                    // could not pass.
                    if (link.GetLinkDocument() == null)
                        throw new InvalidOperationException("The background link is not loaded: " + link.Name);
                    plan.RequiredVisibleLinks.Add(link.Id.Value);
                    if (link.IsHidden(view)) unhide.Add(link.Id);
                }
                else if (!link.IsHidden(view)) hideIds.Add(link.Id.Value);
            }
            // Unhiding happens right away in the open isolation transaction; hiding waits for
            // ApplyIsolation.
            if (unhide.Count > 0) view.UnhideElements(unhide);
            plan.HideIds = hideIds.Select(x => new ElementId(x)).ToList();
        }

        /// <summary>
        /// A blank source name falls back to "JALNOTIA", and longer names are cut to 180
        /// characters. names.Add both tests and reserves a name. If "Level 1 – JALNOTIA Review" is
        /// taken, numbering starts at "(2)".
        /// </summary>
        private static string MakeUniqueName(string sourceName, string suffix, HashSet<string> names)
        {
            string baseName = string.IsNullOrWhiteSpace(sourceName) ? "JALNOTIA" : sourceName;
            if (baseName.Length > 180) baseName = baseName.Substring(0, 180);
            string candidate = baseName + " – " + suffix;
            int n = 2;
            while (!names.Add(candidate)) candidate = baseName + " – " + suffix + " (" + n++ + ")";
            return candidate;
        }

        /// <summary>
        /// Pairs an opening with its classification result.
        /// </summary>
        private sealed class ClassifiedOpening
        {
            internal Element Element;
            internal OpeningHostClassificationResult Result;
        }

        /// <summary>
        /// Suffix forms the new view's name and Label the dialog line. A null Mode marks the review
        /// group, which gets no background setup or cleanup.
        /// </summary>
        private sealed class OpeningGroup
        {
            internal string Suffix;
            internal string Label;
            internal List<ClassifiedOpening> Openings;
            internal OpeningHostViewMode? Mode;
            internal OpeningGroup(string suffix, string label, List<ClassifiedOpening> openings, OpeningHostViewMode? mode)
            { Suffix = suffix; Label = label; Openings = openings; Mode = mode; }
        }

        /// <summary>
        /// HideIds holds the ids waiting for the next ApplyIsolation call and is replaced between
        /// passes. RequiredHiddenIds and RequiredVisibleLinks build up across the run and feed the
        /// final verification.
        /// </summary>
        private sealed class ViewIsolationPlan
        {
            internal View View;
            internal List<ElementId> HideIds;
            internal HashSet<long> IncludedOpeningIds;
            internal HashSet<long> ExcludedOpeningIds;
            internal HashSet<long> RequiredHiddenIds = new HashSet<long>();
            internal HashSet<long> RequiredVisibleLinks = new HashSet<long>();
        }
    }
}
