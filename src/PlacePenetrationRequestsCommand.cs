/*
 * Finds where MEP runs (ducts, pipes, cable trays, conduits) from selected linked models
 * physically cross walls and floors inside the active view's scope. At each crossing it places
 * Pipe or Duct elements in the active model as opening markers. Execute builds a ScanScope from
 * the view and shows the options window. CreateOpenings then collects shapes, intersects their
 * solids pair by pair, builds one Request per host/system pair, merges requests lying along one
 * run, and drops those already covered by manual openings or by markers spanning other hosts.
 * After confirmation it writes everything in one transaction, with a subtransaction per request.
 * Markers are recognised by a Comments value of MarkerPrefix plus the crossing key, which lets
 * later runs update or remove them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace JALNOTIA
{
    [Transaction(TransactionMode.Manual)]
    public class PlacePenetrationRequestsCommand : IExternalCommand
    {
        /// <summary>
        /// The Comments value of every automatic marker starts with this prefix, followed by the
        /// crossing key "hostSource:hostUniqueId|systemSource:systemUniqueId". IsAutomatic and
        /// IndexExisting rely on exactly this format.
        /// </summary>
        private const string MarkerPrefix = "JALNOTIA_AUTO_OPENING|";
        /// <summary>
        /// Revit internal lengths are feet; dividing a millimetre value by 304.8 converts it, so 50
        /// mm becomes about 0.164 ft.
        /// </summary>
        private const double MmPerFoot = 304.8;
        /// <summary>
        /// Added at both ends of an opening along its run axis. It also serves as the lateral
        /// tolerance in CanMerge and FindManualMatch.
        /// </summary>
        private const double LongitudinalClearance = 50.0 / MmPerFoot;
        /// <summary>
        /// Floor openings reach this far below the floor's lowest bound and above its highest
        /// bound.
        /// </summary>
        private const double FloorVerticalExtension = 300.0 / MmPerFoot;
        /// <summary>
        /// Largest axial gap between two requests that still lets CanMerge join them, such as
        /// separate layers of one wall.
        /// </summary>
        private const double MaxWallLayerGap = 300.0 / MmPerFoot;
        /// <summary>
        /// Added below and above a plan's view range. In the level-only fallback it is applied
        /// twice, so a level at 0 mm gives a scope from -1000 to +1000 mm.
        /// </summary>
        private const double PlanVerticalPadding = 500.0 / MmPerFoot;
        /// <summary>
        /// Equals cos 10°. A floor crossing is only built when the run axis's vertical component is
        /// at least this large, i.e. within about 10° of vertical.
        /// </summary>
        private const double MinimumVerticalComponent = 0.984807753;
        /// <summary>
        /// Once this many raw requests exist, both crossing loops stop and later host/system pairs
        /// are not examined.
        /// </summary>
        private const int MaxRequests = 500;
        private static readonly BuiltInCategory[] Systems = { BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_CableTray, BuiltInCategory.OST_Conduit };
        private static readonly BuiltInCategory[] Hosts = { BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors };

        /// <summary>
        /// One proposed opening: an axis from Start to End, a round or rectangular profile in feet,
        /// and the crossing keys and marker ids it takes over after merging.
        /// </summary>
        private sealed class Request
        {
            public string Key, Description;
            public XYZ Start, End, WidthAxis;
            public bool Round, Existing;
            public double Diameter, Width, Height;
            /// <summary>
            /// Filled by MergeNearbyRequests, starting with the request's own Key and growing with
            /// each merged request.
            /// </summary>
            public readonly List<string> CoveredKeys = new List<string>();
            /// <summary>
            /// Automatic markers reached through CoveredKeys that are deleted once this request is
            /// written, because one marker now covers their crossings.
            /// </summary>
            public readonly List<ElementId> RedundantAutoIds = new List<ElementId>();
            /// <summary>
            /// SourceSystem is "source:UniqueId" of the MEP element. CanMerge and the discipline
            /// mapping key off it.
            /// </summary>
            public string SourceSystem, SourceSystemName, OpeningSize;
            /// <summary>
            /// Integer id of the host's category. CanMerge never joins a wall request with a floor
            /// request.
            /// </summary>
            public int HostCategory;
        }

        /// <summary>
        /// One wall, floor or MEP element with its solids already moved into active-model
        /// coordinates.
        /// </summary>
        private sealed class ShapeElement
        {
            public Element Element;
            public string Source;
            /// <summary>
            /// Transform from the element's own document into the active model; identity for
            /// active-model elements.
            /// </summary>
            public Transform Transform;
            public List<Solid> Solids;
            /// <summary>
            /// World-space box around all gathered solids, used for cheap overlap tests before
            /// Boolean operations.
            /// </summary>
            public Outline Bounds;
            /// <summary>
            /// Read lazily on the first round pipe crossing, then reused for every further host
            /// that pipe crosses.
            /// </summary>
            public double? PipeInsulationThickness;
        }

        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            var doc = data.Application.ActiveUIDocument.Document;
            // Family documents are rejected before any scanning.
            if (doc.IsFamilyDocument) { message = "Run this command in a coordination project."; return Result.Failed; }
            var view = doc.ActiveView;
            try
            {
                ScanScope scope;
                string scopeError;
                // A view that cannot give a scope ends as Cancelled with an explanation, not as
                // Failed.
                if (!TryCreateScope(doc, view, out scope, out scopeError))
                {
                    TaskDialog.Show("JALNOTIA - Create Openings", scopeError);
                    return Result.Cancelled;
                }
                var modelChoices = GetModelChoices(doc, view);
                var window = new OpeningCreationWindow(modelChoices, scope.Description);
                // Parenting the WPF window to Revit's main window keeps it modal over Revit.
                new System.Windows.Interop.WindowInteropHelper(window).Owner = data.Application.MainWindowHandle;
                // ShowDialog returns a nullable bool; closing or cancelling (anything but true)
                // ends the command without changes.
                if (window.ShowDialog() != true) return Result.Cancelled;
                return CreateOpenings(data, ref message, doc, view, scope, modelChoices, window.Options);
            }
            catch (Exception ex)
            {
                // Any unhandled exception, including an invalid-options exception from
                // CreateOpenings, becomes Failed with its message and is logged.
                message = ex.Message;
                JalnotiaLogService.Error("PlacePenetrationRequestsCommand", ex);
                return Result.Failed;
            }
        }

        /// <summary>
        /// The work after the options window: scans the chosen models in the view's scope and places,
        /// updates or merges the opening markers the options ask for.
        /// </summary>
        internal static Result CreateOpenings(ExternalCommandData data, ref string message, Document doc, View view, ScanScope scope, List<OpeningCreationModelChoice> modelChoices, OpeningCreationOptions options)
        {
            // Validate returns null for valid options; otherwise the text is thrown and reaches
            // the caller.
            var optionsError = options.Validate(modelChoices);
            if (optionsError != null) throw new InvalidOperationException(optionsError);
            var selectionLabel = options.Describe(modelChoices);
            var systems = new List<ShapeElement>();
            var hosts = new List<ShapeElement>();
            int skippedLinks = 0, ignoredArchitecturalFloors = 0;
            // The active model is collected first with the identity transform. Collect takes only
            // hosts from it, never systems.
            Collect(doc, null, Transform.Identity, scope, options, systems, hosts, ref ignoredArchitecturalFloors);
            // Only link instances present in the view's collector are scanned, and only when
            // selected as a source or host model.
            foreach (var instance in new FilteredElementCollector(doc, view.Id).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
            {
                if (!options.SourceModels.Contains(instance.UniqueId) && !options.HostModels.Contains(instance.UniqueId)) continue;
                var linked = instance.GetLinkDocument();
                // Unloaded links have no document and are only counted for the report.
                if (linked == null) { skippedLinks++; continue; }
                Collect(linked, instance, instance.GetTotalTransform(), scope, options, systems, hosts, ref ignoredArchitecturalFloors);
            }
            // Every pipe and duct in the active model, not just those in view. They supply
            // templates, the marker index and manual-opening matches.
            var allPipes = new FilteredElementCollector(doc).OfClass(typeof(Pipe)).Cast<Pipe>().ToList();
            var allDucts = new FilteredElementCollector(doc).OfClass(typeof(Duct)).Cast<Duct>().ToList();
            // Templates must be manual elements, so a new marker never copies the type of another
            // marker.
            var pipeTemplate = allPipes.FirstOrDefault(x => !(IsAutomatic(x)));
            // Rectangular requests become ducts, so the duct template must have a rectangular
            // connector.
            var ductTemplate = allDucts.FirstOrDefault(x => !(IsAutomatic(x)) && x.ConnectorManager.Connectors.Cast<Connector>().Any(c => c.Shape == ConnectorProfileType.Rectangular));
            var existing = IndexExisting(allPipes.Cast<MEPCurve>().Concat(allDucts));
            // Crossing keys already requested; a repeated key is counted as a crossing but never
            // builds a second request.
            var used = new HashSet<string>();
            var raw = new List<Request>();
            int intersections = 0, unsupported = 0, failures = 0, manualExisting = 0, manualDifferent = 0, skippedVerticalWallPipes = 0;
            var differentManualIds = new List<string>();
            foreach (var host in hosts)
            {
                foreach (var sys in systems)
                {
                    // Element-level box test skips the costly solid Booleans for pairs that cannot
                    // touch.
                    if (!Intersects(host.Bounds, sys.Bounds)) continue;
                    string baseKey = host.Source + ":" + host.Element.UniqueId + "|" + sys.Source + ":" + sys.Element.UniqueId;
                    bool crosses = false;
                    // Accumulates one world-aligned box around every non-empty solid intersection
                    // of this host/system pair.
                    BoundingBoxXYZ union = null;
                    foreach (var a in host.Solids)
                    {
                        foreach (var b in sys.Solids)
                        {
                            if (!Intersects(Bounds(a), Bounds(b))) continue;
                            try
                            {
                                // A Boolean failure on one solid pair is counted and skipped; the
                                // other solid pairs are still tried.
                                var solid = BooleanOperationsUtils.ExecuteBooleanOperation(a, b, BooleanOperationsType.Intersect);
                                // Intersections with almost no volume, such as faces that only
                                // touch, are not crossings.
                                if (solid == null || solid.Volume < 0.0000001) continue;
                                crosses = true;
                                var o = Bounds(solid);
                                if (union == null) union = new BoundingBoxXYZ { Min = o.MinimumPoint, Max = o.MaximumPoint };
                                else union = new BoundingBoxXYZ { Min = Min(union.Min, o.MinimumPoint), Max = Max(union.Max, o.MaximumPoint) };
                            }
                            catch (Autodesk.Revit.Exceptions.InvalidOperationException) { failures++; }
                            catch (ArgumentException) { failures++; }
                        }
                    }
                    // Pairs whose boxes overlap but whose solids do not never count as
                    // intersections.
                    if (!crosses) continue;
                    intersections++;
                    if (!used.Add(baseKey)) continue;
                    // This leaves only the inner loop; the check after it leaves the outer one.
                    if (raw.Count >= MaxRequests) break;
                    Request req = null;
                    bool verticalWallPipe = false;
                    try
                    {
                        // The pair is an update when a marker is already indexed under this key.
                        req = BuildRequest(sys, host, baseKey, union, existing.ContainsKey(baseKey), options, out verticalWallPipe);
                    }
                    catch (Exception ex) { failures++; JalnotiaLogService.Error("BuildOpeningRequest", ex); continue; }
                    // A vertical wall pipe is counted separately from other null results, which
                    // all count as unsupported.
                    if (verticalWallPipe) skippedVerticalWallPipes++;
                    else if (req == null) { unsupported++; }
                    else raw.Add(req);
                }
                if (raw.Count >= MaxRequests) break;
            }
            // After merging, requests may cover several crossing keys and may be retargeted to an
            // existing marker.
            var requests = MergeNearbyRequests(raw, existing);
            var placeable = new List<Request>();
            int skippedDuplicates = 0;
            foreach (var request in requests)
            {
                // Host part of each covered key, e.g. "ACTIVE:wallUid" from
                // "ACTIVE:wallUid|link:pipeUid".
                var coveredHosts = request.CoveredKeys.Select(key => key.Split('|')[0]).Distinct().ToList();
                // When CoversSavedHosts rejects the saved host keys of any existing marker reached
                // by this request, the request is dropped. The marker that spans other hosts is
                // left as it is.
                if (request.CoveredKeys.Where(existing.ContainsKey).Select(key => existing[key]).Distinct()
                    .Any(marker => !OpeningCreationOptions.CoversSavedHosts(OpeningHostClassificationService.GetSavedHostKeys(marker), coveredHosts)))
                { skippedDuplicates++; continue; }
                ElementId manualId = ElementId.InvalidElementId;
                // Updates are never checked against manual openings; new requests are.
                ManualMatch manual = request.Existing ? ManualMatch.None : FindManualMatch(request, allPipes, allDucts, out manualId);
                if (manual != ManualMatch.None)
                {
                    // A manual opening at the crossing always stops placement. Different-size
                    // matches list at most 10 ids for review.
                    if (manual == ManualMatch.SameSize) manualExisting++;
                    else { manualDifferent++; if (differentManualIds.Count < 10) differentManualIds.Add(manualId.Value.ToString()); }
                    continue;
                }
                // New openings copy the type of a manual pipe (round) or a manual rectangular
                // duct. Without such a template a new request cannot be created and is counted
                // as unsupported; an update keeps its marker's type.
                if (!request.Existing && ((!request.Round && ductTemplate == null) || (request.Round && pipeTemplate == null))) unsupported++;
                else placeable.Add(request);
            }
            // Nothing to place: the summary is shown and no transaction is opened.
            if (placeable.Count == 0)
            {
                TaskDialog.Show("JALNOTIA - Create Openings", "View scope: " + scope.Description + "\n" + selectionLabel + "\nRequests: 0\nCrossings: " + intersections + "\nUnsupported profiles/sloped floor crossings: " + unsupported + "\nVertical wall-pipe crossings skipped: " + skippedVerticalWallPipes + "\nNonstructural floors excluded by selection: " + ignoredArchitecturalFloors + "\nExisting merged openings kept for review: " + skippedDuplicates + "\nExisting manual openings nearby: " + manualExisting + "\nExisting openings with sizes to review: " + manualDifferent + "\nReview Element IDs: " + string.Join(", ", differentManualIds) + "\nGeometry failures: " + failures + "\nUnavailable links: " + skippedLinks);
                return Result.Succeeded;
            }
            var modelDisciplines = ModelDisciplineService.LoadMappings(doc);
            var unmappedModelKeys = ModelDisciplineWorkflow.RequiredModelKeys(doc, placeable.Select(r => r.SourceSystem));
            // The mapping editor opens only when a source model used by a placeable request has no
            // saved discipline.
            bool disciplineChanged = unmappedModelKeys.Any(key => !modelDisciplines.ContainsKey(key));
            // Cancelling the mapping editor cancels the whole run before any model change.
            if (disciplineChanged && !ModelDisciplineWorkflow.EditMappings(data.Application, doc, modelDisciplines, unmappedModelKeys, out modelDisciplines)) return Result.Cancelled;
            // Totals for the confirmation text; merged requests may remove several older markers
            // each.
            int replacementCount = placeable.Sum(x => x.RedundantAutoIds.Count);
            int placeCount = placeable.Count(x => !x.Existing);
            int updateCount = placeable.Count - placeCount;
            var confirmation = new TaskDialog("JALNOTIA - Create Openings");
            confirmation.MainInstruction = "Place " + placeCount + ", update " + updateCount + ", remove " + replacementCount + " duplicate auto openings?";
            confirmation.MainContent = "Active scope: " + scope.Description + ".\n" + selectionLabel + "\nSource systems are read from selected links only. Output uses the active model's manual Pipe/Duct types. Selected wall/floor categories only; floor requests extend 300 mm beyond both faces. Pipe insulation is included before the diameter clearance. Vertical wall-pipe crossings skipped: " + skippedVerticalWallPipes + ". Existing markers at skipped crossings are retained. Manual openings already at a crossing are left untouched. Empty Related Discipline fields will be filled using the source model mapping; existing values are preserved. Existing openings spanning hosts outside these crossings (kept): " + skippedDuplicates + ". Existing sizes to review: " + manualDifferent + " (IDs: " + string.Join(", ", differentManualIds) + "). Unsupported profiles/sloped floor crossings: " + unsupported + ". Geometry failures: " + failures + ". Use Show details to review each proposed opening before Yes.";
            confirmation.ExpandedContent = "Selected wall types:\n" + options.DescribeWallTypes(modelChoices) + "\n\nProposed openings:\n" + string.Join("\n", placeable.Take(30).Select((request, i) => PreviewLine(i + 1, request) + " | Discipline: " + ModelDisciplineWorkflow.Describe(doc, request.SourceSystem, modelDisciplines))) + (placeable.Count > 30 ? "\n...and " + (placeable.Count - 30) + " more in this area." : "");
            confirmation.CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No;
            // No is the default button, so dismissing by keyboard does not place anything.
            confirmation.DefaultButton = TaskDialogResult.No;
            if (confirmation.Show() != TaskDialogResult.Yes) return Result.Cancelled;
            int count = 0, updated = 0, replaced = 0;
            var summary = new ModelDisciplineSummary();
            // One transaction for all requests. Each request gets its own subtransaction, so a
            // failure rolls back only that request.
            using (var tx = new Transaction(doc, "JALNOTIA place opening requests"))
            {
                tx.Start();
                // Mappings are saved inside the same transaction, so they are undone if the final
                // commit fails.
                if (disciplineChanged) ModelDisciplineService.SaveMappings(doc, modelDisciplines);
                foreach (var r in placeable)
                {
                    using (var sub = new SubTransaction(doc))
                    {
                        sub.Start();
                        try
                        {
                            MEPCurve curve;
                            // After merging, an existing request's Key is its marker's stored key,
                            // so the lookup finds that marker and moves it instead of creating a
                            // new one.
                            if (!existing.TryGetValue(r.Key, out curve)) curve = CreateNative(doc, r, pipeTemplate, ductTemplate);
                            else UpdateNative(doc, curve, r);
                            // The marker comment is written on every pass, which keeps the element
                            // findable by IndexExisting on later runs.
                            SetComment(curve, MarkerPrefix + r.Key);
                            OpeningMetadataService.Write(curve, r.SourceSystemName, r.OpeningSize, r.Round ? "ROUND" : "RECTANGULAR", r.SourceSystem);
                            OpeningHostClassificationService.WriteHostKeys(curve, r.CoveredKeys);
                            OpeningLifecycleService.RegisterGeometry(curve, r.Existing ? "Automatic opening updated" : "Automatic opening created");
                            var disciplineResult = ModelDisciplineWorkflow.ApplySafely(curve, r.SourceSystem, modelDisciplines);
                            // Superseded markers are deleted in the same subtransaction, so they
                            // survive when this request fails.
                            foreach (var redundantId in r.RedundantAutoIds) doc.Delete(redundantId);
                            // A subtransaction that does not commit is counted as a failure and
                            // adds nothing to the totals.
                            if (sub.Commit() != TransactionStatus.Committed) { failures++; continue; }
                            if (r.Existing) updated++; else count++; replaced += r.RedundantAutoIds.Count; summary.Add(curve, disciplineResult);
                        }
                        catch (Exception ex)
                        {
                            // Roll back only while the subtransaction is still open.
                            if (sub.GetStatus() == TransactionStatus.Started) sub.RollBack();
                            failures++;
                            JalnotiaLogService.Error("PlaceNativeOpening", ex);
                        }
                    }
                }
                // When the outer commit fails, no totals are reported and the command fails.
                if (tx.Commit() != TransactionStatus.Committed)
                {
                    message = "Revit did not commit the opening update. No successful result is reported.";
                    return Result.Failed;
                }
            }
            // Grouped crossings is the number of raw requests absorbed by merging.
            TaskDialog.Show("JALNOTIA - Create Openings", "View scope: " + scope.Description + "\n" + selectionLabel + "\nPlaced: " + count + "\nUpdated: " + updated + "\nRemoved duplicate auto openings: " + replaced + "\nGrouped crossings: " + (raw.Count - requests.Count) + "\nUnsupported profiles/sloped floor crossings: " + unsupported + "\nVertical wall-pipe crossings skipped: " + skippedVerticalWallPipes + "\nNonstructural floors excluded by selection: " + ignoredArchitecturalFloors + "\nExisting merged openings kept for review: " + skippedDuplicates + "\nExisting manual openings nearby: " + manualExisting + "\nExisting openings with sizes to review: " + manualDifferent + "\nReview Element IDs: " + string.Join(", ", differentManualIds) + "\nGeometry failures: " + failures + "\nUnavailable links: " + skippedLinks + "\n\n" + summary + "\nOpenings are Pipe/Duct elements in this model; linked walls/floors are not cut.");
            return Result.Succeeded;
        }

        /// <summary>
        /// Scan region: a possibly rotated box (Min/Max in Box.Transform's local frame), a world
        /// outline around it, and a label for dialogs.
        /// </summary>
        internal sealed class ScanScope
        {
            public BoundingBoxXYZ Box;
            public Outline WorldBounds;
            public string Description;

            /// <summary>
            /// First a cheap world-box test. Then the candidate's eight corners are moved into the
            /// box's local frame and their bounding box is compared with Min/Max. For a rotated box
            /// this can report overlap for a candidate just outside a corner, never miss a real
            /// overlap.
            /// </summary>
            public bool Intersects(Outline candidate)
            {
                if (!PlacePenetrationRequestsCommand.Intersects(WorldBounds, candidate)) return false;
                var inverse = Box.Transform.Inverse;
                XYZ min = new XYZ(double.MaxValue, double.MaxValue, double.MaxValue), max = new XYZ(double.MinValue, double.MinValue, double.MinValue);
                foreach (bool x in new[] { false, true }) foreach (bool y in new[] { false, true }) foreach (bool z in new[] { false, true })
                {
                    var p = inverse.OfPoint(new XYZ(x ? candidate.MaximumPoint.X : candidate.MinimumPoint.X, y ? candidate.MaximumPoint.Y : candidate.MinimumPoint.Y, z ? candidate.MaximumPoint.Z : candidate.MinimumPoint.Z));
                    min = Min(min, p); max = Max(max, p);
                }
                return min.X <= Box.Max.X && max.X >= Box.Min.X && min.Y <= Box.Max.Y && max.Y >= Box.Min.Y && min.Z <= Box.Max.Z && max.Z >= Box.Min.Z;
            }
        }

        internal static bool TryCreateScope(Document doc, View view, out ScanScope scope, out string error)
        {
            scope = null; error = null;
            // View templates have no model extent and are rejected.
            if (view == null || view.IsTemplate) { error = "Open a project view before running Create Openings."; return false; }
            BoundingBoxXYZ box = null;
            string mode = null;
            var view3D = view as View3D;
            if (view3D != null)
            {
                // A 3D view needs an active Section Box; its box becomes the scope.
                if (!view3D.IsSectionBoxActive) { error = "In a 3D view, enable Section Box around the area to scan."; return false; }
                box = CopyBox(view3D.GetSectionBox()); mode = "3D Section Box";
            }
            else
            {
                var plan = view as ViewPlan;
                var viewSection = view as ViewSection;
                // Only plans, sections (including elevations and detail views) and 3D views give a
                // scope.
                if (plan == null && viewSection == null) { error = "Create Openings supports floor/ceiling/engineering plans, sections, elevations and 3D views with an active Section Box."; return false; }
                // The view's crop box is taken whether or not cropping is shown.
                var crop = view.CropBox;
                if (crop == null) { error = "The active 2D view has no usable crop bounds."; return false; }
                box = CopyBox(crop);
                if (plan != null)
                {
                    double vrBottom, vrTop;
                    // Falls back to the plan's level when the view range cannot be read.
                    if (!TryGetPlanVerticalRange(doc, plan, out vrBottom, out vrTop))
                    {
                        var level = plan.GenLevel;
                        if (level == null) { error = "The active plan has no level or valid view range."; return false; }
                        vrBottom = level.Elevation - PlanVerticalPadding;
                        vrTop = level.Elevation + PlanVerticalPadding;
                    }
                    // Example: view range planes from 0 to 3000 mm give a scope from -500 to 3500
                    // mm.
                    vrBottom -= PlanVerticalPadding; vrTop += PlanVerticalPadding;
                    // Converts the world elevations into the crop box's local Z by inverting its
                    // transform at (0, 0, z). Min and Max keep the order right if the local Z axis
                    // points down.
                    var inverse = box.Transform.Inverse;
                    var z1 = inverse.OfPoint(new XYZ(0, 0, vrBottom)).Z;
                    var z2 = inverse.OfPoint(new XYZ(0, 0, vrTop)).Z;
                    box.Min = new XYZ(box.Min.X, box.Min.Y, Math.Min(z1, z2));
                    box.Max = new XYZ(box.Max.X, box.Max.Y, Math.Max(z1, z2));
                    mode = "plan crop and view range";
                }
                else mode = view.ViewType == ViewType.Elevation ? "elevation crop and far clip" : view.ViewType == ViewType.Detail ? "detail crop and depth" : "section crop and depth";
            }
            // A box with zero or negative extent on any axis has nothing to scan.
            if (!IsUsableBox(box)) { error = "The active view bounds are empty or invalid. Adjust its crop/section box."; return false; }
            // WorldBounds is the world-aligned box around the eight transformed corners of the
            // scope box.
            scope = new ScanScope { Box = box, WorldBounds = Bounds(box), Description = view.Name + " — " + mode };
            return true;
        }

        /// <summary>
        /// Builds a separate box, so TryCreateScope's Z edits apply to this object and not to the
        /// one returned by the view.
        /// </summary>
        private static BoundingBoxXYZ CopyBox(BoundingBoxXYZ source)
        {
            return source == null ? null : new BoundingBoxXYZ { Transform = source.Transform, Min = source.Min, Max = source.Max };
        }

        private static bool IsUsableBox(BoundingBoxXYZ box)
        {
            return box != null && box.Transform != null && box.Min != null && box.Max != null && box.Max.X > box.Min.X && box.Max.Y > box.Min.Y && box.Max.Z > box.Min.Z;
        }

        /// <summary>
        /// Elevation of each view range plane is its level's elevation plus its offset; bottom and
        /// top are the lowest and highest of these. A plane whose level id does not resolve to a
        /// Level uses the plan's own level.
        /// </summary>
        private static bool TryGetPlanVerticalRange(Document doc, ViewPlan plan, out double bottom, out double top)
        {
            bottom = double.MaxValue; top = double.MinValue;
            try
            {
                var range = plan.GetViewRange();
                foreach (var plane in new[] { PlanViewPlane.TopClipPlane, PlanViewPlane.CutPlane, PlanViewPlane.BottomClipPlane, PlanViewPlane.ViewDepthPlane })
                {
                    var id = range.GetLevelId(plane);
                    var level = doc.GetElement(id) as Level ?? plan.GenLevel;
                    if (level == null) continue;
                    double e = level.Elevation + range.GetOffset(plane);
                    bottom = Math.Min(bottom, e); top = Math.Max(top, e);
                }
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException) { }
            catch (ArgumentException) { }
            // Fails when the API threw before any plane was read, or when every plane gives the
            // same elevation.
            return bottom < top && bottom != double.MaxValue && top != double.MinValue;
        }

        /// <summary>
        /// One choice for the active model, then one per link instance in the document sorted by
        /// name. A link is Available only when loaded and present in the active view.
        /// </summary>
        internal static List<OpeningCreationModelChoice> GetModelChoices(Document doc, View view)
        {
            var loadedLinkKeys = new HashSet<string>(new FilteredElementCollector(doc, view.Id).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().Select(x => x.UniqueId), StringComparer.Ordinal);
            var choices = new List<OpeningCreationModelChoice>
            {
                new OpeningCreationModelChoice
                {
                    Key = "ACTIVE",
                    Name = doc.Title + " (active model)",
                    Available = true,
                    HasHosts = HasCategories(doc, Hosts),
                    Status = "Opening output model; local walls/floors can also be selected as hosts."
                }
            };
            // Wall type lists are cached per source document, so repeated instances of one link
            // read their types once.
            var wallTypeCache = new Dictionary<Document, List<OpeningCreationWallTypeChoice>> { { doc, GetWallTypes(doc) } };
            choices[0].WallTypes.AddRange(wallTypeCache[doc]);
            foreach (var link in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().OrderBy(x => x.Name))
            {
                var linked = link.GetLinkDocument();
                bool visible = loadedLinkKeys.Contains(link.UniqueId);
                var choice = new OpeningCreationModelChoice
                {
                    Key = link.UniqueId,
                    Name = link.Name + " [" + link.Id.Value + "]",
                    Available = linked != null && visible,
                    HasSystems = linked != null && HasCategories(linked, Systems),
                    HasHosts = linked != null && HasCategories(linked, Hosts),
                    Status = linked == null ? "Not loaded" : !visible ? "Not available in the active view" : ""
                };
                // Wall types are listed only for links that can actually be scanned for hosts.
                if (choice.Available && choice.HasHosts)
                {
                    List<OpeningCreationWallTypeChoice> types;
                    if (!wallTypeCache.TryGetValue(linked, out types))
                    {
                        types = GetWallTypes(linked);
                        wallTypeCache.Add(linked, types);
                    }
                    choice.WallTypes.AddRange(types);
                }
                choices.Add(choice);
            }
            return choices;
        }

        private static List<OpeningCreationWallTypeChoice> GetWallTypes(Document source)
        {
            var result = new List<OpeningCreationWallTypeChoice>();
            // Only types used by at least one wall instance are listed, by grouping instances by
            // type id.
            foreach (var typeGroup in new FilteredElementCollector(source).OfCategory(BuiltInCategory.OST_Walls).WhereElementIsNotElementType().GroupBy(wall => wall.GetTypeId()))
            {
                var type = source.GetElement(typeGroup.Key);
                result.Add(new OpeningCreationWallTypeChoice
                {
                    Key = GetWallTypeKey(type, typeGroup.Key),
                    Name = type == null ? "Unresolved wall type [" + typeGroup.Key.Value + "]" : type.Name
                });
            }
            // Sorted by name, case-insensitively, with the key as a stable tie-breaker for equal
            // names.
            return result.OrderBy(type => type.Name, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(type => type.Key, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Collect uses the same key, so choices made in the window match walls during scanning;
        /// types that cannot be resolved get an "UNRESOLVED:" key.
        /// </summary>
        private static string GetWallTypeKey(Element type, ElementId typeId)
        {
            return type != null ? type.UniqueId : "UNRESOLVED:" + typeId.Value;
        }

        private static bool HasCategories(Document doc, IEnumerable<BuiltInCategory> categories)
        {
            // True when any of the categories has at least one instance element.
            return categories.Any(category => new FilteredElementCollector(doc).OfCategory(category).WhereElementIsNotElementType().Any());
        }

        /// <summary>
        /// Any category other than ducts, pipes and cable trays maps to Conduit.
        /// </summary>
        private static OpeningSourceKind SourceKind(BuiltInCategory category)
        {
            if (category == BuiltInCategory.OST_DuctCurves) return OpeningSourceKind.Duct;
            if (category == BuiltInCategory.OST_PipeCurves) return OpeningSourceKind.Pipe;
            if (category == BuiltInCategory.OST_CableTray) return OpeningSourceKind.CableTray;
            return OpeningSourceKind.Conduit;
        }

        /// <summary>
        /// Each automatic marker is indexed under its own key and under every saved host key joined
        /// with the system half of its key. Example: key "A:W1|L:P1" with saved hosts A:W1 and A:W2
        /// gives "A:W1|L:P1" and "A:W2|L:P1". On a collision the first marker wins.
        /// </summary>
        private static Dictionary<string, MEPCurve> IndexExisting(IEnumerable<MEPCurve> markers)
        {
            var result = new Dictionary<string, MEPCurve>(StringComparer.Ordinal);
            foreach (var marker in markers.Where(IsAutomatic))
            {
                var key = Comment(marker).Substring(MarkerPrefix.Length);
                int separator = key.IndexOf('|');
                // A key without a '|', or starting with one, stops the whole run with an
                // exception.
                if (separator <= 0) throw new InvalidOperationException("An existing JALNOTIA opening has a malformed crossing key.");
                foreach (var hostKey in OpeningHostClassificationService.GetSavedHostKeys(marker))
                {
                    // The substring keeps the '|' so the result has the form "host|system".
                    var covered = hostKey + key.Substring(separator);
                    if (!result.ContainsKey(covered)) result.Add(covered, marker);
                }
                if (!result.ContainsKey(key)) result.Add(key, marker);
            }
            return result;
        }

        /// <summary>
        /// Systems are gathered only from links and only for selected source kinds. Hosts come from
        /// any model listed in HostModels, filtered by floor kind and wall type.
        /// </summary>
        private static void Collect(Document source, RevitLinkInstance link, Transform transform, ScanScope scope, OpeningCreationOptions options, List<ShapeElement> systems, List<ShapeElement> hosts, ref int ignoredArchitecturalFloors)
        {
            string id = link == null ? "ACTIVE" : link.UniqueId;
            if (link != null)
                foreach (var cat in Systems.Where(category => options.IncludesSource(id, SourceKind(category))))
                    foreach (var e in new FilteredElementCollector(source).OfCategory(cat).WhereElementIsNotElementType()) Add(e, id, transform, scope, systems);
            // The condition does not depend on the category, so a model contributes either walls
            // and floors together or neither.
            foreach (var cat in Hosts.Where(category => options.HostModels.Contains(id)))
                foreach (var e in new FilteredElementCollector(source).OfCategory(cat).WhereElementIsNotElementType())
                {
                    // Floors flagged structural are StructuralFloor; all other floors are
                    // ArchitecturalFloor.
                    var kind = cat == BuiltInCategory.OST_Walls ? OpeningTargetKind.Wall : IsStructuralFloor(e) ? OpeningTargetKind.StructuralFloor : OpeningTargetKind.ArchitecturalFloor;
                    if (!options.IncludesHost(id, kind))
                    {
                        if (kind == OpeningTargetKind.ArchitecturalFloor)
                        {
                            var fullBox = e.get_BoundingBox(null);
                            // Excluded nonstructural floors are counted only when their box
                            // reaches the scope.
                            if (fullBox != null && scope.Intersects(Bounds(fullBox, transform))) ignoredArchitecturalFloors++;
                        }
                        continue;
                    }
                    if (kind == OpeningTargetKind.Wall)
                    {
                        var typeId = e.GetTypeId();
                        if (!options.IncludesWallType(id, GetWallTypeKey(source.GetElement(typeId), typeId))) continue;
                    }
                    Add(e, id, transform, scope, hosts);
                }
        }

        /// <summary>
        /// Only an integer parameter equal to 1 marks a floor as structural; a missing parameter
        /// means architectural.
        /// </summary>
        private static bool IsStructuralFloor(Element floor)
        {
            var parameter = floor.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL);
            return parameter != null && parameter.StorageType == StorageType.Integer && parameter.AsInteger() == 1;
        }

        /// <summary>
        /// Cheap scope test on the element's transformed box, then fine-detail solids moved into
        /// active-model coordinates, then a second scope test on the solids' tighter box. Geometry
        /// exceptions silently skip the element.
        /// </summary>
        private static void Add(Element e, string source, Transform transform, ScanScope scope, List<ShapeElement> target)
        {
            try
            {
                BoundingBoxXYZ coarse = e.get_BoundingBox(null);
                if (coarse == null || !scope.Intersects(Bounds(coarse, transform))) return;
                var solids = new List<Solid>();
                Gather(e.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }), transform, solids);
                // Elements without any usable solid cannot produce a crossing.
                if (solids.Count == 0) return;
                XYZ min = new XYZ(double.MaxValue, double.MaxValue, double.MaxValue), max = new XYZ(double.MinValue, double.MinValue, double.MinValue);
                foreach (var s in solids) { var b = Bounds(s); min = Min(min, b.MinimumPoint); max = Max(max, b.MaximumPoint); }
                var outline = new Outline(min, max);
                if (!scope.Intersects(outline)) return;
                target.Add(new ShapeElement { Element = e, Source = source, Transform = transform, Solids = solids, Bounds = outline });
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException) { }
            catch (ArgumentException) { }
        }

        /// <summary>
        /// Walks nested geometry instances depth-first, multiplying each instance transform onto
        /// the outer one so every solid lands in the same coordinates.
        /// </summary>
        private static void Gather(GeometryElement geometry, Transform transform, List<Solid> solids)
        {
            if (geometry == null) return;
            foreach (GeometryObject o in geometry)
            {
                var s = o as Solid;
                // Empty or faceless solids are dropped; an identity transform skips the copy.
                if (s != null && s.Volume > 0.0000001 && s.Faces.Size > 0) solids.Add(transform.IsIdentity ? s : SolidUtils.CreateTransformed(s, transform));
                else { var i = o as GeometryInstance; if (i != null) Gather(i.GetSymbolGeometry(), transform.Multiply(i.Transform), solids); }
            }
        }
        /// <summary>
        /// A solid's bounding box carries its own transform, which Bounds applies.
        /// </summary>
        private static Outline Bounds(Solid s) { return Bounds(s.GetBoundingBox(), Transform.Identity); }
        private static Outline Bounds(BoundingBoxXYZ b) { return Bounds(b, Transform.Identity); }
        /// <summary>
        /// Moves all eight corners through the box's transform and then the outer transform, then
        /// takes the axis-aligned extent. A 1 ft square turned 45° becomes about 1.414 ft wide.
        /// </summary>
        private static Outline Bounds(BoundingBoxXYZ b, Transform outer)
        {
            XYZ min = new XYZ(double.MaxValue, double.MaxValue, double.MaxValue), max = new XYZ(double.MinValue, double.MinValue, double.MinValue);
            foreach (bool x in new[] { false, true }) foreach (bool y in new[] { false, true }) foreach (bool z in new[] { false, true })
            {
                var p = outer.OfPoint(b.Transform.OfPoint(new XYZ(x ? b.Max.X : b.Min.X, y ? b.Max.Y : b.Min.Y, z ? b.Max.Z : b.Min.Z)));
                min = Min(min, p); max = Max(max, p);
            }
            return new Outline(min, max);
        }
        /// <summary>
        /// Closed-interval overlap on all three axes, so boxes that only touch count as
        /// intersecting.
        /// </summary>
        private static bool Intersects(Outline a, Outline b) { return a.MinimumPoint.X <= b.MaximumPoint.X && a.MaximumPoint.X >= b.MinimumPoint.X && a.MinimumPoint.Y <= b.MaximumPoint.Y && a.MaximumPoint.Y >= b.MinimumPoint.Y && a.MinimumPoint.Z <= b.MaximumPoint.Z && a.MaximumPoint.Z >= b.MinimumPoint.Z; }
        private static XYZ Min(XYZ a, XYZ b) { return new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z)); }
        private static XYZ Max(XYZ a, XYZ b) { return new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z)); }

        /// <summary>
        /// The connector nearest the crossing gives the run direction (BasisZ) and width axis
        /// (BasisX). The opening spans the crossing box projected onto that axis plus clearance;
        /// floors get a vertical span instead. Returns null for unsupported shapes, round ducts,
        /// sloped floor crossings and skipped vertical wall pipes.
        /// </summary>
        private static Request BuildRequest(ShapeElement sys, ShapeElement host, string key, BoundingBoxXYZ crossingBox, bool exists, OpeningCreationOptions options, out bool verticalWallPipe)
        {
            verticalWallPipe = false;
            var mep = sys.Element as MEPCurve;
            if (mep == null) return null;
            var trf = sys.Transform;
            // Centre of the union of all solid intersections, in world coordinates.
            var center = (crossingBox.Min + crossingBox.Max) * 0.5;
            Connector connector = null;
            double dist = double.MaxValue;
            if (mep.ConnectorManager == null) return null;
            foreach (Connector cc in mep.ConnectorManager.Connectors)
            {
                if (cc.Shape != ConnectorProfileType.Round && cc.Shape != ConnectorProfileType.Rectangular) continue;
                // Connector origins are in the source document, so they are moved into world
                // coordinates before measuring.
                var d = trf.OfPoint(cc.Origin).DistanceTo(center);
                if (d < dist) { dist = d; connector = cc; }
            }
            if (connector == null) return null;
            var cs = connector.CoordinateSystem;
            if (cs == null) return null;
            var bx = trf.OfVector(cs.BasisX).Normalize();
            var by = trf.OfVector(cs.BasisY).Normalize();
            var bz = trf.OfVector(cs.BasisZ).Normalize();
            // OpeningCreationOptions decides, from source kind, wall host and axis Z, whether this
            // is a vertical wall pipe to skip.
            if (OpeningCreationOptions.SkipVerticalWallPipe(SourceKind((BuiltInCategory)sys.Element.Category.Id.Value), host.Element is Wall, bz.Z))
            { verticalWallPipe = true; return null; }
            // Flips BasisY when the basis is left-handed, so X, Y, Z form a right-handed frame.
            if (bx.CrossProduct(by).DotProduct(bz) < 0) by = -by;
            var lc = mep.Location as LocationCurve;
            XYZ axisPoint = center;
            if (lc != null && lc.Curve != null)
            {
                // Projects the crossing centre onto the run's location curve in source coordinates
                // and returns it to world. Without a curve or projection the centre itself is
                // used.
                var ip = lc.Curve.Project(trf.Inverse.OfPoint(center));
                if (ip != null) axisPoint = trf.OfPoint(ip.XYZPoint);
            }
            double minAlong = double.MaxValue, maxAlong = double.MinValue;
            for (int xi = 0; xi <= 1; xi++)
                for (int yi = 0; yi <= 1; yi++)
                    for (int zi = 0; zi <= 1; zi++)
                    {
                        // Signed distance of each crossing-box corner from the axis point along
                        // the run direction.
                        double along = (new XYZ(xi == 0 ? crossingBox.Min.X : crossingBox.Max.X, yi == 0 ? crossingBox.Min.Y : crossingBox.Max.Y, zi == 0 ? crossingBox.Min.Z : crossingBox.Max.Z) - axisPoint).DotProduct(bz);
                        if (along < minAlong) minAlong = along;
                        if (along > maxAlong) maxAlong = along;
                    }
            var start = axisPoint + bz * (minAlong - LongitudinalClearance);
            // Example: corners span 200 mm along the axis, giving 200 + 2×50 = 300 mm, starting 50
            // mm before the first corner. A zero span still gives 100 mm.
            double len = Math.Max((maxAlong - minAlong) + 2 * LongitudinalClearance, 2 * LongitudinalClearance);
            if (host.Element.Category.Id.Value == (int)BuiltInCategory.OST_Floors)
            {
                // Runs sloped more than about 10° through a floor return null and are reported as
                // unsupported.
                if (Math.Abs(bz.Z) < MinimumVerticalComponent) return null;
                // The width axis is flattened to horizontal; a vertical BasisX leaves no direction
                // and the crossing is unsupported.
                var flatAxis = new XYZ(bx.X, bx.Y, 0); if (flatAxis.GetLength() < 0.000001) return null;
                bx = flatAxis.Normalize(); by = XYZ.BasisZ.CrossProduct(bx).Normalize();
                // Slides along the run axis to the floor's mid-height, then starts the opening
                // straight below that point.
                double referenceZ = (host.Bounds.MinimumPoint.Z + host.Bounds.MaximumPoint.Z) / 2;
                var rawFloorAxisPoint = axisPoint + bz * ((referenceZ - axisPoint.Z) / bz.Z);
                start = new XYZ(rawFloorAxisPoint.X, rawFloorAxisPoint.Y, host.Bounds.MinimumPoint.Z - FloorVerticalExtension);
                bz = XYZ.BasisZ;
                // Example: floor bounds from 0 to 250 mm give a start at -300 mm and a length of
                // 250 + 600 = 850 mm.
                len = host.Bounds.MaximumPoint.Z - host.Bounds.MinimumPoint.Z + 2 * FloorVerticalExtension;
            }
            double openingDiameter = 0, openingWidth = 0, openingHeight = 0; bool round;
            string size;
            // Round profiles: ducts are rejected. Pipes are sized from the larger of nominal and
            // outer diameter plus insulation. Other round sources use OpeningDimensionFeet.
            if (connector.Shape == ConnectorProfileType.Round && connector.Radius > 0)
            {
                bool duct = sys.Element.Category.Id.Value == (int)BuiltInCategory.OST_DuctCurves;
                var kind = SourceKind((BuiltInCategory)sys.Element.Category.Id.Value);
                if (duct) return null;
                double sourceDiameter = 2.0 * connector.Radius;
                var pipe = sys.Element as Pipe;
                if (pipe != null)
                {
                    var diameter = pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
                    if (diameter != null && diameter.AsDouble() > 0) sourceDiameter = diameter.AsDouble();
                    var outer = pipe.get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER);
                    if (outer != null && outer.StorageType == StorageType.Double && outer.HasValue
                        && outer.AsDouble() > 0)
                        sourceDiameter = Math.Max(sourceDiameter, outer.AsDouble());
                    if (!sys.PipeInsulationThickness.HasValue)
                        sys.PipeInsulationThickness = ReadPipeInsulationThickness(pipe);
                    openingDiameter = options.PipeOpeningDiameterFeet(sourceDiameter, sys.PipeInsulationThickness.Value);
                }
                else openingDiameter = options.OpeningDimensionFeet(sourceDiameter, kind);
                // Size text is in millimetres rounded to one decimal, e.g. 0.5 ft gives "Ø152.4
                // mm".
                round = true; size = "Ø" + Math.Round(openingDiameter * MmPerFoot, 1) + " mm";
            }
            else if (connector.Shape == ConnectorProfileType.Rectangular && connector.Width > 0 && connector.Height > 0)
            {
                var kind = SourceKind((BuiltInCategory)sys.Element.Category.Id.Value);
                // Width and height are enlarged separately through the options for this source
                // kind.
                openingWidth = options.OpeningDimensionFeet(connector.Width, kind);
                openingHeight = options.OpeningDimensionFeet(connector.Height, kind);
                round = false; size = Math.Round(openingWidth * MmPerFoot, 1) + " × " + Math.Round(openingHeight * MmPerFoot, 1) + " mm";
            }
            else return null;
            // End lies len feet along bz from Start. The checked cast throws when the category id
            // does not fit an int, and that throw is counted as a failure.
            return new Request { Key = key, Existing = exists, Start = start, End = start + bz * len, WidthAxis = bx, Round = round, Diameter = openingDiameter, Width = openingWidth, Height = openingHeight, SourceSystem = sys.Source + ":" + sys.Element.UniqueId, SourceSystemName = GetSourceSystemName(sys.Element), OpeningSize = size, HostCategory = checked((int)host.Element.Category.Id.Value), Description = "JALNOTIA opening request | " + size + " | " + host.Source + "/" + host.Element.Id.Value + " | " + sys.Source + "/" + sys.Element.Id.Value };
        }

        /// <summary>
        /// Returns the largest thickness among insulation elements hosted by the pipe, or 0 without
        /// any. Unreadable or invalid insulation throws, so BuildRequest's caller counts a failure
        /// instead of sizing.
        /// </summary>
        private static double ReadPipeInsulationThickness(Pipe pipe)
        {
            double result = 0.0;
            foreach (var id in InsulationLiningBase.GetInsulationIds(pipe.Document, pipe.Id))
            {
                var insulation = pipe.Document.GetElement(id) as PipeInsulation;
                if (insulation == null || insulation.HostElementId != pipe.Id)
                    throw new InvalidOperationException("The pipe's associated insulation could not be read; opening sizing was skipped.");
                double thickness = insulation.Thickness;
                if (double.IsNaN(thickness) || double.IsInfinity(thickness) || thickness < 0.0)
                    throw new InvalidOperationException("The pipe insulation thickness is invalid; opening sizing was skipped.");
                result = Math.Max(result, thickness);
            }
            return result;
        }

        /// <summary>
        /// Prefers the MEP system name, then the system classification as text, then a fallback by
        /// category.
        /// </summary>
        private static string GetSourceSystemName(Element element)
        {
            var mep = element as MEPCurve;
            if (mep != null && mep.MEPSystem != null && !string.IsNullOrWhiteSpace(mep.MEPSystem.Name))
                return mep.MEPSystem.Name;
            var classification = element == null
                ? null
                : element.get_Parameter(BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM);
            string text = "";
            if (classification != null && classification.HasValue)
            {
                text = classification.StorageType == StorageType.String
                    ? classification.AsString() ?? ""
                    : classification.AsValueString() ?? "";
            }
            if (!string.IsNullOrWhiteSpace(text)) return text.Trim();
            if (element != null && element.Category != null &&
                element.Category.Id.Value == (int)BuiltInCategory.OST_PipeCurves) return "Piping";
            if (element != null && element.Category != null &&
                element.Category.Id.Value == (int)BuiltInCategory.OST_DuctCurves) return "Ductwork";
            return "Not Specified";
        }

        /// <summary>
        /// Merges greedily in scan order. Each candidate joins the first group it can merge with,
        /// and that group then keeps absorbing other groups now in reach until none changes.
        /// Afterwards each group picks the marker it updates and the markers it removes.
        /// </summary>
        private static List<Request> MergeNearbyRequests(List<Request> raw, Dictionary<string, MEPCurve> existing)
        {
            var result = new List<Request>();
            foreach (var candidate in raw)
            {
                // The candidate covers its own key before it is merged or kept as a group of one.
                candidate.CoveredKeys.Add(candidate.Key);
                var group = result.FirstOrDefault(r => CanMerge(r, candidate));
                if (group == null) { result.Add(candidate); continue; }
                MergeInto(group, candidate);
                bool changed;
                // Iterates over a copy, because absorbed groups are removed from result inside the
                // loop.
                do { changed = false; foreach (var other in result.ToList()) if (other != group && CanMerge(group, other)) { MergeInto(group, other); result.Remove(other); changed = true; } } while (changed);
            }
            foreach (var r in result)
            {
                // The first covered key that has a marker picks that marker. Its stored key is
                // reused so its Comments stay the same, and other markers reached by the keys are
                // scheduled for deletion.
                var savedKeys = r.CoveredKeys.Distinct().ToList();
                var marker = savedKeys.FirstOrDefault(existing.ContainsKey);
                var markerElement = marker == null ? null : existing[marker];
                // Without a marker, the group keeps the key of its first raw request.
                r.Key = markerElement == null ? savedKeys[0] : Comment(markerElement).Substring(MarkerPrefix.Length);
                r.Existing = markerElement != null;
                foreach (var redundant in savedKeys.Where(existing.ContainsKey).Select(key => existing[key]).Distinct())
                    if (redundant != markerElement && !r.RedundantAutoIds.Contains(redundant.Id))
                        r.RedundantAutoIds.Add(redundant.Id);
            }
            return result;
        }

        /// <summary>
        /// One confirmation line: size in mm, length in mm and centre in metres. Example: X = 10 ft
        /// becomes 3.05 m.
        /// </summary>
        private static string PreviewLine(int number, Request request)
        {
            var center = (request.Start + request.End) * 0.5;
            string shape = request.Round
                ? "Ø" + Math.Round(request.Diameter * MmPerFoot, 0) + " mm"
                : Math.Round(request.Width * MmPerFoot, 0) + " × " + Math.Round(request.Height * MmPerFoot, 0) + " mm";
            return number + ". " + (request.Round ? "Pipe " : "Duct ") + shape
                + ", length " + Math.Round(request.Start.DistanceTo(request.End) * MmPerFoot, 0) + " mm"
                + ", center (m) X=" + Math.Round(center.X * MmPerFoot / 1000, 2)
                + " Y=" + Math.Round(center.Y * MmPerFoot / 1000, 2)
                + " Z=" + Math.Round(center.Z * MmPerFoot / 1000, 2)
                + ", wall/floor layers=" + request.CoveredKeys.Count
                + (request.Existing ? ", update" : ", new");
        }
        /// <summary>
        /// Two requests merge only for the same source element, host category and shape, with sizes
        /// within 5 mm. Their axes must be parallel within |cos| ≥ 0.995, b's midpoint must lie
        /// within 50 mm of a's axis line, and b's span along a's axis must come within 300 mm of
        /// a's.
        /// </summary>
        private static bool CanMerge(Request a, Request b)
        {
            if (a.SourceSystem != b.SourceSystem || a.HostCategory != b.HostCategory || a.Round != b.Round) return false;
            if (a.Round && Math.Abs(a.Diameter - b.Diameter) > 5.0 / MmPerFoot) return false;
            if (!a.Round && (Math.Abs(a.Width - b.Width) > 5.0 / MmPerFoot || Math.Abs(a.Height - b.Height) > 5.0 / MmPerFoot)) return false;
            var av = (a.End - a.Start).Normalize(); var bv = (b.End - b.Start).Normalize();
            if (Math.Abs(av.DotProduct(bv)) < 0.995) return false;
            var delta = ((b.Start + b.End) * 0.5) - a.Start; var lateral = delta - av * delta.DotProduct(av);
            if (lateral.GetLength() > LongitudinalClearance) return false;
            double b1 = (b.Start - a.Start).DotProduct(av), b2 = (b.End - a.Start).DotProduct(av);
            double min = Math.Min(b1, b2), max = Math.Max(b1, b2), len = a.Start.DistanceTo(a.End);
            // Example: a spans 0 to 0.5 ft and b projects onto 0.9 to 1.4 ft, giving a gap of 0.4
            // ft (about 122 mm), which merges.
            double gap = min > len ? min - len : max < 0 ? -max : 0;
            return gap <= MaxWallLayerGap;
        }
        /// <summary>
        /// Extends target along its own direction to cover both spans. Example: target 0 to 1 ft
        /// and other projected onto 1.5 to 2 ft give 0 to 2 ft.
        /// </summary>
        private static void MergeInto(Request target, Request other)
        {
            var a = target.Start; var av = (target.End - a).Normalize();
            double len = target.End.DistanceTo(a); double b1 = (other.Start - a).DotProduct(av); double b2 = (other.End - a).DotProduct(av);
            double min = Math.Min(0, Math.Min(b1, b2)), max = Math.Max(len, Math.Max(b1, b2));
            target.Start = a + av * min; target.End = a + av * max; target.CoveredKeys.AddRange(other.CoveredKeys);
        }
        /// <summary>
        /// Ordinal comparison, so only the exact prefix marks an automatic marker.
        /// </summary>
        private static bool IsAutomatic(MEPCurve e) { return Comment(e).StartsWith(MarkerPrefix, StringComparison.Ordinal); }
        /// <summary>
        /// A missing parameter or an unset value reads as an empty string.
        /// </summary>
        private static string Comment(Element e) { var p = e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS); return p == null ? "" : p.AsString() ?? ""; }
        /// <summary>
        /// A missing or read-only Comments parameter throws, which rolls back that request's
        /// subtransaction.
        /// </summary>
        private static void SetComment(Element e, string value) { var p = e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS); if (p == null || p.IsReadOnly) throw new InvalidOperationException("Opening requires a writable Comments parameter."); p.Set(value); }
        private enum ManualMatch { None, SameSize, DifferentSize }

        /// <summary>
        /// Looks for a manual pipe (round) or duct (rectangular) lying along the request: parallel
        /// within |cos| ≥ 0.98, with the request midpoint within 50 mm of its axis and of its
        /// segment. The first same-size match within 10 mm returns at once; otherwise the first
        /// different-size match is reported.
        /// </summary>
        private static ManualMatch FindManualMatch(Request request, IEnumerable<Pipe> pipes, IEnumerable<Duct> ducts, out ElementId matchedId)
        {
            matchedId = ElementId.InvalidElementId;
            var candidates = request.Round ? pipes.Cast<MEPCurve>() : ducts.Cast<MEPCurve>();
            var middle = (request.Start + request.End) * 0.5;
            var reqDir = (request.End - request.Start).Normalize();
            bool differentFound = false;
            foreach (var c in candidates)
            {
                if (IsAutomatic(c)) continue;
                var lc = c.Location as LocationCurve; if (lc == null || lc.Curve == null) continue;
                var s = lc.Curve.GetEndPoint(0); var e = lc.Curve.GetEndPoint(1);
                var av = e - s; double len = av.GetLength(); if (len < 0.000001) continue;
                var dir = av.Normalize(); if (Math.Abs(dir.DotProduct(reqDir)) < 0.98) continue;
                var along = (middle - s).DotProduct(dir);
                if (along < -LongitudinalClearance || along > len + LongitudinalClearance) continue;
                if ((s + dir * along).DistanceTo(middle) > LongitudinalClearance) continue;
                var param = c.get_Parameter(request.Round ? BuiltInParameter.RBS_PIPE_DIAMETER_PARAM : BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
                bool sameSize = param != null && Math.Abs(param.AsDouble() - (request.Round ? request.Diameter : request.Width)) <= 10.0 / MmPerFoot;
                // Rectangular matches also need the height within 10 mm.
                if (!request.Round) { var h = c.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM); sameSize = sameSize && h != null && Math.Abs(h.AsDouble() - request.Height) <= 10.0 / MmPerFoot; }
                if (sameSize) { matchedId = c.Id; return ManualMatch.SameSize; }
                if (matchedId == ElementId.InvalidElementId) matchedId = c.Id;
                differentFound = true;
            }
            return differentFound ? ManualMatch.DifferentSize : ManualMatch.None;
        }
        /// <summary>
        /// The level whose elevation is nearest the opening midpoint's Z; a model without levels
        /// cannot host a new marker.
        /// </summary>
        private static ElementId ClosestLevel(Document doc, XYZ point)
        {
            var level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(x => Math.Abs(x.Elevation - point.Z)).FirstOrDefault();
            if (level == null) throw new InvalidOperationException("No level in active model.");
            return level.Id;
        }
        /// <summary>
        /// Uses the template's system type when it is the right kind, otherwise the first piping or
        /// mechanical system type in the model.
        /// </summary>
        private static ElementId SystemTypeId(Document doc, MEPCurve template, bool round)
        {
            var current = template.MEPSystem == null ? ElementId.InvalidElementId : template.MEPSystem.GetTypeId();
            if (round)
            {
                if (doc.GetElement(current) is PipingSystemType) return current;
                var pipeType = new FilteredElementCollector(doc).OfClass(typeof(PipingSystemType)).Cast<PipingSystemType>().FirstOrDefault();
                if (pipeType != null) return pipeType.Id;
            }
            else
            {
                if (doc.GetElement(current) is MechanicalSystemType) return current;
                var ductType = new FilteredElementCollector(doc).OfClass(typeof(MechanicalSystemType)).Cast<MechanicalSystemType>().FirstOrDefault();
                if (ductType != null) return ductType.Id;
            }
            throw new InvalidOperationException("No Pipe/Duct system type in active model.");
        }
        /// <summary>
        /// A new marker copies the template's element type and is created along the request axis,
        /// then resized.
        /// </summary>
        private static MEPCurve CreateNative(Document doc, Request r, Pipe pipeTemplate, Duct ductTemplate)
        {
            var template = r.Round ? (MEPCurve)pipeTemplate : ductTemplate;
            if (template == null) throw new InvalidOperationException("No matching manual Pipe/Duct template.");
            var systemType = SystemTypeId(doc, template, r.Round);
            var level = ClosestLevel(doc, (r.Start + r.End) * 0.5);
            var curve = r.Round
                ? (MEPCurve)Pipe.Create(doc, systemType, template.GetTypeId(), level, r.Start, r.End)
                : Duct.Create(doc, systemType, template.GetTypeId(), level, r.Start, r.End);
            ApplyDimensions(doc, curve, r);
            return curve;
        }
        private static void UpdateNative(Document doc, MEPCurve curve, Request r)
        {
            // A round request cannot update a duct marker, or the reverse.
            if ((curve is Pipe) != r.Round) throw new InvalidOperationException("Existing opening has a different shape.");
            var lc = curve.Location as LocationCurve; if (lc == null) throw new InvalidOperationException("Opening has no LocationCurve.");
            // Replaces the marker's axis with the request's new start and end.
            lc.Curve = Line.CreateBound(r.Start, r.End);
            ApplyDimensions(doc, curve, r);
        }
        private static void SetDimension(Element element, BuiltInParameter id, double value)
        {
            var p = element.get_Parameter(id);
            // Throws when the parameter is missing, read-only or refuses the value.
            if (p == null || p.IsReadOnly || !p.Set(value)) throw new InvalidOperationException("Opening size cannot be set: " + id);
        }
        /// <summary>
        /// Sets the requested size, turns rectangular ducts so their width runs along the requested
        /// axis, and checks that Revit kept the size.
        /// </summary>
        private static void ApplyDimensions(Document doc, MEPCurve curve, Request r)
        {
            if (r.Round)
            {
                SetDimension(curve, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, r.Diameter);
            }
            else
            {
                SetDimension(curve, BuiltInParameter.RBS_CURVE_WIDTH_PARAM, r.Width);
                SetDimension(curve, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM, r.Height);
                // Regenerate, then turn the duct so its width axis matches the
                // requested width axis.
                doc.Regenerate();
                var duct = (Duct)curve;
                var connector = duct.ConnectorManager.Connectors.Cast<Connector>().FirstOrDefault(c => c.Shape == ConnectorProfileType.Rectangular);
                if (connector == null) throw new InvalidOperationException("Duct has no rectangular connector.");
                var lengthAxis = (r.End - r.Start).Normalize();
                var currentWidthAxis = connector.CoordinateSystem.BasisX.Normalize();
                var requestedWidthAxis = r.WidthAxis.Normalize();
                // Signed rotation around duct length, from current width axis to requested width axis.
                double rotation = Math.Atan2(lengthAxis.DotProduct(currentWidthAxis.CrossProduct(requestedWidthAxis)), currentWidthAxis.DotProduct(requestedWidthAxis));
                if (Math.Abs(rotation) > 0.0000001)
                    ElementTransformUtils.RotateElement(doc, duct.Id, Line.CreateBound(r.Start, r.End), rotation);
            }
            // Regenerates so the read-back reflects any size Revit snapped or rejected.
            doc.Regenerate();
            var actual = curve.get_Parameter(r.Round ? BuiltInParameter.RBS_PIPE_DIAMETER_PARAM : BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
            // A size differing by more than 0.0001 ft throws, and that request is rolled back.
            if (actual == null || Math.Abs(actual.AsDouble() - (r.Round ? r.Diameter : r.Width)) > 0.0001) throw new InvalidOperationException("Revit changed the requested opening size.");
        }
    }
}
