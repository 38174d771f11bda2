namespace JALNOTIA
{
    /// <summary>
    /// A wall type that can be given a wall class: key "active:&lt;typeUid&gt;" or
    /// "&lt;linkTypeUid&gt;:&lt;typeUid&gt;", with the model and type names shown to the user.
    /// </summary>
    internal sealed class OpeningHostTypeChoice
    {
        public string Key { get; set; }
        public string ModelName { get; set; }
        public string TypeName { get; set; }
    }

    /// <summary>The host class of an opening (or of one host), why, and which host model and type it came from.</summary>
    internal sealed class OpeningHostClassificationResult
    {
        internal OpeningHostClassificationResult(OpeningHostClass classification, string reason, string hostKey,
            string hostModelName, string hostTypeName, bool isLegacyPrimaryHost = false)
        {
            Classification = classification;
            Reason = reason ?? "";
            HostKey = hostKey ?? "";
            HostModelName = hostModelName ?? "";
            HostTypeName = hostTypeName ?? "";
            IsLegacyPrimaryHost = isLegacyPrimaryHost;
        }

        public OpeningHostClass Classification { get; private set; }
        public string Reason { get; private set; }
        public string HostKey { get; private set; }
        public string HostModelName { get; private set; }
        public string HostTypeName { get; private set; }
        public bool IsLegacyPrimaryHost { get; private set; }
    }
}
