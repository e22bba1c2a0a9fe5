// Stand-in for LorreVik's relay server, for running and testing on one machine. It serves the
// endpoints that ApiService posts to on http://localhost:PORT/ and keeps everything in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace RelayServer
{
    public static class Program
    {
        public const int DefaultPort = 8080;

        private class Session
        {
            public string SessionId;
            public string RequesterId;
            public string RequesterName;
            public string TargetId;
            public string Status = "PENDING";
            public string TargetIp;
            public string TargetPort;
            public bool Remember;
        }

        private static readonly object Lock = new object();
        private static readonly Dictionary<string, string> IdByHwid = new Dictionary<string, string>();
        // Registered IDs and the "ip:port" each last reported.
        private static readonly Dictionary<string, string> AddressById = new Dictionary<string, string>();
        private static readonly Dictionary<string, Session> Sessions = new Dictionary<string, Session>();
        private static readonly Random Random = new Random();
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : DefaultPort;
            Start(port);
            Console.WriteLine($"Relay stand-in listening on http://localhost:{port}/");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Starts listening on http://localhost:PORT/ and serves requests on a background thread.
        /// </summary>
        public static HttpListener Start(int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        Serve(listener.GetContext());
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine(ex.Message);
                    }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void Serve(HttpListenerContext context)
        {
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            var form = HttpUtility.ParseQueryString(body);

            Dictionary<string, object> result;
            lock (Lock)
            {
                result = Handle(context.Request.Url.AbsolutePath, form);
            }

            byte[] bytes = Encoding.UTF8.GetBytes(Serializer.Serialize(result));
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static Dictionary<string, object> Handle(string path, System.Collections.Specialized.NameValueCollection form)
        {
            switch (path)
            {
                case "/register.php":
                {
                    string hwid = form["hwid"];
                    if (string.IsNullOrWhiteSpace(hwid)) return Error("HWID wajib diisi.");
                    if (!IdByHwid.TryGetValue(hwid, out string mungId))
                    {
                        do
                        {
                            mungId = Random.Next(100000000, 1000000000).ToString();
                        } while (AddressById.ContainsKey(mungId));
                        IdByHwid[hwid] = mungId;
                    }
                    AddressById[mungId] = $"{form["local_ip"]}:{form["listen_port"]}";
                    return Success("mung_id", mungId);
                }
                case "/heartbeat.php":
                {
                    string mungId = Clean(form["mung_id"]);
                    if (!AddressById.ContainsKey(mungId)) return Error("ID perangkat tidak terdaftar.");
                    AddressById[mungId] = $"{form["local_ip"]}:{form["listen_port"]}";
                    foreach (var session in Sessions.Values)
                    {
                        if (session.TargetId == mungId && session.Status == "PENDING")
                        {
                            var pending = Success("has_pending_request", true);
                            pending["session_id"] = session.SessionId;
                            pending["requester_mung_id"] = session.RequesterId;
                            pending["requester_name"] = session.RequesterName;
                            return pending;
                        }
                    }
                    return Success("has_pending_request", false);
                }
                case "/connect.php":
                {
                    string targetId = Clean(form["target_mung_id"]);
                    if (!AddressById.ContainsKey(targetId)) return Error("ID target tidak ditemukan atau belum terdaftar.");
                    var session = new Session
                    {
                        SessionId = Guid.NewGuid().ToString("N"),
                        RequesterId = Clean(form["requester_mung_id"]),
                        RequesterName = form["requester_name"],
                        TargetId = targetId
                    };
                    Sessions[session.SessionId] = session;
                    return Success("session_id", session.SessionId);
                }
                case "/respond_connect.php":
                {
                    if (!Sessions.TryGetValue(form["session_id"] ?? "", out Session session)) return Error("Sesi tidak ditemukan.");
                    string action = form["action"];
                    if (action != "APPROVED" && action != "REJECTED") return Error("Aksi tidak valid.");
                    session.Status = action;
                    session.TargetIp = form["target_ip"];
                    session.TargetPort = form["target_port"];
                    session.Remember = form["remember"] == "1";
                    return Success("session_status", session.Status);
                }
                case "/check_status.php":
                {
                    if (!Sessions.TryGetValue(form["session_id"] ?? "", out Session session)) return Error("Sesi tidak ditemukan.");
                    var status = Success("session_status", session.Status);
                    if (session.Status == "APPROVED")
                    {
                        status["target_ip"] = session.TargetIp;
                        status["target_port"] = session.TargetPort;
                    }
                    return status;
                }
                default:
                    return Error("Endpoint tidak dikenal.");
            }
        }

        private static string Clean(string id)
        {
            return (id ?? "").Replace(" ", "").Trim();
        }

        private static Dictionary<string, object> Success(string key, object value)
        {
            return new Dictionary<string, object> { { "status", "success" }, { key, value } };
        }

        private static Dictionary<string, object> Error(string message)
        {
            return new Dictionary<string, object> { { "status", "error" }, { "message", message } };
        }
    }
}
