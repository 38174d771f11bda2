/*
 * Runs Place Tags and Arrange View on a `TestModel` project and checks both their dialog text and
 * the resulting tag geometry. Each test loads the tag families from the add-in's Families folder
 * and creates pipe, duct and generic openings. Some tests also crop the view or pre-tag openings
 * before running the command. `State` flattens every tag property Arrange View may change into one
 * string. Snapshots taken before and after then prove which tags were left alone. Arrange View
 * runs through `Arrange`, which queues a Yes answer for the confirmation dialog. The last test
 * registers a throwing updater so the arrangement's commit fails, then checks that every tag is
 * rolled back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;
using static JALNOTIA.Tests.TestModel;

namespace JALNOTIA.Tests
{
    public class TagsTests
    {
        /// <summary>
        /// The order matches `ThreeOpenings` (pipe, duct, generic), which lets `Tag` pick by index
        /// and lets the family assertion compare the array directly.
        /// </summary>
        private static readonly string[] Families = { "JALNOTIA_PIPE_TAG", "JALNOTIA_DUCT_TAG", "JALNOTIA_OPENING_TAG" };

        /// <summary>Loads the shipped tag families, as Project Setup does.</summary>
        private static void LoadTagFamilies(TestModel model, params string[] names)
        {
            // Families are read from a Families folder next to the assembly that holds
            // `PlaceTagsCommand`.
            var folder = Path.Combine(Path.GetDirectoryName(typeof(PlaceTagsCommand).Assembly.Location), "Families");
            model.Edit(() => { foreach (var name in names) { Family family; model.Doc.LoadFamily(Path.Combine(folder, name + ".rfa"), out family); } });
        }

        /// <summary>A pipe marker, a duct marker and a generic-model opening, a step apart along x.</summary>
        private static Element[] ThreeOpenings(TestModel model, double step = 1000)
        {
            // The pipe and duct are 200 mm long along y, centred on x = 0 and x = step; the
            // generic opening sits at 2 x step. All are at z 1000 mm.
            return new Element[]
            {
                model.Pipe(P(0, -100, 1000), P(0, 100, 1000)),
                model.Duct(P(step, -100, 1000), P(step, 100, 1000)),
                model.GenericOpening(P(2 * step, 0, 1000))
            };
        }

        private static List<IndependentTag> Tags(TestModel model)
        {
            // The view ID restricts the collector to tags owned by the active view.
            return new FilteredElementCollector(model.Doc, model.View.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>().ToList();
        }

        private static IndependentTag TagOf(TestModel model, Element opening)
        {
            // `Single` throws when an opening has no tag or more than one, so each lookup also
            // asserts exactly one tag per opening.
            return Tags(model).Single(t => t.GetTaggedLocalElementIds().Single() == opening.Id);
        }

        private static string FamilyOf(TestModel model, IndependentTag tag)
        {
            return ((FamilySymbol)model.Doc.GetElement(tag.GetTypeId())).Family.Name;
        }

        /// <summary>Tags an opening with its kind's family at a head point, with an attached leader.</summary>
        private static IndependentTag Tag(TestModel model, Element opening, XYZ head, XYZ elbow = null)
        {
            var family = opening is Autodesk.Revit.DB.Plumbing.Pipe ? Families[0] : opening is Autodesk.Revit.DB.Mechanical.Duct ? Families[1] : Families[2];
            var symbol = model.Elements<FamilySymbol>().Single(s => s.Family.Name == family);
            return model.Edit(() =>
            {
                // The `true` argument adds a leader, which Arrange View and the assertions rely
                // on.
                var tag = IndependentTag.Create(model.Doc, symbol.Id, model.View.Id, new Reference(opening), true, TagOrientation.Horizontal, head);
                // The elbow is set on the first tagged reference, the only one these tags have.
                if (elbow != null) tag.SetLeaderElbow(tag.GetTaggedReferences()[0], elbow);
                return tag;
            });
        }

        /// <summary>Crops the view to a rectangle and turns its annotation crop on.</summary>
        private static void Crop(TestModel model, XYZ min, XYZ max)
        {
            model.Edit(() =>
            {
                model.View.CropBox = new BoundingBoxXYZ { Min = min, Max = max };
                model.View.CropBoxActive = true;
                // Annotation crop must be on for the tests that check tag boxes against the
                // annotation crop shape.
                model.View.get_Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE).Set(1);
            });
        }

        /// <summary>Everything about a tag that Arrange View may change.</summary>
        private static string State(IndependentTag tag)
        {
            var r = tag.GetTaggedReferences()[0];
            // A missing leader end or elbow is passed as null, which `string.Join` writes as
            // empty. Two states compare equal only when position, leader, orientation and pinning
            // all match.
            return string.Join(" ", tag.TagHeadPosition, tag.HasLeader, tag.LeaderEndCondition, tag.HasLeader ? tag.GetLeaderEnd(r) : null,
                tag.HasLeaderElbow(r) ? tag.GetLeaderElbow(r) : null, tag.TagOrientation, tag.Pinned);
        }

        private static Result PlaceTags(TestModel model, out string text) { return model.Run(new PlaceTagsCommand(), out text); }

        [Fact]
        public void PlaceTags_TagsEveryOpeningWithItsKindsFamily_WithALeaderAndAHeadClearOfTheOtherTags()
        {
            var model = new TestModel();
            LoadTagFamilies(model, Families);
            var openings = ThreeOpenings(model);

            string text;
            Assert.Equal(Result.Succeeded, PlaceTags(model, out text));

            // Lines in the report are separated by "\n", and all five counters are checked
            // together.
            Assert.Contains("Created: 3\nAlready tagged: 0\nFailed: 0\nCreated for manual layout: 0\nStill without a tag: 0", text);
            Assert.Equal(Families, openings.Select(o => FamilyOf(model, TagOf(model, o))));
            var tags = openings.Select(o => TagOf(model, o)).ToList();
            Assert.All(tags, t => Assert.True(t.HasLeader && t.LeaderEndCondition == LeaderEndCondition.Attached));
            // Place Tags keeps heads 40 x 12 paper mm apart (1:100).
            foreach (var a in tags)
                foreach (var b in tags.Where(b => b != a))
                {
                    // The difference is in feet; dividing by 100 x Mm converts it to paper
                    // millimetres at 1:100. For example, 4000 mm apart in the model gives 40 paper
                    // mm.
                    var d = (a.TagHeadPosition - b.TagHeadPosition) / (100 * Mm);
                    // The heads count as clear when they are at least 40 paper mm apart in x or 12
                    // in y, not necessarily both.
                    Assert.True(Math.Abs(d.X) >= 40 - 1e-6 || Math.Abs(d.Y) >= 12 - 1e-6, a.Id + " and " + b.Id + " overlap");
                }
        }

        [Fact]
        public void PlaceTags_LeavesAnOpeningAlreadyTaggedInTheView_AndTagsTheOthersAroundItsTag()
        {
            var model = new TestModel();
            LoadTagFamilies(model, Families);
            var openings = ThreeOpenings(model);
            // The duct is pre-tagged with its head 2 m above it. That tag must survive unchanged
            // while the other two are placed around it.
            var existing = Tag(model, openings[1], P(1000, 2000, 1000));

            string text;
            Assert.Equal(Result.Succeeded, PlaceTags(model, out text));

            Assert.Contains("Created: 2\nAlready tagged: 1\nFailed: 0\nCreated for manual layout: 0", text);
            Assert.Equal(3, Tags(model).Count);
            Assert.Same(existing, TagOf(model, openings[1]));
            // The coordinates are compared as text to confirm the existing head did not move at
            // all.
            Assert.Equal(P(1000, 2000, 1000).ToString(), existing.TagHeadPosition.ToString());
            foreach (var tag in new[] { TagOf(model, openings[0]), TagOf(model, openings[2]) })
            {
                var d = (tag.TagHeadPosition - existing.TagHeadPosition) / (100 * Mm);
                Assert.True(Math.Abs(d.X) >= 40 - 1e-6 || Math.Abs(d.Y) >= 12 - 1e-6);
            }

            // A second run finds all three openings tagged and creates nothing.
            Assert.Equal(Result.Succeeded, PlaceTags(model, out text));
            Assert.Contains("Created: 0\nAlready tagged: 3", text);
            Assert.Equal(3, Tags(model).Count);
        }

        [Fact]
        public void PlaceTags_WithTagFamiliesMissing_NamesThemAndTagsNothing()
        {
            var model = new TestModel();
            // Only the pipe tag family is loaded. The run cancels and creates no tags at all,
            // including for the pipe, whose family is present.
            LoadTagFamilies(model, Families[0]);
            ThreeOpenings(model);

            string text;
            Assert.Equal(Result.Cancelled, PlaceTags(model, out text));

            Assert.Contains("Required JALNOTIA tag families are missing:\n\nJALNOTIA_DUCT_TAG\nJALNOTIA_OPENING_TAG\n", text);
            Assert.Empty(Tags(model));
        }

        private static XYZ Point(Element opening)
        {
            var curve = opening.Location as LocationCurve;
            // Curve-based openings (pipe, duct) use their normalised midpoint; others use their
            // location point.
            return curve != null ? curve.Curve.Evaluate(0.5, true) : ((LocationPoint)opening.Location).Point;
        }

        /// <summary>
        /// A 1:100 plan cropped to 8 x 5.5 m with its annotation crop on, and five openings 2 m apart,
        /// each with a tag whose head sits on it: three free to move, one pinned, one checked out by a
        /// colleague.
        /// </summary>
        private static List<IndependentTag> ArrangeScene(TestModel model)
        {
            LoadTagFamilies(model, Families);
            // Five openings: three at x 0, 2000 and 4000 mm, a generic one at 6000, and a pipe
            // centred at (0, 3000). The crop below spans 8 m by 5.5 m.
            var openings = ThreeOpenings(model, 2000).Concat(new Element[] { model.GenericOpening(P(6000, 0, 1000)), model.Pipe(P(0, 2900, 1000), P(0, 3100, 1000)) });
            Crop(model, P(-1000, -1500, 0), P(7000, 4000, 0));
            var tags = openings.Select(o => Tag(model, o, Point(o))).ToList();
            // Tag 3 is pinned, so Arrange View must skip it.
            model.Edit(() => tags[3].Pinned = true);
            model.Doc.IsWorkshared = true;
            model.App.Username = "colleague";
            // Tag 4 is checked out while the user name is "colleague". After switching back, it
            // belongs to another user and Arrange View must skip it.
            WorksharingUtils.CheckoutElements(model.Doc, new[] { tags[4].Id });
            model.App.Username = "User";
            return tags;
        }

        /// <summary>Runs Arrange View past its licence check with the user's Yes; returns the dialogs' texts.</summary>
        private static Result Arrange(TestModel model, out string text)
        {
            TaskDialog.QueueAnswer(TaskDialogResult.Yes);
            string message = "";
            var result = JalnotiaArrangeTagsService.Arrange(model.Data, ref message, true);
            // Unlike `TestModel.Run`, dialog titles are left out; only the texts, joined by
            // separators, plus the message are returned.
            text = string.Join("\n---\n", TaskDialog.TakeShown().Select(d => d.Text)) + message;
            return result;
        }

        [Fact]
        public void ArrangeView_AfterYes_LeadsEachFreeTagOrthogonallyFromItsOpeningInsideTheCrop_AndLeavesPinnedAndColleaguesTags()
        {
            var model = new TestModel();
            var tags = ArrangeScene(model);
            var before = tags.Select(State).ToList();

            string text;
            // Run as a normal command without a signed-in licence, Arrange View cancels and no tag
            // changes.
            Assert.Equal(Result.Cancelled, model.Run(new ArrangeViewJalnotiaTagsCommand(), out text));
            Assert.Contains("Sign in to JALNOTIA and activate a license.", text);
            Assert.Equal(before, tags.Select(State));

            Assert.Equal(Result.Succeeded, Arrange(model, out text));

            Assert.Contains("Arrange 5 JALNOTIA tags at view scale 1:100?", text);
            // Three free tags moved and the pinned and checked-out ones skipped, matching the
            // per-tag reasons checked next.
            Assert.Contains("Labels repositioned: 3\nProcessed with head position retained: 0\nNo safe placement found: 0\nSkipped (pinned or unsupported): 2", text);
            Assert.Contains(tags[3].Id + ": Pinned", text);
            Assert.Contains(tags[4].Id + ": Owned by another user", text);
            Assert.Contains("One Undo restores the previous arrangement.", text);
            // The pinned and checked-out tags keep their exact prior state.
            Assert.Equal(before.Skip(3), tags.Skip(3).Select(State));
            // The tessellated annotation crop curves give the points whose min/max extents bound
            // each tag box below.
            var crop = model.View.GetCropRegionShapeManager().GetAnnotationCropShape().SelectMany(c => c.Tessellate()).ToList();
            foreach (var tag in tags.Take(3))
            {
                var r = tag.GetTaggedReferences()[0];
                var opening = model.Doc.GetElement(r.ElementId);
                Assert.Equal(LeaderEndCondition.Free, tag.LeaderEndCondition);
                // The leader end is freed from the opening and placed exactly on its location
                // point.
                Assert.True(tag.GetLeaderEnd(r).IsAlmostEqualTo(Point(opening)));
                // Tolerance 1 is in internal units (feet), so the head must have moved at least
                // that far from the opening.
                Assert.False(tag.TagHeadPosition.IsAlmostEqualTo(Point(opening), 1));
                var leader = new[] { tag.GetLeaderEnd(r), tag.HasLeaderElbow(r) ? tag.GetLeaderElbow(r) : null, tag.TagHeadPosition }.Where(p => p != null).ToList();
                // Every leg, from end to elbow to head, must be horizontal or vertical.
                for (int i = 1; i < leader.Count; i++)
                    Assert.True(Math.Abs(leader[i].X - leader[i - 1].X) < 1e-6 || Math.Abs(leader[i].Y - leader[i - 1].Y) < 1e-6, "leg " + i + " of " + tag.Id);
                var box = tag.get_BoundingBox(model.View);
                Assert.True(box.Min.X >= crop.Min(p => p.X) && box.Max.X <= crop.Max(p => p.X) && box.Min.Y >= crop.Min(p => p.Y) && box.Max.Y <= crop.Max(p => p.Y));
            }
        }

        [Fact]
        public void ArrangeView_WithNothingLeftToMove_ChangesNothing()
        {
            var model = new TestModel();
            var tags = ArrangeScene(model);
            string text;
            // The first run arranges the tags; the second must find nothing to change.
            Arrange(model, out text);
            var arranged = tags.Select(State).ToList();

            Assert.Equal(Result.Succeeded, Arrange(model, out text));

            Assert.Contains("Tags changed: 0", text);
            Assert.Contains("Tag positions were preserved.", text);
            Assert.Equal(arranged, tags.Select(State));
        }

        [Fact]
        public void ArrangeView_InACrowdedCrop_ReportsTheTagsItCouldNotPlace_AndLeavesThemAsTheyWere()
        {
            var model = new TestModel();
            LoadTagFamilies(model, Families);
            // Four openings 500 mm apart inside a crop 3.5 m by 0.4 m, which is only 4 paper mm
            // tall at 1:100. This leaves little room for labels.
            var openings = new[] { 0, 500, 1000, 1500 }.Select(x => model.GenericOpening(P(x, 0, 1000))).ToList();
            Crop(model, P(-1000, -200, 0), P(2500, 200, 0));
            // Each tag also gets an elbow 50 mm above its opening, which is part of the state that
            // must survive when a tag stays put.
            var tags = openings.Select(o => Tag(model, o, Point(o), Point(o) + P(0, 50, 0))).ToList();
            var before = tags.Select(State).ToList();

            string text;
            Assert.Equal(Result.Succeeded, Arrange(model, out text));

            // 25 is the length of the "No safe placement found: " prefix, so the rest of the line
            // is the count.
            var unresolved = int.Parse(text.Split('\n').Single(l => l.StartsWith("No safe placement found: ")).Substring(25));
            // The exact count is not pinned down; the test only requires that some, but not all,
            // tags fail.
            Assert.InRange(unresolved, 1, 3);
            Assert.Contains(unresolved + " tag(s) retain their original head and leader", text);
            Assert.Contains("Some tags still need review.\nConsider a copy at 1:25 instead of 1:100", text.Replace("\r", ""));
            // The unresolved tags, and only those, keep their prior state; every placed tag
            // changed.
            Assert.Equal(unresolved, tags.Where((t, i) => State(t) == before[i]).Count());
        }

        /// <summary>
        /// Throws on every call, so any triggering change fails the transaction it runs in.
        /// </summary>
        private sealed class RefusingUpdater : IUpdater
        {
            /// <summary>
            /// Fresh GUIDs keep this updater's ID distinct from any other registered one.
            /// </summary>
            internal static readonly UpdaterId Id = new UpdaterId(new AddInId(Guid.NewGuid()), Guid.NewGuid());
            public void Execute(UpdaterData data) { throw new InvalidOperationException("Another add-in refused the tag change."); }
            public UpdaterId GetUpdaterId() { return Id; }
            public ChangePriority GetChangePriority() { return ChangePriority.Annotations; }
            public string GetUpdaterName() { return "Refuses tag changes"; }
            public string GetAdditionalInformation() { return ""; }
        }

        [Fact]
        public void ArrangeView_WhenTheArrangementFailsToCommit_RollsEveryTagBack()
        {
            var model = new TestModel();
            var tags = ArrangeScene(model);
            var before = tags.Select(State).ToList();
            UpdaterRegistry.RegisterUpdater(new RefusingUpdater(), true);
            string text;
            try
            {
                // The trigger fires on geometry changes to any tag, so moving a tag makes the
                // arrangement's commit fail.
                UpdaterRegistry.AddTrigger(RefusingUpdater.Id, new ElementClassFilter(typeof(IndependentTag)), Element.GetChangeTypeGeometry());
                Assert.Equal(Result.Failed, Arrange(model, out text));
            }
            finally
            {
                // The updater is removed even if the assertion fails, so the throwing trigger does
                // not carry into other tests.
                UpdaterRegistry.UnregisterUpdater(RefusingUpdater.Id);
            }

            Assert.Contains("Tag arrangement failed. Changes were rolled back.\nAnother add-in refused the tag change.", text);
            // After the failed commit, every tag, including the three that would have moved, is
            // back to its prior state.
            Assert.Equal(before, tags.Select(State));
        }
    }
}
