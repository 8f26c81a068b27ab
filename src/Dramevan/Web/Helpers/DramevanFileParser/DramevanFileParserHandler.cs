using System;
using System.Collections.Generic;
using System.Linq;
using Dramevan.Repositories.Interfaces;
using Dramevan.Web.Helpers.AvsFileParser;

namespace Dramevan.Web.Helpers.DramevanFileParser
{
    /// <summary>
    /// Hands a session's stored file to each parser that accepts it.
    /// </summary>
    public class DramevanFileParserHandler
    {
        private readonly IUnitOfWork _unitOfWork;
        private readonly Guid _simulationId;
        private readonly List<IAvsFileParser> _parsers;

        public DramevanFileParserHandler(IUnitOfWork unitOfWork, Guid simulationId)
        {
            _unitOfWork = unitOfWork;
            _simulationId = simulationId;
            _parsers = new List<IAvsFileParser> { new EventLogParser(unitOfWork) };
        }

        /// <param name="orgPath">The file's name in the session, as SaveFile returns it.</param>
        public void ParseFile(string orgPath)
        {
            var simulation = _unitOfWork.Simulation.Get(x => x.Id == _simulationId, null, "Files").Single();
            string serverPath = simulation.Files.Single(file => file.OrgPath == orgPath).ServerPath;
            foreach (IAvsFileParser parser in _parsers.Where(parser => parser.CanParse(serverPath)))
            {
                parser.Parse(serverPath);
            }
        }
    }
}
