/*
 * Finds, installs and configures the virtual display driver package that ships next to the client.
 * IsInstalled scans the machine's uninstall registry entries, while IsGuiAvailable and
 * TryLaunchGui only probe the fixed GuiPaths. InstallAsync runs the setup file named by SetupPath
 * silently on a worker thread and waits for it. On a zero exit code it calls DisableAutoStart so
 * the tray window is not started at logon. No member keeps state between calls, and results come
 * back as bool returns, out error strings or progress messages.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace ralneVel.Client.Core
{
    /// <summary>
    /// 客户端自带 ParsecVDisplay 安装包，首次启动时静默安装。
    /// 安装包放在程序目录旁边。
    /// </summary>
    public static class ParsecVDisplayInstaller
    {
        // Program Files\ParsecVDisplay 是它最常见的安装位置，先试这两处，省得去注册表里翻 InstallLocation
        private static readonly string[] GuiPaths = new[]
        {
            @"C:\Program Files\ParsecVDisplay\ParsecVDisplay.exe",
            @"C:\Program Files (x86)\ParsecVDisplay\ParsecVDisplay.exe",
        };

        // 卸载项里的名字可能叫 "Parsec ..." 或者带 "Virtual Display"，两种说法都要认。
        private static readonly string[] RegistryKeywords = new[] { "Parsec", "Virtual Display" };

        private const string SetupFileName = "ParsecVDisplay-v0.45-setup.exe";

        /// <summary>获取安装包绝对路径，和程序集放在同一目录。</summary>
        public static string SetupPath
        {
            get
            {
                // The path is rebuilt on every read from the executing assembly's location, so an
                // assembly in C:\App gives C:\App plus the setup file name. If no directory can be
                // taken, the bare name is returned, and File.Exists then resolves it against the
                // current directory.
                var bin = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (bin == null)
                {
                    return SetupFileName;
                }
                return Path.Combine(bin, SetupFileName);
            }
        }

        /// <summary>检测 ParsecVDisplay 驱动是否已经安装。</summary>
        public static bool IsInstalled()
        {
            // 同时看 32/64 位视图，装进 Wow6432Node 和装进本机的都认
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                // Each registry view is opened on its own because a process sees only one of them
                // by default. A view without an Uninstall key just moves on to the next view.
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (var uninstall = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                {
                    if (uninstall == null)
                    {
                        continue;
                    }
                    foreach (var sub in uninstall.GetSubKeyNames())
                    {
                        using (var key = uninstall.OpenSubKey(sub))
                        {
                            if (key == null)
                            {
                                continue;
                            }
                            var name = key.GetValue("DisplayName") as string;
                            if (string.IsNullOrEmpty(name))
                            {
                                continue;
                            }
                            // Any case-insensitive substring match on DisplayName counts, and the
                            // first match returns true. Entries that cannot be opened or have no
                            // DisplayName are skipped.
                            if (RegistryKeywords.Any(k => name.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0))
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// ParsecVDisplay.exe 是否在常见安装位置，它会弹个托盘小窗口，用来重装/反安装/运行诊断。
        /// </summary>
        public static bool IsGuiAvailable
        {
            get
            {
                // Only the two fixed paths are checked, so an install in another folder reads as
                // unavailable even when IsInstalled is true.
                return GuiPaths.Any(File.Exists);
            }
        }

        /// <summary>
        /// 启动 ParsecVDisplay。已经在运行的话再启动一遍它自己会退出（单实例），所以不用先查。
        /// </summary>
        public static bool TryLaunchGui(out string error)
        {
            error = null;
            foreach (var path in GuiPaths)
            {
                // Paths are tried in order and the first existing one wins. If starting it throws,
                // the exception message is returned at once and the other path is never tried.
                if (!File.Exists(path))
                {
                    continue;
                }
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = path,
                        UseShellExecute = true,
                        WorkingDirectory = Path.GetDirectoryName(path) ?? string.Empty,
                    });
                    return true;
                }
                catch (Exception e)
                {
                    error = e.Message;
                    return false;
                }
            }
            // Reached only when neither path exists, so a false return always carries a non-null
            // error.
            error = "未找到 ParsecVDisplay.exe，请先安装驱动";
            return false;
        }

        /// <summary>
        /// 静默安装 ParsecVDisplay 驱动。成功返回 true。
        /// </summary>
        public static async Task<bool> InstallAsync(IProgress<string> progress = null)
        {
            // A missing setup file is reported with its full path, and the method returns false
            // before any worker task starts.
            if (!File.Exists(SetupPath))
            {
                progress?.Report("安装包不存在：" + SetupPath);
                return false;
            }

            progress?.Report("正在启动 ParsecVDisplay 静默安装...");

            // WaitForExit blocks until setup finishes, so the wait runs on a thread-pool task
            // rather than the caller's thread. Any exception inside becomes a progress message and
            // a false result instead of escaping the task.
            return await Task.Run(() =>
            {
                try
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = SetupPath,
                        Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP-",
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        WindowStyle = ProcessWindowStyle.Hidden,
                    };

                    using (var process = Process.Start(psi))
                    {
                        if (process == null)
                        {
                            progress?.Report("无法启动安装进程");
                            return false;
                        }
                        // Inno Setup 在 /VERYSILENT 下通常 0 退出
                        process.WaitForExit();
                        progress?.Report($"安装进程退出码：{process.ExitCode}");
                        // The exit code is reported before it is tested. A non-zero code returns
                        // false and leaves autostart untouched.
                        if (process.ExitCode != 0)
                        {
                            return false;
                        }
                        // 这里只需要它的虚拟显示驱动，不需要托盘窗口开机自启。
                        // 注意只是从 Run 键里摘掉自启，不能去杀进程。
                        string autoStartError;
                        // Failing to remove the autostart entry is only reported, and the install
                        // still returns true.
                        if (DisableAutoStart(out autoStartError))
                        {
                            progress?.Report("已把 ParsecVDisplay 的开机自启删掉（只需要它的驱动，不需要那个窗口）");
                        }
                        else
                        {
                            progress?.Report("删掉 ParsecVDisplay 开机自启失败：" + autoStartError);
                        }
                        return true;
                    }
                }
                catch (Exception e)
                {
                    progress?.Report("安装异常：" + e.Message);
                    return false;
                }
            });
        }

        private const string AutoStartSubKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        private const string AutoStartValueName = "ParsecVDisplay";

        /// <summary>
        /// 把 ParsecVDisplay 从开机自启里去掉。只删它自己登记的那一项，不碰别的自启项。
        /// </summary>
        public static bool DisableAutoStart(out string error)
        {
            error = null;
            // CurrentUser 和 LocalMachine 下都可能登记了，两边都试。
            bool anyDeleted = false;
            foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            {
                try
                {
                    using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
                    using (var run = baseKey.OpenSubKey(AutoStartSubKey, true))
                    {
                        // A hive is skipped when its Run key is missing or has no value with this
                        // exact name. Opening the key writable can throw, for example under
                        // LocalMachine without the needed rights.
                        if (run == null || run.GetValue(AutoStartValueName) == null)
                        {
                            continue;
                        }
                        run.DeleteValue(AutoStartValueName, false);
                        anyDeleted = true;
                    }
                }
                catch (Exception e)
                {
                    // error keeps the latest message. A CurrentUser failure resets anyDeleted, but
                    // a LocalMachine failure after a CurrentUser deletion leaves it true, so the
                    // method can return true with error also set.
                    if (hive == RegistryHive.CurrentUser)
                    {
                        anyDeleted = false;
                    }
                    error = e.Message;
                }
            }
            // The fallback text is used only when nothing was deleted and nothing threw, so a
            // false return always carries an error.
            if (!anyDeleted && error == null)
            {
                error = "两处 Run 键里都没有它的自启项";
            }
            return anyDeleted;
        }
    }
}
