using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Dramevan.Web.Helpers.Zip
{
    /// <summary>
    /// The scenario (.scx, or a Themes .thx), a zip of the scenario's files.
    /// </summary>
    public static class ScxHandler
    {
        /// <summary>
        /// The scenario's file of that name. Scenario.xml is kept as Scenario.xml.cy8, under the
        /// scenario's own protection: it is handed on as it is, for the viewer to read.
        /// </summary>
        public static Stream GetFileFromSCX(Stream scx, string orgPath)
        {
            using (var zip = new ZipArchive(scx, ZipArchiveMode.Read))
            {
                ZipArchiveEntry entry =
                    zip.Entries.FirstOrDefault(e => Matches(e, orgPath)) ??
                    zip.Entries.FirstOrDefault(e => Matches(e, orgPath + ".cy8"));
                if (entry == null)
                {
                    throw new FileNotFoundException("The scenario has no file " + orgPath);
                }
                var result = new MemoryStream();
                using (Stream stream = entry.Open())
                {
                    stream.CopyTo(result);
                }
                result.Position = 0;
                return result;
            }
        }

        private static bool Matches(ZipArchiveEntry entry, string name)
        {
            return string.Equals(entry.FullName, name, StringComparison.OrdinalIgnoreCase)
                   || string.Equals(entry.Name, name, StringComparison.OrdinalIgnoreCase);
        }
    }
}
