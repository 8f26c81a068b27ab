/*
 * A role name found in event logs, stored once with its own Id.
 */
using System;

namespace Dramevan.Poco
{
    public class ParticipantRole
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }
}
