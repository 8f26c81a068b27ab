/*
 * Adds a participant role for each new Role value in a session's event log, through the unit of
 * work it is given. Nothing is saved here, so the caller's Save writes the new roles.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Dramevan.Poco;
using Dramevan.Repositories.Interfaces;
using UnifiedTools_CS;

namespace Dramevan.Web.Helpers.AvsFileParser
{
    /// <summary>
    /// Reads a session's EventLog.xml: the entries under /Log/Students and /Log/Instructors are
    /// its participants, and each one's Role attribute that is new becomes a participant role.
    /// </summary>
    public class EventLogParser : IAvsFileParser
    {
        private readonly IUnitOfWork _unitOfWork;

        public EventLogParser(IUnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public bool CanParse(string filename)
        {
            // Compares only the final name of the path that Protect.GetUnprotectedFileName
            // returns, ignoring case.
            return string.Equals(Path.GetFileName(Protect.GetUnprotectedFileName(filename)), "EventLog.xml", StringComparison.OrdinalIgnoreCase);
        }

        public void Parse(string filename)
        {
            var document = new XmlDocument();
            // With no resolver, the document cannot pull in external DTDs or entities while it
            // loads.
            document.XmlResolver = null;
            document.Load(Protect.ReadSimulationFileFromFile(filename));
            foreach (XmlNode participant in document.SelectNodes("/Log/Students/*|/Log/Instructors/*"))
            {
                string role = participant.Attributes["Role"] != null ? participant.Attributes["Role"].Value : null;
                // Each role is inserted at once, so a later participant with the same role finds
                // it. Names match case-sensitively.
                if (!string.IsNullOrEmpty(role) && !_unitOfWork.ParticipantRole.Get(x => x.Name == role).Any())
                {
                    _unitOfWork.ParticipantRole.Insert(new ParticipantRole { Id = Guid.NewGuid(), Name = role });
                }
            }
        }
    }
}
