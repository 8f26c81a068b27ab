/*
 * Checks the debrief viewer service in sim viewer mode, where a session lives in an ssx zip file
 * selected through the simulation manager, not in stored records. Helpers build ssx and scx zips
 * in memory and protect each entry whose name ends in ".cy9" through Protect.WriteSimulationFile.
 * The tests then read through the catalog and file calls with Guid.Empty as the id. Other checks
 * cover a put that writes a new ssx and drops the stored session, the trimming of small video
 * recordings, root uploads, and the faults when no ssx is set or it has been deleted.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using Simulation = Dramevan.Poco.Simulation;
using Dramevan.Repositories.Interfaces;
using Dramevan.Web.Helpers;
using Dramevan.Web.JsonModel;
using UnifiedTools_CS;
using Unity;
using Xunit;

namespace Dramevan.Web.Tests
{
    public class DebriefViewerSsxTests : TestSite
    {
        /// <summary>
        /// ISO-8859-1 maps each byte to one character and back, so an scx zip can travel as a
        /// string and be written unchanged into an ssx entry.
        /// </summary>
        private static readonly System.Text.Encoding Latin1 = System.Text.Encoding.GetEncoding("iso-8859-1");
        private readonly DebriefViewerService _service;
        private readonly ISimulationManager _manager;

        public DebriefViewerSsxTests()
        {
            SiteConfiguration.IsSimViewer = true;
            _service = new DebriefViewerService();
            _manager = Bootstrapper.Container.Resolve<ISimulationManager>();
        }

        /// <summary>
        /// Takes name, content pairs. Worked example: ("a.txt", "x", "b.xml.cy9", "y") gives two
        /// entries; an odd count makes namesAndContents[i + 1] throw for the last name.
        /// </summary>
        private static byte[] Zip(params string[] namesAndContents)
        {
            var bytes = new MemoryStream();
            using (var zip = new ZipArchive(bytes, ZipArchiveMode.Create))
            {
                for (int i = 0; i < namesAndContents.Length; i += 2)
                {
                    byte[] content = Latin1.GetBytes(namesAndContents[i + 1]);
                    using (Stream entry = zip.CreateEntry(namesAndContents[i]).Open())
                    {
                        // Only names ending in ".cy9" are encrypted; a ".cy8" name such as
                        // Scenario.xml.cy8 below is written as plain text.
                        Protect.WriteSimulationFile(namesAndContents[i].EndsWith(".cy9"), s => s.Write(content, 0, content.Length)).CopyTo(entry);
                    }
                }
            }
            return bytes.ToArray();
        }

        private static string Ssx(params string[] namesAndContents)
        {
            // A unique name under Root, so every test gets its own ssx.
            string path = Path.Combine(Root, Guid.NewGuid() + ".ssx");
            File.WriteAllBytes(path, Zip(namesAndContents));
            // The fixed write time is what the catalog and the file trailer report as the change
            // date.
            File.SetLastWriteTimeUtc(path, Monday);
            return path;
        }

        private static string Scx(params string[] namesAndContents)
        {
            return Latin1.GetString(Zip(namesAndContents));
        }

        private string OpenSession()
        {
            // The inner scx holds a scenario under ".cy8", scenario info, an image in Media, and a
            // text file.
            string scx = Scx("Scenario.xml.cy8", "hidden scenario", "ScenarioInfo.xml", "<Info />", "Media/PatientImage.png", "png", "Notes.txt", "n");
            // Setting SsxFile selects the ssx that every later service call reads.
            _manager.SsxFile = Ssx("EventLog.xml.cy9", "<Log />", "Recordings/a.avs", "rec", "Scenario/Cardiac.scx", scx);
            return _manager.SsxFile;
        }

        [Fact]
        public void Catalog_ListsTheSsxFilesUnderPlainNamesAndTheScenarioFilesOfItsScx()
        {
            OpenSession();

            Catalog catalog = _service.GetSimulationActivityCatalog(Guid.Empty);

            // The ssx entries come first, in stored order and without ".cy9", followed by the
            // scx's scenario files; Notes.txt is absent, and Scenario.xml appears without ".cy8".
            Assert.Equal(new[] { "EventLog.xml", "Recordings/a.avs", "Scenario/Cardiac.scx", "Scenario.xml", "ScenarioInfo.xml", "Media/PatientImage.png" }, catalog.PathAndFileNames);
            // Converted to UTC because the catalog date is compared with Monday, which is held in
            // UTC.
            Assert.Equal(Monday, catalog.ChangeDate.ToUniversalTime());
        }

        [Fact]
        public void File_IsDecryptedOrTakenFromTheScxWithTheChangeDateTrailer()
        {
            OpenSession();

            var eventLog = Split(_service.GetSimulationActivityFile(Guid.Empty, "EventLog.xml", false));

            Assert.Equal("<Log />", eventLog.Item1);
            Assert.Equal(Monday, eventLog.Item2);
            // The scx's ".cy8" entry is served under its plain name, with the text it was written
            // with.
            Assert.Equal("hidden scenario", Split(_service.GetSimulationActivityFile(Guid.Empty, "Scenario.xml", false)).Item1);
            Assert.Equal("png", Split(_service.GetSimulationActivityFile(Guid.Empty, "PatientImage.png", true)).Item1);
        }

        [Fact]
        public void ScenarioFiles_ComeFromTheScxElseFromTheThemesThx()
        {
            // With only a theme thx in the ssx, the scenario info is read from the thx.
            _manager.SsxFile = Ssx("Themes/Blue.thx", Scx("ScenarioInfo.xml", "theme"));
            string fromThemes = Split(_service.GetSimulationActivityFile(Guid.Empty, "ScenarioInfo.xml", false)).Item1;
            _manager.SsxFile = Ssx("Themes/Blue.thx", Scx("ScenarioInfo.xml", "theme"), "Game.scx", Scx("ScenarioInfo.xml", "game"));

            Assert.Equal("theme", fromThemes);
            // Once an scx is also present, its file takes precedence over the thx.
            Assert.Equal("game", Split(_service.GetSimulationActivityFile(Guid.Empty, "ScenarioInfo.xml", false)).Item1);
        }

        [Fact]
        public void PutFiles_MakesTheSsxAtFilepathTheCurrentOneAndDropsTheStoredSession()
        {
            Guid id = Guid.NewGuid();
            var unitOfWork = Bootstrapper.Container.Resolve<IUnitOfWork>();
            unitOfWork.Simulation.Insert(new Simulation { Id = id });
            string ssx = Path.Combine(Root, id + ".ssx");

            // A file path is given, so this put builds the ssx at that path, and ecohub.xml is
            // stored under Manager/ and protected.
            var reply = Split(_service.PutSimulationActivityFiles(id, ssx, Min, Monday,
                Multipart("ecohub.xml", "<EcoHubConfiguration />", "SimulationActivity.xml", "<Activity />", "notes.txt", "n")));
            // A later put without a path goes into the current ssx; it names Monday, the date the
            // first put set.
            _service.PutSimulationActivityFiles(id, null, Monday, Monday.AddHours(1), Multipart("more.txt", "m"));

            Assert.Equal(Monday, reply.Item2);
            Assert.Equal(ssx, _manager.SsxFile);
            Assert.True(_manager.IsSaved);
            // Sorted, because only the set of names is checked here.
            Assert.Equal(new[] { "Manager/ecohub.xml", "more.txt", "notes.txt", "SimulationActivity.xml" }, _service.GetSimulationActivityCatalog(Guid.Empty).PathAndFileNames.OrderBy(n => n));
            Assert.Equal(Monday.AddHours(1), _service.GetSimulationActivityCatalog(Guid.Empty).ChangeDate.ToUniversalTime());
            // Inside the zip, the XML is kept under its protected name.
            Assert.Contains("Manager/ecohub.xml.cy9", ZipFile.OpenRead(ssx).Entries.Select(e => e.FullName));
            Assert.Null(unitOfWork.Simulation.SingleOrDefault(x => x.Id == id));
            // Both the stored simulation and its session folder are removed once the ssx is
            // written.
            Assert.False(Directory.Exists(Path.Combine(Sessions, id.ToString())));
            // A body that is not multipart is still answered with 415 in this mode.
            Assert.Equal(HttpStatusCode.UnsupportedMediaType, Fault(() => _service.PutSimulationActivityFiles(id, null, Min, Monday, new MemoryStream(new byte[] { 1 }))).StatusCode);
        }

        [Fact]
        public void SimulationActivity_LosesTheVideoDevicesWhoseRecordingsHold8KBOrLess()
        {
            Guid id = Guid.NewGuid();
            // The recordings sit in the session folder, each named by its device's File Id plus
            // ".avs".
            string recordings = Directory.CreateDirectory(Path.Combine(Sessions, id.ToString(), "Recordings")).FullName;
            // Worked example: 8192 bytes is exactly 8 KB, so video device A is dropped; 8193 bytes
            // keeps B; C is audio and is kept even though it points to the small file.
            File.WriteAllBytes(Path.Combine(recordings, "empty-1.avs"), new byte[8192]);
            File.WriteAllBytes(Path.Combine(recordings, "full-2.avs"), new byte[8193]);
            string activity = "<Activity><Device Name=\"A\" MediaType=\"video\"><Files><File Id=\"empty-1\" /></Files></Device>"
                              + "<Device Name=\"B\" MediaType=\"video\"><Files><File Id=\"full-2\" /></Files></Device>"
                              + "<Device Name=\"C\" MediaType=\"audio\"><Files><File Id=\"empty-1\" /></Files></Device></Activity>";

            _service.PutSimulationActivityFiles(id, Path.Combine(Root, id + ".ssx"), Min, Monday, Multipart("SimulationActivity.xml", activity));

            string saved = Split(_service.GetSimulationActivityFile(Guid.Empty, "SimulationActivity.xml", false)).Item1;
            Assert.DoesNotContain("Name=\"A\"", saved);
            Assert.Contains("Name=\"B\"", saved);
            Assert.Contains("Name=\"C\"", saved);
        }

        [Fact]
        public void UploadRootFiles_SavesUnderUploadsAndRefusesANameThatLeavesIt()
        {
            string uploads = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "uploads");

            Assert.True(_service.UploadRootFiles(Multipart("Root.html", "<p>root</p>")));
            // A name that climbs out with "../" is refused, and the call returns false.
            Assert.False(_service.UploadRootFiles(Multipart("../Escaped.html", "x")));

            Assert.Equal("<p>root</p>", File.ReadAllText(Path.Combine(uploads, "Root.html")));
            // Nothing was written next to the uploads folder.
            Assert.False(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Escaped.html")));
        }

        [Fact]
        public void Catalog_WithoutAnSsxOrWithARemovedOneIsAnError()
        {
            // No ssx has been selected yet, so the catalog call is answered with 400.
            var notDefined = Fault(() => _service.GetSimulationActivityCatalog(Guid.Empty));
            // OpenSession returns the ssx path, which is deleted at once so that the manager names
            // a file that no longer exists.
            File.Delete(OpenSession());
            var removed = Fault(() => _service.GetSimulationActivityCatalog(Guid.Empty));

            Assert.Equal(HttpStatusCode.BadRequest, notDefined.StatusCode);
            Assert.Equal(WebFaultExceptions.SimulationIdOrSSXPathNotDefined, notDefined.Detail.Id);
            // The fault's message is the text from the shared app resources.
            Assert.Equal(Dramevan.Shared.AppResources.DebriefViewerService_OnSimulationActivityErrorMessage, notDefined.Detail.Message);
            // A selected ssx that is missing gives CouldNotFindSSX instead.
            Assert.Equal(WebFaultExceptions.CouldNotFindSSX, removed.Detail.Id);
        }
    }
}
