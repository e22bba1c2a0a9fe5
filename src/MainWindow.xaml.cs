using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LorreVik.Services;
using System.Collections.Generic;
using System.Timers;
using LorreVik.Models;
using System.Diagnostics;
using Microsoft.Win32;
using System.Windows.Forms;

namespace LorreVik
{
    public partial class MainWindow : Window
    {
        private const string StartupRegistryKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private const string StartupAppName = "LorreVik";

        private string _myMungId = "---------";
        private string _hwid = "";
        private string _localIp = "";
        private int _listenPort = 45456;
        private DirectP2PServer _p2pServer;
        private DispatcherTimer _heartbeatTimer;
        private bool _isHandlingPendingRequest = false;
        private bool _isExplicitExit = false;
        private NotifyIcon _notifyIcon;

        public MainWindow()
        {
            InitializeComponent();

            // Inisialisasi System Tray & Autostart
            InitializeSystemTray();
            _hwid = IdGeneratorService.GetHardwareId();
            _localIp = IdGeneratorService.GetLocalIpAddress();

            // Pastikan Autostart Windows menyala otomatis
            SetWindowsAutoStart(true);

            // Run Update, Register & P2P Server in Background Task
            InitializeBackgroundServices();
            
            this.Unloaded += MainWindow_Unloaded;

            // Deteksi parameter CMD --minimized
            string[] args = Environment.GetCommandLineArgs();
            // args[0] is the executable path. The flag is matched case-insensitively anywhere in
            // the list.
            foreach (string arg in args)
            {
                if (arg.Equals("--minimized", StringComparison.OrdinalIgnoreCase))
                {
                    this.WindowState = WindowState.Minimized;
                    this.Hide();
                    break;
                }
            }
        }

        private void InitializeSystemTray()
        {
            try
            {
                System.Drawing.Icon trayIcon = null;
                try
                {
                    // Tries three icon sources in turn: the embedded pack resource, then the .ico
                    // beside the executable, then the stock application icon. Each failure is
                    // swallowed, so the tray always gets an icon.
                    var iconStream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/logo-lorrevik.ico"));
                    if (iconStream != null)
                    {
                        trayIcon = new System.Drawing.Icon(iconStream.Stream);
                    }
                }
                catch
                {
                }

                if (trayIcon == null)
                {
                    string iconPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logo-lorrevik.ico");
                    if (System.IO.File.Exists(iconPath))
                    {
                        try
                        {
                            trayIcon = new System.Drawing.Icon(iconPath);
                        }
                        catch { }
                    }
                }

                if (trayIcon == null)
                {
                    trayIcon = System.Drawing.SystemIcons.Application;
                }

                _notifyIcon = new NotifyIcon
                {
                    Icon = trayIcon,
                    Visible = true,
                    Text = "LorreVik Remote Control System"
                };

                // Context Menu untuk klik kanan System Tray
                System.Windows.Forms.ContextMenu trayMenu = new System.Windows.Forms.ContextMenu();
                System.Windows.Forms.MenuItem itemOpen = new System.Windows.Forms.MenuItem("🖥️ Buka LorreVik");
                itemOpen.Click += (s, e) => { ShowMainWindow(); };

                System.Windows.Forms.MenuItem itemExit = new System.Windows.Forms.MenuItem("❌ Keluar Aplikasi");
                itemExit.Click += (s, e) => { ExitApplicationCleanly(); };

                trayMenu.MenuItems.Add(itemOpen);
                trayMenu.MenuItems.Add("-"); // Separator
                trayMenu.MenuItems.Add(itemExit);

                _notifyIcon.ContextMenu = trayMenu;
                _notifyIcon.DoubleClick += (s, e) => { ShowMainWindow(); };
            }
            catch { }
        }

        /// <summary>
        /// Show, then restore, then activate, so the window comes forward from both the hidden and
        /// the minimized state.
        /// </summary>
        private void ShowMainWindow()
        {
            this.Show();
            this.WindowState = WindowState.Normal;
            this.Activate();
        }

        /// <summary>
        /// Exposes the shutdown sequence to callers outside this window.
        /// </summary>
        public void ExitApplicationCleanlyPublic()
        {
            ExitApplicationCleanly();
        }

        private void ExitApplicationCleanly()
        {
            // Must be set before Shutdown, because Shutdown closes this window and Window_Closing
            // would otherwise cancel the close and just hide it.
            _isExplicitExit = true;

            // Bersihkan entri Autostart agar perangkat Target tidak terus nyala otomatis tanpa Controller
            SetWindowsAutoStart(false);

            if (_notifyIcon != null)
            {
                // Hidden before disposal so the icon leaves the tray at once.
                _notifyIcon.Visible = false;
                _notifyIcon.Dispose();
            }

            _heartbeatTimer?.Stop();
            _p2pServer?.Stop();
            System.Windows.Application.Current.Shutdown();
        }

