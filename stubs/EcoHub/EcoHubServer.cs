// Stand-in for the EcoHub server, which can't be had here: a small HTTP server on 127.0.0.1 that
// serves what the program's EcoHubHelper calls. It keeps what is uploaded in memory:
//   GET  /catalog                   the uploads, as {"catalog":{key:{meta,tag,group,read,update,delete}}}
//   POST /blob/upload?meta&tag&group  a JSON body, or a multipart file; answers {"users": link}
//   POST /blob/update?key=K&meta...   replaces upload K; answers {"users": link}
//   POST /users/K                   a JSON array of user ids associated with upload K; answers OK
//   GET  /read?key=K, DELETE /delete?key=K   upload K's data; removes upload K
//   GET  /users                     the course users: users.json beside the program
//   POST /getdata/T, /updatedata/T  the result data of access T: getdata answers what is held
//                                   (else what was posted), updatedata keeps what was posted
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace EcoHub
{
    public class EcoHubServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, Upload> _uploads = new Dictionary<string, Upload>();
        private readonly Dictionary<string, JToken> _results = new Dictionary<string, JToken>();
        private readonly string _usersFile;

        public EcoHubServer(int port, string usersFile)
        {
            BaseUrl = "http://127.0.0.1:" + port + "/";
            _usersFile = usersFile;
            _listener.Prefixes.Add(BaseUrl);
        }

        public string BaseUrl { get; private set; }

        public IEnumerable<Upload> Uploads
        {
            get { lock (_uploads) { return _uploads.Values.ToList(); } }
        }

        public static void Main(string[] args)
        {
            var server = new EcoHubServer(int.Parse(args[0]), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "users.json"));
            server.Start();
            Console.WriteLine("EcoHub stand-in: " + server.BaseUrl);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = _listener.GetContext();
                    }
                    catch (HttpListenerException)
                    {
                        return;
                    }
                    ThreadPool.QueueUserWorkItem(state => Serve(context));
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Serve(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string[] path = request.Url.AbsolutePath.Trim('/').Split('/');
            byte[] body = ReadBody(request);
            string reply;
            lock (_uploads)
            {
                switch (path[0])
                {
                    case "catalog":
                        var catalog = new JObject();
                        foreach (Upload upload in _uploads.Values)
                        {
                            catalog[upload.Key] = new JObject
                            {
                                { "meta", upload.Meta }, { "tag", upload.Tag }, { "group", upload.Group },
                                { "read", BaseUrl + "read?key=" + upload.Key },
                                { "update", BaseUrl + "blob/update?key=" + upload.Key },
                                { "delete", BaseUrl + "delete?key=" + upload.Key }
                            };
                        }
                        reply = new JObject { { "catalog", catalog } }.ToString();
                        break;
                    case "blob":
                        Upload item = path[1] == "update" ? _uploads[request.QueryString["key"]] : new Upload { Key = Guid.NewGuid().ToString("N") };
                        item.Meta = request.QueryString["meta"];
                        item.Tag = request.QueryString["tag"];
                        item.Group = request.QueryString["group"];
                        item.Data = request.ContentType.StartsWith("multipart/form-data") ? FilePart(body, request.ContentType) : body;
                        _uploads[item.Key] = item;
                        reply = new JObject { { "users", BaseUrl + "users/" + item.Key } }.ToString();
                        break;
                    case "users":
                        if (path.Length > 1)
                        {
                            _uploads[path[1]].Users = JArray.Parse(Encoding.UTF8.GetString(body)).Select(id => (string)id).ToList();
                            reply = "OK";
                        }
                        else
                        {
                            reply = File.ReadAllText(_usersFile);
                        }
                        break;
                    case "read":
                        Respond(context, _uploads[request.QueryString["key"]].Data);
                        return;
                    case "delete":
                        _uploads.Remove(request.QueryString["key"]);
                        reply = "OK";
                        break;
                    case "getdata":
                    case "updatedata":
                        JToken posted = JObject.Parse(Encoding.UTF8.GetString(body))["result_data"];
                        if (path[0] == "updatedata" || !_results.ContainsKey(path[1]))
                        {
                            _results[path[1]] = posted;
                        }
                        reply = new JObject { { "data", _results[path[1]] } }.ToString();
                        break;
                    default:
                        context.Response.StatusCode = 404;
                        reply = "No such EcoHub endpoint: " + request.Url.AbsolutePath;
                        break;
                }
            }
            Respond(context, Encoding.UTF8.GetBytes(reply));
        }

        private static byte[] ReadBody(HttpListenerRequest request)
        {
            var body = new MemoryStream();
            request.InputStream.CopyTo(body);
            return body.ToArray();
        }

        // The bytes of the first part of a multipart/form-data body.
        private static byte[] FilePart(byte[] body, string contentType)
        {
            string boundary = "--" + contentType.Substring(contentType.IndexOf("boundary=") + "boundary=".Length);
            string text = Encoding.GetEncoding("iso-8859-1").GetString(body);
            int start = text.IndexOf("\r\n\r\n", text.IndexOf(boundary)) + 4;
            int end = text.IndexOf("\r\n" + boundary, start);
            return body.Skip(start).Take(end - start).ToArray();
        }

        private static void Respond(HttpListenerContext context, byte[] reply)
        {
            context.Response.ContentLength64 = reply.Length;
            context.Response.OutputStream.Write(reply, 0, reply.Length);
            context.Response.Close();
        }

        public class Upload
        {
            public string Key { get; set; }
            public string Meta { get; set; }
            public string Tag { get; set; }
            public string Group { get; set; }
            public byte[] Data { get; set; }
            public List<string> Users { get; set; }
        }
    }
}
