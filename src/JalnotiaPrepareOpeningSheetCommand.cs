/*
 * Builds a new Revit sheet that prints 1:25 plan regions around openings. The user picks a 1:25
 * plan and a reference sheet that has one title block. The plan's openings and their annotations
 * are captured as paper-millimetre boxes, split into regions by JalnotiaPrintSheetLayout, and
 * previewed. The approved regions become cropped duplicate views, placed on a sheet whose
 * title-block length is resized to fit them. Execute checks editing rights and hands off to
 * Prepare, which loops through settings, capture, planning and preview until the user approves or
 * cancels. CreateSheet then makes every document change inside one transaction group, which is
 * rolled back on any exception, so a failure or an Esc cancel leaves no new sheet or views.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace JALNOTIA
{
    /// <summary>
    /// Manual transaction mode lets CreateSheet open its own TransactionGroup and three
    /// Transactions; Execute itself holds no transaction.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class JalnotiaPrepareOpeningSheetCommand : IExternalCommand
    {
        const string Title = "JALNOTIA - Prepare Opening Sheet";
        /// <summary>
        /// Millimetres per foot. Revit stores lengths in feet, so feet are multiplied by Mm to get
        /// millimetres and millimetres are divided by Mm to go back.
        /// </summary>
        const double Mm = 304.8;
        /// <summary>
        /// The only plan scale accepted as a source, and the scale forced onto every region view.
        /// </summary>
        const int Scale = 25;
        /// <summary>
        /// Entry point. Maps an OperationCanceledException (Esc or a time limit) to Cancelled and
        /// any other exception to Failed with its message. In both cases the dialog tells the user
        /// nothing was retained, because CreateSheet rolls its group back before the exception
        /// arrives here.
        /// </summary>
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // The main window handle is stored so RunContext.Check reacts only while Revit is in
            // the foreground, and so the WPF windows can be owned by it.
            var run = new RunContext { Window = data.Application.MainWindowHandle };
            run.Log("command.begin");
            try
            {
            // CanEdit fills message with the reason when editing is refused; that same text is
            // shown and the command returns Cancelled without touching the document.
            if (!ModelDisciplineWorkflow.CanEdit(data.Application, out message))
            {
                TaskDialog.Show(Title, message);
                return Result.Cancelled;
            }
            // Prepare returns Cancelled, or the Result of CreateSheet once a plan has been
            // approved.
            return Prepare(data.Application.ActiveUIDocument, run);
            }
            catch (OperationCanceledException ex)
            {
                run.Log("cancelled " + ex.Message);
                TaskDialog.Show(Title, ex.Message + "\nNo new sheet or views were retained.");
                return Result.Cancelled;
            }
            catch (Exception ex) { message = ex.Message; JalnotiaLogService.Error("PrepareOpeningSheet", ex); TaskDialog.Show(Title, ex.Message + "\nNo new sheet or views were retained."); return Result.Failed; }
        }

        /// <summary>
        /// The work after the licence check: the 1:25 sources and reference sheets, the settings
        /// window and the preview (each in a method of its own, the only places WPF is named), then
        /// CreateSheet.
        /// </summary>
        internal static Result Prepare(UIDocument uidoc, RunContext run)
        {
            {
            var doc = uidoc.Document;
            // One clock covers both the source-plan scan and ReadSheets, so the 30-second limit
            // applies to their combined time, not to each one.
            var metadataClock = System.Diagnostics.Stopwatch.StartNew();
            // Run before each element during metadata collection: Esc cancels, and passing 30
            // seconds throws an OperationCanceledException that Execute reports as a cancel.
            Action checkMetadata = () =>
            {
                run.Check();
                if (metadataClock.ElapsedMilliseconds > 30000)
                    throw new OperationCanceledException("Sheet/source metadata collection reached its 30-second limit. No document changes were made.");
            };
            run.Log("sources.begin");
            // The Where lambda runs lazily, so checkMetadata fires once per ViewPlan while ToList
            // enumerates. Only non-template floor, ceiling or engineering plans at exactly 1:25
            // pass, sorted by name and reduced to id/name pairs for the window.
            var sources = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                .Where(v => {
                    checkMetadata();
                    return !v.IsTemplate && Supported(v) && v.Scale == Scale;
                })
                .OrderBy(v => v.Name)
                .Select(v => new PrintSheetChoice { Id = v.Id.Value, Name = v.Name }).ToList();
            run.Log("sources.end count=" + sources.Count);
            // Returns only sheets with exactly one title block that exposes an editable Length
            // parameter and positive paper dimensions.
            var references = ReadSheets(doc, checkMetadata, run);
            checkMetadata();
            // Either list being empty ends the command before any window opens, because the
            // settings window needs at least one choice of each.
            if (sources.Count == 0 || references.Count == 0)
            {
                TaskDialog.Show(Title, "A plan at 1:25 and a reference sheet with one variable-length title block are required. Set the source plan to 1:25 first. The length parameter must be an editable Length parameter.");
                return Result.Cancelled;
            }

            // These locals survive across loop passes. previous feeds the last options back into
            // the settings window, and retainedSourceId (-1 means nothing captured yet) lets a
            // repeat pass reuse the captured items.
            PrintSheetOptions previous = null;
            View sourceView = null;
            ViewSheet reference = null;
            Frame frame = null;
            List<JalnotiaPrintSheetLayout.Item> items = null;
            List<JalnotiaPrintSheetLayout.Region> approved = null;
            long retainedSourceId = -1;
            while (true)
            {
                // A null result means the settings window was closed without OK, which cancels the
                // whole command.
                previous = ShowSettings(sources, references, uidoc.ActiveView.Id.Value, previous, run);
                if (previous == null) return Result.Cancelled;
                sourceView = (View)doc.GetElement(new ElementId(previous.Source.Id));
                reference = (ViewSheet)doc.GetElement(new ElementId(previous.Reference.Id));
                // These preconditions throw InvalidOperationException, so Execute reports Failed
                // rather than offering another settings pass. Each region is later made by
                // duplicating the source WithDetailing and reshaping one rectangular crop.
                if (!sourceView.CanViewBeDuplicated(ViewDuplicateOption.WithDetailing)) throw new InvalidOperationException("The selected source view cannot be duplicated with detailing.");
                if (sourceView.IsTemporaryHideIsolateActive()) throw new InvalidOperationException("Restore Temporary Hide/Isolate in the source view first.");
                using (var manager = sourceView.GetCropRegionShapeManager()) if (manager.NumberOfSplitRegions != 1) throw new InvalidOperationException("Use an unsplit source plan. Existing split crops are not supported.");
                // A new Frame is built each pass, but it always wraps the selected source view, so
                // reused items stay in the same coordinates.
                frame = new Frame { View = sourceView };
                // Geometry is captured again only when the source plan changed. Choosing the same
                // plan after "Adjust sheet settings" skips the up-to-60-second capture and reuses
                // items.
                if (retainedSourceId != previous.Source.Id)
                {
                    run.Log("capture.begin source=" + sourceView.Id.Value);
                    items = Capture(doc, sourceView, frame, run);
                    retainedSourceId = previous.Source.Id;
                    run.Log("capture.end openings=" + items.Count(x => x.Opening) + " protected=" + items.Count);
                }
                else run.Log("capture.reused source=" + retainedSourceId);

                // The planning clock restarts on every pass, so each Split attempt gets its own 10
                // seconds.
                var planningClock = System.Diagnostics.Stopwatch.StartNew();
                // Layout settings are rebuilt from the current options on every pass. MaxHeight is
                // the usable sheet height less 30, and reduced context is always allowed.
                var layoutSettings = new JalnotiaPrintSheetLayout.Settings {
                        Context = previous.Context, EmptyGap = previous.EmptyGap,
                        MaxWidth = previous.MaxRegionWidth, MaxUnsplitWidth = previous.UsableWidthLimit,
                        MaxHeight = previous.UsableHeight - 30, AllowRotation = previous.AllowRotation,
                        AllowReducedContext = true,
                        Check = () => { run.Check(); if (planningClock.ElapsedMilliseconds > 10000) throw new OperationCanceledException("Region planning reached its 10-second limit."); }
                    };
                run.Log("plan.begin preferredWidth=" + layoutSettings.MaxWidth + " hardWidth=" + layoutSettings.MaxUnsplitWidth + " maxHeight=" + layoutSettings.MaxHeight);
                // Split signals a plan it rejects with InvalidOperationException. That case is
                // turned into a choice rather than a failure: adjust the settings and loop again,
                // or cancel.
                try { approved = JalnotiaPrintSheetLayout.Split(items, layoutSettings); }
                    catch (InvalidOperationException ex) {
                        run.Log("plan.rejected " + ex.Message);
                        var choice = new TaskDialog(Title) { TitleAutoPrefix = false, MainInstruction = "The protected regions do not fit the current sheet limits.", 
                            MainContent = ex.Message + "\n\nAdjust the settings and try again. The source geometry is already captured; no views or sheets have been created.", CommonButtons = TaskDialogCommonButtons.Cancel };
                        choice.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Adjust sheet settings");
                        // continue returns to ShowSettings with the same previous options and the
                        // already captured items; no document change has happened yet.
                        if (choice.Show() == TaskDialogResult.CommandLink1) continue;
                        return Result.Cancelled;
                    }
                run.Log("plan.end regions=" + approved.Count + " rotated=" + approved.Count(x => x.RotateOnSheet));
                for (int ordinal = 0; ordinal < approved.Count; ordinal++) run.Log("plan.region index=" + (ordinal + 1) + " openings=" + approved[ordinal].OpeningCount + " paperWidth=" + approved[ordinal].PaperWidth + " paperHeight=" + approved[ordinal].PaperHeight + " context=" + approved[ordinal].Context + " rotated=" + approved[ordinal].RotateOnSheet);
                bool editSettings;
                // The preview may hand back a changed region list. A null return means the user
                // closed it, and editSettings tells a request to revisit settings apart from a
                // plain cancel.
                var previewed = ShowPreview(items, approved, previous, run, out editSettings);
                if (previewed == null)
                {
                    if (editSettings) continue;
                    return Result.Cancelled;
                }
                // The preview's regions replace the planned ones; CreateSheet validates them again
                // against items before any transaction.
                approved = previewed;
                break;
            }
            return CreateSheet(uidoc, sourceView, reference, previous, frame, items, approved, run);
            }
        }

        /// <summary>The settings window; null when the user cancels.</summary>
        private static PrintSheetOptions ShowSettings(List<PrintSheetChoice> sources, List<PrintReferenceSheet> references, long activeViewId,
            PrintSheetOptions previous, RunContext run)
        {
            var shell = new JalnotiaPrintSheetWindow(sources, references, activeViewId, previous);
            // Making the Revit main window the owner keeps the modal window above Revit.
            new System.Windows.Interop.WindowInteropHelper(shell).Owner = run.Window;
            run.Log("settings.show");
            // ShowDialog returns bool?; GetValueOrDefault turns a null result into false, so only
            // an explicit OK yields options.
            return shell.ShowDialog().GetValueOrDefault() ? shell.Options : null;
        }

        /// <summary>The preview; the approved regions, or null with whether the user asked to edit the settings.</summary>
        private static List<JalnotiaPrintSheetLayout.Region> ShowPreview(List<JalnotiaPrintSheetLayout.Item> items,
            List<JalnotiaPrintSheetLayout.Region> approved, PrintSheetOptions options, RunContext run, out bool editSettings)
        {
            var preview = new JalnotiaPrintSheetPreview(items, approved, options);
            new System.Windows.Interop.WindowInteropHelper(preview).Owner = run.Window;
            bool ok = preview.ShowDialog().GetValueOrDefault();
            // EditSettings is read whether or not the dialog returned OK; Prepare consults it only
            // when the result is null.
            editSettings = preview.EditSettings;
            return ok ? preview.Regions : null;
        }
        /// <summary>
        /// The work after the preview: creates the sheet, the region views (and the key map) and
        /// their viewports from the approved regions, as one undo step.
        /// </summary>
        internal static Result CreateSheet(UIDocument uidoc, View sourceView, ViewSheet reference, PrintSheetOptions options, Frame frame,
            List<JalnotiaPrintSheetLayout.Item> items, List<JalnotiaPrintSheetLayout.Region> approved, RunContext run)
        {
            var doc = uidoc.Document;
            ViewSheet seedSheet = null;
            // Checked before any transaction, so regions that no longer match the captured items
            // fail without a rollback.
            JalnotiaPrintSheetLayout.ValidateRegions(items, approved);
            run.Log("approved regions=" + approved.Count);
            // Begin and End are paired through the finally below, so EndInternalUpdate runs even
            // when the group rolls back or an Esc cancel escapes.
            OpeningChangeMonitor.BeginInternalUpdate();
            try
            {
                // The group bundles the three transactions into one undo step. Assimilate at the
                // end merges them; any exception reaches the catch, which rolls the whole group
                // back and rethrows to Execute.
                using (var group = new TransactionGroup(doc, "JALNOTIA prepare opening print sheet"))
                {
                    group.Start();
                    try {
                        var duplicatedViews = new List<View>(); var viewports = new List<Viewport>();
                        // Declared outside the first transaction because the third transaction
                        // resizes the same parameter once the viewports are packed.
                        Parameter length = null;
                    using (var transaction = new Transaction(doc, "JALNOTIA prepare print title block"))
                    {
                        transaction.Start();
                        run.Check();
                        // TitleBlock throws unless the reference sheet has exactly one title
                        // block.
                        var sourceBlock = TitleBlock(doc, reference);
                        // Work on an independent print-title-block type when the width is type-controlled.
                        FamilySymbol symbol = sourceBlock.Symbol;
                        // When the chosen length parameter lives on the type, the type is
                        // duplicated under a name unique within its family, so resizing does not
                        // change the reference sheet or other sheets using the original type.
                        if (options.Length.OnType) {
                            symbol = symbol.Duplicate(Unique(symbol.Name + " - JALNOTIA Print",
                                new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                                .Where(x => x.Family.Id == sourceBlock.Symbol.Family.Id)
                                .Select(x => x.Name).ToHashSet())) as FamilySymbol;
                            if (symbol == null) throw new InvalidOperationException("Cannot create an independent title-block type.");
                            // A freshly duplicated symbol may be inactive; ViewSheet.Create below
                            // needs an active type.
                            if (!symbol.IsActive) symbol.Activate();
                        }
                        seedSheet = ViewSheet.Create(doc, symbol.Id);
                        // Sheet numbers are compared case-insensitively; with prefix "P" and "P"
                        // taken, Unique yields "P (2)".
                        seedSheet.SheetNumber = Unique(options.NumberPrefix, new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Select(x => x.SheetNumber).ToHashSet(StringComparer.OrdinalIgnoreCase));
                        seedSheet.Name = options.SheetName;
                        var block = TitleBlock(doc, seedSheet);
                        // Instance parameter values of the reference title block are copied onto
                        // the new instance, then the new block is moved onto the reference block's
                        // insertion point so both papers share the same origin.
                        CopyInstanceSettings(sourceBlock, block);
                        if (sourceBlock.Location is LocationPoint source && block.Location is LocationPoint target)
                            ElementTransformUtils.MoveElement(doc, block.Id, source.Point - target.Point);
                        // The length parameter is looked up by id on the duplicated type or on the
                        // new instance, matching where Lengths found it in ReadSheets.
                        Element owner = options.Length.OnType ? symbol : (Element)block;
                        length = ParameterById(owner, options.Length.Id);
                        if (length == null || length.IsReadOnly || length.StorageType != StorageType.Double || !length.Definition.GetDataType().Equals(SpecTypeId.Length))
                            throw new InvalidOperationException("The selected sheet length parameter is not writable.");
                        run.Log("titleblock.preflight.begin");
                        // Start length clamped to at least 300 mm and at most MaxLength. A 250 mm
                        // wide reference with MaxLength 2000 starts at 300.
                        double originalLength = Math.Min(options.MaxLength, Math.Max(300, options.Reference.Width));
                        // Two resizes, 17 mm apart, each regenerated, measured and passed to
                        // ValidatePaperSize. This exercises the parameter before any view exists,
                        // so a title block that does not follow its length fails early and
                        // cheaply.
                        SetSheetLength(doc, seedSheet, length, originalLength - 17, options.Reference.Height, run);
                        SetSheetLength(doc, seedSheet, length, originalLength, options.Reference.Height, run);
                        Commit(transaction); run.Log("titleblock.preflight.end");
                    }

                    using (var transaction = new Transaction(doc, "JALNOTIA create cropped opening views"))
                    {
                        transaction.Start();
                        // One case-insensitive set of all view names is shared by the key view and
                        // every region view; Unique adds each new name, so names made in this run
                        // cannot collide either.
                        var names = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Select(x => x.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
                        // The key map, when requested, is created first, so it comes first in
                        // duplicatedViews and later in the viewports; index arithmetic below
                        // subtracts 1 for it.
                        if (options.Overview) duplicatedViews.Add(CreateOverview(doc, sourceView, frame, approved, names, run));
                        for (int ordinal = 0; ordinal < approved.Count; ordinal++)
                        {
                            run.Check(); run.Log("duplicate.begin region=" + (ordinal + 1));
                            var duplicate = doc.GetElement(sourceView.Duplicate(ViewDuplicateOption.WithDetailing)) as View;
                            // A duplicate that reports a primary view is a dependent view, not an
                            // independent copy, so it is rejected.
                            if (duplicate == null || duplicate.GetPrimaryViewId() != ElementId.InvalidElementId) throw new InvalidOperationException("Independent view duplication failed.");
                            // Region numbers are two-digit and 1-based, e.g. "Level 1 - JALNOTIA
                            // Print 03" for the third region.
                            duplicate.Name = Unique(sourceView.Name + " - JALNOTIA Print " + (ordinal + 1).ToString("00"), names);
                            // Each duplicate gets one rectangular crop equal to its approved
                            // region's bounds, mapped back to model space through frame.
                            ConfigureCrop(duplicate, frame, approved[ordinal].Bounds);
                            duplicatedViews.Add(duplicate); run.Log("duplicate.end view=" + duplicate.Id.Value);
                        }
                        Commit(transaction);
                    }

                    using (var transaction = new Transaction(doc, "JALNOTIA create and place print sheet"))
                    {
                        transaction.Start();
                        run.Check();
                        // Viewports are created at the origin and in the same order as
                        // duplicatedViews; their real positions come from packing after
                        // measurement.
                        foreach (var view in duplicatedViews) {
                            run.Check(); run.Log("viewport.create.begin index=" + viewports.Count + " view=" + view.Id.Value);
                            if (!Viewport.CanAddViewToSheet(doc, seedSheet.Id, view.Id)) throw new InvalidOperationException("Cannot place view " + view.Name);
                            var viewport = Viewport.Create(doc, seedSheet.Id, view.Id, XYZ.Zero);
                            // Maps the viewport index to its region. With a key map, viewport 0
                            // gives -1 (the key, never rotated) and viewport 1 gives region 0;
                            // without one the two indices are equal.
                            int regionIndex = viewports.Count - (options.Overview ? 1 : 0);
                            if (regionIndex >= 0 && approved[regionIndex].RotateOnSheet)
                                viewport.Rotation = ViewportRotation.Clockwise;
                            var labelParameter = viewport.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER);
                            // Detail numbers follow the region numbers. With a key map the first
                            // viewport is "KEY" and the next is "01"; without one the first is
                            // "01". The step is skipped where the parameter is absent or
                            // read-only.
                            if (labelParameter != null && !labelParameter.IsReadOnly)
                                labelParameter.Set(viewports.Count == 0 && options.Overview ? "KEY" : (viewports.Count + (options.Overview ? 0 : 1)).ToString("00"));
                            viewports.Add(viewport); run.Log("viewport.create.end index=" + (viewports.Count - 1));
                        }
                        // Viewport sizes are established by the view crops. Regenerate, measure
                        // rotated/custom crops, repack them, then resize the independent print block once.
                        run.Log("measure-viewports.regenerate.begin");
                        doc.Regenerate();
                        run.Log("measure-viewports.regenerate.end");
                        var measured = new List<JalnotiaPrintSheetLayout.Box>();
                        for (int ordinal = 0; ordinal < viewports.Count; ordinal++) { run.Check(); run.Log("viewport.measure.begin index=" + ordinal); measured.Add(ViewportBounds(viewports[ordinal])); run.Log("viewport.measure.end index=" + ordinal); }
                        // Packing works on the measured paper boxes, including labels, within the
                        // usable height, gap and width limit, so rotation and title sizes are
                        // already accounted for.
                        var packed = JalnotiaPrintSheetLayout.Pack(measured, options.UsableHeight, options.Gap, options.UsableWidthLimit);
                        // The paper length is the rightmost packed edge plus both margins, rounded
                        // up to a whole millimetre; e.g. 812.3 + 20 + 180 gives 1013.
                        double paperLength = Math.Ceiling(packed.Max(x => x.Bounds.X1) + options.Left + options.Right);
                        // The final resize returns the measured paper box, whose corners anchor
                        // the viewport moves below.
                        var sheetBox = SetSheetLength(doc, seedSheet, length, paperLength, options.Reference.Height, run);
                        for (int ordinal = 0; ordinal < viewports.Count; ordinal++)
                        {
                            run.Check();
                            var before = measured[ordinal]; var desired = packed[ordinal].Bounds;
                            // Aligns each measured box's left edge and top edge with its packed
                            // slot. Packed Y counts downward from the top margin: with paper top
                            // 600, Top 10, slot Y0 0 and a box top at 250, the move is 340 mm up,
                            // putting the top at 590.
                            var move = new XYZ((sheetBox.X0 + options.Left + desired.X0 - before.X0) / Mm,
                                               (sheetBox.Y1 - options.Top - desired.Y0 - before.Y1) / Mm, 0);
                            viewports[ordinal].SetBoxCenter(viewports[ordinal].GetBoxCenter() + move);
                        }
                        // Furniture is copied after the final resize, because its offset is
                        // measured from the resized paper's right edge.
                        CopySheetFurniture(doc, reference, seedSheet, options, run);
                        doc.Regenerate();
                        // Regenerated first, so the check sees the moved viewports and copied
                        // furniture; a violation throws and the group rolls back.
                        ValidateSheet(doc, seedSheet, viewports, options);
                        Commit(transaction);
                    }

                    // Runs after the three commits but before Assimilate, so a failing check still
                    // discards everything. It repeats the capture's filter on each region view.
                    for (int ordinal = 0; ordinal < approved.Count; ordinal++)
                    {
                        run.Check(); run.Log("verify-region.begin region=" + (ordinal + 1));
                        // Region views sit one position later in duplicatedViews when the key map
                        // was created first.
                        var copy = duplicatedViews[ordinal + (options.Overview ? 1 : 0)];
                        var visible = new FilteredElementCollector(doc, copy.Id).WhereElementIsNotElementType()
                            .WherePasses(new ElementMulticategoryFilter(new List<BuiltInCategory> {
                                BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_GenericModel })).Where(x => !x.IsHidden(copy) && OpeningDetectionEngine.IsOpeningElement(x)).ToList();
                        var visibleIds = visible.Select(x => x.Id.Value).ToHashSet();
                        // Each opening the plan put in this region must still be visible in its
                        // view.
                        if (approved[ordinal].Items.Any(x => x.Opening && !visibleIds.Contains(x.Id)))
                            throw new InvalidOperationException("An opening is missing from region " + (ordinal + 1) + ". No sheet or views were retained.");
                        var intended = approved[ordinal].Items.Where(x => x.Opening).Select(x => x.Id).ToHashSet();
                        foreach (var unexpected in visible.Where(x => !intended.Contains(x.Id.Value))) {
                            run.Check();
                            var unexpectedBox = unexpected.get_BoundingBox(null);
                            // Any other visible opening is tolerated only if it has a box and that
                            // box, projected to paper, stays clear of the region's bounds.
                            if (unexpectedBox == null || approved[ordinal].Bounds.Intersects(frame.Project(unexpectedBox)))
                                throw new InvalidOperationException("Unexpected opening " + unexpected.Id.Value + " appears in region " + (ordinal + 1) + ". Source crop scope was not preserved. No sheet was retained.");
                        }
                    }
                    run.Check();
                    // Assimilate merges the committed transactions into the single undo step the
                    // final dialog promises.
                    if (group.Assimilate() != TransactionStatus.Committed) throw new InvalidOperationException("Sheet group was not committed.");
                    run.Log("complete sheet=" + seedSheet.Id.Value + " regions=" + approved.Count);
                    }
                    catch { if (group.GetStatus() == TransactionStatus.Started) group.RollBack(); throw; }
                }
            } finally { OpeningChangeMonitor.EndInternalUpdate(); }
            // The sheet is already committed here, so a navigation failure is only logged and the
            // command still succeeds.
            try { uidoc.RequestViewChange(seedSheet); } catch (Exception ex) { run.Log("navigation.warning " + ex.GetType().Name); }
            TaskDialog.Show(Title, "Created " + seedSheet.SheetNumber + " with " + approved.Count + " numbered regions at 1:25. The original view and reference sheet were preserved. One Undo reverses creation.\n\nReview region boundaries, opening tags, sheet issue/status fields and the orientation map before printing. Set the printer/PDF custom paper size to match this sheet and print at 100%. JALNOTIA does not configure printer drivers.");
            return Result.Succeeded;
        }
        /// <summary>
        /// Floor, ceiling and engineering plans are the only view types offered as sources.
        /// </summary>
        static bool Supported(View v) { return v.ViewType == ViewType.FloorPlan || v.ViewType == ViewType.CeilingPlan || v.ViewType == ViewType.EngineeringPlan; }
        /// <summary>
        /// Per-run state: a short random id and a stopwatch that prefix every log line, plus the
        /// Revit window handle used by the Esc check.
        /// </summary>
        internal sealed class RunContext
        {
            internal readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
            /// <summary>
            /// The first 8 hex digits of a GUID; they tag all log lines of one run so runs can be
            /// told apart.
            /// </summary>
            internal readonly string Id = Guid.NewGuid().ToString("N").Substring(0, 8);
            internal IntPtr Window;
            [System.Runtime.InteropServices.DllImport("user32.dll")] static extern short GetAsyncKeyState(int key);
            [System.Runtime.InteropServices.DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
            internal void Log(string text) { JalnotiaLogService.Info("PrepareOpeningSheet", "run=" + Id + " elapsedMs=" + Clock.ElapsedMilliseconds + " " + text); }
            /// <summary>
            /// Throws only when a handle is known, Revit is the foreground window and the high bit
            /// of the Esc key state (key currently down) is set. It is polled between API calls, so
            /// Esc must be held until the next poll.
            /// </summary>
            internal void Check() { if (Window != IntPtr.Zero && GetForegroundWindow() == Window && (GetAsyncKeyState(27) & 0x8000) != 0) throw new OperationCanceledException("Cancelled. Hold Esc to cancel between Revit API calls."); }
        }
        /// <summary>
        /// Lists sheets usable as a layout reference. Each qualifying sheet carries its paper width
        /// and height in mm and the editable Length parameters of its single title block.
        /// </summary>
        internal static List<PrintReferenceSheet> ReadSheets(Document doc, Action check, RunContext run)
        {
            var refs = new List<PrintReferenceSheet>();
            run.Log("sheet-titleblocks.begin");
            // Title-block instances are owned by their sheet view; group them by owner in a single pass.
            var frameOwners = new Dictionary<long, List<FamilyInstance>>();
            using (var blocks = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsNotElementType())
                foreach (FamilyInstance x in blocks) { check(); var owner = x.OwnerViewId.Value; List<FamilyInstance> list; if (!frameOwners.TryGetValue(owner, out list)) frameOwners.Add(owner, list = new List<FamilyInstance>()); list.Add(x); }
            run.Log("sheet-titleblocks.end owners=" + frameOwners.Count);
            run.Log("sheet-metadata.begin");
            int scanned = 0;
            // Placeholder sheets are excluded; progress is logged every 25 sheets.
            foreach (ViewSheet sheet in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Where(x => !x.IsPlaceholder)) {
                check(); scanned++; if (scanned % 25 == 0) run.Log("sheet-metadata.progress scanned=" + scanned);
                List<FamilyInstance> frames;
                // Sheets with no title block or with several are skipped silently.
                if (!frameOwners.TryGetValue(sheet.Id.Value, out frames) || frames.Count != 1) continue;
                // Instance parameters come first, then type parameters, each flagged by OnType so
                // CreateSheet knows whether to duplicate the type.
                var lengths = Lengths(frames[0], false).Concat(Lengths(frames[0].Symbol, true)).ToList();
                if (lengths.Count == 0) continue;
                // Width and height are read from the title block, falling back to the sheet's own
                // parameter, and converted to mm below.
                var width = frames[0].get_Parameter(BuiltInParameter.SHEET_WIDTH) ?? sheet.get_Parameter(BuiltInParameter.SHEET_WIDTH);
                var height = frames[0].get_Parameter(BuiltInParameter.SHEET_HEIGHT) ?? sheet.get_Parameter(BuiltInParameter.SHEET_HEIGHT);
                if (width == null || height == null || width.StorageType != StorageType.Double || height.StorageType != StorageType.Double ||
                    !width.HasValue || !height.HasValue || width.AsDouble() <= 0 || height.AsDouble() <= 0) { run.Log("sheet-metadata.skip invalid-paper-dimensions sheet=" + sheet.Id.Value); continue; }
                refs.Add(new PrintReferenceSheet { Id = sheet.Id.Value, Name = sheet.SheetNumber + " — " + sheet.Name,
                    Width = width.AsDouble() * Mm, Height = height.AsDouble() * Mm, Lengths = lengths });
            }
            run.Log("sheet-metadata.end scanned=" + scanned + " eligible=" + refs.Count);
            // Sorted by the "number — name" label shown in the window.
            return refs.OrderBy(x => x.Name).ToList();
        }
        /// <summary>
        /// Yields every writable, double-valued parameter whose data type is Length, with its id,
        /// name and whether it sits on the type.
        /// </summary>
        static IEnumerable<PrintLengthChoice> Lengths(Element owner, bool type)
        {
            foreach (Parameter x in owner.Parameters)
                if (!x.IsReadOnly && x.StorageType == StorageType.Double && x.Definition.GetDataType().Equals(SpecTypeId.Length))
                    yield return new PrintLengthChoice { Id = x.Id.Value, Name = x.Definition.Name, OnType = type };
        }
        /// <summary>
        /// Matches by parameter id, so ids from ReadSheets can be resolved on a different element;
        /// returns null when the element has no such parameter.
        /// </summary>
        static Parameter ParameterById(Element owner, long id) { return owner.Parameters.Cast<Parameter>().FirstOrDefault(x => x.Id.Value == id); }
        static FamilyInstance TitleBlock(Document doc, ViewSheet sheet)
        {
            // Only title blocks owned by this sheet are counted; zero or more than one aborts.
            var matches = new FilteredElementCollector(doc).OwnedByView(sheet.Id).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsNotElementType().Cast<FamilyInstance>().ToList();
            if (matches.Count != 1) throw new InvalidOperationException("The sheet must have exactly one title block.");
            return matches[0];
        }
        /// <summary>
        /// Converts between model space and paper millimetres in the plane of View, at 1:25. View
        /// must be set before Project or World is called.
        /// </summary>
        internal sealed class Frame
        {
            internal View View;
            /// <summary>
            /// Model feet per paper millimetre: 25 / 304.8 ≈ 0.082. A model length of 1 ft (304.8
            /// mm) therefore becomes 304.8 / 25 = 12.192 paper mm.
            /// </summary>
            internal double Unit = Scale / Mm;
            internal JalnotiaPrintSheetLayout.Box Project(BoundingBoxXYZ box)
            {
                var x = new List<double>(); var y = new List<double>();
                for (int corner = 0; corner < 8; corner++)
                {
                    // Each of the eight corners is picked by the bits of corner (bit 0 for X, bit
                    // 1 for Y, bit 2 for Z). It is transformed out of the box's own coordinates
                    // and then taken relative to the view origin.
                    var point = box.Transform.OfPoint(new XYZ((corner & 1) == 0 ? box.Min.X : box.Max.X, (corner & 2) == 0 ? box.Min.Y : box.Max.Y, (corner & 4) == 0 ? box.Min.Z : box.Max.Z)) - View.Origin;
                    x.Add(point.DotProduct(View.RightDirection) / Unit);
                    y.Add(point.DotProduct(View.UpDirection) / Unit);
                }
                // The 2D extent of the projected corners, padded by 0.05 mm on each side.
                return new JalnotiaPrintSheetLayout.Box(x.Min() - .05, y.Min() - .05, x.Max() + .05, y.Max() + .05);
            }
            /// <summary>
            /// The inverse of Project for one paper point: a model point on the plane through
            /// View.Origin spanned by the view's right and up directions.
            /// </summary>
            internal XYZ World(double x, double y) { return View.Origin + View.RightDirection * (x * Unit) + View.UpDirection * (y * Unit); }
        }
        /// <summary>
        /// Collects the protected items of the source plan in paper millimetres: each visible
        /// opening with its box grown by 1, then each visible tag, dimension and text note grown by
        /// 2. Items from openings are flagged Opening; annotations are not.
        /// </summary>
        internal static List<JalnotiaPrintSheetLayout.Item> Capture(Document doc, View source, Frame frame, RunContext run)
        {
            var result = new List<JalnotiaPrintSheetLayout.Item>();
            var openingBoxes = new Dictionary<long, JalnotiaPrintSheetLayout.Box>();
            var clock = System.Diagnostics.Stopwatch.StartNew();
            Action check = () => { run.Check(); if (clock.ElapsedMilliseconds > 60000) throw new OperationCanceledException("Geometry capture reached its 60-second limit. No document changes were made."); };
            using (var filter = new FilteredElementCollector(doc, source.Id).WhereElementIsNotElementType()
                .WherePasses(new ElementMulticategoryFilter(new List<BuiltInCategory> {
                    BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_GenericModel })))
                foreach (var x in filter)
            {
                check();
                // Hidden elements and elements that IsOpeningElement rejects are neither collected
                // nor protected.
                if (x.IsHidden(source) || !OpeningDetectionEngine.IsOpeningElement(x)) continue;
                run.Log("opening-model-box.begin id=" + x.Id.Value);
                // A model bounding box (null view) is used for openings. A missing box aborts the
                // capture, since an opening without bounds cannot be placed in a region.
                var bb = x.get_BoundingBox(null);
                run.Log("opening-model-box.end id=" + x.Id.Value);
                check();
                if (bb == null) throw new InvalidOperationException("Missing opening bounds: " + x.Id.Value);
                // Boxes are stored by id so tags processed later can absorb the boxes of the
                // openings they tag; this is why openings are collected first.
                var b = frame.Project(bb).Expand(1);
                openingBoxes.Add(x.Id.Value, b);
                result.Add(new JalnotiaPrintSheetLayout.Item { Id = x.Id.Value, Opening = true, Bounds = b });
            }
            using (var tags = new FilteredElementCollector(doc, source.Id).WhereElementIsNotElementType()
                .WherePasses(new LogicalOrFilter(new List<ElementFilter> { new ElementClassFilter(typeof(IndependentTag)), new ElementClassFilter(typeof(Dimension)), new ElementClassFilter(typeof(TextNote)) })))
                foreach (var x in tags)
            {
                check();
                if (x.IsHidden(source)) continue;
                run.Log("annotation-box.begin id=" + x.Id.Value);
                // Annotations are measured in the source view, since their size depends on the
                // view.
                var bb = x.get_BoundingBox(source);
                run.Log("annotation-box.end id=" + x.Id.Value);
                check();
                if (bb == null) throw new InvalidOperationException("Missing annotation bounds: " + x.Id.Value);
                var b = frame.Project(bb).Expand(2);
                var tag = x as IndependentTag;
                // A tag's box is unioned with every tagged local element captured above. Tagged
                // elements that are not captured openings do not enlarge it.
                if (tag != null) foreach (var host in tag.GetTaggedLocalElementIds())
                    { JalnotiaPrintSheetLayout.Box o; if (openingBoxes.TryGetValue(host.Value, out o)) b = JalnotiaPrintSheetLayout.Union(new[] { b, o }); }
                // Annotations wider than 900 or taller than 500 paper mm are kept but logged, to
                // help explain plans that do not fit.
                if (b.Height > 500 || b.Width > 900) run.Log("capture.large-annotation id=" + x.Id.Value + " kind=" + x.GetType().Name + " width=" + b.Width + " height=" + b.Height);
                result.Add(new JalnotiaPrintSheetLayout.Item { Id = x.Id.Value, Bounds = b });
            }
            check();
            return result;
        }
        /// <summary>
        /// Prepares a duplicate so it prints exactly box at 1:25: no template, a hidden but active
        /// rectangular crop, and annotation crop on with a fixed offset on all four sides.
        /// </summary>
        static void ConfigureCrop(View view, Frame frame, JalnotiaPrintSheetLayout.Box box)
        {
            // Detach the duplicate from any view template.
            view.ViewTemplateId = ElementId.InvalidElementId;
            // Also clear the template dependency parameter where it can be changed.
            var dependency = view.get_Parameter(BuiltInParameter.VIEW_TEMPLATE_APPLIED_DEPENDENCY_ID);
            if (dependency != null && !dependency.IsReadOnly) dependency.Set(ElementId.InvalidElementId);
            // Set after the template is removed, so a template cannot govern the scale or crop
            // settings that follow.
            view.Scale = Scale;
            view.CropBoxActive = true;
            view.CropBoxVisible = false;
            using (var manager = view.GetCropRegionShapeManager())
            {
                if (!manager.CanHaveShape) throw new InvalidOperationException("The view cannot have a crop shape.");
                // Remove any existing split so the crop is a single rectangle.
                if (manager.NumberOfSplitRegions > 1) manager.RemoveSplit();
                // Corners run counter-clockwise in paper coordinates, and each edge joins a corner
                // to the next, closing the loop from the fourth corner back to the first.
                var corners = new[] { frame.World(box.X0, box.Y0), frame.World(box.X1, box.Y0), frame.World(box.X1, box.Y1), frame.World(box.X0, box.Y1) };
                var loop = new CurveLoop(); for (int edge = 0; edge < 4; edge++) loop.Append(Line.CreateBound(corners[edge], corners[(edge + 1) % 4]));
                manager.SetCropShape(loop);
                var annotationCrop = view.get_Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE);
                if (annotationCrop == null || annotationCrop.IsReadOnly) throw new InvalidOperationException("Annotation crop cannot be controlled in the new view.");
                annotationCrop.Set(1);
                // Use a fixed, small annotation crop allowance on every side.
                manager.LeftAnnotationCropOffset = manager.RightAnnotationCropOffset =
                    manager.TopAnnotationCropOffset = manager.BottomAnnotationCropOffset = 1.0 / 3.0 / 25.4;
            }
            // The scale is checked again after all crop changes; a view that did not keep 1:25
            // aborts the run.
            if (view.Scale != Scale) throw new InvalidOperationException("The view scale could not be set to 1:25.");
        }
        /// <summary>
        /// Builds the key map: a plain duplicate cropped to all regions with a 5 mm margin, one
        /// outline and one two-digit number per region, at a smaller scale.
        /// </summary>
        static View CreateOverview(Document doc, View source, Frame frame, IList<JalnotiaPrintSheetLayout.Region> regions, HashSet<string> names, RunContext run)
        {
            run.Check(); run.Log("overview.begin");
            // Duplicate without detailing, so the key carries only model content plus the outlines
            // and numbers drawn below.
            var view = doc.GetElement(source.Duplicate(ViewDuplicateOption.Duplicate)) as View;
            if (view == null) throw new InvalidOperationException("Overview duplication failed.");
            view.Name = Unique(source.Name + " - JALNOTIA Print Key", names);
            // The union of all region bounds in paper mm at 1:25, grown by 5, becomes the key's
            // crop.
            var box = JalnotiaPrintSheetLayout.Union(regions.Select(x => x.Bounds)).Expand(5);
            ConfigureCrop(view, frame, box);
            // Rounds to a scale whose larger side fits about 160 mm, rounded up to a multiple of
            // 25 and never finer than 1:100. A 4000 mm side gives ceil(4000 / 160) × 25 = 1:625; a
            // 400 mm side gives 1:75, raised to 1:100.
            view.Scale = Math.Max(100, (int)Math.Ceiling(Math.Max(box.Width, box.Height) * Scale / 160.0 / Scale) * Scale);
            var type = doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
            if (type == ElementId.InvalidElementId) throw new InvalidOperationException("A text note type is required for the numbered map.");
            for (int ordinal = 0; ordinal < regions.Count; ordinal++)
            {
                var b = regions[ordinal].Bounds;
                var corners = new[] { frame.World(b.X0,b.Y0), frame.World(b.X1,b.Y0), frame.World(b.X1,b.Y1), frame.World(b.X0,b.Y1) };
                // Outlines are drawn as detail lines in the key view, placed in model coordinates
                // through frame, so they stay correct after the scale change.
                for (int edge = 0; edge < 4; edge++) doc.Create.NewDetailCurve(view, Line.CreateBound(corners[edge], corners[(edge + 1) % 4]));
                TextNote.Create(doc, view.Id, frame.World((b.X0 + b.X1) / 2, (b.Y0 + b.Y1) / 2), (ordinal + 1).ToString("00"), type);
            }
            run.Log("overview.end");
            return view;
        }
        /// <summary>
        /// Measures a sheet's paper rectangle in sheet millimetres. The title block's box on the
        /// sheet is converted corner by corner, then TitleBlockPaper combines it with the Sheet
        /// Width and Sheet Height values.
        /// </summary>
        static JalnotiaPrintSheetLayout.Box SheetBounds(ViewSheet sheet)
        {
            var title = TitleBlock(sheet.Document, sheet);
            var frameBox = title.get_BoundingBox(sheet);
            if (frameBox == null) throw new InvalidOperationException("Cannot measure the title-block frame.");
            var width = title.get_Parameter(BuiltInParameter.SHEET_WIDTH);
            var height = title.get_Parameter(BuiltInParameter.SHEET_HEIGHT);
            if (width == null || height == null || width.StorageType != StorageType.Double || height.StorageType != StorageType.Double)
                throw new InvalidOperationException("The title block does not expose Sheet Width and Sheet Height.");
            var x = new List<double>(); var y = new List<double>();
            // The same eight-corner walk as Frame.Project, but in sheet coordinates with no view
            // projection; each X and Y is converted from feet to mm.
            for (int corner = 0; corner < 8; corner++) { var p = frameBox.Transform.OfPoint(new XYZ((corner & 1) == 0 ? frameBox.Min.X : frameBox.Max.X, (corner & 2) == 0 ? frameBox.Min.Y : frameBox.Max.Y, (corner & 4) == 0 ? frameBox.Min.Z : frameBox.Max.Z)); x.Add(p.X*Mm); y.Add(p.Y*Mm); }
            return JalnotiaPrintSheetLayout.TitleBlockPaper(new JalnotiaPrintSheetLayout.Box(x.Min(), y.Min(), x.Max(), y.Max()), width.AsDouble() * Mm, height.AsDouble() * Mm);
        }
        /// <summary>
        /// Sets the length parameter to required millimetres, regenerates, measures the paper and
        /// lets ValidatePaperSize compare it with the requested length and height.
        /// </summary>
        static JalnotiaPrintSheetLayout.Box SetSheetLength(Document doc, ViewSheet sheet, Parameter length, double required, double height, RunContext run)
        {
            run.Check(); run.Log("titleblock.resize.begin required=" + required);
            // Set is skipped when the value already matches within 1e-9 ft; a Set that returns
            // false aborts.
            if (Math.Abs(length.AsDouble() - required / Mm) > .000000001 && !length.Set(required / Mm)) throw new InvalidOperationException("Sheet length could not be set.");
            doc.Regenerate(); var measured = SheetBounds(sheet);
            run.Log("titleblock.resize.measured width=" + measured.Width + " height=" + measured.Height + " left=" + measured.X0 + " bottom=" + measured.Y0);
            // The measured box is returned, not the requested size, so callers place content
            // against the real frame.
            JalnotiaPrintSheetLayout.ValidatePaperSize(measured, required, height);
            return measured;
        }
        /// <summary>
        /// The sheet-space footprint of a viewport in mm: its box outline plus its label outline
        /// when the label has nonzero size, grown by 1 mm.
        /// </summary>
        static JalnotiaPrintSheetLayout.Box ViewportBounds(Viewport viewport)
        {
            using (var frame = viewport.GetBoxOutline()) {
                using(var label = viewport.GetLabelOutline()) {
                    var box = new JalnotiaPrintSheetLayout.Box(frame.MinimumPoint.X*Mm, frame.MinimumPoint.Y*Mm, frame.MaximumPoint.X*Mm, frame.MaximumPoint.Y*Mm);
                    // A non-empty label outline is included in the measured bounds.
                    if (label != null && label.MaximumPoint.DistanceTo(label.MinimumPoint) > .00000001)
                        box = JalnotiaPrintSheetLayout.Union(new[] { box, new JalnotiaPrintSheetLayout.Box(label.MinimumPoint.X*Mm, label.MinimumPoint.Y*Mm, label.MaximumPoint.X*Mm, label.MaximumPoint.Y*Mm) });
                    return box.Expand(1);
                }
            }
        }
        /// <summary>
        /// Copies user-defined instance parameter values (non-negative ids; built-in parameters
        /// have negative ids) from the reference title block to the new one. Only matching,
        /// writable, valued double, integer and string parameters are copied.
        /// </summary>
        static void CopyInstanceSettings(FamilyInstance source, FamilyInstance target)
        {
            foreach (Parameter p in source.Parameters) if (p.Id.Value >= 0)
            {
                var q = ParameterById(target, p.Id.Value); if (q == null || q.IsReadOnly || q.StorageType != p.StorageType || !p.HasValue) continue;
                // A null string is written as an empty string; ElementId-valued parameters are not
                // copied.
                if (p.StorageType == StorageType.Double) q.Set(p.AsDouble()); else if (p.StorageType == StorageType.Integer) q.Set(p.AsInteger()); else if (p.StorageType == StorageType.String) q.Set(p.AsString() ?? "");
            }
        }
        /// <summary>
        /// Copies the reference sheet's right-strip furniture to the new sheet. Each item must lie
        /// inside the strip Right mm wide at the reference paper's right edge, and is shifted to
        /// keep its place relative to the new paper's bottom-right corner.
        /// </summary>
        static void CopySheetFurniture(Document doc, ViewSheet source, ViewSheet target, PrintSheetOptions options, RunContext run)
        {
            var sourcePaper = SheetBounds(source); var targetPaper = SheetBounds(target);
            // The shift aligns the two papers' right edges and bottoms. If the new paper is 300 mm
            // longer and both start at the same left edge, everything moves 300 mm right.
            var delta = new XYZ((targetPaper.X1 - sourcePaper.X1) / Mm, (targetPaper.Y0 - sourcePaper.Y0) / Mm, 0);
            var sourceStrip = new JalnotiaPrintSheetLayout.Box(sourcePaper.X1 - options.Right, sourcePaper.Y0, sourcePaper.X1, sourcePaper.Y1);
            var copied = new List<ElementId>();
            foreach (Element x in new FilteredElementCollector(doc).OwnedByView(source.Id).WhereElementIsNotElementType())
            {
                run.Check();
                if (x.IsHidden(source)) continue;
                if (x is FamilyInstance && x.Category.Id.Value == (long)BuiltInCategory.OST_TitleBlocks) continue;
                // Only legend viewports are copied; other viewports are skipped.
                var viewport = x as Viewport;
                // Legend viewports are recreated on the target rather than copied, with the same
                // type, label offset and label line length. Any legend outside the strip aborts.
                if (viewport != null) { var placed = doc.GetElement(viewport.ViewId) as View; if (placed != null && placed.ViewType == ViewType.Legend) { if (!sourceStrip.Contains(ViewportBounds(viewport), .01)) throw new InvalidOperationException("A reference legend is outside the reserved right strip. Increase the reserved strip width."); var copy = Viewport.Create(doc, target.Id, placed.Id, viewport.GetBoxCenter() + delta); copy.ChangeTypeId(viewport.GetTypeId()); copy.LabelOffset = viewport.LabelOffset; copy.LabelLineLength = viewport.LabelLineLength; } continue; }
                var schedule = x as ScheduleSheetInstance;
                // Title-block revision schedules are skipped. Other schedules must be
                // single-segment and inside the strip, and are placed again at their point plus
                // the shift.
                if (schedule != null) { if (schedule.IsTitleblockRevisionSchedule) continue; var view = doc.GetElement(schedule.ScheduleId) as ViewSchedule; if (view == null || view.GetSegmentCount() > 1) throw new InvalidOperationException("Split reference schedules are not supported. Use an unsplit schedule or a reference without it."); var bb = x.get_BoundingBox(source); if (bb == null || !sourceStrip.Contains(PaperBox(bb), .01)) throw new InvalidOperationException("A reference schedule is outside the reserved right strip."); ScheduleSheetInstance.Create(doc, target.Id, schedule.ScheduleId, schedule.Point + delta); continue; }
                // Text notes, detail curves and generic annotations are gathered after a strip
                // check and copied in one call below; element kinds not named here are left out.
                if (x is TextNote || x is DetailCurve || (x is FamilyInstance && x.Category.Id.Value == (long)BuiltInCategory.OST_GenericAnnotation))
                {
                    var bb = x.get_BoundingBox(source);
                    if (bb == null || !sourceStrip.Contains(PaperBox(bb), .01)) throw new InvalidOperationException("A reference sheet note/detail is outside the reserved right strip. Increase that width or use a clean reference sheet.");
                    copied.Add(x.Id); continue;
                }
            }
            // A single CopyElements call with the shift as its translation copies the gathered
            // elements from the reference sheet to the new sheet.
            if (copied.Count > 0) using (var pasteOptions = new CopyPasteOptions()) ElementTransformUtils.CopyElements(source, copied, target, Transform.CreateTranslation(delta), pasteOptions);
        }
        /// <summary>
        /// Converts a sheet bounding box from feet to mm using Min and Max directly.
        /// </summary>
        static JalnotiaPrintSheetLayout.Box PaperBox(BoundingBoxXYZ b) { return new JalnotiaPrintSheetLayout.Box(b.Min.X * Mm, b.Min.Y * Mm, b.Max.X * Mm, b.Max.Y * Mm); }
        /// <summary>
        /// Final layout check before commit: every viewport footprint lies inside the margins, no
        /// two overlap, and sheet furniture stays inside the right strip.
        /// </summary>
        static void ValidateSheet(Document doc, ViewSheet sheet, IList<Viewport> viewports, PrintSheetOptions options)
        {
            var paper = SheetBounds(sheet);
            // The usable area is the measured paper minus each margin.
            var allowed = new JalnotiaPrintSheetLayout.Box(paper.X0 + options.Left, paper.Y0 + options.Bottom, paper.X1 - options.Right, paper.Y1 - options.Top);
            var boxes = viewports.Select(ViewportBounds).ToList();
            // Footprints may exceed the usable area by up to 0.5 mm.
            foreach (var box in boxes) if (!allowed.Contains(box, .5)) throw new InvalidOperationException("A viewport or title exceeds the usable sheet area. No sheet was retained.");
            // Every pair is compared, so the cost grows with the square of the viewport count; the
            // footprints include titles via ViewportBounds.
            for (int i = 0; i < boxes.Count; i++) for (int j = i + 1; j < boxes.Count; j++) if (boxes[i].Intersects(boxes[j])) throw new InvalidOperationException("Overlapping viewports or titles detected. No sheet was retained.");
            var strip = new JalnotiaPrintSheetLayout.Box(paper.X1 - options.Right, paper.Y0, paper.X1, paper.Y1);
            var managed = viewports.Select(x => x.Id.Value).ToHashSet();
            foreach (Element x in new FilteredElementCollector(doc).OwnedByView(sheet.Id).WhereElementIsNotElementType())
            {
                // Managed viewports, uncategorised elements and title blocks are excluded; hidden
                // elements and elements without a box are ignored.
                if (managed.Contains(x.Id.Value) || x.Category == null || x.Category.Id.Value == (long)BuiltInCategory.OST_TitleBlocks) continue;
                if (x.IsHidden(sheet)) continue;
                var bb = x.get_BoundingBox(sheet); if (bb == null) continue;
                if (x is Viewport || x is ScheduleSheetInstance || x is TextNote || x is DetailCurve || x.Category.Id.Value == (long)BuiltInCategory.OST_GenericAnnotation)
                    if (!strip.Contains(PaperBox(bb), .5)) throw new InvalidOperationException("Copied sheet furniture exceeds its reserved strip. No sheet was retained.");
            }
        }
        /// <summary>
        /// Returns basis if unused, otherwise "basis (2)", "basis (3)" and so on, and records the
        /// result in names so later calls in the same run skip it.
        /// </summary>
        static string Unique(string basis, HashSet<string> names)
        { var candidate = basis; int ordinal = 1; while (names.Contains(candidate)) candidate = basis + " (" + ++ordinal + ")"; names.Add(candidate); return candidate; }
        /// <summary>
        /// Any status other than Committed throws, which sends control to the group's rollback.
        /// </summary>
        static void Commit(Transaction transaction) { if (transaction.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Revit rejected a transaction. No sheet was retained."); }
    }
}
