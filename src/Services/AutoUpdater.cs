using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Web.Script.Serialization;

namespace LorreVik.Services
{
    public class AutoUpdater
    {
        // URL manifest versi server (Berformat JSON)
        public static string ManifestUrl = "https://updates.example/desk/manifest.json";

        /// <summary>
        /// Memeriksa pembaruan dari server.
        /// </summary>
        /// <param name="silent">Jika true, hanya memberi notifikasi saat ada pembaruan tanpa pesan "sudah terbaru".</param>
        public static async Task CheckForUpdatesAsync(bool silent = true)
        {
            try
            {
                using (HttpClient httpClient = new HttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromSeconds(10);
                    string manifestJson = await httpClient.GetStringAsync(ManifestUrl);
                    
                    // Parsing JSON manifest menggunakan JavaScriptSerializer
                    var serializer = new JavaScriptSerializer();
                    var manifestDictionary = serializer.Deserialize<Dictionary<string, object>>(manifestJson);
                    
                    if (manifestDictionary != null && manifestDictionary.ContainsKey("version"))
                    {
                        string remoteVersionStr = manifestDictionary["version"].ToString();
                        string downloadUrl = manifestDictionary.ContainsKey("url") ? manifestDictionary["url"].ToString() : "https://updates.example/desk/setup.exe";
                        string changelog = manifestDictionary.ContainsKey("changelog") ? manifestDictionary["changelog"].ToString() : "Pembaruan versi baru LorreVik.";

                        // Mendapatkan versi rakitan lokal saat ini secara eksplisit
                        var currentAssembly = System.Reflection.Assembly.GetExecutingAssembly();
                        var currentVersion = currentAssembly.GetName().Version;

                        if (System.Version.TryParse(remoteVersionStr, out Version remoteVersion))
                        {
                            // Periksa apakah versi di server lebih baru
                            if (remoteVersion > currentVersion)
                            {
                                string msg = $"Versi baru LorreVik v{remoteVersionStr} telah tersedia!\n\n" +
                                             $"Changelog:\n{changelog}\n\n" +
                                             $"Apakah Anda ingin memperbarui sekarang?";

                                bool shouldUpdate = false;
                                Application.Current.Dispatcher.Invoke(delegate
                                {
                                    MessageBoxResult result = MessageBox.Show(
                                        msg,
                                        "Pembaruan LorreVik",
                                        MessageBoxButton.YesNo,
                                        MessageBoxImage.Information);
                                    if (result == MessageBoxResult.Yes)
                                    {
                                        shouldUpdate = true;
                                    }
                                });

                                if (shouldUpdate)
                                {
                                    await DownloadAndApplyUpdateAsync(downloadUrl);
                                }
                            }
                            else if (!silent)
                            {
                                // Sudah versi terbaru
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    MessageBox.Show($"Anda sudah menggunakan versi terbaru (v{currentVersion}).", "LorreVik Update", MessageBoxButton.OK, MessageBoxImage.Information);
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (!silent)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        MessageBox.Show("Gagal memeriksa pembaruan: " + ex.Message, "LorreVik Update", MessageBoxButton.OK, MessageBoxImage.Warning);
                    });
                }
            }
        }

        private static async Task DownloadAndApplyUpdateAsync(string downloadUrl)
        {
            try
            {
                string tempPath = Path.Combine(Path.GetTempPath(), "lorrevik_new.exe");
                string currentExe = Process.GetCurrentProcess().MainModule.FileName;

                // Buat skrip batch sementara untuk swap file
                string batchScriptPath = Path.Combine(Path.GetTempPath(), "lorrevik_updater.bat");

                // Unduh file yang diperbarui
                using (HttpClient httpClient = new HttpClient())
                {
                    byte[] fileBytes = await httpClient.GetByteArrayAsync(downloadUrl);
                    File.WriteAllBytes(tempPath, fileBytes);
                }

                var sb = new StringBuilder();
                sb.AppendLine("@echo off");
                sb.AppendLine("timeout /t 2 /nobreak > NUL"); // Tunggu 2 detik supaya file exe dilepaskan
                sb.AppendLine($"copy /y \"{tempPath}\" \"{currentExe}\"");
                sb.AppendLine($"del \"{tempPath}\"");
                sb.AppendLine($"start \"\" \"{currentExe}\"");
                sb.AppendLine("del \"%~f0\"");

                // cmd.exe membaca skrip batch dengan code page OEM
                File.WriteAllText(batchScriptPath, sb.ToString(), Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage));

                // Jalankan skrip batch secara tersembunyi
                Application.Current.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        ProcessStartInfo startInfo = new ProcessStartInfo
                        {
                            FileName = batchScriptPath,
                            CreateNoWindow = true,
                            UseShellExecute = false
                        };
                        Process.Start(startInfo);

                        // Keluar dari aplikasi agar pintasan eksekutable bisa ditimpa
                        if (Application.Current.MainWindow is MainWindow mw)
                        {
                            mw.ExitApplicationCleanlyPublic();
                        }
                        else
                        {
                            Application.Current.Shutdown();
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Gagal menjalankan pembaruan: " + ex.Message, "LorreVik Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                });
            }
            catch (Exception ex)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    MessageBox.Show("Gagal mengunduh pembaruan: " + ex.Message, "LorreVik Error", MessageBoxButton.OK, MessageBoxImage.Error);
                });
            }
        }
    }
}
