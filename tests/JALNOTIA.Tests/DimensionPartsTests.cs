/*
 * Tests the Revit-facing dimension parts against TestModel documents. It covers reading an
 * opening's centre and host context, finding nearby datum faces, and resolving physical hosts both
 * in the model and through links. It also covers the extensible-storage registry, re-resolving
 * creation references, capturing a dimension's drawn lines and text, and vetting a dimension
 * style. Static helpers build walls, floors, face references and a datum-to-centre dimension. The
 * reading helpers assert success, using the returned reason as the failure message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Xunit;
using static JALNOTIA.Tests.TestModel;
using Refs = JALNOTIA.JalnotiaDimensionReferences;
using Registry = JALNOTIA.JalnotiaDimensionRegistry;

namespace JALNOTIA.Tests
{
    public class DimensionPartsTests
    {
        /// <summary>
        /// Builds a straight wall, 3000 mm high, between two points given in model coordinates.
        /// </summary>
        private static Wall Wall(TestModel m, XYZ a, XYZ b)
        {
            return m.Edit(() => Autodesk.Revit.DB.Wall.Create(m.Doc, Line.CreateBound(a, b), m.Of<WallType>().Id, m.Of<Level>().Id, 3000 * Mm, 0, false, false));
        }

        /// <summary>A floor over the rectangle (mm), 200 mm thick below level 1.</summary>
        private static Floor Floor(TestModel m, double x0, double y0, double x1, double y1)
        {
            var loop = new CurveLoop();
            loop.Append(Line.CreateBound(P(x0, y0, 0), P(x1, y0, 0)));
            loop.Append(Line.CreateBound(P(x1, y0, 0), P(x1, y1, 0)));
            loop.Append(Line.CreateBound(P(x1, y1, 0), P(x0, y1, 0)));
            return m.Edit(() => Autodesk.Revit.DB.Floor.Create(m.Doc, new List<CurveLoop> { loop }, m.Of<FloorType>().Id, m.Of<Level>().Id));
        }

        /// <summary>
        /// Single fails the test unless exactly one planar face of the element's first solid has
        /// the requested normal.
        /// </summary>
        private static Reference Face(Element element, XYZ normal)
        {
            var solid = element.get_Geometry(new Options { ComputeReferences = true }).OfType<Solid>().First();
            return solid.Faces.Cast<PlanarFace>().Single(f => f.FaceNormal.IsAlmostEqualTo(normal)).Reference;
        }

        private static Refs.Center Center(Element opening)
        {
            Assert.True(Refs.TryReadCenter(opening, out var center, out var reason), reason);
            return center;
        }

        /// <summary>
        /// With a null resolver, hosts are found without the physical-host resolver.
        /// </summary>
        private static Refs.OpeningContext Context(TestModel m, Element opening, Refs.PhysicalHostResolver resolver = null)
        {
            Assert.True(Refs.TryReadOpeningContext(opening, Center(opening), m.View, resolver, out var context, out var reason), reason);
            return context;
        }

        /// <summary>A dimension along X, 1 m below the wall line, from a datum to the opening's centre plane.</summary>
        private static Dimension Dimension(TestModel m, Reference datum, Element opening, out Reference center)
        {
            // Takes the first of the centre candidates along X and hands it out through the out
            // parameter as well.
            var centre = center = Refs.CenterCandidates(opening, Center(opening), XYZ.BasisX, m.View).First();
            return m.Edit(() =>
            {
                var references = new ReferenceArray();
                // Here the centre is appended before the datum, the opposite order to the Scene in
                // the command tests.
                references.Append(centre);
                references.Append(datum);
                // The dimension line sits at y = -1000 mm and z = 1000 mm. Its x extent does not
                // limit what it spans.
                return m.Doc.Create.NewDimension(m.View, Line.CreateBound(P(0, -1000, 1000), P(1000, -1000, 1000)), references, null);
            });
        }

        [Fact]
        public void CentreAndContext_AreReadFromAWallOpeningAndAFloorOpening()
        {
            var m = new TestModel();
            var wall = Wall(m, P(0, 0, 0), P(6000, 0, 0));
            var floor = Floor(m, -1000, 2000, 3000, 6000);
            var inWall = m.GenericOpening(P(2500, 0, 1000), wall);
            // z = -100 places the floor opening inside the floor's 200 mm thickness.
            var inFloor = m.GenericOpening(P(1000, 4000, -100), floor);

            Assert.True(Center(inWall).Point.IsAlmostEqualTo(P(2500, 0, 1000), 1e-9));
            var wallContext = Context(m, inWall);
            Assert.False(wallContext.FloorMode);
            // Only the magnitude is checked, so the sign of the along-wall direction is left open.
            Assert.Equal(1, Math.Abs(wallContext.AlongWall.X), 9);
            // A host in the active document is keyed as "ACTIVE:" plus its UniqueId.
            Assert.Equal("ACTIVE:" + wall.UniqueId, wallContext.Hosts.Single().Key);

            Assert.True(Center(inFloor).Point.IsAlmostEqualTo(P(1000, 4000, -100), 1e-9));
            var floorContext = Context(m, inFloor);
            Assert.True(floorContext.FloorMode);
            Assert.Null(floorContext.AlongWall);
            Assert.Same(floor, floorContext.Hosts.Single().Element);
        }

        [Fact]
        public void NearbyDatums_AreTheFacesAcrossTheWallThatReachTheOpening_NearestFirst()
        {
            var m = new TestModel();
            var wall = Wall(m, P(0, 0, 0), P(6000, 0, 0));
            // The cross wall passes through y = 0, where the opening is. The next wall starts at y
            // = 3000, so it never reaches the opening.
            var cross = Wall(m, P(4000, -2000, 0), P(4000, 2000, 0));
            Wall(m, P(1000, 3000, 0), P(1000, 6000, 0)); // parallel to the cross wall but 3 m aside
            var opening = m.GenericOpening(P(2500, 0, 1000), wall);
            var center = Center(opening);

            var datums = new JalnotiaNearbyDimensionDatums(m.Doc, m.View, null, null)
                .Find(opening, center, Context(m, opening), out var reason);

            Assert.Equal("", reason);
            // The cross wall's two faces, at 4000 ± 100 mm, lie 1400 and 1600 mm from the centre
            // at 2500. The host wall's start and end faces lie 2500 and 3500 mm from it. The
            // results come nearest first.
            Assert.Equal(new double[] { 1400, 1600, 2500, 3500 },
                datums.Select(d => Math.Round(Math.Abs((center.Point - d.Origin).DotProduct(d.Normal)) / Mm)));
            Assert.Equal("ACTIVE:" + cross.UniqueId, datums[0].PhysicalSourceKey);
            Assert.Equal("ACTIVE:" + wall.UniqueId, datums[3].PhysicalSourceKey);
            // Each datum's StableKey is the stable representation of its own reference.
            Assert.All(datums, d => Assert.Equal(d.StableKey, d.Reference.ConvertToStableRepresentation(m.Doc)));
        }

        [Fact]
        public void PhysicalHosts_AreAFloorInTheModelAndAWallInALink_AndALinkedWallOutOfPhaseIsRefused()
        {
            var linked = new TestModel();
            var linkedWall = Wall(linked, P(0, 3000, 0), P(6000, 3000, 0));
            var demolished = Wall(linked, P(0, 6000, 0), P(6000, 6000, 0));
            var phases = linked.Doc.Phases.Cast<Phase>().ToList();
            // The wall is created in the first phase and demolished in the second, which makes it
            // demolished in the link.
            linked.Edit(() => { demolished.CreatedPhaseId = phases[0].Id; demolished.DemolishedPhaseId = phases[1].Id; });
            // The host model is built on the linked model's application, so the link can be
            // created from that document.
            var m = new TestModel(linked.App);
            var link = m.Edit(() => RevitLinkInstance.Create(m.Doc, RevitLinkType.Create(m.Doc, linked.Doc).Id));
            var floor = Floor(m, 0, -2000, 6000, 1000);
            // The vertical pipe passes through the floor, which covers y from -2000 to 1000. The
            // two horizontal pipes cross the linked walls at y 3000 and y 6000.
            var down = m.Pipe(P(1000, 0, 500), P(1000, 0, -500));
            var across = m.Pipe(P(2000, 2000, 1000), P(2000, 4000, 1000));
            var acrossDemolished = m.Pipe(P(2000, 5000, 1000), P(2000, 7000, 1000));

            // using disposes the host resolver once the checks are done.
            using (var hosts = new JalnotiaPhysicalOpeningHosts(m.Doc, m.View, null, null))
            {
                var inFloor = Context(m, down, hosts.TryResolve);
                Assert.True(inFloor.FloorMode);
                Assert.Same(floor, inFloor.Hosts.Single().Element);
                var inLink = Context(m, across, hosts.TryResolve).Hosts.Single();
                Assert.Equal(link.Id, inLink.Link.Id);
                // A linked host is keyed as the link instance's UniqueId, a colon, and the linked
                // element's UniqueId.
                Assert.Equal(link.UniqueId + ":" + linkedWall.UniqueId, inLink.Key);

                Assert.False(Refs.TryReadOpeningContext(acrossDemolished, Center(acrossDemolished), m.View, hosts.TryResolve,
                    out var context, out var reason));
                // On refusal, the context is null, and the reason names the phase status.
                Assert.Null(context);
                Assert.Contains("phase status Demolished", reason);
            }
        }

        [Fact]
        public void Registry_ReadsBackTheWrittenEntryInNativeReferenceOrder_AndIgnoresAForeignSchema()
        {
            var m = new TestModel();
            var wall = Wall(m, P(0, 0, 0), P(6000, 0, 0));
            var opening = m.GenericOpening(P(2500, 0, 1000), wall);
            var datum = Face(wall, new XYZ(-1, 0, 0));
            var written = Dimension(m, datum, opening, out var center);
            // The registry entry is written with the direction key "X", which Match is given again
            // below.
            m.Edit(() => Registry.Write(written, opening, datum, center, "X"));
            var foreign = Dimension(m, datum, opening, out center);
            // A fresh random GUID gives a schema that has the registry's field names but a
            // different identity.
            var builder = new SchemaBuilder(Guid.NewGuid());
            foreach (var name in new[] { "OpeningUniqueId", "DatumStableKey", "CenterStableKey", "DirectionKey" })
                builder.AddSimpleField(name, typeof(string));
            builder.AddSimpleField("Version", typeof(int));
            var schema = builder.Finish();
            m.Edit(() =>
            {
                var entity = new Entity(schema);
                foreach (var name in new[] { "OpeningUniqueId", "DatumStableKey", "CenterStableKey", "DirectionKey" })
                    entity.Set(name, "x");
                entity.Set("Version", 1);
                foreign.SetEntity(entity);
            });

            // Read returns entries for every dimension in the view, the foreign one included.
            var entries = Registry.Read(m.Doc, m.View);

            var datumKey = datum.ConvertToStableRepresentation(m.Doc);
            var centerKey = center.ConvertToStableRepresentation(m.Doc);
            var entry = entries.Single(e => e.Dimension.Id == written.Id);
            Assert.True(entry.IsJalnotia && entry.IsLinear && !entry.IsChain);
            Assert.Equal(opening.UniqueId, entry.OpeningUniqueId);
            // The datum and centre keys read back are the stable forms of the references that were
            // passed to Write.
            Assert.Equal(new[] { datumKey, centerKey }, new[] { entry.DatumStableKey, entry.CenterStableKey });
            Assert.Equal(new[] { datumKey, centerKey }, entry.ReferenceKeys); // the datum lies first along +X
            Assert.Equal(2500, written.Value.Value / Mm, 6);
            // Match returns the same entry object. With that entry removed, and an empty list of
            // centre keys, it finds nothing.
            Assert.Same(entry, Registry.Match(entries, opening, datumKey, new[] { centerKey }, "X"));
            Assert.Null(Registry.Match(entries.Where(e => e != entry), opening, datumKey, new string[0], "X"));
            // The same metadata on a dimension whose native centre is another opening's no longer
            // names its references, so it is not matched.
            var moved = Dimension(m, datum, m.GenericOpening(P(4500, 0, 1000), wall), out _);
            m.Edit(() => moved.SetEntity(written.GetEntity(Schema.Lookup(written.GetEntitySchemaGuids().Single()))));
            Assert.Null(Registry.Match(Registry.Read(m.Doc, m.View).Where(e => e.Dimension.Id == moved.Id),
                opening, datumKey, new[] { centerKey }, "X"));

            var other = entries.Single(e => e.Dimension.Id == foreign.Id);
            Assert.False(other.IsJalnotia);
            // An entry from the foreign schema owns no opening and has an empty opening id.
            Assert.False(other.OwnsOpening(opening.UniqueId));
            Assert.Equal("", other.OpeningUniqueId);
        }

        [Fact]
        public void CreationReferences_AreResolvedFresh_AndRefusedWhenTheLinkedDatumNoLongerResolves()
        {
            var linked = new TestModel();
            var linkedWall = Wall(linked, P(0, 3000, 0), P(6000, 3000, 0));
            var m = new TestModel(linked.App);
            var type = m.Edit(() => RevitLinkType.Create(m.Doc, linked.Doc));
            var link = m.Edit(() => RevitLinkInstance.Create(m.Doc, type.Id));
            // This opening is created without a host.
            var opening = m.GenericOpening(P(2500, 0, 1000));
            // The datum is a face of the linked wall, turned into a reference through the link
            // instance.
            var dimension = Dimension(m, Face(linkedWall, new XYZ(-1, 0, 0)).CreateLinkReference(link), opening, out var center);
            var actual = dimension.References.Cast<Reference>().ToList();
            // Maps the centre's stable key to the UniqueId of the opening that owns it.
            var members = new Dictionary<string, string> { { center.ConvertToStableRepresentation(m.Doc), opening.UniqueId } };

            Assert.True(JalnotiaDimensionCreationReferences.TryResolve(m.Doc, m.View, actual, members, XYZ.BasisX,
                out var fresh, out var reason), reason);
            // The fresh references equal the dimension's own references, position by position.
            Assert.True(fresh.Select((r, i) => r.EqualTo(actual[i])).All(x => x));

            // Unloading the link type leaves the dimension valid, but its references become
            // unavailable.
            m.Edit(() => type.Unload(null));
            Assert.True(dimension.IsValidObject);
            Assert.False(dimension.AreReferencesAvailable);
            Assert.False(JalnotiaDimensionCreationReferences.TryResolve(m.Doc, m.View, actual, members, XYZ.BasisX,
                out fresh, out reason));
            // On failure, fresh is null, and the reason starts with the datum message followed by
            // the link's own reason.
            Assert.Null(fresh);
            Assert.Equal("The native datum could not be reacquired from its source geometry: The selected Revit link is unloaded.", reason);
        }

        [Fact]
        public void NativeGraphics_CaptureTheLinesAndTextOfAVisibleDimensionOnly()
        {
            var m = new TestModel();
            var wall = Wall(m, P(0, 0, 0), P(6000, 0, 0));
            var opening = m.GenericOpening(P(2500, 0, 1000), wall);
            var shown = Dimension(m, Face(wall, new XYZ(-1, 0, 0)), opening, out _);
            var hidden = Dimension(m, Face(wall, new XYZ(1, 0, 0)), opening, out _);
            // Hiding one dimension in the view is enough to leave its graphics incomplete.
            m.Edit(() => m.View.HideElements(new[] { hidden.Id }));

            // The wall's id is passed along with the two dimensions. Results are keyed by each
            // id's Value.
            var graphics = JalnotiaDimensionNativeGraphics.Read(m.Doc, m.View, new[] { shown.Id, hidden.Id, wall.Id }, null, null);

            var captured = graphics[shown.Id.Value];
            Assert.True(captured.Complete, captured.Issue);
            Assert.Equal(5, captured.Curves.Count); // the dimension line, two witness lines, two ticks
            var text = captured.TextPolygons.Single();
            // The midpoint of the text polygon's first two points must lie at the dimension's text
            // position.
            Assert.True(((text[0] + text[1]) / 2).IsAlmostEqualTo(shown.TextPosition, 1e-9));
            Assert.Equal("Native dimension strokes or text were not fully output; check visibility and crop.", graphics[hidden.Id.Value].Issue);
            Assert.Equal("Only local native dimensions in the active view can be measured.", graphics[wall.Id.Value].Issue);
        }

        [Fact]
        public void Configure_RefusesAnIncompatibleStyleWithItsReason_LeavingTheSettings()
        {
            var m = new TestModel();
            var style = m.Of<DimensionType>();
            var cases = new Dictionary<BuiltInParameter, string>
            {
                { BuiltInParameter.LINEAR_DIM_TYPE, "is not a continuous dimension string." },
                { BuiltInParameter.DIM_WITNS_LINE_CNTRL_PARAM, "does not use Gap to Element witness lines." },
                { BuiltInParameter.DIM_STYLE_ALTERNATE_UNITS, "shows alternate units." },
            };
            foreach (var refused in cases)
            {
                var type = m.Edit(() =>
                {
                    // Each copy is named after its parameter, which keeps the names distinct and
                    // lets the expected reason quote them.
                    var copy = (DimensionType)style.Duplicate(refused.Key.ToString());
                    // Setting the parameter to 1 is what makes each copy incompatible.
                    copy.get_Parameter(refused.Key).Set(1);
                    return copy;
                });
                var settings = new JalnotiaDimensionLayout.Settings();

                Assert.False(JalnotiaDimensionStyleProfile.Configure(type, settings, out var reason));
                Assert.Equal("The style '" + refused.Key + "' " + refused.Value, reason);
                // 12 and 1 are the defaults of a new Settings object, so a refusal leaves the
                // settings untouched.
                Assert.Equal(12.0, settings.TextWidthMm);
                Assert.Equal(1.0, settings.WitnessStartGapMm);
            }
            // A null style is refused with its own reason.
            Assert.False(JalnotiaDimensionStyleProfile.Configure(null, new JalnotiaDimensionLayout.Settings(), out var missing));
            Assert.Equal("The dimension style is unavailable.", missing);
        }
    }
}
