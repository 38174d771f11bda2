/*
 * Tests Create Openings on a host model that links a separate MEP model, checking where markers
 * go, how big they are and what they record. Crossings builds the host with its own pipe and duct,
 * a crop box and a Related Discipline parameter bound to pipes and ducts. It then links the MEP
 * model shifted along X, maps the link to a discipline, and runs the command's scope, model-choice
 * and creation steps directly with the window's defaults. Create answers Yes to the preview and
 * returns the text of every dialog shown plus the command's message. Markers are found again
 * through the source key each one keeps, which ends in the linked element's UniqueId.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Xunit;
using static JALNOTIA.Tests.TestModel;

namespace JALNOTIA.Tests
{
    /// <summary>A host project with walls/floors and linked MEP models, run through Create Openings after its window.</summary>
    internal static class Crossings
    {
        /// <summary>The host, with manual Pipe/Duct templates far off, a crop and a bound Related Discipline.</summary>
        internal static TestModel Host(TestModel mep)
        {
            // The host's own pipe and duct sit at x 20000 and 21000, far outside the crop box set
            // below, which reaches x 8000.
            var host = new TestModel(mep.App);
            host.Pipe(P(20000, 0, 1000), P(20000, 1000, 1000));
            host.Duct(P(21000, 0, 1000), P(21000, 1000, 1000));
            host.Edit(() => host.View.CropBox = new BoundingBoxXYZ { Min = P(-1000, -2000, 0), Max = P(8000, 4000, 1000) });
            // The shared parameter file is needed only while the parameter is defined and bound,
            // so it is a temporary file deleted once the binding is in.
            var path = Path.GetTempFileName();
            host.App.SharedParametersFilename = path;
            var definition = host.App.OpenSharedParameterFile().Groups.Create("Tests").Definitions
                .Create(new ExternalDefinitionCreationOptions("Related Discipline", SpecTypeId.String.Text));
            // The parameter is bound as an instance parameter to pipes and ducts, the categories
            // the markers in these tests are created in.
            var categories = host.App.Create.NewCategorySet();
            categories.Insert(Category.GetCategory(host.Doc, BuiltInCategory.OST_PipeCurves));
            categories.Insert(Category.GetCategory(host.Doc, BuiltInCategory.OST_DuctCurves));
            host.Edit(() => host.Doc.ParameterBindings.Insert(definition, host.App.Create.NewInstanceBinding(categories), GroupTypeId.IdentityData));
            File.Delete(path);
            return host;
        }

        /// <summary>Links the MEP model 1 m along X, so its content lies 1 m further along in the host.</summary>
        internal static RevitLinkInstance Link(TestModel host, TestModel mep)
        {
            return host.Edit(() =>
            {
                var link = RevitLinkInstance.Create(host.Doc, RevitLinkType.Create(host.Doc, mep.Doc).Id);
                // A pipe at x 0 in the MEP model lies at x 1000 in the host.
                ElementTransformUtils.MoveElement(host.Doc, link.Id, P(1000, 0, 0));
                return link;
            });
        }

        /// <summary>
        /// The key is the UniqueId of the link's type element, as held in the link instance's
        /// document.
        /// </summary>
        internal static string ModelKey(RevitLinkInstance link) { return link.Document.GetElement(link.GetTypeId()).UniqueId; }

        internal static void Map(TestModel host, params (RevitLinkInstance Link, string Discipline)[] mappings)
        {
            // Saves one entry per mapping, keyed by the link key. Two mappings of the same link
            // type would make ToDictionary throw.
            host.Edit(() => ModelDisciplineService.SaveMappings(host.Doc, mappings.ToDictionary(m => ModelKey(m.Link), m => m.Discipline)));
        }

        internal static Wall Wall(TestModel model, double y)
        {
            // Builds a wall along X from 0 to 6000 at the given y, 3000 high, with zero offset,
            // not flipped and not structural.
            return model.Edit(() => Autodesk.Revit.DB.Wall.Create(model.Doc, Line.CreateBound(P(0, y, 0), P(6000, y, 0)),
                model.Of<WallType>().Id, model.Of<Level>().Id, 3000 * Mm, 0, false, false));
        }

        /// <summary>Create Openings with the window's defaults, answering Yes to its preview.</summary>
        internal static Result Create(TestModel host, out string text)
        {
            PlacePenetrationRequestsCommand.ScanScope scope;
            string error, message = "";
            // Scope creation must succeed, otherwise the assert shows its error.
            Assert.True(PlacePenetrationRequestsCommand.TryCreateScope(host.Doc, host.View, out scope, out error), error);
            var choices = PlacePenetrationRequestsCommand.GetModelChoices(host.Doc, host.View);
            // Queued before the call so the preview dialog receives Yes and the openings are
            // placed.
            TaskDialog.QueueAnswer(TaskDialogResult.Yes);
            var result = PlacePenetrationRequestsCommand.CreateOpenings(host.Data, ref message, host.Doc, host.View, scope, choices,
                OpeningCreationOptions.Defaults(choices));
            // The dialog texts are joined with a separator line, then the command's message is
            // appended.
            text = string.Join("\n---\n", TaskDialog.TakeShown().Select(d => d.Text)) + message;
            return result;
        }

        internal static MEPCurve Marker(TestModel host, Element source)
        {
            // Source keys end with a colon and the linked element's UniqueId, as the comment value
            // checked in the first test shows. Single throws unless exactly one marker matches.
            return host.Elements<MEPCurve>().Single(e => ModelDisciplineService.GetSourceKey(e).EndsWith(":" + source.UniqueId));
        }

        internal static double SizeMm(Element e, BuiltInParameter size) { return e.get_Parameter(size).AsDouble() / Mm; }

        /// <summary>The marker's axis runs between the two points (either way round).</summary>
        internal static void AssertAxis(Element marker, XYZ a, XYZ b)
        {
            var curve = ((LocationCurve)marker.Location).Curve;
            // Sorting the two ends by their distance to a lets the curve run either way.
            var ends = new[] { curve.GetEndPoint(0), curve.GetEndPoint(1) }.OrderBy(p => p.DistanceTo(a)).ToList();
            Assert.True(ends[0].IsAlmostEqualTo(a, 1e-6) && ends[1].IsAlmostEqualTo(b, 1e-6), ends[0] + " - " + ends[1]);
        }
    }

    public class CreateOpeningsTests
    {
        [Fact]
        public void CreateOpenings_PlacesSizedMarkersWhereLinkedSystemsCrossWallsAndStructuralFloors()
        {
            var mep = new TestModel();
            // The pipe, duct, tray and conduit run along Y at x 0 to 3000. Each crosses the wall
            // at y 0 and stops at 500, short of the floor, which starts at y 1000.
            var pipe = mep.Pipe(P(0, -1000, 1500), P(0, 500, 1500));
            mep.Edit(() => PipeInsulation.Create(mep.Doc, pipe.Id, mep.Of<PipeInsulationType>().Id, 25 * Mm));
            var duct = mep.Duct(P(1000, -1000, 1500), P(1000, 500, 1500));
            var tray = mep.Edit(() => CableTray.Create(mep.Doc, mep.Of<CableTrayType>().Id, P(2000, -1000, 1500), P(2000, 500, 1500), mep.Of<Level>().Id));
            var conduit = mep.Edit(() => Conduit.Create(mep.Doc, mep.Of<ConduitType>().Id, P(3000, -1000, 1500), P(3000, 500, 1500), mep.Of<Level>().Id));
            // The riser stands at x 4000, y 2000, inside the floor's outline, and rises from -1000
            // to 1000 through it.
            var riser = mep.Pipe(P(4000, 2000, -1000), P(4000, 2000, 1000));
            var host = Crossings.Host(mep);
            var wall = Crossings.Wall(host, 0);
            var floor = host.Edit(() =>
            {
                var loop = new CurveLoop();
                var corners = new[] { P(0, 1000, 0), P(6000, 1000, 0), P(6000, 3000, 0), P(0, 3000, 0) };
                for (int i = 0; i < 4; i++) loop.Append(Line.CreateBound(corners[i], corners[(i + 1) % 4]));
                var f = Floor.Create(host.Doc, new[] { loop }, host.Of<FloorType>().Id, host.Of<Level>().Id);
                // The floor is marked structural, the kind of floor the test name says receives
                // openings.
                f.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL).Set(1);
                return f;
            });
            var link = Crossings.Link(host, mep);
            Crossings.Map(host, (link, "Plumbing"));

            string text;
            Assert.Equal(Result.Succeeded, Crossings.Create(host, out text));

            // Five requests: four for the wall crossings and one for the riser through the floor.
            Assert.Contains("Place 5, update 0, remove 0 duplicate auto openings?", text);
            Assert.Contains("Placed: 5\nUpdated: 0", text);
            Assert.Contains("Related Discipline:\nAssigned: 5", text);
            // Pipe: outer 110 mm + 2 x 25 mm insulation + 50.8 mm; 200 mm wall + 50 mm each side.
            var opening = Crossings.Marker(host, pipe);
            Assert.IsType<Pipe>(opening);
            // 110 + 2 x 25 + 50.8 = 210.8.
            Assert.Equal(210.8, Crossings.SizeMm(opening, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM), 6);
            // Once linked, the pipe lies at x 1000. The 200 mm wall centred on y 0 has faces at
            // -100 and 100, and 50 beyond each gives -150 to 150.
            Crossings.AssertAxis(opening, P(1000, -150, 1500), P(1000, 150, 1500));
            // The comment holds the marker tag, the saved host key and the source key, which is
            // the link instance's UniqueId followed by the element's.
            Assert.Equal("JALNOTIA_AUTO_OPENING|ACTIVE:" + wall.UniqueId + "|" + link.UniqueId + ":" + pipe.UniqueId,
                opening.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).AsString());
            var metadata = OpeningMetadataService.Read(opening);
            Assert.Equal(new[] { "ROUND", "Ø210.8 mm", "Domestic Cold Water 1" }, new[] { metadata.Shape, metadata.OpeningSize, metadata.SystemName });
            Assert.Equal(new[] { "ACTIVE:" + wall.UniqueId }, OpeningHostClassificationService.GetSavedHostKeys(opening));
            Assert.Equal("Automatic opening created", OpeningLifecycleService.Read(opening).LastChange);
            Assert.Equal("Plumbing", opening.LookupParameter("Related Discipline").AsString());
            // Duct and tray: 50 mm per side; conduit: 50.8 mm on the diameter.
            var ductOpening = Crossings.Marker(host, duct);
            // The duct marker's width and height are each 100 more than the duct's. They are
            // rounded to six places before comparing.
            Assert.Equal(new[] { 400.0, 300.0 }, new[] { BuiltInParameter.RBS_CURVE_WIDTH_PARAM, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM }
                .Select(p => System.Math.Round(Crossings.SizeMm(ductOpening, p), 6)));
            // Rectangular markers are ducts and round ones are pipes, so the tray's marker is cast
            // to Duct and the conduit's to Pipe.
            Assert.Equal(404.8, Crossings.SizeMm((Duct)Crossings.Marker(host, tray), BuiltInParameter.RBS_CURVE_WIDTH_PARAM), 6);
            Assert.Equal(203.2, Crossings.SizeMm((Pipe)Crossings.Marker(host, conduit), BuiltInParameter.RBS_PIPE_DIAMETER_PARAM), 6);
            // A floor opening is vertical and reaches 300 mm beyond both faces of the 200 mm slab.
            var floorOpening = Crossings.Marker(host, riser);
            // Once linked, the riser lies at x 5000. With the slab's faces at -200 and 0, reaching
            // 300 beyond each gives -500 to 300.
            Crossings.AssertAxis(floorOpening, P(5000, 2000, -500), P(5000, 2000, 300));
            Assert.Equal(new[] { "ACTIVE:" + floor.UniqueId }, OpeningHostClassificationService.GetSavedHostKeys(floorOpening));
        }

        [Fact]
        public void CreateOpenings_SecondRunUpdatesTheMarkersInPlaceRatherThanAddingMore()
        {
            var mep = new TestModel();
            var pipe = mep.Pipe(P(0, -1000, 1500), P(0, 500, 1500));
            var host = Crossings.Host(mep);
            Crossings.Wall(host, 0);
            var link = Crossings.Link(host, mep);
            Crossings.Map(host, (link, "Plumbing"));
            string text;
            Crossings.Create(host, out text);
            var first = Crossings.Marker(host, pipe);
            var record = OpeningLifecycleService.Read(first);

            // Moving the link another 100 along X puts the pipe at x 1100 in the host.
            host.Edit(() => ElementTransformUtils.MoveElement(host.Doc, link.Id, P(100, 0, 0)));
            Assert.Equal(Result.Succeeded, Crossings.Create(host, out text));

            Assert.Contains("Placed: 0\nUpdated: 1", text);
            Assert.Contains("Unchanged: 1", text);
            Assert.Equal(first.Id, Crossings.Marker(host, pipe).Id);
            // Three curves remain: the host's own pipe and duct plus the one marker.
            Assert.Equal(3, host.Elements<MEPCurve>().Count);
            Crossings.AssertAxis(first, P(1100, -150, 1500), P(1100, 150, 1500));
            var updated = OpeningLifecycleService.Read(first);
            // The marker keeps its opening id, its revision rises to 2 and its last change is
            // recorded as an update.
            Assert.Equal(new object[] { record.OpeningId, 2, "Automatic opening updated" }, new object[] { updated.OpeningId, updated.Revision, updated.LastChange });
        }

        [Fact]
        public void CreateOpenings_MergesOnePipesCrossingsOfTwoCloseWallLayersIntoOneOpening()
        {
            var mep = new TestModel();
            var pipe = mep.Pipe(P(0, -1000, 1500), P(0, 1000, 1500));
            var host = Crossings.Host(mep);
            var inner = Crossings.Wall(host, 0);
            // Walls at y 0 and 300 have faces at -100/100 and 200/400, leaving a gap of 100
            // between them.
            var outer = Crossings.Wall(host, 300);
            Crossings.Map(host, (Crossings.Link(host, mep), "Plumbing"));

            string text;
            Assert.Equal(Result.Succeeded, Crossings.Create(host, out text));

            Assert.Contains("Placed: 1\n", text);
            Assert.Contains("Grouped crossings: 1\n", text);
            var opening = Crossings.Marker(host, pipe);
            // One marker spans both walls, from -150 to 450, which is 50 past each outer face.
            Crossings.AssertAxis(opening, P(1000, -150, 1500), P(1000, 450, 1500));
            // Both walls' host keys are saved, in ordinal order.
            Assert.Equal(new[] { inner, outer }.Select(w => "ACTIVE:" + w.UniqueId).OrderBy(k => k, System.StringComparer.Ordinal),
                OpeningHostClassificationService.GetSavedHostKeys(opening));
        }

        [Fact]
        public void CreateOpenings_ReportsZeroRequestsWhenNothingCrossesButAVerticalPipeInsideAWall()
        {
            var mep = new TestModel();
            // This pipe runs along X at y 500, parallel to the wall and clear of its faces, so it
            // crosses nothing.
            mep.Pipe(P(-1000, 500, 1500), P(4000, 500, 1500));
            // This pipe runs vertically inside the wall at y 0. Its crossing is counted but
            // skipped.
            mep.Pipe(P(1000, 0, 500), P(1000, 0, 2500));
            var host = Crossings.Host(mep);
            Crossings.Wall(host, 0);
            Crossings.Map(host, (Crossings.Link(host, mep), "Plumbing"));

            string text;
            Assert.Equal(Result.Succeeded, Crossings.Create(host, out text));

            Assert.Contains("\nRequests: 0\nCrossings: 1\n", text);
            Assert.Contains("\nVertical wall-pipe crossings skipped: 1\n", text);
            // Only the host's own pipe and duct are present, so nothing was placed.
            Assert.Equal(2, host.Elements<MEPCurve>().Count);
        }

        [Fact]
        public void CreateOpenings_ScansOnlyInsideTheSectionBoxOfA3DView()
        {
            var mep = new TestModel();
            var inside = mep.Pipe(P(0, -1000, 1500), P(0, 500, 1500));
            mep.Pipe(P(3000, -1000, 1500), P(3000, 500, 1500));
            var host = Crossings.Host(mep);
            Crossings.Wall(host, 0);
            Crossings.Map(host, (Crossings.Link(host, mep), "Plumbing"));
            var view = host.Edit(() =>
            {
                var v = View3D.CreateIsometric(host.Doc, host.Of<ViewFamilyType>().Id);
                // The section box spans x 0 to 2000 and y -500 to 500. In host coordinates it
                // holds the crossing at x 1000 but not the one at x 4000.
                v.SetSectionBox(new BoundingBoxXYZ { Min = P(0, -500, 0), Max = P(2000, 500, 3000) });
                return v;
            });
            // This becomes the active view, and the scope text checked below names it and its
            // section box.
            host.UiApp.ActiveUIDocument.ActiveView = view;

            string text;
            Assert.Equal(Result.Succeeded, Crossings.Create(host, out text));

            Assert.Contains("View scope: {3D} — 3D Section Box\n", text);
            Assert.Contains("Placed: 1\n", text);
            Crossings.AssertAxis(Crossings.Marker(host, inside), P(1000, -150, 1500), P(1000, 150, 1500));
        }
    }
}
