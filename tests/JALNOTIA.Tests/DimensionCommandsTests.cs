/*
 * Tests the commands that arrange, consolidate and create opening dimensions, each run against an
 * in-memory Revit model. Every test builds a Scene holding a wall, two openings and two registered
 * dimensions, and may add a tag, a crop or a text note. It then calls one entry point and checks
 * the returned counts and issue texts. It also checks where the dimensions end up and that what
 * they measure has not changed. Measured turns a dimension's measured content into a string so
 * that it can be compared before and after a run. TaskDialog.TakeShown returns the dialogs shown
 * during the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;
using static JALNOTIA.Tests.TestModel;
using Refs = JALNOTIA.JalnotiaDimensionReferences;
using Registry = JALNOTIA.JalnotiaDimensionRegistry;

namespace JALNOTIA.Tests
{
    public class DimensionCommandsTests
    {
        /// <summary>
        /// A 9 m wall along x with openings at 2.5 m and 7 m; the first is dimensioned from the wall's
        /// start, the second from its end, both JALNOTIA dimensions with their lines 1 m below the wall.
        /// </summary>
        private sealed class Scene
        {
            /// <summary>
            /// The model owns the document and view, and every change to it goes through M.Edit.
            /// </summary>
            internal readonly TestModel M = new TestModel();
            internal readonly Wall Wall;
            internal readonly Element First, Second;
            internal readonly Dimension ToFirst, ToSecond;

            internal Scene()
            {
                // The wall runs from x 0 to 9000 mm and is 3000 mm high, with no base offset.
                Wall = M.Edit(() => Autodesk.Revit.DB.Wall.Create(M.Doc, Line.CreateBound(P(0, 0, 0), P(9000, 0, 0)),
                    M.Of<WallType>().Id, M.Of<Level>().Id, 3000 * Mm, 0, false, false));
                First = M.GenericOpening(P(2500, 0, 1000), Wall);
                Second = M.GenericOpening(P(7000, 0, 1000), Wall);
                // The face with normal -X is the wall's start at x 0, so ToFirst measures 2500 mm.
                // The +X face is its end at 9000, so ToSecond measures 9000 - 7000 = 2000 mm.
                ToFirst = Dimension(First, new XYZ(-1, 0, 0));
                ToSecond = Dimension(Second, new XYZ(1, 0, 0));
            }

            internal Dimension Dimension(Element opening, XYZ face)
            {
                // ComputeReferences must be on, or the faces carry no references that a dimension
                // can use.
                var solid = Wall.get_Geometry(new Options { ComputeReferences = true }).OfType<Solid>().First();
                // Single fails the scene unless exactly one planar face has the requested normal.
                var datum = solid.Faces.Cast<PlanarFace>().Single(f => f.FaceNormal.IsAlmostEqualTo(face)).Reference;
                Assert.True(Refs.TryReadCenter(opening, out var center, out var reason), reason);
                // Of the opening's centre references along X, only the first candidate is used.
                var centre = Refs.CenterCandidates(opening, center, XYZ.BasisX, M.View).First();
                return M.Edit(() =>
                {
                    var references = new ReferenceArray();
                    references.Append(datum);
                    references.Append(centre);
                    // The line only fixes the dimension's direction and its offset at y = -1000
                    // mm. Its x extent does not limit what the dimension spans.
                    var dimension = M.Doc.Create.NewDimension(M.View, Line.CreateBound(P(0, -1000, 0), P(1000, -1000, 0)), references, null);
                    // Recording the opening, datum and centre in the registry is what makes the
                    // dimension a JALNOTIA dimension. Both dimensions get the same direction key.
                    Registry.Write(dimension, opening, datum, centre, "1.000000:0.000000");
                    return dimension;
                });
            }

            /// <summary>Tags an opening with the shipped opening tag, its head at a point, without a leader.</summary>
            internal IndependentTag Tag(Element opening, XYZ head)
            {
                // The tag family is loaded from the Families folder next to the assembly that
                // contains PlaceTagsCommand.
                var folder = Path.Combine(Path.GetDirectoryName(typeof(PlaceTagsCommand).Assembly.Location), "Families");
                return M.Edit(() =>
                {
                    Family family;
                    M.Doc.LoadFamily(Path.Combine(folder, "JALNOTIA_OPENING_TAG.rfa"), out family);
                    // The false argument means the tag is placed without a leader.
                    return IndependentTag.Create(M.Doc, family.GetFamilySymbolIds().First(), M.View.Id, new Reference(opening),
                        false, TagOrientation.Horizontal, head);
                });
            }

            /// <summary>Crops the view to x from -1 m to 8 m with its annotation crop on, cutting off the wall's end.</summary>
            internal void Crop()
            {
                M.Edit(() =>
                {
                    // The crop ends at x 8000 mm, short of the wall's end at 9000, so ToSecond,
                    // which spans 7000 to 9000, runs past it.
                    M.View.CropBox = new BoundingBoxXYZ { Min = P(-1000, -4000, -1000), Max = P(8000, 4000, 1000) };
                    M.View.CropBoxActive = true;
                    // Setting 1 turns the annotation crop on, so annotations are clipped by the
                    // crop as well.
                    M.View.get_Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE).Set(1);
                });
            }
        }

        /// <summary>
        /// Joins the stable reference strings, the value in mm and the origin's x. Origin y is left
        /// out, so a perpendicular move passes unnoticed, while any change to what is measured, or
        /// a shift along x, does not.
        /// </summary>
        private static string Measured(Dimension dimension)
        {
            return string.Join(",", dimension.References.Cast<Reference>().Select(r => r.ConvertToStableRepresentation(dimension.Document)))
                + " " + Math.Round(dimension.Value.Value / Mm, 6) + " " + Math.Round(dimension.Origin.X / Mm, 6);
        }

        [Fact]
        public void ArrangeDimensions_MovesADimensionClearOfATag_AndKeepsAndReportsOneOutsideTheCrop()
        {
            var scene = new Scene();
            // The tag head at x 1250 is the midpoint of ToFirst's 0 to 2500 span, where its value
            // text sits.
            scene.Tag(scene.First, P(1250, -800, 0));
            scene.Crop();
            var first = Measured(scene.ToFirst);
            var second = Measured(scene.ToSecond);

            string message = "";
            // Run takes its message by ref, in the same way as an external command.
            var result = JalnotiaArrangeDimensionsCommand.Run(scene.M.Data, ref message);

            // Single also asserts that exactly one dialog was shown.
            var report = TaskDialog.TakeShown().Single();
            Assert.Equal(Result.Succeeded, result);
            Assert.Equal("Dimension arrangement completed.", report.MainInstruction);
            Assert.Contains("Arranged: 1\nNeed arrangement: 1\nSkipped or protected: 0", report.MainContent);
            Assert.EndsWith(scene.ToSecond.Id.Value + ": Dimension text is outside the annotation crop.", report.ExpandedContent);
            // The measured strings must match the ones taken before the run, so arranging only
            // moved the dimensions perpendicular to their lines.
            Assert.Equal(first, Measured(scene.ToFirst));
            Assert.Equal(second, Measured(scene.ToSecond));
            // The tag sits on the first value; 5 paper mm (0.5 m at 1:100) towards the wall the line
            // would cross it, 5 mm away everything is clear.
            Assert.Equal(-1500, scene.ToFirst.Origin.Y / Mm, 6);
            // ToSecond is reported as outside the crop but keeps its original line at -1000 mm.
            Assert.Equal(-1000, scene.ToSecond.Origin.Y / Mm, 6);
        }

        [Fact]
        public void Arrange_DoesNotMoveAValueOntoATextNote()
        {
            var scene = new Scene();
            // Without the note, the tag alone would send the first value to -1500 mm, as in the
            // previous test.
            scene.Tag(scene.First, P(1250, -800, 0));
            // The note covers 900..1700 x -1575..-1200 mm, where the tag would push the first value.
            scene.M.Edit(() => TextNote.Create(scene.M.Doc, scene.M.View.Id, P(900, -1200, 0), "NOTE",
                scene.M.Doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType)));

            // Only ToFirst is passed, so ToSecond is neither moved nor counted.
            var result = JalnotiaDimensionArrangement.Arrange(scene.M.Doc, scene.M.View, new List<ElementId> { scene.ToFirst.Id }, null, null);

            // Not 5 paper mm down onto the note, but 10.
            Assert.Equal(1, result.Arranged);
            // 10 paper mm at 1:100 is 1000 mm, which takes the line from -1000 to -2000.
            Assert.Equal(-2000, scene.ToFirst.Origin.Y / Mm, 6);
        }

        [Fact]
        public void Arrange_UndoesItsMovesWhenCancelled_AndLeavesAPinnedDimensionAsProtected()
        {
            var scene = new Scene();
            scene.Tag(scene.First, P(1250, -800, 0));
            var ids = new List<ElementId> { scene.ToFirst.Id, scene.ToSecond.Id };

            // Esc is pressed once the first dimension has been moved.
            var cancelled = JalnotiaDimensionArrangement.Arrange(scene.M.Doc, scene.M.View, ids, () =>
            {
                // The callback throws as soon as ToFirst has left y = -1000, that is, right after
                // the first move.
                if (Math.Abs(scene.ToFirst.Origin.Y / Mm + 1000) > 1e-6) throw new OperationCanceledException();
            }, null);

            Assert.True(cancelled.Cancelled);
            // After the cancel, both dimensions still count as needing arrangement.
            Assert.Equal(new[] { 0, 2, 0 }, new[] { cancelled.Arranged, cancelled.NeedsArrangement, cancelled.Skipped });
            // ToFirst is back at -1000, so the move made before the cancel was undone.
            Assert.Equal(-1000, scene.ToFirst.Origin.Y / Mm, 6);

            scene.M.Edit(() => scene.ToSecond.Pinned = true);
            var arranged = JalnotiaDimensionArrangement.Arrange(scene.M.Doc, scene.M.View, ids, null, null);

            // Once ToSecond is pinned, it counts as skipped, while ToFirst is arranged.
            Assert.Equal(new[] { 1, 0, 1 }, new[] { arranged.Arranged, arranged.NeedsArrangement, arranged.Skipped });
            // DimensionIds keeps the order of the input list.
            Assert.Equal(ids, arranged.DimensionIds);
            Assert.Equal(scene.ToSecond.Id.Value + ": Pinned, grouped or borrowed dimensions are protected.", arranged.Issues.Single());
            Assert.Equal(-1500, scene.ToFirst.Origin.Y / Mm, 6);
        }

        [Fact]
        public void ConsolidateExisting_KeepsCustomisedPinnedAndOverriddenSinglesWithTheirReasons()
        {
            var scene = new Scene();
            // A third dimension to the first opening, measured from the wall's end face.
            var overridden = scene.Dimension(scene.First, new XYZ(1, 0, 0));
            scene.M.Edit(() =>
            {
                // The value override customises the text, the pin constrains ToSecond, and the
                // per-element override gives the third dimension red lines.
                scene.ToFirst.ValueOverride = "EQ";
                scene.ToSecond.Pinned = true;
                scene.M.View.SetElementOverrides(overridden.Id, new OverrideGraphicSettings().SetProjectionLineColor(new Color(255, 0, 0)));
            });
            var ids = new List<ElementId> { scene.ToFirst.Id, scene.ToSecond.Id, overridden.Id };

            var result = JalnotiaOpeningDimensionsCommand.ConsolidateExisting(scene.M.Doc, scene.M.View, ids, null, null);

            // Each dimension gets one issue, in input order. The pinned one is reported as
            // unavailable or constrained, not as pinned.
            Assert.Equal(new[]
            {
                scene.ToFirst.Id.Value + ": Customized dimension text was retained.",
                scene.ToSecond.Id.Value + ": The source dimension is unavailable or constrained.",
                overridden.Id.Value + ": Per-element dimension graphic overrides were retained.",
            }, result.Issues);
            Assert.Equal(new[] { 0, 3 }, new[] { result.Chains, result.Skipped });
            Assert.Equal(ids, result.DimensionIds);
            // None of the three dimensions is deleted; each one stays in the document.
            Assert.All(ids, id => Assert.NotNull(scene.M.Doc.GetElement(id)));
        }

        [Fact]
        public void AutomaticDimensions_AfterTheWindow_ReadsTheChosenStyleAgain_AndStopsWhenItIsGone()
        {
            var scene = new Scene();
            var committed = false;
            JalnotiaPhysicalOpeningHosts hosts = null;
            // InvalidElementId stands for a dimension style that does not resolve to any element.
            var options = new JalnotiaDimensionOptions { DimensionTypeId = ElementId.InvalidElementId, OffsetMm = 8 };

            var result = JalnotiaOpeningDimensionsCommand.Create(scene.M.UiApp.ActiveUIDocument,
                new List<Element> { scene.First, scene.Second }, new HashSet<long>(), options,
                new JalnotiaOpeningDimensionsCommand.Operation(null, null), ref committed, ref hosts);

            // The command cancels, shows the message, and leaves committed false.
            Assert.Equal(Result.Cancelled, result);
            Assert.Equal("The dimension style is unavailable.", TaskDialog.TakeShown().Single().Text);
            Assert.False(committed);
            // Only the two dimensions built by the Scene exist, so nothing was created.
            Assert.Equal(2, new FilteredElementCollector(scene.M.Doc).OfClass(typeof(Dimension)).Count());
        }
    }
}
