/*
 * Exposes a WCF REST contract for sessions, recording, file upload, camera control, status,
 * version info and per-user layout choices, and implements it by handing each call to a simulation
 * manager, a camera manager or a unit of work. A new service instance serves each request and
 * resolves all three from the Unity container in its constructor. Bad arguments, such as an
 * unknown recording command or filter or an id that is not a Guid, end as HTTP 400 web faults with
 * an InvalidArgument id. SessionCreate can chain into SessionRecord, and ImportCPRCardData moves
 * files from a configured folder into the current session.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using avs;
using Dramevan.Repositories.Interfaces;
using Dramevan.Web.Helpers;
using Dramevan.Web.JsonModel;
using Dramevan.Web.Service.ServiceBehaviors;
using CSharp.Library;
using Unity;
using CameraManager = avs.CameraManager;

namespace Dramevan.Web
{
    // ServiceModel.ServiceContract(*) can be used to specify a WCF service
    [System.ServiceModel.ServiceContract(Namespace = "http://www.zalrevel.com/avs")]
    public interface IAvsWebservice
    {
        //////// Session
        [OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", UriTemplate = "session_create?caller_id={callerId}&clientTime={utcFileTime}&checkDiskSpace={checkDiskSpace}&hostname={hostname}&username={username}&command={command}")]
        Guid SessionCreate(Guid callerId, long utcFileTime, bool checkDiskSpace, string hostname = "", string username = "", string command = "");

        /// <summary>
        /// Takes no caller id or client time, unlike session_create; the Guid returned comes
        /// straight from the simulation manager.
        /// </summary>
        [OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", UriTemplate = "session_currentorcreate?checkDiskSpace={checkDiskSpace}&hostname={hostname}&username={username}")]
        Guid CurrentOrCreateSimulation(bool checkDiskSpace, string hostname = "", string username = "");

        /// <summary>
        /// The command must be start or stop in any letter case; anything else, an empty or missing
        /// command included, is answered with a 400 fault.
        /// </summary>
        [OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", UriTemplate = "session_record?id={id}&command={command}&lic={lic}")]
        void SessionRecord(Guid id, string command, int lic);

        //////// NB: BINARY DATA!!
        /// <summary>
        /// The file name comes from the query string while the body is the raw stream, which is why
        /// this is a PUT taking a Stream rather than a serialized object.
        /// </summary>
        [OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "PUT", UriTemplate = "session_add_file?id={id}&file_name={filename}")]
        void SessionAddFile(Guid id, string filename, Stream stream);

        /// <summary>
        /// Closes with the manager's default flags, whereas session_debrief passes setActive as
        /// true.
        /// </summary>
        [OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", UriTemplate = "session_close?id={id}")]
        void SessionClose(Guid id);

        /// <summary>
        /// Uses the same manager close as session_close, but with forced false and setActive true.
        /// </summary>
        [OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", UriTemplate = "session_debrief?id={id}&lic={lic}")]
        void SessionDebrief(Guid id, int lic);

        //////// Control the SimView camera/microphone
        /// <summary>
        /// Every camera operation below takes the camera id from the "id" query parameter, not from
        /// a parameter named cameraid.
        /// </summary>
        [OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", UriTemplate = "panleft?id={cameraid}")]
        void PanLeft(int cameraid);

        [OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", UriTemplate = "panright?id={cameraid}")]
        void PanRight(int cameraid);

        [OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", UriTemplate = "tiltup?id={cameraid}")]
        void TiltUp(int cameraid);

        [OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", UriTemplate = "tiltdown?id={cameraid}")]
        void TiltDown(int cameraid);

        [OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", UriTemplate = "zoomin?id={cameraid}")]
        void ZoomIn(int cameraid);

        [OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", UriTemplate = "zoomout?id={cameraid}")]
        void ZoomOut(int cameraid);


        /// <summary>
        /// The three preset operations carry the preset name as a second query parameter and pass
        /// it to the camera manager unchanged.
        /// </summary>
        [OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", UriTemplate = "ptzgotoposition?id={cameraid}&presetname={presetname}")]
        void PTZGotoPosition(int cameraid, string presetname);

        [OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", UriTemplate = "ptzsetpreset?id={cameraid}&presetname={presetname}")]
        void PTZCameraSetPreset(int cameraid, string presetname);

        [OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", UriTemplate = "ptzremovepreset?id={cameraid}&presetname={presetname}")]
        void PTZCameraRemovePreset(int cameraid, string presetname);

        /// <summary>
        /// A GET returning the camera's PTZ positions, as strings, from the camera manager.
        /// </summary>
        [OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "GET", UriTemplate = "fetchptzpositions?id={cameraid}")]
        List<string> PTZFetchCameraPositions(int cameraid);

        /// <summary>
        /// Takes no input; the implementation reads the configured CPR card folder and reports the
        /// outcome in the result's Message and ImportedFiles.
        /// </summary>
        [OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "GET", UriTemplate = "importcprcarddata", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        CardDataResult ImportCPRCardData();

        /// <summary>
        /// videoId and time go straight to the simulation manager as its video fragment session and
        /// timestamp.
        /// </summary>
        [OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", UriTemplate = "session_importvideo?id={id}&videoId={videoId}&time={time}")]
        void ImportVideoSession(Guid id, Guid videoId, int time);

        /// <summary>
        /// Forwards to the manager, whose LastKeepAlive value getstatus reports back.
        /// </summary>
        [OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", UriTemplate = "keepalive")]
        void KeepAlive();

        /// <summary>
        /// The filter may be omitted or empty to list all devices; otherwise it must name a
        /// FilterType member in any letter case, or a 400 fault follows.
        /// </summary>
        [OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "GET", UriTemplate = "getstatus?filter={filterName}", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimViewStatus GetStatus(string filterName);

        /// <summary>
        /// callerId is a string here and is parsed by the implementation, so a malformed value is
        /// answered with a 400 fault.
        /// </summary>
        [OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", UriTemplate = "session_reset?caller_id={callerId}&hostname={hostname}&username={username}")]
        void Reset(string callerId, string hostname = "", string username = "");

        /// <summary>
        /// A GET returning the product name and version of the service assembly.
        /// </summary>
        [OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "GET", UriTemplate = "about")]
        About About();

        /// <summary>
        /// id is a string that the implementation parses as a Guid; one selection is stored per
        /// user name and type.
        /// </summary>
        [OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", UriTemplate = "putSelectedLayout?username={username}&id={id}&type={type}")]
        void PutSelectedLayout(string username, string id, string type);

        /// <summary>
        /// Returns Guid.Empty when the user has no stored selection for that type.
        /// </summary>
        [OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", UriTemplate = "getSelectedLayout?username={username}&type={type}")]
        Guid GetSelectedLayout(string username, string type);
    }

    /// <summary>
    /// Sessions, recording and cameras, handed on to the simulation and camera managers.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    [ServiceErrorBehavior(typeof(ErrorHandler))]
    public class AvsWebservice : IAvsWebservice
    {
        /// <summary>
        /// Receives every session, recording, file, keep-alive and status call.
        /// </summary>
        private ISimulationManager _simulationManager;
        /// <summary>
        /// Receives every pan, tilt, zoom and preset call, with the camera id unchanged.
        /// </summary>
        private ICameraManager _cameraManager;
        /// <summary>
        /// Used only by the two layout operations; PutSelectedLayout commits through its Save.
        /// </summary>
        private IUnitOfWork _unitOfWork;

        /// <summary>
        /// Per-call instancing means this runs for every request, so each request resolves its own
        /// dependencies from the static Bootstrapper container; whether they are shared depends on
        /// the container's registrations.
        /// </summary>
        public AvsWebservice()
        {
            _simulationManager = Bootstrapper.Container.Resolve<ISimulationManager>();
            _cameraManager = Bootstrapper.Container.Resolve<ICameraManager>();
            _unitOfWork = Bootstrapper.Container.Resolve<IUnitOfWork>();
        }

        public Guid SessionCreate(Guid callerId, long utcFileTime, bool checkDiskSpace, string hostname = "", string username = "", string command = "")
        {
            // A file time of 0 means the client sent no time and maps to default(DateTime);
            // otherwise it is read as a UTC file time in 100 ns units, so 864000000000 lands one
            // day after the file-time epoch, and a negative value makes FromFileTimeUtc throw.
            DateTime clientTime = utcFileTime == 0 ? default(DateTime) : DateTime.FromFileTimeUtc(utcFileTime);
            Guid id = _simulationManager.SessionCreate(callerId, clientTime, checkDiskSpace, hostname, username);
            // A non-empty command starts or stops recording on the new session within the same
            // request; because the session is created first, an invalid command still leaves the
            // session in place before the 400 fault is thrown.
            if (!string.IsNullOrEmpty(command))
            {
                SessionRecord(id, command, 0);
            }
            return id;
        }

        public Guid CurrentOrCreateSimulation(bool checkDiskSpace, string hostname = "", string username = "")
        {
            return _simulationManager.CurrentOrCreateSimulation(checkDiskSpace, hostname, username);
        }

        public void SessionRecord(Guid id, string command, int lic)
        {
            // A null command becomes an empty string and falls to the default branch; lowering the
            // case first lets START and Stop match.
            switch ((command ?? string.Empty).ToLowerInvariant())
            {
                case "start":
                    _simulationManager.StartRecording(id);
                    break;
                case "stop":
                    _simulationManager.StopRecording(id);
                    break;
                default:
                    throw new WebFaultException<WebFaultExceptionMessage>(new WebFaultExceptionMessage { Id = WebFaultExceptions.InvalidArgument, Message = "The recording command must be start or stop, not " + command }, HttpStatusCode.BadRequest);
            }
        }

        /// <summary>
        /// The stream is the raw request body; AddFile reads it, with recover left at its default
        /// of false.
        /// </summary>
        public void SessionAddFile(Guid id, string filename, Stream stream)
        {
            _simulationManager.AddFile(id, filename, stream);
        }

        public void SessionClose(Guid id)
        {
            _simulationManager.SessionClose(id);
        }

        public void SessionDebrief(Guid id, int lic)
        {
            _simulationManager.SessionClose(id, false, true);
        }

        /// <summary>
        /// This and the camera operations below forward the id and preset name unchanged, leaving
        /// any checking to the camera manager.
        /// </summary>
        public void PanLeft(int cameraid)
        {
            _cameraManager.PanLeft(cameraid);
        }

        public void PanRight(int cameraid)
        {
            _cameraManager.PanRight(cameraid);
        }

        public void TiltUp(int cameraid)
        {
            _cameraManager.TiltUp(cameraid);
        }

        public void TiltDown(int cameraid)
        {
            _cameraManager.TiltDown(cameraid);
        }

        public void ZoomIn(int cameraid)
        {
            _cameraManager.ZoomIn(cameraid);
        }

        public void ZoomOut(int cameraid)
        {
            _cameraManager.ZoomOut(cameraid);
        }

        public void PTZGotoPosition(int cameraid, string presetname)
        {
            _cameraManager.PTZGotoPosition(cameraid, presetname);
        }

        public void PTZCameraSetPreset(int cameraid, string presetname)
        {
            _cameraManager.PTZCameraSetPreset(cameraid, presetname);
        }

        public void PTZCameraRemovePreset(int cameraid, string presetname)
        {
            _cameraManager.PTZCameraRemovePreset(cameraid, presetname);
        }

        public List<string> PTZFetchCameraPositions(int cameraid)
        {
            return _cameraManager.FetchPTZPositions(cameraid);
        }

        /// <summary>
        /// Moves the files that the CPR card reader left in its folder into the active session.
        /// </summary>
        public CardDataResult ImportCPRCardData()
        {
            // The checks run in order, and the first that fails sets Message: no active session,
            // then a missing folder, then an empty folder; in those cases no file is added.
            var result = new CardDataResult();
            // A null folder setting is caught by the next check and reported like a missing
            // folder, with nothing appended to the message.
            string folder = SiteConfiguration.CprCardDataFolder;
            if (!_simulationManager.IsSessionActive)
            {
                result.Message = "No session is active.";
            }
            else if (folder == null || !Directory.Exists(folder))
            {
                result.Message = "There is no CPR card data folder " + folder;
            }
            else if (Directory.GetFiles(folder).Length == 0)
            {
                result.Message = "The CPR card data folder holds no files.";
            }
            else
            {
                // The folder is listed again here, so a file that arrives between the emptiness
                // check and this loop is still imported.
                foreach (string file in Directory.GetFiles(folder))
                {
                    // The using block closes the read stream before File.Delete runs, so the file
                    // is no longer held open when it is deleted.
                    using (Stream stream = File.OpenRead(file))
                    {
                        // Every file goes to the manager's current simulation id rather than one
                        // from the client, and only the bare file name is kept, so c:\cards\a.dat
                        // is added as a.dat.
                        _simulationManager.AddFile(_simulationManager.GetSimulationId(), Path.GetFileName(file), stream);
                    }
                    // A file is deleted only after AddFile returns; if AddFile throws, the loop
                    // stops, that file stays in the folder, and files handled earlier remain
                    // imported and deleted.
                    File.Delete(file);
                    result.ImportedFiles.Add(Path.GetFileName(file));
                }
            }
            return result;
        }

        public void ImportVideoSession(Guid id, Guid videoId, int time)
        {
            _simulationManager.ImportVideoSession(id, videoId, time);
        }

        public void KeepAlive()
        {
            _simulationManager.KeepAlive();
        }

        public SimViewStatus GetStatus(string filterName)
        {
            FilterType filter = FilterType.None;
            // A null or empty name keeps None. Enum.TryParse also accepts numbers, which is why
            // IsDefined is checked too: "1" parses to ErrorsOnly, while "5" parses to an undefined
            // value and is rejected with a 400 fault, as is "Errors".
            if (!string.IsNullOrEmpty(filterName) && (!Enum.TryParse(filterName, true, out filter) || !Enum.IsDefined(typeof(FilterType), filter)))
            {
                throw new WebFaultException<WebFaultExceptionMessage>(new WebFaultExceptionMessage { Id = WebFaultExceptions.InvalidArgument, Message = "Unknown filter " + filterName }, HttpStatusCode.BadRequest);
            }
            // ElapsedRecordingSeconds is the manager's TimeSpan given as fractional seconds, for
            // example 90.5 for a minute and 30.5 seconds.
            var status = new SimViewStatus
            {
                IsSessionActive = _simulationManager.IsSessionActive,
                IsRecording = _simulationManager.IsRecording,
                SessionId = _simulationManager.GetSimulationId(),
                ElapsedRecordingSeconds = _simulationManager.ElapsedRecordingTime.TotalSeconds,
                LastKeepAlive = _simulationManager.LastKeepAlive
            };
            // Builds one DeviceStatus per camera and graph pair, taking the id and name from the
            // camera and the error from the graph; under ErrorsOnly, devices whose Error is null
            // are dropped.
            status.Devices.AddRange(_simulationManager.DevicesAndGraphs
                .Select(device => new DeviceStatus { Id = device.Key.Id, Name = device.Key.Name, Error = device.Value.Error })
                .Where(device => filter != FilterType.ErrorsOnly || device.Error != null));
            return status;
        }

        /// <summary>
        /// Begins a new session for the caller; SessionCreate closes the active one by force.
        /// </summary>
        public void Reset(string callerId, string hostname = "", string username = "")
        {
            Guid caller;
            // Any form that Guid.TryParse accepts is taken, dashed or braced; anything else, an
            // empty string included, gives a 400 fault before any session is touched.
            if (!Guid.TryParse(callerId, out caller))
            {
                throw new WebFaultException<WebFaultExceptionMessage>(new WebFaultExceptionMessage { Id = WebFaultExceptions.InvalidArgument, Message = "The caller id is not a Guid: " + callerId }, HttpStatusCode.BadRequest);
            }
            // Passes no client time and no disk-space check, and the new session id is not
            // returned to the caller.
            _simulationManager.SessionCreate(caller, default(DateTime), false, hostname, username);
        }

        public About About()
        {
            // Name is read from this assembly's AssemblyProduct attribute and Version from its
            // assembly version, printed in four parts such as 1.2.0.0.
            Assembly assembly = typeof(AvsWebservice).Assembly;
            return new About
            {
                Name = ((AssemblyProductAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyProductAttribute))).Product,
                Version = assembly.GetName().Version.ToString()
            };
        }

        public void PutSelectedLayout(string username, string id, string type)
        {
            Guid layoutId;
            // The layout id must parse as a Guid; otherwise a 400 fault is raised before the
            // database is touched.
            if (!Guid.TryParse(id, out layoutId))
            {
                throw new WebFaultException<WebFaultExceptionMessage>(new WebFaultExceptionMessage { Id = WebFaultExceptions.InvalidArgument, Message = "The layout id is not a Guid: " + id }, HttpStatusCode.BadRequest);
            }
            // The lookup matches on both user name and type, so each user keeps one selection per
            // layout type.
            var layout = _unitOfWork.SelectedLayout.SingleOrDefault(x => x.UserName == username && x.Type == type);
            // When no row matches, a new row is inserted; otherwise the found row's LayoutId is
            // replaced. Save runs after either branch to commit the change.
            if (layout == null)
            {
                _unitOfWork.SelectedLayout.Insert(new Poco.SelectedLayout { UserName = username, Type = type, LayoutId = layoutId });
            }
            else
            {
                layout.LayoutId = layoutId;
            }
            _unitOfWork.Save();
        }

        public Guid GetSelectedLayout(string username, string type)
        {
            // Callers must read Guid.Empty as no stored selection for this user and type.
            var layout = _unitOfWork.SelectedLayout.SingleOrDefault(x => x.UserName == username && x.Type == type);
            return layout == null ? Guid.Empty : layout.LayoutId;
        }
    }
}
