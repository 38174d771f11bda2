/*
 * Turns an account snapshot into an allow or deny decision with a user-facing reason, and maps
 * license states to the uppercase text stored in the license cache. Sign-in and device activation
 * are checked before the license state.
 */
using System;

namespace JALNOTIA
{
    internal static class JalnotiaLicenseService
    {
        /// <summary>
        /// Only Trial and Active can allow use, and only while any expiry lies in the future;
        /// BetaOpen, None and any unlisted state fall to the default denial. For example, Active
        /// with an expiry one minute ago gives false with the expired message, while Active with no
        /// expiry gives true.
        /// </summary>
        public static bool CanUseJalnotia(JalnotiaAccountSnapshot account, out string reason)
        {
            reason = "JALNOTIA access is unavailable.";

            if (account == null || !account.IsSignedIn)
            {
                reason = "Sign in to JALNOTIA first.";
                return false;
            }

            if (!account.DeviceActivated)
            {
                reason = "This computer is not activated for JALNOTIA.";
                return false;
            }

            switch (account.LicenseState)
            {
                case JalnotiaLicenseState.Trial:
                case JalnotiaLicenseState.Active:
                    if (account.LicenseExpiresUtc.HasValue && account.LicenseExpiresUtc.Value <= DateTime.UtcNow)
                    {
                        reason = "JALNOTIA license has expired.";
                        return false;
                    }

                    reason = account.LicenseState == JalnotiaLicenseState.Trial
                        ? "JALNOTIA trial is active."
                        : "JALNOTIA license is active.";
                    return true;

                case JalnotiaLicenseState.Expired:
                    reason = "JALNOTIA license has expired.";
                    return false;

                case JalnotiaLicenseState.Suspended:
                    reason = "JALNOTIA license is suspended.";
                    return false;

                default:
                    reason = "No active JALNOTIA license is available.";
                    return false;
            }
        }

        /// <summary>
        /// Unlisted states map to NONE, so the text RecordOnlineValidation stores as LicenseState
        /// is never empty.
        /// </summary>
        public static string GetStateText(JalnotiaLicenseState state)
        {
            switch (state)
            {
                case JalnotiaLicenseState.BetaOpen:
                    return "BETA OPEN";
                case JalnotiaLicenseState.Trial:
                    return "TRIAL";
                case JalnotiaLicenseState.Active:
                    return "ACTIVE";
                case JalnotiaLicenseState.Expired:
                    return "EXPIRED";
                case JalnotiaLicenseState.Suspended:
                    return "SUSPENDED";
                default:
                    return "NONE";
            }
        }
    }
}
