using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Dramevan.Web.Helpers
{
    public static class SimulationFileStreamHelper
    {
        /// <summary>
        /// The trailer's form: the change date in UTC as "yyyy-MM-ddTHH:mm:ss.fffZ", 24 ASCII bytes.
        /// </summary>
        public const string TrailerFormat = "yyyy-MM-ddTHH:mm:ss.fffZ";

        /// <summary>
        /// The stream's bytes (none for no stream) followed by the change date as a fixed trailer
        /// of TrailerFormat, which a client splits off as the last 24 bytes.
        /// </summary>
        public static Stream AppendStreamMetadata(Stream stream, DateTime changeDate)
        {
            var result = new MemoryStream();
            if (stream != null)
            {
                stream.CopyTo(result);
            }
            byte[] trailer = Encoding.ASCII.GetBytes(changeDate.ToUniversalTime().ToString(TrailerFormat, CultureInfo.InvariantCulture));
            result.Write(trailer, 0, trailer.Length);
            result.Position = 0;
            return result;
        }
    }
}
