/*
 * Exercises DebriefViewerService's upload, lookup, user list, result update and settings
 * validation against an in-process EcoHubServer on a loopback port. The constructor starts that
 * server and builds one .ssx archive whose protected Manager/ecohub.xml.cy9 points every URL at
 * the server's BaseUrl. Tests then inspect the Uploads the server recorded. Most tests call
 * IsSsxFileUploadedToEcoHub on the archive before UploadSsxToEcoHub or UpdateDataCallToEcoHub and
 * keep that order. Dispose stops the server after each test, and the base TestSite resets site
 * mode and the simulation manager before each test.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Dramevan.Web.Helpers;
using Dramevan.Web.JsonModel;
using EcoHub;
using UnifiedTools_CS;
using Unity;
using Xunit;

namespace Dramevan.Web.Tests
{
    /// <summary>
    /// The EcoHub calls against the EcoHub stand-in, on a free loopback port.
    /// </summary>
    public class EcoHubTests : TestSite, IDisposable
    {
        /// <summary>
        /// The name is written into the event log and the selected users, and the tests assert that
        /// it does not appear in any uploaded JSON or archive text.
        /// </summary>
        private const string Student = "Ann Lee";
        private readonly EcoHubServer _ecoHub;
        private readonly DebriefViewerService _service;
        /// <summary>
        /// Path of the shared archive built in the constructor, with a user selected and an event
        /// log that names the student.
        /// </summary>
        private readonly string _ssx;

        public EcoHubTests()
        {
            // Port 0 lets the OS pick a free loopback port, and the probe is stopped so
            // EcoHubServer can bind the same number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The users file sits beside the test binaries, and Users_ComeFromTheCourseUsersUrl
            // expects ids 1001 and 1002 from the users URL.
            _ecoHub = new EcoHubServer(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "users.json"));
            _ecoHub.Start();
            // The base constructor has already set server mode, so this switches the service to
            // .ssx mode, where uploads read from an archive path.
            SiteConfiguration.IsSimViewer = true;
            _service = new DebriefViewerService();
            _ssx = Ssx(EcoHubXml(true), "EventLog.xml", "<Log><Students><Student Name=\"" + Student + "\" /></Students><Events /></Log>");
        }

        public void Dispose()
        {
            _ecoHub.Stop();
        }

        /// <summary>
        /// Every URL sits under the server's BaseUrl. The &amp;amp; is XML escaping, so the parsed
        /// UploadURL holds a plain &amp; between its query parameters. With withUsers false,
        /// SelectedUsers is left out, and ValidateEcohubSettings rejects that.
        /// </summary>
        private string EcoHubXml(bool withUsers)
        {
            return "<EcoHubConfiguration><Started>2026-12-14T09:00:00</Started>"
                   + "<UsersURL>" + _ecoHub.BaseUrl + "users</UsersURL><ScenariosURL>" + _ecoHub.BaseUrl + "scenarios</ScenariosURL>"
                   + "<CatalogURL>" + _ecoHub.BaseUrl + "catalog</CatalogURL>"
                   + "<UploadURL>" + _ecoHub.BaseUrl + "blob/upload?access=T1|1797253200000&amp;sco=7</UploadURL>"
                   + (withUsers ? "<SelectedUsers><SimulationCourseUser><id>1001</id><name>" + Student + "</name><fullName>" + Student + "</fullName></SimulationCourseUser></SelectedUsers>" : "")
                   + "<Scenario><id>7</id><title>Cardiac arrest</title></Scenario></EcoHubConfiguration>";
        }

        // An .ssx as the program saves it: ecohub.xml under Manager/, the XML files protected.
        private static string Ssx(string ecoHubXml, params string[] namesAndContents)
        {
            // Each call gets its own GUID folder under Root, so archives from different tests do
            // not share files.
            string folder = Path.Combine(Root, Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(folder, "Recordings"));
            // A recording under Recordings/ lets the upload test check that recordings are not
            // included in the uploaded archive.
            File.WriteAllText(Path.Combine(folder, "Recordings", "a.avs"), "video");
            // The arguments come as name/content pairs, and an odd count throws when the loop
            // reads the missing content.
            for (int i = 0; i < namesAndContents.Length; i += 2)
            {
                File.WriteAllText(Path.Combine(folder, namesAndContents[i]), namesAndContents[i + 1]);
            }
            // A null ecoHubXml leaves out Manager/ entirely, and the missing-settings test relies
            // on that.
            if (ecoHubXml != null)
            {
                Directory.CreateDirectory(Path.Combine(folder, "Manager"));
                byte[] xml = Encoding.UTF8.GetBytes(ecoHubXml);
                using (Stream file = File.Create(Path.Combine(folder, "Manager", "ecohub.xml.cy9")))
                {
                    // The XML bytes go through Protect.WriteSimulationFile, and the stream it
                    // returns is copied into ecohub.xml.cy9, the file the service reads the
                    // settings from.
                    Protect.WriteSimulationFile(true, s => s.Write(xml, 0, xml.Length)).CopyTo(file);
                }
            }
            string ssx = folder + ".ssx";
            // The zip is written beside the folder rather than inside it, so it is not part of its
            // own contents.
            ZipFile.CreateFromDirectory(folder, ssx);
            return ssx;
        }

        private static string ZipText(byte[] zip)
        {
            using (var archive = new ZipArchive(new MemoryStream(zip)))
            {
                // Joins the entries as name:content with no separator, so assertions can search
                // one string. For example, entry Performance/ScoreCard.html with body X becomes
                // Performance/ScoreCard.html:X.
                return string.Concat(archive.Entries.Select(entry => entry.FullName + ":" + new StreamReader(entry.Open()).ReadToEnd()));
            }
        }

        [Fact]
        public void IsUploaded_ReadsEcohubXmlAndFindsTheUploadOfThisRun()
        {
            // Nothing has been uploaded yet, so the lookup returns null.
            Assert.Null(_service.IsSsxFileUploadedToEcoHub(_ssx));
            _service.UploadSsxToEcoHub(_ssx, null, false);

            EcohubCatalog uploaded = _service.IsSsxFileUploadedToEcoHub(_ssx);

            Assert.Equal("sv", uploaded.Group);
            // The catalog entry that was found carries an update URL under blob/update, which a
            // later overwrite posts to.
            Assert.StartsWith(_ecoHub.BaseUrl + "blob/update?key=", uploaded.UpdateUrl);
        }

        [Fact]
        public void IsUploaded_WithoutEcohubXmlOrWithSettingsThatFailTheCheckIsA500()
        {
            // One archive has no ecohub.xml at all, and the other has settings without
            // SelectedUsers.
            var missing = Fault(() => _service.IsSsxFileUploadedToEcoHub(Ssx(null, "EventLog.xml", "<Log />")));
            var invalid = Fault(() => _service.IsSsxFileUploadedToEcoHub(Ssx(EcoHubXml(false), "EventLog.xml", "<Log />")));

            Assert.Equal(HttpStatusCode.InternalServerError, missing.StatusCode);
            // Settings that fail validation surface the resource's internal-error message as the
            // fault detail.
            Assert.Equal(Dramevan.Shared.AppResources.EcoHubUploadInternalErrorMessage, invalid.Detail.Message);
        }

        [Fact]
        public void Upload_PostsTheStrippedJsonAndSsxWithUsersAndOverwritesThroughTheUpdateUrl()
        {
            // The score card names the student. In the uploaded archive it appears as
            // Performance/ScoreCard.html with the tdStudent cell emptied and the score kept.
            _service.UploadRootFiles(Multipart("ScoreCard.html", "<td id=\"tdStudent\">" + Student + "</td><td id=\"tdScore\">9</td>"));
            _service.IsSsxFileUploadedToEcoHub(_ssx);

            Assert.True(_service.UploadSsxToEcoHub(_ssx, null, false));

            // The server records one upload per part, tagged json and ssx.
            var json = _ecoHub.Uploads.Single(u => u.Tag == "json");
            string jsonText = Encoding.UTF8.GetString(json.Data);
            string ssxText = ZipText(_ecoHub.Uploads.Single(u => u.Tag == "ssx").Data);
            Assert.Contains("\"Manager/ecohub.xml\":", jsonText);
            // JSON keys are relative to the archive, such as Manager/ecohub.xml, and contain no
            // part of the temporary Root path.
            Assert.DoesNotContain(Root, jsonText);
            Assert.Contains("Performance/ScoreCard.html:<td id=\"tdStudent\"></td><td id=\"tdScore\">9</td>", ssxText);
            Assert.DoesNotContain("Recordings/", ssxText);
            Assert.All(new[] { jsonText, ssxText }, text => Assert.DoesNotContain(Student, text));
            // Each part is sent with only the selected user id 1001.
            Assert.All(_ecoHub.Uploads, upload => Assert.Equal(new[] { "1001" }, upload.Users));

            _service.IsSsxFileUploadedToEcoHub(_ssx);
            // With overwrite true after a fresh lookup, one more upload goes through the update
            // URL: the two parts from the first upload plus one gives three.
            Assert.True(_service.UploadSsxToEcoHub(_ssx, null, true));
            Assert.Equal(3, _ecoHub.Uploads.Count());
        }

        [Fact]
        public void Upload_OfAUserWithOnlyANameAndATitleWithQuerySignsIsFoundAgain()
        {
            // Removing fullName leaves only name. The title gains &, # and %, which carry meaning
            // in a URL, yet the upload must still be found again afterwards.
            string ssx = Ssx(EcoHubXml(true).Replace("<fullName>" + Student + "</fullName>", "").Replace("Cardiac arrest", "A &amp; B #2 100%"),
                "EventLog.xml", "<Log />");
            _service.IsSsxFileUploadedToEcoHub(ssx);

            Assert.True(_service.UploadSsxToEcoHub(ssx, null, false));

            Assert.DoesNotContain(Student, Encoding.UTF8.GetString(_ecoHub.Uploads.Single(u => u.Tag == "json").Data));
            Assert.Equal("sv", _service.IsSsxFileUploadedToEcoHub(ssx).Group);
        }

        [Fact]
        public void Upload_InServerModeTakesTheSessionsFolder()
        {
            _service.IsSsxFileUploadedToEcoHub(_ssx);
            // Server mode is set after the lookup, so the upload reads the session folder named by
            // the id instead of an archive.
            SiteConfiguration.IsSimViewer = false;
            Guid id = new AvsWebservice().SessionCreate(Guid.NewGuid(), 0, false);
            // The event log lists the student as an instructor, and that name must also be left
            // out of the JSON.
            new DebriefViewerService().PutSimulationActivityFiles(id, null, DateTime.MinValue, DateTime.UtcNow,
                Multipart("EventLog.xml", "<Log><Instructors><Instructor Name=\"" + Student + "\" /></Instructors></Log>"));

            Assert.True(new DebriefViewerService().UploadSsxToEcoHub(null, id.ToString(), false));

            string json = Encoding.UTF8.GetString(_ecoHub.Uploads.Single(u => u.Tag == "json").Data);
            Assert.Contains("\"EventLog.xml\":", json);
            Assert.DoesNotContain(Student, json);
            // No _<id> folder remains under Sessions after the upload.
            Assert.False(Directory.Exists(Path.Combine(Sessions, "_" + id)));
        }

        [Fact]
        public void Users_ComeFromTheCourseUsersUrl()
        {
            var users = _service.GetEcoHubUsers(_ecoHub.BaseUrl + "users").CourseUsers;

            Assert.Equal(new[] { "1001:Alice Smith", "1002:Bob Jones" }, users.Select(u => u.Id + ":" + u.Name));
        }

        [Fact]
        public void UpdateData_PostsTheResultToGetdataThenUpdatedataDerivedFromTheUploadUrl()
        {
            _service.IsSsxFileUploadedToEcoHub(_ssx);

            // The service derives its getdata and updatedata URLs from UploadURL. The test reads
            // the stored result back through getdata, using the access value from that URL.
            Assert.True(_service.UpdateDataCallToEcoHub(true, "300"));

            using (var client = new WebClient())
            {
                string held = client.UploadString(_ecoHub.BaseUrl + "getdata/T1|1797253200000", "{\"result_data\":{}}");
                // The seconds string "300" is held as the number 300, and true is held as
                // _complete 1.
                Assert.Contains("\"_elapsed\": 300", held);
                Assert.Contains("\"_complete\": 1", held);
            }
        }

        [Fact]
        public void Validate_NeedsEveryUrlAndASelectedUser()
        {
            var valid = EcoHubHelper.Parse(new MemoryStream(Encoding.UTF8.GetBytes(EcoHubXml(true))));

            Assert.True(EcoHubHelper.ValidateEcohubSettings(valid));
            // Blanking a single URL is enough to fail validation, and so is leaving out
            // SelectedUsers.
            valid.CatalogURL = "";
            Assert.False(EcoHubHelper.ValidateEcohubSettings(valid));
            Assert.False(EcoHubHelper.ValidateEcohubSettings(EcoHubHelper.Parse(new MemoryStream(Encoding.UTF8.GetBytes(EcoHubXml(false))))));
        }
    }
}
