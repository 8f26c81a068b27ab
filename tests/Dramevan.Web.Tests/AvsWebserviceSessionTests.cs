/*
 * Drives a session's life through the AV web service: create, record, add and import files, close,
 * debrief, reset and status. Each test checks the effects in up to three places: the simulation
 * stored through the unit of work, the session folder under Sessions, and the simulation manager's
 * state; recordings are read back through the debrief viewer service. Sessions created with the
 * "start" command leave the manager recording, which lets the close, debrief and reset tests see
 * that those calls stop it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Dramevan.Repositories.Interfaces;
using Dramevan.Web.Helpers;
using Dramevan.Web.JsonModel;
using Unity;
using Xunit;

namespace Dramevan.Web.Tests
{
    public class AvsWebserviceSessionTests : TestSite
    {
        private readonly AvsWebservice _service;
        private readonly ISimulationManager _manager;
        private readonly IUnitOfWork _unitOfWork;

        public AvsWebserviceSessionTests()
        {
            _service = new AvsWebservice();
            _manager = Bootstrapper.Container.Resolve<ISimulationManager>();
            _unitOfWork = Bootstrapper.Container.Resolve<IUnitOfWork>();
        }

        /// <summary>
        /// Gives the stored simulation with its files, or null when no simulation has that id.
        /// </summary>
        private Poco.Simulation Stored(Guid id)
        {
            return _unitOfWork.Simulation.SingleOrDefault(x => x.Id == id);
        }

        [Fact]
        public void SessionCreate_StoresTheSessionWithItsFolderAndInfoAndRunsTheCommand()
        {
            Guid caller = Guid.NewGuid();
            // A UTC time, so ToFileTimeUtc applies no local offset and the session info can be
            // compared with this value as it is.
            DateTime clientTime = new DateTime(2026, 12, 14, 9, 30, 0, DateTimeKind.Utc);

            // Caller, client time as a Windows file time, the disk space check (true here), host
            // name, user name, and the command that starts recording.
            Guid id = _service.SessionCreate(caller, clientTime.ToFileTimeUtc(), true, "sim-pc", "nurse", "start");

            Assert.NotNull(Stored(id));
            Assert.True(Directory.Exists(Path.Combine(Sessions, id.ToString())));
            Assert.Equal(new object[] { caller, clientTime, "sim-pc", "nurse" },
                new object[] { _manager.SessionInfo.CallerId, _manager.SessionInfo.ClientTime, _manager.SessionInfo.HostName, _manager.SessionInfo.UserName });
            Assert.True(_manager.IsRecording);
        }

        [Fact]
        public void CurrentOrCreate_GivesTheActiveSessionElseANewOne()
        {
            Guid created = _service.CurrentOrCreateSimulation(false, "h", "u");

            // While the session is active, a second call gives the same id; after it is closed, a
            // new session is made.
            Assert.Equal(created, _service.CurrentOrCreateSimulation(false, "h", "u"));
            _service.SessionClose(created);
            Assert.NotEqual(created, _service.CurrentOrCreateSimulation(false, "h", "u"));
        }

        [Fact]
        public void SessionRecord_RecordsEveryDeviceIntoFilesThatTheDebriefViewerServes()
        {
            Guid id = _service.SessionCreate(Guid.NewGuid(), 0, false);

            // Start and stop with no offset; each of the manager's two devices gets its own
            // recording file.
            _service.SessionRecord(id, "start", 0);
            _service.SessionRecord(id, "stop", 0);

            var viewer = new DebriefViewerService();
            var recordings = viewer.GetSimulationActivityCatalog(id).PathAndFileNames;
            // Two catalog entries under "Recordings/", one per device ("Room camera" and "Patient
            // camera" in the status test).
            Assert.Equal(2, recordings.Count(name => name.StartsWith("Recordings/")));
            string recording = Split(viewer.GetSimulationActivityFile(id, recordings.First(), false)).Item1;
            Assert.Contains("started=", recording);
            // Both marks are in the same file, so stop acted on the recording that start began.
            Assert.Contains("stopped=", recording);
        }

        [Fact]
        public void SessionRecord_RefusesAnUnknownCommandOrASessionThatIsNotActive()
        {
            Guid id = _service.SessionCreate(Guid.NewGuid(), 0, false);

            // "pause" is not a command the service accepts, so it is answered with 400.
            var unknownCommand = Fault(() => _service.SessionRecord(id, "pause", 0));
            // A fresh Guid names no session, so the fault is SessionNotActive.
            var notActive = Fault(() => _service.SessionRecord(Guid.NewGuid(), "start", 0));

            Assert.Equal(HttpStatusCode.BadRequest, unknownCommand.StatusCode);
            Assert.Equal(WebFaultExceptions.SessionNotActive, notActive.Detail.Id);
            // Neither refused call left the manager recording.
            Assert.False(_manager.IsRecording);
        }

        [Fact]
        public void SessionAddFile_SavesTheBodyProtectedAsAFileOfTheSession()
        {
            Guid id = _service.SessionCreate(Guid.NewGuid(), 0, false);

            _service.SessionAddFile(id, "Vitals.xml", new MemoryStream(System.Text.Encoding.UTF8.GetBytes("<Vitals hr=\"80\" />")));

            // The .xml name is stored with ".cy9" appended, yet the viewer serves the plain text
            // under the plain name.
            Assert.Equal("Vitals.xml.cy9", Stored(id).Files.Single().OrgPath);
            Assert.Equal("<Vitals hr=\"80\" />", Split(new DebriefViewerService().GetSimulationActivityFile(id, "Vitals.xml", false)).Item1);
        }

        [Fact]
        public void ImportVideoSession_BringsTheOtherSessionsRecordingsWithTheirOffset()
        {
            // The recording session is closed at once, so its files are stored and can be
            // imported.
            Guid video = _service.SessionCreate(Guid.NewGuid(), 0, false, "", "", "start");
            _service.SessionClose(video);
            Guid id = _service.SessionCreate(Guid.NewGuid(), 0, false);

            _service.ImportVideoSession(id, video, 42);

            var imported = Stored(id).Files;
            // The same original paths, in the same order, as the source session.
            Assert.Equal(Stored(video).Files.Select(f => f.OrgPath), imported.Select(f => f.OrgPath));
            // Every imported file carries the offset passed to the import (42).
            Assert.All(imported, file => Assert.Equal(42, file.Offset));
            // The files are copied into the target session's folder; they are not left where the
            // source session keeps them.
            Assert.All(imported, file => Assert.StartsWith(Path.Combine(Sessions, id.ToString()), file.ServerPath));
        }

        [Fact]
        public void SessionCloseAndDebrief_StopARunningRecordingAndEndTheSession()
        {
            Guid closed = _service.SessionCreate(Guid.NewGuid(), 0, false, "", "", "start");
            _service.SessionClose(closed);
            // Read before the next SessionCreate starts a new recording.
            bool recordingAfterClose = _manager.IsRecording;
            Guid debriefed = _service.SessionCreate(Guid.NewGuid(), 0, false, "", "", "start");

            _service.SessionDebrief(debriefed, 0);

            Assert.False(recordingAfterClose);
            // Closing kept two files, as many as the two devices' recordings.
            Assert.Equal(2, Stored(closed).Files.Count);
            Assert.False(Stored(closed).Active);
            // Debrief ends the manager's session but leaves the stored simulation marked active,
            // unlike close.
            Assert.True(Stored(debriefed).Active);
            Assert.False(_manager.IsSessionActive);
        }

        [Fact]
        public void Reset_ClosesTheActiveSessionAndBeginsOneForTheCaller()
        {
            Guid old = _service.SessionCreate(Guid.NewGuid(), 0, false, "", "", "start");
            Guid caller = Guid.NewGuid();

            // The caller id arrives as a string and is parsed.
            _service.Reset(caller.ToString(), "h", "u");

            Assert.NotEqual(old, _manager.GetSimulationId());
            Assert.Equal(caller, _manager.SessionInfo.CallerId);
            // The replaced session keeps its two recordings, just as after a close.
            Assert.Equal(2, Stored(old).Files.Count);
            // A caller that is not a Guid is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, Fault(() => _service.Reset("not-a-guid")).StatusCode);
        }

        [Fact]
        public void GetStatus_ReportsTheSessionRecordingKeepAliveAndDevices()
        {
            Guid id = _service.SessionCreate(Guid.NewGuid(), 0, false, "", "", "start");
            // Stamps the time that GetStatus reports as LastKeepAlive.
            _service.KeepAlive();

            // "None" applies no device filter.
            SimViewStatus status = _service.GetStatus("None");

            Assert.True(status.IsSessionActive && status.IsRecording);
            Assert.Equal(id, status.SessionId);
            Assert.True(status.ElapsedRecordingSeconds >= 0);
            // A minute of slack allows for a slow test run.
            Assert.True(DateTime.UtcNow - status.LastKeepAlive < TimeSpan.FromMinutes(1));
            // Device names come back in configured order.
            Assert.Equal(new[] { "Room camera", "Patient camera" }, status.Devices.Select(d => d.Name));
        }

        [Fact]
        public void GetStatus_ErrorsOnlyKeepsTheFailedDevicesAndAnUnknownFilterIsRefused()
        {
            // A file where the graph needs a folder makes Directory.CreateDirectory throw, so
            // graph 2 keeps the exception's message in Error instead of recording.
            string blocker = Path.Combine(Root, "a-file-not-a-folder");
            File.WriteAllText(blocker, "");
            _manager.FindGraph(2).StartRecording(Path.Combine(blocker, "x.avs"));

            // "ErrorsOnly" leaves just the device whose graph has an Error.
            var errors = _service.GetStatus("ErrorsOnly").Devices;

            Assert.Equal(2, errors.Single().Id);
            Assert.NotNull(errors.Single().Error);
            // A null filter lists both devices.
            Assert.Equal(2, _service.GetStatus(null).Devices.Count);
            // A filter name the service does not know is answered with 400.
            Assert.Equal(HttpStatusCode.BadRequest, Fault(() => _service.GetStatus("Everything")).StatusCode);
            // Reloads the manager's graphs after the deliberate failure.
            _manager.LoadGraphs(false);
        }

        [Fact]
        public void SessionCreate_WithTheDiskCheckIsRefusedBelowTheFreeSpaceSetting()
        {
            // long.MaxValue divided by 1048576 is about 8.8 trillion MB, far more free space than
            // any disk has, so the check must refuse.
            SiteConfiguration.MinimumFreeDiskSpaceMB = long.MaxValue / (1024 * 1024);

            var refused = Fault(() => _service.SessionCreate(Guid.NewGuid(), 0, true));

            Assert.Equal(WebFaultExceptions.NotEnoughDiskSpace, refused.Detail.Id);
            Assert.False(_manager.IsSessionActive);
            // The same call without the disk check succeeds, which shows that the check alone
            // caused the refusal.
            _service.SessionCreate(Guid.NewGuid(), 0, false);
            Assert.True(_manager.IsSessionActive);
        }
    }
}
