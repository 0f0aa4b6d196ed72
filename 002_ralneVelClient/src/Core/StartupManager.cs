/*
 * Turns per-user autostart on or off with a value in the current user's Run key that holds the
 * quoted path of the executing assembly. It also reports whether that value currently names this
 * path.
 */
using System;
using System.Reflection;
using Microsoft.Win32;

namespace ralneVel.Client.Core
{
    /// <summary>
    /// 开机自启：在当前用户的 Run 键里登记 lorvavel.exe。
    /// </summary>
    public static class StartupManager
    {
        private const string RunSubKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        private const string ValueName = "ralneVel";

        private static string ExePath
        {
            get { return Assembly.GetExecutingAssembly().Location; }
        }

        /// <summary>本程序是否已登记开机自启。</summary>
        public static bool IsEnabled()
        {
            using (var run = Registry.CurrentUser.OpenSubKey(RunSubKey))
            {
                var value = run == null ? null : run.GetValue(ValueName) as string;
                // Uses a case-insensitive substring match, so the quoted path written by
                // SetEnabled still counts. A value that names another location means autostart is
                // off.
                return !string.IsNullOrEmpty(value)
                    && value.IndexOf(ExePath, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        /// <summary>打开或关掉开机自启。只动本程序自己那一项。</summary>
        public static void SetEnabled(bool enabled)
        {
            using (var run = Registry.CurrentUser.CreateSubKey(RunSubKey))
            {
                // Disabling when the value is already absent does nothing, because throwOnMissing
                // is false.
                if (enabled) run.SetValue(ValueName, "\"" + ExePath + "\"");
                else run.DeleteValue(ValueName, false);
            }
        }
    }
}
