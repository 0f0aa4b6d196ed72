/*
 * Exercises the startup toggle and the installer against the registry, then puts back whatever the
 * tests changed. The startup test flips the setting on and off and reads it back each time,
 * restoring the value it found. The installer test first expects a failure while no setup file is
 * present, then copies a prepared executable to the setup path and expects success, an exit code 0
 * message, a message about removing the autostart entry, an installed state and no Run value. Its
 * finally block deletes the copied setup file, the uninstall key and the Run value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using ralneVel.Client.Core;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// 注册表里的 Run 键和卸载项（Mono 把注册表放在自己的目录下），测试完把自己造成的都删掉。
    /// </summary>
    public class RegistryTests
    {
        /// <summary>
        /// Per-user Run key, read to confirm the installer's autostart value is gone and cleared
        /// again during cleanup.
        /// </summary>
        private const string RunSubKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Machine-wide uninstall key, deleted in cleanup so a later run again sees the program as
        /// not installed.
        /// </summary>
        private const string StandInUninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ParsecVDisplay_is1";

        [Fact]
        public void StartupManager_SetEnabled_IsReadBack()
        {
            // Captured before any change so finally restores the real setting even when an assert
            // throws.
            bool before = StartupManager.IsEnabled();
            try
            {
                StartupManager.SetEnabled(true);
                Assert.True(StartupManager.IsEnabled());
                StartupManager.SetEnabled(false);
                Assert.False(StartupManager.IsEnabled());
            }
            finally
            {
                StartupManager.SetEnabled(before);
            }
        }

        [Fact]
        public async Task InstallAsync_RunsTheInstallerBesideTheExe()
        {
            var messages = new List<string>();
            var progress = new SyncProgress(messages);
            string standIn = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs", "ParsecVDisplay-v0.45-setup.exe");
            try
            {
                // Precondition: a setup file left by an aborted run fails here rather than hiding
                // the missing-installer case.
                Assert.False(File.Exists(ParsecVDisplayInstaller.SetupPath));
                Assert.False(await ParsecVDisplayInstaller.InstallAsync(progress));
                // Index 0 relies on the missing-installer message being the first report of that
                // call.
                Assert.StartsWith("安装包不存在", messages[0]);

                Assert.False(ParsecVDisplayInstaller.IsInstalled());
                // File.Copy throws if the target already exists, which the assert above rules out.
                File.Copy(standIn, ParsecVDisplayInstaller.SetupPath);
                // Cleared so the Contains checks below see only the second call's reports.
                messages.Clear();
                Assert.True(await ParsecVDisplayInstaller.InstallAsync(progress));
                Assert.Contains("安装进程退出码：0", messages);
                Assert.Contains(messages, m => m.StartsWith("已把 ParsecVDisplay 的开机自启删掉"));
                Assert.True(ParsecVDisplayInstaller.IsInstalled());
                using (var run = Registry.CurrentUser.OpenSubKey(RunSubKey))
                    Assert.Null(run.GetValue("ParsecVDisplay"));
            }
            finally
            {
                File.Delete(ParsecVDisplayInstaller.SetupPath);
                // Passing false makes the delete a no-op when the key was never created.
                Registry.LocalMachine.DeleteSubKeyTree(StandInUninstallKey, false);
                // Opened writable, and null-checked because the Run key may not exist at all.
                using (var run = Registry.CurrentUser.OpenSubKey(RunSubKey, true))
                    if (run != null) run.DeleteValue("ParsecVDisplay", false);
            }
        }

        /// <summary>同步记下进度，不经过 SynchronizationContext。</summary>
        private sealed class SyncProgress : IProgress<string>
        {
            private readonly List<string> _messages;
            public SyncProgress(List<string> messages) { _messages = messages; }
            /// <summary>
            /// Adds on the calling thread, unlike Progress&lt;T&gt; which posts to the captured
            /// context, so every report is in the list by the time the await returns; the lock
            /// guards Add against concurrent reports.
            /// </summary>
            public void Report(string value) { lock (_messages) _messages.Add(value); }
        }
    }
}
