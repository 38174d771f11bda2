/*
 * Tests the print-sheet job without its windows. Plan builds a 1:25 plan with tagged and
 * dimensioned openings, Reference builds a variable-length reference sheet with furniture in its
 * right strip, and Options reproduces the settings window's defaults. Prepare runs the command's
 * capture, its split into regions and its sheet creation. The new sheet gets a key map view and
 * one cropped view per region, stacked down the left margin. Its title block is shortened to fit
 * and the right-strip furniture moves with its edge, while Snapshot strings show the source plan
 * and the reference sheet unchanged. Other cases cover a type-level length, a repeated run, an
 * over-length refusal and a plan at another scale.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;
using static JALNOTIA.Tests.TestModel;
using Cmd = JALNOTIA.JalnotiaPrepareOpeningSheetCommand;
using S = JALNOTIA.JalnotiaPrintSheetLayout;

namespace JALNOTIA.Tests
{
    public class PrepareSheetTests
    {
        /// <summary>
        /// A 1:25 plan: two generic openings 2 m apart, tagged 800 mm above and dimensioned 1 m below,
        /// and a pipe opening 20 m to the right, tagged.
        /// </summary>
        private static Element[] Plan(TestModel m)
        {
            // Tag families are loaded from a Families folder beside the add-in assembly.
            var folder = Path.Combine(Path.GetDirectoryName(typeof(PlaceTagsCommand).Assembly.Location), "Families");
            m.Edit(() =>
            {
                m.View.Scale = 25;
                Family family;
                foreach (var name in new[] { "JALNOTIA_PIPE_TAG", "JALNOTIA_OPENING_TAG" }) m.Doc.LoadFamily(Path.Combine(folder, name + ".rfa"), out family);
            });
            var openings = new Element[] { m.GenericOpening(P(0, 0, 1000)), m.GenericOpening(P(2000, 0, 1000)), m.Pipe(P(20000, -100, 1000), P(20000, 100, 1000)) };
            m.Edit(() =>
            {
                foreach (var (opening, x) in openings.Zip(new[] { 0, 2000, 20000 }, (o, x) => (o, x)))
                {
                    // The pipe at x 20000 takes the pipe tag family, and the two generic openings
                    // take the opening tag family.
                    var tag = m.Elements<FamilySymbol>().Single(s => s.Family.Name == (x == 20000 ? "JALNOTIA_PIPE_TAG" : "JALNOTIA_OPENING_TAG"));
                    IndependentTag.Create(m.Doc, tag.Id, m.View.Id, new Reference(opening), true, TagOrientation.Horizontal, P(x, 800, 1000));
                }
                var references = new ReferenceArray();
                // Only the two generic openings are dimensioned, between their centre left/right
                // references, along a line at y -1000.
                foreach (FamilyInstance opening in openings.Take(2)) references.Append(opening.GetReferences(FamilyInstanceReferenceType.CenterLeftRight)[0]);
                m.Doc.Create.NewDimension(m.View, Line.CreateBound(P(0, -1000, 1000), P(2000, -1000, 1000)), references, null);
            });
            return openings;
        }

        /// <summary>
        /// Sheet A1 with a title block of the family (a blank file of that name) set 1000 mm long, and in
        /// its 190 mm right strip a note, a detail line and a pipe schedule.
        /// </summary>
        private static ViewSheet Reference(TestModel m, string family)
        {
            var path = Path.Combine(Path.GetTempPath(), family + ".rfa");
            // An empty file named after the family is enough to load it; the family named with
            // _TYPE is the one whose length turns out to be on the type.
            File.WriteAllText(path, "");
            return m.Edit(() =>
            {
                Family loaded;
                m.Doc.LoadFamily(path, out loaded);
                var symbol = (FamilySymbol)m.Doc.GetElement(loaded.GetFamilySymbolIds().Single());
                var sheet = ViewSheet.Create(m.Doc, symbol.Id);
                sheet.SheetNumber = "A1";
                (TitleBlock(m, sheet).LookupParameter("Sheet Length") ?? symbol.LookupParameter("Sheet Length")).Set(1000 * Mm);
                // The note, detail line and schedule sit between x 820 and 990, inside the strip
                // that runs from 810 to 1000 on a 1000 mm sheet.
                TextNote.Create(m.Doc, sheet.Id, P(850, 200, 0), "ISSUED FOR CONSTRUCTION", m.Doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType));
                m.Doc.Create.NewDetailCurve(sheet, Line.CreateBound(P(820, 100, 0), P(990, 100, 0)));
                var schedule = ViewSchedule.CreateSchedule(m.Doc, new ElementId(BuiltInCategory.OST_PipeCurves));
                ScheduleSheetInstance.Create(m.Doc, sheet.Id, schedule.Id, P(830, 500, 0));
                return sheet;
            });
        }

        private static FamilyInstance TitleBlock(TestModel m, ViewSheet sheet)
        {
            return new FilteredElementCollector(m.Doc).OwnedByView(sheet.Id).OfCategory(BuiltInCategory.OST_TitleBlocks).Cast<FamilyInstance>().Single();
        }

        /// <summary>What the settings window gives by default: the reference as Execute lists it, its length parameter.</summary>
        private static PrintSheetOptions Options(TestModel m, ViewSheet reference)
        {
            // The reference is found by id among the sheets ReadSheets lists, and the first length
            // parameter whose name contains "length", case-insensitively, is chosen.
            var sheet = Cmd.ReadSheets(m.Doc, () => { }, new Cmd.RunContext()).Single(x => x.Id == reference.Id.Value);
            return new PrintSheetOptions
            {
                Source = new PrintSheetChoice { Id = m.View.Id.Value, Name = m.View.Name }, Reference = sheet,
                Length = sheet.Lengths.First(x => x.Name.IndexOf("length", StringComparison.OrdinalIgnoreCase) >= 0)
            };
        }

        /// <summary>
        /// Execute between its windows (capture, then the split with the settings' limits), the preview
        /// approving the regions as planned, then the work after it.
        /// </summary>
        private static Result Prepare(TestModel m, ViewSheet reference, PrintSheetOptions o, out List<S.Region> regions)
        {
            var run = new Cmd.RunContext();
            var source = (View)m.Doc.GetElement(new ElementId(o.Source.Id));
            var frame = new Cmd.Frame { View = source };
            // Capture fills frame and returns the items; the same frame, items and regions then go
            // to CreateSheet, so the caller can inspect the regions that were placed.
            var items = Cmd.Capture(m.Doc, source, frame, run);
            regions = S.Split(items, new S.Settings { Context = o.Context, EmptyGap = o.EmptyGap, MaxWidth = o.MaxRegionWidth,
                MaxUnsplitWidth = o.UsableWidthLimit, MaxHeight = o.UsableHeight - 30, AllowRotation = o.AllowRotation, AllowReducedContext = true });
            return Cmd.CreateSheet(m.UiApp.ActiveUIDocument, source, reference, o, frame, items, regions, run);
        }

        /// <summary>A box in paper mm (sheets) or model mm (plans), rounded to 0.01 mm.</summary>
        private static string Mm2(BoundingBoxXYZ b)
        {
            return string.Join(",", new[] { b.Min.X, b.Min.Y, b.Max.X, b.Max.Y }.Select(v => Math.Round(v / Mm, 2)));
        }

        /// <summary>What the job must leave alone in a view: name, scale, crop, and what it owns with their boxes.</summary>
        private static string Snapshot(TestModel m, View view)
        {
            // Each owned element's box is taken in that view, so any moved or resized annotation
            // changes the string.
            var owned = new FilteredElementCollector(m.Doc).OwnedByView(view.Id).Select(e => e.Id + ":" + Mm2(e.get_BoundingBox(view)));
            // A view may have no crop box, so its corners are read null-conditionally.
            return string.Join(" ", new object[] { view.Name, view.Scale, view.CropBoxActive, view.CropBox?.Min, view.CropBox?.Max }.Concat(owned));
        }

        private static List<Element> Owned(TestModel m, View view) { return new FilteredElementCollector(m.Doc).OwnedByView(view.Id).ToList(); }

        [Fact]
        public void PrepareSheet_PlacesOneCroppedViewPerRegionAndTheKeyMapOnANewSheetSizedToFit()
        {
            var m = new TestModel();
            var openings = Plan(m);
            var reference = Reference(m, "JALNOTIA_TEST_TITLEBLOCK");
            var plan = m.View;
            var source = Snapshot(m, plan);
            var referenceBefore = Snapshot(m, reference);

            Assert.Equal(Result.Succeeded, Prepare(m, reference, Options(m, reference), out var regions));

            // The 700 mm empty band between the groups is cut; the pipe's region (higher centre) comes first.
            Assert.Equal(new[] { new[] { openings[2].Id.Value }, new[] { openings[0].Id.Value, openings[1].Id.Value } },
                regions.Select(r => r.Items.Where(i => i.Opening).Select(i => i.Id).ToArray()));
            Assert.StartsWith("Created JALNOTIA-PRINT with 2 numbered regions at 1:25.", TaskDialog.TakeShown().Single().Text);
            var sheet = m.Elements<ViewSheet>().Single(s => s.SheetNumber == "JALNOTIA-PRINT");
            Assert.Equal("JALNOTIA - Opening execution sheet", sheet.Name);
            // The new sheet becomes the active view.
            Assert.Same(sheet, m.UiApp.ActiveUIDocument.ActiveView);

            var views = m.Elements<ViewPlan>().Where(v => v.Name.StartsWith("Level 1 - JALNOTIA Print")).ToList();
            Assert.Equal(new[] { "Level 1 - JALNOTIA Print Key 150", "Level 1 - JALNOTIA Print 01 25", "Level 1 - JALNOTIA Print 02 25" },
                views.Select(v => v.Name + " " + v.Scale));
            // Annotation crop is on in the key view and in every region view.
            Assert.All(views, v => Assert.Equal(1, v.get_Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE).AsInteger()));
            // Each region view is cropped to its region and has its own copies of the tags and the dimension.
            Func<View, IEnumerable<long>> shown = v => OpeningDetectionEngine.GetOpeningsInActiveView(m.Doc, v).Select(e => e.Id.Value);
            Assert.Equal(openings.Select(o => o.Id.Value), shown(views[0]));
            Assert.Equal(new[] { openings[2].Id.Value }, shown(views[1]));
            Assert.Equal(new[] { openings[0].Id.Value, openings[1].Id.Value }, shown(views[2]));
            Assert.All(views.Skip(1), v => Assert.Equal("Dimension IndependentTag IndependentTag IndependentTag",
                string.Join(" ", Owned(m, v).Select(e => e.GetType().Name).OrderBy(n => n))));
            // The key view owns 8 detail curves and 2 text notes drawn by the job.
            Assert.Equal(8, Owned(m, views[0]).OfType<DetailCurve>().Count());
            Assert.Equal(2, Owned(m, views[0]).OfType<TextNote>().Count());

            // Stacked down the 20 mm left margin (+1 mm pad) from the 20 mm top margin, 15 mm apart; a box
            // is its crop at its scale plus the 4 mm annotation crop a side. The key map (the regions'
            // 837 mm union at 1:150, 139.5 + 8 mm) is the widest: 20 + 1 + 147.5 + 1 + 190 -> 360 mm.
            var placed = Owned(m, sheet).OfType<Viewport>().ToList();
            Assert.Equal(views.Select(v => v.Id), placed.Select(p => p.ViewId));
            Assert.Equal(new[] { "KEY", "01", "02" }, placed.Select(p => p.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER).AsString()));
            // Tops step down by box height plus 17: 794.11 less 17 gives 777.11, and 711.26 less
            // 17 gives 694.26, the 15 mm gap plus the 1 mm pad on each side. The key box spans 21
            // to 168.53, its 147.5 mm width.
            Assert.Equal(new[] { "21,794.11,168.53,820", "21,711.26,53.1,777.11", "21,588.91,139.29,694.26" },
                placed.Select(p => Mm2(p.get_BoundingBox(sheet))));
            var block = TitleBlock(m, sheet);
            Assert.Same(TitleBlock(m, reference).Symbol, block.Symbol);
            // The title block now spans 360 mm and keeps its 841 mm height.
            Assert.Equal("0,0,360,841", Mm2(block.get_BoundingBox(sheet)));
            Assert.Equal(360, block.get_Parameter(BuiltInParameter.SHEET_WIDTH).AsDouble() / Mm, 6);

            // The right-strip furniture, moved with the right edge (1000 -> 360 mm).
            Func<View, IEnumerable<string>> furniture = v => Owned(m, v).Where(e => e is TextNote || e is DetailCurve || e is ScheduleSheetInstance)
                .OrderBy(e => e.GetType().Name).Select(e => e.GetType().Name + " " + Mm2(e.get_BoundingBox(v)));
            // The reference keeps its furniture where Reference put it.
            Assert.Equal(new[] { "DetailCurve 820,100,990,100", "ScheduleSheetInstance 830,476,890,500", "TextNote 850,196.25,896,200" }, furniture(reference));
            // Each item shifts left by 640, the change from 1000 to 360, so it keeps its distance
            // from the right edge.
            Assert.Equal(new[] { "DetailCurve 180,100,350,100", "ScheduleSheetInstance 190,476,250,500", "TextNote 210,196.25,256,200" }, furniture(sheet));

            // Equal snapshots show that the job changes neither the source plan nor the reference
            // sheet.
            Assert.Equal(source, Snapshot(m, plan));
            Assert.Equal(referenceBefore, Snapshot(m, reference));
        }

        [Fact]
        public void ALengthOnTheTitleBlockType_IsSetOnADuplicatedType_SoTheReferenceKeepsItsSize()
        {
            var m = new TestModel();
            Plan(m);
            var reference = Reference(m, "JALNOTIA_TEST_TITLEBLOCK_TYPE");
            var options = Options(m, reference);
            var original = TitleBlock(m, reference).Symbol;
            // This family's length parameter is on the type, so the job must not resize the shared
            // type.
            Assert.True(options.Length.OnType);

            Assert.Equal(Result.Succeeded, Prepare(m, reference, options, out _));

            var type = TitleBlock(m, m.Elements<ViewSheet>().Last()).Symbol;
            // The new sheet's title block uses a duplicate of the type, named after it, in the
            // same family.
            Assert.Equal("JALNOTIA_TEST_TITLEBLOCK_TYPE - JALNOTIA Print", type.Name);
            Assert.Equal(original.Family.Id, type.Family.Id);
            Assert.Equal(360, type.LookupParameter("Sheet Length").AsDouble() / Mm, 6);
            Assert.Same(original, TitleBlock(m, reference).Symbol);
            // The original type keeps 1000 mm, so the reference sheet's title block keeps its
            // size.
            Assert.Equal(1000, original.LookupParameter("Sheet Length").AsDouble() / Mm, 6);
            Assert.Equal("0,0,1000,841", Mm2(TitleBlock(m, reference).get_BoundingBox(reference)));
        }

        [Fact]
        public void ASecondSheet_TakesTheNextFreeSheetNumberAndViewNames()
        {
            var m = new TestModel();
            Plan(m);
            var reference = Reference(m, "JALNOTIA_TEST_TITLEBLOCK");
            var options = Options(m, reference);
            // The first run's dialog is drained so the next assertion sees only the second run's.
            Prepare(m, reference, options, out _);
            TaskDialog.TakeShown();

            Assert.Equal(Result.Succeeded, Prepare(m, reference, options, out _));

            Assert.StartsWith("Created JALNOTIA-PRINT (2) with 2 numbered regions", TaskDialog.TakeShown().Single().Text);
            Assert.Equal(new[] { "A1", "JALNOTIA-PRINT", "JALNOTIA-PRINT (2)" }, m.Elements<ViewSheet>().Select(s => s.SheetNumber));
            Assert.Equal(2, m.Elements<ViewSheet>().Count(s => s.Name == "JALNOTIA - Opening execution sheet"));
            // Skip(4) passes the source plan and the first run's three views; the second run's
            // views take a (2) suffix.
            Assert.Equal(new[] { "Level 1 - JALNOTIA Print Key (2)", "Level 1 - JALNOTIA Print 01 (2)", "Level 1 - JALNOTIA Print 02 (2)" },
                m.Elements<ViewPlan>().Skip(4).Select(v => v.Name));
        }

        [Fact]
        public void AKeyMapLongerThanTheMaximumSheetLength_IsRefusedAndNothingIsKept()
        {
            var m = new TestModel();
            Plan(m);
            var reference = Reference(m, "JALNOTIA_TEST_TITLEBLOCK");
            var options = Options(m, reference);
            // 330 - 20 - 190 leaves 120 mm: the regions (110 and 24 mm wide) fit, the 147.5 mm key map does not.
            options.MaxLength = 330;
            // All element ids are recorded to show that the refusal leaves no element behind.
            var before = new FilteredElementCollector(m.Doc).ToElementIds();

            var error = Assert.Throws<InvalidOperationException>(() => Prepare(m, reference, options, out _));

            Assert.Equal("The required sheet length exceeds the configured maximum.", error.Message);
            // The id list is unchanged after the throw, so every element the job created was
            // removed.
            Assert.Equal(before, new FilteredElementCollector(m.Doc).ToElementIds());
            Assert.Equal("0,0,1000,841", Mm2(TitleBlock(m, reference).get_BoundingBox(reference)));
            // The internal-update state is cleared even though the job threw.
            Assert.False(OpeningChangeMonitor.IsInternalUpdate);
        }

        [Fact]
        public void APlanAtAnotherScale_IsRefusedBeforeAnyWindow()
        {
            var m = new TestModel();
            Reference(m, "JALNOTIA_TEST_TITLEBLOCK");
            // A 1:50 plan fails the 1:25 requirement.
            m.Edit(() => m.View.Scale = 50);

            // Cmd.Prepare checks its preconditions before any window and reports a failure with a
            // dialog and Cancelled rather than throwing.
            Assert.Equal(Result.Cancelled, Cmd.Prepare(m.UiApp.ActiveUIDocument, new Cmd.RunContext()));

            Assert.StartsWith("A plan at 1:25 and a reference sheet with one variable-length title block are required.", TaskDialog.TakeShown().Single().Text);
        }
    }
}
