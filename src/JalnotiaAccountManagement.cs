/*
 * Declares the data shapes for account and license handling: an in-memory snapshot of sign-in,
 * license and device state, a license cache record, request and response bodies for a backend
 * service, and a plain success-and-message result. The classes marked DataContract are read and
 * written through DataContractJsonSerializer, which matches JSON keys to the DataMember names
 * rather than to the property names. Renaming a property is therefore harmless, but changing a
 * Name breaks the wire format. None of these classes holds logic; they only carry values between
 * the code that fills and reads them.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using WpfApp = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfTextWrapping = System.Windows.TextWrapping;

namespace JALNOTIA
{
    /// <summary>
    /// Carries no DataContract attribute and keeps role and license state as enums, unlike the
    /// cache below, which stores license state as text.
    /// </summary>
    internal sealed class JalnotiaAccountSnapshot
    {
        public bool IsSignedIn { get; set; }
        public string Email { get; set; }
        public string DisplayName { get; set; }
        public string CompanyName { get; set; }
        public string OrganizationId { get; set; }
        public JalnotiaUserRole Role { get; set; }
        public JalnotiaLicenseState LicenseState { get; set; }
        public string LicenseName { get; set; }
        /// <summary>
        /// Both dates are nullable, so an unset value stays null rather than becoming a default
        /// DateTime.
        /// </summary>
        public DateTime? LicenseExpiresUtc { get; set; }
        public DateTime? LastValidationUtc { get; set; }
        public string DeviceId { get; set; }
        public string DeviceRecordId { get; set; }
        public bool DeviceActivated { get; set; }
        public string LicenseReason { get; set; }
        public string BackendState { get; set; }
        public string RevitVersion { get; set; }
    }

    [DataContract]
    internal sealed class JalnotiaLicenseCache
    {
        [DataMember(Name = "allowed")]
        public bool Allowed { get; set; }
        [DataMember(Name = "email")]
        public string Email { get; set; }
        [DataMember(Name = "organization_id")]
        public string OrganizationId { get; set; }
        [DataMember(Name = "company_name")]
        public string CompanyName { get; set; }
        [DataMember(Name = "device_id")]
        public string DeviceId { get; set; }
        /// <summary>
        /// License state is kept as a string in the cache, so the snapshot's enum value has to be
        /// turned to and from text around it.
        /// </summary>
        [DataMember(Name = "license_state")]
        public string LicenseState { get; set; }
        [DataMember(Name = "license_name")]
        public string LicenseName { get; set; }
        [DataMember(Name = "license_expires_utc")]
        public DateTime? LicenseExpiresUtc { get; set; }
        /// <summary>
        /// ValidatedUtc is not nullable, so it is always written and reads back as
        /// DateTime.MinValue if absent; DataContractJsonSerializer writes DateTime in its own
        /// "/Date(milliseconds)/" form rather than ISO text.
        /// </summary>
        [DataMember(Name = "validated_utc")]
        public DateTime ValidatedUtc { get; set; }
        [DataMember(Name = "reason")]
        public string Reason { get; set; }
    }

    [DataContract]
    internal sealed class JalnotiaSignUpMetadataDto
    {
        [DataMember(Name = "display_name")]
        public string DisplayName { get; set; }
    }

    [DataContract]
    internal sealed class JalnotiaRefreshRequestDto
    {
        /// <summary>
        /// Serializes to a one-key body such as {"refresh_token":"..."}.
        /// </summary>
        [DataMember(Name = "refresh_token")]
        public string RefreshToken { get; set; }
    }

    [DataContract]
    internal sealed class JalnotiaLicenseDto
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "org_id")]
        public string OrganizationId { get; set; }

        [DataMember(Name = "plan_code")]
        public string PlanCode { get; set; }

        [DataMember(Name = "status")]
        public string Status { get; set; }

        /// <summary>
        /// Seats and MaxDevicesPerUser are plain ints, so a missing key leaves them at 0, which
        /// cannot be told apart from an explicit zero.
        /// </summary>
        [DataMember(Name = "seats")]
        public int Seats { get; set; }

        [DataMember(Name = "max_devices_per_user")]
        public int MaxDevicesPerUser { get; set; }

        /// <summary>
        /// Dates here arrive as raw strings and are not parsed by this class.
        /// </summary>
        [DataMember(Name = "starts_at")]
        public string StartsAt { get; set; }

        [DataMember(Name = "expires_at")]
        public string ExpiresAt { get; set; }

        [DataMember(Name = "trial_ends_at")]
        public string TrialEndsAt { get; set; }

        [DataMember(Name = "billing_type")]
        public string BillingType { get; set; }

        [DataMember(Name = "billing_status")]
        public string BillingStatus { get; set; }

        [DataMember(Name = "current_period_end")]
        public string CurrentPeriodEnd { get; set; }

        [DataMember(Name = "grace_ends_at")]
        public string GraceEndsAt { get; set; }

        [DataMember(Name = "cancel_at_period_end")]
        public bool CancelAtPeriodEnd { get; set; }
    }

    [DataContract]
    internal sealed class JalnotiaEdgeRequestDto
    {
        /// <summary>
        /// EmitDefaultValue = false on every member drops null properties from the JSON, so a
        /// request carries only the fields set for its action; setting just Action and DeviceId
        /// yields {"action":...,"device_id":...}.
        /// </summary>
        [DataMember(Name = "action", EmitDefaultValue = false)]
        public string Action { get; set; }

        [DataMember(Name = "organization_name", EmitDefaultValue = false)]
        public string OrganizationName { get; set; }

        [DataMember(Name = "organization_id", EmitDefaultValue = false)]
        public string OrganizationId { get; set; }

        [DataMember(Name = "device_id", EmitDefaultValue = false)]
        public string DeviceId { get; set; }

        [DataMember(Name = "device_label", EmitDefaultValue = false)]
        public string DeviceLabel { get; set; }

        [DataMember(Name = "revit_version", EmitDefaultValue = false)]
        public string RevitVersion { get; set; }

        [DataMember(Name = "device_record_id", EmitDefaultValue = false)]
        public string DeviceRecordId { get; set; }
    }

    [DataContract]
    internal sealed class JalnotiaEdgeDataDto
    {
        /// <summary>
        /// Allowed stays false when the key is absent.
        /// </summary>
        [DataMember(Name = "allowed")]
        public bool Allowed { get; set; }

        [DataMember(Name = "reason")]
        public string Reason { get; set; }

        [DataMember(Name = "organization_id")]
        public string OrganizationId { get; set; }

        [DataMember(Name = "organization_name")]
        public string OrganizationName { get; set; }

        [DataMember(Name = "organization_slug")]
        public string OrganizationSlug { get; set; }

        [DataMember(Name = "role")]
        public string Role { get; set; }

        [DataMember(Name = "license_id")]
        public string LicenseId { get; set; }

        [DataMember(Name = "plan_code")]
        public string PlanCode { get; set; }

        [DataMember(Name = "license_status")]
        public string LicenseStatus { get; set; }

        [DataMember(Name = "trial_ends_at")]
        public string TrialEndsAt { get; set; }

        [DataMember(Name = "billing_type")]
        public string BillingType { get; set; }

        [DataMember(Name = "billing_status")]
        public string BillingStatus { get; set; }

        [DataMember(Name = "expires_at")]
        public string ExpiresAt { get; set; }

        /// <summary>
        /// DaysRemaining is nullable, so a missing or null value stays null rather than reading as
        /// 0 days.
        /// </summary>
        [DataMember(Name = "days_remaining")]
        public int? DaysRemaining { get; set; }

        /// <summary>
        /// The "device_id" key maps to DeviceRecordId here, while in the request DTO the same key
        /// carries the local DeviceId, so the one key holds different values in each direction.
        /// </summary>
        [DataMember(Name = "device_id")]
        public string DeviceRecordId { get; set; }

        [DataMember(Name = "device_status")]
        public string DeviceStatus { get; set; }

        [DataMember(Name = "last_validated_at")]
        public string LastValidatedAt { get; set; }
    }

    [DataContract]
    internal sealed class JalnotiaEdgeResponseDto
    {
        [DataMember(Name = "ok")]
        public bool Ok { get; set; }

        [DataMember(Name = "error")]
        public string Error { get; set; }

        [DataMember(Name = "profile")]
        public JalnotiaProfileDto Profile { get; set; }

        /// <summary>
        /// Collections left out of the response stay null rather than empty, so readers need a null
        /// check before iterating.
        /// </summary>
        [DataMember(Name = "memberships")]
        public List<JalnotiaMembershipDto> Memberships { get; set; }

        [DataMember(Name = "license_assignments")]
        public List<JalnotiaLicenseAssignmentDto> LicenseAssignments { get; set; }

        [DataMember(Name = "devices")]
        public List<JalnotiaDeviceDto> Devices { get; set; }

        [DataMember(Name = "data")]
        public JalnotiaEdgeDataDto Data { get; set; }
    }

    /// <summary>
    /// Plain outcome pair: Success flags the result and Message carries accompanying text.
    /// </summary>
    internal sealed class JalnotiaOperationResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }
}
