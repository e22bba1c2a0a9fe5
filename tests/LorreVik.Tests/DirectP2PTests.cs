using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using LorreVik.Models;
using LorreVik.Services;
using Xunit;

namespace LorreVik.Tests
{
    public class DirectP2PTests
    {
        [Fact]
        public async Task PasswordHolderGetsScreenFramesAndMovesCursor()
        {
            TestRelay.EnsureStarted();
            Assert.True(AccessPasswordManager.SavePassword("sandi-tanpa-jaga"));
            int port = TestRelay.FreePort();
            var server = new DirectP2PServer();
            bool asked = false;
            server.OnConnectionRequested += (id, name, callback) => { asked = true; callback(false, false); };
            server.Start(port);
            var client = new DirectP2PClient();
            var frame = new TaskCompletionSource<byte[]>();
            client.OnScreenFrameReceived += bytes => frame.TrySetResult(bytes);
            try
            {
                Assert.True(await client.ConnectAsync("127.0.0.1", port, "111222333", "Viewer", "", "sandi-tanpa-jaga"));

                Rectangle bounds = Screen.PrimaryScreen.Bounds;
                using (var image = Image.FromStream(new MemoryStream(await TestRelay.Within(frame.Task))))
                {
                    Assert.Equal(ImageFormat.Jpeg.Guid, image.RawFormat.Guid);
                    Assert.Equal(bounds.Size, image.Size);
                }

                Cursor.Position = bounds.Location;
                client.SendInputEvent(new InputEventMessage { EventType = InputEventType.MouseMove, NormalizedX = 0.5, NormalizedY = 0.5 });
                var centre = new Point(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2);
                for (int i = 0; i < 50 && Cursor.Position != centre; i++) Thread.Sleep(100);
                Assert.Equal(centre, Cursor.Position);
                Assert.False(asked);
            }
            finally
            {
                client.Disconnect();
                server.Stop();
            }
        }

        [Fact]
        public async Task UnknownRequesterIsAskedAndRejectedOrApprovedAndRemembered()
        {
            TestRelay.EnsureStarted();
            int port = TestRelay.FreePort();
            var server = new DirectP2PServer();
            var asked = new List<string>();
            bool answer = false;
            // Answered from another thread, as MainWindow answers from its dialog.
            server.OnConnectionRequested += (id, name, callback) =>
            {
                asked.Add(id + "|" + name);
                Task.Run(() => callback(answer, true));
            };
            server.Start(port);
            try
            {
                var rejected = new DirectP2PClient();
                var disconnected = new TaskCompletionSource<bool>();
                rejected.OnDisconnected += () => disconnected.TrySetResult(true);
                Assert.True(await rejected.ConnectAsync("127.0.0.1", port, "444555666", "Laptop Tamu", "", ""));
                await TestRelay.Within(disconnected.Task);
                Assert.Equal(new[] { "444555666|Laptop Tamu" }, asked);
                Assert.False(TrustManagerService.IsDeviceTrusted("444555666"));

                answer = true;
                var approved = new DirectP2PClient();
                var frame = new TaskCompletionSource<byte[]>();
                approved.OnScreenFrameReceived += bytes => frame.TrySetResult(bytes);
                Assert.True(await approved.ConnectAsync("127.0.0.1", port, "444555666", "Laptop Tamu", "", ""));
                Assert.NotEmpty(await TestRelay.Within(frame.Task));
                Assert.Equal(2, asked.Count);
                Assert.True(TrustManagerService.IsDeviceTrusted("444555666"));
                approved.Disconnect();
            }
            finally
            {
                server.Stop();
                TrustManagerService.RemoveTrustedDevice("444555666");
            }
        }

        [Fact]
        public async Task ClientFailsQuietlyWithNoServerAndLocalDisconnectRaisesNothing()
        {
            int port = TestRelay.FreePort();
            var lonely = new DirectP2PClient();
            Assert.False(await lonely.ConnectAsync("127.0.0.1", port, "1", "A", "", ""));

            Assert.True(AccessPasswordManager.SavePassword("sandi-lokal"));
            var server = new DirectP2PServer();
            server.Start(port);
            var client = new DirectP2PClient();
            bool disconnectedEvent = false;
            var frame = new TaskCompletionSource<byte[]>();
            client.OnDisconnected += () => disconnectedEvent = true;
            client.OnScreenFrameReceived += bytes => frame.TrySetResult(bytes);
            try
            {
                Assert.True(await client.ConnectAsync("127.0.0.1", port, "777888999", "Viewer", "", "sandi-lokal"));
                await TestRelay.Within(frame.Task);
                client.Disconnect();
                client.Disconnect();
                await Task.Delay(500);
                Assert.False(disconnectedEvent);
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
