/*
 * Holds every entity list of the program in one object that Json.NET fills from the store file and
 * writes back whole. Current loads it lazily under a static lock, so all callers share one
 * instance. Repositories lock on that instance, and Save takes the same lock while it serializes.
 */
using System.Collections.Generic;
using Dramevan.Poco;
using Dramevan.Web.Helpers;
using Newtonsoft.Json;

namespace Dramevan.Repositories
{
    /// <summary>
    /// The program's entities, kept in one JSON file (the storeFile setting): loaded once per
    /// process, shared by every unit of work and written by Save.
    /// </summary>
    public class JsonStore
    {
        /// <summary>
        /// Guards only the first load. A read that throws leaves _current null, so the next access
        /// tries again.
        /// </summary>
        private static readonly object _syncLoad = new object();
        private static JsonStore _current;
        /// <summary>
        /// Private, so Json.NET neither writes nor reads it; Current sets it after loading.
        /// </summary>
        private string _path;

        public JsonStore()
        {
            Simulations = new List<Simulation>();
            ParticipantRoles = new List<ParticipantRole>();
            ServerConfigs = new List<ServerConfig>();
            SelectedLayouts = new List<SelectedLayout>();
        }

        public static JsonStore Current
        {
            get
            {
                lock (_syncLoad)
                {
                    if (_current == null)
                    {
                        string path = SiteConfiguration.StoreFile;
                        // A list missing from the file stays empty, as the constructor made it.
                        _current = JsonConvert.DeserializeObject<JsonStore>(System.IO.File.ReadAllText(path));
                        _current._path = path;
                    }
                    return _current;
                }
            }
        }

        public List<Simulation> Simulations { get; set; }
        public List<ParticipantRole> ParticipantRoles { get; set; }
        public List<ServerConfig> ServerConfigs { get; set; }
        public List<SelectedLayout> SelectedLayouts { get; set; }

        public void Save()
        {
            // This is the lock the repositories take, so no list changes while it is serialized.
            lock (this)
            {
                System.IO.File.WriteAllText(_path, JsonConvert.SerializeObject(this, Formatting.Indented));
            }
        }
    }
}
