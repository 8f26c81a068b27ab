/*
 * Reads a course configuration from XML, prepares an extracted simulation folder for sharing, and
 * sends the folder or its XML contents to a remote course service over HTTP. Parse must run before
 * the upload, data-call and user-association methods. It keeps its result in a static field that
 * those methods read, and most of them throw when that field is null; UploadSsxFileToEcoHub
 * returns false instead. The folder methods extract, decrypt, strip identifying data from and zip
 * a simulation directory. HasFileBeenUploaded looks in the course catalog for an earlier upload of
 * the same run and keeps the match, which lets UploadSsxFileToEcoHub send an update instead of a
 * new upload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Xml;
using System.Xml.Linq;
using Dramevan.Web.Helpers.Zip;
using Dramevan.Web.JsonModel;
using CSharp.Library.Log;
using UnifiedTools_CS;
using Newtonsoft.Json.Linq;

namespace Dramevan.Web.Helpers
{
    /// <summary>
    /// Static helpers only; all shared state lives in the two static fields below, so every caller
    /// in the process sees the same configuration and catalog match.
    /// </summary>
    public class EcoHubHelper
    {
        /// <summary>
        /// Set by Parse each time it runs, with the last parse replacing the one before. The upload
        /// URL, scenario, started time and selected users for every later upload and data call come
        /// from here.
        /// </summary>
        private static SimulationCourseConfiguration _ecoHubSettings;
        /// <summary>
        /// Set only when HasFileBeenUploaded finds a catalog entry for the current run;
        /// UploadSsxFileToEcoHub with update set uses its UpdateUrl. A call that finds no match
        /// returns null but leaves any earlier value in place.
        /// </summary>
        private static EcohubCatalog _ecohubCatalog;

        /// <summary>
        ///     Parses a provided stream and retrieves Ecohub configuration information.
        /// </summary>
        /// <param name="stream">A provided stream to read.</param>
        /// <returns>A simulation course configuration file.</returns>
        public static SimulationCourseConfiguration Parse(Stream stream)
        {
            // The reader reads the stream from its current position to the end.
            var streamReader = new StreamReader(stream);
            string simulationContent = streamReader.ReadToEnd();
            // Surrounding whitespace and embedded NUL characters are removed before parsing,
            // because XDocument.Parse rejects both text before the root element and the NUL
            // character.
            simulationContent = simulationContent.Trim();
            simulationContent = simulationContent.Replace("\0", string.Empty);

            XDocument document = XDocument.Parse(simulationContent);

            var configuration = new SimulationCourseConfiguration();
            // The root element must be named EcoHubConfiguration; any other root leaves element
            // null, and the next line throws a NullReferenceException.
            XElement element = document.Element("EcoHubConfiguration");

            // A missing Started element gives DateTime.MinValue. A present one is parsed with the
            // current culture, so a value written under another culture can fail or be read in a
            // different day/month order.
            configuration.Started = element.Element("Started") == null ? default(DateTime) : Convert.ToDateTime(element.Element("Started").Value);
            configuration.UsersURL = element.Element("UsersURL") != null ? element.Element("UsersURL").Value : string.Empty;
            configuration.ScenariosURL = element.Element("ScenariosURL") != null ? element.Element("ScenariosURL").Value : string.Empty;
            configuration.CatalogURL = element.Element("CatalogURL") != null ? element.Element("CatalogURL").Value : string.Empty;
            configuration.UploadURL = element.Element("UploadURL") != null ? element.Element("UploadURL").Value : string.Empty;

            // SelectedUsers stays null when its element is absent and is an empty list when the
            // element has no users; ValidateEcohubSettings rejects both.
            XElement selectedUsersElement = element.Element("SelectedUsers");
            if (selectedUsersElement != null)
            {
                configuration.SelectedUsers = new List<SimulationCourseUser>();
                // Descendants matches SimulationCourseUser elements at any depth below
                // SelectedUsers, not only its direct children.
                foreach (XElement selectedUserElement in selectedUsersElement.Descendants("SimulationCourseUser"))
                {
                    var simulationCourseUser = new SimulationCourseUser();
                    // The user's display name is read from a child named name into fullName; a
                    // missing child yields an empty string, not null.
                    simulationCourseUser.fullName = selectedUserElement.Element("name") != null ? selectedUserElement.Element("name").Value : string.Empty;
                    simulationCourseUser.id = selectedUserElement.Element("id") != null ? selectedUserElement.Element("id").Value : string.Empty;
                    configuration.SelectedUsers.Add(simulationCourseUser);
                }
            }

            // A missing Scenario element leaves configuration.Scenario null; the upload methods
            // dereference Scenario and then throw.
            XElement scenarioElement = element.Element("Scenario");
            if (scenarioElement != null)
            {
                var simulationCourseScenario = new SimulationCourseScenario();
                simulationCourseScenario.id = scenarioElement.Element("id") != null ? scenarioElement.Element("id").Value : string.Empty;
                simulationCourseScenario.title = scenarioElement.Element("title") != null ? scenarioElement.Element("title").Value : string.Empty;
                simulationCourseScenario.url = scenarioElement.Element("URL") != null ? scenarioElement.Element("URL").Value : string.Empty;
                configuration.Scenario = simulationCourseScenario;
            }

            XElement scenarioPathsElement = element.Element("ScenarioPaths");
            if(scenarioPathsElement != null)
            {
                configuration.ScenarioPaths = new List<string>();
                // Only direct children named string are read, in document order, each becoming one
                // path.
                foreach (XElement scenarioPathElement in scenarioPathsElement.Elements("string"))
                {
                    configuration.ScenarioPaths.Add(scenarioPathElement != null ? scenarioPathElement.Value : string.Empty);
                }
            }

            // Convert.ToBoolean accepts true or false in any letter case; any other text throws a
            // FormatException, and a missing element gives false.
            configuration.IsRunningEcohubSession = element.Element("IsRunningEcohubSession") != null ? Convert.ToBoolean(element.Element("IsRunningEcohubSession").Value) : false;

            // The parsed result is stored before it is returned so the static upload methods can
            // use it without being passed the configuration.
            _ecoHubSettings = configuration;
            return configuration;
        }

        /// <summary>
        /// Returns true only when the users, catalog, scenarios and upload URLs are all non-empty
        /// and at least one selected user exists. Started, Scenario and ScenarioPaths are not
        /// checked. The &amp;&amp; chain stops testing once a check fails.
        /// </summary>
        public static bool ValidateEcohubSettings(SimulationCourseConfiguration configuration)
        {
            bool result = true;
            result = result && !string.IsNullOrEmpty(configuration.UsersURL);
            result = result && !string.IsNullOrEmpty(configuration.CatalogURL);
            result = result && !string.IsNullOrEmpty(configuration.ScenariosURL);
            result = result && !string.IsNullOrEmpty(configuration.UploadURL);
            result = result && (configuration.SelectedUsers != null && configuration.SelectedUsers.Count > 0);

            return result;
        }

        /// <summary>
        /// Extracts the ssx archive at ssxPath into folderPath, creating the folder or removing its
        /// current contents first.
        /// </summary>
        public static void CopySsxFileToDisk(string ssxPath, string folderPath)
        {
            try
            {
                // An existing target folder is emptied first so files from an earlier extraction
                // do not mix with this one. A failed extraction is logged and rethrown to the caller.
                if (!Directory.Exists(folderPath))
                    Directory.CreateDirectory(folderPath);
                else
                {
                    // Files are deleted first, then each subfolder recursively; a read-only or
                    // locked file makes the delete throw, which the catch logs and rethrows.
                    DirectoryInfo folder = new DirectoryInfo(folderPath);
                    foreach (FileInfo file in folder.GetFiles())
                    {
                        file.Delete();
                    }
                    foreach (DirectoryInfo subFolder in folder.GetDirectories())
                    {
                        subFolder.Delete(true);
                    } 
                }
                ZipHandler.ExtractZipFile(ssxPath, folderPath);
            }
            catch (Exception ex)
            {
                Logger.Instance.LogException(ex, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Copies the whole tree under simulationPath into tempSimulationPath, overwriting files of
        /// the same name. Destination paths come from string replacement: with source C:\a and
        /// destination C:\b, C:\a\x\f.xml becomes C:\b\x\f.xml. Replace acts on every occurrence of
        /// the source text in the path, not only its start.
        /// </summary>
        public static void CopyDirectoryForUpload(string simulationPath, string tempSimulationPath)
        {
            try
            {
                // Each path is rebased by replacing the source root text with the destination
                // root. Folders, the destination root among them, are created before the copy
                // loop so every File.Copy target directory already exists.
                Directory.CreateDirectory(tempSimulationPath);
                foreach (string dirPath in Directory.GetDirectories(simulationPath, "*", SearchOption.AllDirectories))
                    Directory.CreateDirectory(dirPath.Replace(simulationPath, tempSimulationPath));

                //Copy all the files & Replaces any files with the same name
                foreach (string newPath in Directory.GetFiles(simulationPath, "*.*", SearchOption.AllDirectories))
                    File.Copy(newPath, newPath.Replace(simulationPath, tempSimulationPath), true);
            }
            catch (Exception ex)
            {
                Logger.Instance.LogException(ex, ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Recursively deletes the Recordings subfolder of folderPath if it exists; a missing
        /// folder is not an error.
        /// </summary>
        public static void RemoveRecordingDirectory(string folderPath)
        {
            string recordingsPath = Path.Combine(folderPath, "Recordings");
            if (Directory.Exists(recordingsPath))
            {
                Directory.Delete(recordingsPath, true);
            }
        }

        /// <summary>
        /// Recursively deletes whichever of the Radiologies, Medias and Labs subfolders exist; each
        /// is checked on its own, so missing ones are skipped.
        /// </summary>
        public static void RemoveMediaDirectories(string folderPath)
        {
            string radiologiesPath = Path.Combine(folderPath, "Radiologies");
            string mediasPath = Path.Combine(folderPath, "Medias");
            string labsPath = Path.Combine(folderPath, "Labs");

            if (Directory.Exists(radiologiesPath))
            {
                Directory.Delete(radiologiesPath, true);
            }

            if (Directory.Exists(mediasPath))
            {
                Directory.Delete(mediasPath, true);
            }

            if (Directory.Exists(labsPath))
            {
                Directory.Delete(labsPath, true);
            }
        }

        /// <summary>
        /// Deletes the .scx files directly inside folderPath\Scenario; files in deeper folders and
        /// other extensions stay.
        /// </summary>
        public static void RemoveScenarioFile(string folderPath)
        {            
            string scenarioPath = Path.Combine(folderPath, "Scenario");
            if (Directory.Exists(scenarioPath))
            {
                DirectoryInfo folder = new DirectoryInfo(scenarioPath);

                FileInfo[] files = folder.GetFiles("*.scx");
                foreach (var file in files)
                {
                    // Resetting attributes to Normal clears read-only, without which File.Delete
                    // throws UnauthorizedAccessException.
                    file.Attributes = FileAttributes.Normal;
                    File.Delete(file.FullName);
                }
            }
        }

        /// <summary>
        /// Replaces each .cy9 file anywhere under folderPath with its decrypted content, saved
        /// under the same name without the .cy9 extension. For example Scenario\case.scx.cy9
        /// becomes Scenario\case.scx, and an existing file of that name is overwritten by
        /// File.Create.
        /// </summary>
        public static void DecryptDirectoryFiles(string folderPath)
        {
            string[] encryptedFiles = Directory.GetFiles(folderPath, "*.cy9", SearchOption.AllDirectories);
            foreach (string encryptedFile in encryptedFiles)
            {
                Stream fileStream = Protect.ReadSimulationFileFromFile(encryptedFile);
                string fileName = Path.GetFileNameWithoutExtension(encryptedFile);
                string filePath = Path.GetDirectoryName(encryptedFile);
                fileName = Path.Combine(filePath, fileName);

                using (Stream file = File.Create(fileName))
                {
                    // The stream returned by Protect is rewound before copying so the whole
                    // content is written even if its position was left at the end.
                    fileStream.Seek(0, SeekOrigin.Begin);
                    fileStream.CopyTo(file);
                }
                // The encrypted original is removed only after the decrypted copy has been
                // written; an exception before this leaves the .cy9 file in place.
                File.Delete(encryptedFile);
            }
        }

        /// <summary>
        /// Strips personal data from EventLog.xml in folderPath and from Manager\ecohub.xml, saving
        /// each file back in place.
        /// </summary>
        public static void RemoveIdentifyingInformationFromXmlFiles(string folderPath)
        {
            string eventLogPath = Path.Combine(folderPath, "EventLog.xml");            
            string ecoHubPath = Path.Combine(folderPath, @"Manager\ecohub.xml");
            string managerFolderPath = Path.Combine(folderPath, "Manager");

            // When folderPath exists, EventLog.xml must exist in it, otherwise Load throws
            // FileNotFoundException.
            if (Directory.Exists(folderPath))
            {
                XmlDocument document = new XmlDocument();
                // A null resolver stops the document from loading external resources such as a DTD
                // while it is parsed.
                document.XmlResolver = null;
                document.Load(eventLogPath);

                // Only the first Students and first Instructors elements directly under the Log
                // root are removed, with all their children.
                XmlNode studentParent = document.SelectSingleNode("/Log/Students");
                if (studentParent != null)
                {
                    studentParent.ParentNode.RemoveChild(studentParent);
                }

                XmlNode instructorParent = document.SelectSingleNode("/Log/Instructors");
                if(instructorParent != null)
                {
                    instructorParent.ParentNode.RemoveChild(instructorParent);
                }

                document.Save(eventLogPath);
            }

            // The Manager folder's existence is checked, not ecohub.xml itself, so a Manager
            // folder without that file makes Load throw.
            if (Directory.Exists(managerFolderPath))
            {
                XmlDocument document = new XmlDocument();
                document.XmlResolver = null;
                document.Load(ecoHubPath);
                XmlNodeList selectedUsers = document.SelectNodes("/EcoHubConfiguration/SelectedUsers/SimulationCourseUser");
                for (int i = 0; i < selectedUsers.Count; i++)
                {
                    XmlNode fullNameNode = selectedUsers[i].SelectSingleNode("fullName");
                    XmlNode nameNode = selectedUsers[i].SelectSingleNode("name");
                    // The fullName and the name child, whichever a selected user has, are removed.
                    // The id element stays.
                    if (fullNameNode != null)
                        selectedUsers[i].RemoveChild(fullNameNode);
                    if (nameNode != null)
                        selectedUsers[i].RemoveChild(nameNode);
                }

                document.Save(ecoHubPath);
            }
        }

        /// <summary>
        /// Copies ScoreCard.html from the uploads folder under the application base directory into
        /// folderPath\Performance, creating that folder when needed. Nothing happens if the source
        /// file is absent. File.Copy does not overwrite, so an existing Performance\ScoreCard.html
        /// makes it throw IOException.
        /// </summary>
        public static void CopyScoreCardHtmlFile(string folderPath)
        {
            string ecoHubPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "uploads");
            string ecoHubTempFileName = Path.Combine(ecoHubPath, "ScoreCard.html");
            if (File.Exists(ecoHubTempFileName))
            {
                string performanceFolder = Path.Combine(folderPath, "Performance");
                if (!Directory.Exists(performanceFolder))
                {
                    Directory.CreateDirectory(performanceFolder);
                }

                string ecoHubPerformanceFileName = Path.Combine(performanceFolder, "ScoreCard.html");
                File.Copy(ecoHubTempFileName, ecoHubPerformanceFileName);
            }
        }

        /// <summary>
        /// Blanks the text of four table cells in Performance\ScoreCard.html by plain string
        /// search, not HTML parsing. For each marker the first occurrence is found, and everything
        /// between the next '&gt;' and the following '&lt;' is cut: &lt;td
        /// id="tdStudent"&gt;abc&lt;/td&gt; becomes &lt;td id="tdStudent"&gt;&lt;/td&gt;. Only the
        /// first cell per marker is changed, and a marker at index 0 is skipped by the &gt; 0 test.
        /// </summary>
        public static void RemoveIdentifyingInformationFromScorecard(string folderPath)
        {
            string performanceDirectory = Path.Combine(folderPath, "Performance");
            string ecoHubPerformanceFileName = Path.Combine(folderPath, @"Performance\ScoreCard.html");
            if (Directory.Exists(performanceDirectory))
            {
                // The Performance folder is checked, not the file, so a folder without
                // ScoreCard.html makes ReadAllText throw.
                string fileAsString = File.ReadAllText(ecoHubPerformanceFileName);
                
                // The quotes are part of the search, so "tdStudent" cannot match inside
                // "tdStudentEntry"; each marker is matched only as a whole quoted value.
                int tdStudentIndexOf = fileAsString.IndexOf("\"tdStudent\"");
                if (tdStudentIndexOf > 0)
                {
                    // Adding 1 moves past the '>' so the tag itself is kept; if no '>' follows,
                    // IndexOf returns -1 and the start becomes 0.
                    int indexOfBeginningOfUsername = fileAsString.IndexOf('>', tdStudentIndexOf) + 1;
                    int indexOfEndOfUsername = fileAsString.IndexOf('<', indexOfBeginningOfUsername);
                    string fileBeginning = fileAsString.Substring(0, indexOfBeginningOfUsername);
                    string fileEnd = fileAsString.Substring(indexOfEndOfUsername);

                    fileAsString = fileBeginning + fileEnd;
                }

                // This search runs on the text already shortened by the cut above, so it uses
                // current offsets rather than those of the original file.
                int tdStudentEntryIndexOf = fileAsString.IndexOf("\"tdStudentEntry\"");
                if (tdStudentEntryIndexOf > 0)
                {
                    int indexOfBeginningOfUsername = fileAsString.IndexOf('>', tdStudentEntryIndexOf) + 1;
                    int indexOfEndOfUsername = fileAsString.IndexOf('<', indexOfBeginningOfUsername);
                    string fileBeginning = fileAsString.Substring(0, indexOfBeginningOfUsername);
                    string fileEnd = fileAsString.Substring(indexOfEndOfUsername);

                    fileAsString = fileBeginning + fileEnd;
                }

                int tdSessionInfoIndexOf = fileAsString.IndexOf("\"tdSessionInfo\"");
                if (tdSessionInfoIndexOf > 0)
                {
                    int indexOfBeginningOfUsername = fileAsString.IndexOf('>', tdSessionInfoIndexOf) + 1;
                    int indexOfEndOfUsername = fileAsString.IndexOf('<', indexOfBeginningOfUsername);
                    string fileBeginning = fileAsString.Substring(0, indexOfBeginningOfUsername);
                    string fileEnd = fileAsString.Substring(indexOfEndOfUsername);

                    fileAsString = fileBeginning + fileEnd;
                }

                int tdSessionInfoEntryIndexOf = fileAsString.IndexOf("\"tdSessionInfoEntry\"");
                if (tdSessionInfoEntryIndexOf > 0)
                {
                    int indexOfBeginningOfUsername = fileAsString.IndexOf('>', tdSessionInfoEntryIndexOf) + 1;
                    int indexOfEndOfUsername = fileAsString.IndexOf('<', indexOfBeginningOfUsername);
                    string fileBeginning = fileAsString.Substring(0, indexOfBeginningOfUsername);
                    string fileEnd = fileAsString.Substring(indexOfEndOfUsername);

                    fileAsString = fileBeginning + fileEnd;
                }

                // The whole file is rewritten even when no marker matched.
                File.WriteAllText(ecoHubPerformanceFileName, fileAsString);
            }
        }

        /// <summary>
        /// Packs every .xml file under folderPath into one JSON object and posts it to the stored
        /// upload URL with tag json, then posts the selected user ids when the reply names a users
        /// endpoint. Returns true when the post answers 200 and any user association reported OK.
        /// Needs Parse to have run with a Scenario present.
        /// </summary>
        public static bool CreateAndUploadJsonFile(string folderPath)
        {
            //Create json string
            List<string> ext = new List<string>() { ".xml" };
            // Extension matching is case-sensitive, so a file ending in .XML is not included.
            IEnumerable<String> files = Directory.GetFiles(folderPath, "*.*", SearchOption.AllDirectories)
                                .Where(s => ext.Contains(Path.GetExtension(s)));

            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            foreach (string file in files)
            {
                // Keys are paths relative to folderPath with forward slashes: with folderPath
                // C:\sim, C:\sim\Manager\ecohub.xml gets the key Manager/ecohub.xml.
                string fileShortName = file.Replace(folderPath + Path.DirectorySeparatorChar, string.Empty);
                fileShortName = fileShortName.Replace("\\", "/");
                string contents = File.ReadAllText(file);
                // Backslashes are doubled before quotes are escaped; in the other order the
                // backslash added before each quote would itself be doubled.
                contents = contents.Replace(@"\", @"\\");      // replace with two instances of backslash.
                contents = contents.Replace(@"""", @"\""");    // replace with a backslash and a doublequote.
                //Hack so Ecohub can split json for concatenation
                contents = contents.Replace("\n", string.Empty);
                contents = contents.Replace("\r", string.Empty);
                contents = contents.Replace("\t", string.Empty);
                // Each file adds "key":"content", followed by a comma; the final comma is removed
                // after the loop. With no .xml files that removal takes out the opening brace
                // instead, leaving only the closing one.
                sb.AppendFormat("\"{0}\":\"{1}\",", fileShortName, contents);
            }
            //Remove final comma
            sb.Remove(sb.Length - 1, 1);
            sb.Append("}");

            //Eco-Hub data that is returned on GET is inconsistent. This identifier makes it unique for each simulation run
            DateTime started = GetStartedDateTime(_ecoHubSettings);

            //Create update url with params passed in from eco-hub
            string uploadUrl = _ecoHubSettings.UploadURL +
                                string.Format(@"&meta=%7B%22started%22%3A%22{0}%22%2C%22scenario_title%22%3A%22{1}%22%2C%22scenario_id%22%3A%22{2}%22%7D&tag={3}&group={4}&subSco={5}",
                                    started.ToString(),
                                    Uri.EscapeDataString(_ecoHubSettings.Scenario.title),
                                    _ecoHubSettings.Scenario.id,
                                    "json", "sv", _ecoHubSettings.Scenario.id);

            //initialize/setup webRequest and WebResponse objects
            var webRequest = (HttpWebRequest)WebRequest.Create(uploadUrl);
            webRequest.ContentType = "application/json";
            webRequest.Method = "POST";

            //write request to stream and post
            using (var requestWriter = new StreamWriter(webRequest.GetRequestStream()))
            {
                // The StringBuilder is written through its ToString; disposing the writer at the
                // end of the using block sends the body.
                requestWriter.Write(sb);
            }
            // GetResponse throws WebException for error statuses, and this method has no catch, so
            // such failures reach the caller instead of returning false.
            var webResponse = (HttpWebResponse)webRequest.GetResponse();

            //Gets json response string
            using (var responseReader = new StreamReader(webResponse.GetResponseStream()))
            {
                string responseString = responseReader.ReadToEnd();
                if (webResponse.StatusCode == HttpStatusCode.OK)
                {
                    //Associate users endpoint
                    bool result = true;
                    string usersUrl = GetUsersUrl(responseString);
                    if (!string.IsNullOrEmpty(usersUrl))
                    {
                        bool associateUsers = AssociateUsersToUploadedFile(usersUrl);
                        // The upload result is combined with the association result; when the
                        // reply has no users endpoint, association is skipped and the result stays
                        // true.
                        result = result && associateUsers;
                    }

                    return result;
                }

                return false;
            }
        }

        /// <summary>
        /// Zips folderPath into an .ssx file placed in the folder's parent and returns its full
        /// path. The name is the hash code of the stored Started value, then fileName, then .ssx:
        /// for folderPath C:\sims\run1 and fileName case it is C:\sims\ followed by that hash and
        /// case.ssx. Before Parse has run the prefix is an underscore.
        /// </summary>
        public static string CreateSsxFileForEcoHubUpload(string folderPath, string fileName)
        {
            const string extension = ".ssx";
            string parentdirectory = System.IO.Directory.GetParent(folderPath).FullName;
            var startedHash = _ecoHubSettings != null ? _ecoHubSettings.Started.GetHashCode().ToString() : "_";
            string shortFilename = Path.Combine(parentdirectory, startedHash + fileName + extension);

            // A file of the same name from an earlier run is deleted first so the zip is built
            // fresh.
            if (File.Exists(shortFilename))
                File.Delete(shortFilename);

            try
            {
                var zipper = new ZipHandler();
                zipper.ZipSimulation(shortFilename, folderPath);
            }
            catch
            {
                throw;
            }

            return shortFilename;
        }

        /// <summary>
        /// Fetches the user list from usersUrl as a JSON array of objects with id and name. Any
        /// network failure, including a 20-second timeout, is ignored and yields an empty user
        /// list. A non-empty reply that is not a JSON array is not caught, so JArray.Parse throws.
        /// </summary>
        public static EcoHubUsers GetEcoHubUsers(string usersUrl)
        {
            string responseString = string.Empty;
            var ecoHubUsers = new EcoHubUsers();
            try
            {
                var request = WebRequest.Create(usersUrl) as HttpWebRequest;
                if (request != null)
                {
                    request.Method = "GET";
                    request.ServicePoint.Expect100Continue = false;
                    request.Timeout = 20000;
                    request.ContentType = "application/json";
                }

                var webResponse = (HttpWebResponse)request.GetResponse();
                var responseStream = webResponse.GetResponseStream();
                var streamReader = new StreamReader(responseStream);
                responseString = streamReader.ReadToEnd();
                webResponse.Close();
            }
            catch (Exception)
            {}

            if (!string.IsNullOrEmpty(responseString))
            {
                var results = JArray.Parse(responseString);
                EcoHubUser courseUser;

                foreach (var entry in results)
                {
                    courseUser = new EcoHubUser();
                    // A missing id or name becomes null rather than throwing.
                    courseUser.Id = (string)entry["id"];
                    courseUser.Name = (string)entry["name"];
                    ecoHubUsers.CourseUsers.Add(courseUser);
                }
            }

            return ecoHubUsers;
        }

        /// <summary>
        /// Looks in the course catalog for an entry whose meta started value and scenario title
        /// equal this run's, returning it and keeping it for later updates; returns null when the
        /// catalog text is empty or nothing matches. The catalog request's errors are rethrown, and
        /// a reply without a catalog property throws NullReferenceException.
        /// </summary>
        public static EcohubCatalog HasFileBeenUploaded(SimulationCourseConfiguration settings)
        {
            //Eco-Hub data that is returned on GET is inconsistent. This identifier makes it unique for each simulation run
            DateTime started = GetStartedDateTime(settings);

            string jsonCatalog = GetExistingCatalogsForCourse(settings);
            if (string.IsNullOrEmpty(jsonCatalog))
            {
                return null;
            }

            JObject rootObject = JObject.Parse(jsonCatalog);
            const string catalogKeyString = "catalog";
            if (rootObject[catalogKeyString].Children().ToList().Count > 0)
            {
                var catalogItems = rootObject[catalogKeyString].Children();
                foreach (var item in catalogItems)
                {
                    // Each child of catalog is a property, so its path has the form catalog.key,
                    // and the part after the first dot is used as the key; a key with x.y in it
                    // would be cut at the dot.
                    string catalogItemPath = item.Path;
                    string catalogItemKey = catalogItemPath.Split('.')[1];

                    string metaString = (string)rootObject["catalog"][catalogItemKey]["meta"];
                    if (!string.IsNullOrEmpty(metaString))
                    {
                        //Eco-hub escapes json, must remove escape chars to parse it
                        metaString = metaString.Replace(@"\", string.Empty);

                        JObject json = JObject.Parse(metaString);
                        //Only update if simulation run has been started and completed by another user
                        if ((string)json["started"] == started.ToString() && 
                            settings.Scenario != null && 
                            (string)json["scenario_title"] == settings.Scenario.title)
                        {
                            var catalog = new EcohubCatalog();
                            catalog.Tag = (string)rootObject["catalog"][catalogItemKey]["tag"];
                            // Meta is kept as the raw string from the catalog, before backslashes
                            // were removed.
                            catalog.Meta = (string)rootObject["catalog"][catalogItemKey]["meta"];
                            catalog.Group = (string)rootObject["catalog"][catalogItemKey]["group"];
                            catalog.ReadUrl = (string)rootObject["catalog"][catalogItemKey]["read"];                        
                            catalog.UpdateUrl = (string)rootObject["catalog"][catalogItemKey]["update"];
                            catalog.DeleteUrl = (string)rootObject["catalog"][catalogItemKey]["delete"];

                            // The match is stored for UploadSsxFileToEcoHub; only the first
                            // matching entry in catalog order is used.
                            _ecohubCatalog = catalog;
                            return catalog;
                        }
                    }
                }

            }

            return null;
        }

        /// <summary>
        /// Uploads the zipped simulation as multipart form data. Returns false before Parse has
        /// run. When update is set and HasFileBeenUploaded has stored a match, the call goes to
        /// UpdateSsxFileInEcoHub with that entry's update URL instead. Otherwise the result is true
        /// when the post answers 200 and any user association reported OK; exceptions are logged
        /// and rethrown.
        /// </summary>
        public static bool UploadSsxFileToEcoHub(string uploadFileName, bool update)
        {
            bool result = false;
            if (_ecoHubSettings == null)
            {
                return result;
            }

            if (update && _ecohubCatalog != null)
            {
                return UpdateSsxFileInEcoHub(_ecoHubSettings, uploadFileName, _ecohubCatalog.UpdateUrl);
            }

            try
            {
                var fs = new FileStream(uploadFileName, FileMode.Open, FileAccess.Read);
                // The whole file is loaded into memory; the read length is not checked, so the
                // code relies on a single Read filling the buffer.
                var data = new byte[fs.Length];
                fs.Read(data, 0, data.Length);
                fs.Close();

                // add form fields 
                var formData = new Dictionary<string, object>();
                // The form field is named after the file without extension and carries the bytes,
                // the full file name and the application/zip content type.
                formData.Add(Path.GetFileNameWithoutExtension(uploadFileName), new ZipUpload.FileParameter(data, Path.GetFileName(uploadFileName), "application/zip"));

                //Eco-Hub data that is returned on GET is inconsistent. This identifier makes it unique for each simulation run
                DateTime started = GetStartedDateTime(_ecoHubSettings);

                //Create update url with params passed in from eco-hub
                string uploadUrl = _ecoHubSettings.UploadURL +
                                   string.Format(@"&meta=%7B%22started%22%3A%22{0}%22%2C%22scenario_title%22%3A%22{1}%22%2C%22scenario_id%22%3A%22{2}%22%7D&tag={3}&group={4}&subSco={5}",
                                        started.ToString(),
                                        Uri.EscapeDataString(_ecoHubSettings.Scenario.title),
                                        _ecoHubSettings.Scenario.id,
                                        "ssx", "sv", _ecoHubSettings.Scenario.id);

                // make upload request 
                const string userAgent = "MSIE 11";
                var webResponse = ZipUpload.MultipartFormDataPost(uploadUrl, userAgent, formData);

                if (webResponse.StatusCode == HttpStatusCode.OK)
                {
                    result = true;
                }

                // The response stream is read before Close; StatusCode is read again after Close,
                // using the value already received.
                var responseReader = new StreamReader(webResponse.GetResponseStream());
                string responseString = responseReader.ReadToEnd();
                webResponse.Close();

                if (webResponse.StatusCode == HttpStatusCode.OK)
                {
                    //Associate users endpoint
                    string usersUrl = GetUsersUrl(responseString);
                    if (!string.IsNullOrEmpty(usersUrl))
                    {
                        bool associateUsers = AssociateUsersToUploadedFile(usersUrl);
                        result = result && associateUsers;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogException(ex, ex.Message);
                throw ex;
            }
            return result;
        }

        /// <summary>
        /// Posts the file to updateUrl with the same form data and query parameters as a new
        /// upload, returning false when updateUrl is empty. The started time, title and scenario id
        /// come from the stored configuration from Parse, not from the settings argument. Result
        /// and error handling match UploadSsxFileToEcoHub.
        /// </summary>
        public static bool UpdateSsxFileInEcoHub(SimulationCourseConfiguration settings, string uploadFileName, string updateUrl)
        {
            bool result = false;
            try
            {
                if (string.IsNullOrEmpty(updateUrl))
                {
                    return result;
                }

                var fs = new FileStream(uploadFileName, FileMode.Open, FileAccess.Read);
                var data = new byte[fs.Length];
                fs.Read(data, 0, data.Length);
                fs.Close();

                // add form fields 
                var formData = new Dictionary<string, object>();
                formData.Add(Path.GetFileNameWithoutExtension(uploadFileName), new ZipUpload.FileParameter(data, Path.GetFileName(uploadFileName), "application/zip"));

                //Eco-Hub data that is returned on GET is inconsistent. This identifier makes it unique for each simulation run
                DateTime started = GetStartedDateTime(_ecoHubSettings);

                //Create update url with params passed in from eco-hub
                string uploadUrl = updateUrl +
                                   string.Format(@"&meta=%7B%22started%22%3A%22{0}%22%2C%22scenario_title%22%3A%22{1}%22%2C%22scenario_id%22%3A%22{2}%22%7D&tag={3}&group={4}&subSco={5}",
                                        started.ToString(),
                                        Uri.EscapeDataString(_ecoHubSettings.Scenario.title),
                                        _ecoHubSettings.Scenario.id,
                                        "ssx", "sv", _ecoHubSettings.Scenario.id);

                // make upload request 
                const string userAgent = "MSIE 11";
                var webResponse = ZipUpload.MultipartFormDataPost(uploadUrl, userAgent, formData);

                if (webResponse.StatusCode == HttpStatusCode.OK)
                {
                    result = true;
                }

                var responseReader = new StreamReader(webResponse.GetResponseStream());
                string responseString = responseReader.ReadToEnd();
                webResponse.Close();

                if (webResponse.StatusCode == HttpStatusCode.OK)
                {
                    //Associate users endpoint
                    string usersUrl = GetUsersUrl(responseString);
                    if (!string.IsNullOrEmpty(usersUrl))
                    {
                        bool associateUsers = AssociateUsersToUploadedFile(usersUrl);
                        result = result && associateUsers;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogException(ex, ex.Message);
                throw ex;
            }
            return result;
        }

        /// <summary>
        /// Posts pass/fail and elapsed time to a getdata endpoint derived from the upload URL and
        /// returns the server's data._timestamp, or 0 when it is absent. For
        /// h/blob/upload?access=abc&amp;sco=42 the endpoint becomes h/getdata/abc and the sco id is
        /// 42. A URL without &amp;sco= makes Substring get -1 and throw.
        /// </summary>
        public static long GetDataCallToEcoHub(bool passed, long sessionTime)
        {
            string endPointURL = _ecoHubSettings.UploadURL.Replace("blob/upload", "getdata");
            endPointURL = endPointURL.Replace("?access=", "/");
            endPointURL = endPointURL.Substring(0, endPointURL.LastIndexOf("&sco="));
            // Doubled braces are literal braces in string.Format. With id 42, passed true and 90
            // seconds the body is {"result_data":{ "42":{"_complete":1,"_score":1,"_elapsed":90},
            // "_score":1, "_complete":1, "_openScoId": "42","_elapsed":90,"_timestamp":T }}, where
            // T is the current Unix time.
            string postJson = "{{\"result_data\":{{ \"{0}\":{{\"_complete\":{1},\"_score\":{2},\"_elapsed\":{3}}}, \"_score\":{4}, \"_complete\":{5}, \"_openScoId\": \"{6}\",\"_elapsed\":{7},\"_timestamp\":{8} }}}}";
            string either_Lesson_or_scenario_id = string.Empty;
           
            if (_ecoHubSettings.UploadURL.LastIndexOf("sco=") > -1)
            {
                // The id is everything after the last sco=, so any parameters following it would
                // become part of the id.
                either_Lesson_or_scenario_id = _ecoHubSettings.UploadURL.Substring(_ecoHubSettings.UploadURL.LastIndexOf("sco=") + 4);
            }

            // The score and the completion flag both carry this single 1 or 0.
            int passedInt = passed == true ? 1 : 0;
         
            var start = DateTime.Now;
            var localTimeForTimeZone = start.ToLocalTime();
            var utc1970 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // DateTime.Now is already local, so ToLocalTime leaves it unchanged; converting to UTC
            // and subtracting 1970-01-01 UTC gives seconds since the Unix epoch, truncated to
            // whole seconds by the cast.
            TimeSpan span = localTimeForTimeZone.ToUniversalTime() - utc1970;
            double unixTime = span.TotalSeconds;
            long timestampLong = (long)unixTime;
            postJson = string.Format(postJson, either_Lesson_or_scenario_id, passedInt, passedInt, sessionTime, passedInt, passedInt, either_Lesson_or_scenario_id, sessionTime, timestampLong);
            //Create results data with params passed in from eco-hub
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(endPointURL);
            webRequest.ContentType = "application/json";
            webRequest.Method = "POST";

            //write request to stream and post
            using (StreamWriter requestWriter = new StreamWriter(webRequest.GetRequestStream()))
            {
                requestWriter.Write(postJson);
            }
            HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse();
            //Read response
            string responseString;
            using (StreamReader responseReader = new StreamReader(webResponse.GetResponseStream()))
            {
                responseString = responseReader.ReadToEnd();

            }
            long timestamp = 0L;
            JObject json = JObject.Parse(responseString);
            // A reply without a data object makes this line throw NullReferenceException, while a
            // missing _timestamp inside data leaves the result at 0.
            if (json["data"]["_timestamp"] != null)
            {
                timestamp = (long)json["data"]["_timestamp"];
            }
            return timestamp;
        }

        /// <summary>
        /// Posts the same body as GetDataCallToEcoHub to the updatedata endpoint, with the caller's
        /// timestamp in place of the current time. Returns true whenever no exception occurs; error
        /// statuses surface as a WebException from GetResponse, and the response body is read but
        /// not inspected.
        /// </summary>
        public static bool UpdateDataCallToEcoHub(bool passed, long sessionTime, long timestamp)
        {
            string endPointURL = _ecoHubSettings.UploadURL.Replace("blob/upload", "updatedata");
            endPointURL = endPointURL.Replace("?access=", "/");
            endPointURL = endPointURL.Substring(0, endPointURL.LastIndexOf("&sco="));
            string postJson = "{{\"result_data\":{{ \"{0}\":{{\"_complete\":{1},\"_score\":{2},\"_elapsed\":{3}}}, \"_score\":{4}, \"_complete\":{5}, \"_openScoId\": \"{6}\",\"_elapsed\":{7},\"_timestamp\":{8} }}}}";
            string either_Lesson_or_scenario_id = string.Empty;

            if (_ecoHubSettings.UploadURL.LastIndexOf("sco=") > -1)
            {
                either_Lesson_or_scenario_id = _ecoHubSettings.UploadURL.Substring(_ecoHubSettings.UploadURL.LastIndexOf("sco=") + 4);
            }

            int passedInt = passed == true ? 1 : 0;
            postJson = string.Format(postJson, either_Lesson_or_scenario_id, passedInt, passedInt, sessionTime, passedInt, passedInt, either_Lesson_or_scenario_id, sessionTime, timestamp);
            //Create results data with params passed in from eco-hub
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(endPointURL);
            webRequest.ContentType = "application/json";
            webRequest.Method = "POST";

            //write request to stream and post
            using (StreamWriter requestWriter = new StreamWriter(webRequest.GetRequestStream()))
            {
                requestWriter.Write(postJson);
            }

            HttpWebResponse webResponse = (HttpWebResponse) webRequest.GetResponse();
            //Read response
            using (StreamReader responseReader = new StreamReader(webResponse.GetResponseStream()))
            {
                responseReader.ReadToEnd();
            }
            return true;
        }

        /// <summary>
        /// Posts the selected users as a JSON array of id and name objects to the given endpoint
        /// and returns whether it answered 200. Values are inserted without JSON escaping, so a
        /// quote in an id or name changes the JSON. Empty or null endpoints return false after the
        /// body is built.
        /// </summary>
        public static bool UpdateAssociatedUsers(SimulationCourseConfiguration settings, string associateUsersEndpoint)
        {
            var associateUsers = new StringBuilder();

            associateUsers.Append("[");
            foreach (var user in settings.SelectedUsers)
            {
                associateUsers.Append("{");
                    associateUsers.Append(string.Format("\"id\":\"{0}\",\"name\":\"{1}\"", user.id, user.name));
                associateUsers.Append("},");

            }
            // Shortening by one removes the trailing comma after the last object; with no users it
            // removes the opening bracket, leaving only ].
            associateUsers.Length -= 1;
            associateUsers.Append("]");

            if (string.IsNullOrEmpty(associateUsersEndpoint))
            {
                return false;
            }

            var webRequest = (HttpWebRequest)WebRequest.Create(associateUsersEndpoint);
            webRequest.ContentType = "application/json";
            webRequest.Method = "POST";

            //write request to stream and post
            using (var requestWriter = new StreamWriter(webRequest.GetRequestStream()))
            {
                requestWriter.Write(associateUsers.ToString());
                requestWriter.Flush();
                requestWriter.Close();
            }

            var webResponse = (HttpWebResponse)webRequest.GetResponse();

            //Read response
            using (var responseReader = new StreamReader(webResponse.GetResponseStream()))
            {
                responseReader.ReadToEnd();
            }

            return (webResponse.StatusCode == HttpStatusCode.OK);
        }

        /// <summary>
        /// Fetches the course catalog JSON from CatalogURL with a 20-second timeout; failures are
        /// logged and rethrown, unlike GetEcoHubUsers, which ignores them.
        /// </summary>
        private static string GetExistingCatalogsForCourse(SimulationCourseConfiguration settings)
        {
            var catalogsForCourseEndpoint = settings.CatalogURL;
            string response = string.Empty;
            
            try
            {
                var request = WebRequest.Create(catalogsForCourseEndpoint) as HttpWebRequest;
                if (request != null)
                {
                    request.Method = "GET";
                    request.ServicePoint.Expect100Continue = false;
                    request.Timeout = 20000;
                    request.ContentType = "application/json";
                }

                var webResponse = (HttpWebResponse)request.GetResponse();
                var responseStream = webResponse.GetResponseStream();
                var streamReader = new StreamReader(responseStream);
                response = streamReader.ReadToEnd();
                webResponse.Close();
            }      
            catch (Exception ex)
            {
                Logger.Instance.LogException(ex, ex.Message);
                throw ex;
            }
            
            return response;
        }

        /// <summary>
        /// Returns the users property of the upload reply, or an empty string when it is absent; a
        /// reply that is not a JSON object makes JObject.Parse throw.
        /// </summary>
        private static string GetUsersUrl(string json)
        {
            string usersUrl = string.Empty;
            JObject obj = JObject.Parse(json);
            if (obj["users"] != null)
            {
                usersUrl = (string)obj["users"];
            }

            return usersUrl;
        }

        /// <summary>
        /// Posts the selected user ids, as a JSON array of strings such as ["a","b"], to the users
        /// URL from an upload reply. Returns true only when the reply body is exactly OK; an empty
        /// selection returns false without a request. Failures are logged and rethrown.
        /// </summary>
        private static bool AssociateUsersToUploadedFile(string usersUrl)
        {
            //Quotes for each string entry, separated by comma        
            var result = false;
            bool first = true;
            var jsonString = new StringBuilder();
            if (_ecoHubSettings.SelectedUsers.Count == 0)
            {
                return result;
            }

            jsonString.Append("[");
            foreach (SimulationCourseUser selectedUser in _ecoHubSettings.SelectedUsers)
            {
                // The first flag puts a comma only between entries, so no trailing comma needs
                // removing afterwards.
                if (first)
                {
                    first = false;
                }
                else
                {
                    jsonString.Append(",");
                }

                jsonString.Append("\"" + selectedUser.id + "\"");
            }
            jsonString.Append("]");

            try
            {
                var webRequest = (HttpWebRequest)WebRequest.Create(usersUrl);
                webRequest.ContentType = "application/json";
                webRequest.Method = "POST";

                //write request to stream and post
                using (var requestWriter = new StreamWriter(webRequest.GetRequestStream()))
                {
                    requestWriter.Write(jsonString);
                    requestWriter.Flush();
                    requestWriter.Close();
                }

                var webResponse = (HttpWebResponse) webRequest.GetResponse();

                //Verify successful response
                using (var responseReader = new StreamReader(webResponse.GetResponseStream()))
                {
                    string responseString = responseReader.ReadToEnd();
                    if (responseString == "OK")
                    {
                        result = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogException(ex, ex.Message);
                throw ex;
            }
            
            return result;
        }

        /// <summary>
        /// Returns the stored Started value converted to UTC; a Started of unspecified kind, such
        /// as the default from Parse, is treated as local time during the conversion.
        /// </summary>
        private static DateTime GetStartedDateTime(SimulationCourseConfiguration settings)
        {
            // The upload URL is split at the | after access=; any failure here is only logged, and
            // the returned value comes from Started alone.
            try
            {
                string strUploadUrl = settings.UploadURL.Substring(settings.UploadURL.IndexOf("access="));
                string[] splitUploadUrl = strUploadUrl.Split('|');
                //Timestamp in milliseconds
                string timestamp = splitUploadUrl[1];
                Convert.ToInt64(timestamp);
            }
            catch (Exception ex)
            {
                Logger.Instance.LogException(ex, ex.Message);
            }

            DateTime started = settings.Started.ToUniversalTime();

            return started;
        }
    }
}
