/*
 * Reads the site's appSettings once, in the static constructor that runs on first use of the
 * class, into static properties that stay settable afterwards. Relative paths are resolved against
 * the application's base directory. WorkingDirectory instead queries the unit of work's server
 * configuration on every call.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using Dramevan.Repositories.Interfaces;

namespace Dramevan.Web.Helpers
{
    /// <summary>
    /// The site's settings, read once from Web.config's appSettings; relative paths are taken
    /// from the site's folder.
    /// </summary>
    public static class SiteConfiguration
    {
        static SiteConfiguration()
        {
            // Any letter case of "true" turns it on; a missing or different value leaves it false.
            IsSimViewer = string.Equals(Setting("isSimViewer"), "true", StringComparison.OrdinalIgnoreCase);
            StoreFile = SitePath(Setting("storeFile"));
            AvsDevices = Setting("avsDevices");
            // A missing setting counts as 0, but text that is not a whole number makes long.Parse
            // throw, and the class then fails to initialize.
            MinimumFreeDiskSpaceMB = long.Parse(Setting("minimumFreeDiskSpaceMB") ?? "0");
            CprCardDataFolder = SitePath(Setting("cprCardDataFolder"));
        }

        public static bool IsSimViewer { get; set; }
        public static string StoreFile { get; set; }
        public static string AvsDevices { get; set; }
        public static long MinimumFreeDiskSpaceMB { get; set; }
        public static string CprCardDataFolder { get; set; }

        /// <summary>
        /// The server config's working directory, else the pathToSaveFiles setting.
        /// </summary>
        public static string WorkingDirectory(IUnitOfWork unitOfWork)
        {
            var server = unitOfWork.ServerConfig.Get().FirstOrDefault();
            return SitePath(server != null && !string.IsNullOrEmpty(server.WorkingDirectory)
                ? server.WorkingDirectory
                : Setting("pathToSaveFiles"));
        }

        private static string Setting(string name)
        {
            return ConfigurationManager.AppSettings[name];
        }

        private static string SitePath(string path)
        {
            // Path.Combine keeps an absolute path unchanged, so "D:\store" stays as it is, while
            // "data\store.xml" is placed under the base directory; a missing setting stays null.
            return path == null ? null : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
        }
    }
}
