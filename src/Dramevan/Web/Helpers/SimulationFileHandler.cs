/*
 * Serves a stored session's file list and files, and stores uploaded files. Each method first
 * finds the session through FindSimulation, which answers 404 for an unknown id. Names are matched
 * and listed in the form Protect.GetUnprotectedFileName gives. Storing a file saves it through
 * DebriefViewerService, lets the file parsers read it, and then writes the store once.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel.Web;
using Dramevan.Repositories.Interfaces;
using Dramevan.Web.Helpers.DramevanFileParser;
using Dramevan.Web.Helpers.Zip;
using Dramevan.Web.JsonModel;
using UnifiedTools_CS;

namespace Dramevan.Web.Helpers
{
    /// <summary>
    /// A stored session's files: its catalog, one file, and adding a file as DebriefViewerService's
    /// SaveFile stores it.
    /// </summary>
    public class SimulationFileHandler
    {
        public Catalog GetSimulationActivityCatalogFromDb(IUnitOfWork unitOfWork, Guid simulationActivityId)
        {
            Poco.Simulation simulation = FindSimulation(unitOfWork, simulationActivityId);
            var output = new Catalog();
            output.ChangeDate = new DebriefViewerService(unitOfWork, null).getSessionChangeDate(simulation);
            // Lists every file of the session by its unprotected name, in stored order.
            output.PathAndFileNames.AddRange(simulation.Files.Select(file => Protect.GetUnprotectedFileName(file.OrgPath)));
            return output;
        }

        /// <summary>
        /// The file under its plain name, decrypted; with isScenarioMedia the file of that name
        /// inside the session's .scx.
        /// </summary>
        public Stream GetSimulationActivityFileFromDb(IUnitOfWork unitOfWork, Guid simulationActivityId, string orgPath, bool isScenarioMedia)
        {
            Poco.Simulation simulation = FindSimulation(unitOfWork, simulationActivityId);
            // Scenario media come from the first .scx of the session, with the extension compared
            // upper-case; other files match the requested name ignoring case.
            Poco.File file = isScenarioMedia
                ? simulation.Files.FirstOrDefault(x => Path.GetExtension(x.OrgPath).ToUpper() == ".SCX")
                : simulation.Files.FirstOrDefault(x => string.Equals(Protect.GetUnprotectedFileName(x.OrgPath), orgPath, StringComparison.OrdinalIgnoreCase));
            if (file == null)
            {
                // When no file matches, the reply is 404 with CouldNotFindFile.
                throw new WebFaultException<WebFaultExceptionMessage>(new WebFaultExceptionMessage { Id = WebFaultExceptions.CouldNotFindFile,
                    Message = "The simulation activity has no file " + (isScenarioMedia ? "of scenario media" : orgPath) }, HttpStatusCode.NotFound);
            }
            Stream stream = Protect.ReadSimulationFileFromFile(file.ServerPath);
            // For scenario media, orgPath names the entry wanted inside the .scx stream.
            return isScenarioMedia ? ScxHandler.GetFileFromSCX(stream, orgPath) : stream;
        }

        public void PutSimulationActivityFileInDb(IUnitOfWork unitOfWork, Guid simulationActivityId, string filename, DateTime changeDate, DateTime newDate, Stream content)
        {
            Poco.Simulation simulation = FindSimulation(unitOfWork, simulationActivityId);
            var bytes = new MemoryStream();
            // The upload is buffered whole in memory before it is saved.
            content.CopyTo(bytes);
            // Files go to the session's folder, which is named by its id under the working
            // directory.
            string pathToSaveFiles = Path.Combine(SiteConfiguration.WorkingDirectory(unitOfWork), simulation.Id.ToString());
            string orgPath = new DebriefViewerService(unitOfWork, null).SaveFile(simulation, pathToSaveFiles, filename, bytes.ToArray(), newDate);
            // ParseFile looks the file up by the returned name with Single, so exactly one file of
            // the session must have that name.
            new DramevanFileParserHandler(unitOfWork, simulationActivityId).ParseFile(orgPath);
            // One Save covers the new file and any roles the parsers inserted.
            unitOfWork.Save();
        }

        internal static Poco.Simulation FindSimulation(IUnitOfWork unitOfWork, Guid simulationActivityId)
        {
            // Also used by SimulationManager. SingleOrDefault throws if two sessions share the id.
            var simulation = unitOfWork.Simulation.Get(x => x.Id == simulationActivityId, null, "Files").SingleOrDefault();
            if (simulation == null)
            {
                throw new WebFaultException<WebFaultExceptionMessage>(new WebFaultExceptionMessage { Id = WebFaultExceptions.CouldNotFindSimulation, Message = "No simulation activity with that id" }, HttpStatusCode.NotFound);
            }
            return simulation;
        }
    }
}
