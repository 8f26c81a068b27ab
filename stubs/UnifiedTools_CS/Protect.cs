// Stand-in for the file protection of the maker's UnifiedTools_CS library, which can't be had
// here. The XML files of a session name people, so they are the ones kept protected: encrypted
// with AES under the program's own key and stored under their name plus ".cy9".
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace UnifiedTools_CS
{
    public static class Protect
    {
        private const string ProtectedExtension = ".cy9";

        private static readonly byte[] Key = new Rfc2898DeriveBytes(
            "Dramevan debrief simulation files", Encoding.UTF8.GetBytes("Dramevan.Web.Protect"), 1000).GetBytes(32);

        public static bool ShouldEncrypt(string fileName)
        {
            return GetUnprotectedFileName(fileName).EndsWith(".xml", StringComparison.OrdinalIgnoreCase);
        }

        public static string GetProtectedFileName(string fileName)
        {
            return ShouldEncrypt(fileName) && !IsProtected(fileName) ? fileName + ProtectedExtension : fileName;
        }

        public static string GetUnprotectedFileName(string fileName)
        {
            return IsProtected(fileName) ? fileName.Substring(0, fileName.Length - ProtectedExtension.Length) : fileName;
        }

        /// <summary>
        /// What write puts into the stream it is given, encrypted when asked, from position 0.
        /// </summary>
        public static Stream WriteSimulationFile(bool encrypt, Action<Stream> write)
        {
            var plain = new MemoryStream();
            write(plain);
            return new MemoryStream(encrypt ? Encrypt(plain.ToArray()) : plain.ToArray());
        }

        public static Stream ReadSimulationFileFromFile(string path)
        {
            return Read(path, File.ReadAllBytes(path));
        }

        /// <summary>
        /// The entry at orgPath, or else the first whose file name is orgPath's, either with or
        /// without ".cy9"; decrypted when protected.
        /// </summary>
        public static Stream ReadSimulationFileFromZip(string zipPath, string orgPath)
        {
            using (ZipArchive zip = ZipFile.OpenRead(zipPath))
            {
                string wanted = GetUnprotectedFileName(orgPath.Replace('\\', '/'));
                ZipArchiveEntry entry =
                    zip.Entries.FirstOrDefault(e => Matches(e.FullName, wanted)) ??
                    zip.Entries.FirstOrDefault(e => Matches(Path.GetFileName(e.FullName), Path.GetFileName(wanted)));
                if (entry == null)
                {
                    throw new FileNotFoundException("No file " + orgPath + " in " + zipPath);
                }
                using (Stream stream = entry.Open())
                {
                    var bytes = new MemoryStream();
                    stream.CopyTo(bytes);
                    return Read(entry.FullName, bytes.ToArray());
                }
            }
        }

        private static bool IsProtected(string fileName)
        {
            return fileName.EndsWith(ProtectedExtension, StringComparison.OrdinalIgnoreCase);
        }

        private static bool Matches(string entryName, string unprotectedName)
        {
            return string.Equals(GetUnprotectedFileName(entryName.Replace('\\', '/')), unprotectedName, StringComparison.OrdinalIgnoreCase);
        }

        private static Stream Read(string name, byte[] bytes)
        {
            return new MemoryStream(IsProtected(name) ? Decrypt(bytes) : bytes);
        }

        // The random IV comes first, then the cipher text.
        private static byte[] Encrypt(byte[] plain)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = Key;
                aes.GenerateIV();
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    byte[] cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                    return aes.IV.Concat(cipher).ToArray();
                }
            }
        }

        private static byte[] Decrypt(byte[] data)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = Key;
                aes.IV = data.Take(16).ToArray();
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    return decryptor.TransformFinalBlock(data, 16, data.Length - 16);
                }
            }
        }
    }
}
