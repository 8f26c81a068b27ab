/*
 * Exercises the AV web service's camera presets, About, selected layouts and CPR card import
 * against the site that TestSite prepares. The simulation manager comes from the bootstrapper's
 * container, and the camera test relies on it holding the same camera objects that the service
 * moves. Each test calls the service, then checks the effects through the manager, the returned
 * values, or the debrief viewer service that reads the session's files back.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Dramevan.Web.Helpers;
using Unity;
using Xunit;

namespace Dramevan.Web.Tests
{
    public class AvsWebserviceCameraLayoutTests : TestSite
    {
        private readonly AvsWebservice _service;
        private readonly ISimulationManager _manager;

        public AvsWebserviceCameraLayoutTests()
        {
            _service = new AvsWebservice();
            _manager = Bootstrapper.Container.Resolve<ISimulationManager>();
        }

        [Fact]
        public void Camera_MovesAndReturnsToItsNamedPresets()
        {
            // The camera with id 1 is read straight from the manager's device keys, so its Pan,
            // Tilt and Zoom show every move the service makes. Single fails the test if no device,
            // or more than one, has that id.
            avs.Camera camera = _manager.DevicesAndGraphs.Keys.Single(c => c.Id == 1);
            _service.PTZCameraSetPreset(1, "door");

            _service.PanLeft(1);
            _service.TiltUp(1);
            _service.ZoomIn(1);
            _service.ZoomIn(1);
            // Snapshot after one pan left, one tilt up and two zoom-ins, saved next as "bed";
            // "door" still holds the starting position.
            var moved = new[] { camera.Pan, camera.Tilt, camera.Zoom };
            _service.PTZCameraSetPreset(1, "bed");
            _service.PanRight(1);
            _service.TiltDown(1);
            _service.ZoomOut(1);
            _service.PTZGotoPosition(1, "door");

            // Worked example: from a start of (p,t,z), moved is (p-1,t+1,z+2), and the expected
            // value moved+(1,-1,-2) is (p,t,z) again. Going to "door" therefore undoes the later
            // moves, even though the camera had already been moved back only partly.
            Assert.Equal(new[] { moved[0] + 1, moved[1] - 1, moved[2] - 2 }, new[] { camera.Pan, camera.Tilt, camera.Zoom });
            // The preset names come back in no promised order, so they are sorted before
            // comparing.
            Assert.Equal(new[] { "bed", "door" }, _service.PTZFetchCameraPositions(1).OrderBy(n => n));
            _service.PTZCameraRemovePreset(1, "bed");
            Assert.Equal(new[] { "door" }, _service.PTZFetchCameraPositions(1));
        }

        [Fact]
        public void About_GivesTheProgramsNameAndVersionFromItsAssembly()
        {
            var about = _service.About();

            Assert.Equal("Dramevan debrief server", about.Name);
            Assert.Equal(typeof(AvsWebservice).Assembly.GetName().Version.ToString(), about.Version);
        }

        [Fact]
        public void SelectedLayout_IsKeptPerUserAndType()
        {
            Guid first = Guid.NewGuid(), second = Guid.NewGuid();

            // Two puts for the same user and type followed by one for another user: the later put
            // replaces the earlier one for the first user only.
            _service.PutSelectedLayout("ann", first.ToString(), "debrief");
            _service.PutSelectedLayout("ann", second.ToString(), "debrief");
            _service.PutSelectedLayout("tom", first.ToString(), "debrief");

            Assert.Equal(second, _service.GetSelectedLayout("ann", "debrief"));
            Assert.Equal(first, _service.GetSelectedLayout("tom", "debrief"));
            // A layout type with nothing stored gives Guid.Empty, not a fault.
            Assert.Equal(Guid.Empty, _service.GetSelectedLayout("ann", "live"));
            // A layout id that does not parse as a Guid is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, Fault(() => _service.PutSelectedLayout("ann", "layout-1", "live")).StatusCode);
        }

        [Fact]
        public void ImportCPRCardData_MovesTheReadersFilesIntoTheActiveSessionOrSaysWhyNot()
        {
            // The folder is named but not created yet, so the next three calls meet three
            // different refusals in turn: no active session, no folder, then an empty folder.
            SiteConfiguration.CprCardDataFolder = Path.Combine(Root, "CprCard");
            string noSession = _service.ImportCPRCardData().Message;
            Guid id = _service.SessionCreate(Guid.NewGuid(), 0, false);
            string noFolder = _service.ImportCPRCardData().Message;
            Directory.CreateDirectory(SiteConfiguration.CprCardDataFolder);
            string noFiles = _service.ImportCPRCardData().Message;
            File.WriteAllText(Path.Combine(SiteConfiguration.CprCardDataFolder, "Compressions.xml"), "<Cpr rate=\"110\" />");

            var result = _service.ImportCPRCardData();

            Assert.Equal(new[] { "Compressions.xml" }, result.ImportedFiles);
            // The import moves the files: the reader's folder is empty afterwards.
            Assert.Empty(Directory.GetFiles(SiteConfiguration.CprCardDataFolder));
            // The file is now part of the session created above, and it reads back as the original
            // text through the viewer.
            Assert.Equal("<Cpr rate=\"110\" />", Split(new DebriefViewerService().GetSimulationActivityFile(id, "Compressions.xml", false)).Item1);
            // The three refusals each carry a non-null message, and all three differ.
            Assert.Equal(3, new[] { noSession, noFolder, noFiles }.Distinct().Count(message => message != null));
        }
    }
}
