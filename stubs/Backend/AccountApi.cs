// Stand-in of the JALNOTIA account/licence server (not part of the add-in):
// /functions/v1/jalnotia-account-api. It answers account_summary from what it holds (the signed-up
// profile, the organisations and licences an administrator gave the user) and is a licence server
// that ALWAYS refuses: license_status answers data.allowed = false with a reason, start_trial and
// activate_device are refused, so no computer is ever activated and deactivate_device finds no
// device record.
using System;
using System.Collections.Generic;
using System.Linq;

namespace JALNOTIA.Backend
{
    public sealed class AccountApi
    {
        private sealed class Organization
        {
            public string Id;
            public string Name;
            public string LicenseId;
            public string PlanCode;
            public string LicenseStatus;
            public DateTime? LicenseExpiresUtc;
        }

        private sealed class Membership
        {
            public string UserId;
            public Organization Organization;
            public string Role;
        }

        private readonly BackendServer server;
        private readonly List<Membership> memberships = new List<Membership>();

        internal AccountApi(BackendServer server)
        {
            this.server = server;
            server.Route("/functions/v1/jalnotia-account-api", Handle);
        }

        /// <summary>
        /// What the server's administrator does: adds a signed-up user to the organisation of that
        /// name, made where there is none, with its licence (status trial, active, expired,
        /// cancelled or suspended) set as given. Returns the organisation's id.
        /// </summary>
        public string AddOrganization(string email, string name, string role, string licenseStatus, DateTime? licenseExpiresUtc)
        {
            string userId = server.Auth.UserIdOfEmail(email);
            if (userId == null) throw new ArgumentException("No user signed up as " + email + ".");
            lock (server.Sync)
            {
                var organization = memberships.Select(m => m.Organization).FirstOrDefault(o => o.Name == name)
                    ?? new Organization { Id = Guid.NewGuid().ToString(), Name = name, LicenseId = Guid.NewGuid().ToString(), PlanCode = "JALNOTIA" };
                organization.LicenseStatus = licenseStatus;
                organization.LicenseExpiresUtc = licenseExpiresUtc;
                memberships.Add(new Membership { UserId = userId, Organization = organization, Role = role });
                return organization.Id;
            }
        }

        /// <summary>The organisations the user belongs to (the sync API keeps projects per organisation).</summary>
        internal List<string> OrganizationIdsOf(string userId)
        {
            return memberships.Where(m => m.UserId == userId).Select(m => m.Organization.Id).ToList();
        }

        private BackendReply Handle(BackendRequest request)
        {
            string userId = server.Auth.UserIdOf(request.BearerToken);
            if (userId == null)
                return Failed(401, "Invalid or expired access token.");

            string action = request.Text("action");
            switch (action)
            {
                case "account_summary":
                    return Summary(userId);
                case "license_status":
                    return LicenseStatus(userId, request.Text("organization_id"));
                case "start_trial":
                    return Failed(403, "This JALNOTIA server grants no trials.");
                case "activate_device":
                    return Failed(403, "This JALNOTIA server activates no computers.");
                case "deactivate_device":
                    return string.IsNullOrEmpty(request.Text("device_record_id"))
                        ? Failed(400, "device_record_id is required.")
                        : Failed(404, "Device record not found.");
                default:
                    return Failed(400, "Unknown action: " + (action ?? "(none)") + ".");
            }
        }

        private BackendReply Summary(string userId)
        {
            List<Membership> mine;
            mine = memberships.Where(m => m.UserId == userId).ToList();

            return BackendServer.Reply(200,
                "ok", true,
                "profile", new Dictionary<string, object>
                {
                    { "email", server.Auth.EmailOf(userId) },
                    { "display_name", server.Auth.DisplayNameOf(userId) }
                },
                "memberships", mine.Select(m => new Dictionary<string, object>
                {
                    { "org_id", m.Organization.Id },
                    { "role", m.Role },
                    { "organization", new Dictionary<string, object> { { "name", m.Organization.Name } } }
                }).ToList(),
                "license_assignments", mine.Select(m => new Dictionary<string, object>
                {
                    { "license", new Dictionary<string, object>
                        {
                            { "id", m.Organization.LicenseId },
                            { "org_id", m.Organization.Id },
                            { "plan_code", m.Organization.PlanCode },
                            { "status", m.Organization.LicenseStatus },
                            { "expires_at", m.Organization.LicenseExpiresUtc }
                        }
                    }
                }).ToList(),
                // No computer is ever activated here, so no user has a device record.
                "devices", new List<object>());
        }

        private BackendReply LicenseStatus(string userId, string organizationId)
        {
            Membership membership;
            membership = memberships.FirstOrDefault(m => m.UserId == userId &&
                    string.Equals(m.Organization.Id, organizationId, StringComparison.OrdinalIgnoreCase));
            if (membership == null)
                return Refusal("NO_ORGANIZATION", null);

            var organization = membership.Organization;
            string status = (organization.LicenseStatus ?? string.Empty).ToLowerInvariant();
            string reason =
                status == "expired" || status == "cancelled" ||
                (organization.LicenseExpiresUtc.HasValue && organization.LicenseExpiresUtc.Value <= DateTime.UtcNow)
                    ? "LICENSE_EXPIRED"
                    : status != "trial" && status != "active"
                        ? "LICENSE_NOT_ACTIVE"
                        : "DEVICE_NOT_ACTIVATED";
            return Refusal(reason, membership);
        }

        /// <summary>The only answer license_status gives: not allowed, with the reason.</summary>
        private static BackendReply Refusal(string reason, Membership membership)
        {
            var data = new Dictionary<string, object> { { "allowed", false }, { "reason", reason } };
            if (membership != null)
            {
                data["organization_id"] = membership.Organization.Id;
                data["organization_name"] = membership.Organization.Name;
                data["role"] = membership.Role;
                data["license_id"] = membership.Organization.LicenseId;
                data["plan_code"] = membership.Organization.PlanCode;
                data["license_status"] = membership.Organization.LicenseStatus;
                data["expires_at"] = membership.Organization.LicenseExpiresUtc;
                data["device_status"] = "not_activated";
            }
            return BackendServer.Reply(200, "ok", true, "data", data);
        }

        private static BackendReply Failed(int status, string error)
        {
            return BackendServer.Reply(status, "ok", false, "error", error);
        }
    }
}
