using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;
using Account = JALNOTIA.JalnotiaAccountService;

namespace JALNOTIA.Tests
{
    /// <summary>What lies behind the Account window, run against the server stand-in.</summary>
    public class AccountTests : IDisposable
    {
        /// <summary>
        /// This address is lower-case and unpadded. The first test signs up with a padded,
        /// mixed-case address and later signs in with this form, which only works if the two are
        /// matched ignoring spaces and case.
        /// </summary>
        private const string Email = "dana@example.com";
        private const string Password = "correct horse";
        private readonly TestBackend backend = new TestBackend();

        public void Dispose() { backend.Dispose(); }

        [Fact]
        public async Task CreateAccountSignInAndAccountSummaryRoundTripThroughTheServer()
        {
            // Account creation also signs in, so the SignOut that follows has a stored session to
            // remove.
            Assert.Equal("Account created and signed in.", (await Account.CreateAccountAsync(" Dana@Example.com ", Password, "Dana")).Message);
            Account.SignOut();
            Assert.Null(JalnotiaAuthStorage.LoadSession());

            var signedIn = await Account.SignInAsync(Email, Password);
            Assert.True(signedIn.Success, signedIn.Message);
            var session = JalnotiaAuthStorage.LoadSession();
            Assert.Equal(Email, session.Email);
            // The stored session is expected to last about an hour. The one-minute margin on each
            // side covers the time between sign-in and this check.
            Assert.InRange(session.ExpiresAtUtc, DateTime.UtcNow.AddMinutes(59), DateTime.UtcNow.AddMinutes(61));
            // Kept encrypted with ProtectedData, read back above.
            var stored = File.ReadAllBytes(Path.Combine(JalnotiaAuthStorage.GetAccountFolder(), "session.dat"));
            // The access token must not appear as readable UTF-8 anywhere in the file's bytes.
            Assert.DoesNotContain(session.AccessToken, Encoding.UTF8.GetString(stored));

            var account = await Account.GetCurrentAccountAsync("2026");
            Assert.True(account.IsSignedIn);
            Assert.Equal("Connected", account.BackendState);
            Assert.Equal(Email, account.Email);
            Assert.Equal("Dana", account.DisplayName);
            // A fresh user belongs to no organisation, so there is no role and the licence answer
            // carries NO_ORGANIZATION.
            Assert.Equal(JalnotiaUserRole.None, account.Role);
            Assert.Equal("NO_ORGANIZATION", account.LicenseReason);
        }

        [Fact]
        public async Task BlankFieldsAndShortPasswordsAreRefusedBeforeAnyCall()
        {
            // A whitespace-only email counts as blank.
            Assert.Equal("Email and password are required.", (await Account.SignInAsync(" ", Password)).Message);
            Assert.Equal("Email and password are required.", (await Account.SignInAsync(Email, "")).Message);
            Assert.Equal("Email and password are required.", (await Account.CreateAccountAsync("", Password, "Dana")).Message);
            // The server takes 7 characters; the add-in asks for 8 and never sends it.
            Assert.Equal("Password must contain at least 8 characters.", (await Account.CreateAccountAsync(Email, "1234567", "Dana")).Message);
            // The 8-character minimum applies to account creation only. A 7-character password at
            // sign-in is sent, and this fresh server, which holds no account, answers with its
            // credentials error.
            Assert.Equal("Incorrect email or password.", (await Account.SignInAsync(Email, "1234567")).Message);
        }

        [Fact]
        public async Task ServerAuthErrorsReachTheUser()
        {
            await Account.CreateAccountAsync(Email, Password, "Dana");
            Account.SignOut();

            var wrong = await Account.SignInAsync(Email, Password + "!");
            Assert.False(wrong.Success);
            Assert.Equal("Incorrect email or password.", wrong.Message);
            // A refused sign-in must leave no session behind.
            Assert.Null(JalnotiaAuthStorage.LoadSession());
            Assert.Equal("User already registered", (await Account.CreateAccountAsync(Email, Password, "Dana")).Message);
        }

