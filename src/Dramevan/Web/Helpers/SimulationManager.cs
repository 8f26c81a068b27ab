/*
 * Keeps the process's one active session and the recording state of all device graphs, and takes
 * one lock for every public change. Creating a session closes any active one first. Closing stops
 * recording, and stopping turns each graph's recording into a file of the session in its
 * Recordings folder. Files and session flags go to the store through the one unit of work held for
 * the manager's life, while comments stay in memory. Changes raise UpdateHtmlEvent, and graph
 * errors raise ErrorMessageEvent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel.Web;
using Avs.Poco;
using Dramevan.Repositories.Interfaces;
using Dramevan.Web.Helpers.CustomEventArgs;
using Dramevan.Web.JsonModel;
using CSharp.Library.Log;
using avs;

namespace Dramevan.Web.Helpers
{
    /// <summary>
    /// The sessions and their recording, one for the whole process: at most one session is active,
    /// and recording runs every device graph into the active session's Recordings folder.
    /// </summary>
    public class SimulationManager : ISimulationManager
    {
        private const string RecordingsFolder = "Recordings";
        /// <summary>
        /// Monitor locks are reentrant, so methods that call each other while holding this lock
        /// (SessionCreate into SessionClose into StopRecording into AddFile) do not deadlock.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Held for the manager's whole life; its store is the one every unit of work shares.
        /// </summary>
        private readonly IUnitOfWork _unitOfWork;
        /// <summary>
        /// Comments per session id, kept in memory only; they are not written to the store.
        /// </summary>
        private readonly Dictionary<Guid, List<Comment>> _comments = new Dictionary<Guid, List<Comment>>();
        /// <summary>
        /// Guid.Empty means no session is active.
        /// </summary>
        private Guid _activeSimulation = Guid.Empty;
        /// <summary>
        /// Set in UTC when recording starts, and read by ElapsedRecordingTime.
        /// </summary>
        private DateTime _recordingStarted;

        public SimulationManager(IUnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
            // Builds the graphs without raising UpdateHtmlEvent, since no handler can be attached
            // yet.
            LoadGraphs(false);
        }

        public event EventHandler UpdateHtmlEvent;
        public event EventHandler<ErrorMessageEventArgs> ErrorMessageEvent;

        public Dictionary<Camera, IGraph> DevicesAndGraphs { get; private set; }
        public SessionInfo SessionInfo { get; private set; }
        public string SsxFile { get; set; }
        public bool IsSaved { get; set; }
        public bool IsRemoteRecording { get; set; }
        public bool ReloadGraphsNotify { get; set; }
        public bool RecordingNotify { get; set; }
        public bool IsRecording { get; private set; }
        public DateTime LastKeepAlive { get; private set; }

        public bool IsSessionActive
        {
            get { return _activeSimulation != Guid.Empty; }
        }

        public TimeSpan ElapsedRecordingTime
        {
            // For example, a recording started at 10:00:00 UTC and read at 10:02:30 gives 2:30;
            // the value is zero while not recording.
            get { return IsRecording ? DateTime.UtcNow - _recordingStarted : TimeSpan.Zero; }
        }

        public Guid GetSimulationId()
        {
            return _activeSimulation;
        }

        public Guid SessionCreate(Guid callerId = default(Guid), DateTime clientTime = default(DateTime), bool checkDiskSpace = false, string hostname = "", string username = "")
        {
            lock (_sync)
            {
                string workingDirectory = SiteConfiguration.WorkingDirectory(_unitOfWork);
                // Creates the working directory if it does not exist, so the disk check and the
                // session folder have a place.
                Directory.CreateDirectory(workingDirectory);
                if (checkDiskSpace)
                {
                    // Counts whole MB, so 5,500,000,000 free bytes give 5245.
                    long freeMB = new DriveInfo(Path.GetFullPath(workingDirectory)).AvailableFreeSpace / (1024 * 1024);
                    if (freeMB < SiteConfiguration.MinimumFreeDiskSpaceMB)
                    {
                        // Answers 507 (Insufficient Storage) before anything is closed or created.
                        throw new WebFaultException<WebFaultExceptionMessage>(new WebFaultExceptionMessage { Id = WebFaultExceptions.NotEnoughDiskSpace,
                            Message = string.Format("Only {0} MB are free for sessions; {1} MB are needed.", freeMB, SiteConfiguration.MinimumFreeDiskSpaceMB) }, (HttpStatusCode)507);
                    }
                }
                if (IsSessionActive)
                {
                    // The close is forced, so the old session closes without an id check, and its
                    // running recording becomes files first.
                    SessionClose(_activeSimulation, true);
                }

                var simulation = new Poco.Simulation { Id = Guid.NewGuid() };
                Directory.CreateDirectory(Path.Combine(workingDirectory, simulation.Id.ToString()));
                _unitOfWork.Simulation.Insert(simulation);
                _unitOfWork.Save();

                // Kept until the session closes, when SessionClose clears it.
                SessionInfo = new SessionInfo { CallerId = callerId, ClientTime = clientTime, HostName = hostname, UserName = username };
                _activeSimulation = simulation.Id;
                UpdateHtml();
                return simulation.Id;
            }
        }

        public Guid CurrentOrCreateSimulation(bool checkDiskSpace = false, string hostname = "", string username = "")
        {
            lock (_sync)
            {
                // Reuses the active session. Only when there is none does it create one, with an
                // empty caller id and the default client time.
                return IsSessionActive ? _activeSimulation : SessionCreate(Guid.Empty, default(DateTime), checkDiskSpace, hostname, username);
            }
        }

        /// <summary>
        /// Stops a running recording and ends the session; setActive makes it ready for debrief.
        /// </summary>
        public void SessionClose(Guid simulationGuid, bool forced = false, bool setActive = false, bool maxRecordingTime = false)
        {
            lock (_sync)
            {
                if (!forced)
                {
                    // An unforced close needs simulationGuid to be the active session; otherwise
                    // it answers 409.
                    RequireActive(simulationGuid);
                }
                if (maxRecordingTime)
                {
                    // maxRecordingTime only adds this trace; the close itself is the same.
                    Logger.Instance.LogTrace(LogFilter.Trace, "Session " + simulationGuid + " closed: the recording reached its maximum time.");
                }
                // A forced close of a session other than the active one leaves the active session
                // and its recording untouched.
                if (simulationGuid == _activeSimulation)
                {
                    StopRecording(simulationGuid, true);
                    _activeSimulation = Guid.Empty;
                    SessionInfo = null;
                }
                if (setActive)
                {
                    // Marks the session ready for debrief; an unknown id answers 404.
                    FindSimulation(simulationGuid).Active = true;
                    _unitOfWork.Save();
                }
                UpdateHtml();
            }
        }

        public void StartRecording(Guid simulationGuid)
        {
            lock (_sync)
            {
                RequireActive(simulationGuid);
                // Starting twice does nothing.
                if (IsRecording)
                {
                    return;
                }
                _recordingStarted = DateTime.UtcNow;
                IsRecording = true;
                // Each graph records to its own new .avs file, named by a fresh Guid, in the
                // session's Recordings folder.
                foreach (IGraph graph in DevicesAndGraphs.Values)
                {
                    graph.StartRecording(GetRecordingPathAndFileName(Guid.NewGuid()));
                    // A graph error is reported but does not undo IsRecording.
                    RaiseGraphError(graph);
                }
                RecordingNotify = true;
                UpdateHtml();
            }
        }

        /// <summary>
        /// Stops every graph; their recordings become files of the session.
        /// </summary>
        public void StopRecording(Guid simulationGuid, bool forced = false)
        {
            lock (_sync)
            {
                if (!forced)
                {
                    RequireActive(simulationGuid);
                }
                // Stopping when not recording does nothing.
                if (!IsRecording)
                {
                    return;
                }
                // Only graphs that report recording are stopped and filed.
                foreach (IGraph graph in DevicesAndGraphs.Values.Where(graph => graph.IsRecording))
                {
                    graph.StopRecording();
                    // Files the recording under RecordingsFolder plus its file name, using the
                    // file already on disk.
                    AddFile(_activeSimulation, Path.Combine(RecordingsFolder, Path.GetFileName(graph.RecordingFile)), null, true);
                }
                IsRecording = false;
                RecordingNotify = true;
                UpdateHtml();
            }
        }

        /// <summary>
        /// Saves the stream as a file of the session. With recover, the file already lies in the
        /// session's folder (a recording) and is only made a file of the session.
        /// </summary>
        public void AddFile(Guid simulationGuid, string filename, Stream stream, bool recover = false)
        {
            if (!recover)
            {
                // Without recover, the stream is saved like an upload, outside _sync, with the
                // current UTC time as its new date.
                new DebriefViewerService(_unitOfWork, this).PutSimulationActivityFileInDb(simulationGuid, filename, DateTime.MinValue, DateTime.UtcNow, stream);
                return;
            }
            lock (_sync)
            {
                Poco.Simulation simulation = FindSimulation(simulationGuid);
                string path = SessionFolder(simulationGuid, filename);
                // The file's own last write time, in UTC, becomes both its created and its updated
                // time.
                DateTime written = System.IO.File.GetLastWriteTimeUtc(path);
                // Nothing is checked for duplicates here; CheckAndRecoverSimulation filters out
                // files already listed before it calls.
                simulation.Files.Add(new Poco.File { SimulationId = simulationGuid, Created = written, Updated = written, OrgPath = filename, ServerPath = path });
                _unitOfWork.Save();
            }
        }

        /// <summary>
        /// Copies the recordings of another session into this one, with the time offset kept.
        /// </summary>
        public void ImportVideoSession(Guid id, Guid videoFragmentSession, int timestamp)
        {
            lock (_sync)
            {
                Poco.Simulation simulation = FindSimulation(id);
                string recordings = SessionFolder(id, RecordingsFolder);
                Directory.CreateDirectory(recordings);
                // ToList takes a snapshot, so importing a session into itself does not change the
                // collection being enumerated.
                foreach (Poco.File recording in FindSimulation(videoFragmentSession).Files.Where(IsRecordingFile).ToList())
                {
                    string orgPath = Path.Combine(RecordingsFolder, Path.GetFileName(recording.ServerPath));
                    // Overwrites any file of the same name already in the target's folder.
                    System.IO.File.Copy(recording.ServerPath, Path.Combine(recordings, Path.GetFileName(recording.ServerPath)), true);
                    AddFile(id, orgPath, null, true);
                    // AddFile appends to Files, so Last is the file it just added.
                    simulation.Files.Last().Offset = timestamp;
                }
                _unitOfWork.Save();
            }
        }

        /// <summary>
        /// Recordings that an interrupted session left in its folder become its files.
        /// </summary>
        public bool CheckAndRecoverSimulation(Guid simulationGuid)
        {
            lock (_sync)
            {
                Poco.Simulation simulation = FindSimulation(simulationGuid);
                string recordings = SessionFolder(simulationGuid, RecordingsFolder);
                // Compares session-relative names with the stored OrgPaths, case-sensitively; a
                // missing Recordings folder yields nothing.
                List<string> lost = (Directory.Exists(recordings) ? Directory.GetFiles(recordings) : new string[0])
                    .Select(path => Path.Combine(RecordingsFolder, Path.GetFileName(path)))
                    .Where(orgPath => simulation.Files.All(file => file.OrgPath != orgPath))
                    .ToList();
                lost.ForEach(orgPath => AddFile(simulationGuid, orgPath, null, true));
                // True only if at least one file was recovered.
                return lost.Count > 0;
            }
        }

        public string GetRecordingPathAndFileName(Guid recordingId)
        {
            // Always in the active session's folder, for example <working>\<active
            // id>\Recordings\<recordingId>.avs.
            return SessionFolder(_activeSimulation, RecordingsFolder, recordingId + ".avs");
        }

        public IGraph FindGraph(int deviceId)
        {
            // Returns the first graph whose camera has that Id, or null when none does.
            return DevicesAndGraphs.Where(device => device.Key.Id == deviceId).Select(device => device.Value).FirstOrDefault();
        }

        /// <summary>
        /// Makes a graph for each of the engine's devices; restartDevices stops running graphs first.
        /// </summary>
        public void LoadGraphs(bool notify = true, bool restartDevices = false)
        {
            lock (_sync)
            {
                if (restartDevices && DevicesAndGraphs != null)
                {
                    // Stops every old graph before it is replaced. IsRecording is left as it was,
                    // so SynchronizeGraphs can bring the new graphs into line.
                    DevicesAndGraphs.Values.ToList().ForEach(graph => graph.StopRecording());
                }
                // Replaces all graphs with fresh ones for the devices in the AvsDevices setting.
                DevicesAndGraphs = Devices.FromSetting(SiteConfiguration.AvsDevices).ToDictionary(camera => camera, camera => (IGraph)new Graph(camera));
                ReloadGraphsNotify = notify;
                if (notify)
                {
                    UpdateHtml();
                }
            }
        }

        /// <summary>
        /// Brings every graph to the recording state of the session.
        /// </summary>
        public void SynchronizeGraphs()
        {
            lock (_sync)
            {
                // Only graphs whose state differs from IsRecording are touched.
                foreach (IGraph graph in DevicesAndGraphs.Values.Where(graph => graph.IsRecording != IsRecording))
                {
                    if (IsRecording)
                    {
                        // A graph started here records to a new file, as in StartRecording.
                        graph.StartRecording(GetRecordingPathAndFileName(Guid.NewGuid()));
                        RaiseGraphError(graph);
                    }
                    else
                    {
                        graph.StopRecording();
                    }
                }
            }
        }

        public void KeepAlive()
        {
            // Only records the time, without taking _sync.
            LastKeepAlive = DateTime.UtcNow;
        }

        public void UpdateHtml()
        {
            if (UpdateHtmlEvent != null)
            {
                // Handlers run synchronously on the caller's thread, often inside _sync.
                UpdateHtmlEvent(this, EventArgs.Empty);
            }
        }

        public void AddCommentToSimulation(Comment comment)
        {
            lock (_sync)
            {
                // Throws 409 when no session is active, since the check then fails for any id.
                RequireActive(_activeSimulation);
                if (!_comments.ContainsKey(_activeSimulation))
                {
                    _comments[_activeSimulation] = new List<Comment>();
                }
                _comments[_activeSimulation].Add(comment);
            }
        }

        public List<Comment> GetSimulationComments()
        {
            lock (_sync)
            {
                List<Comment> comments;
                // Returns a copy, or an empty list when the active session, or no session, has no
                // comments.
                return _comments.TryGetValue(_activeSimulation, out comments) ? comments.ToList() : new List<Comment>();
            }
        }

        public void Shutdown()
        {
            lock (_sync)
            {
                if (IsSessionActive)
                {
                    // A forced close, so recording stops and its files are stored before the
                    // process ends.
                    SessionClose(_activeSimulation, true);
                }
            }
        }

        private static bool IsRecordingFile(Poco.File file)
        {
            // For example, "recordings\a.avs" matches, because the prefix compare ignores case.
            return file.OrgPath.StartsWith(RecordingsFolder, StringComparison.OrdinalIgnoreCase);
        }

        private void RequireActive(Guid simulationGuid)
        {
            if (!IsSessionActive || simulationGuid != _activeSimulation)
            {
                // 409 Conflict tells the client that another session, or none, is active.
                throw new WebFaultException<WebFaultExceptionMessage>(new WebFaultExceptionMessage { Id = WebFaultExceptions.SessionNotActive,
                    Message = "Session " + simulationGuid + " is not the active session." }, HttpStatusCode.Conflict);
            }
        }

        private Poco.Simulation FindSimulation(Guid simulationGuid)
        {
            return SimulationFileHandler.FindSimulation(_unitOfWork, simulationGuid);
        }

        private string SessionFolder(Guid simulationGuid, params string[] path)
        {
            // For example, (id, "Recordings", "a.avs") gives <working>\<id>\Recordings\a.avs.
            return Path.Combine(new[] { SiteConfiguration.WorkingDirectory(_unitOfWork), simulationGuid.ToString() }.Concat(path).ToArray());
        }

        private void RaiseGraphError(IGraph graph)
        {
            // Nothing is raised without an error or without handlers.
            if (graph.Error != null && ErrorMessageEvent != null)
            {
                ErrorMessageEvent(this, new ErrorMessageEventArgs(graph.Error));
            }
        }
    }
}
