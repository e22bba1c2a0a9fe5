using System;
using System.IO;
using System.Linq;
using LorreVik.Services;
using Xunit;

namespace LorreVik.Tests
{
    public class ServicesTests
    {
        [Fact]
        public void TrustedDeviceMatchesWithoutSpacesKeepsOneEntryLinksThumbnailAndIsRemoved()
        {
            TrustManagerService.AddTrustedDevice("123 456 789", "PC Kantor");
            // Adding the same ID twice must still leave one entry.
            TrustManagerService.AddTrustedDevice("123 456 789", "PC Kantor");
            // IDs are compared without spaces, so the spaced ID added above matches here.
            Assert.True(TrustManagerService.IsDeviceTrusted("123456789"));
            Assert.Single(TrustManagerService.GetTrustedDevices(), d => d.MungId == "123456789");

            byte[] jpeg = { 0xFF, 0xD8, 0xFF, 0xD9 };
            // Though saved under the spaced ID, the thumbnail must attach to the entry stored
            // without spaces.
            TrustManagerService.SaveThumbnail("123 456 789", jpeg);
            var device = TrustManagerService.GetTrustedDevices().Single(d => d.MungId == "123456789");
            Assert.Equal(jpeg, File.ReadAllBytes(device.ThumbnailPath));

            TrustManagerService.RemoveTrustedDevice("123456789");
            Assert.False(TrustManagerService.IsDeviceTrusted("123456789"));

            // A trust file that can't be read is kept as it is, not overwritten by the next add.
            string trustFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorreVik", "trusted_devices.json");
            File.WriteAllText(trustFile, "[{\"MungId\":\"111222333\"");
            TrustManagerService.AddTrustedDevice("987654321", "PC Rumah");
            string kept = File.ReadAllText(trustFile);
            // Deleted before the assert so a failure doesn't leave the broken file for later
            // tests.
            File.Delete(trustFile);
            Assert.Equal("[{\"MungId\":\"111222333\"", kept);
        }

        [Fact]
        public void ThumbnailIdWithDotDotWritesNothingOutsideThumbnailsFolder()
        {
            string appFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorreVik");

            // The ID climbs one folder, so a plain join would write lolos.jpg into the app folder
            // checked below.
            TrustManagerService.SaveThumbnail(Path.Combine("..", "lolos"), new byte[] { 1, 2, 3 });

            Assert.False(File.Exists(Path.Combine(appFolder, "lolos.jpg")));
        }

        [Fact]
        public void SavedAccessPasswordIsReadBack()
        {
            Assert.True(AccessPasswordManager.SavePassword("rahasia-123"));

            Assert.True(AccessPasswordManager.HasPassword());
            Assert.Equal("rahasia-123", AccessPasswordManager.GetPassword());
        }
    }
}
