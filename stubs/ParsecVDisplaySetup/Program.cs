/*
 * Stand-in for ParsecVDisplay-v0.45-setup.exe, the virtual display driver's installer. A device
 * driver is not rebuilt here, so this program installs nothing: it takes the silent switches that
 * ParsecVDisplayInstaller.InstallAsync passes (/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP-) and
 * registers what the installer's callers look for: an uninstall entry whose DisplayName holds
 * "Parsec" under HKLM (IsInstalled), and the "ParsecVDisplay" autostart value under HKCU's Run key
 * (which InstallAsync then removes). Exit code 0 once both are registered, 1 when they could not be.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace ParsecVDisplaySetup
{
    internal static class Program
    {
        private const string UninstallSubKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ParsecVDisplay_is1";
        private const string RunSubKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        private static int Main(string[] args)
        {
            try
            {
                string installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ParsecVDisplay");
                using (var uninstall = Registry.LocalMachine.CreateSubKey(UninstallSubKey))
                {
                    uninstall.SetValue("DisplayName", "ParsecVDisplay v0.45");
                    uninstall.SetValue("DisplayVersion", "0.45");
                    uninstall.SetValue("InstallLocation", installDir);
                }
                using (var run = Registry.CurrentUser.CreateSubKey(RunSubKey))
                {
                    run.SetValue("ParsecVDisplay", "\"" + Path.Combine(installDir, "ParsecVDisplay.exe") + "\"");
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
