using System;
using System.Collections.Generic;

namespace Dramevan.Poco
{
    /// <summary>
    /// A session; Active once it is ready for debrief.
    /// </summary>
    public class Simulation
    {
        public Simulation()
        {
            Files = new List<File>();
        }

        public Guid Id { get; set; }
        public bool Active { get; set; }
        public ICollection<File> Files { get; set; }
    }
}