        [Fact]
        public async Task ExpiredSessionIsRefreshedAndASpentRefreshTokenSignsOut()
        {
            await Account.CreateAccountAsync(Email, Password, "Dana");
            var stale = JalnotiaAuthStorage.LoadSession();
            // Backdating the expiry by five minutes makes the next account query refresh the
            // session instead of using the stored token.
            stale.ExpiresAtUtc = DateTime.UtcNow.AddMinutes(-5);
            JalnotiaAuthStorage.SaveSession(stale);

            Assert.Equal("Connected", (await Account.GetCurrentAccountAsync("2026")).BackendState);
            var fresh = JalnotiaAuthStorage.LoadSession();
            // The refresh replaces both tokens and keeps the email, with a new expiry about an
            // hour ahead.
            Assert.NotEqual(stale.AccessToken, fresh.AccessToken);
            Assert.NotEqual(stale.RefreshToken, fresh.RefreshToken);
            Assert.True(fresh.ExpiresAtUtc > DateTime.UtcNow.AddMinutes(58));
            Assert.Equal(Email, fresh.Email);

            // The server spends a refresh token once.
            JalnotiaAuthStorage.SaveSession(stale);
            // The stale session's refresh token was already spent by the refresh above, so no
            // token comes back and the account then reads as signed out.
            Assert.Null(await Account.GetValidAccessTokenAsync());
            Assert.False((await Account.GetCurrentAccountAsync("2026")).IsSignedIn);
        }

        [Fact]
        public async Task SignOutClearsSessionAndLicenceCache()
        {
            await Account.CreateAccountAsync(Email, Password, "Dana");
            // The account query is what writes the licence cache checked next.
            await Account.GetCurrentAccountAsync("2026");
            Assert.NotNull(JalnotiaLicenseCacheStorage.Load());

            Account.SignOut();

            Assert.Null(JalnotiaAuthStorage.LoadSession());
            Assert.Null(JalnotiaLicenseCacheStorage.Load());
            Assert.Equal("AUTH_REQUIRED", (await Account.GetCurrentAccountAsync("2026")).LicenseReason);
        }

        [Fact]
        public async Task TrialActivationAndDeactivationAreRefusedWithTheServersReason()
        {
            // Without a session, the trial request is refused before reaching the server.
            Assert.Equal("Sign in first.", (await Account.StartTrialAsync("Acme", "2026")).Message);
            await Account.CreateAccountAsync(Email, Password, "Dana");

            var trial = await Account.StartTrialAsync("Acme", "2026");
            Assert.False(trial.Success);
            Assert.Equal("This JALNOTIA server grants no trials.", trial.Message);

            string organizationId = backend.Server.Accounts.AddOrganization(Email, "Acme", "owner", "trial", DateTime.UtcNow.AddDays(30));
            var activation = await Account.ActivateCurrentDeviceAsync(organizationId, "2026");
            Assert.False(activation.Success);
            Assert.Equal("This JALNOTIA server activates no computers.", activation.Message);

            // Even though activation was refused, the account query picks up the organisation's
            // name and trial state, but no device record.
            var account = await Account.GetCurrentAccountAsync("2026");
            Assert.Equal("Acme", account.CompanyName);
            Assert.Equal(JalnotiaLicenseState.Trial, account.LicenseState);
            Assert.False(account.DeviceActivated);
            Assert.Null(account.DeviceRecordId);

            // An empty record id is refused locally. An unknown one reaches the server, whose
            // message is passed on.
            Assert.Equal("This computer is not currently activated.", (await Account.DeactivateCurrentDeviceAsync("")).Message);
            Assert.Equal("Device record not found.", (await Account.DeactivateCurrentDeviceAsync("no-such-record")).Message);
            // A refused deactivation leaves the recorded licence answer in place.
            Assert.NotNull(JalnotiaLicenseCacheStorage.Load());
        }
    }

    /// <summary>The licence gate the ribbon asks before each licensed command.</summary>
    public class LicenceGateTests : IDisposable
    {
        private readonly TestBackend backend = new TestBackend();

        public void Dispose() { backend.Dispose(); }

