using System;
using System.Runtime.Serialization;

namespace JALNOTIA
{
    /// <summary>The signed-in session kept (encrypted) in session.dat.</summary>
    [DataContract]
    internal sealed class JalnotiaStoredSession
    {
        [DataMember(Name = "access_token")]
        public string AccessToken { get; set; }

        [DataMember(Name = "refresh_token")]
        public string RefreshToken { get; set; }

        [DataMember(Name = "expires_at_utc")]
        public DateTime ExpiresAtUtc { get; set; }

        [DataMember(Name = "email")]
        public string Email { get; set; }
    }

    [DataContract]
    internal sealed class JalnotiaSignInRequestDto
    {
        [DataMember(Name = "email")]
        public string Email { get; set; }

        [DataMember(Name = "password")]
        public string Password { get; set; }
    }

    [DataContract]
    internal sealed class JalnotiaSignUpRequestDto
    {
        [DataMember(Name = "email")]
        public string Email { get; set; }

        [DataMember(Name = "password")]
        public string Password { get; set; }

        [DataMember(Name = "data")]
        public JalnotiaSignUpMetadataDto Data { get; set; }
    }

    /// <summary>
    /// The reply of the sign-in, sign-up and refresh endpoints: tokens on success, else one of the
    /// error fields (and a code) the service fills.
    /// </summary>
    [DataContract]
    internal sealed class JalnotiaAuthResponseDto
    {
        [DataMember(Name = "access_token")]
        public string AccessToken { get; set; }

        [DataMember(Name = "refresh_token")]
        public string RefreshToken { get; set; }

        [DataMember(Name = "expires_in")]
        public int ExpiresIn { get; set; }

        [DataMember(Name = "user")]
        public JalnotiaAuthUserDto User { get; set; }

        [DataMember(Name = "error")]
        public string Error { get; set; }

        [DataMember(Name = "error_description")]
        public string ErrorDescription { get; set; }

        [DataMember(Name = "msg")]
        public string Message { get; set; }

        [DataMember(Name = "error_code")]
        public string Code { get; set; }
    }

    [DataContract]
    internal sealed class JalnotiaAuthUserDto
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "email")]
        public string Email { get; set; }
    }

    [DataContract]
    internal sealed class JalnotiaProfileDto
    {
        [DataMember(Name = "email")]
        public string Email { get; set; }

        [DataMember(Name = "display_name")]
        public string DisplayName { get; set; }
    }

    [DataContract]
    internal sealed class JalnotiaMembershipDto
    {
        [DataMember(Name = "org_id")]
        public string OrganizationId { get; set; }

        [DataMember(Name = "role")]
        public string Role { get; set; }

        [DataMember(Name = "organization")]
        public JalnotiaOrganizationDto Organization { get; set; }
    }

    [DataContract]
    internal sealed class JalnotiaOrganizationDto
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }
    }

    [DataContract]
    internal sealed class JalnotiaLicenseAssignmentDto
    {
        [DataMember(Name = "license")]
        public JalnotiaLicenseDto License { get; set; }
    }

    /// <summary>A device row of the account summary; the add-in reads none of its values.</summary>
    [DataContract]
    internal sealed class JalnotiaDeviceDto
    {
    }
}
