using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using LorreVik.Models;

namespace LorreVik.Services
{
    /// <summary>
    /// Sisi PC yang dikendalikan: menerima koneksi Direct P2P, mengirim layar dan menjalankan input.
    /// </summary>
    public class DirectP2PServer
    {
        private const int MOUSEEVENTF_LEFTDOWN = 0x0002;
        private const int MOUSEEVENTF_LEFTUP = 0x0004;
        private const int MOUSEEVENTF_RIGHTDOWN = 0x0008;
        private const int MOUSEEVENTF_RIGHTUP = 0x0010;
        private const int MOUSEEVENTF_MIDDLEDOWN = 0x0020;
        private const int MOUSEEVENTF_MIDDLEUP = 0x0040;
        private const int MOUSEEVENTF_WHEEL = 0x0800;
        private const int KEYEVENTF_KEYUP = 0x0002;

        [DllImport("user32.dll", EntryPoint = "mouse_event")]
        private static extern void Win32MouseEvent(int dwFlags, int dx, int dy, int dwData, UIntPtr dwExtraInfo);

        [DllImport("user32.dll", EntryPoint = "keybd_event")]
        private static extern void Win32KeybdEvent(byte bVk, byte bScan, int dwFlags, UIntPtr dwExtraInfo);

        private TcpListener _listener;
        private volatile bool _isRunning = false;
        private readonly List<TcpClient> _sessions = new List<TcpClient>();

        /// <summary>
        /// (requesterId, requesterName, callback(approved, remember)); may be raised from a
        /// background thread.
        /// </summary>
        public event Action<string, string, Action<bool, bool>> OnConnectionRequested;

        public void Start(int port)
        {
            try
            {
                _listener = new TcpListener(IPAddress.Any, port);
                _listener.Start();
                _isRunning = true;
                new Thread(AcceptLoop) { IsBackground = true }.Start();
            }
            catch
            {
                _isRunning = false;
            }
        }

        public void Stop()
        {
            _isRunning = false;
            try
            {
                _listener?.Stop();
            }
            catch
            {
            }

            lock (_sessions)
            {
                foreach (var session in _sessions)
                {
                    session.Close();
                }
                _sessions.Clear();
            }
        }

        private void AcceptLoop()
        {
            while (_isRunning)
            {
                try
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    new Thread(() => HandleSession(client)) { IsBackground = true }.Start();
                }
                catch
                {
                    // Stop() closes the listener, which ends AcceptTcpClient with an exception.
                }
            }
        }

        private void HandleSession(TcpClient client)
        {
            lock (_sessions)
            {
                _sessions.Add(client);
            }

            try
            {
                NetworkStream stream = client.GetStream();
                if (DirectP2PClient.ReadMessage(stream, out object payload) != MessageType.Handshake || !(payload is HandshakeMessage handshake))
                    return;

                if (!IsAccepted(handshake))
                {
                    DirectP2PClient.WriteMessage(stream, MessageType.Disconnect, null);
                    return;
                }

                new Thread(() => ReceiveInputLoop(client, stream)) { IsBackground = true }.Start();

                // Sekitar 10 frame per detik sampai sesi berakhir; penulisan gagal setelah socket ditutup.
                while (_isRunning)
                {
                    DirectP2PClient.WriteMessage(stream, MessageType.ScreenFrame, CaptureScreen());
                    Thread.Sleep(100);
                }
            }
            catch
            {
            }
            finally
            {
                lock (_sessions)
                {
                    _sessions.Remove(client);
                }
                client.Close();
            }
        }

