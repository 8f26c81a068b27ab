/*
 * Declares a WCF REST contract for debrief viewing: reading a simulation activity's catalog and
 * files, uploading changed files and root files, and exchanging SSX files, user lists and results
 * with EcoHub. Reads are WebGet operations, while the upload and EcoHub operations use WebInvoke,
 * and each EcoHub operation declares a WebFaultException of WebFaultExceptionMessage as its fault
 * contract.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using Avs.Poco;
using Dramevan.Web.Model;
using CSharp.Library;
using avs;

namespace Dramevan.Web.Service
{
    // ServiceModel.ServiceContract(*) can be used to specify a WCF service
    [System.ServiceModel.ServiceContract(Namespace = "http://www.zalrevel.com/avs")]
    public interface IDebriefViewerService
    {
        [OperationContract]
        [System.ServiceModel.Web.WebGet(UriTemplate = "/getsimulationactivitycatalog?simulationactivityid={simulationActivityId}")]
        JsonModel.Catalog GetSimulationActivityCatalog(Guid simulationActivityId);

        /// <summary>
        /// The original path and the scenario-media flag both come from the query string, and the
        /// file content is returned as a raw stream.
        /// </summary>
        [System.ServiceModel.Web.WebGet(UriTemplate = "/getsimulationactivityfile?simulationactivityid={simulationActivityId}&orgpath={orgPath}&isScenarioMedia={isScenarioMedia}")]
        [OperationContract]
        Stream GetSimulationActivityFile(Guid simulationActivityId, string orgPath, bool isScenarioMedia = false);

        /// <summary>
        /// WebInvoke without a Method means POST; the body stream carries the file content, while
        /// the path and both dates come from the query string.
        /// </summary>
        [OperationContract]
        [System.ServiceModel.Web.WebInvoke(UriTemplate = "/putsimulationactivityfiles?simulationactivityid={simulationActivityId}&filepath={filePath}&changedate={changeDate}&newdate={newDate}")]
        Stream PutSimulationActivityFiles(Guid simulationActivityId, string filePath, DateTime changeDate, DateTime newDate, Stream content);

        /// <summary>
        /// Also a POST by default, taking the whole request body as the upload and answering with a
        /// bool.
        /// </summary>
        [System.ServiceModel.Web.WebInvoke(UriTemplate = "/uploadrootfiles")]
        [OperationContract]
        bool UploadRootFiles(Stream content);

        [OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", UriTemplate = "/isssxuploadedtoecohub?filepath={filepath}")]
        [System.ServiceModel.FaultContract(typeof(System.ServiceModel.Web.WebFaultException<JsonModel.WebFaultExceptionMessage>))]
        JsonModel.EcohubCatalog IsSsxFileUploadedToEcoHub(string filepath);

        /// <summary>
        /// overwrite has a default of true in the signature, and the session id is passed as a
        /// string.
        /// </summary>
        [OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", UriTemplate = "/uploadssxtoecohub?filepath={filepath}&sessionid={sessionid}&overwrite={overwrite}")]
        [System.ServiceModel.FaultContract(typeof(System.ServiceModel.Web.WebFaultException<JsonModel.WebFaultExceptionMessage>))]
        bool UploadSsxToEcoHub(string filepath, string sessionid, bool overwrite = true);

        [OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", UriTemplate = "/getecohubusers?usersurl={usersurl}")]
        [System.ServiceModel.FaultContract(typeof(System.ServiceModel.Web.WebFaultException<JsonModel.WebFaultExceptionMessage>))]
        JsonModel.EcoHubUsers GetEcoHubUsers(string usersurl);

        /// <summary>
        /// The query key is sessionTime, while the template variable is the lower-case sessiontime,
        /// which binds to the parameter of that name.
        /// </summary>
        [OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", UriTemplate = "/updatedatacalltoecohub?passed={passed}&sessionTime={sessiontime}")]
        [System.ServiceModel.FaultContract(typeof(System.ServiceModel.Web.WebFaultException<JsonModel.WebFaultExceptionMessage>))]
        bool UpdateDataCallToEcoHub(bool passed, string sessiontime);
    }
}
