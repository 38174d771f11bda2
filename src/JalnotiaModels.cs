/*
 * Declares the shared enumerations and string constants that classify project health, discipline
 * writes, opening hosts, targets and sources, opening lifecycle, licensing, user roles and
 * permissions. Only JalnotiaHealthState is read by the project setup command, where each value
 * maps to a bracketed label and a count in the health report.
 */
namespace JALNOTIA
{
    /// <summary>
    /// Project setup treats Missing as the state that calls for repair, while Warning still counts
    /// as ready but with items to review.
    /// </summary>
    internal enum JalnotiaHealthState
    {
        Ready,
        Warning,
        Missing
    }

    internal enum DisciplineWriteStatus
    {
        Assigned,
        Unchanged,
        Preserved,
        Unmapped,
        MissingParameter,
        ReadOnly,
        InvalidParameter,
        SourceUnavailable,
        Failed
    }

    internal enum OpeningHostClass
    {
        Unknown,
        BlockWall,
        ConcreteWall,
        Floor,
        Other
    }

    internal enum OpeningHostViewMode
    {
        Architectural,

        Structural,

        Both,
    }

    internal enum OpeningTargetKind
    {
        Wall,
        StructuralFloor,
        ArchitecturalFloor
    }

    internal enum OpeningSourceKind
    {
        Duct,
        Pipe,
        CableTray,
        Conduit
    }

    /// <summary>
    /// These are plain string constants rather than an enum, so any value compared against them
    /// must match this exact upper-case text, underscores included.
    /// </summary>
    internal static class OpeningLifecycleStatus
    {
        public const string Draft = "DRAFT";
        public const string Submitted = "SUBMITTED";
        public const string Approved = "APPROVED";
        public const string ChangesRequired = "CHANGES_REQUIRED";
        public const string Rejected = "REJECTED";
        public const string ChangedAfterApproval = "CHANGED_AFTER_APPROVAL";
        public const string Cancelled = "CANCELLED";
        public const string Closed = "CLOSED";
    }

    internal enum JalnotiaLicenseState
    {
        None,
        BetaOpen,
        Trial,
        Active,
        Expired,
        Suspended
    }

    internal enum JalnotiaUserRole
    {
        None,
        User,
        Admin,
        Owner
    }

    internal enum JalnotiaPermission
    {
        UseJalnotia,
        ViewDiagnostics,
        ManageUsers,
        ManageLicense
    }
}
