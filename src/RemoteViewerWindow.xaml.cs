/*
 * Shows a remote peer's screen and forwards local mouse and keyboard input to it through a
 * DirectP2PClient supplied by the caller. Frames arrive through the client's OnScreenFrameReceived
 * event, the first non-empty one is also saved as a thumbnail under the target ID, and decoding
 * and display are passed to the UI thread. Mouse positions are sent as fractions of the image's
 * displayed size and keys as Windows virtual-key codes. Every way of closing the window, whether
 * the disconnect button, a dropped connection or the title bar, ends in a call to Disconnect on
 * the client.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using LorreVik.Models;
using LorreVik.Services;

namespace LorreVik
{
    public partial class RemoteViewerWindow : Window
    {
        private DirectP2PClient _client;
        private string _targetId;
        /// <summary>
        /// Set before saving so that later frames skip the thumbnail step and only the first
        /// non-empty frame is written.
        /// </summary>
        private bool _savedThumbnail = false;

        public RemoteViewerWindow(DirectP2PClient client, string targetId)
        {
            InitializeComponent();
            _client = client;
            _targetId = targetId;
            TxtTargetInfo.Text = $"{_targetId} (Sesi Terhubung P2P Direct)";

            _client.OnScreenFrameReceived += Client_OnScreenFrameReceived;
            _client.OnDisconnected += Client_OnDisconnected;

            // Focus goes to the image once the window loads, so its KeyDown and KeyUp handlers
            // receive keystrokes.
            this.Loaded += (s, e) => ImgScreen.Focus();
        }

        private void Client_OnScreenFrameReceived(byte[] jpegBytes)
        {
            // Simpan thumbnail snapshot pertama yang diterima secara real-time ke disk
            if (!_savedThumbnail && jpegBytes != null && jpegBytes.Length > 0)
            {
                _savedThumbnail = true;
                TrustManagerService.SaveThumbnail(_targetId, jpegBytes);
            }

            // The client event may be raised off the UI thread, so the bitmap is built and
            // assigned through the Dispatcher; Invoke blocks the caller until the frame has been
            // handled.
            this.Dispatcher.Invoke(() =>
            {
                try
                {
                    using (var ms = new MemoryStream(jpegBytes))
                    {
                        var bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        // OnLoad decodes the whole stream during EndInit, so the image stays valid
                        // after the using block disposes the MemoryStream.
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.StreamSource = ms;
                        bitmap.EndInit();
                        ImgScreen.Source = bitmap;
                    }
                }
                catch
                {
                    // Abaikan frame korup atau gagal decode
                }
            });
        }

        private void Client_OnDisconnected()
        {
            this.Dispatcher.Invoke(() =>
            {
                MessageBox.Show("Koneksi remote ke PC target telah terputus.", "LorreVik", MessageBoxButton.OK, MessageBoxImage.Information);
                // Closing runs OnClosed, which also calls Disconnect on the client.
                Close();
            });
        }

        private void BtnDisconnect_Click(object sender, RoutedEventArgs e)
        {
            _client?.Disconnect();
            Close();
        }

        // --- INPUT MOUSE & KEYBOARD ---

        private void ImgScreen_MouseMove(object sender, MouseEventArgs e)
        {
            SendMouseEvent(InputEventType.MouseMove, e, 0);
        }

        private void ImgScreen_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Maps to the Button codes of InputEventMessage: right is 1, middle is 2, and left or
            // any other button is 0.
            int button = e.ChangedButton == MouseButton.Right ? 1 : (e.ChangedButton == MouseButton.Middle ? 2 : 0);
            SendMouseEvent(InputEventType.MouseDown, e, button);
        }

        private void ImgScreen_MouseUp(object sender, MouseButtonEventArgs e)
        {
            int button = e.ChangedButton == MouseButton.Right ? 1 : (e.ChangedButton == MouseButton.Middle ? 2 : 0);
            SendMouseEvent(InputEventType.MouseUp, e, button);
        }

        private void ImgScreen_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Scroll events carry only the wheel delta, typically 120 per notch, and no position.
            var inputMsg = new InputEventMessage
            {
                EventType = InputEventType.MouseScroll,
                Delta = e.Delta
            };
            _client?.SendInputEvent(inputMsg);
        }

        private void SendMouseEvent(InputEventType type, MouseEventArgs e, int button)
        {
            // Hitung posisi mouse dalam persentase (0.0 hingga 1.0) berdasarkan rasio resolusi Image aktual
            if (ImgScreen.Source == null) return; // Abaikan jika layar belum diterima

            var pos = e.GetPosition(ImgScreen);
            // Example: a pointer at (400, 150) over an image shown at 800 by 600 gives 0.5 and
            // 0.25, whatever the remote screen's resolution. A zero ActualWidth or ActualHeight
            // yields NaN or infinity, which the range check below rejects.
            double normX = pos.X / ImgScreen.ActualWidth;
            double normY = pos.Y / ImgScreen.ActualHeight;

            // Abaikan posisi di luar rentang 0.0 hingga 1.0
            if (!(normX >= 0 && normX <= 1 && normY >= 0 && normY <= 1)) return;

            var inputMsg = new InputEventMessage
            {
                EventType = type,
                NormalizedX = normX,
                NormalizedY = normY,
                Button = button
            };
            _client?.SendInputEvent(inputMsg);
        }

        private void ImgScreen_KeyDown(object sender, KeyEventArgs e)
        {
            // KeyInterop maps the WPF Key to the Windows virtual-key code expected in KeyCode; Alt,
            // Alt combinations and F10 arrive as Key.System with the real key in SystemKey.
            int vkCode = KeyInterop.VirtualKeyFromKey(e.Key == Key.System ? e.SystemKey : e.Key);
            var inputMsg = new InputEventMessage
            {
                EventType = InputEventType.KeyDown,
                KeyCode = vkCode
            };
            _client?.SendInputEvent(inputMsg);
        }

        private void ImgScreen_KeyUp(object sender, KeyEventArgs e)
        {
            int vkCode = KeyInterop.VirtualKeyFromKey(e.Key == Key.System ? e.SystemKey : e.Key);
            var inputMsg = new InputEventMessage
            {
                EventType = InputEventType.KeyUp,
                KeyCode = vkCode
            };
            _client?.SendInputEvent(inputMsg);
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Runs on every close path, so the client is disconnected even when the window is
            // closed from its title bar.
            _client?.Disconnect();
        }
    }
}
