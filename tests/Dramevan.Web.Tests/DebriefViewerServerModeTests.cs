/*
 * Checks the debrief viewer service when sessions are stored on the server. Uploads arrive as
 * multipart bodies and are saved file by file in the session folder, with XML files kept
 * protected. They are read back through the catalog and file calls, and each upload must name the
 * change date it last saw. Sessions are inserted through the unit of work before anything is put
 * to them. The WCF error handler's JSON faults and the participant role controller, which is fed
 * by uploaded event logs, are covered too.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Web.Mvc;
using Dramevan.Poco;
using Dramevan.Repositories.Interfaces;
using Dramevan.Web.Controllers;
using Dramevan.Web.JsonModel;
using Dramevan.Web.Service.ServiceBehaviors;
using Dramevan.Web.Helpers;
using Unity;
using Xunit;

namespace Dramevan.Web.Tests
{
    public class DebriefViewerServerModeTests : TestSite
    {
        /// <summary>
        /// One student and one instructor, each with a role. The roles must show up as participant
        /// roles, while the student's name must not appear in the encrypted stored file.
        /// </summary>
        private const string EventLog = "<Log><Students><Student Name=\"Ann Lee\" Role=\"Team leader\" /></Students>"
                                        + "<Instructors><Instructor Name=\"Tom Bay\" Role=\"Facilitator\" /></Instructors></Log>";

        private readonly DebriefViewerService _service;
        private readonly IUnitOfWork _unitOfWork;

        public DebriefViewerServerModeTests()
        {
            _service = new DebriefViewerService();
            _unitOfWork = Bootstrapper.Container.Resolve<IUnitOfWork>();
        }

        /// <summary>
        /// A simulation with nothing but an id, saved so that the service can find the session.
        /// </summary>
        private Guid NewSession()
        {
            var simulation = new Simulation { Id = Guid.NewGuid() };
            _unitOfWork.Simulation.Insert(simulation);
            _unitOfWork.Save();
            return simulation.Id;
        }

        private Simulation Stored(Guid id)
        {
            return _unitOfWork.Simulation.SingleOrDefault(x => x.Id == id);
        }

        [Fact]
        public void PutFiles_SavesEachFileProtectedParsesItAndActivatesTheSession()
        {
            Guid id = NewSession();

            // The first date is the change date the client last saw (Min here) and the second is
            // the new one; the reply's second part is that new date.
            var reply = Split(_service.PutSimulationActivityFiles(id, null, Min, Monday, Multipart("EventLog.xml", EventLog, "notes.txt", "plain")));

            Assert.Equal(Monday, reply.Item2);
            Simulation simulation = Stored(id);
            Assert.True(simulation.Active);
            // Only the XML file gets ".cy9"; the text file keeps the name it was sent with.
            Assert.Equal(new[] { "EventLog.xml.cy9", "notes.txt" }, simulation.Files.Select(f => f.OrgPath));
            // The student's name is absent from the bytes on disk, showing that the XML is stored
            // encrypted; the text file is stored plain.
            Assert.DoesNotContain("Ann Lee", System.IO.File.ReadAllText(simulation.Files.First().ServerPath));
            Assert.Equal("plain", System.IO.File.ReadAllText(simulation.Files.Last().ServerPath));
            // Parsing the event log adds its roles, including the instructor's.
            Assert.Contains("Facilitator", _unitOfWork.ParticipantRole.Get().Select(role => role.Name));
        }

        [Fact]
        public void Catalog_ListsPlainNamesAndTheNewestFileDate()
        {
            Guid id = NewSession();
            _service.PutSimulationActivityFiles(id, null, Min, Monday, Multipart("EventLog.xml", EventLog));
            // The second put passes Monday as the date it last saw, which matches the date set by
            // the first put.
            _service.PutSimulationActivityFiles(id, null, Monday, Monday.AddHours(1), Multipart("notes.txt", "n"));

            Catalog catalog = _service.GetSimulationActivityCatalog(id);

            // Names are listed without ".cy9".
            Assert.Equal(new[] { "EventLog.xml", "notes.txt" }, catalog.PathAndFileNames);
            // The catalog date is the newest of the files' dates.
            Assert.Equal(Monday.AddHours(1), catalog.ChangeDate);
        }

        [Fact]
        public void File_IsDecryptedAndCarriesTheChangeDateTrailer()
        {
            Guid id = NewSession();
            _service.PutSimulationActivityFiles(id, null, Min, Monday, Multipart("EventLog.xml", EventLog));

            var file = Split(_service.GetSimulationActivityFile(id, "EventLog.xml", false));

            // The protected file comes back decrypted, byte for byte the event log that was
            // uploaded.
            Assert.Equal(EventLog, file.Item1);
            Assert.Equal(Monday, file.Item2);
        }

        [Fact]
        public void ScenarioMedia_OfAStoredSessionComesFromItsScx()
        {
            Guid id = NewSession();
            var scx = new MemoryStream();
            // leaveOpen true keeps the memory stream usable after the archive is disposed and its
            // central directory is written.
            using (var zip = new ZipArchive(scx, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(zip.CreateEntry("Media/PatientImage.png").Open()))
            {
                writer.Write("png");
            }
            _service.PutSimulationActivityFiles(id, null, Min, Monday,
                Multipart("Cardiac.scx", System.Text.Encoding.GetEncoding("iso-8859-1").GetString(scx.ToArray())));
            SiteConfiguration.IsSimViewer = true;

            // With the last argument true, the bare name PatientImage.png finds the Media entry
            // inside the uploaded scx.
            Assert.Equal("png", Split(_service.GetSimulationActivityFile(id, "PatientImage.png", true)).Item1);
        }

        [Fact]
        public void PutFiles_RefusesAnUnknownSessionAndABodyThatIsNotMultipart()
        {
            var unknown = Fault(() => _service.PutSimulationActivityFiles(Guid.NewGuid(), null, Min, Monday, Multipart("a.txt", "a")));
            var notMultipart = Fault(() => _service.PutSimulationActivityFiles(NewSession(), null, Min, Monday, new MemoryStream(new byte[] { 1, 2 })));

            // A random id was never inserted, so the put is answered with 404 and
            // CouldNotFindSimulation.
            Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
            Assert.Equal(WebFaultExceptions.CouldNotFindSimulation, unknown.Detail.Id);
            // Two raw bytes are not a multipart body, so the put is answered with 415.
            Assert.Equal(HttpStatusCode.UnsupportedMediaType, notMultipart.StatusCode);
        }

        [Fact]
        public void PutFiles_WithAStaleChangeDateSavesNothingAndIsAConflict()
        {
            Guid id = NewSession();
            _service.PutSimulationActivityFiles(id, null, Min, Monday, Multipart("a.txt", "first"));

            // Worked example: after the first put the stored date is Monday, and this put claims
            // to have seen five minutes earlier, so it is refused with 409 and b.txt is not saved.
            // The next put names Monday exactly and is accepted.
            var stale = Fault(() => _service.PutSimulationActivityFiles(id, null, Monday.AddMinutes(-5), Monday.AddHours(1), Multipart("b.txt", "late")));
            Assert.Equal(HttpStatusCode.Conflict, stale.StatusCode);
            _service.PutSimulationActivityFiles(id, null, Monday, Monday.AddHours(2), Multipart("c.txt", "current"));

            // Only the accepted files are stored, in upload order.
            Assert.Equal(new[] { "a.txt", "c.txt" }, Stored(id).Files.Select(f => f.OrgPath));
        }

        [Fact]
        public void SaveFile_OverwritesTheFileItMatchesByProtectedOrPlainName()
        {
            Guid id = NewSession();
            _service.PutSimulationActivityFiles(id, null, Min, Monday, Multipart("EventLog.xml", "<Log />"));
            string legacy = Path.Combine(Sessions, id.ToString(), "Legacy.xml");
            System.IO.File.WriteAllText(legacy, "old");
            // A record with a plain XML name and plain text on disk, added without going through
            // the service.
            Stored(id).Files.Add(new Poco.File { SimulationId = id, OrgPath = "Legacy.xml", ServerPath = legacy, Updated = Monday });

            // Uploading both names again replaces the existing records: EventLog.xml matches by
            // its protected name, Legacy.xml by its plain name.
            _service.PutSimulationActivityFiles(id, null, Monday, Monday.AddHours(1), Multipart("EventLog.xml", "<Log>2</Log>", "Legacy.xml", "<new />"));

            // Still two records, and the legacy one now has ".cy9" because it was saved again
            // through the service.
            Assert.Equal(new[] { "EventLog.xml.cy9", "Legacy.xml.cy9" }, Stored(id).Files.Select(f => f.OrgPath));
            Assert.Equal("<Log>2</Log>", Split(_service.GetSimulationActivityFile(id, "EventLog.xml", false)).Item1);
            Assert.Equal("<new />", Split(_service.GetSimulationActivityFile(id, "Legacy.xml", false)).Item1);
        }

        [Fact]
        public void ErrorHandler_RepliesWithTheFaultsStatusOrWith500AndTheMessageAsJson()
        {
            var handler = new ErrorHandler();
            Message fault = null;

            handler.ProvideFault(new WebFaultException<WebFaultExceptionMessage>(new WebFaultExceptionMessage { Id = WebFaultExceptions.CouldNotFindSimulation, Message = "gone" }, HttpStatusCode.NotFound), MessageVersion.None, ref fault);
            var notFound = (HttpResponseMessageProperty)fault.Properties[HttpResponseMessageProperty.Name];
            // Read now, because the next ProvideFault replaces fault through the ref parameter.
            string body = fault.ToString();
            handler.ProvideFault(new InvalidOperationException("broken"), MessageVersion.None, ref fault);
            var failed = (HttpResponseMessageProperty)fault.Properties[HttpResponseMessageProperty.Name];

            // A WebFaultException keeps its own status code and is written as JSON with its
            // message.
            Assert.Equal(HttpStatusCode.NotFound, notFound.StatusCode);
            Assert.Equal("application/json", notFound.Headers[HttpResponseHeader.ContentType]);
            Assert.Contains("gone", body);
            // Any other exception becomes 500 and still carries its message.
            Assert.Equal(HttpStatusCode.InternalServerError, failed.StatusCode);
            Assert.Contains("broken", fault.ToString());
            // HandleError returns true for an ordinary exception.
            Assert.True(handler.HandleError(new InvalidOperationException("logged")));
        }

        [Fact]
        public void ParticipantRoleIndex_ListsTheRolesOfUploadedEventLogs()
        {
            // The role is renamed to "Scribe", so this upload is known to add a role.
            _service.PutSimulationActivityFiles(NewSession(), null, Min, Monday, Multipart("EventLog.xml", EventLog.Replace("Team leader", "Scribe")));
            // Initialise sets up MVC's DependencyResolver so that it can build the controller with
            // its dependencies.
            Bootstrapper.Initialise();
            var controller = (ParticipantRoleController)DependencyResolver.Current.GetService(typeof(ParticipantRoleController));

            var model = (System.Collections.Generic.IEnumerable<ParticipantRole>)((ViewResult)controller.Index()).Model;

            Assert.Contains("Scribe", model.Select(role => role.Name));
            // Facilitator is listed exactly once, so a role name that is already known is not
            // added again.
            Assert.Equal(1, model.Count(role => role.Name == "Facilitator"));
        }
    }
}
