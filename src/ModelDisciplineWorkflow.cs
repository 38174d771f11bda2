/*
 * Lets a user map linked Revit models to disciplines, then writes Related Discipline on automatic
 * opening markers through ModelDisciplineService.Apply using that mapping. Both commands first
 * pass CanEdit. CanEdit rejects a missing, family or read-only document, an unlicensed session and
 * a structural review model. ConfigureModelDisciplinesCommand shows the mapping window for every
 * linked model and saves the result in its own transaction. FillOpeningDisciplinesCommand collects
 * pipes and ducts that carry a source key and asks for mappings only when a needed model key is
 * absent. It then confirms and writes each element in its own subtransaction inside one
 * transaction, while ModelDisciplineSummary counts the outcomes for the closing dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Plumbing = Autodesk.Revit.DB.Plumbing;
using Mechanical = Autodesk.Revit.DB.Mechanical;

namespace JALNOTIA
{
    internal static class ModelDisciplineWorkflow
    {
        /// <summary>
        /// Checks run in order: document, licence, then review mode. The licence service fills
        /// reason itself when it refuses. On success reason is an empty string, so callers never
        /// receive null.
        /// </summary>
        internal static bool CanEdit(UIApplication application, out string reason)
        {
            // ActiveUIDocument is null when no project is open, so this guard avoids a null
            // dereference before the document checks.
            var doc = application.ActiveUIDocument == null ? null : application.ActiveUIDocument.Document;
            if (doc == null || doc.IsFamilyDocument || doc.IsReadOnly)
            {
                reason = "Open an editable coordination project first.";
                return false;
            }
            if (!JalnotiaLicenseGateService.CanUseLicensedCommands(out reason))
                return false;
            // The review flag is read from the document's cloud storage, so the same project can
            // be refused here when it is stored as a structural review model.
            if (JalnotiaStructuralReviewService.IsStructuralReview(JalnotiaCloudDocumentStorage.Read(doc)))
            {
                reason = "Model discipline assignment is available in the openings coordination model.";
                return false;
            }
            reason = "";
            return true;
        }

        /// <summary>
        /// result starts as an ordinal copy of existing, so on cancel or when no models are
        /// available the caller still gets the old mappings. A null modelKeys offers every model
        /// choice. Otherwise only choices whose key was requested are kept: choices A, B, C with
        /// keys {B} show only B.
        /// </summary>
        internal static bool EditMappings(UIApplication application, Document doc,
            IDictionary<string, string> existing, IEnumerable<string> modelKeys,
            out Dictionary<string, string> result)
        {
            result = new Dictionary<string, string>(existing, StringComparer.Ordinal);
            var source = ModelDisciplineService.GetModelChoices(doc);
            if (modelKeys != null)
            {
                var requested = new HashSet<string>(modelKeys, StringComparer.Ordinal);
                source = source.Where(x => requested.Contains(x.ModelKey)).ToList();
            }
            if (source.Count == 0)
            {
                TaskDialog.Show("JALNOTIA - Model Disciplines", "No linked Revit models are available for mapping.");
                return false;
            }
            var window = new ModelDisciplineWindow(source, existing);
            // Owning the WPF window by Revit's main window keeps the modal dialog on top of Revit.
            new System.Windows.Interop.WindowInteropHelper(window).Owner = application.MainWindowHandle;
            // ShowDialog returns a nullable bool, so both false and null count as a cancel.
            if (window.ShowDialog() != true)
                return false;
            // The window's dictionary replaces the copy made above rather than being merged into
            // it.
            result = window.Mappings;
            return true;
        }

        /// <summary>
        /// Source keys that cannot be resolved to a model key are dropped, and duplicates collapse.
        /// The ordinal sort gives a stable order: sources resolving to B, A, B yield [A, B].
        /// </summary>
        internal static List<string> RequiredModelKeys(Document doc,
            IEnumerable<string> sourceKeys)
        {
            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var sourceKey in sourceKeys)
            {
                string key;
                if (ModelDisciplineService.TryGetModelKey(doc, sourceKey, out key))
                    keys.Add(key);
            }
            return keys.OrderBy(x => x, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Returns "unassigned" when the source key does not resolve, the model key has no entry,
        /// or the entry is blank. Otherwise it returns the trimmed value, so " MEP " becomes "MEP".
        /// </summary>
        internal static string Describe(Document doc, string sourceKey,
            IDictionary<string, string> mappings)
        {
            string modelKey;
            string value;
            if (ModelDisciplineService.TryGetModelKey(doc, sourceKey, out modelKey) &&
                mappings.TryGetValue(modelKey, out value) && !string.IsNullOrWhiteSpace(value))
                return value.Trim();
            return "unassigned";
        }

        /// <summary>
        /// A Revit SubTransaction needs an open Transaction on the document, and Fill calls this
        /// inside one. A Failed result undoes only this element's changes. A refused commit is
        /// reported as Failed, and exceptions are logged and turned into Failed so one bad element
        /// does not stop the loop.
        /// </summary>
        internal static DisciplineWriteResult ApplySafely(Element opening, string sourceKey,
            IDictionary<string, string> mappings)
        {
            using (var sub = new SubTransaction(opening.Document))
            {
                sub.Start();
                try
                {
                    var result = ModelDisciplineService.Apply(opening, sourceKey, mappings);
                    if (result.Status == DisciplineWriteStatus.Failed)
                        sub.RollBack();
                    else if (sub.Commit() != TransactionStatus.Committed)
                        return new DisciplineWriteResult(DisciplineWriteStatus.Failed,
                            "Assignment was rolled back by Revit.");
                    return result;
                }
                catch (Exception ex)
                {
                    // Rolls back only if the subtransaction is still open, because the exception
                    // may come after the commit or rollback already ran.
                    if (sub.GetStatus() == TransactionStatus.Started)
                        sub.RollBack();
                    JalnotiaLogService.Error("ModelDiscipline", ex);
                    return new DisciplineWriteResult(DisciplineWriteStatus.Failed, ex.Message);
                }
            }
        }
    }

    /// <summary>
    /// Collects per-status counts and a short list of problem messages across one fill run.
    /// </summary>
    internal sealed class ModelDisciplineSummary
    {
        private readonly Dictionary<DisciplineWriteStatus, int> counts =
            new Dictionary<DisciplineWriteStatus, int>();
        private readonly List<string> details = new List<string>();

        internal void Add(Element opening, DisciplineWriteResult result)
        {
            int existing;
            // TryGetValue leaves existing at 0 for an unseen status, so the first result stores 1.
            counts.TryGetValue(result.Status, out existing);
            counts[result.Status] = existing + 1;
            // Only outcomes other than Assigned, Unchanged and Preserved are listed per element. At
            // most 12 lines are kept so the summary dialog stays readable, but the counts still
            // include every opening.
            if (result.Status != DisciplineWriteStatus.Assigned &&
                result.Status != DisciplineWriteStatus.Unchanged &&
                result.Status != DisciplineWriteStatus.Preserved && details.Count < 12)
                details.Add("Element " + opening.Id.Value + ": " + result.Message);
        }

        /// <summary>
        /// Statuses are listed in enum value order, with zero counts skipped, followed by any
        /// detail lines. TrimEnd drops the newline that AppendLine leaves at the end.
        /// </summary>
        public override string ToString()
        {
            var builder = new StringBuilder("Related Discipline:\n");
            foreach (DisciplineWriteStatus status in Enum.GetValues(typeof(DisciplineWriteStatus)))
            {
                int count;
                if (counts.TryGetValue(status, out count) && count > 0)
                    builder.AppendLine(status + ": " + count);
            }
            if (details.Count > 0)
                builder.AppendLine(string.Join("\n", details));
            return builder.ToString().TrimEnd();
        }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ConfigureModelDisciplinesCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            try
            {
                string reason;
                if (!ModelDisciplineWorkflow.CanEdit(data.Application, out reason))
                {
                    message = reason;
                    TaskDialog.Show("JALNOTIA - Model Disciplines", reason);
                    return Result.Cancelled;
                }
                var doc = data.Application.ActiveUIDocument.Document;
                Dictionary<string, string> mappings;
                // Null model keys offer every linked model, with the stored mappings as the
                // starting values.
                if (!ModelDisciplineWorkflow.EditMappings(data.Application, doc,
                    ModelDisciplineService.LoadMappings(doc), null, out mappings))
                    return Result.Cancelled;
                return Save(doc, mappings);
            }
            catch (Exception ex)
            {
                message = ex.Message;
                JalnotiaLogService.Error("ConfigureModelDisciplines", ex);
                return Result.Failed;
            }
        }

        /// <summary>The work after the window: saves the mappings it returned, replacing the stored ones.</summary>
        internal static Result Save(Document doc, Dictionary<string, string> mappings)
        {
            // SaveMappings changes the document, so it must run inside this transaction. If the
            // commit is refused, no success dialog is shown.
            using (var transaction = new Transaction(doc, "JALNOTIA configure model disciplines"))
            {
                transaction.Start();
                ModelDisciplineService.SaveMappings(doc, mappings);
                if (transaction.Commit() != TransactionStatus.Committed)
                    return Result.Failed;
            }
            TaskDialog.Show("JALNOTIA - Model Disciplines", "Model mapping saved. New automatic "
                + "openings will fill an empty Related Discipline.\nUse Fill Discipline to "
                + "apply it to existing automatic openings.");
            return Result.Succeeded;
        }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class FillOpeningDisciplinesCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            try
            {
                string reason;
                if (!ModelDisciplineWorkflow.CanEdit(data.Application, out reason))
                {
                    message = reason;
                    TaskDialog.Show("JALNOTIA - Fill Discipline", reason);
                    return Result.Cancelled;
                }
                return Fill(data);
            }
            catch (Exception ex)
            {
                message = ex.Message;
                JalnotiaLogService.Error("FillOpeningDisciplines", ex);
                return Result.Failed;
            }
        }

        /// <summary>The work after the licence and document check (CanEdit).</summary>
        internal static Result Fill(ExternalCommandData data)
        {
            var uiDoc = data.Application.ActiveUIDocument;
            var doc = uiDoc.Document;
            // A non-empty selection limits the scope to the selected elements. Otherwise every
            // non-type element in the active view is considered.
            var selection = uiDoc.Selection.GetElementIds();
            bool selected = selection.Count > 0;
            // Only pipes and ducts with a non-blank source key count as automatic openings. A
            // selected id with no element yields null, which fails the type test.
            var openings = (selected
                ? selection.Select(doc.GetElement)
                : new FilteredElementCollector(doc, doc.ActiveView.Id)
                    .WhereElementIsNotElementType().ToElements())
                .Where(e => (e is Plumbing.Pipe || e is Mechanical.Duct)
                    && !string.IsNullOrWhiteSpace(ModelDisciplineService.GetSourceKey(e)))
                .ToList();
            if (openings.Count == 0)
            {
                TaskDialog.Show("JALNOTIA - Fill Discipline", selected
                    ? "No automatic JALNOTIA opening markers with source data are selected. "
                      + "Select the opening elements themselves."
                    : "No automatic JALNOTIA opening markers with source data were found in "
                      + "the active view.");
                return Result.Cancelled;
            }

            var mappings = ModelDisciplineService.LoadMappings(doc);
            var requiredKeys = ModelDisciplineWorkflow.RequiredModelKeys(doc,
                openings.Select(ModelDisciplineService.GetSourceKey));
            // A key whose entry exists but is blank still counts as mapped, so it does not reopen
            // the window.
            bool missingMapping = requiredKeys.Any(k => !mappings.ContainsKey(k));
            // The window is offered only the missing-capable required keys, and its result
            // replaces mappings. Cancelling ends the command before anything is written.
            if (missingMapping && !ModelDisciplineWorkflow.EditMappings(
                data.Application, doc, mappings, requiredKeys, out mappings))
                return Result.Cancelled;

            // No is the default button, so pressing Enter does not start the write.
            var dialog = new TaskDialog("JALNOTIA - Fill Discipline")
            {
                TitleAutoPrefix = false,
                MainInstruction = "Fill empty Related Discipline on "
                    + openings.Count + " automatic openings?",
                MainContent = "Scope: " + (selected ? "selected opening elements" : "active view") + ".\n"
                    + "The source model mapping will be used. Existing values are preserved. "
                    + "No geometry, numbering or source model will be changed. The operation can be undone.",
                CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                DefaultButton = TaskDialogResult.No
            };
            if (dialog.Show() != TaskDialogResult.Yes)
                return Result.Cancelled;

            var summary = new ModelDisciplineSummary();
            // Begin and End are paired through finally, so the monitor is restored even after an
            // early return or an exception.
            OpeningChangeMonitor.BeginInternalUpdate();
            try
            {
                using (var transaction = new Transaction(doc, "JALNOTIA fill opening disciplines"))
                {
                    transaction.Start();
                    // Mappings edited during this run are saved in the same transaction as the
                    // writes, so one undo reverts both.
                    if (missingMapping)
                        ModelDisciplineService.SaveMappings(doc, mappings);
                    foreach (var opening in openings)
                        summary.Add(opening, ModelDisciplineWorkflow.ApplySafely(
                            opening, ModelDisciplineService.GetSourceKey(opening), mappings));
                    // A refused commit returns Failed without showing the summary.
                    if (transaction.Commit() != TransactionStatus.Committed)
                        return Result.Failed;
                }
            }
            finally
            {
                OpeningChangeMonitor.EndInternalUpdate();
            }
            TaskDialog.Show("JALNOTIA - Fill Discipline", summary.ToString());
            return Result.Succeeded;
        }
    }

    /// <summary>
    /// One linked model offered in the mapping window. EditMappings matches its ModelKey ordinally
    /// against the requested keys.
    /// </summary>
    internal sealed class ModelDisciplineChoice
    {
        public string ModelKey { get; set; }
        public string ModelName { get; set; }
        public bool IsLoaded { get; set; }
    }

    /// <summary>
    /// Immutable once built. Message is never null, because a null argument becomes an empty
    /// string.
    /// </summary>
    internal sealed class DisciplineWriteResult
    {
        public DisciplineWriteStatus Status { get; private set; }
        public string Message { get; private set; }
        internal DisciplineWriteResult(DisciplineWriteStatus status, string message)
        { Status = status; Message = message ?? ""; }
    }
}
