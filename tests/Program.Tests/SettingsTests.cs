/*
 * Tests the settings file beside the program, which all tests in the class share. The constructor
 * snapshots its text, or null when there is no file, and Dispose writes that text back or deletes
 * the file; xUnit builds a new instance per test, so each test restores it. The tests cover a
 * round trip from Update to TryLoad, the result for an unparsable file, and how KnownDevice
 * derives Key and IsTablet.
 */
using System.Collections.Generic;
using System.IO;
using ralneVel.Client.Core;
using Xunit;

namespace Program.Tests
{
    /// <summary>程序目录旁的 settings.json，测试完恢复原样。</summary>
    public class SettingsTests : System.IDisposable
    {
        private readonly string _saved;

        public SettingsTests()
        {
            // Null stands for no file, which Dispose turns into a delete.
            _saved = File.Exists(AppSettingsStore.FilePath) ? File.ReadAllText(AppSettingsStore.FilePath) : null;
        }

        public void Dispose()
        {
            if (_saved != null) File.WriteAllText(AppSettingsStore.FilePath, _saved);
            else File.Delete(AppSettingsStore.FilePath);
        }

        [Fact]
        public void Update_WritesWhatTryLoadReadsBack()
        {
            // With no file, TryLoad must return false and report exists as false.
            File.Delete(AppSettingsStore.FilePath);
            AppSettings settings;
            bool exists;
            Assert.False(AppSettingsStore.TryLoad(out settings, out exists));
            Assert.False(exists);

            // Two separate Update calls: Autostart still being true afterwards shows that each
            // Update keeps earlier values rather than starting from defaults.
            AppSettingsStore.Update(s => s.Autostart = true);
            AppSettingsStore.Update(s =>
            {
                s.BitrateMbps = 30;
                s.Devices = new List<KnownDevice> { new KnownDevice { Name = "Pad 5", DeviceId = "dev-1", Width = 2560, Height = 1600, Kind = "tablet", Bound = true } };
                s.BoundDevices = new List<string> { "dev-1" };
            });

            Assert.True(AppSettingsStore.TryLoad(out settings, out exists));
            Assert.True(settings.Autostart);
            // WebEnabled is never set, so it must come back null.
            Assert.Null(settings.WebEnabled);
            Assert.Equal(30, settings.BitrateMbps);
            Assert.Equal("dev-1", settings.Devices[0].DeviceId);
            Assert.True(settings.Devices[0].Bound);
            Assert.Equal(new[] { "dev-1" }, settings.BoundDevices);
            // Key 和 IsTablet 是算出来的，不进文件
            string text = File.ReadAllText(AppSettingsStore.FilePath);
            // A plain substring search, so any occurrence of Key anywhere in the JSON text fails
            // it.
            Assert.DoesNotContain("Key", text);
            Assert.DoesNotContain("IsTablet", text);
        }

        [Fact]
        public void UnreadableFile_GivesFalse()
        {
            File.WriteAllText(AppSettingsStore.FilePath, "{ not json");
            AppSettings settings;
            bool exists;
            // False together with exists true separates a corrupt file from a missing one.
            Assert.False(AppSettingsStore.TryLoad(out settings, out exists));
            Assert.True(exists);
        }

        [Fact]
        public void KnownDeviceKey_PrefersTheIdAndFallsBackToTheName()
        {
            // The trimmed DeviceId wins: " dev-1 " gives "did:dev-1"; with an empty id the name is
            // trimmed and lowercased, so "  Pad 5 " gives "name:pad 5".
            Assert.Equal("did:dev-1", new KnownDevice { Name = "Pad 5", DeviceId = " dev-1 " }.Key);
            Assert.Equal("name:pad 5", new KnownDevice { Name = "  Pad 5 ", DeviceId = "" }.Key);
            Assert.True(new KnownDevice { Kind = "tablet" }.IsTablet);
            Assert.False(new KnownDevice { Kind = "phone" }.IsTablet);
        }
    }
}
