using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using LorreVik.Models;

namespace LorreVik.Services
{
    /// <summary>
    /// Persists and manages trusted friends locally in %APPDATA%\LorreVik\trusted_devices.json
    /// </summary>
    public class TrustManagerService
    {
        private static readonly string AppDataFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), 
            "LorreVik");
            
        private static readonly string ThumbnailsFolder = Path.Combine(AppDataFolder, "Thumbnails");
            
        private static readonly string TrustFilePath = Path.Combine(AppDataFolder, "trusted_devices.json");
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

        /// <summary>
        /// Reads trusted devices from local cache storage and automatically links matching thumbnails.
        /// </summary>
        /// <param name="throwOnError">If true, a read error is thrown instead of giving an empty list.</param>
        public static List<TrustedDevice> GetTrustedDevices(bool throwOnError = false)
        {
            try
            {
                // Creating the folder here also lets later writes to TrustFilePath succeed.
                if (!Directory.Exists(AppDataFolder))
                {
                    Directory.CreateDirectory(AppDataFolder);
                }

                if (File.Exists(TrustFilePath))
                {
                    string json = File.ReadAllText(TrustFilePath);
                    var savedList = Serializer.Deserialize<List<TrustedDevice>>(json) ?? new List<TrustedDevice>();
                    
                    // Map corresponding thumbnail pictures found in the cache folder
                    foreach (var device in savedList)
                    {
                        // IDs are compared with spaces removed, so "123 456" and "123456" share
                        // one thumbnail file.
                        string safeMungId = device.MungId?.Replace(" ", "").Trim() ?? "";
                        string thumbPath = GetThumbnailPath(safeMungId);
                        
                        // When no thumbnail file exists now, the ThumbnailPath loaded from JSON is
                        // left unchanged.
                        if (thumbPath != null && File.Exists(thumbPath))
                        {
                            device.ThumbnailPath = thumbPath;
                        }
                    }
                    
                    return savedList;
                }
            }
            catch
            {
                if (throwOnError) throw;
            }

            // A missing, unreadable or malformed file all produce an empty list. Callers that save
            // read with throwOnError, so such a file is left as it is.
            return new List<TrustedDevice>();
        }

        /// <summary>
        /// Checks if a given Remote Mung ID is on the active local trust list.
        /// </summary>
        public static bool IsDeviceTrusted(string mungId)
        {
            if (string.IsNullOrWhiteSpace(mungId)) return false;

            // Sanitize target ID for safe matching
            string cleanTargetId = mungId.Replace(" ", "").Trim();

            // Rereads the file from disk on every check; matching ignores spaces and case.
            var devices = GetTrustedDevices();
            foreach (var device in devices)
            {
                if (device.MungId != null && device.MungId.Replace(" ", "").Trim().Equals(cleanTargetId, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Saves a compressed thumbnail JPEG static frame to local cache storage.
        /// </summary>
        public static void SaveThumbnail(string mungId, byte[] jpegBytes)
        {
            try
            {
                // Invalid input is ignored silently, with no error signalled to the caller.
                if (string.IsNullOrWhiteSpace(mungId) || jpegBytes == null || jpegBytes.Length == 0)
                    return;

                if (!Directory.Exists(ThumbnailsFolder))
                {
                    Directory.CreateDirectory(ThumbnailsFolder);
                }

                // Sanitize filename
                string safeMungId = mungId.Replace(" ", "").Trim();
                string filePath = GetThumbnailPath(safeMungId);
                if (filePath == null)
                    return;
                
                // Overwrites any earlier thumbnail for the same normalized ID.
                File.WriteAllBytes(filePath, jpegBytes);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Imports and persists a remote device to the trusted device list.
        /// </summary>
        public static void AddTrustedDevice(string mungId, string deviceName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(mungId)) return;

                var devices = GetTrustedDevices(throwOnError: true);
                
                // Prevent redundant duplicates
                string cleanTargetId = mungId.Replace(" ", "").Trim();
                // Removing before adding keeps one entry per normalized ID. Re-adding refreshes
                // the name and AddedAt and moves the entry to the end.
                devices.RemoveAll(d => d.MungId != null && d.MungId.Replace(" ", "").Trim().Equals(cleanTargetId, StringComparison.OrdinalIgnoreCase));

                // Compute matching thumbnail path
                string thumbPath = GetThumbnailPath(cleanTargetId);

                // The stored MungId is the normalized form, and AddedAt is local time.
                devices.Add(new TrustedDevice
                {
                    MungId = cleanTargetId,
                    DeviceName = deviceName,
                    AddedAt = DateTime.Now,
                    ThumbnailPath = thumbPath != null && File.Exists(thumbPath) ? thumbPath : null
                });

                if (!Directory.Exists(AppDataFolder))
                {
                    Directory.CreateDirectory(AppDataFolder);
                }

                string serialized = Serializer.Serialize(devices);
                // The whole list is rewritten on every add.
                File.WriteAllText(TrustFilePath, serialized);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Resolves the thumbnail file path for an ID, or null if it does not lie within the thumbnails folder.
        /// </summary>
        private static string GetThumbnailPath(string mungId)
        {
            try
            {
                // The trailing separator keeps a sibling folder such as "Thumbnails2" from passing
                // the prefix test. An ID containing ".." or a separator resolves outside the
                // folder and yields null; for example, "..\x" resolves into the LorreVik folder
                // itself.
                string baseDir = Path.GetFullPath(ThumbnailsFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(Path.Combine(baseDir, $"{mungId}.jpg"));
                return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) ? fullPath : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Removes a device from the local trusted device cache records.
        /// </summary>
        public static void RemoveTrustedDevice(string mungId)
        {
            try
            {
                var devices = GetTrustedDevices(throwOnError: true);
                
                // A null mungId throws here, ends in the catch and leaves the file unchanged.
                string cleanTargetId = mungId.Replace(" ", "").Trim();
                devices.RemoveAll(d => d.MungId != null && d.MungId.Replace(" ", "").Trim().Equals(cleanTargetId, StringComparison.OrdinalIgnoreCase));

                string serialized = Serializer.Serialize(devices);
                // The folder already exists because GetTrustedDevices creates it before reading.
                File.WriteAllText(TrustFilePath, serialized);
            }
            catch
            {
            }
        }
    }
}