        [Fact]
        public async Task BackgroundValidationRecordsTheServersRefusalAndEveryAvailabilityClassRefuses()
        {
            await JalnotiaAccountService.CreateAccountAsync("dana@example.com", "correct horse", "Dana");
            // The organisation is active, but this computer was never activated, so the server's
            // refusal is DEVICE_NOT_ACTIVATED.
            backend.Server.Accounts.AddOrganization("dana@example.com", "Acme", "owner", "active", DateTime.UtcNow.AddDays(30));

            // As App.OnStartup / OnShutdown start and stop it; its first check runs after 3 s.
            JalnotiaLicenseGateService.StartBackgroundValidation("2026");
            try
            {
                // Polls every 100 ms for at most 200 rounds, about 20 seconds, until the validator
                // has written a cache.
                for (int i = 0; i < 200 && JalnotiaLicenseCacheStorage.Load() == null; i++)
                    Thread.Sleep(100);
            }
            finally
            {
                // Stopped in finally so the background check never outlives the test, even when
                // the wait throws.
                JalnotiaLicenseGateService.StopBackgroundValidation();
            }

            var cache = JalnotiaLicenseCacheStorage.Load();
            Assert.False(cache.Allowed);
            Assert.Equal("DEVICE_NOT_ACTIVATED", cache.Reason);
            string reason;
            // The gate reads the cached refusal and turns its reason code into the sentence shown
            // to the user.
            Assert.False(JalnotiaLicenseGateService.CanUseLicensedCommands(out reason));
            Assert.Equal("This computer is not activated for JALNOTIA.", reason);

            // Each class is asked where its document condition holds, so only the licence refuses.
            var coordination = new TestModel();
            var review = new TestModel();
            JalnotiaCloudDocumentStorage.Write(review.Doc,
                new JalnotiaCloudDocumentSettings { ProjectId = "p1", ModelKey = "m1", Discipline = "structure" }, "Connect");
            Assert.True(JalnotiaStructuralReviewService.IsStructuralReview(JalnotiaCloudDocumentStorage.Read(review.Doc)));
            Assert.False(new JalnotiaLicensedCommandAvailability().IsCommandAvailable(coordination.UiApp, new CategorySet()));
            Assert.False(new JalnotiaCoordinationCommandAvailability().IsCommandAvailable(coordination.UiApp, new CategorySet()));
            Assert.False(new JalnotiaStructuralReviewCommandAvailability().IsCommandAvailable(review.UiApp, new CategorySet()));
        }

        [Fact]
        public void GateRefusesCachesOfAnotherComputerAClockSetBackOrAnExpiredLicence()
        {
            string device = JalnotiaAuthStorage.GetOrCreateDeviceId();
            // Eleven minutes ago is beyond the 10-minute clock tolerance, so the expiry check
            // alone would refuse these caches.
            DateTime now = DateTime.UtcNow, expired = now.AddMinutes(-11);
            // Each cache fails one check before its licence's end could fail it;
            // an end more than the 10-minute clock tolerance before the last check leaves no clock
            // time at which they pass.
            AssertRefused("JALNOTIA license is not activated for this computer.",
                new JalnotiaLicenseCache { Allowed = true, DeviceId = Guid.NewGuid().ToString("N"), ValidatedUtc = now, LicenseExpiresUtc = expired });
            // The device matches, but a last check one hour ahead of now reads as the clock having
            // been set back.
            AssertRefused("The computer clock is earlier than the last license check. Correct the date and time, then connect to the JALNOTIA license server.",
                new JalnotiaLicenseCache { Allowed = true, DeviceId = device, ValidatedUtc = now.AddHours(1), LicenseExpiresUtc = expired });
            // Device and check time both pass here, leaving only the end 11 minutes ago to refuse.
            AssertRefused("JALNOTIA license has expired.",
                new JalnotiaLicenseCache { Allowed = true, DeviceId = device, ValidatedUtc = now, LicenseExpiresUtc = expired });
        }

        /// <summary>
        /// Writes the cache, checks the gate's refusal and wording, then clears the cache in
        /// finally so neither the next case nor another test sees it.
        /// </summary>
        private static void AssertRefused(string expectedReason, JalnotiaLicenseCache cache)
        {
            try
            {
                JalnotiaLicenseCacheStorage.Save(cache);
                string reason;
                Assert.False(JalnotiaLicenseGateService.CanUseLicensedCommands(out reason));
                Assert.Equal(expectedReason, reason);
            }
            finally
            {
                JalnotiaLicenseCacheStorage.Clear();
            }
        }
    }

    public class AboutTests
    {
        [Fact]
        public void AboutShowsTheVersionTheHostVersionAndTheLogFolder()
        {
            string text;
            // Run executes the command on a fresh model and hands back the text of the dialogs it
            // showed.
            Assert.Equal(Result.Succeeded, new TestModel().Run(new AboutCommand(), out text));
            Assert.StartsWith("JALNOTIA - About\nOpening Management Suite\n", text);
            Assert.Contains("\n\nVersion: 0.4.24\nBuild: Beta\nRevit: 2026\n", text);
            // The text must end with the folder path itself, with nothing after it.
            Assert.EndsWith("Local Log Folder:\n" + JalnotiaLogService.LogsFolder, text);
        }
    }
}
