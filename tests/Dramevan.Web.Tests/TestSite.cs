/*
 * Shared base for the web tests. Its static constructor runs once and places the store file and a
 * Sessions working directory under a unique temporary Root, and it also sets the device list. Each
 * instance then restores server mode, zeroes the free-disk minimum and shuts down the container's
 * ISimulationManager before its test runs. Helpers build multipart bodies, read streams, split off
 * the change-date trailer and capture web faults. Test parallelization is disabled for the
 * assembly because these settings are static and shared by all tests.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel.Web;
using System.Text;
using Dramevan.Web.Helpers;
using Dramevan.Web.JsonModel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dramevan.Web.Tests
{
    /// <summary>
    /// The site as the tests run it: the store and the sessions in a temporary folder, the
    /// devices of Web.config, server mode unless a test sets .ssx mode.
    /// </summary>
    public abstract class TestSite
    {
        /// <summary>
        /// A fresh GUID for each run keeps its files apart from those of earlier runs.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "dramevan-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string Sessions = Path.Combine(Root, "Sessions");
        public static readonly DateTime Min = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
        public static readonly DateTime Monday = new DateTime(2026, 12, 14, 10, 0, 0, DateTimeKind.Utc);

        static TestSite()
        {
            Directory.CreateDirectory(Root);
            SiteConfiguration.StoreFile = Path.Combine(Root, "store.json");
            // The store holds one server config whose WorkingDirectory is Sessions, so server-mode
            // sessions land under Root.
            File.WriteAllText(SiteConfiguration.StoreFile, "{\"ServerConfigs\":[{\"WorkingDirectory\":\"" + Sessions + "\"}]}");
            SiteConfiguration.AvsDevices = "1=Room camera;2=Patient camera";
        }

        protected TestSite()
        {
            SiteConfiguration.IsSimViewer = false;
            SiteConfiguration.MinimumFreeDiskSpaceMB = 0;
            // The manager is shut down and its SsxFile cleared, so the previous test's archive or
            // session does not carry over.
            var manager = (ISimulationManager)Bootstrapper.Container.Resolve(typeof(ISimulationManager), null);
            manager.Shutdown();
            manager.SsxFile = null;
        }

        public static Stream Multipart(params string[] namesAndContents)
        {
            var body = new StringBuilder();
            for (int i = 0; i < namesAndContents.Length; i += 2)
            {
                body.Append("--XyZ\r\nContent-Disposition: form-data; name=\"file\"; filename=\"" + namesAndContents[i] + "\"\r\n")
                    .Append("Content-Type: application/octet-stream\r\n\r\n" + namesAndContents[i + 1] + "\r\n");
            }
            // All parts share the boundary XyZ and the field name file, and ISO-8859-1 gives one
            // byte per character. For example, ("a.txt", "x") yields one part followed by the
            // closing --XyZ--.
            return new MemoryStream(Encoding.GetEncoding("iso-8859-1").GetBytes(body + "--XyZ--\r\n"));
        }

        public static string Text(Stream stream)
        {
            return new StreamReader(stream).ReadToEnd();
        }

        /// <summary>
        /// The file's text without the change-date trailer, and that date.
        /// </summary>
        public static Tuple<string, DateTime> Split(Stream stream)
        {
            string text = Text(stream);
            int length = SimulationFileStreamHelper.TrailerFormat.Length;
            // The trailer is the last TrailerFormat.Length characters. If that length were 20, a
            // 120-character text would give 100 characters of content and a date parsed from the
            // rest, converted to UTC.
            return Tuple.Create(text.Substring(0, text.Length - length),
                DateTime.Parse(text.Substring(text.Length - length)).ToUniversalTime());
        }

        public static WebFaultException<WebFaultExceptionMessage> Fault(Action action)
        {
            // The caught exception is returned so tests can check its status code and detail.
            return Assert.Throws<WebFaultException<WebFaultExceptionMessage>>(action);
        }
    }
}
