/*
 * Keeps a review record on each managed opening in extensible storage, under a schema found by its
 * fixed GUID and created on the first write. Read turns the stored entity into an
 * OpeningLifecycleRecord. RegisterGeometry, RecordUserGeometryChange, Submit and ApplyCloudState
 * each read the record, change it in memory and write a whole new entity back, so they need an
 * open transaction while Read does not. A geometry change is found by comparing the Signature
 * string of rounded coordinates with the one stored at the last raise, and RaiseOnGeometryChange
 * handles that for both geometry entry points.
 */
using System;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace JALNOTIA
{
    /// <summary>
    /// The review lifecycle of one managed opening, stored on the opening itself so that linked
    /// copies of the model carry it too.
    /// </summary>
    internal sealed class OpeningLifecycleRecord
    {
        public string OpeningId = "";
        /// <summary>
        /// Zero only in a bare record; the raising steps treat anything below 1 as 1 before adding
        /// one.
        /// </summary>
        public int Revision;
        public string Status = OpeningLifecycleStatus.Draft;
        public string ReviewNote = "";
        /// <summary>
        /// Time strings come from Now and stay empty until the matching event happens.
        /// </summary>
        public string SubmittedAtUtc = "";
        public string ReviewedAtUtc = "";
        public string CreatedAtUtc = "";
        public string ModifiedAtUtc = "";
        public string LastChange = "";
        /// <summary>Location and extents when the revision was last raised; a different value means a geometry change.</summary>
        public string GeometrySignature = "";
    }

    internal static class OpeningLifecycleService
    {
        private static readonly Guid SchemaGuid = new Guid("0FF4ABAF-AC94-4731-8E28-7F909521D5E7");

        /// <summary>
        /// Every string field of the schema; Revision is missing here because it is an int and
        /// CreateSchema adds it separately.
        /// </summary>
        private static readonly string[] Fields =
        {
            "OpeningId", "Status", "ReviewNote", "SubmittedAtUtc", "ReviewedAtUtc",
            "CreatedAtUtc", "ModifiedAtUtc", "LastChange", "GeometrySignature"
        };

        /// <summary>
        /// Null when the element carries no record. Reading needs no transaction, so it works on
        /// elements of linked documents.
        /// </summary>
        internal static OpeningLifecycleRecord Read(Element element)
        {
            if (element == null) return null;
            var schema = Schema.Lookup(SchemaGuid);
            // If the schema was never registered in this session, no element can hold an entity of
            // it.
            if (schema == null) return null;
            var entity = element.GetEntity(schema);
            // GetEntity gives an invalid entity, not null, when the element carries none.
            if (!entity.IsValid()) return null;
            return new OpeningLifecycleRecord
            {
                OpeningId = entity.Get<string>("OpeningId") ?? "",
                Revision = entity.Get<int>("Revision"),
                Status = entity.Get<string>("Status") ?? "",
                ReviewNote = entity.Get<string>("ReviewNote") ?? "",
                SubmittedAtUtc = entity.Get<string>("SubmittedAtUtc") ?? "",
                ReviewedAtUtc = entity.Get<string>("ReviewedAtUtc") ?? "",
                CreatedAtUtc = entity.Get<string>("CreatedAtUtc") ?? "",
                ModifiedAtUtc = entity.Get<string>("ModifiedAtUtc") ?? "",
                LastChange = entity.Get<string>("LastChange") ?? "",
                GeometrySignature = entity.Get<string>("GeometrySignature") ?? ""
            };
        }

        /// <summary>
        /// Gives a new opening its record (revision 1, DRAFT), or raises the revision of a managed
        /// opening whose geometry changed since its last revision. Needs an open transaction.
        /// </summary>
        internal static void RegisterGeometry(Element element, string note)
        {
            var record = Read(element);
            if (record == null)
            {
                // One timestamp for both times, so a new record has CreatedAtUtc equal to
                // ModifiedAtUtc.
                var now = Now();
                // Status keeps the field's DRAFT default, and the submit and review times stay
                // empty.
                record = new OpeningLifecycleRecord
                {
                    OpeningId = Guid.NewGuid().ToString(),
                    Revision = 1,
                    CreatedAtUtc = now,
                    ModifiedAtUtc = now,
                    LastChange = note ?? "",
                    GeometrySignature = Signature(element)
                };
                Write(element, record);
                return;
            }
            // An existing record is rewritten only when the signature differs; an unchanged
            // opening costs no write.
            if (RaiseOnGeometryChange(element, record, note)) Write(element, record);
        }

        /// <summary>
        /// The change monitor's rule for a user's edit: a new geometry raises the revision, and an
        /// approved opening becomes CHANGED_AFTER_APPROVAL. Returns whether the record changed.
        /// </summary>
        internal static bool RecordUserGeometryChange(Element element)
        {
            var record = Read(element);
            // Elements without a record are not managed and are left alone.
            if (record == null || !RaiseOnGeometryChange(element, record, "Geometry changed by user")) return false;
            Write(element, record);
            return true;
        }

        private static bool RaiseOnGeometryChange(Element element, OpeningLifecycleRecord record, string note)
        {
            var signature = Signature(element);
            if (string.Equals(signature, record.GeometrySignature, StringComparison.Ordinal)) return false;
            // Max guards a stored revision of 0: it becomes 2, just as 1 does, while 3 becomes 4.
            record.Revision = Math.Max(1, record.Revision) + 1;
            // Only APPROVED moves to CHANGED_AFTER_APPROVAL; DRAFT, SUBMITTED and other statuses
            // keep their status and only gain a revision.
            if (record.Status == OpeningLifecycleStatus.Approved)
                record.Status = OpeningLifecycleStatus.ChangedAfterApproval;
            // Storing the new signature is what stops the same geometry from raising the revision
            // again.
            record.GeometrySignature = signature;
            record.ModifiedAtUtc = Now();
            record.LastChange = note ?? "";
            return true;
        }

        /// <summary>
        /// Submits an opening for review: SUBMITTED, a new revision, the submit time. Refused for an
        /// opening without a record and for one already submitted or approved.
        /// </summary>
        internal static bool Submit(Element element, out string error)
        {
            error = "";
            var record = Read(element);
            if (record == null) error = "The opening has no lifecycle record; run Initialize first.";
            else if (record.Status == OpeningLifecycleStatus.Submitted) error = "The opening is already submitted.";
            else if (record.Status == OpeningLifecycleStatus.Approved) error = "The opening is already approved.";
            // Every check above leaves error empty when it passes, so a non-empty message is the
            // single refusal test.
            if (error.Length > 0) return false;
            record.Status = OpeningLifecycleStatus.Submitted;
            // A submit raises the revision, so each submission has its own number to match against
            // cloud rows.
            record.Revision = Math.Max(1, record.Revision) + 1;
            record.SubmittedAtUtc = Now();
            // Both times share one value, so submit time equals modify time.
            record.ModifiedAtUtc = record.SubmittedAtUtc;
            record.LastChange = "Submitted for review";
            Write(element, record);
            return true;
        }

        /// <summary>
        /// Takes a status downloaded from the cloud. Refused for an element without a record, an
        /// unknown status, or a row older than the model's own revision.
        /// </summary>
        internal static bool ApplyCloudState(Element element, string status, int revision, string reviewNote,
            string submittedAt, string reviewedAt, out string error)
        {
            error = "";
            var record = Read(element);
            if (record == null)
            {
                error = "The opening has no lifecycle record.";
                return false;
            }
            // A null status is unknown as well, since it equals no constant.
            if (!IsKnownStatus(status))
            {
                error = "Unknown lifecycle status '" + status + "'.";
                return false;
            }
            // An equal revision is accepted: with the model at 3, cloud revision 3 or 5 is applied
            // and 2 is refused.
            if (revision < record.Revision)
            {
                error = "The model holds revision " + record.Revision + ", newer than the cloud's revision " + revision + ".";
                return false;
            }
            record.Status = status;
            // The revision is taken from the cloud as is, which may jump ahead of the model's,
            // while GeometrySignature is left untouched.
            record.Revision = revision;
            record.ReviewNote = reviewNote ?? "";
            record.SubmittedAtUtc = submittedAt ?? "";
            record.ReviewedAtUtc = reviewedAt ?? "";
            record.ModifiedAtUtc = Now();
            record.LastChange = "Cloud state applied";
            Write(element, record);
            return true;
        }

        private static bool IsKnownStatus(string status)
        {
            // Reflection over the literal fields of OpeningLifecycleStatus, compared ordinally, so
            // a status in another letter case is rejected.
            return typeof(OpeningLifecycleStatus)
                .GetFields()
                .Any(f => f.IsLiteral && string.Equals((string)f.GetRawConstantValue(), status, StringComparison.Ordinal));
        }

        private static void Write(Element element, OpeningLifecycleRecord record)
        {
            // The schema is built lazily here, on the first write in a session where Lookup finds
            // none.
            var schema = Schema.Lookup(SchemaGuid) ?? CreateSchema();
            // A fresh entity replaces the stored one whole, so every field is set and nulls become
            // empty strings.
            var entity = new Entity(schema);
            entity.Set("OpeningId", record.OpeningId ?? "");
            entity.Set("Revision", record.Revision);
            entity.Set("Status", record.Status ?? "");
            entity.Set("ReviewNote", record.ReviewNote ?? "");
            entity.Set("SubmittedAtUtc", record.SubmittedAtUtc ?? "");
            entity.Set("ReviewedAtUtc", record.ReviewedAtUtc ?? "");
            entity.Set("CreatedAtUtc", record.CreatedAtUtc ?? "");
            entity.Set("ModifiedAtUtc", record.ModifiedAtUtc ?? "");
            entity.Set("LastChange", record.LastChange ?? "");
            entity.Set("GeometrySignature", record.GeometrySignature ?? "");
            element.SetEntity(entity);
        }

        private static Schema CreateSchema()
        {
            var builder = new SchemaBuilder(SchemaGuid);
            // The GUID identifies the schema; changing its fields would need a new GUID, since a
            // registered schema cannot change.
            builder.SetSchemaName("JALNOTIA_Opening_Lifecycle_v1");
            builder.SetDocumentation("JALNOTIA opening id, revision, review status and audit times.");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField("Revision", typeof(int));
            foreach (var field in Fields) builder.AddSimpleField(field, typeof(string));
            return builder.Finish();
        }

        internal static string Now()
        {
            // Whole seconds in UTC with invariant culture, so the strings sort in time order as
            // plain text.
            return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>The location and model extents, rounded to 0.1 mm.</summary>
        internal static string Signature(Element element)
        {
            // Point order is fixed: curve ends or the location point first, then the box corners.
            var points = new System.Collections.Generic.List<XYZ>();
            var curve = element.Location as LocationCurve;
            var point = element.Location as LocationPoint;
            if (curve != null && curve.Curve != null) { points.Add(curve.Curve.GetEndPoint(0)); points.Add(curve.Curve.GetEndPoint(1)); }
            else if (point != null) points.Add(point.Point);
            // A null view gives the model extents, the same in every view.
            var box = element.get_BoundingBox(null);
            // An element with neither a usable location nor a box yields an empty signature.
            if (box != null) { points.Add(box.Min); points.Add(box.Max); }
            // Feet times 304.8 gives millimetres, one decimal: a point at X 1.0 ft writes "304.8",
            // so a point (1,0,0) with no box gives "304.8,0.0,0.0", and moves below 0.05 mm keep
            // the signature.
            return string.Join(";", points.Select(p => string.Join(",", new[] { p.X, p.Y, p.Z }
                .Select(v => Math.Round(v * 304.8, 1).ToString("0.0", CultureInfo.InvariantCulture)))));
        }
    }
}
