using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace LorreVik.Services
{
    public static class SecurityHelper
    {
        [DllImport("kernel32.dll", EntryPoint = "IsDebuggerPresent", CharSet = CharSet.Auto, ExactSpelling = true)]
        private static extern bool Win32IsDebuggerPresent();

        /// <summary>
        /// Mengenkripsi data plaintext menggunakan Windows DPAPI CurrentUser scope.
        /// </summary>
        public static byte[] ProtectData(string plainText)
        {
            if (string.IsNullOrEmpty(plainText)) return null;
            try
            {
                byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
                byte[] entropy = Encoding.UTF8.GetBytes(IdGeneratorService.GetHardwareId());
                return ProtectedData.Protect(plainBytes, entropy, DataProtectionScope.CurrentUser);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Mendekripsi data menggunakan Windows DPAPI CurrentUser scope.
        /// </summary>
        public static string UnprotectData(byte[] protectedData)
        {
            if (protectedData == null || protectedData.Length == 0) return null;
            try
            {
                byte[] entropy = Encoding.UTF8.GetBytes(IdGeneratorService.GetHardwareId());
                byte[] plainBytes = ProtectedData.Unprotect(protectedData, entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plainBytes);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Mengecek apakah ada debugger yang melekat pada proses.
        /// </summary>
        public static bool IsDebuggerAttached()
        {
            try
            {
                if (Debugger.IsAttached) return true;
                return Win32IsDebuggerPresent();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Mendekripsi byte array XOR sederhana.
        /// </summary>
        public static string DecryptXor(byte[] cipherBytes, byte key)
        {
            if (cipherBytes == null) return string.Empty;
            byte[] decoded = new byte[cipherBytes.Length];
            for (int i = 0; i < cipherBytes.Length; i++)
            {
                decoded[i] = (byte)(cipherBytes[i] ^ key);
            }
            return Encoding.UTF8.GetString(decoded);
        }
    }
}
