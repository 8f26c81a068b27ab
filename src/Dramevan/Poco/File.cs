using System;

namespace Dramevan.Poco
{
    /// <summary>
    /// A file of a session: OrgPath is its name in the session, ServerPath where it is stored.
    /// Offset is the time offset kept with a recording imported from another session.
    /// </summary>
    public class File
    {
        public Guid SimulationId { get; set; }
        public DateTime Created { get; set; }
        public DateTime Updated { get; set; }
        public string OrgPath { get; set; }
        public string ServerPath { get; set; }
        public int Offset { get; set; }
    }
}