        private bool IsAccepted(HandshakeMessage handshake)
        {
            // Unattended access: password yang tersimpan di PC ini.
            string savedPassword = AccessPasswordManager.GetPassword();
            if (!string.IsNullOrEmpty(handshake.Password) && handshake.Password == savedPassword)
                return true;

            if (TrustManagerService.IsDeviceTrusted(handshake.RequesterId))
                return true;

            // Sudah disetujui lewat dialog dari heartbeat.
            if (!string.IsNullOrEmpty(handshake.SessionId))
            {
                var status = ApiService.CheckStatusAsync(handshake.SessionId).Result;
                if (status.ContainsKey("session_status") && status["session_status"]?.ToString() == "APPROVED")
                    return true;
            }

            var handler = OnConnectionRequested;
            if (handler == null) return false;

            bool approved = false;
            using (var answered = new ManualResetEventSlim(false))
            {
                handler(handshake.RequesterId, handshake.RequesterName, (isApproved, remember) =>
                {
                    approved = isApproved;
                    if (isApproved && remember)
                    {
                        TrustManagerService.AddTrustedDevice(handshake.RequesterId, handshake.RequesterName);
                    }
                    answered.Set();
                });
                answered.Wait();
            }
            return approved;
        }

        private void ReceiveInputLoop(TcpClient client, NetworkStream stream)
        {
            try
            {
                while (true)
                {
                    MessageType type = DirectP2PClient.ReadMessage(stream, out object payload);
                    if (type == MessageType.Disconnect) break;
                    if (type == MessageType.InputEvent && payload is InputEventMessage input)
                    {
                        ApplyInput(input);
                    }
                }
            }
            catch
            {
            }
            // Menutup socket juga menghentikan pengiriman frame.
            client.Close();
        }

        private static ScreenFrameMessage CaptureScreen()
        {
            Rectangle bounds = Screen.PrimaryScreen.Bounds;
            using (var bitmap = new Bitmap(bounds.Width, bounds.Height))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var ms = new MemoryStream())
            {
                graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                bitmap.Save(ms, ImageFormat.Jpeg);
                return new ScreenFrameMessage
                {
                    ImageBytes = ms.ToArray(),
                    Width = bounds.Width,
                    Height = bounds.Height,
                    Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                };
            }
        }

        private static void ApplyInput(InputEventMessage input)
        {
            try
            {
                switch (input.EventType)
                {
                    case InputEventType.MouseMove:
                        MoveCursor(input);
                        break;
                    case InputEventType.MouseDown:
                        MoveCursor(input);
                        Win32MouseEvent(input.Button == 1 ? MOUSEEVENTF_RIGHTDOWN : input.Button == 2 ? MOUSEEVENTF_MIDDLEDOWN : MOUSEEVENTF_LEFTDOWN, 0, 0, 0, UIntPtr.Zero);
                        break;
                    case InputEventType.MouseUp:
                        MoveCursor(input);
                        Win32MouseEvent(input.Button == 1 ? MOUSEEVENTF_RIGHTUP : input.Button == 2 ? MOUSEEVENTF_MIDDLEUP : MOUSEEVENTF_LEFTUP, 0, 0, 0, UIntPtr.Zero);
                        break;
                    case InputEventType.MouseScroll:
                        Win32MouseEvent(MOUSEEVENTF_WHEEL, 0, 0, input.Delta, UIntPtr.Zero);
                        break;
                    case InputEventType.KeyDown:
                        Win32KeybdEvent((byte)input.KeyCode, 0, 0, UIntPtr.Zero);
                        break;
                    case InputEventType.KeyUp:
                        Win32KeybdEvent((byte)input.KeyCode, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
                        break;
                }
            }
            catch
            {
                // user32 tidak tersedia (mis. bukan Windows); sesi tetap berjalan.
            }
        }

        private static void MoveCursor(InputEventMessage input)
        {
            Rectangle bounds = Screen.PrimaryScreen.Bounds;
            int x = bounds.Left + (int)(input.NormalizedX * bounds.Width);
            int y = bounds.Top + (int)(input.NormalizedY * bounds.Height);
            Cursor.Position = new Point(Math.Min(x, bounds.Right - 1), Math.Min(y, bounds.Bottom - 1));
        }
    }
}
