using System.Collections.Generic;

namespace JALNOTIA
{
    /// <summary>
    /// One model offered by Create Openings: the active model ("ACTIVE") or a link instance (its
    /// UniqueId), with whether it is usable in the active view and what it holds.
    /// </summary>
    internal sealed class OpeningCreationModelChoice
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string Status { get; set; }
        public bool Available { get; set; }
        public bool HasHosts { get; set; }
        public bool HasSystems { get; set; }
        public List<OpeningCreationWallTypeChoice> WallTypes { get; } = new List<OpeningCreationWallTypeChoice>();
    }

    /// <summary>A wall type of a host model: its UniqueId, or "UNRESOLVED:&lt;id&gt;", and its name.</summary>
    internal sealed class OpeningCreationWallTypeChoice
    {
        public string Key { get; set; }
        public string Name { get; set; }
    }
}
