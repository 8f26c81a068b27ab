using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;
using avs;
using Avs.BusinessLayer;
using Avs.DataAccessLayer;
using Avs.DataAccessLayer.FileSystemManagers;
using Dramevan.Web.Helpers;
using Dramevan.Web.Helpers.Log;
using Dramevan.Web.JsonModel;
using Dramevan.Web.Services;
using CSharp.Library;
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
        /// Returns the id of the session already in progress, or creates one when none is active,
        /// so repeated calls by several clients share one session.
        /// </summary>
        [OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", UriTemplate = "session_currentorcreate?checkDiskSpace={checkDiskSpace}&hostname={hostname}&username={username}")]
        Guid CurrentOrCreateSimulation(bool checkDiskSpace, string hostname = "", string username = "");

        /// <summary>
        /// The session must already exist from SessionCreate or CurrentOrCreateSimulation; lic
        /// travels as a plain integer in the query string.
        /// </summary>
        [OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", UriTemplate = "session_record?id={id}&command={command}&lic={lic}")]
        void SessionRecord(Guid id, string command, int lic);

        //////// NB: BINARY DATA!!
        [OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "PUT", UriTemplate = "session_add_file?id={id}&file_name={filename}")]
        void SessionAddFile(Guid id, string filename, Stream stream);

        /// <summary>
        /// The file name comes from the query string while the body is the raw stream, which is why
        /// this is a PUT taking a Stream rather than a serialized object.
        /// </summary>
        [OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", UriTemplate = "session_close?id={id}")]
        void SessionClose(Guid id);

        /// <summary>
        /// Closing with this id ends recording for that session; later record or add-file calls
        /// name a session no longer active.
        /// </summary>
        [OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", UriTemplate = "session_debrief?id={id}&lic={lic}")]
        void SessionDebrief(Guid id, int lic);

        //////// Control the SimView camera/microphone
        [OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", UriTemplate = "panleft?id={cameraid}")]
        void PanLeft(int cameraid);

        /// <summary>
        /// Every camera operation below takes the camera id from the "id" query parameter, not from
        /// a parameter named cameraid.
        /// </summary>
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
        /// Presets are addressed by name, so the name passed here must match one returned by
        /// PTZFetchCameraPositions for the same camera.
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

        [OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "GET", UriTemplate = "fetchptzpositions?id={cameraid}")]
        List<string> PTZFetchCameraPositions(int cameraid);

        /// <summary>
        /// A GET with a wrapped request style; with no parameters the wrapping affects only the
        /// shape of the response.
        /// </summary>
        [OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "GET", UriTemplate = "importcprcarddata", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        CardDataResult ImportCPRCardData();

        /// <summary>
        /// time is an int offset with no stated unit; videoId names the recorded fragment to import
        /// into session id.
        /// </summary>
        [OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", UriTemplate = "session_importvideo?id={id}&videoId={videoId}&time={time}")]
        void ImportVideoSession(Guid id, Guid videoId, int time);

        /// <summary>
        /// Takes no arguments and returns nothing, so only the arrival of the call carries meaning.
        /// </summary>
        [OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", UriTemplate = "keepalive")]
        void KeepAlive();

        /// <summary>
        /// filterName arrives as a string; FilterType defines None and ErrorsOnly as the names it
        /// may match.
        /// </summary>
        [OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "GET", UriTemplate = "getstatus?filter={filterName}", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimViewStatus GetStatus(string filterName);

        /// <summary>
        /// Unlike SessionCreate, callerId is a string here, so a malformed Guid is not rejected by
        /// WCF parameter binding.
        /// </summary>
        [OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", UriTemplate = "session_reset?caller_id={callerId}&hostname={hostname}&username={username}")]
        void Reset(string callerId, string hostname = "", string username = "");

        [OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "GET", UriTemplate = "about")]
        About About();

        [OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", UriTemplate = "putSelectedLayout?username={username}&id={id}&type={type}")]
        void PutSelectedLayout(string username, string id, string type);

        /// <summary>
        /// Bound to POST although it only returns a value, so it cannot be fetched as a plain GET.
        /// </summary>
        [OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", UriTemplate = "getSelectedLayout?username={username}&type={type}")]
        Guid GetSelectedLayout(string username, string type);
    }
}
