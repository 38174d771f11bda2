using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;
using static JALNOTIA.Tests.TestModel;

namespace JALNOTIA.Tests
{
    /// <summary>The server stand-in with a signed-in user, and the cloud steps the tests take.</summary>
    internal sealed class CloudSession : IDisposable
    {
        internal readonly TestBackend Backend = new TestBackend();

        internal CloudSession()
        {
            SignUp("dana@example.com", "Dana");
        }

        /// <summary>The access token of the user signed in last.</summary>
        internal string Token { get; private set; }

        /// <summary>Signs a user up and in, as a member of the organisation where one is named.</summary>
        internal void SignUp(string email, string name, string organization = null)
        {
            // Blocks on the async calls. Token is replaced by the new user's.
            JalnotiaAccountService.CreateAccountAsync(email, "correct horse", name).Wait();
            // Adds the user as an active member with no end date.
            if (organization != null)
                Backend.Server.Accounts.AddOrganization(email, organization, "member", "active", null);
            Token = JalnotiaAccountService.GetValidAccessTokenAsync().Result;
        }

        internal void SignIn(string email)
        {
            JalnotiaAccountService.SignInAsync(email, "correct horse").Wait();
            Token = JalnotiaAccountService.GetValidAccessTokenAsync().Result;
        }

        public void Dispose() { Backend.Dispose(); }

        /// <summary>A managed opening submitted for review (revision 2).</summary>
        internal static Element Submitted(TestModel model, double xMm)
        {
            var pipe = model.Pipe(P(xMm, 0, 1000), P(xMm, 1000, 1000));
            model.Edit(() =>
            {
                OpeningLifecycleService.RegisterGeometry(pipe, "Automatic opening created");
                string error;
                Assert.True(OpeningLifecycleService.Submit(pipe, out error), error);
            });
            return pipe;
        }

        internal string Connect(TestModel model, string discipline)
        {
            // Returns the text the command reports, such as the confirmation the first test
            // checks.
            return JalnotiaCloudSyncCommand.Connect(model.Doc, Token, "P-100", "Tower", discipline);
        }

        /// <summary>Cloud Sync from its Execute, the user choosing Upload (link 2) or Download (link 3).</summary>
        internal static string Sync(TestModel model, TaskDialogResult action)
        {
            // The answer is queued before Run, so the command's choice dialog takes it.
            TaskDialog.QueueAnswer(action);
            string text;
            Assert.Equal(Result.Succeeded, model.Run(new JalnotiaCloudSyncCommand(), out text));
            return text;
        }

        internal JalnotiaCloudResponseDto Review(TestModel reviewer, Element opening, long baseRevision, string status, string note)
        {
            // Sends a single row with the given status and note, marked as based on baseRevision,
            // and returns the server's response with its accepted count.
            return JalnotiaStructuralReviewService.ReviewAsync(Token, JalnotiaCloudDocumentStorage.Read(reviewer.Doc), new[]
            {
                new JalnotiaCloudOpeningDto { JalnotiaId = Id(opening), Status = status, ReviewNote = note, BaseServerRevision = baseRevision }
            }).Result;
        }

        internal JalnotiaCloudOpeningDto ServerRow(TestModel model, Element opening)
        {
            // Pulls every row for the model's connected project. Single throws unless exactly one
            // row carries this opening's id.
            return JalnotiaStructuralReviewService.PullAllAsync(Token, JalnotiaCloudDocumentStorage.Read(model.Doc)).Result
                .Openings.Single(x => x.JalnotiaId == Id(opening));
        }

        internal static string Id(Element opening) { return OpeningLifecycleService.Read(opening).OpeningId; }
    }

    public class CloudSyncTests : IDisposable
    {
        private readonly CloudSession cloud = new CloudSession();

        public void Dispose() { cloud.Dispose(); }

