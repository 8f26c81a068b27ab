/*
 * Contract for the simulation manager behind the web service, covering sessions, recording, added
 * files, device graphs, keep-alive time, comments and shutdown. AvsWebservice drives it through
 * SessionCreate, CurrentOrCreateSimulation, StartRecording, StopRecording, AddFile, SessionClose,
 * ImportVideoSession and KeepAlive, and reads its status properties. Most operations take a
 * session Guid, while GetSimulationId and the status properties report on the current one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Avs.Poco;
using Dramevan.Web.Feed;
using Dramevan.Web.Helpers.CustomEventArgs;
using Dramevan.Web.Helpers.VideoWriter;
using AvsPlayer.Feed.Live;
using avs;

namespace Dramevan.Web.Helpers
{
    public interface ISimulationManager
    {
        void AddFile(Guid simulationGuid, string filename, Stream stream, bool recover = false);
        /// <summary>
        /// Keyed by camera; GetStatus builds each device's status from the key's id and name and
        /// the graph's Error.
        /// </summary>
        Dictionary<Camera, IGraph> DevicesAndGraphs { get; }
        SessionInfo SessionInfo { get; }
        Guid GetSimulationId();
        string SsxFile { get; set; }
        bool IsSaved { get; set; }
        IGraph FindGraph(int deviceId);

        /// <summary>
        /// AvsWebservice calls this with all defaults for a plain close and with setActive true for
        /// a debrief.
        /// </summary>
        void SessionClose(Guid simulationGuid, bool forced = false, bool setActive = false, bool maxRecordingTime = false);
        void KeepAlive();
        DateTime LastKeepAlive { get; }
        /// <summary>
        /// Every parameter has a default; Reset calls it with default(DateTime) and no disk-space
        /// check.
        /// </summary>
        Guid SessionCreate(Guid callerId = default(Guid), DateTime clientTime = default(DateTime), bool checkDiskSpace = false, string hostname = "", string username = "");
        Guid CurrentOrCreateSimulation(bool checkDiskSpace = false, string hostname = "", string username = "");

        bool IsRemoteRecording { get; set; }
        bool IsSessionActive { get; }
        bool IsRecording { get; }

        void LoadGraphs(bool notify = true, bool restartDevices = false);
        bool ReloadGraphsNotify { get; set; }
        bool RecordingNotify { get; set; }

        void StartRecording(Guid simulationGuid);
        void StopRecording(Guid simulationGuid, bool forced = false);
        void SynchronizeGraphs();
        bool CheckAndRecoverSimulation(Guid simulationGuid);
        event EventHandler UpdateHtmlEvent;
        event EventHandler<ErrorMessageEventArgs> ErrorMessageEvent;
        void UpdateHtml();
        void ImportVideoSession(Guid id, Guid videoFragmentSession, int timestamp);

        string GetRecordingPathAndFileName(Guid recordingId);
        TimeSpan ElapsedRecordingTime { get; }

        void AddCommentToSimulation(Comment comment);
        List<Comment> GetSimulationComments();

        void Shutdown();
    }
}
