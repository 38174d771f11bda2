/*
 * Manages the signed-in account and its license against a remote account service, covering
 * sign-in, sign-up, token refresh, trial start, and device activation or deactivation. Public
 * methods first check their inputs. Most then get a session through EnsureValidSessionAsync, which
 * reads the stored session and refreshes it when it is close to expiry. They then send a named
 * action through JalnotiaApiClient and turn the reply into a JalnotiaOperationResult or a
 * JalnotiaAccountSnapshot. Tokens are saved through SaveAuthResponse, and the license gate's cache
 * is cleared on sign-out and after a confirmed deactivation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace JALNOTIA
{
    /// <summary>
    /// Holds no fields of its own, so session and license state live only in JalnotiaAuthStorage
    /// and JalnotiaLicenseGateService.
    /// </summary>
    static class JalnotiaAccountService
    {
        /// <summary>
        /// Blank input is rejected before any network call. The email is trimmed both for the
        /// request and for the stored fallback email, but the password is sent exactly as typed.
        /// </summary>
        public static async Task<JalnotiaOperationResult> SignInAsync(
            string email,
            string password)
        {
            if (string.IsNullOrWhiteSpace(email) ||
                string.IsNullOrWhiteSpace(password))
            {
                return Fail("Email and password are required.");
            }

            try
            {
                JalnotiaAuthResponseDto response = await JalnotiaApiClient.SignInAsync(
                    email.Trim(),
                    password);

                // A reply that arrives but carries no access token still counts as a failure, and
                // GetAuthError turns its error fields into the message.
                if (response == null ||
                    string.IsNullOrWhiteSpace(response.AccessToken))
                {
                    return Fail(GetAuthError(response));
                }

                // The session is saved before Ok is returned, so the next EnsureValidSessionAsync
                // call finds the new token.
                SaveAuthResponse(response, email.Trim());

                return Ok("Signed in successfully.");
            }
            catch (Exception ex)
            {
                // Network or parsing exceptions are logged and reported as a failed result rather
                // than rethrown to the caller.
                JalnotiaLogService.Error(
                    "ACCOUNT",
                    "JALNOTIA sign-in failed.",
                    ex);

                return Fail("Could not connect to the JALNOTIA account service.");
            }
        }

        /// <summary>
        /// Checks inputs locally before calling sign-up, and a null display name is sent as an
        /// empty string.
        /// </summary>
        public static async Task<JalnotiaOperationResult> CreateAccountAsync(
            string email,
            string password,
            string displayName)
        {
            if (string.IsNullOrWhiteSpace(email) ||
                string.IsNullOrWhiteSpace(password))
            {
                return Fail("Email and password are required.");
            }

            // Length counts UTF-16 characters, so "abc12345" (8) passes and "abc1234" (7) fails.
            if (password.Length < 8)
            {
                return Fail("Password must contain at least 8 characters.");
            }

            try
            {
                JalnotiaAuthResponseDto response = await JalnotiaApiClient.SignUpAsync(
                    email.Trim(),
                    password,
                    displayName ?? string.Empty);

                if (response == null)
                {
                    return Fail("No response was received from the JALNOTIA account service.");
                }

                // When the service returns a token straight away, the account is saved as signed
                // in, just as in SignInAsync.
                if (!string.IsNullOrWhiteSpace(response.AccessToken))
                {
                    SaveAuthResponse(response, email.Trim());

                    return Ok("Account created and signed in.");
                }

                // A user id without a token means the account exists but is awaiting email
                // confirmation. This is reported as success, yet no session is saved, so the user
                // stays signed out.
                if (response.User != null &&
                    !string.IsNullOrWhiteSpace(response.User.Id))
                {
                    return Ok(
                        "Account created. Check your email for a confirmation " +
                        "message, then sign in.");
                }

                // Neither a token nor a user id came back, so the reply's error fields decide the
                // message.
                return Fail(GetAuthError(response));
            }
            catch (Exception ex)
            {
                JalnotiaLogService.Error(
                    "ACCOUNT",
                    "JALNOTIA account creation failed.",
                    ex);

                return Fail("Could not create the JALNOTIA account.");
            }
        }

        /// <summary>
        /// Clears both the stored session and the cached license result, so the license gate does
        /// not keep working from a validation made under the old session.
        /// </summary>
        public static void SignOut()
        {
            JalnotiaAuthStorage.ClearSession();
            JalnotiaLicenseGateService.ClearLicenseCache();
        }

        /// <summary>
        /// Returns null when there is no session or the refresh fails. If the refresh throws, it
        /// may return the old, possibly expired token.
        /// </summary>
        internal static async Task<string> GetValidAccessTokenAsync()
        {
            JalnotiaStoredSession session = await EnsureValidSessionAsync();

            return session?.AccessToken;
        }

        /// <summary>
        /// Builds the account view from up to two account API calls, account_summary and then
        /// license_status. Only the no-membership, no-license and successful license_status paths
        /// pass the snapshot to RecordOnlineValidation. The failure paths return without recording
        /// it.
        /// </summary>
        public static async Task<JalnotiaAccountSnapshot>
            GetCurrentAccountAsync(
                string revitVersion)
        {
            // Built up front and returned unchanged when no usable session or access token is
            // available.
            JalnotiaAccountSnapshot signedOutSnapshot =
                CreateSignedOutSnapshot(revitVersion);

            JalnotiaStoredSession session = await EnsureValidSessionAsync();

            if (session == null ||
                string.IsNullOrWhiteSpace(session.AccessToken))
            {
                return signedOutSnapshot;
            }

            try
            {
                JalnotiaEdgeResponseDto summary = await JalnotiaApiClient.CallAccountApiAsync(
                    session.AccessToken,
                    new JalnotiaEdgeRequestDto
                    {
                        Action = "account_summary"
                    });

                // When the summary fails, the user is shown as signed in with the session email,
                // but the license fields keep the signed-out defaults ("Sign in required",
                // AUTH_REQUIRED).
                if (summary == null || !summary.Ok)
                {
                    JalnotiaAccountSnapshot failedSnapshot =
                        CreateSignedOutSnapshot(revitVersion);

                    failedSnapshot.IsSignedIn = true;
                    failedSnapshot.Email = session.Email ?? string.Empty;
                    failedSnapshot.BackendState = summary != null &&
                        !string.IsNullOrWhiteSpace(summary.Error)
                            ? "Connection failed - " + summary.Error
                            : "Connection failed";

                    return failedSnapshot;
                }

                // The profile email wins over the session email only when it is non-blank. Role,
                // license state and organization fields are filled in by the steps below.
                JalnotiaAccountSnapshot snapshot = new JalnotiaAccountSnapshot
                {
                    IsSignedIn = true,
                    Email = summary.Profile == null ||
                            string.IsNullOrWhiteSpace(summary.Profile.Email)
                                ? session.Email ?? string.Empty
                                : summary.Profile.Email,
                    DisplayName = summary.Profile == null
                        ? string.Empty
                        : summary.Profile.DisplayName ?? string.Empty,
                    DeviceId = JalnotiaAuthStorage.GetOrCreateDeviceId(),
                    RevitVersion = revitVersion ?? string.Empty,
                    BackendState = "Connected",
                    LastValidationUtc = DateTime.UtcNow
                };

                // Only the first membership in the server's list is used, so a user in several
                // organizations is shown under the first one.
                JalnotiaMembershipDto membership =
                    summary.Memberships == null
                        ? null
                        : summary.Memberships.FirstOrDefault();

                // A user with no organization is recorded as validated with no license, using the
                // NO_ORGANIZATION reason.
                if (membership == null)
                {
                    snapshot.Role = JalnotiaUserRole.None;
                    snapshot.LicenseState = JalnotiaLicenseState.None;
                    snapshot.LicenseName = "No license";
                    snapshot.LicenseReason = "NO_ORGANIZATION";

                    JalnotiaLicenseGateService.RecordOnlineValidation(snapshot);

                    return snapshot;
                }

                snapshot.OrganizationId = membership.OrganizationId;
                snapshot.CompanyName =
                    membership.Organization == null
                        ? string.Empty
                        : membership.Organization.Name ?? string.Empty;
                snapshot.Role = ParseRole(membership.Role);

                // Picks the license whose organization id matches the membership's, so licenses
                // assigned for other organizations are ignored.
                JalnotiaLicenseDto license = FindLicenseForOrganization(
                    summary.LicenseAssignments,
                    membership.OrganizationId);

                if (license == null)
                {
                    snapshot.LicenseState = JalnotiaLicenseState.None;
                    snapshot.LicenseName = "No license";
                    snapshot.LicenseReason = "NO_LICENSE_ASSIGNMENT";

                    JalnotiaLicenseGateService.RecordOnlineValidation(snapshot);

                    return snapshot;
                }

                // These values come from the license assignment and act as a fallback when
                // license_status leaves a field empty.
                snapshot.LicenseName = license.PlanCode ?? "JALNOTIA";
                snapshot.LicenseState = ParseLicenseState(license.Status);
                snapshot.LicenseExpiresUtc = ParseDate(license.ExpiresAt);

                // Sends this computer's device id and Revit version so the server can report
                // whether this device is allowed and which device record it has.
                JalnotiaEdgeResponseDto activation = await JalnotiaApiClient.CallAccountApiAsync(
                    session.AccessToken,
                    new JalnotiaEdgeRequestDto
                    {
                        Action = "license_status",
                        OrganizationId = membership.OrganizationId,
                        DeviceId = snapshot.DeviceId,
                        RevitVersion = snapshot.RevitVersion
                    });

                if (activation != null &&
                    activation.Ok &&
                    activation.Data != null)
                {
                    snapshot.LicenseReason = activation.Data.Reason ?? string.Empty;
                    snapshot.DeviceActivated = activation.Data.Allowed;
                    snapshot.DeviceRecordId = activation.Data.DeviceRecordId;

                    // A server status overrides the assignment status only when it is non-blank.
                    // An expiry date overrides only when it parses, so an unreadable date keeps
                    // the earlier value.
                    if (!string.IsNullOrWhiteSpace(
                            activation.Data.LicenseStatus))
                    {
                        snapshot.LicenseState = ParseLicenseState(
                            activation.Data.LicenseStatus);
                    }

                    DateTime? expiresAt = ParseDate(
                        activation.Data.ExpiresAt);

                    if (expiresAt.HasValue)
                    {
                        snapshot.LicenseExpiresUtc = expiresAt;
                    }

                    // Reason codes are applied last and win over any status. For example, status
                    // "active" with reason "LICENSE_EXPIRED" ends as Expired, and reason
                    // "LICENSE_NOT_ACTIVE" ends as Suspended.
                    if (string.Equals(
                            activation.Data.Reason,
                            "LICENSE_EXPIRED",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        snapshot.LicenseState = JalnotiaLicenseState.Expired;
                    }

                    if (string.Equals(
                            activation.Data.Reason,
                            "LICENSE_NOT_ACTIVE",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        snapshot.LicenseState = JalnotiaLicenseState.Suspended;
                    }

                    JalnotiaLicenseGateService.RecordOnlineValidation(snapshot);

                    return snapshot;
                }

                // The license check failed, so the snapshot keeps the summary-based license name,
                // state and expiry. DeviceActivated is left at false, and nothing is recorded with
                // the license gate.
                snapshot.BackendState =
                    activation != null &&
                    !string.IsNullOrWhiteSpace(activation.Error)
                        ? "License check failed - " + activation.Error
                        : "License check failed";

                return snapshot;
            }
            catch (Exception ex)
            {
                JalnotiaLogService.Error(
                    "ACCOUNT",
                    "JALNOTIA account refresh failed.",
                    ex);

                // The session cannot be null here, because a null session returned earlier, before
                // the try block.
                JalnotiaAccountSnapshot failed =
                    CreateSignedOutSnapshot(revitVersion);

                failed.IsSignedIn = true;
                failed.Email = session.Email ?? string.Empty;
                failed.BackendState = "Connection failed";

                return failed;
            }
        }

        /// <summary>
        /// Runs two steps in order. start_trial creates the organization and returns its id, then
        /// activate_device registers this computer under that id. If the second step fails, the
        /// trial still exists, and the message says so.
        /// </summary>
        public static async Task<JalnotiaOperationResult> StartTrialAsync(
            string organizationName,
            string revitVersion)
        {
            if (string.IsNullOrWhiteSpace(organizationName))
            {
                return Fail("Company / organization name is required.");
            }

            // An expired session that cannot be refreshed comes back as null and stops the method
            // here.
            JalnotiaStoredSession session = await EnsureValidSessionAsync();

            if (session == null)
            {
                return Fail("Sign in first.");
            }

            try
            {
                JalnotiaEdgeResponseDto trialResponse = await JalnotiaApiClient.CallAccountApiAsync(
                    session.AccessToken,
                    new JalnotiaEdgeRequestDto
                    {
                        Action = "start_trial",
                        OrganizationName = organizationName.Trim()
                    });

                // The organization id is required, because the activation request below cannot be
                // built without it.
                if (trialResponse == null ||
                    !trialResponse.Ok ||
                    trialResponse.Data == null ||
                    string.IsNullOrWhiteSpace(
                        trialResponse.Data.OrganizationId))
                {
                    return Fail(GetEdgeError(trialResponse));
                }

                JalnotiaEdgeResponseDto activationResponse = await JalnotiaApiClient.CallAccountApiAsync(
                    session.AccessToken,
                    new JalnotiaEdgeRequestDto
                    {
                        Action = "activate_device",
                        OrganizationId =
                            trialResponse.Data.OrganizationId,
                        DeviceId = JalnotiaAuthStorage.GetOrCreateDeviceId(),
                        DeviceLabel = Environment.MachineName,
                        RevitVersion = revitVersion
                    });

                if (activationResponse == null ||
                    !activationResponse.Ok)
                {
                    return Fail(
                        "Trial was created, but this computer could not be " +
                        "activated. " +
                        GetEdgeError(activationResponse));
                }

                // The 30-day length is fixed text in this message and is not read from the server
                // reply.
                return Ok(
                    "30-day JALNOTIA trial started and this computer was activated.");
            }
            catch (Exception ex)
            {
                JalnotiaLogService.Error(
                    "ACCOUNT",
                    "JALNOTIA trial start failed.",
                    ex);

                return Fail("Could not start the JALNOTIA trial.");
            }
        }

        /// <summary>
        /// Sends the same activate_device request as the second trial step, but for an existing
        /// organization. The machine name is sent as the device label.
        /// </summary>
        public static async Task<JalnotiaOperationResult> ActivateCurrentDeviceAsync(
            string organizationId,
            string revitVersion)
        {
            if (string.IsNullOrWhiteSpace(organizationId))
            {
                return Fail("No JALNOTIA organization is available.");
            }

            JalnotiaStoredSession session = await EnsureValidSessionAsync();

            if (session == null)
            {
                return Fail("Sign in first.");
            }

            try
            {
                JalnotiaEdgeResponseDto response = await JalnotiaApiClient.CallAccountApiAsync(
                    session.AccessToken,
                    new JalnotiaEdgeRequestDto
                    {
                        Action = "activate_device",
                        OrganizationId = organizationId,
                        DeviceId = JalnotiaAuthStorage.GetOrCreateDeviceId(),
                        DeviceLabel = Environment.MachineName,
                        RevitVersion = revitVersion
                    });

                if (response == null || !response.Ok)
                {
                    return Fail(GetEdgeError(response));
                }

                return Ok("This computer is activated for JALNOTIA.");
            }
            catch (Exception ex)
            {
                JalnotiaLogService.Error(
                    "ACCOUNT",
                    "JALNOTIA device activation failed.",
                    ex);

                return Fail("Could not activate this computer.");
            }
        }

        /// <summary>
        /// Takes the server-side device record id, as stored in the snapshot's DeviceRecordId,
        /// rather than the local device id.
        /// </summary>
        public static async Task<JalnotiaOperationResult> DeactivateCurrentDeviceAsync(
            string deviceRecordId)
        {
            if (string.IsNullOrWhiteSpace(deviceRecordId))
            {
                return Fail("This computer is not currently activated.");
            }

            JalnotiaStoredSession session = await EnsureValidSessionAsync();

            if (session == null)
            {
                return Fail("Sign in first.");
            }

            try
            {
                JalnotiaEdgeResponseDto response = await JalnotiaApiClient.CallAccountApiAsync(
                    session.AccessToken,
                    new JalnotiaEdgeRequestDto
                    {
                        Action = "deactivate_device",
                        DeviceRecordId = deviceRecordId
                    });

                if (response == null || !response.Ok)
                {
                    return Fail(GetEdgeError(response));
                }

                // The cached license result is cleared only after the server confirms, so a failed
                // deactivation leaves the cache as it was.
                JalnotiaLicenseGateService.ClearLicenseCache();

                return Ok("JALNOTIA access for this computer was deactivated.");
            }
            catch (Exception ex)
            {
                JalnotiaLogService.Error(
                    "ACCOUNT",
                    "JALNOTIA device deactivation failed.",
                    ex);

                return Fail("Could not deactivate this computer.");
            }
        }

        /// <summary>
        /// Treats a token as valid only if it has more than two minutes left. For example, at
        /// 10:00:00 a token expiring at 10:01:59 is not later than 10:02:00, so it is refreshed.
        /// </summary>
        private static async Task<JalnotiaStoredSession>
            EnsureValidSessionAsync()
        {
            JalnotiaStoredSession session = JalnotiaAuthStorage.LoadSession();

            if (session == null)
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(session.AccessToken) &&
                session.ExpiresAtUtc >
                    DateTime.UtcNow.AddMinutes(2))
            {
                return session;
            }

            // Without a refresh token the caller gets null and treats the user as signed out,
            // though the stored session itself is left in place.
            if (string.IsNullOrWhiteSpace(session.RefreshToken))
            {
                return null;
            }

            try
            {
                JalnotiaAuthResponseDto refreshed =
                    await JalnotiaApiClient.RefreshTokenAsync(
                        session.RefreshToken);

                // A refresh reply without an access token also gives null, and the stored session
                // is not overwritten.
                if (refreshed == null ||
                    string.IsNullOrWhiteSpace(
                        refreshed.AccessToken))
                {
                    return null;
                }

                // The old session's email is passed as the fallback, so the email survives when
                // the refresh reply has no user.
                SaveAuthResponse(
                    refreshed,
                    session.Email);

                // Reloads from storage so the caller gets the session in the form SaveAuthResponse
                // just wrote.
                return JalnotiaAuthStorage.LoadSession();
            }
            catch
            {
                // A refresh that throws returns the old session rather than null, so callers still
                // see a signed-in user and may send a token that is near or past expiry.
                return session;
            }
        }

        /// <summary>
        /// An ExpiresIn of zero or less becomes 3600 seconds. Expiry is measured from the local
        /// clock at save time, so 3600 seconds saved at 12:00 UTC gives 13:00 UTC.
        /// </summary>
        private static void SaveAuthResponse(
            JalnotiaAuthResponseDto response,
            string fallbackEmail)
        {
            int expiresIn = response.ExpiresIn > 0
                ? response.ExpiresIn
                : 3600;

            JalnotiaAuthStorage.SaveSession(new JalnotiaStoredSession
            {
                AccessToken = response.AccessToken,
                RefreshToken = response.RefreshToken,
                ExpiresAtUtc = DateTime.UtcNow.AddSeconds(expiresIn),
                Email = response.User != null &&
                        !string.IsNullOrWhiteSpace(response.User.Email)
                    ? response.User.Email
                    : fallbackEmail
            });
        }

        /// <summary>
        /// Skips null assignments and assignments without a license, compares organization ids
        /// ignoring case, and returns the first match. Null or no match gives null.
        /// </summary>
        private static JalnotiaLicenseDto FindLicenseForOrganization(
            List<JalnotiaLicenseAssignmentDto> assignments,
            string organizationId)
        {
            if (assignments == null)
            {
                return null;
            }

            JalnotiaLicenseAssignmentDto match = assignments.FirstOrDefault(
                x => x != null &&
                     x.License != null &&
                     string.Equals(
                        x.License.OrganizationId,
                        organizationId,
                        StringComparison.OrdinalIgnoreCase));

            return match == null
                ? null
                : match.License;
        }

        /// <summary>
        /// Trims and lowercases first, so " Admin " maps to Admin. Null or any unknown role maps to
        /// None.
        /// </summary>
        private static JalnotiaUserRole ParseRole(string role)
        {
            string value = (role ?? string.Empty)
                .Trim()
                .ToLowerInvariant();

            if (value == "owner")
            {
                return JalnotiaUserRole.Owner;
            }

            if (value == "admin")
            {
                return JalnotiaUserRole.Admin;
            }

            if (value == "user")
            {
                return JalnotiaUserRole.User;
            }

            return JalnotiaUserRole.None;
        }

        /// <summary>
        /// Uses the same normalization as ParseRole. "cancelled" is grouped with "expired", and
        /// null or any unknown text maps to None.
        /// </summary>
        private static JalnotiaLicenseState ParseLicenseState(string state)
        {
            string value = (state ?? string.Empty)
                .Trim()
                .ToLowerInvariant();

            if (value == "trial")
            {
                return JalnotiaLicenseState.Trial;
            }

            if (value == "active")
            {
                return JalnotiaLicenseState.Active;
            }

            if (value == "expired" ||
                value == "cancelled")
            {
                return JalnotiaLicenseState.Expired;
            }

            if (value == "suspended")
            {
                return JalnotiaLicenseState.Suspended;
            }

            return JalnotiaLicenseState.None;
        }

        /// <summary>
        /// Null, blank or unparseable text gives null. Text without an offset is taken as UTC, and
        /// text with an offset is converted, so 14:00+02:00 becomes 12:00 UTC.
        /// </summary>
        private static DateTime? ParseDate(string value)
        {
            DateTime parsed;

            if (DateTime.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal |
                    DateTimeStyles.AssumeUniversal,
                out parsed))
            {
                // AdjustToUniversal already produces a UTC-kind value, so this conversion leaves
                // the time unchanged.
                return parsed.ToUniversalTime();
            }

            return null;
        }

        /// <summary>
        /// The default state shown while signed out, also used as the base for the failure
        /// snapshots. It calls GetOrCreateDeviceId, so a device id exists even when no one is
        /// signed in.
        /// </summary>
        private static JalnotiaAccountSnapshot CreateSignedOutSnapshot(
            string revitVersion)
        {
            return new JalnotiaAccountSnapshot
            {
                IsSignedIn = false,
                Email = string.Empty,
                DisplayName = string.Empty,
                CompanyName = string.Empty,
                Role = JalnotiaUserRole.None,
                LicenseState = JalnotiaLicenseState.None,
                LicenseName = "Sign in required",
                DeviceId = JalnotiaAuthStorage.GetOrCreateDeviceId(),
                DeviceActivated = false,
                LicenseReason = "AUTH_REQUIRED",
                BackendState = "Ready - sign in to JALNOTIA",
                RevitVersion = revitVersion ?? string.Empty
            };
        }

        /// <summary>
        /// Takes the error text in order of preference: ErrorDescription, then Message, then Error.
        /// Known codes or phrases become friendly messages, other text is returned raw, and empty
        /// input gives a generic message.
        /// </summary>
        private static string GetAuthError(
            JalnotiaAuthResponseDto response)
        {
            if (response == null)
            {
                return "No response was received from the JALNOTIA account service.";
            }

            string rawError = !string.IsNullOrWhiteSpace(response.ErrorDescription)
                ? response.ErrorDescription
                : !string.IsNullOrWhiteSpace(response.Message)
                    ? response.Message
                    : response.Error;

            string code = (response.Code ?? string.Empty)
                .Trim()
                .ToLowerInvariant();

            string lower = (rawError ?? string.Empty)
                .Trim()
                .ToLowerInvariant();

            // Both checks ignore case. For example, code "Invalid_Credentials" or text "Invalid
            // login credentials" both map to the incorrect email or password message.
            if (code == "invalid_credentials" ||
                lower.Contains("invalid login credentials"))
            {
                return "Incorrect email or password.";
            }

            if (code == "email_not_confirmed" ||
                lower.Contains("email not confirmed"))
            {
                return "Please confirm your email address before signing in.";
            }

            if (!string.IsNullOrWhiteSpace(rawError))
            {
                return rawError;
            }

            return "Authentication failed.";
        }

        /// <summary>
        /// Uses the server's Error field when it is present and a generic message otherwise. A null
        /// response also gets the generic message.
        /// </summary>
        private static string GetEdgeError(
            JalnotiaEdgeResponseDto response)
        {
            return response != null &&
                   !string.IsNullOrWhiteSpace(response.Error)
                       ? FriendlyServerError(response.Error)
                       : "JALNOTIA server request failed.";
        }

        /// <summary>
        /// Matches substrings after uppercasing, and the first match in the order below wins. For
        /// example, "error: device_limit_reached" gives the device limit message, while unmatched
        /// text is returned with its original casing.
        /// </summary>
        private static string FriendlyServerError(string error)
        {
            string normalized = (error ?? string.Empty).ToUpperInvariant();

            if (normalized.Contains("TRIAL_ALREADY_CLAIMED"))
            {
                return "This account has already used its JALNOTIA trial.";
            }

            if (normalized.Contains("DEVICE_LIMIT_REACHED"))
            {
                return "The JALNOTIA device limit has been reached for this license.";
            }

            if (normalized.Contains("LICENSE_EXPIRED"))
            {
                return "The JALNOTIA license has expired.";
            }

            if (normalized.Contains("LICENSE_NOT_ACTIVE"))
            {
                return "The JALNOTIA license is not active.";
            }

            return error;
        }

        /// <summary>
        /// Builds a successful result carrying the message shown to the user.
        /// </summary>
        private static JalnotiaOperationResult Ok(string message)
        {
            return new JalnotiaOperationResult
            {
                Success = true,
                Message = message
            };
        }

        /// <summary>
        /// Builds a failed result. Every validation, server and exception failure in this class
        /// returns through here.
        /// </summary>
        private static JalnotiaOperationResult Fail(string message)
        {
            return new JalnotiaOperationResult
            {
                Success = false,
                Message = message
            };
        }
    }
}
