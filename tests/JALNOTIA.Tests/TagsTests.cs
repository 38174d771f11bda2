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
        private static readonly string[] Families = { "JALNOTIA_PIPE_TAG", "JALNOTIA_DUCT_TAG", "JALNOTIA_OPENING_TAG" };

        /// <summary>Loads the shipped tag families, as Project Setup does.</summary>
        private static void LoadTagFamilies(TestModel model, params string[] names)
        {
            var folder = Path.Combine(Path.GetDirectoryName(typeof(PlaceTagsCommand).Assembly.Location), "Families");
            model.Edit(() => { foreach (var name in names) { Family family; model.Doc.LoadFamily(Path.Combine(folder, name + ".rfa"), out family); } });
        }

        /// <summary>A pipe marker, a duct marker and a generic-model opening, 1 m apart on a line.</summary>
        private static Element[] ThreeOpenings(TestModel model, double y = 0)
        {
            return new Element[]
            {
                model.Pipe(P(0, y - 100, 1000), P(0, y + 100, 1000)),
                model.Duct(P(1000, y - 100, 1000), P(1000, y + 100, 1000)),
                model.GenericOpening(P(2000, y, 1000))
            };
        }

        private static List<IndependentTag> Tags(TestModel model)
        {
            return new FilteredElementCollector(model.Doc, model.View.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>().ToList();
        }

        private static IndependentTag TagOf(TestModel model, Element opening)
        {
            return Tags(model).Single(t => t.GetTaggedLocalElementIds().Single() == opening.Id);
        }

        private static string FamilyOf(TestModel model, IndependentTag tag)
        {
            return ((FamilySymbol)model.Doc.GetElement(tag.GetTypeId())).Family.Name;
        }

        /// <summary>Tags an opening with its kind's family, the head right on it, with an attached leader.</summary>
        private static IndependentTag Tag(TestModel model, Element opening, XYZ head, XYZ elbow = null)
        {
            var family = opening is Autodesk.Revit.DB.Plumbing.Pipe ? Families[0] : opening is Autodesk.Revit.DB.Mechanical.Duct ? Families[1] : Families[2];
            var symbol = model.Elements<FamilySymbol>().Single(s => s.Family.Name == family);
            return model.Edit(() =>
            {
                var tag = IndependentTag.Create(model.Doc, symbol.Id, model.View.Id, new Reference(opening), true, TagOrientation.Horizontal, head);
                if (elbow != null) tag.SetLeaderElbow(tag.GetTaggedReferences()[0], elbow);
                return tag;
            });
        }

        /// <summary>Everything about a tag that Arrange View may change.</summary>
        private static string State(IndependentTag tag)
        {
            var r = tag.GetTaggedReferences()[0];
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

            Assert.Contains("Created: 3\nAlready tagged: 0\nFailed: 0\nCreated for manual layout: 0\nStill without a tag: 0", text);
            Assert.Equal(Families, openings.Select(o => FamilyOf(model, TagOf(model, o))));
            var tags = openings.Select(o => TagOf(model, o)).ToList();
            Assert.All(tags, t => Assert.True(t.HasLeader && t.LeaderEndCondition == LeaderEndCondition.Attached));
            // Place Tags keeps heads 40 x 12 paper mm apart (1:100).
            foreach (var a in tags)
                foreach (var b in tags.Where(b => b != a))
                {
                    var d = (a.TagHeadPosition - b.TagHeadPosition) / (100 * Mm);
                    Assert.True(Math.Abs(d.X) >= 40 - 1e-6 || Math.Abs(d.Y) >= 12 - 1e-6, a.Id + " and " + b.Id + " overlap");
                }
        }

        [Fact]
        public void PlaceTags_LeavesAnOpeningAlreadyTaggedInTheView_AndTagsTheOthersAroundItsTag()
        {
            var model = new TestModel();
            LoadTagFamilies(model, Families);
            var openings = ThreeOpenings(model);
            var existing = Tag(model, openings[1], P(1000, 2000, 1000));

            string text;
            Assert.Equal(Result.Succeeded, PlaceTags(model, out text));

            Assert.Contains("Created: 2\nAlready tagged: 1\nFailed: 0\nCreated for manual layout: 0", text);
            Assert.Equal(3, Tags(model).Count);
            Assert.Same(existing, TagOf(model, openings[1]));
            Assert.Equal(P(1000, 2000, 1000).ToString(), existing.TagHeadPosition.ToString());
            foreach (var tag in new[] { TagOf(model, openings[0]), TagOf(model, openings[2]) })
            {
                var d = (tag.TagHeadPosition - existing.TagHeadPosition) / (100 * Mm);
                Assert.True(Math.Abs(d.X) >= 40 - 1e-6 || Math.Abs(d.Y) >= 12 - 1e-6);
            }

            Assert.Equal(Result.Succeeded, PlaceTags(model, out text));
            Assert.Contains("Created: 0\nAlready tagged: 3", text);
            Assert.Equal(3, Tags(model).Count);
        }

        [Fact]
        public void PlaceTags_WithTagFamiliesMissing_NamesThemAndTagsNothing()
        {
            var model = new TestModel();
            LoadTagFamilies(model, Families[0]);
            ThreeOpenings(model);

            string text;
            Assert.Equal(Result.Cancelled, PlaceTags(model, out text));

            Assert.Contains("Required JALNOTIA tag families are missing:\n\nJALNOTIA_DUCT_TAG\nJALNOTIA_OPENING_TAG\n", text);
            Assert.Empty(Tags(model));
        }
    }
}
