using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

// The services share the data folder, the screen and the cursor, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorreVik.Tests
{
    /// <summary>
    /// Starts the relay stand-in once on a free loopback port and points ApiService at it.
    /// </summary>
    internal static class TestRelay
    {
        private static readonly object Gate = new object();
        private static bool _started;

        public static void EnsureStarted()
        {
            lock (Gate)
            {
                if (_started) return;
                int port = FreePort();
                RelayServer.Program.Start(port);
                Environment.SetEnvironmentVariable("LORREVIK_API_URL", $"http://localhost:{port}");
                _started = true;
            }
        }

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static async Task<T> Within<T>(Task<T> task, int seconds = 15)
        {
            Assert.True(await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(seconds))) == task, "timed out");
            return await task;
        }
    }
}
