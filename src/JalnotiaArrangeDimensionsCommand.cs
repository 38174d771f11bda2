/*
 * Arranges JALNOTIA linear dimensions in the active plan, ceiling plan, section or elevation.
 * Execute first checks ModelDisciplineWorkflow.CanEdit; Run then checks the view and collects the
 * view's own JALNOTIA dimensions from JalnotiaDimensionRegistry, narrowed by any selected
 * dimensions. It hands them to ConsolidateExisting for chaining, then to
 * JalnotiaDimensionArrangement.Arrange, and reports the counts and up to 100 issues in a dialog.
 * Each service receives the local CheckCancel, which turns an Escape press in Revit's window into
 * a cancellation, and Trace, which stamps each log line with a run id and elapsed milliseconds.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace JALNOTIA;

/// <summary>
/// With manual transaction mode Revit opens no transaction around Execute, so any model change must
/// be made inside transactions opened by the code it calls.
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public sealed class JalnotiaArrangeDimensionsCommand : IExternalCommand
{
    /// <summary>
    /// The high bit (0x8000) of the result is set while the key is held down at the moment of the
    /// call.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);

    /// <summary>
    /// Used so that Escape pressed in another application does not cancel the run.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    public Result Execute(
        ExternalCommandData data,
        ref string message,
        ElementSet elements)
    {
          // On refusal CanEdit fills message, which is shown before Run is ever reached.
          if (!ModelDisciplineWorkflow.CanEdit(data.Application, out message))
          {
            TaskDialog.Show("JALNOTIA - Arrange Dimensions", message);
            return Result.Cancelled;
          }
        return Run(data, ref message);
    }

    /// <summary>The work after the licence check in Execute.</summary>
    internal static Result Run(ExternalCommandData data, ref string message)
    {
        Stopwatch timer = Stopwatch.StartNew();
        // The first 8 hex characters of a hyphen-free GUID give a short id that ties together the
        // log lines of one run.
        string run = System.Guid.NewGuid().ToString("N").Substring(0, 8);
        // Becomes true just before consolidation. From then on every catch returns Succeeded, so
        // Revit keeps what the services already committed instead of rolling the command back.
        bool measurementSaved = false;
        // Elapsed-millisecond time before which CheckCancel skips polling the keyboard.
        long nextKeyCheck = 0;
        void Trace(string text)
        {
          JalnotiaLogService.Info("ArrangeDimensions", "run=" + run + " version=0.4.24 ms=" + timer.ElapsedMilliseconds.ToString() + " " + text);
        }
        void CheckCancel()
        {
          // Throttle: a call at 120 ms moves the next check to 170 ms, so calls at 130 or 165 ms
          // return at once.
          if (timer.ElapsedMilliseconds < nextKeyCheck)
          {
            return;
          }
          nextKeyCheck = timer.ElapsedMilliseconds + 50;
          IntPtr hostWindow = data.Application.MainWindowHandle;
          // 0x1B is the Escape virtual-key code. A zero main-window handle disables cancellation
          // rather than matching the foreground window.
          if (hostWindow != IntPtr.Zero && GetForegroundWindow() == hostWindow && (GetAsyncKeyState(0x1B) & 0x8000) != 0)
          {
            // This is System.OperationCanceledException, caught below, where its message is shown
            // to the user.
            throw new OperationCanceledException("Dimension arrangement cancelled.");
          }
        }

        try
        {
          Trace("start");
          UIDocument uiDocument = data.Application.ActiveUIDocument;
          if (uiDocument == null)
          {
            return Explain("Open a model and a plan, ceiling plan, section or elevation.");
          }
          Document document = uiDocument.Document;
          View view = uiDocument.ActiveView;
          // Only these view types are accepted, and templates are rejected even when their type
          // matches.
          if (view == null || view.IsTemplate || (view.ViewType != ViewType.FloorPlan &&
            view.ViewType != ViewType.CeilingPlan && view.ViewType != ViewType.EngineeringPlan &&
            view.ViewType != ViewType.Section && view.ViewType != ViewType.Elevation))
          {
            return Explain("Open a plan, ceiling plan, section or elevation.");
          }
          if (view.IsTemporaryHideIsolateActive())
          {
            return Explain("Restore Temporary Hide/Isolate before arranging dimensions.");
          }
          if (view.GetCategoryHidden(new ElementId(BuiltInCategory.OST_Dimensions)))
          {
            return Explain("Dimensions are hidden in this view. Enable them before arranging.");
          }
          CheckCancel();
          // Only linear JALNOTIA dimensions owned by this view are kept. Distinct guards against
          // the registry reporting the same dimension twice.
          List<ElementId> targets = JalnotiaDimensionRegistry.Read(document, view, CheckCancel)
            .Where(entry => entry.IsJalnotia && entry.IsLinear && entry.Dimension.OwnerViewId.Equals(view.Id))
            .Select(entry => entry.Dimension.Id)
            .Distinct()
            .ToList();
          // Non-dimension elements in the selection are ignored. A selection holding only walls
          // therefore counts as no selection and scopes the whole view.
          List<ElementId> selectedDimensions = uiDocument.Selection.GetElementIds()
            .Where(id => document.GetElement(id) is Dimension)
            .ToList();
          bool selectedOnly = selectedDimensions.Count > 0;
          if (selectedOnly)
          {
            // A selection only narrows the set of JALNOTIA dimensions owned by the view. Selected
            // dimensions that are not JALNOTIA dimensions, or that other views own, are dropped.
            targets = targets.Where(id => selectedDimensions.Contains(id)).ToList();
          }
          // The message depends on whether an empty result came from the selection filter or from
          // the view itself.
          if (targets.Count == 0)
          {
            return Explain(selectedOnly
              ? "The selection contains no JALNOTIA dimensions owned by this view. Clear the selection to arrange the view's JALNOTIA dimensions."
              : "No JALNOTIA dimensions owned by this view were found. Run Automatic Dimensions first.");
          }
          Trace("targets=" + targets.Count.ToString() + " selectedOnly=" + selectedOnly.ToString());

          measurementSaved = true;
          // Kept for the report, because targets is replaced by the consolidated list below.
          int originalTargets = targets.Count;
          var consolidation = JalnotiaOpeningDimensionsCommand.ConsolidateExisting(
            document, view, targets, CheckCancel, Trace);
          // The list returned after chaining can differ in count from the input, since singles may
          // be combined into chains.
          targets = consolidation.DimensionIds;
          Trace("chains.service-return chains=" + consolidation.Chains.ToString() +
            " replacedSingles=" + consolidation.ReplacedSingles.ToString() +
            " skipped=" + consolidation.Skipped.ToString() +
            " cancelled=" + consolidation.Cancelled.ToString() +
            " annotations=" + targets.Count.ToString());

          // The arrangement uses the finalized list of annotations.
          JalnotiaDimensionArrangement.Result result = consolidation.Cancelled
            ? new JalnotiaDimensionArrangement.Result
            {
              Cancelled = true,
              DimensionIds = targets,
              NeedsArrangement = targets.Count
            }
            : JalnotiaDimensionArrangement.Arrange(document, view, targets, CheckCancel, Trace);
          // If consolidation was cancelled, Arrange was not called. The result built in its place
          // arranges nothing and counts every remaining annotation as pending.
          Trace("arrange.service-return arranged=" + result.Arranged.ToString() +
            " pending=" + result.NeedsArrangement.ToString() +
            " skipped=" + result.Skipped.ToString() +
            " cancelled=" + result.Cancelled.ToString());

          // Headline priority: cancellation first, then any arranged dimension, then created
          // chains, otherwise a review notice.
          TaskDialog dialog = new("JALNOTIA - Arrange Dimensions")
          {
            MainInstruction = result.Cancelled
              ? "Arrangement stopped; measurements were retained."
              : result.Arranged > 0
              ? "Dimension arrangement completed."
              : consolidation.Chains > 0
                ? "Running dimension chains created; arrangement needs review."
                : "Dimensions retained; arrangement needs review.",
            MainContent =
              (selectedOnly ? "Scope: selected JALNOTIA dimensions" : "Scope: active view") + "\n" +
              "Original JALNOTIA dimension annotations: " + originalTargets.ToString() + "\n" +
              "Running chains created: " + consolidation.Chains.ToString() + "\n" +
              "Singles combined: " + consolidation.ReplacedSingles.ToString() + "\n" +
              "JALNOTIA dimension annotations now: " + targets.Count.ToString() + "\n" +
              "Arranged: " + result.Arranged.ToString() + "\n" +
              "Need arrangement: " + result.NeedsArrangement.ToString() + "\n" +
              "Skipped or protected: " + result.Skipped.ToString() + "\n\n" +
              "Review the lines and text in this view. Existing native measurements remain available.",
            CommonButtons = TaskDialogCommonButtons.Close
          };
          // Consolidation issues come before arrangement issues, and only the first 100 in total
          // are shown.
          List<string> issueText = consolidation.Issues.Concat(result.Issues).Take(100).ToList();
          if (issueText.Count > 0)
          {
            dialog.ExpandedContent = string.Join("\n", issueText);
          }
          dialog.Show();
          Trace("end arranged=" + result.Arranged.ToString() +
            " pending=" + result.NeedsArrangement.ToString() +
            " skipped=" + result.Skipped.ToString() +
            " cancelled=" + result.Cancelled.ToString());
          return Result.Succeeded;
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
          // Revit's own cancellation type is separate from System.OperationCanceledException, so
          // it gets a fixed message here.
          Trace("cancelled");
          TaskDialog.Show("JALNOTIA - Arrange Dimensions",
            "Arrangement was cancelled. Native measurements were retained.");
          return measurementSaved ? Result.Succeeded : Result.Cancelled;
        }
        catch (OperationCanceledException cancellation)
        {
          // Reached from CheckCancel when Escape is pressed, and possibly from services throwing
          // the same type.
          Trace("cancelled");
          TaskDialog.Show("JALNOTIA - Arrange Dimensions",
            cancellation.Message + "\nNative measurements were retained.");
          return measurementSaved ? Result.Succeeded : Result.Cancelled;
        }
        catch (Autodesk.Revit.Exceptions.RegenerationFailedException exception)
        {
          JalnotiaLogService.Error("ArrangeDimensionsRegeneration", exception);
          message = "Revit could not regenerate dimension arrangement. The current arrangement was aborted.";
          TaskDialog.Show("JALNOTIA - Arrange Dimensions", message);
          // message is set so Revit shows it only when the result is Failed, that is, before
          // consolidation started.
          return measurementSaved ? Result.Succeeded : Result.Failed;
        }
        catch (Exception unexpected)
        {
          // Any other failure, including one while building or showing the report, is logged with
          // the full exception, while only its message reaches the user.
          JalnotiaLogService.Error("ArrangeDimensions", unexpected);
          message = unexpected.Message;
          TaskDialog.Show("JALNOTIA - Arrange Dimensions",
            "Arrangement or its report did not finish.\n" + unexpected.Message);
          return measurementSaved ? Result.Succeeded : Result.Failed;
        }
        finally
        {
          // Runs on every path, including the early Explain returns, so each run's log ends with
          // this line.
          Trace("command-return");
        }
    }

    /// <summary>
    /// Every call happens before measurementSaved is set, so returning Cancelled discards nothing
    /// committed by this command.
    /// </summary>
    private static Result Explain(string text)
    {
        TaskDialog.Show("JALNOTIA - Arrange Dimensions", text);
        return Result.Cancelled;
    }
}
