/*
 * Decides, without network access, whether licensed commands may run, using the encrypted cache
 * written after an online account check. RecordOnlineValidation turns an account snapshot into a
 * cache entry. CanUseLicensedCommands reads that entry back and rejects on a device mismatch, a
 * denied decision, a clock set back, license expiry, or more than 24 hours since validation. A
 * timer started at add-in load requests the current account in the background three seconds after
 * start and then hourly. It receives the Revit version string through a static field.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace JALNOTIA
{
    /// <summary>
    /// Runtime gate used before any licensed JALNOTIA command is allowed to start.
    /// Decisions come from the cached result of the last online check, which
    /// stays valid for a limited offline grace period.
    /// </summary>
    internal static class JalnotiaLicenseGateService
    {
        /// <summary>
        /// Hours a cached allowed decision stays usable after ValidatedUtc; for example, validation
        /// at 09:00 UTC means access ends after 09:00 UTC the next day.
        /// </summary>
        private const int OfflineGraceHours = 24;
        /// <summary>
        /// Slack for small clock drift: with ValidatedUtc at 12:00, a current time of 11:55 passes,
        /// but 11:49 is rejected as a rolled-back clock.
        /// </summary>
        private static readonly TimeSpan ClockRollbackTolerance = TimeSpan.FromMinutes(10);
        private static readonly object TimerLock = new object();
        private static Timer _validationTimer;
        private static string _revitVersion;

        /// <summary>
        /// Checks run in a fixed order and the first failing one sets reason; a missing or
        /// unreadable cache keeps the sign-in message. Because Allowed is checked before the time
        /// checks, a denied entry reports its stored reason even when it is also stale.
        /// </summary>
        public static bool CanUseLicensedCommands(out string reason)
        {
            reason = "Sign in to JALNOTIA and activate a license.";
            var cache = JalnotiaLicenseCacheStorage.Load();

            if (cache == null)
                return false;

            var hardwareDeviceId = JalnotiaAuthStorage.GetOrCreateDeviceId();
            if (!string.Equals(cache.DeviceId, hardwareDeviceId, StringComparison.OrdinalIgnoreCase))
            {
                reason = "JALNOTIA license is not activated for this computer.";
                return false;
            }

            if (!cache.Allowed)
            {
                reason = FriendlyReason(cache.Reason);
                return false;
            }

            if (DateTime.UtcNow < cache.ValidatedUtc.Subtract(ClockRollbackTolerance))
            {
                reason = "The computer clock is earlier than the last license check. Correct the date and time, then connect to the JALNOTIA license server.";
                return false;
            }

            // An expiry exactly equal to the current time already counts as expired.
            if (cache.LicenseExpiresUtc.HasValue && cache.LicenseExpiresUtc.Value <= DateTime.UtcNow)
            {
                reason = "JALNOTIA license has expired.";
                return false;
            }

            var graceUntil = cache.ValidatedUtc.AddHours(OfflineGraceHours);
            if (DateTime.UtcNow > graceUntil)
            {
                reason = "JALNOTIA must connect to the license server before continuing.";
                return false;
            }

            reason = "JALNOTIA license is valid.";
            return true;
        }

        public static void RecordOnlineValidation(JalnotiaAccountSnapshot account)
        {
            if (account == null)
                return;

            string reason;
            // The local decision is recomputed from the snapshot; the server's own LicenseReason,
            // when present, replaces only the stored message, not Allowed.
            var allowed = JalnotiaLicenseService.CanUseJalnotia(account, out reason);

            JalnotiaLicenseCacheStorage.Save(new JalnotiaLicenseCache
            {
                Allowed = allowed,
                Email = account.Email ?? string.Empty,
                OrganizationId = account.OrganizationId ?? string.Empty,
                CompanyName = account.CompanyName ?? string.Empty,
                DeviceId = account.DeviceId ?? JalnotiaAuthStorage.GetOrCreateDeviceId(),
                LicenseState = JalnotiaLicenseService.GetStateText(account.LicenseState),
                LicenseName = account.LicenseName ?? string.Empty,
                LicenseExpiresUtc = account.LicenseExpiresUtc,
                ValidatedUtc = DateTime.UtcNow,
                Reason = string.IsNullOrWhiteSpace(account.LicenseReason) ? reason : account.LicenseReason
            });
        }

        public static void ClearLicenseCache()
        {
            JalnotiaLicenseCacheStorage.Clear();
        }

        /// <summary>
        /// Returns the earlier of grace end and license expiry. For example, validation at 08:00
        /// with expiry at 20:00 the same day gives 20:00; with no expiry it gives 08:00 the next
        /// day. Returns null when there is no cache or the entry is denied; the device and clock
        /// checks are not applied here.
        /// </summary>
        public static DateTime? GetOfflineAccessUntilUtc()
        {
            var cache = JalnotiaLicenseCacheStorage.Load();
            if (cache == null || !cache.Allowed)
                return null;

            var graceUntil = cache.ValidatedUtc.AddHours(OfflineGraceHours);
            if (cache.LicenseExpiresUtc.HasValue && cache.LicenseExpiresUtc.Value < graceUntil)
                return cache.LicenseExpiresUtc.Value;

            return graceUntil;
        }

        public static void StartBackgroundValidation(string revitVersion)
        {
            lock (TimerLock)
            {
                // The version is updated even when the timer already exists, so a second call
                // changes what the next refresh sends without creating another timer.
                _revitVersion = revitVersion ?? string.Empty;
                if (_validationTimer != null)
                    return;

                // Callbacks run on a thread-pool thread, and each one only queues work, so a slow
                // server call does not hold up the timer.
                _validationTimer = new Timer(
                    _ => QueueValidation(),
                    null,
                    TimeSpan.FromSeconds(3),
                    TimeSpan.FromHours(1));
            }
        }

        public static void StopBackgroundValidation()
        {
            lock (TimerLock)
            {
                if (_validationTimer != null)
                {
                    _validationTimer.Dispose();
                    _validationTimer = null;
                }
            }
        }

        private static void QueueValidation()
        {
            // Runs detached: nothing awaits this task, so failures are caught here because nothing
            // else observes them.
            Task.Run(async () =>
            {
                try
                {
                    await JalnotiaAccountService.GetCurrentAccountAsync(_revitVersion);
                }
                catch (Exception ex)
                {
                    // Avoid a modal popup if the JALNOTIA server is offline.
                    JalnotiaLogService.Warning("LICENSE", "Background license validation failed: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Matching trims the text and ignores case, so " payment_required " maps like
        /// PAYMENT_REQUIRED. Unknown text is returned as given, which lets the plain sentences
        /// stored by RecordOnlineValidation pass through.
        /// </summary>
        private static string FriendlyReason(string reason)
        {
            switch ((reason ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "LICENSE_EXPIRED":
                    return "JALNOTIA license has expired.";
                case "LICENSE_NOT_ACTIVE":
                    return "JALNOTIA license is not active.";
                case "PAYMENT_REQUIRED":
                    return "Payment or license renewal is required to continue using JALNOTIA.";
                case "BILLING_PERIOD_MISSING":
                    return "The JALNOTIA subscription period is not configured. Contact support.";
                case "PROFILE_NOT_ACTIVE":
                    return "This JALNOTIA account is suspended or disabled.";
                case "LICENSE_NOT_STARTED":
                    return "JALNOTIA license has not started yet.";
                case "DEVICE_NOT_ACTIVATED":
                    return "This computer is not activated for JALNOTIA.";
                case "DEVICE_REVOKED":
                    return "JALNOTIA access for this computer was deactivated.";
                case "NO_LICENSE_ASSIGNMENT":
                    return "No JALNOTIA license is assigned to this account.";
                case "NO_ORGANIZATION":
                    return "No JALNOTIA company / organization is configured.";
                case "AUTH_REQUIRED":
                    return "Sign in to JALNOTIA first.";
                default:
                    return string.IsNullOrWhiteSpace(reason) ? "JALNOTIA license is not available." : reason;
            }
        }
    }
}
