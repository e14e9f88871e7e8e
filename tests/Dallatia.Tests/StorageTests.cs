/*
 * Checks that lights and settings written to disk read back through fresh instances. The
 * constructor makes a new home folder for each test, so no test sees another's files.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Dallatia.Tests
{
    public class StorageTests
    {
        public StorageTests() { Phone.NewHome(); }

        [Fact]
        public void LightsAreKeptInOrderAndReadBack()
        {
            var database = new LightDatabase();
            database.SaveItem(new LightItem { DeviceKey = "A", Name = "Porch", Password = "1234", IsNew = true });
            database.SaveItem(new LightItem { DeviceKey = "B", Name = "Gate" });
            database.SaveItem(new LightItem { DeviceKey = "C", Name = "Garden" });
            // Saving under an existing key replaces that item rather than adding one. Deletion
            // goes by key alone.
            database.SaveItem(new LightItem { DeviceKey = "B", Name = "Yard" });
            database.DeleteItem(new LightItem { DeviceKey = "C" });

            // A new instance reads what the first one wrote.
            var read = new LightDatabase();
            Assert.Equal(new[] { "Porch", "Yard" }, read.GetNormalItems().Select(i => i.Name));
            Assert.Equal("1234", read.GetItem("A").Password);
            Assert.True(read.GetItem("A").IsNew);
            Assert.Null(read.GetItem("C"));

            read.Clear();
            Assert.Empty(new LightDatabase().GetNormalItems());
        }

        [Fact]
        public void SettingsAreSavedOnEveryChange()
        {
            Assert.Null(AppSettings.Load());
            var settings = new AppSettings();
            // No save call is made: each property set writes the file, as the reload shows.
            settings.LicenseAgreed = true;
            settings.CurrentFirmwareVersion = new FirmwareVersion { id = 3, image_a = new FirmwareImage { url = "http://127.0.0.1/a" } };

            var read = AppSettings.Load();
            Assert.True(read.LicenseAgreed);
            Assert.Equal("http://127.0.0.1/a", read.CurrentFirmwareVersion.image_a.url);
            // An unset prompt time reads back as DateTime.FromBinary(0).
            Assert.Equal(DateTime.FromBinary(0), read.LastUpdatePromptTime);

            // A file that does not hold settings makes Load return null, just as having no file
            // does.
            File.WriteAllText(Path.Combine(Phone.Home, "settings.dat"), "not settings");
            Assert.Null(AppSettings.Load());
        }
    }
}
