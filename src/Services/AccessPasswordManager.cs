using System;
using System.IO;

namespace LorreVik.Services
{
    public static class AccessPasswordManager
    {
        private static readonly string AppDataFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "LorreVik");

        private static readonly string PasswordFilePath = Path.Combine(AppDataFolder, "access.dat");

        /// <summary>
        /// Mengecek apakah password sudah tersimpan sebelumnya.
        /// </summary>
        public static bool HasPassword()
        {
            return File.Exists(PasswordFilePath);
        }

        /// <summary>
        /// Mengambil password yang sudah didekripsi.
        /// </summary>
        public static string GetPassword()
        {
            try
            {
                if (!File.Exists(PasswordFilePath)) return null;
                byte[] protectedBytes = File.ReadAllBytes(PasswordFilePath);
                return SecurityHelper.UnprotectData(protectedBytes);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Menyimpan password baru yang sudah dienkripsi ke disk.
        /// </summary>
        public static bool SavePassword(string plainPassword)
        {
            try
            {
                if (!Directory.Exists(AppDataFolder))
                {
                    Directory.CreateDirectory(AppDataFolder);
                }

                byte[] protectedBytes = SecurityHelper.ProtectData(plainPassword);
                if (protectedBytes == null) return false;

                File.WriteAllBytes(PasswordFilePath, protectedBytes);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
