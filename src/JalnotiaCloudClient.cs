/*
 * Defines the JSON shapes for the cloud sync API and one method that posts a request and returns
 * the parsed reply. A request names an action plus optional project and model identifiers, paging
 * or time bounds, and a list of openings. A reply carries ok and error status, the resolved
 * project and model, openings, revision conflicts and paging information. CallAsync builds a POST
 * with apikey and bearer headers and serializes through the JalnotiaApiClient helpers. It returns
 * a reply object instead of null whenever the request completes, filling Error when the HTTP
 * status failed and the body gave no message.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace JALNOTIA
{
    /// <summary>
    /// Only Action is always written. With EmitDefaultValue = false, members still at their default
    /// are left out of the JSON, so a null string, a null Openings list and an Offset of 0 are all
    /// omitted.
    /// </summary>
    [DataContract]
    internal sealed class JalnotiaCloudRequestDto
    {
        [DataMember(Name = "action")] public string Action { get; set; }
        [DataMember(Name = "organization_id", EmitDefaultValue = false)] public string OrganizationId { get; set; }
        [DataMember(Name = "project_id", EmitDefaultValue = false)] public string ProjectId { get; set; }
        [DataMember(Name = "project_key", EmitDefaultValue = false)] public string ProjectKey { get; set; }
        [DataMember(Name = "project_name", EmitDefaultValue = false)] public string ProjectName { get; set; }
        [DataMember(Name = "model_key", EmitDefaultValue = false)] public string ModelKey { get; set; }
        [DataMember(Name = "model_name", EmitDefaultValue = false)] public string ModelName { get; set; }
        [DataMember(Name = "discipline", EmitDefaultValue = false)] public string Discipline { get; set; }
        [DataMember(Name = "revit_version", EmitDefaultValue = false)] public string RevitVersion { get; set; }
        [DataMember(Name = "since", EmitDefaultValue = false)] public string Since { get; set; }
        /// <summary>
        /// Because Offset is a non-nullable int with EmitDefaultValue = false, offset 0 is never
        /// sent, so the server sees the same request with or without it. Offset 20 is written as
        /// "offset":20.
        /// </summary>
        [DataMember(Name = "offset", EmitDefaultValue = false)] public int Offset { get; set; }
        [DataMember(Name = "until", EmitDefaultValue = false)] public string Until { get; set; }
        [DataMember(Name = "openings", EmitDefaultValue = false)] public List<JalnotiaCloudOpeningDto> Openings { get; set; }
    }

    /// <summary>
    /// Used both in requests, through JalnotiaCloudRequestDto.Openings, and in replies, through
    /// JalnotiaCloudResponseDto.Openings.
    /// </summary>
    [DataContract]
    internal sealed class JalnotiaCloudOpeningDto
    {
        [DataMember(Name = "jalnotia_id")] public string JalnotiaId { get; set; }
        /// <summary>
        /// Both identifiers are optional. JalnotiaId is always sent, even when null, because it has no
        /// EmitDefaultValue setting.
        /// </summary>
        [DataMember(Name = "revit_unique_id", EmitDefaultValue = false)] public string RevitUniqueId { get; set; }
        /// <summary>
        /// Nullable, so a missing element id is omitted instead of being sent as 0.
        /// </summary>
        [DataMember(Name = "element_id", EmitDefaultValue = false)] public long? ElementId { get; set; }
        /// <summary>
        /// Revision and Status have no EmitDefaultValue setting, so they are always written, as 0
        /// and null when unset.
        /// </summary>
        [DataMember(Name = "revision")] public int Revision { get; set; }
        [DataMember(Name = "status")] public string Status { get; set; }
        [DataMember(Name = "level_name", EmitDefaultValue = false)] public string LevelName { get; set; }
        [DataMember(Name = "system_name", EmitDefaultValue = false)] public string SystemName { get; set; }
        [DataMember(Name = "shape", EmitDefaultValue = false)] public string Shape { get; set; }
        // Nullable: when omitted upstream means "no change", not "zero". Non-nullable
        // double defaults to 0.0 on deserialization and would silently overwrite the
        // cloud's width/height/diameter for every pull.
        [DataMember(Name = "width_mm", EmitDefaultValue = false)] public double? WidthMm { get; set; }
        [DataMember(Name = "height_mm", EmitDefaultValue = false)] public double? HeightMm { get; set; }
        [DataMember(Name = "diameter_mm", EmitDefaultValue = false)] public double? DiameterMm { get; set; }
        [DataMember(Name = "review_note", EmitDefaultValue = false)] public string ReviewNote { get; set; }
        [DataMember(Name = "submitted_at", EmitDefaultValue = false)] public string SubmittedAt { get; set; }
        [DataMember(Name = "reviewed_at", EmitDefaultValue = false)] public string ReviewedAt { get; set; }
        [DataMember(Name = "submitted_by", EmitDefaultValue = false)] public string SubmittedBy { get; set; }
        [DataMember(Name = "reviewed_by", EmitDefaultValue = false)] public string ReviewedBy { get; set; }
        [DataMember(Name = "submitted_by_name", EmitDefaultValue = false)] public string SubmittedByName { get; set; }
        [DataMember(Name = "reviewed_by_name", EmitDefaultValue = false)] public string ReviewedByName { get; set; }
        /// <summary>
        /// These revisions are non-nullable longs with EmitDefaultValue = false. A value of 0 is
        /// not sent, and a reply that lacks the field reads back as 0, so "absent" and "zero"
        /// cannot be told apart. JalnotiaCloudElementStorage stores this revision clamped to the
        /// int range.
        /// </summary>
        [DataMember(Name = "base_server_revision", EmitDefaultValue = false)] public long BaseServerRevision { get; set; }
        [DataMember(Name = "server_revision", EmitDefaultValue = false)] public long ServerRevision { get; set; }
        [DataMember(Name = "updated_at", EmitDefaultValue = false)] public string UpdatedAt { get; set; }
        [DataMember(Name = "payload", EmitDefaultValue = false)] public Dictionary<string, string> Payload { get; set; }
    }

    [DataContract]
    internal sealed class JalnotiaCloudProjectDto
    {
        [DataMember(Name = "id")] public string Id { get; set; }
        [DataMember(Name = "project_key")] public string ProjectKey { get; set; }
        [DataMember(Name = "name")] public string Name { get; set; }
    }

    [DataContract]
    internal sealed class JalnotiaCloudModelDto
    {
        [DataMember(Name = "id")] public string Id { get; set; }
        [DataMember(Name = "model_key")] public string ModelKey { get; set; }
    }

    /// <summary>
    /// Holds, for one opening id, the expected and actual server revisions together with the
    /// server's status. It is read only from JalnotiaCloudResponseDto.Conflicts.
    /// </summary>
    [DataContract]
    internal sealed class JalnotiaCloudConflictDto
    {
        [DataMember(Name = "jalnotia_id")] public string JalnotiaId { get; set; }
        [DataMember(Name = "expected_server_revision")] public long ExpectedServerRevision { get; set; }
        [DataMember(Name = "actual_server_revision")] public long ActualServerRevision { get; set; }
        [DataMember(Name = "server_status")] public string ServerStatus { get; set; }
    }

    /// <summary>
    /// Every member is read without defaults of its own, so a field missing from the body keeps its
    /// CLR default. A body without "ok" therefore reads as Ok = false.
    /// </summary>
    [DataContract]
    internal sealed class JalnotiaCloudResponseDto
    {
        [DataMember(Name = "ok")] public bool Ok { get; set; }
        [DataMember(Name = "error")] public string Error { get; set; }
        [DataMember(Name = "project")] public JalnotiaCloudProjectDto Project { get; set; }
        [DataMember(Name = "model")] public JalnotiaCloudModelDto Model { get; set; }
        [DataMember(Name = "openings")] public List<JalnotiaCloudOpeningDto> Openings { get; set; }
        [DataMember(Name = "conflicts")] public List<JalnotiaCloudConflictDto> Conflicts { get; set; }
        [DataMember(Name = "accepted")] public int Accepted { get; set; }
        [DataMember(Name = "has_more")] public bool HasMore { get; set; }
        /// <summary>
        /// Nullable, so a reply without next_offset gives null rather than 0.
        /// </summary>
        [DataMember(Name = "next_offset")] public int? NextOffset { get; set; }
        [DataMember(Name = "server_time")] public string ServerTime { get; set; }
        [DataMember(Name = "total")] public int Total { get; set; }
        [DataMember(Name = "counts")] public Dictionary<string, int> Counts { get; set; }
    }

    /// <summary>
    /// Stateless. It reuses the shared HttpClient and the serializer helpers of JalnotiaApiClient.
    /// </summary>
    internal static class JalnotiaCloudApiClient
    {
        /// <summary>
        /// Posts one request to the sync API with the project key and the user's bearer token, as
        /// JalnotiaApiClient.CallAccountApiAsync does for the account API.
        /// </summary>
        internal static async Task<JalnotiaCloudResponseDto> CallAsync(string accessToken, JalnotiaCloudRequestDto request)
        {
            var message = new HttpRequestMessage(HttpMethod.Post, JalnotiaBackendConfig.SyncApiUrl);
            message.Headers.Add("apikey", JalnotiaBackendConfig.PublishableKey);
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            message.Content = new StringContent(JalnotiaApiClient.Serialize(request), Encoding.UTF8, "application/json");

            // Network failures and exceptions from SendAsync or ReadAsStringAsync are not caught
            // here and reach the caller as exceptions, not as a reply object.
            var response = await JalnotiaApiClient.Client.SendAsync(message);
            string responseJson = await response.Content.ReadAsStringAsync();
            // If deserialization yields null, a failed reply with a generic error stands in, so
            // callers can read dto.Ok and dto.Error without a null check.
            var dto = JalnotiaApiClient.Deserialize<JalnotiaCloudResponseDto>(responseJson) ?? new JalnotiaCloudResponseDto
            {
                Ok = false,
                Error = "Invalid response from JALNOTIA Cloud."
            };
            // A server message wins over the status code. HTTP 500 with body {"ok":false} gives
            // Error "JALNOTIA Cloud returned HTTP 500.", and HTTP 500 with "error":"x" keeps "x".
            // HTTP 200 with ok false and no error leaves Error empty, because the status check
            // alone decides.
            if (!response.IsSuccessStatusCode && string.IsNullOrWhiteSpace(dto.Error))
                dto.Error = "JALNOTIA Cloud returned HTTP " + ((int)response.StatusCode) + ".";
            return dto;
        }
    }
}
