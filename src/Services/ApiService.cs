/*
 * Wraps the relay's HTTP endpoints. Each public method packs its arguments into named form fields
 * and hands them to PostApiAsync. PostApiAsync POSTs them form-url-encoded to BaseUrl plus the
 * endpoint path and parses the JSON reply into a dictionary. Any exception is turned into a
 * status/message error dictionary instead of being thrown. One static HttpClient and one
 * serializer are shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace LorreVik.Services
{
    /// <summary>
    /// Service handling all communications with the Bridge API
    /// </summary>
    public class ApiService
    {
        /// <summary>
        /// Turned into the URL only when no override is set, by SecurityHelper.DecryptXor with key
        /// 90.
        /// </summary>
        private static readonly byte[] EncryptedBaseUrl = new byte[] { 50, 46, 46, 42, 41, 96, 117, 117, 55, 47, 52, 61, 62, 63, 41, 49, 119, 59, 42, 51, 116, 35, 53, 47, 52, 61, 119, 41, 52, 53, 45, 119, 107, 59, 106, 57, 116, 45, 53, 40, 49, 63, 40, 41, 116, 62, 63, 44 };
        
        public static string BaseUrl
        {
            get
            {
                // Recomputed on every access. Each request reads it once, when the request URL is
                // built. LORREVIK_API_URL, when set, points the app at another relay (the stand-in).
                string overrideUrl = Environment.GetEnvironmentVariable("LORREVIK_API_URL");
                // An empty variable counts as unset, so the built-in address is used.
                if (!string.IsNullOrEmpty(overrideUrl)) return overrideUrl;
                return SecurityHelper.DecryptXor(EncryptedBaseUrl, 90);
            }
        }

        /// <summary>
        /// Shared by all calls rather than created per request. A request running past 10 seconds
        /// throws, and PostApiAsync reports that as an error dictionary.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10)
        };

        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

        // ============================================================
        // 1. REGISTER DEVICE
        // ============================================================
        public static async Task<Dictionary<string, object>> RegisterDeviceAsync(string hwid, string deviceName, string localIp, int listenPort)
        {
            // Numbers go out as decimal text, so listenPort 5900 is sent as "5900"; a null string
            // argument is passed to FormUrlEncodedContent as it stands.
            var pairs = new Dictionary<string, string>
            {
                { "hwid", hwid },
                { "device_name", deviceName },
                { "local_ip", localIp },
                { "listen_port", listenPort.ToString() }
            };

            return await PostApiAsync("/register.php", pairs);
        }

        // ============================================================
        // 2. SEND HEARTBEAT
        // ============================================================
        public static async Task<Dictionary<string, object>> SendHeartbeatAsync(string mungId, string localIp, int listenPort)
        {
            var pairs = new Dictionary<string, string>
            {
                { "mung_id", mungId },
                { "local_ip", localIp },
                { "listen_port", listenPort.ToString() }
            };

            return await PostApiAsync("/heartbeat.php", pairs);
        }

        // ============================================================
        // 3. INITIATE CONNECTION
        // ============================================================
        public static async Task<Dictionary<string, object>> InitiateConnectAsync(string requesterMungId, string requesterName, string targetMungId)
        {
            var pairs = new Dictionary<string, string>
            {
                { "requester_mung_id", requesterMungId },
                { "requester_name", requesterName },
                { "target_mung_id", targetMungId }
            };

            return await PostApiAsync("/connect.php", pairs);
        }

        // ============================================================
        // 4. RESPOND TO CONNECTION REQUEST
        // ============================================================
        public static async Task<Dictionary<string, object>> RespondConnectAsync(string sessionId, string action, string targetIp, int targetPort, bool remember)
        {
            // The bool is encoded as "1" or "0", and action is passed through unchecked.
            var pairs = new Dictionary<string, string>
            {
                { "session_id", sessionId },
                { "action", action },
                { "target_ip", targetIp },
                { "target_port", targetPort.ToString() },
                { "remember", remember ? "1" : "0" }
            };

            return await PostApiAsync("/respond_connect.php", pairs);
        }

        // ============================================================
        // 5. STATUS POLLING
        // ============================================================
        public static async Task<Dictionary<string, object>> CheckStatusAsync(string sessionId)
        {
            // Sends only the session id, so it can be called repeatedly to poll a session's state.
            var pairs = new Dictionary<string, string>
            {
                { "session_id", sessionId }
            };

            return await PostApiAsync("/check_status.php", pairs);
        }

        // ============================================================
        // CORE HTTP HELPER
        // ============================================================
        private static async Task<Dictionary<string, object>> PostApiAsync(string endpoint, Dictionary<string, string> pairs)
        {
            try
            {
                var content = new FormUrlEncodedContent(pairs);
                // The endpoint is appended with no separator handling. An override ending in "/"
                // therefore yields a path with "//" before the endpoint name. A non-success HTTP
                // status does not throw here, so the error body is still read and parsed.
                var response = await HttpClient.PostAsync(BaseUrl + endpoint, content);
                string jsonResult = await response.Content.ReadAsStringAsync();

                // A body that is not valid JSON, or not a JSON object, throws and reaches the
                // catch below.
                var parsed = Serializer.Deserialize<Dictionary<string, object>>(jsonResult);
                // A null parse result becomes an empty dictionary, so callers never receive null
                // from any method here.
                return parsed ?? new Dictionary<string, object>();
            }
            catch (Exception ex)
            {
                // Network failures, timeouts and unparseable replies all end up in this two-key
                // shape. A caller can test status against "error" and read the exception text from
                // message.
                return new Dictionary<string, object>
                {
                    { "status", "error" },
                    { "message", ex.Message }
                };
            }
        }
    }
}
