using System;

namespace Avs.Poco
{
    /// <summary>
    /// Who began the active session, from where, and the client's time then.
    /// </summary>
    public class SessionInfo
    {
        public Guid CallerId { get; set; }
        public DateTime ClientTime { get; set; }
        public string HostName { get; set; }
        public string UserName { get; set; }
    }
}
