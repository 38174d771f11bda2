// Stand-in of the JALNOTIA sync server (not part of the add-in): /functions/v1/jalnotia-sync-api.
// A small in-memory store of projects (by organisation and project key), the models connected to
// them and their opening rows (by jalnotia_id within a project), each row with a server revision
// that every accepted change raises. Actions: connect_model, push_openings, pull_changes and
// review_openings. A change based on another server revision than the current one is a conflict
// and leaves the row as it is. The add-in reads the replies with DataContractJsonSerializer, so
// absent values are left out (never null) and dictionaries (payload) keep their Key/Value array form.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace JALNOTIA.Backend
{
    public sealed class SyncApi
    {
        private const int MaximumUploadRows = 500;
        private const string TimeFormat = "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'";
        private static readonly string[] ReviewStatuses = { "APPROVED", "CHANGES_REQUIRED", "REJECTED" };
        /// <summary>The row members an upload may set (besides jalnotia_id, revision and status).</summary>
        private static readonly string[] UploadedFields =
        {
            "revit_unique_id", "element_id", "level_name", "system_name", "shape", "width_mm", "height_mm",
            "diameter_mm", "review_note", "submitted_at", "reviewed_at", "payload"
        };

        private sealed class Project
        {
            public string Id;
            public string Scope;
            public string Key;
            public string Name;
            public readonly List<Model> Models = new List<Model>();
            public readonly Dictionary<string, Row> Rows = new Dictionary<string, Row>(StringComparer.OrdinalIgnoreCase);
        }

        private sealed class Model
        {
            public string Id;
            public string Key;
            public string Name;
            public string Discipline;
            public string RevitVersion;
        }

        private sealed class Row
        {
            public string JalnotiaId;
            public string ModelKey;
            public long ServerRevision;
            public DateTime UpdatedUtc;
            /// <summary>revision, status and the other members, as the add-in reads them.</summary>
            public readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.Ordinal);
        }

        private readonly BackendServer server;
        private readonly List<Project> projects = new List<Project>();
        private DateTime lastStamp = DateTime.MinValue;

        internal SyncApi(BackendServer server)
        {
            this.server = server;
            server.Route("/functions/v1/jalnotia-sync-api", Handle);
        }

        /// <summary>Rows per pull_changes page.</summary>
        public int PageSize { get; set; } = 100;

        private BackendReply Handle(BackendRequest request)
        {
            string userId = server.Auth.UserIdOf(request.BearerToken);
            if (userId == null)
                return Failed(401, "Invalid or expired access token.");

            string action = request.Text("action");
            if (action == "connect_model")
                return Connect(request, userId);
            if (action != "push_openings" && action != "pull_changes" && action != "review_openings")
                return Failed(400, "Unknown action: " + (action ?? "(none)") + ".");

            string projectId = request.Text("project_id");
            var project = projects.FirstOrDefault(p => p.Id == projectId && Scopes(userId).Contains(p.Scope));
            if (project == null)
                return Failed(404, "Project not found.");
            if (action == "pull_changes")
                return Pull(request, project);
            var model = project.Models.FirstOrDefault(m => string.Equals(m.Key, request.Text("model_key"), StringComparison.Ordinal));
            if (model == null)
                return Failed(400, "The model is not connected to this project.");
            List<Dictionary<string, object>> openings;
            string error = Openings(request, out openings);
            if (error != null)
                return Failed(400, error);
            return action == "push_openings" ? Push(project, model, openings, userId) : Review(project, model, openings, userId);
        }

        /// <summary>Upserts the project by (organisation, key) and the model by (project, model key).</summary>
        private BackendReply Connect(BackendRequest request, string userId)
        {
            string key = request.Text("project_key");
            string name = request.Text("project_name");
            string modelKey = request.Text("model_key");
            string discipline = request.Text("discipline") ?? "openings";
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(name) || string.IsNullOrEmpty(modelKey))
                return Failed(400, "project_key, project_name and model_key are required.");
            if (discipline != "openings" && discipline != "structure")
                return Failed(400, "discipline must be openings or structure.");

            string organizationId = request.Text("organization_id");
            List<string> scopes = Scopes(userId);
            string scope = organizationId != null && scopes.Contains(organizationId) ? organizationId : scopes[0];
            var project = projects.FirstOrDefault(p => p.Scope == scope && string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));
            if (project == null)
                projects.Add(project = new Project { Id = Guid.NewGuid().ToString(), Scope = scope, Key = key, Name = name });
            var model = project.Models.FirstOrDefault(m => m.Key == modelKey);
            if (model == null)
                project.Models.Add(model = new Model { Id = Guid.NewGuid().ToString(), Key = modelKey });
            model.Name = request.Text("model_name") ?? model.Name;
            model.Discipline = discipline;
            model.RevitVersion = request.Text("revit_version") ?? model.RevitVersion;

            return BackendServer.Reply(200,
                "ok", true,
                "project", new Dictionary<string, object> { { "id", project.Id }, { "project_key", project.Key }, { "name", project.Name } },
                "model", new Dictionary<string, object> { { "id", model.Id }, { "model_key", model.Key } });
        }

        private BackendReply Push(Project project, Model model, List<Dictionary<string, object>> openings, string userId)
        {
            if (openings.Count > MaximumUploadRows)
                return Failed(400, "At most " + MaximumUploadRows + " openings per request.");
            if (openings.Any(o => string.IsNullOrEmpty(Text(o, "jalnotia_id")) || Text(o, "status") == null || !(o.ContainsKey("revision") && o["revision"] is double)))
                return Failed(400, "Every opening needs jalnotia_id, revision and status.");

            var saved = new List<object>();
            var conflicts = new List<object>();
            foreach (var opening in openings)
            {
                string id = Text(opening, "jalnotia_id");
                Row row;
                if (project.Rows.TryGetValue(id, out row) && BaseRevision(opening) != row.ServerRevision)
                {
                    conflicts.Add(Conflict(id, BaseRevision(opening), row));
                    continue;
                }
                if (row == null)
                    project.Rows.Add(id, row = new Row { JalnotiaId = id });

                string status = Text(opening, "status");
                object previous;
                row.Values.TryGetValue("status", out previous);
                if (status == "SUBMITTED" && (string)previous != "SUBMITTED")
                {
                    row.Values["submitted_by"] = userId;
                    row.Values["submitted_by_name"] = server.Auth.DisplayNameOf(userId);
                }
                row.Values["revision"] = (int)(double)opening["revision"];
                row.Values["status"] = status;
                foreach (string field in UploadedFields)
                {
                    object value;
                    if (opening.TryGetValue(field, out value)) row.Values[field] = value;
                }
                row.ModelKey = model.Key;
                Touch(row);
                saved.Add(Describe(row));
            }
            return BackendServer.Reply(200, "ok", true, "accepted", saved.Count, "openings", saved, "conflicts", conflicts);
        }

        /// <summary>
        /// The rows changed after since (exclusive) up to until (inclusive; now when absent), oldest
        /// change first, one page from offset; only the given model's rows when model_key is sent.
        /// </summary>
        private BackendReply Pull(BackendRequest request, Project project)
        {
            DateTime since;
            DateTime until;
            if (!ParseTime(request.Text("since"), DateTime.MinValue, out since) || !ParseTime(request.Text("until"), DateTime.MaxValue, out until))
                return Failed(400, "since and until must be ISO 8601 times.");
            if (request.Text("until") == null)
                until = Stamp();
            object offsetValue;
            int offset = request.Body.TryGetValue("offset", out offsetValue) && offsetValue is double ? (int)(double)offsetValue : 0;
            string modelKey = request.Text("model_key");

            var rows = project.Rows.Values
                .Where(r => r.UpdatedUtc > since && r.UpdatedUtc <= until && (modelKey == null || r.ModelKey == modelKey))
                .OrderBy(r => r.UpdatedUtc).ThenBy(r => r.JalnotiaId, StringComparer.Ordinal)
                .ToList();
            var page = rows.Skip(Math.Max(0, offset)).Take(PageSize).Select(Describe).ToList();
            bool hasMore = offset + page.Count < rows.Count;
            return BackendServer.Reply(200,
                "ok", true,
                "openings", page,
                "has_more", hasMore,
                "next_offset", hasMore ? (object)(offset + page.Count) : null,
                "server_time", until.ToString(TimeFormat, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// A structural review model sets APPROVED, CHANGES_REQUIRED (with a note) or REJECTED on
        /// rows of its project, each based on the row's current server revision.
        /// </summary>
        private BackendReply Review(Project project, Model model, List<Dictionary<string, object>> openings, string userId)
        {
            if (model.Discipline != "structure")
                return Failed(403, "Only a model connected for structural review can review openings.");
            foreach (var opening in openings)
            {
                string status = Text(opening, "status");
                if (string.IsNullOrEmpty(Text(opening, "jalnotia_id")) || !ReviewStatuses.Contains(status))
                    return Failed(400, "Every opening needs jalnotia_id and a status of APPROVED, CHANGES_REQUIRED or REJECTED.");
                if (status == "CHANGES_REQUIRED" && string.IsNullOrEmpty(Text(opening, "review_note")))
                    return Failed(400, "CHANGES_REQUIRED needs a review note.");
            }

            var saved = new List<object>();
            var conflicts = new List<object>();
            foreach (var opening in openings)
            {
                string id = Text(opening, "jalnotia_id");
                Row row;
                project.Rows.TryGetValue(id, out row);
                if (row == null || BaseRevision(opening) != row.ServerRevision)
                {
                    conflicts.Add(Conflict(id, BaseRevision(opening), row));
                    continue;
                }
                row.Values["status"] = Text(opening, "status");
                row.Values["review_note"] = Text(opening, "review_note") ?? "";
                row.Values["reviewed_by"] = userId;
                row.Values["reviewed_by_name"] = server.Auth.DisplayNameOf(userId);
                Touch(row);
                row.Values["reviewed_at"] = row.UpdatedUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
                saved.Add(Describe(row));
            }
            return BackendServer.Reply(200, "ok", true, "accepted", saved.Count, "openings", saved, "conflicts", conflicts);
        }

        /// <summary>The user's organisations, then the user alone: where the user's projects live.</summary>
        private List<string> Scopes(string userId)
        {
            var scopes = server.Accounts.OrganizationIdsOf(userId);
            scopes.Add("user:" + userId);
            return scopes;
        }

        private static string Openings(BackendRequest request, out List<Dictionary<string, object>> openings)
        {
            object value;
            openings = null;
            if (!request.Body.TryGetValue("openings", out value) || !(value is List<object>))
                return "openings is required.";
            openings = ((List<object>)value).Select(o => o as Dictionary<string, object>).ToList();
            return openings.Any(o => o == null) ? "Every opening must be an object." : null;
        }

        private static string Text(Dictionary<string, object> values, string key)
        {
            object value;
            return values.TryGetValue(key, out value) && value is string ? ((string)value).Trim() : null;
        }

        /// <summary>The server revision the change was based on; absent means 0 (a new row).</summary>
        private static long BaseRevision(Dictionary<string, object> opening)
        {
            object value;
            return opening.TryGetValue("base_server_revision", out value) && value is double ? (long)(double)value : 0;
        }

        private static Dictionary<string, object> Conflict(string id, long expected, Row row)
        {
            var conflict = new Dictionary<string, object>
            {
                { "jalnotia_id", id },
                { "expected_server_revision", expected },
                { "actual_server_revision", row == null ? 0 : row.ServerRevision }
            };
            if (row != null) conflict["server_status"] = row.Values["status"];
            return conflict;
        }

        private void Touch(Row row)
        {
            row.ServerRevision++;
            row.UpdatedUtc = Stamp();
        }

        /// <summary>Now, and always later than any time handed out before, so that since/until never tie.</summary>
        private DateTime Stamp()
        {
            var now = DateTime.UtcNow;
            lastStamp = now > lastStamp ? now : lastStamp.AddTicks(1);
            return lastStamp;
        }

        private static bool ParseTime(string text, DateTime absent, out DateTime time)
        {
            time = absent;
            return string.IsNullOrEmpty(text) || DateTime.TryParse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out time);
        }

        private static Dictionary<string, object> Describe(Row row)
        {
            var json = new Dictionary<string, object>(StringComparer.Ordinal) { { "jalnotia_id", row.JalnotiaId } };
            foreach (var pair in row.Values)
                if (pair.Value != null) json[pair.Key] = pair.Value;
            json["server_revision"] = row.ServerRevision;
            json["updated_at"] = row.UpdatedUtc.ToString(TimeFormat, CultureInfo.InvariantCulture);
            return json;
        }

        private static BackendReply Failed(int status, string error)
        {
            return BackendServer.Reply(status, "ok", false, "error", error);
        }
    }
}