        [Fact]
        public void CloudSync_ConnectsUploadsAndDownloadsAServerReviewIntoTheOpening()
        {
            var coordinator = new TestModel();
            var pipe = CloudSession.Submitted(coordinator, 0);
            Assert.Equal("Connected to Tower (P-100) as openings.", cloud.Connect(coordinator, "openings"));
            Assert.NotEqual("", JalnotiaCloudDocumentStorage.Read(coordinator.Doc).ProjectId);

            Assert.Contains("Openings uploaded: 1\nAccepted: 1\nConflicts: 0", CloudSession.Sync(coordinator, TaskDialogResult.CommandLink2));
            // The accepted upload gives the opening its first server revision.
            Assert.Equal(1, JalnotiaCloudElementStorage.Read(pipe).ServerRevision);

            var reviewer = new TestModel();
            cloud.Connect(reviewer, "structure");
            // The review is based on revision 1, which matches the server, so it is accepted and
            // raises the server row to revision 2.
            Assert.Equal(1, cloud.Review(reviewer, pipe, 1, OpeningLifecycleStatus.ChangesRequired, "Move 50 mm east").Accepted);

            Assert.Contains("Pages: 1\nRows: 1\nUpdated: 1\nNot in this model: 0\nSkipped: 0", CloudSession.Sync(coordinator, TaskDialogResult.CommandLink3));
            var record = OpeningLifecycleService.Read(pipe);
            // Download copies the status and note and stamps a review time. The local lifecycle
            // revision stays at the 2 it had after submission, while the stored server revision
            // follows the server to 2.
            Assert.Equal(OpeningLifecycleStatus.ChangesRequired, record.Status);
            Assert.Equal("Move 50 mm east", record.ReviewNote);
            Assert.NotEqual("", record.ReviewedAtUtc);
            Assert.Equal(2, record.Revision);
            Assert.Equal(2, JalnotiaCloudElementStorage.Read(pipe).ServerRevision);
        }

        [Fact]
        public void Upload_BasedOnAStaleServerRevisionIsAConflictThatLeavesOpeningAndServerRowAsTheyWere()
        {
            var coordinator = new TestModel();
            var pipe = CloudSession.Submitted(coordinator, 0);
            cloud.Connect(coordinator, "openings");
            CloudSession.Sync(coordinator, TaskDialogResult.CommandLink2);
            var reviewer = new TestModel();
            cloud.Connect(reviewer, "structure");
            cloud.Review(reviewer, pipe, 1, OpeningLifecycleStatus.Approved, "");

            var text = CloudSession.Sync(coordinator, TaskDialogResult.CommandLink2);

            // The coordinator still claims revision 1 after the review raised the server row to 2,
            // so the upload is a conflict that reports the server's status.
            Assert.Contains("Accepted: 0\nConflicts: 1\n" + CloudSession.Id(pipe) + ": based on server revision 1, the server holds 2 (APPROVED)", text);
            // On a conflict, neither the local opening nor the server row changes.
            Assert.Equal(OpeningLifecycleStatus.Submitted, OpeningLifecycleService.Read(pipe).Status);
            Assert.Equal(1, JalnotiaCloudElementStorage.Read(pipe).ServerRevision);
            Assert.Equal(OpeningLifecycleStatus.Approved, cloud.ServerRow(reviewer, pipe).Status);
            Assert.Equal(2, cloud.ServerRow(reviewer, pipe).ServerRevision);
        }

        [Fact]
        public void Download_FetchesEveryPageCountsRowsTheModelLacksAsMissingThenOnlyNewChangesAndAllAfterAReconnect()
        {
            // One row per page, so the two openings need two pages.
            cloud.Backend.Server.CloudSync.PageSize = 1;
            var coordinator = new TestModel();
            CloudSession.Submitted(coordinator, 0);
            var deleted = CloudSession.Submitted(coordinator, 500);
            cloud.Connect(coordinator, "openings");
            CloudSession.Sync(coordinator, TaskDialogResult.CommandLink2);
            // Deleting one opening after upload leaves a server row with no element, which is
            // counted as not in this model.
            coordinator.Edit(() => coordinator.Doc.Delete(deleted.Id));

            Assert.Contains("Pages: 2\nRows: 2\nUpdated: 1\nNot in this model: 1", CloudSession.Sync(coordinator, TaskDialogResult.CommandLink3));
            // A second download asks only for changes since the last one, so it fetches a single
            // empty page.
            Assert.Contains("Pages: 1\nRows: 0", CloudSession.Sync(coordinator, TaskDialogResult.CommandLink3));

            // Connected to another project and back, the model downloads every row again.
            JalnotiaCloudSyncCommand.Connect(coordinator.Doc, cloud.Token, "P-200", "Podium", "openings");
            cloud.Connect(coordinator, "openings");
            // After reconnecting, every row comes down again.
            Assert.Contains("Pages: 2\nRows: 2", CloudSession.Sync(coordinator, TaskDialogResult.CommandLink3));
        }

        [Fact]
        public void CloudSync_NotSignedIn_SaysSo()
        {
            JalnotiaAccountService.SignOut();
            var model = new TestModel();
            string text;
            Assert.Equal(Result.Cancelled, model.Run(new JalnotiaCloudSyncCommand(), out text));
            Assert.Contains("Sign in with your JALNOTIA account (Account) before using Cloud Sync.", text);
        }
    }
}
