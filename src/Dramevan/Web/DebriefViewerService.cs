/*
 * Serves and stores the files of a simulation activity, either from a zipped SSX file on disk when
 * SiteConfiguration.IsSimViewer is set, or from database rows backed by a per-activity working
 * folder. Reads go through the catalog and file methods, which pick the source by mode and
 * activity id. They return streams tagged with a change date that a later upload sends back as its
 * concurrency token. Uploads in sim-viewer mode write each multipart part into the working folder
 * and then zip that folder into the SSX; otherwise each part is saved to disk, recorded on the
 * simulation entity and parsed. The EcoHub methods copy an SSX or session folder, strip it down,
 * repack it and upload it. Two static lock objects serialize work across the per-call instances.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.Text;
using System.Xml;
using Dramevan.Repositories.Interfaces;
using Dramevan.Web.Helpers;
using Dramevan.Web.Helpers.DramevanFileParser;
using Dramevan.Web.Helpers.Zip;
using Dramevan.Web.JsonModel;
using Dramevan.Web.Service;
using Dramevan.Web.Service.ServiceBehaviors;
using CSharp.Library.Extensions;
using CSharp.Library.Log;
using UnifiedTools_CS;
using Unity;
using ZipHandler = Dramevan.Web.Helpers.Zip.ZipHandler;

namespace Dramevan.Web
{
    /// <summary>
    /// PerCall gives each request a fresh instance, so the instance fields below are never shared
    /// between requests; any coordination across requests has to go through the static lock
    /// objects.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    [ServiceErrorBehavior(typeof(ErrorHandler))]
    public class DebriefViewerService : IDebriefViewerService
    {
        /// <summary>
        /// Static, so every per-call instance in the process locks the same object; it serializes
        /// catalog reads, file reads and database writes. Monitor locks are reentrant on one
        /// thread, so public methods that hold it can call the internal helpers that lock it again
        /// without deadlocking.
        /// </summary>
        private static readonly object _syncLog  = new object();
        /// <summary>
        /// Held only on the sim-viewer upload path, across writing the parts, rebuilding the SSX
        /// and the busy wait, so two uploads cannot rebuild an SSX at the same time.
        /// </summary>
        private static readonly object _syncSSX  = new object();
        private IUnitOfWork _unitOfWork;
        /// <summary>
        /// The read methods take their SSX path from SsxFile on this object, and
        /// PutSimulationActivityFiles stores a new path into it after a save.
        /// </summary>
        private ISimulationManager _simulationManager;

        /// <summary>
        /// Constructor for callers that supply both dependencies themselves.
        /// </summary>
        public DebriefViewerService(IUnitOfWork unitOfWork, ISimulationManager simulationManager)
        {
            _unitOfWork = unitOfWork;
            _simulationManager = simulationManager;
        }

        /// <summary>
        /// Resolves both dependencies from Bootstrapper.Container, so the container must already be
        /// configured when the first request creates an instance.
        /// </summary>
        public DebriefViewerService()
        {
            _unitOfWork = Bootstrapper.Container.Resolve<IUnitOfWork>();
            _simulationManager = Bootstrapper.Container.Resolve<ISimulationManager>();

        }

        /// <summary>
        /// Builds the file list and change date for an activity. In sim-viewer mode an empty id
        /// means "use the SSX named by the simulation manager"; any other combination, including
        /// Guid.Empty outside sim-viewer mode, is looked up in the database.
        /// </summary>
        public Catalog GetSimulationActivityCatalog(Guid simulationActivityId)
        {
            lock (_syncLog)
            {
                try
                {
                    if (SiteConfiguration.IsSimViewer && simulationActivityId == Guid.Empty)
                    {
                        // Sim-viewer mode with no id and no SSX path has no source to read, so it
                        // is reported as a 400 with its own fault id.
                        if (String.IsNullOrEmpty(_simulationManager.SsxFile))
                        {
                            throw new WebFaultException<WebFaultExceptionMessage>(
                                new WebFaultExceptionMessage { Id = WebFaultExceptions.SimulationIdOrSSXPathNotDefined, Message = Dramevan.Shared.AppResources.DebriefViewerService_OnSimulationActivityErrorMessage }, HttpStatusCode.BadRequest);
                        }

                        return GetSimulationActivityCatalogFromSSX(_simulationManager.SsxFile);
                    }

                    return GetSimulationActivityCatalogFromDb(simulationActivityId);
                }
                catch (WebFaultException<WebFaultExceptionMessage> ex)
                {
                    throw ex;
                }
                catch (WebFaultException ex)
                {
                    throw ex;
                }
                catch (Exception ex)
                {
                    // Any other failure becomes a 500 whose message is the original exception
                    // text.
                    throw new WebFaultException<WebFaultExceptionMessage>(new WebFaultExceptionMessage { Id = WebFaultExceptions.ExceptionMessage, Message = ex.Message }, HttpStatusCode.InternalServerError);
                }
            }
        }

        /// <summary>
        /// Returns one file's content with the activity's change date attached as metadata. There
        /// are three sources: the SSX itself, a nested scenario archive inside the SSX, or the
        /// database. In the SSX branch the date is the SSX file's last write time as returned,
        /// while the database branches pass it through ToUniversalTime.
        /// </summary>
        public Stream GetSimulationActivityFile(Guid simulationActivityId, string orgPath, bool isScenarioMedia)
        {
            lock (_syncLog)
            {
                try
                {
                    // Workaround, if user is using the ssx file

                    if (SiteConfiguration.IsSimViewer && simulationActivityId == Guid.Empty)
                    {
                        if (string.IsNullOrEmpty(_simulationManager.SsxFile))
                        {
                            throw new WebFaultException<WebFaultExceptionMessage>(
                                new WebFaultExceptionMessage
                                {
                                    Id = WebFaultExceptions.SimulationIdOrSSXPathNotDefined,
                                    Message = Dramevan.Shared.AppResources.DebriefViewerService_OnSimulationActivityErrorMessage
                                }, HttpStatusCode.BadRequest);
                        }

                        Stream result;
                        // Scenario files and scenario media are not stored directly in the SSX but
                        // inside a nested archive, so they take the two-step read below.
                        if (isScenarioFile(orgPath) || isScenarioMedia)
                        {
                            // Entry names of the SSX zip, used only to find the nested archive.
                            var fileNames = ZipHandler.GetFilenames(_simulationManager.SsxFile);
                            // For games catalog get the scx or the Themes binary file 
                            string scxFile = fileNames.FirstOrDefault(file => Path.GetExtension(file).ToUpper() == ".SCX");
                            // If no .SCX entry exists, the first .THX entry whose directory is
                            // exactly Themes (any case) is used. For example, Themes/x.thx
                            // matches, while a/Themes/x.thx does not, because its directory is
                            // a\Themes.
                            if (scxFile == null) scxFile = fileNames.FirstOrDefault(file =>
                                Path.GetDirectoryName(file).ToUpper() == "THEMES" && Path.GetExtension(file).ToUpper() == ".THX");
                            if (scxFile != null)
                            {
                                // Only the bare entry name is passed on, so Themes/x.thx is
                                // requested from the SSX as x.thx.
                                scxFile = Path.GetFileName(scxFile);
                                var scx = GetFileFromSSX(_simulationManager.SsxFile, scxFile);
                                result = GetFileFromSCX(scx, orgPath);

                            }
                            else
                            {
                                // With no nested archive there is nothing to read, and null goes
                                // on to AppendStreamMetadata.
                                result = null;
                            }
                        }
                        else
                        {
                            result = GetFileFromSSX(_simulationManager.SsxFile, orgPath);
                        }
                        // The change date comes from a full catalog rebuild of the SSX, which
                        // opens the zip and any nested archive again.
                        return SimulationFileStreamHelper.AppendStreamMetadata(result, getSessionChangeDate(_simulationManager.SsxFile));
                    }
                    else if (SiteConfiguration.IsSimViewer && isScenarioMedia)
                    {
                        // Sim-viewer mode with a real id and the media flag reads from the
                        // database with isScenarioMedia set; every other case uses the default of
                        // false.
                        Stream result = GetSimulationActivityFileFromDb(simulationActivityId, orgPath, isScenarioMedia);
                        return SimulationFileStreamHelper.AppendStreamMetadata(result, getSessionChangeDate(simulationActivityId).ToUniversalTime());
                    }
                    else
                    {
                        Stream result = GetSimulationActivityFileFromDb(simulationActivityId, orgPath);
                        return SimulationFileStreamHelper.AppendStreamMetadata(result, getSessionChangeDate(simulationActivityId).ToUniversalTime());
                    }
                }
                catch (WebFaultException<WebFaultExceptionMessage> ex)
                {
                    throw ex;
                }
                catch (WebFaultException ex)
                {
                    throw ex;
                }
                catch (Exception ex)
                {
                    throw new WebFaultException<WebFaultExceptionMessage>(new WebFaultExceptionMessage { Id = WebFaultExceptions.ExceptionMessage, Message = ex.Message }, HttpStatusCode.InternalServerError);
                }
            }
        }

        /// <summary>
        /// The match is exact and case-sensitive against a fixed set of names, plus any file whose
        /// base name is PatientImage with any extension. For example, PatientImage.png and
        /// Sub/PatientImage.jpg both match, patientimage.png does not, and Sub/Scenario.xml does
        /// not because only the first list compares the whole path.
        /// </summary>
        private bool isScenarioFile(string orgPath)
        {
            return orgPath == "ScoreCardTemplate.html"
                   || orgPath == "AssessmentRules.xml"
                   || orgPath == "ScenarioInfo.xml"
                   || orgPath == "ScenarioPatient.xml"
                   || orgPath == "Scenario.xml"
                   || orgPath == "Scenario.xml.cy8"
                   || Path.GetFileNameWithoutExtension(orgPath) == "PatientImage";
        }

        /// <summary>
        /// Extracts one file from a nested scenario archive stream; any failure becomes a 500
        /// fault.
        /// </summary>
        private Stream GetFileFromSCX(Stream scx, string orgPath)
        {
            try
            {
                return Dramevan.Web.Helpers.Zip.ScxHandler.GetFileFromSCX(scx, orgPath);
            }
            catch (Exception ex)
            {
                throw new WebFaultException<WebFaultExceptionMessage>(
                    new WebFaultExceptionMessage
                    {
                        Id = WebFaultExceptions.ExceptionMessage,
                        Message = ex.Message
                    }, HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Writes each multipart part to an uploads folder under the application base directory. It
        /// reports only success or failure: any exception returns false, and parts written before
        /// the failure stay on disk. No lock is taken.
        /// </summary>
        public bool UploadRootFiles(Stream content)
        {
            try
            {
                MultipartParser mp = new MultipartParser(content);

                foreach (var file in mp.Content)
                {
                    Stream stream = new MemoryStream(file.FileContents);
                    string uploadFolderPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "uploads");
                    if (!Directory.Exists(uploadFolderPath))
                    {
                        Directory.CreateDirectory(uploadFolderPath);
                    }

                    // Rejects a part name that resolves outside the uploads folder, such as
                    // ..\x.config; that throws, and the method returns false.
                    string path = CombineWithinFolder(uploadFolderPath, file.FileName);
                    // File.Create overwrites an existing file of the same name.
                    using (FileStream fileStream = File.Create(path))
                    {
                        stream.CopyTo(fileStream);
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Stores the posted parts, then records filePath as the current SSX when one was given.
        /// The helper runs before SsxFile is updated, so it still sees the previous SSX. That is
        /// how a save under a new path copies the old SSX first. The empty response stream carries
        /// the new change date: the caller's newDate in sim-viewer mode, otherwise the latest file
        /// date reread from the database.
        /// </summary>
        public Stream PutSimulationActivityFiles(Guid simulationActivityId, string filePath, DateTime changeDate, DateTime newDate, Stream content)
        {
            try
            {
                PutSimulationActivityFilesHelper(simulationActivityId, filePath, changeDate, newDate, content);
                if (filePath != null && filePath.Length>0)
                {
                    _simulationManager.IsSaved = true;
                    _simulationManager.SsxFile = filePath;
                }


                DateTime lastChange = (SiteConfiguration.IsSimViewer)
                    ? newDate
                    : getSessionChangeDate(simulationActivityId).ToUniversalTime();

                return SimulationFileStreamHelper.AppendStreamMetadata(new MemoryStream(), lastChange);
            }
            catch (WebFaultException<WebFaultExceptionMessage> ex)
            {
                throw ex;
            }
            catch (WebFaultException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                throw new WebFaultException<WebFaultExceptionMessage>(new WebFaultExceptionMessage { Id = WebFaultExceptions.ExceptionMessage, Message = ex.Message }, HttpStatusCode.InternalServerError);
            }
        }

        //Check whether the ssx file has been uploaded to ecohub
        public EcohubCatalog IsSsxFileUploadedToEcoHub(string filepath)
        {
            // Reads the catalog of the given SSX and requires an entry named ecohub.xml in any
            // folder, then reads it by its bare name. Parse and ValidateEcohubSettings run outside
            // any try, so their exceptions reach the caller unwrapped; a failed validation becomes
            // a 500.
            Catalog simulationActivityCatalog = GetSimulationActivityCatalogFromSSX(filepath);

            //validate that ecohub file exists
            if (!simulationActivityCatalog.PathAndFileNames.Any(file => Path.GetFileName(file) == "ecohub.xml"))
            {
                throw new WebFaultException<WebFaultExceptionMessage>(
                    new WebFaultExceptionMessage { Id = WebFaultExceptions.ExceptionMessage, Message = Dramevan.Shared.AppResources.EcoHubUploadInternalErrorMessage }, HttpStatusCode.InternalServerError);
            }

            Stream simulationCourseConfigStream = GetFileFromSSX(filepath, "ecohub.xml");

            //parse and validate ecohub file
            SimulationCourseConfiguration simulationCourseConfig = EcoHubHelper.Parse(simulationCourseConfigStream);

            bool result = EcoHubHelper.ValidateEcohubSettings(simulationCourseConfig);

            if (!result)
            {
                throw new WebFaultException<WebFaultExceptionMessage>(
                    new WebFaultExceptionMessage { Id = WebFaultExceptions.ExceptionMessage, Message = Dramevan.Shared.AppResources.EcoHubUploadInternalErrorMessage }, HttpStatusCode.InternalServerError);
            }

            try
            {
                EcohubCatalog catalog = EcoHubHelper.HasFileBeenUploaded(simulationCourseConfig);
                return catalog;
            }
            catch (Exception ex)
            {
                // Lookup failures whose message contains "could not be resolved" (any case) become
                // a 404; every other failure becomes a 500.
                if (ex.Message.ToLower().Contains("could not be resolved"))
                    throw new WebFaultException<WebFaultExceptionMessage>(
                        new WebFaultExceptionMessage { Id = WebFaultExceptions.ExceptionMessage, Message = ex.Message }, HttpStatusCode.NotFound);

                throw new WebFaultException<WebFaultExceptionMessage>(
                       new WebFaultExceptionMessage { Id = WebFaultExceptions.ExceptionMessage, Message = ex.Message }, HttpStatusCode.InternalServerError);

            }
        }

        //Upload ssx file to ecohub - /ssx/upload
        //Remove identifying information from ssx file - create ssx to upload
        public bool UploadSsxToEcoHub(string filepath, string sessionid, bool update = false)
        {
            // Becomes the return value, which is whatever the final upload step reports.
            bool result = false;
            var directoryPath = string.Empty;
            var directoryName = string.Empty;
            var fileToUpload = string.Empty;

            try
            {
                // Sim-viewer mode works from an SSX path. For example, a path ending in run.ssx
                // gives a working folder named run beside it and an upload name of run. Server
                // mode works from a session id, and new Guid renders it in lowercase hyphenated
                // form, so an id given in braces or in uppercase still names the folder the server
                // created.
                Logger.Instance.LogTrace(LogFilter.Trace, string.Format("isSimViewer: {0} filepath: {1}", SiteConfiguration.IsSimViewer, filepath));
                if (SiteConfiguration.IsSimViewer && !string.IsNullOrEmpty(filepath))
                {
                    directoryPath = Path.GetDirectoryName(filepath);
                    directoryName = Path.GetFileNameWithoutExtension(filepath);
                    directoryPath = Path.Combine(directoryPath, directoryName);
                    EcoHubHelper.CopySsxFileToDisk(filepath, directoryPath);
                }
                else if (!SiteConfiguration.IsSimViewer && !string.IsNullOrEmpty(sessionid))
                {
                    //a session's folder is named by its id, so an id that is no Guid names no folder
                    directoryName = new Guid(sessionid).ToString();
                    //get simulation root path
                    var server = _unitOfWork.ServerConfig.Get().FirstOrDefault();
                    // FirstOrDefault yields null when no server config row exists; the next access
                    // then throws, and the catch below turns that into a 500.
                    directoryPath = server.WorkingDirectory;
                    if (string.IsNullOrEmpty(directoryPath))
                    {
                        // Used only when the configured working directory is empty.
                        directoryPath = ConfigurationManager.AppSettings["pathToSaveFiles"];
                    }
                    filepath = Path.Combine(directoryPath, directoryName);
                    // The session folder is copied to a sibling folder prefixed with an
                    // underscore, and all the stripping steps run on that copy, so the stored
                    // session is left unchanged.
                    directoryPath = Path.Combine(directoryPath, "_" + directoryName); ;
                    EcoHubHelper.CopyDirectoryForUpload(filepath, directoryPath);
                }

                //delete these directories no identification
                EcoHubHelper.RemoveRecordingDirectory(directoryPath);
                //Because of the unknown file extensions we may not delete files
                EcoHubHelper.RemoveMediaDirectories(directoryPath);
                //delete scenario file
                EcoHubHelper.RemoveScenarioFile(directoryPath);
                //decryt files
                EcoHubHelper.DecryptDirectoryFiles(directoryPath);
                //remove location and any other idenfifying information
                EcoHubHelper.RemoveIdentifyingInformationFromXmlFiles(directoryPath);
                //copy scorecard file
                EcoHubHelper.CopyScoreCardHtmlFile(directoryPath);
                //remove identifying info from scorecard
                EcoHubHelper.RemoveIdentifyingInformationFromScorecard(directoryPath);
                //add base simulation id to file ECoHubId.json
                result = EcoHubHelper.CreateAndUploadJsonFile(directoryPath);
                //create ssx file to upload from changed folder
                fileToUpload = EcoHubHelper.CreateSsxFileForEcoHubUpload(directoryPath, directoryName);
                //upload ssx file to shell service
                result = EcoHubHelper.UploadSsxFileToEcoHub(fileToUpload, update);

                // The working folder is deleted on success only when a session id was passed; in
                // sim-viewer mode without one, the extracted folder beside the SSX is kept. The
                // packed upload file is always deleted.
                if (!string.IsNullOrEmpty(sessionid) && Directory.Exists(directoryPath))
                {
                    Directory.Delete(directoryPath, true);
                }


                File.Delete(fileToUpload);
            }
            catch (Exception ex)
            {
                // On failure the working folder is removed in either mode, along with any packed
                // file already created, before a 500 is thrown.
                if (Directory.Exists(directoryPath))
                {
                    Directory.Delete(directoryPath, true);
                }
                if (!string.IsNullOrEmpty(fileToUpload))
                {
                    File.Delete(fileToUpload);
                }

                throw new WebFaultException<WebFaultExceptionMessage>(
                    new WebFaultExceptionMessage { Id = WebFaultExceptions.ExceptionMessage, Message = ex.Message }, HttpStatusCode.InternalServerError);
            }

            return result;
        }

        /// <summary>
        /// Reports the outcome of a session to EcoHub in two calls: the first fetches a call status
        /// number and the second updates the call with it.
        /// </summary>
        public bool UpdateDataCallToEcoHub(bool passed, string sessiontime)
        {
            try
            {
                long sessionLength = 0;
                // A sessiontime that is null or not a whole number leaves sessionLength at 0,
                // because TryParse sets its out value to 0 on failure.
                Int64.TryParse(sessiontime, out sessionLength);

                //call ecohub to get call status number
                long callstatus = EcoHubHelper.GetDataCallToEcoHub(passed, sessionLength);

                //call ecohub to update the call
                return EcoHubHelper.UpdateDataCallToEcoHub(passed, sessionLength, callstatus);
            }
            catch (System.Net.WebException web)
            {
                // Only WebException is wrapped as a 500; other exceptions propagate as they are.
                throw new WebFaultException<WebFaultExceptionMessage>(
                    new WebFaultExceptionMessage { Id = WebFaultExceptions.ExceptionMessage, Message = web.Message }, HttpStatusCode.InternalServerError);
            }
        }

        #region ECOHUB - Users

        /// <summary>
        /// Passes the URL straight through to EcoHubHelper and returns its result unchanged.
        /// </summary>
        public EcoHubUsers GetEcoHubUsers(string usersurl)
        {
            return EcoHubHelper.GetEcoHubUsers(usersurl);
        }

        #endregion ECOHUB - Users

        #region Private

        /// <summary>
        /// Each database helper creates a fresh SimulationFileHandler and runs under _syncLog; when
        /// called from a public method that already holds the lock, the reentrant lock simply
        /// nests.
        /// </summary>
        internal Catalog GetSimulationActivityCatalogFromDb(Guid simulationActivityId)
        {
            lock (_syncLog)
            {
                var helper = new SimulationFileHandler();
                var output = helper.GetSimulationActivityCatalogFromDb(_unitOfWork, simulationActivityId);

                return output;
            }
        }

        internal Stream GetSimulationActivityFileFromDb(Guid simulationActivityId, string orgPath, bool isScenarioMedia = false)
        {
            lock (_syncLog)
            {
                var helper = new SimulationFileHandler();
                var result = helper.GetSimulationActivityFileFromDb(_unitOfWork, simulationActivityId, orgPath, isScenarioMedia);
                return result;
            }
        }

        internal void PutSimulationActivityFileInDb(Guid simulationActivityId, string filename, DateTime changeDate, DateTime newDate, Stream content)
        {
            lock (_syncLog)
            {
                var helper = new SimulationFileHandler();
                helper.PutSimulationActivityFileInDb(_unitOfWork, simulationActivityId, filename, changeDate, newDate, content);
            }
        }

        /// <summary>
        /// Sim-viewer mode writes every part into the working folder, then rebuilds the SSX. Server
        /// mode stores the parts in the database path instead. The lock covers the whole rebuild,
        /// so a second upload waits until the first SSX is complete.
        /// </summary>
        private void PutSimulationActivityFilesHelper(Guid simulationActivityId, string newSSXPath, DateTime changeDate, DateTime newDate, Stream content)
        {
            if (SiteConfiguration.IsSimViewer)
            {
                lock (_syncSSX)
                {
                    MultipartParser mp = new MultipartParser(content);
                    // A body that the multipart parser cannot read is rejected with 415 before
                    // anything is written.
                    if (mp.Success)
                    {
                        foreach (var file in mp.Content)
                        {
                            MemoryStream stream = null;
                            // Only SimulationActivity.xml is rewritten, to drop video devices with
                            // empty recordings; every other part is stored as posted.
                            if (file.FileName == "SimulationActivity.xml")
                            {
                                stream = VerifySimulationActivityFile(file.FileContents, simulationActivityId);
                            }
                            else
                            {
                                stream = new MemoryStream(file.FileContents);
                            }

                            PutSimulationActivityFileInSSX(simulationActivityId, file.FileName, stream);
                        }
                    }
                    else
                    {
                        throw new WebFaultException<WebFaultExceptionMessage>(
                            new WebFaultExceptionMessage { Id = WebFaultExceptions.MultipartNotSupported, Message = "The posted multipart content was not recognised." }, HttpStatusCode.UnsupportedMediaType);
                    }

                    // Path choice, for example: with SsxFile a.ssx and no new path, a.ssx is
                    // updated in place; with SsxFile a.ssx and new path b.ssx, a.ssx is the source
                    // copied to b.ssx and then updated; with no SsxFile, the new path is used as
                    // given with no source.
                    string existingPath = string.Empty;
                    if (!string.IsNullOrEmpty(_simulationManager.SsxFile))
                    {
                        if (string.IsNullOrEmpty(newSSXPath))
                        {
                            newSSXPath = _simulationManager.SsxFile;
                        }
                        else
                        {
                            existingPath = _simulationManager.SsxFile;
                        }
                    }

                    CreateOrUpdateSSX(simulationActivityId, existingPath, newSSXPath, changeDate, newDate);
                    // Busy means the working folder still exists and no error file exists.
                    // CreateOrUpdateSSX deletes the folder on success and writes the error file on
                    // failure, so the poll, every 10 ms while still holding _syncSSX, ends once
                    // either has happened.
                    IsBusyResult isBusy = IsBusyUpdatingSSX(simulationActivityId);
                    while (isBusy.IsBusy)
                    {
                        System.Threading.Thread.Sleep(10);
                        isBusy = IsBusyUpdatingSSX(simulationActivityId);
                    }
                }
            }
            else
            {
                // Server mode checks the change date and saves through the database.
                PutSimulationActivityFilesInDb(simulationActivityId, changeDate, newDate, content);
            }
        }

        // Removes video devices whose recorded files in the Recordings folder hold no data
        // and returns the updated file content.
        private MemoryStream VerifySimulationActivityFile(byte[] fileContents, Guid simulationActivityId)
        {
            // Returned unchanged when the activity has no working folder, since there are then no
            // recordings to check.
            MemoryStream result = new MemoryStream(fileContents);

            string SsxPath = Path.Combine(SiteConfiguration.WorkingDirectory(_unitOfWork), simulationActivityId.ToString());
            if (Directory.Exists(SsxPath))
            {

                XmlDocument doc = new XmlDocument();
                // With no resolver, LoadXml does not fetch any external resource named in the
                // document.
                doc.XmlResolver = null;
                string str = Encoding.UTF8.GetString(fileContents);
                doc.LoadXml(str);
                // GetElementsByTagName returns a live list, so removing a device shifts later
                // indices; the loop runs from the end so that the indices still to be visited stay
                // valid.
                XmlNodeList devices = doc.GetElementsByTagName("Device");
                var RecPath = Path.Combine(SsxPath, "Recordings");

                for (int i = devices.Count - 1; i >= 0; i--)
                {
                    XmlNodeList filenodes = devices[i].SelectNodes("Files/File");
                    bool bFileContainsData = false;
                    bool bEmptyFile = false;
                    foreach (XmlNode node in filenodes)
                    {
                        // Only video devices can be dropped; devices of other media types never
                        // set either flag.
                        if (devices[i].Attributes["MediaType"].Value == "video")
                        {
                            // A video file of 8KB or less is assumed to contain no data
                            string vidid = node.Attributes["Id"].Value; 
                            if (Directory.Exists(RecPath))
                            {
                                DirectoryInfo d = new DirectoryInfo(RecPath);
                                FileInfo[] Files = d.GetFiles();
                                foreach (FileInfo file in Files)
                                {
                                    // Files are matched by substring, so an Id of 1 also matches a
                                    // file named 12.mp4. For example, a device whose only match is
                                    // a 4000-byte file is removed, while one that also matches a
                                    // 20000-byte file is kept.
                                    if (file.Name.Contains(vidid) && file.Length <= 8192)
                                    {
                                        bEmptyFile = true;
                                    }
                                    else if (file.Name.Contains(vidid) && file.Length > 8192)
                                    {
                                        bFileContainsData = true;
                                    }
                                }
                            }
                        }
                    }
                    // A device is removed only if at least one matching file is small and none is
                    // large; a device with no matching file at all is kept.
                    if (bEmptyFile && !bFileContainsData)
                    {
                        devices[i].ParentNode.RemoveChild(devices[i]);
                    }
                }

                // The edited document is serialized from InnerXml and encoded back to UTF-8 bytes
                // without a byte order mark.
                var bytes = Encoding.UTF8.GetBytes(doc.InnerXml);
                result = new MemoryStream(bytes); 

            }

            return result;
        }

        /// <summary>
        /// Lists the SSX entries under their unprotected names, with the SSX's last write time as
        /// the change date. It then adds the scenario files found inside any nested archive, chosen
        /// by the same .SCX-then-Themes/.THX rule as the file read. A missing SSX is a 400 with the
        /// CouldNotFindSSX id.
        /// </summary>
        private Catalog GetSimulationActivityCatalogFromSSX(string ssxPath)
        {
            lock (_syncLog)
            {
                try
                {
                    if (!File.Exists(ssxPath))
                    {
                        throw
                            new WebFaultException<WebFaultExceptionMessage>(
                                new WebFaultExceptionMessage
                                {
                                    Id = WebFaultExceptions.CouldNotFindSSX,
                                    Message = "Could not find SSX file: " + ssxPath
                                }, HttpStatusCode.BadRequest);
                    }

                    var output = new Catalog();

                    output.ChangeDate = File.GetLastWriteTime(ssxPath);

                    // Iterate through files
                    var fileNames = ZipHandler.GetFilenames(ssxPath);
                    output.PathAndFileNames.AddRange(fileNames.Select(file => Protect.GetUnprotectedFileName(file)));
                    // For games catalog get the scx or the Themes binary file 
                    string scxFile = fileNames.FirstOrDefault(file => Path.GetExtension(file).ToUpper() == ".SCX");
                    if (scxFile == null) scxFile = fileNames.FirstOrDefault(file =>
                        Path.GetDirectoryName(file).ToUpper() == "THEMES" && Path.GetExtension(file).ToUpper() == ".THX");
                    if (scxFile != null)
                    {
                        scxFile = Path.GetFileName(scxFile);
                        var scx = GetFileFromSSX(ssxPath, scxFile);

                        var files = ZipHandler.GetFilenamesFromScxStream(scx)
                            .Where(file => isScenarioFile(file))
                            .ToList();

                        List<string> strippedExtensionFiles = new List<string>();
                        // Scenario.xml.cy8 inside the nested archive is listed as Scenario.xml;
                        // all other names are kept as they are.
                        files.ForEach(file => strippedExtensionFiles.Add(file == "Scenario.xml.cy8" ? "Scenario.xml" : file ));
                        output.PathAndFileNames.AddRange(strippedExtensionFiles);
                    }

                    return output;
                }
                catch (WebFaultException<WebFaultExceptionMessage> ex)
                {
                    throw ex;
                }
                catch (Exception ex)
                {
                    throw
                        new WebFaultException<WebFaultExceptionMessage>(new WebFaultExceptionMessage
                        {
                            Id = WebFaultExceptions.ExceptionMessage,
                            Message = ex.Message
                        }, HttpStatusCode.InternalServerError);
                }
            }
        }

        /// <summary>
        /// Stores the posted parts for a database-backed activity after a concurrency check against
        /// the latest file date. SpecifyKind only relabels both dates as UTC without shifting them.
        /// Each saved file is parsed straight after it is written. The entity changes, new file
        /// rows and the Active flag, are committed by the single Save call.
        /// </summary>
        private void PutSimulationActivityFilesInDb(Guid simulationActivityId, DateTime changeDate, DateTime newDate, Stream content)
        {
            lock (_syncLog)
            {
                changeDate = DateTime.SpecifyKind(changeDate, DateTimeKind.Utc);
                newDate = DateTime.SpecifyKind(newDate, DateTimeKind.Utc);
                var simulation = _unitOfWork.Simulation.Get(x => x.Id == simulationActivityId, null, "Files").SingleOrDefault();

                var parser = new DramevanFileParserHandler(_unitOfWork, simulationActivityId);

                // An id with no simulation row is a 404. The parser above has already been
                // constructed by this point.
                if (simulation == null)
                {
                    throw
                        new WebFaultException<WebFaultExceptionMessage>(
                            new WebFaultExceptionMessage
                            {
                                Id = WebFaultExceptions.CouldNotFindSimulation,
                                Message = "No simulation activity with that id"
                            }, HttpStatusCode.NotFound);
                }

                // Set the path
                var pathToSaveFiles = Path.Combine(SiteConfiguration.WorkingDirectory(_unitOfWork), simulation.Id.ToString());

                // Check for concurrency
                var sessionChangeDate = getSessionChangeDate(simulation);
                // Latest Updated value among the activity's files, which is the token clients got
                // with their last read.
                var lastChange = sessionChangeDate.ToUniversalTime();

                // A changeDate of DateTime.MinValue skips the check and always writes. Any other
                // value must match the latest file date, or the request fails with 409 and nothing
                // is written.
                if (changeDate == DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc) || lastChange.AreTimesEqual(changeDate))
                {
                    MultipartParser mp = new MultipartParser(content);
                    if (mp.Success)
                    {
                        foreach (var file in mp.Content)
                        {
                            var pathOfFile = SaveFile(simulation, pathToSaveFiles, file.FileName,
                                file.FileContents, newDate);
                            parser.ParseFile(pathOfFile);
                        }
                    }
                    else
                    {
                        throw
                            new WebFaultException<WebFaultExceptionMessage>(
                                new WebFaultExceptionMessage
                                {
                                    Id = WebFaultExceptions.MultipartNotSupported,
                                    Message = "The posted file was not recognised."
                                }, HttpStatusCode.UnsupportedMediaType);
                    }

                    simulation.Active = true;
                    _unitOfWork.Save();
                    lastChange = getSessionChangeDate(simulation).ToUniversalTime();
                }
                else
                {
                    throw
                        new WebFaultException<WebFaultExceptionMessage>(
                            new WebFaultExceptionMessage
                            {
                                Id = WebFaultExceptions.ExceptionMessage,
                                Message = "The simulation activity has changed since " + changeDate.ToString("o")
                            }, HttpStatusCode.Conflict);
                }
            }
        }

        /// <summary>
        /// Builds the whole SSX catalog just to read its change date.
        /// </summary>
        private DateTime getSessionChangeDate(string filePath)
        {
            Catalog catalog = GetSimulationActivityCatalogFromSSX(filePath);
            return catalog.ChangeDate;
        }

        private DateTime getSessionChangeDate(Guid simulationid)
        {
            // An id with no row gives null here, and the overload below then fails when it reads
            // Files.
            var simulation = _unitOfWork.Simulation.Get(x => x.Id == simulationid, null, "Files").SingleOrDefault();
            return getSessionChangeDate(simulation);
        }

        /// <summary>
        /// Takes the latest Updated value over all the simulation's files, starting from the floor
        /// value DateTimeExtension.JsonMinValue gives. A simulation with no files returns that
        /// floor, relabeled as UTC.
        /// </summary>
        internal DateTime getSessionChangeDate(Poco.Simulation simulation)
        {
            var lastChange = DateTimeExtension.JsonMinValue(default(DateTime));
            simulation.Files.ToList().ForEach(file =>
            {
                if (lastChange <= file.Updated)
                {
                    lastChange = file.Updated;
                }
            });

            return DateTime.SpecifyKind(lastChange, DateTimeKind.Utc);
        }

        /// <summary>
        /// Writes one part to disk and creates or updates its file row. The return value is the
        /// protected name, which is what PutSimulationActivityFilesInDb hands to the parser. Row
        /// changes are left for the caller's Save. A name that resolves outside the activity folder
        /// throws before any lookup.
        /// </summary>
        internal string SaveFile(Poco.Simulation simulation, string pathToSaveFiles, string filename, byte[] content, DateTime newDate)
        {
            var absoluteFileName = CombineWithinFolder(pathToSaveFiles, filename);

            string protectedFileName = Protect.GetProtectedFileName(filename);
            // Rows are matched case-insensitively, first by protected name, then by plain name.
            // SingleOrDefault throws if two rows match, and that call is outside the try blocks,
            // so the exception leaves unwrapped.
            var matchingFile = simulation.Files.Where(x => x.OrgPath.ToLowerInvariant().Equals(protectedFileName.ToLowerInvariant())).SingleOrDefault();
            if (matchingFile == null)
            {
                //We need to also check the original filename in case something has been encrypted.
                matchingFile = simulation.Files.Where(x => x.OrgPath.ToLowerInvariant().Equals(filename.ToLowerInvariant())).SingleOrDefault();
            }

            if (matchingFile == null)
            {
                // If not exist on server, create and insert a file object to json / database
                // Create the files
                try
                {
                    // Create the directory if it does not exist
                    if (!Directory.Exists(pathToSaveFiles))
                    {
                        Directory.CreateDirectory(pathToSaveFiles);
                    }
                    var protectedPathAndFilename = Protect.GetProtectedFileName(absoluteFileName);
                    // CreateNew fails if a file already sits at that path without a row, and the
                    // catch turns that into a 500.
                    using (var fileStream = System.IO.File.Open(protectedPathAndFilename, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite))
                    {
                        // Whether to encrypt is decided from the unprotected absolute name, and
                        // the encrypted or plain bytes are built in a stream before being copied
                        // to disk.
                        bool encrypt = Protect.ShouldEncrypt(absoluteFileName);
                        var encryptedStream = Protect.WriteSimulationFile(encrypt, s => s.Write(content, 0, content.Length));
                        encryptedStream.CopyTo(fileStream);
                    }
                    simulation.Files.Add(new Poco.File
                    {
                        SimulationId = simulation.Id,
                        Updated = newDate,
                        Created = newDate,
                        OrgPath = protectedFileName,
                        ServerPath = protectedPathAndFilename
                    });
                    return protectedFileName;
                }
                catch (Exception ex)
                {
                    throw
                        new WebFaultException<WebFaultExceptionMessage>(new WebFaultExceptionMessage
                        {
                            Id = WebFaultExceptions.ExceptionMessage,
                            Message = ex.Message
                        }, HttpStatusCode.InternalServerError);
                }
            }
            else
            {
                // The existing row's server path decides where the file is rewritten: Truncate if
                // it exists, CreateNew if it has gone missing.
                var pathAndFilename = Protect.GetProtectedFileName(matchingFile.ServerPath);
                // Update existing one and file
                // Create the files
                try
                {
                    System.IO.FileMode fileMode = System.IO.FileMode.Truncate;
                    if (!System.IO.File.Exists(pathAndFilename))
                    {
                        fileMode = System.IO.FileMode.CreateNew;
                    }
                    using (var fileStream = System.IO.File.Open(pathAndFilename, fileMode, FileAccess.ReadWrite, FileShare.ReadWrite))
                    {
                        bool encrypt = Protect.ShouldEncrypt(matchingFile.ServerPath);
                        var encryptedStream = Protect.WriteSimulationFile(encrypt, s => s.Write(content, 0, content.Length));
                        encryptedStream.CopyTo(fileStream);
                    }
                }
                catch (WebFaultException<WebFaultExceptionMessage> ex)
                {
                    throw ex;
                }
                catch (Exception ex)
                {
                    throw
                        new WebFaultException<WebFaultExceptionMessage>(new WebFaultExceptionMessage
                        {
                            Id = WebFaultExceptions.ExceptionMessage,
                            Message = ex.Message
                        }, HttpStatusCode.InternalServerError);
                }

                matchingFile.Updated = newDate;
                matchingFile.ServerPath = pathAndFilename;
                // A row found by its plain name is renamed to the protected name here, so the next
                // save finds it by the first lookup.
                matchingFile.OrgPath = Protect.GetProtectedFileName(matchingFile.OrgPath);
                return matchingFile.OrgPath;
            }
        }

        /// <summary>
        /// Reads and, where needed, decrypts one entry of the SSX; any failure becomes a 500.
        /// </summary>
        private Stream GetFileFromSSX(string ssxPath, string orgPath)
        {
            try
            {
                return Protect.ReadSimulationFileFromZip(ssxPath, orgPath);
            }
            catch (Exception ex)
            {
                throw new WebFaultException<WebFaultExceptionMessage>(
                    new WebFaultExceptionMessage
                    {
                        Id = WebFaultExceptions.ExceptionMessage,
                        Message = ex.Message
                    }, HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Writes one part into the activity's working folder under its protected name, overwriting
        /// any earlier copy. ecohub.xml goes into a Manager subfolder. The content stream is closed
        /// here, so callers must not use it afterwards.
        /// </summary>
        private void PutSimulationActivityFileInSSX(Guid simulationActivityId, string filename, Stream content)
        {
            // Set the path in ssx folder
            try
            {
                var zipPath = Path.Combine(SiteConfiguration.WorkingDirectory(_unitOfWork), simulationActivityId.ToString());
                // Create the SSX directory on the server, if it does not exist.
                if (!Directory.Exists(zipPath))
                {
                    Directory.CreateDirectory(zipPath);
                }
                if (filename == "ecohub.xml")
                {
                    zipPath = Path.Combine(zipPath, "Manager");
                    if (!Directory.Exists(zipPath))
                    {
                        Directory.CreateDirectory(zipPath);
                    }
                }
                var absoluteFileName = CombineWithinFolder(zipPath, filename);
                // Create the files
                var protectedPathAndFilename = Protect.GetProtectedFileName(absoluteFileName);
                using (var fileStream = System.IO.File.Create(protectedPathAndFilename))
                {
                    bool encrypt = Protect.ShouldEncrypt(absoluteFileName);
                    // The content is copied through Protect.WriteSimulationFile, which applies
                    // encryption when ShouldEncrypt says so.
                    var encryptedStream = Protect.WriteSimulationFile(encrypt, s => content.CopyTo(s));
                    encryptedStream.CopyTo(fileStream);
                }
                content.Close();
                content.Dispose();
            }
            catch (Exception ex)
            {
                throw
                    new WebFaultException<WebFaultExceptionMessage>(
                        new WebFaultExceptionMessage { Id = WebFaultExceptions.ExceptionMessage, Message = ex.Message }, HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Zips the working folder into the destination SSX, then removes the folder and any
        /// database row with the same id. When the source is a different SSX, the destination is
        /// backed up to .bak and restored on failure. Every failure also leaves an
        /// Error-&lt;id&gt;.txt file for the busy check and ends as a 500 carrying a text key.
        /// </summary>
        private void CreateOrUpdateSSX(Guid simulationActivityId, string ssxPathSource, string ssxPathDest, DateTime changeDate, DateTime newDate)
        {
            try
            {
                // Paths are compared after GetFullPath, so two spellings of the same file count as
                // one and are handled as an in-place update.
                bool existing = (!string.IsNullOrEmpty(ssxPathSource)) && ((Path.GetFullPath(ssxPathDest) != Path.GetFullPath(ssxPathSource)));

                // get the path of the uploaded files saved in SimulationActivityId folder
                var path = Path.Combine(SiteConfiguration.WorkingDirectory(_unitOfWork), simulationActivityId.ToString());

                // backup path
                string bakPath = ssxPathDest + ".bak";
                try
                {
                    // Create backup of existing zip if it exists already
                    if (existing && File.Exists(ssxPathDest))
                    {
                        // The old destination is moved aside first, so the File.Copy below never
                        // meets an existing file.
                        File.Move(ssxPathDest, bakPath);
                    }
                    // if the source zip exists, copy it to the destination
                    if (existing && File.Exists(ssxPathSource))
                    {
                        File.Copy(ssxPathSource, ssxPathDest);
                    }

                    bool addingToExistingSSX = false;
                    // With no source but an existing destination, the zip is updated in place
                    // rather than rebuilt. No backup is made in this case, so a failure leaves the
                    // destination as the zip step left it.
                    if (string.IsNullOrEmpty(ssxPathSource) && File.Exists(ssxPathDest))
                    {
                        //page was initially started using SSX, which has been ammended
                        addingToExistingSSX = true;
                    }

                    ZipHandler.CreateOrUpdateZipWithFolder(ssxPathDest, path, changeDate, newDate, addingToExistingSSX);
                    if (Directory.Exists(path))
                    {
                        // Deleting the working folder is what makes IsBusyUpdatingSSX report the
                        // update as finished.
                        Directory.Delete(path, true);
                    }

                    // Getting rid of the backup if everything went well.
                    if (File.Exists(bakPath))
                    {
                        File.Delete(bakPath);
                    }
                    // If there is already a simulationactivity created in the database, get rid of it!
                    var simulation = _unitOfWork.Simulation.SingleOrDefault(x => x.Id == simulationActivityId);
                    if (simulation != null)
                    {
                        // Once the activity lives in an SSX, any database row for the same id is
                        // removed.
                        _unitOfWork.Simulation.Delete(simulation);
                        _unitOfWork.Save();
                    }
                }
                catch (Exception ex)
                {
                    //we have to prevent IOException's and others from messing with the file and breaking the event
                    //so we are judiciously copying the original back  if we have broken the file 
                    try
                    {
                        // The backup exists only when a different source was copied, so it is
                        // restored only in that case; errors during the restore are ignored.
                        if (existing && File.Exists(bakPath))
                        {
                            if (File.Exists(ssxPathDest))
                            {
                                File.Delete(ssxPathDest);
                            }
                            File.Move(bakPath, ssxPathDest);
                        }
                    }
                    catch (Exception)
                    {
                        //if it's gone, it's gone
                    }
                    finally
                    {
                        // save error
                        using (StreamWriter errorStream = File.CreateText(Path.Combine(SiteConfiguration.WorkingDirectory(_unitOfWork), "Error-" + simulationActivityId.ToString() + ".txt")))
                        {
                            // The finally block always writes the error file and rethrows, so the
                            // outer catch wraps every failure.
                            errorStream.Write(ex.ToString());
                        }
                        // Rethrow the exception to catch in the overall catch-block
                        throw ex;
                    }
                }
            }
            catch (Exception ex)
            {
                // The text key lets callers tell an ArgumentNullException apart from all other
                // failures.
                var errorKey = GetTextKey(ex);

                throw
                    new WebFaultException<WebFaultExceptionMessage>(
                        new WebFaultExceptionMessage { Id = WebFaultExceptions.ExceptionMessage, Message = ex.Message, TextKey = errorKey }, HttpStatusCode.InternalServerError);
            }
        }

        private static string CombineWithinFolder(string baseFolder, string relativePath)
        {
            string combined = Path.Combine(baseFolder, relativePath);
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(combined);
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("The file name must stay inside its target folder: " + relativePath);
            }
            return combined;
        }

        /// <summary>
        /// Compares the exact type name, so only ArgumentNullException itself maps to its own key;
        /// every other type, including any derived from it, gets InternalServerException.
        /// </summary>
        private string GetTextKey(Exception e)
        {
            string textKey = string.Empty;
            string exceptionType = e.GetType().Name;
            switch (exceptionType)
            {
                case "ArgumentNullException":
                    textKey = "ArgumentNullException";
                    break;
                default:
                    textKey = "InternalServerException";
                    break;
            }
            return textKey;
        }

        /// <summary>
        /// An error file for the id takes precedence and reports not busy with its text. Otherwise
        /// the update is busy while the working folder exists. The error file is not removed here,
        /// so a later check for the same id reports that old error again.
        /// </summary>
        private IsBusyResult IsBusyUpdatingSSX(Guid simulationActivityId)
        {
            try
            {
                string path = Path.Combine(SiteConfiguration.WorkingDirectory(_unitOfWork), simulationActivityId.ToString());
                string errPath = Path.Combine(SiteConfiguration.WorkingDirectory(_unitOfWork), "Error-" + simulationActivityId.ToString() + ".txt");
                if (File.Exists(errPath))
                {
                    string errMessage = File.ReadAllText(errPath);

                    return new IsBusyResult { IsBusy = false, ErrorMessage = errMessage };
                }
                var result = Directory.Exists(path);

                return new IsBusyResult { IsBusy = result };
            }
            catch (Exception ex)
            {
                // Failures are logged and reported as not busy, so the wait loop in
                // PutSimulationActivityFilesHelper cannot spin forever on them.
                LoggerManager.LogException(ex);
                return new IsBusyResult { IsBusy = false, ErrorMessage = ex.Message };
            }
        }

        #endregion Private
    }
}
