/*
 * Splits an uploaded multipart body into file parts by reading the whole body into memory and
 * scanning it as Latin-1 text for the boundary line. Parts without a filename in their headers are
 * skipped. Success tells whether at least one file was found.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Dramevan.Web.Helpers
{
    /// <summary>
    /// The files of a multipart/form-data body; the boundary is the body's first line.
    /// </summary>
    public class MultipartParser
    {
        public MultipartParser(Stream stream)
        {
            Content = new List<FilePart>();
            var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            byte[] body = buffer.ToArray();
            // Latin-1 keeps one char per byte, so positions in the text are positions in the body.
            string text = Encoding.GetEncoding("iso-8859-1").GetString(body);

            int firstLineEnd = text.IndexOf("\r\n");
            // Without a leading boundary line nothing is parsed and Success stays false.
            if (!text.StartsWith("--") || firstLineEnd < 0)
            {
                return;
            }
            // Each later boundary follows the previous part's CRLF. For example, a first line of
            // "--b" gives the delimiter "\r\n--b", so that CRLF is not part of the content.
            string delimiter = "\r\n" + text.Substring(0, firstLineEnd);
            int partStart = firstLineEnd + 2;
            int partEnd;
            while ((partEnd = text.IndexOf(delimiter, partStart)) >= 0)
            {
                int headersEnd = text.IndexOf("\r\n\r\n", partStart);
                Match fileName = Regex.Match(text.Substring(partStart, headersEnd - partStart), "filename=\"([^\"]*)\"");
                if (fileName.Success)
                {
                    int contentStart = headersEnd + 4;
                    // Content runs from after the blank line up to the delimiter. Content starting
                    // at 10 with the delimiter at 12 gives 2 bytes.
                    var contents = new byte[partEnd - contentStart];
                    System.Array.Copy(body, contentStart, contents, 0, contents.Length);
                    Content.Add(new FilePart { FileName = fileName.Groups[1].Value, FileContents = contents });
                }
                // Skips the delimiter and the CRLF after it. After the closing "--b--" no
                // delimiter follows, which ends the loop.
                partStart = partEnd + delimiter.Length + 2;
            }
            Success = Content.Count > 0;
        }

        public bool Success { get; private set; }
        public List<FilePart> Content { get; private set; }

        public class FilePart
        {
            public string FileName { get; set; }
            public byte[] FileContents { get; set; }
        }
    }
}
