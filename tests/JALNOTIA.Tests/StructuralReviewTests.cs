/*
 * Tests the structural review workflow, where a reviewer model links a saved copy of the
 * coordinator's model and approves, rejects or requests changes on picked linked openings through
 * a shared test cloud. Build registers both users, uploads the coordinator's submitted opening,
 * makes the linked copy carrying that opening's stored records and connects the reviewer under a
 * discipline. Run queues link references as the pick and runs a command as the reviewer. Results
 * are checked against the server row and, after a coordinator sync, against the local record.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Xunit;
using static JALNOTIA.Tests.TestModel;

namespace JALNOTIA.Tests
{
    /// <summary>
    /// The reviewer's model links the coordinator's model and is connected to the same cloud project;
    /// the coordinator (Dana) has uploaded a submitted opening (server revision 1) and has an unmanaged
    /// pipe. Coordinator and reviewer (Lee, signed in after the build) are two users of one organisation.
    /// </summary>
    public class StructuralReviewTests : IDisposable
    {
        /// <summary>The lifecycle record's and the cloud state's schemas, which a saved copy of an opening carries.</summary>
        private static readonly Guid[] OpeningSchemas = { new Guid("0FF4ABAF-AC94-4731-8E28-7F909521D5E7"), new Guid("F9B08DD7-5F77-407B-B153-D9677194326F") };
        /// <summary>
        /// xUnit creates a new instance for each test and calls Dispose afterwards, so each test
        /// gets its own cloud.
        /// </summary>
        private readonly CloudSession cloud = new CloudSession();
        private TestModel coordinator, reviewer;
        private Element opening, linkedOpening, linkedUnmanaged;
        private RevitLinkInstance link;

        public void Dispose() { cloud.Dispose(); }

        private void Build(string reviewerDiscipline = "structure")
        {
            // Registers the coordinator's account as owner of an active organisation before any
            // model connects.
            cloud.Backend.Server.Accounts.AddOrganization("dana@example.com", "Acme", "owner", "active", null);
            coordinator = new TestModel();
            // The opening enters as submitted; the pipe beside it is left without a lifecycle
            // record.
            opening = CloudSession.Submitted(coordinator, 0);
            var unmanaged = coordinator.Pipe(P(500, 0, 1000), P(500, 1000, 1000));
            cloud.Connect(coordinator, "openings");
            // CommandLink2 is the upload path, which gives the opening server revision 1.
            CloudSession.Sync(coordinator, TaskDialogResult.CommandLink2);

            // The host links a saved copy of the coordinator's file: the same openings with their records.
            var saved = new TestModel(coordinator.App);
            // Each copy is a new pipe with the same end points, so it sits where its original
            // does.
            var copies = new[] { opening, unmanaged }.Select(x => saved.Pipe(((LocationCurve)x.Location).Curve.GetEndPoint(0), ((LocationCurve)x.Location).Curve.GetEndPoint(1))).ToArray();
            saved.Edit(() =>
            {
                // Copying both schema entities gives the first copy the original's lifecycle
                // record and cloud state; the second copy gets neither and stays unmanaged.
                foreach (var schema in OpeningSchemas.Select(Schema.Lookup))
                    copies[0].SetEntity(opening.GetEntity(schema));
            });
            linkedOpening = copies[0];
            linkedUnmanaged = copies[1];
            // The reviewer joins the same organisation, so both users see one server project.
            cloud.SignUp("lee@example.com", "Lee", "Acme");
            reviewer = new TestModel(coordinator.App);
            link = reviewer.Edit(() => RevitLinkInstance.Create(reviewer.Doc, RevitLinkType.Create(reviewer.Doc, saved.Doc).Id));
            // The discipline decides whether review commands are accepted; the default is
            // structure.
            cloud.Connect(reviewer, reviewerDiscipline);
        }

        private Reference[] LinkReferences(params Element[] linked)
        {
            // Turns each linked element into a reference through the link instance, the way a pick
            // in the host model would.
            return linked.Select(x => new Reference(x).CreateLinkReference(link)).ToArray();
        }

        private string Run(IExternalCommand command, params Element[] picked)
        {
            // Queued before running, so the command's pick returns these references.
            reviewer.UiApp.ActiveUIDocument.Selection.QueuePick(LinkReferences(picked));
            string text;
            Assert.Equal(Result.Succeeded, reviewer.Run(command, out text));
            return text;
        }

        private string ServerStatus() { return cloud.ServerRow(reviewer, opening).Status; }

        [Fact]
        public void Approve_SetsThePickedLinkedOpeningApprovedOnTheServerAndTheCoordinatorsDownloadShowsIt()
        {
            Build();

            // Approving raises the server row to revision 2 and records the reviewer's name.
            Assert.Contains("APPROVED: 1\nConflicts: 0\nSkipped: 0", Run(new ApproveOpeningsCommand(), linkedOpening));

            var row = cloud.ServerRow(reviewer, opening);
            Assert.Equal(OpeningLifecycleStatus.Approved, row.Status);
            Assert.Equal(2, row.ServerRevision);
            Assert.Equal("Lee", row.ReviewedByName);
            // Switching back to the coordinator and downloading with CommandLink3 brings the
            // approval into the local record.
            cloud.SignIn("dana@example.com");
            Assert.Contains("Updated: 1", CloudSession.Sync(coordinator, TaskDialogResult.CommandLink3));
            Assert.Equal(OpeningLifecycleStatus.Approved, OpeningLifecycleService.Read(opening).Status);
        }

        [Fact]
        public void Reject_SetsRejectedAndSkipsAPickedOpeningWithoutALifecycleRecordWithAMessage()
        {
            Build();

            var text = Run(new RejectOpeningsCommand(), linkedOpening, linkedUnmanaged);

            // The unmanaged copy is skipped, and the message names its element id and link.
            Assert.Contains("REJECTED: 1\nConflicts: 0\nSkipped: 1\nElement " + linkedUnmanaged.Id.Value + " in " + link.Name
                + ": no JALNOTIA lifecycle record (the coordinator must initialize the opening).", text);
            Assert.Equal(OpeningLifecycleStatus.Rejected, ServerStatus());
        }

        [Fact]
        public void RequestChange_SendsTheNoteAndABlankNoteIsRefused()
        {
            Build();
            // Calls Review directly, so the note is passed as an argument.
            Func<string, string> request = note => StructuralReviewWorkflow.Review(reviewer.Doc, cloud.Token, LinkReferences(linkedOpening), OpeningLifecycleStatus.ChangesRequired, note);

            // A whitespace-only note is refused and leaves the server row at Submitted.
            Assert.Contains("Review refused: CHANGES_REQUIRED needs a review note.", request("  "));
            Assert.Equal(OpeningLifecycleStatus.Submitted, ServerStatus());

            Assert.Contains("CHANGES_REQUIRED: 1\nConflicts: 0", request("Move 50 mm east"));
            Assert.Equal("Move 50 mm east", cloud.ServerRow(reviewer, opening).ReviewNote);
            Assert.Equal(OpeningLifecycleStatus.ChangesRequired, ServerStatus());
        }

        [Fact]
        public void Review_OfAnOpeningChangedAndUploadedSinceTheLinkedCopyIsAConflictThatLeavesTheServerRow()
        {
            Build();
            // The coordinator moves the opening, registers the change and uploads it, so the
            // server reaches revision 2 while the linked copy still holds 1.
            cloud.SignIn("dana@example.com");
            coordinator.Edit(() =>
            {
                ElementTransformUtils.MoveElement(coordinator.Doc, opening.Id, P(50, 0, 0));
                OpeningLifecycleService.RegisterGeometry(opening, "Moved");
            });
            CloudSession.Sync(coordinator, TaskDialogResult.CommandLink2);
            cloud.SignIn("lee@example.com");

            // The approval is based on revision 1 from the linked copy, but the server holds 2, so
            // it is reported as a conflict and the row stays SUBMITTED.
            Assert.Contains("APPROVED: 0\nConflicts: 1\n" + CloudSession.Id(opening) + ": based on server revision 1, the server holds 2 (SUBMITTED)",
                Run(new ApproveOpeningsCommand(), linkedOpening));
            Assert.Equal(OpeningLifecycleStatus.Submitted, ServerStatus());
        }

        [Fact]
        public void Review_InAModelNotInStructuralReviewIsRefused()
        {
            // Connected as openings instead of structure, so review is refused.
            Build("openings");

            Assert.Contains("Review refused: This model is not connected as Structural review.", Run(new ApproveOpeningsCommand(), linkedOpening));
            Assert.Equal(OpeningLifecycleStatus.Submitted, ServerStatus());
        }

        [Fact]
        public void OpeningManager_ListsTheServersRowsForAReviewerAndTheModelsForACoordinatorFiltersAndLocates()
        {
            Build();
            // Moving the link 10000 mm along X checks that locating applies the link's offset.
            reviewer.Edit(() => ElementTransformUtils.MoveElement(reviewer.Doc, link.Id, P(10000, 0, 0)));
            var ui = reviewer.UiApp.ActiveUIDocument;

            string error;
            // For a reviewer the rows come from the server; exactly one row, the submitted
            // opening, is expected.
            var row = Assert.Single(OpeningManagerCommand.ReviewerRows(reviewer.Doc, cloud.Token, out error));
            Assert.Equal(new[] { "Level 1", "SUBMITTED", link.Name }, new[] { row.Level, row.Status, row.Source });
            // An empty return means the opening was located: the linked element is selected and
            // the view zooms to its box shifted by the link offset.
            Assert.Equal("", OpeningManagerCommand.Locate(ui, row));
            Assert.Equal(linkedOpening.Id, ui.Selection.GetReferences().Single().LinkedElementId);
            Assert.True(ui.GetOpenUIViews().Single().GetZoomCorners()[0].IsAlmostEqualTo(linkedOpening.get_BoundingBox(null).Min + P(10000, 0, 0)));

            // A second level at 3000 mm and a pipe on it at 4000 mm give a Level 2 row for the
            // filter checks.
            var level2 = coordinator.Edit(() => Level.Create(coordinator.Doc, 3000 * Mm));
            var upper = coordinator.Edit(() =>
            {
                var pipe = Autodesk.Revit.DB.Plumbing.Pipe.Create(coordinator.Doc, coordinator.Of<Autodesk.Revit.DB.Plumbing.PipingSystemType>().Id,
                    coordinator.Of<Autodesk.Revit.DB.Plumbing.PipeType>().Id, level2.Id, P(0, 0, 4000), P(0, 1000, 4000));
                OpeningLifecycleService.RegisterGeometry(pipe, "Automatic opening created");
                return pipe;
            });
            // For the coordinator the rows come from the model itself.
            var rows = OpeningManagerCommand.ModelRows(coordinator.Doc);
            // Filter takes a level and a status; an empty or null value leaves that field
            // unrestricted, and when both are given both must match.
            Assert.Equal(new[] { upper.Id }, OpeningManagerCommand.Filter(rows, "Level 2", null).Select(x => x.ElementId));
            Assert.Equal(new[] { opening.Id }, OpeningManagerCommand.Filter(rows, "", "SUBMITTED").Select(x => x.ElementId));
            Assert.Empty(OpeningManagerCommand.Filter(rows, "Level 2", "SUBMITTED"));
            // In the coordinator's own model, locating selects the element by its id.
            OpeningManagerCommand.Locate(coordinator.UiApp.ActiveUIDocument, rows.Single(x => x.ElementId == upper.Id));
            Assert.Equal(new[] { upper.Id }, coordinator.UiApp.ActiveUIDocument.Selection.GetElementIds());
        }
    }
}
