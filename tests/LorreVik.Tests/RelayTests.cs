using System;
using System.Threading.Tasks;
using LorreVik.Services;
using Xunit;

namespace LorreVik.Tests
{
    public class RelayTests
    {
        private static async Task<string> RegisterAsync(string hwid, string name)
        {
            var response = await ApiService.RegisterDeviceAsync(hwid, name, "127.0.0.1", 45456);
            Assert.Equal("success", response["status"]);
            return response["mung_id"].ToString();
        }

        [Fact]
        public async Task ApprovedRequestReachesRequesterAndOpensP2PSessionWithoutAsking()
        {
            TestRelay.EnsureStarted();
            string hwidB = Guid.NewGuid().ToString("N");
            string idA = await RegisterAsync(Guid.NewGuid().ToString("N"), "PC A");
            string idB = await RegisterAsync(hwidB, "PC B");
            Assert.Equal(idB, await RegisterAsync(hwidB, "PC B"));
            Assert.Matches("^[0-9]{9}$", idB);

            var connect = await ApiService.InitiateConnectAsync(idA, "PC A", idB.Substring(0, 3) + " " + idB.Substring(3));
            Assert.Equal("success", connect["status"]);
            string sessionId = connect["session_id"].ToString();

            var heartbeat = await ApiService.SendHeartbeatAsync(idB, "127.0.0.1", 45456);
            Assert.True(Convert.ToBoolean(heartbeat["has_pending_request"]));
            Assert.Equal(sessionId, heartbeat["session_id"]);
            Assert.Equal(idA, heartbeat["requester_mung_id"]);
            Assert.Equal("PC A", heartbeat["requester_name"]);

            int port = TestRelay.FreePort();
            await ApiService.RespondConnectAsync(sessionId, "APPROVED", "127.0.0.1", port, false);
            var status = await ApiService.CheckStatusAsync(sessionId);
            Assert.Equal("APPROVED", status["session_status"]);
            Assert.Equal("127.0.0.1", status["target_ip"]);
            Assert.Equal(port.ToString(), status["target_port"].ToString());

            var server = new DirectP2PServer();
            bool asked = false;
            server.OnConnectionRequested += (id, name, callback) => { asked = true; callback(false, false); };
            server.Start(port);
            var client = new DirectP2PClient();
            var frame = new TaskCompletionSource<byte[]>();
            client.OnScreenFrameReceived += bytes => frame.TrySetResult(bytes);
            try
            {
                Assert.True(await client.ConnectAsync("127.0.0.1", port, idA, "PC A", sessionId, ""));
                Assert.NotEmpty(await TestRelay.Within(frame.Task));
                Assert.False(asked);
            }
            finally
            {
                client.Disconnect();
                server.Stop();
            }
        }

        [Fact]
        public async Task UnknownTargetIsAnErrorAndRejectionIsReported()
        {
            TestRelay.EnsureStarted();
            var unknown = await ApiService.InitiateConnectAsync("123456789", "PC A", "000 000 000");
            Assert.Equal("error", unknown["status"]);
            Assert.False(string.IsNullOrEmpty(unknown["message"]?.ToString()));

            string idA = await RegisterAsync(Guid.NewGuid().ToString("N"), "PC A");
            string idB = await RegisterAsync(Guid.NewGuid().ToString("N"), "PC B");
            string sessionId = (await ApiService.InitiateConnectAsync(idA, "PC A", idB))["session_id"].ToString();
            Assert.Equal("PENDING", (await ApiService.CheckStatusAsync(sessionId))["session_status"]);

            await ApiService.RespondConnectAsync(sessionId, "REJECTED", "127.0.0.1", 45456, false);

            var status = await ApiService.CheckStatusAsync(sessionId);
            Assert.Equal("REJECTED", status["session_status"]);
            Assert.False(status.ContainsKey("target_ip"));
            Assert.False(Convert.ToBoolean((await ApiService.SendHeartbeatAsync(idB, "127.0.0.1", 45456))["has_pending_request"]));
        }
    }
}
