/*
 * Builds a complete multipart/form-data body in memory from FileParameter values, then posts it in
 * one request and returns the server's response, which the caller owns and should dispose.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Dramevan.Web.Helpers.Zip
{
    /// <summary>
    /// Posts files as multipart/form-data.
    /// </summary>
    public static class ZipUpload
    {
        public class FileParameter
        {
            public FileParameter(byte[] file, string fileName, string contentType)
            {
                File = file;
                FileName = fileName;
                ContentType = contentType;
            }

            public byte[] File { get; private set; }
            public string FileName { get; private set; }
            public string ContentType { get; private set; }
        }

        public static HttpWebResponse MultipartFormDataPost(string postUrl, string userAgent, Dictionary<string, object> postParameters)
        {
            // Ten dashes followed by the 32 hex digits of a new Guid, so the boundary is unlikely
            // to appear inside the file bytes.
            string boundary = "----------" + System.Guid.NewGuid().ToString("N");
            var body = new MemoryStream();
            foreach (var parameter in postParameters)
            {
                // Every value must be a FileParameter; any other type throws InvalidCastException
                // before anything is sent.
                var file = (FileParameter)parameter.Value;
                Write(body, string.Format("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"; filename=\"{2}\"\r\nContent-Type: {3}\r\n\r\n",
                    boundary, parameter.Key, file.FileName, file.ContentType));
                body.Write(file.File, 0, file.File.Length);
                Write(body, "\r\n");
            }
            // The closing boundary ends with two extra dashes, which marks the end of the body.
            Write(body, "--" + boundary + "--\r\n");

            var request = (HttpWebRequest)WebRequest.Create(postUrl);
            request.Method = "POST";
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            request.UserAgent = userAgent;
            // The body is buffered first so that its exact length can be declared.
            request.ContentLength = body.Length;
            using (Stream requestStream = request.GetRequestStream())
            {
                body.WriteTo(requestStream);
            }
            // GetResponse throws WebException for an error status instead of returning the
            // response.
            return (HttpWebResponse)request.GetResponse();
        }

        private static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
