using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Dramevan.Web.Helpers.Zip
{
    /// <summary>
    /// The .ssx (a zip of a session's files) and the .scx inside it; entries keep the files' paths
    /// relative to the session folder, with '/'.
    /// </summary>
    public class ZipHandler
    {
        public static List<string> GetFilenames(string zipPath)
        {
            using (ZipArchive zip = ZipFile.OpenRead(zipPath))
            {
                return FileNames(zip);
            }
        }

        public static List<string> GetFilenamesFromScxStream(Stream scx)
        {
            using (var zip = new ZipArchive(scx, ZipArchiveMode.Read))
            {
                return FileNames(zip);
            }
        }

        /// <summary>
        /// Adds every file of the folder to the zip, made when missing, replacing an entry of the
        /// same path; the zip's change date (its file time) becomes newDate.
        /// </summary>
        public static void CreateOrUpdateZipWithFolder(string zipPath, string folderPath, DateTime changeDate, DateTime newDate, bool addingToExisting)
        {
            using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Update))
            {
                AddFolder(zip, folderPath);
            }
            File.SetLastWriteTime(zipPath, newDate);
        }

        public static void ExtractZipFile(string zipPath, string folderPath)
        {
            ZipFile.ExtractToDirectory(zipPath, folderPath);
        }

        public void ZipSimulation(string zipPath, string folderPath)
        {
            using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                AddFolder(zip, folderPath);
            }
        }

        private static List<string> FileNames(ZipArchive zip)
        {
            return zip.Entries.Where(entry => entry.Name.Length > 0).Select(entry => entry.FullName).ToList();
        }

        private static void AddFolder(ZipArchive zip, string folderPath)
        {
            if (!Directory.Exists(folderPath))
            {
                return;
            }
            foreach (string file in Directory.GetFiles(folderPath, "*", SearchOption.AllDirectories))
            {
                string entryName = file.Substring(folderPath.TrimEnd(Path.DirectorySeparatorChar).Length + 1).Replace('\\', '/');
                if (zip.Mode == ZipArchiveMode.Update)
                {
                    zip.Entries.Where(entry => string.Equals(entry.FullName, entryName, StringComparison.OrdinalIgnoreCase)).ToList().ForEach(entry => entry.Delete());
                }
                zip.CreateEntryFromFile(file, entryName);
            }
        }
    }
}
