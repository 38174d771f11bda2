/*
 * Tests the command that builds JALNOTIA review views from the active view, and the split of
 * openings into separate views by host class. Run queues dialog answers and runs
 * CreateJalnotiaReviewViewCommand, after which model.View is the view the command made active.
 * Shown lists the non-type elements a view displays. Walls are made from named wall types, so
 * openings can be hosted and the split can classify them by type.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;
using static JALNOTIA.Tests.TestModel;

namespace JALNOTIA.Tests
{
    public class ReviewViewTests
    {
        private static Wall WallOfType(TestModel model, string typeName, double x)
        {
            return model.Edit(() =>
            {
                // Reuses a wall type of that name, or duplicates one under that name.
                var type = model.Elements<WallType>().FirstOrDefault(t => t.Name == typeName)
                    ?? (WallType)model.Of<WallType>().Duplicate(typeName);
                // Builds a 2000 mm wall running along Y at the given x, 3000 mm high, with zero
                // offset.
                return Wall.Create(model.Doc, Line.CreateBound(P(x, -1000, 0), P(x, 1000, 0)), type.Id, model.Of<Level>().Id, 3000 * Mm, 0, false, false);
            });
        }

        private static List<Element> Shown(TestModel model, View view)
        {
            // Passing the view's id limits the collector to elements visible in that view.
            return new FilteredElementCollector(model.Doc, view.Id).WhereElementIsNotElementType().ToList();
        }

        private static string Run(TestModel model, params TaskDialogResult[] answers)
        {
            foreach (var answer in answers) TaskDialog.QueueAnswer(answer);
            string text;
            model.Run(new CreateJalnotiaReviewViewCommand(), out text);
            return text;
        }

        [Fact]
        public void CleanAndContextReviews_CopyTheViewUnderTheirTemplate_AndASecondCleanReviewReusesIt()
        {
            var model = new TestModel();
            var source = model.View;
            var wall = WallOfType(model, "Generic - 200mm", 0);
            var opening = model.GenericOpening(P(0, 0, 1000), wall);

            // CommandLink1 asks for a Clean Review; on the first run its template has to be
            // created.
            Assert.Contains("Template: JALNOTIA - Openings Clean Review (created)", Run(model, TaskDialogResult.CommandLink1));
            var clean = model.View;
            Assert.NotEqual(source.Id, clean.Id);
            Assert.Equal(source.Name + " - JALNOTIA Clean Review", clean.Name);
            // The clean review shows only the opening, not its host wall.
            Assert.Equal(new[] { opening.Id }, Shown(model, clean).Select(x => x.Id));

            // Returns to the source view, so the next copy is made from it and not from the review
            // just created.
            model.UiApp.ActiveUIDocument.ActiveView = source;
            Assert.Contains("Template: JALNOTIA - Openings Context Review (created)", Run(model, TaskDialogResult.CommandLink2));
            // The context review keeps the host wall visible.
            Assert.Contains(wall.Id, Shown(model, model.View).Select(x => x.Id));

            model.UiApp.ActiveUIDocument.ActiveView = source;
            Assert.Contains("Template: JALNOTIA - Openings Clean Review (reused)", Run(model, TaskDialogResult.CommandLink1));
            // The name clash with the first clean review adds the (2) suffix, and the existing
            // template is reused.
            Assert.Equal(source.Name + " - JALNOTIA Clean Review (2)", model.View.Name);
            Assert.Equal(clean.ViewTemplateId, model.View.ViewTemplateId);
            // Three runs leave only two templates, and the source view still shows both the wall
            // and the opening.
            Assert.Equal(2, model.Elements<View>().Count(v => v.IsTemplate));
            Assert.Equal(2, Shown(model, source).Count);
        }

        [Fact]
        public void OpeningViewsChoice_GoesThroughTheLicenceCheck()
        {
            var model = new TestModel();
            model.GenericOpening(P(0, 0, 1000));
            var views = model.Elements<View>().Count;

            // Two answers are queued for the dialogs on the opening-views path.
            var text = Run(model, TaskDialogResult.CommandLink3, TaskDialogResult.CommandLink3);

            Assert.Contains("JALNOTIA - Split Opening Views\nSign in to JALNOTIA and activate a license.", text);
            // A failed licence check creates no view.
            Assert.Equal(views, model.Elements<View>().Count);
        }

        [Fact]
        public void OpeningViews_BehindTheMappingWindow_SplitOpeningsAndTheirTagsByHostClass_KeepingUnmappedOnesForReview()
        {
            var model = new TestModel();
            var block = model.GenericOpening(P(0, 0, 1000), WallOfType(model, "Block 200", 0));
            var concrete = model.GenericOpening(P(2000, 0, 1000), WallOfType(model, "Concrete 250", 2000));
            var unmapped = model.GenericOpening(P(4000, 0, 1000), WallOfType(model, "Unmapped", 4000));
            var folder = Path.Combine(Path.GetDirectoryName(typeof(PlaceTagsCommand).Assembly.Location), "Families");
            // Loads the three tag families from the Families folder beside the assembly, so
            // PlaceTagsCommand can tag the openings.
            model.Edit(() =>
            {
                foreach (var name in new[] { "JALNOTIA_PIPE_TAG", "JALNOTIA_DUCT_TAG", "JALNOTIA_OPENING_TAG" })
                { Family family; model.Doc.LoadFamily(Path.Combine(folder, name + ".rfa"), out family); }
            });
            string text;
            model.Run(new PlaceTagsCommand(), out text);
            var source = model.View;
            var openings = OpeningHostViewCollector.Collect(model.Doc, source);
            var walls = Shown(model, source).Where(x => x is Wall).ToList();
            // Keys are "active:" plus the wall type's UniqueId; Unmapped has no entry, so its
            // opening must land in the review view.
            var mappings = new Dictionary<string, string>
            {
                { "active:" + model.Elements<WallType>().Single(t => t.Name == "Block 200").UniqueId, "BlockWall" },
                { "active:" + model.Elements<WallType>().Single(t => t.Name == "Concrete 250").UniqueId, "ConcreteWall" }
            };

            // Answers the dialog Split shows before it creates views.
            TaskDialog.QueueAnswer(TaskDialogResult.Yes);
            Assert.Equal(Result.Succeeded, OpeningHostViewsCommand.Split(model.Doc, source, openings, walls, new List<RevitLinkInstance>(),
                OpeningHostViewMode.Both, mappings, new HashSet<long>(), new HashSet<long>()));

            // Split views are named after the source, then " – " (3 characters), then a suffix;
            // Substring strips that prefix to key the dictionary.
            var views = model.Elements<View>().Where(v => v.Name.StartsWith(source.Name + " – ")).ToDictionary(v => v.Name.Substring(source.Name.Length + 3));
            System.Func<string, IEnumerable<ElementId>> openingsIn = name => OpeningHostViewCollector.Collect(model.Doc, views[name]).Select(x => x.Id);
            // BlockWall goes to the architectural view and ConcreteWall to the structural one.
            Assert.Equal(new[] { block.Id }, openingsIn("JALNOTIA Architectural Openings"));
            Assert.Equal(new[] { concrete.Id }, openingsIn("JALNOTIA Structural Openings"));
            Assert.Equal(new[] { unmapped.Id }, openingsIn("JALNOTIA Review"));
            // Splitting leaves all three openings in the source view.
            Assert.Equal(3, OpeningHostViewCollector.Collect(model.Doc, source).Count);
            var structuralTags = Shown(model, views["JALNOTIA Structural Openings"]).OfType<IndependentTag>().ToList();
            // Each split view carries only the tags of its own openings.
            Assert.Equal(new[] { concrete.Id }, structuralTags.Select(t => t.GetTaggedLocalElementIds().Single()));
            Assert.True(views["JALNOTIA Structural Openings"].GetCategoryHidden(new ElementId(BuiltInCategory.OST_Furniture)));
            // Split stores the mappings in the document; sorted, the first value is BlockWall.
            Assert.Equal("BlockWall", OpeningHostClassificationService.LoadMappings(model.Doc).Values.OrderBy(x => x).First());
        }
    }
}