        private void SetWindowsAutoStart(bool enable)
        {
            try
            {
                // Uses the per-user Run key, so no elevation is needed. If the key is missing,
                // nothing is written, and any registry error is swallowed.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(StartupRegistryKey, writable: true))
                {
                    if (key != null)
                    {
                        if (enable)
                        {
                            string processPath = Process.GetCurrentProcess().MainModule.FileName;
                            // The path is quoted so spaces in it don't split the command. The flag
                            // matches the check at the end of the constructor.
                            key.SetValue(StartupAppName, "\"" + processPath + "\" --minimized");
                        }
                        else
                        {
                            key.DeleteValue(StartupAppName, throwOnMissingValue: false);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Async void started from the constructor without awaiting. The outer catch is the only
        /// thing that handles its exceptions.
        /// </summary>
        private async void InitializeBackgroundServices()
        {
            try
            {
                TxtDeviceName.Text = $"Nama PC: {Environment.MachineName}";

                // Tunggu sampai jendela tampil (konstruktor memanggil metode ini sebelum Show)
                await Dispatcher.Yield();

                // Tampilkan jendela pengatur jika password belum ada
                if (!AccessPasswordManager.HasPassword())
                {
                    if (this.IsVisible)
                    {
                        var passWindow = new SetPasswordWindow();
                        bool? result = passWindow.ShowDialog();
                        if (result == true && !string.IsNullOrEmpty(passWindow.SavedPassword))
                        {
                            AccessPasswordManager.SavePassword(passWindow.SavedPassword);
                        }
                    }
                }

                // Kirim info notifikasi ke System Tray saat jalan di background
                if (_notifyIcon != null)
                {
                    _notifyIcon.ShowBalloonTip(3000, "LorreVik Active v1.0.3", "LorreVik berjalan di System Tray dan otomatis aktif di Startup.", ToolTipIcon.Info);
                }

                // 1. Jalankan Direct P2P TCP Listener di port lokal
                if (_p2pServer == null)
                {
                    _p2pServer = new DirectP2PServer();
                    _p2pServer.OnConnectionRequested += P2pServer_OnConnectionRequested;
                    _p2pServer.Start(_listenPort);
                }

                // 2. Registrasi langsung ke Server
                await RegisterWithServerAsync();

                // 3. Set Timer Heartbeat (Setiap 10 Detik agar respon cepat)
                if (_heartbeatTimer == null)
                {
                    _heartbeatTimer = new DispatcherTimer
                    {
                        Interval = TimeSpan.FromSeconds(10)
                    };
                    _heartbeatTimer.Tick += HeartbeatTimer_Tick;
                    _heartbeatTimer.Start();
                }

                // 4. Refresh Trusted Devices List Cards
                RefreshTrustedList();

                // Cek Update Aplikasi (Background)
                try 
                {
                    // Fire-and-forget. The surrounding try only covers scheduling the task, not
                    // exceptions thrown inside it.
                    _ = System.Threading.Tasks.Task.Run(async () => 
                    {
                        await LorreVik.Services.AutoUpdater.CheckForUpdatesAsync(silent: true);
                    });
                }
                catch { }
            }
            catch { }
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshTrustedList();
        }

        private void BtnSetPassword_Click(object sender, RoutedEventArgs e)
        {
            var passWindow = new SetPasswordWindow();
            bool? result = passWindow.ShowDialog();
            if (result == true && !string.IsNullOrEmpty(passWindow.SavedPassword))
            {
                if (AccessPasswordManager.SavePassword(passWindow.SavedPassword))
                {
                    System.Windows.MessageBox.Show("Password Unattended Access berhasil disimpan!", "LorreVik", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        private async System.Threading.Tasks.Task RegisterWithServerAsync()
        {
            try
            {
                TxtStatus.Text = "Menghubungkan ke Cloudflare Edge Server...";
                var response = await ApiService.RegisterDeviceAsync(_hwid, Environment.MachineName, _localIp, _listenPort);

                // Needs both status "success" and mung_id. Otherwise _myMungId stays the
                // placeholder and the heartbeat remains idle.
                if (response.ContainsKey("status") && response["status"].ToString() == "success" && response.ContainsKey("mung_id"))
                {
                    _myMungId = response["mung_id"].ToString().Replace(" ", "").Trim();
                    TxtMyId.Text = _myMungId;
                    TxtStatus.Text = "Siap Digunakan (Online Cloudflare Edge)";

                    // Refresh trusted cards once registration succeeds
                    RefreshTrustedList();
                }
                else
                {
                    TxtStatus.Text = "Server Offline (Menggunakan ID Lokal)";
                }
            }
            catch
            {
                TxtStatus.Text = "Server Offline";
            }
        }

        private async void HeartbeatTimer_Tick(object sender, EventArgs e)
        {
            // Ticks keep firing every 10 seconds while an earlier tick is still awaiting,
            // including while the approval dialog's nested loop runs. This flag stops a second
            // request from being handled at the same time. "---------" is the placeholder kept
            // until registration succeeds, so no heartbeat is sent before then.
            if (string.IsNullOrEmpty(_myMungId) || _myMungId == "---------" || _isHandlingPendingRequest)
                return;

            var response = await ApiService.SendHeartbeatAsync(_myMungId, _localIp, _listenPort);
            if (response.ContainsKey("has_pending_request") && Convert.ToBoolean(response["has_pending_request"]))
            {
                string sessionId = response.ContainsKey("session_id") ? response["session_id"].ToString() : "";
                string requesterId = response.ContainsKey("requester_mung_id") ? response["requester_mung_id"].ToString() : "";
                string requesterName = response.ContainsKey("requester_name") ? response["requester_name"].ToString() : "Remote PC";

                if (!string.IsNullOrEmpty(sessionId))
                {
                    // Set just around the await so the heartbeat stays paused for the whole
                    // approve-and-respond round trip.
                    _isHandlingPendingRequest = true;
                    await HandleIncomingConnectionRequestAsync(sessionId, requesterId, requesterName);
                    _isHandlingPendingRequest = false;
                }
            }
        }

        private async System.Threading.Tasks.Task HandleIncomingConnectionRequestAsync(string sessionId, string requesterId, string requesterName)
        {
            bool isApproved = false;
            bool rememberDevice = false;
            // Spaces are stripped so the ID compares equal to the trusted-list entries and the ID
            // the server registered.
            string cleanRequesterId = requesterId?.Replace(" ", "").Trim() ?? "";

            // PENGECEKAN UNATTENDED ACCESS (TRUSTED DEVICES)
            if (TrustManagerService.IsDeviceTrusted(cleanRequesterId))
            {
                isApproved = true;
            }
            else
            {
                // Tampilkan Jendela Approval Pengguna di Thread UI
                this.Dispatcher.Invoke(new Action(() =>
                {
                    ShowMainWindow(); // Munculkan jendela secara otomatis

                    ConnectionApprovalWindow approvalDialog = new ConnectionApprovalWindow(cleanRequesterId, requesterName);
                    approvalDialog.ShowDialog();

                    isApproved = approvalDialog.IsApproved;
                    rememberDevice = approvalDialog.RememberDevice;
                }));
            }

            // Tambahkan ke Trusted Local List secara otomatis kalau diizinkan & di-check "Selalu izinkan"
            if (isApproved && rememberDevice)
            {
                TrustManagerService.AddTrustedDevice(cleanRequesterId, requesterName);
                this.Dispatcher.Invoke(new Action(() => RefreshTrustedList()));
            }

            // These two strings are the values the server reports back as session_status.
            string responseStatus = isApproved ? "APPROVED" : "REJECTED";

            // Balas status approval ke Server Cloudflare
            await ApiService.RespondConnectAsync(sessionId, responseStatus, _localIp, _listenPort, rememberDevice);
        }

        private void P2pServer_OnConnectionRequested(string requesterId, string requesterName, Action<bool, bool> callback)
        {
            // Jalankan di UI Thread
            this.Dispatcher.Invoke(new Action(() =>
            {
                string cleanRequesterId = requesterId?.Replace(" ", "").Trim() ?? "";
                ShowMainWindow(); // Munculkan otomatis

                ConnectionApprovalWindow approvalDialog = new ConnectionApprovalWindow(cleanRequesterId, requesterName);
                approvalDialog.ShowDialog();

                bool isApproved = approvalDialog.IsApproved;
                bool rememberDevice = approvalDialog.RememberDevice;

                callback(isApproved, rememberDevice);

                if (isApproved)
                {
                    if (rememberDevice)
                    {
                        RefreshTrustedList();
                    }
                }
            }));
        }

        private void TxtTargetId_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (TxtTargetId.Text.Contains(" "))
            {
                // Assigning Text resets the caret, so it is put back one position earlier to
                // account for the removed space. The nested TextChanged finds no spaces and stops.
                int caret = TxtTargetId.CaretIndex;
                TxtTargetId.Text = TxtTargetId.Text.Replace(" ", "");
                TxtTargetId.CaretIndex = Math.Max(0, caret - 1);
            }
        }

        private void BtnDonation_Click(object sender, RoutedEventArgs e)
        {
            DonationDialog donationWindow = new DonationDialog();
            donationWindow.ShowDialog();
        }

        private void TxtCopyright_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://www.vendor.example") { UseShellExecute = true });
            }
            catch { }
        }

        private async void BtnConnect_Click(object sender, RoutedEventArgs e)
        {
            string targetId = TxtTargetId.Text.Trim();

            if (string.IsNullOrWhiteSpace(targetId))
            {
                System.Windows.MessageBox.Show("Silakan masukkan LorreVik ID target.", "LorreVik", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string cleanTargetId = targetId.Replace(" ", "").Trim();

            BtnConnect.IsEnabled = false;
            TxtStatus.Text = $"Mencari IP Target ({cleanTargetId})...";

            try
            {
                // 1. Kirim Request ke Server LorreVik
                var response = await ApiService.InitiateConnectAsync(_myMungId, Environment.MachineName, cleanTargetId);

                if (!response.ContainsKey("status") || response["status"].ToString() != "success")
                {
                    string msg = response.ContainsKey("message") ? response["message"].ToString() : "Gagal menghubungkan.";
                    System.Windows.MessageBox.Show(msg, "LorreVik Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    // Also reset in finally. Kept here so the UI is restored before the early
                    // return.
                    TxtStatus.Text = "Siap Digunakan (Online)";
                    BtnConnect.IsEnabled = true;
                    return;
                }

                string sessionId = response["session_id"].ToString();
                TxtStatus.Text = $"Menunggu Izin / Persetujuan Target...";

                // 2. Polling Status Approval (maksimal 30 detik)
                bool isApproved = false;
                string targetIp = "";
                // This is the default when target_port is absent. If target_port is present but
                // not numeric, int.TryParse sets it to 0.
                int targetPort = 45456;

                // Thirty polls with a 1 s delay each, so the wait is at least 30 seconds plus
                // request time. If neither APPROVED nor REJECTED arrives, the loop ends silently
                // and finally restores the UI.
                for (int i = 0; i < 30; i++)
                {
                    await System.Threading.Tasks.Task.Delay(1000);
                    var statusResponse = await ApiService.CheckStatusAsync(sessionId);
                    if (statusResponse.ContainsKey("status") && statusResponse["status"].ToString() == "success")
                    {
                        string sessStatus = statusResponse.ContainsKey("session_status") ? statusResponse["session_status"].ToString() : "";
                        if (sessStatus == "APPROVED")
                        {
                            isApproved = true;
                            targetIp = statusResponse.ContainsKey("target_ip") ? statusResponse["target_ip"].ToString() : "";
                            if (statusResponse.ContainsKey("target_port")) int.TryParse(statusResponse["target_port"].ToString(), out targetPort);
                            break;
                        }
                        else if (sessStatus == "REJECTED")
                        {
                            System.Windows.MessageBox.Show("Permintaan remote Anda ditolak oleh PC Target.", "LorreVik", MessageBoxButton.OK, MessageBoxImage.Warning);
                            break;
                        }
                    }
                }

                // An approval without a target IP falls through with no message.
                if (isApproved && !string.IsNullOrEmpty(targetIp))
                {
                    // 3. Koneksi Socket TCP Langsung ke Target
                    TxtStatus.Text = $"Menghubungkan Direct P2P Socket...";

                    DirectP2PClient client = new DirectP2PClient();
                    string targetPassword = TxtTargetPassword.Password;
                    // Sends the entered access password along with the request to the target's
                    // listener.
                    bool isSocketConnected = await client.ConnectAsync(targetIp, targetPort, _myMungId, Environment.MachineName, sessionId, targetPassword);

                    if (isSocketConnected)
                    {
                        TxtStatus.Text = "Siap Digunakan (Online)";

                        // Buka Jendela Viewer Remote
                        RemoteViewerWindow viewer = new RemoteViewerWindow(client, cleanTargetId);
                        viewer.Show();
                    }
                    else
                    {
                        System.Windows.MessageBox.Show($"Gagal membuka Direct P2P Socket ke {targetIp}:{targetPort}. Pastikan Port {targetPort} diizinkan di Windows Firewall.", "LorreVik P2P Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Terjadi kesalahan: " + ex.Message, "LorreVik Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                TxtStatus.Text = "Siap Digunakan (Online)";
                BtnConnect.IsEnabled = true;
            }
        }

        // --- 3-DOT MENU & TRUSTED CARD HANDLERS ---

        private void BtnCardMenu_Click(object sender, RoutedEventArgs e)
        {
            // Marked handled so the click does not bubble up to the card's own handlers.
            e.Handled = true;
            var btn = sender as System.Windows.Controls.Button;
            if (btn != null && btn.ContextMenu != null)
            {
                // Anchors the menu to this button before opening it.
                btn.ContextMenu.PlacementTarget = btn;
                btn.ContextMenu.IsOpen = true;
            }
        }

        private void BtnCardConnect_Click(object sender, RoutedEventArgs e)
        {
            string targetId = null;
            if (sender is System.Windows.Controls.Button btn && btn.Tag != null)
            {
                targetId = btn.Tag.ToString();
            }
            else if (sender is System.Windows.Controls.MenuItem menuItem && menuItem.Tag != null)
            {
                targetId = menuItem.Tag.ToString();
            }
            else if (sender is FrameworkElement fe && fe.Tag != null)
            {
                targetId = fe.Tag.ToString();
            }

            if (!string.IsNullOrEmpty(targetId))
            {
                TxtTargetId.Text = targetId;
                // The handler is reused directly. The TextChanged handler has already stripped
                // spaces from the assigned ID.
                BtnConnect_Click(sender, e);
            }
        }

        private void BtnDeleteCard_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;

            string targetId = null;
            if (sender is System.Windows.Controls.Button btn && btn.Tag != null)
            {
                targetId = btn.Tag.ToString();
            }
            else if (sender is System.Windows.Controls.MenuItem menuItem && menuItem.Tag != null)
            {
                targetId = menuItem.Tag.ToString();
            }
            else if (sender is FrameworkElement fe && fe.Tag != null)
            {
                targetId = fe.Tag.ToString();
            }

            if (!string.IsNullOrEmpty(targetId))
            {
                TrustManagerService.RemoveTrustedDevice(targetId);
                RefreshTrustedList();
            }
        }

        private void BtnCopyId_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(_myMungId) && _myMungId != "---------")
            {
                System.Windows.Clipboard.SetText(_myMungId);
                System.Windows.MessageBox.Show($"ID {_myMungId} berhasil disalin ke clipboard!", "LorreVik", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Shows the trusted devices minus null entries, this machine's own ID, and any device
        /// whose name contains this machine's name. For example, machine "PC1" also hides "PC10"
        /// and "PC1-Laptop".
        /// </summary>
        private void RefreshTrustedList()
        {
            List<TrustedDevice> trusted = TrustManagerService.GetTrustedDevices();

            // FILTER KETAT: Menyembunyikan ID Diri Sendiri dari daftar Terpercaya (LOCAL MACHINE ONLY FILTER)
            string currentMachine = Environment.MachineName?.Trim() ?? "";

            trusted.RemoveAll(d =>
            {
                // Entries without an ID are dropped so the Replace call below never runs on null.
                if (d == null || d.MungId == null) return true;
                string cleanId = d.MungId.Replace(" ", "").Trim();

                // Filter 1: ID sama dengan milik laptop ini
                if (!string.IsNullOrEmpty(_myMungId) && _myMungId != "---------" && cleanId.Equals(_myMungId.Replace(" ", "").Trim(), StringComparison.OrdinalIgnoreCase))
                    return true;

                // Filter 2: Nama PC mengandung nama laptop ini
                if (!string.IsNullOrEmpty(d.DeviceName) && d.DeviceName.IndexOf(currentMachine, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;

                return false;
            });

            LstTrustedCards.ItemsSource = trusted;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // A normal close only hides to the tray, so the listener and heartbeat keep running.
            // Only ExitApplicationCleanly lets the close through.
            if (!_isExplicitExit)
            {
                e.Cancel = true;
                this.Hide();

                if (_notifyIcon != null)
                {
                    _notifyIcon.ShowBalloonTip(2000, "LorreVik Active", "LorreVik tetap berjalan di System Tray untuk menerima koneksi masuk.", ToolTipIcon.Info);
                }
            }
        }

        /// <summary>
        /// Stops the timer and listener when the window leaves the tree, matching the shutdown
        /// path.
        /// </summary>
        private void MainWindow_Unloaded(object sender, RoutedEventArgs e)
        {
            _heartbeatTimer?.Stop();
            _p2pServer?.Stop();
        }
    }
}
