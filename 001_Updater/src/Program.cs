/*
 * Runs a standalone updater. Command-line switches fill static fields, and the form starts only
 * when an install directory, an exe name and either a URL or an existing local zip are present;
 * otherwise a diagnostic log is appended in the temp folder. RunAsync then waits for the main
 * process to exit. It downloads and optionally SHA-256-checks the package, or uses the local zip.
 * It deletes install-directory files the package no longer contains, extracts every entry over the
 * directory, removes any temporary download, writes a marker file and starts the exe again. All
 * state lives in static fields set by ParseArgs, so ParseArgs must run before RunAsync.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Updater
{
    internal static class Program
    {
        private static string PackageUrl;
        private static string PackageHash;
        private static string ZipPath;
        private static string TempZip;
        private static string InstallDir;
        private static string ExeName;
        /// <summary>
        /// Stays -1 unless --pid carries a positive integer; WaitForMainExit treats any value of
        /// zero or below as nothing to wait for.
        /// </summary>
        private static int MainPid = -1;

        /// <summary>
        /// Single top-level folder name removed from every entry path; DetectContentRoot sets it
        /// and EntryTarget reads it, so detection must run before any target is computed.
        /// </summary>
        private static string _stripRoot;

        // 安装目录里的运行时数据文件：更新时既不覆盖，也不删除
        private static readonly string[] RuntimeDataFiles = new[] { "servers.json", "upd_restart.args" };
        /// <summary>
        /// Files with these extensions are never removed by DeleteObsoleteFiles, although
        /// extraction may still overwrite them if the package contains them.
        /// </summary>
        private static readonly string[] NoDeleteExtensions = new[] { ".json" };
        // 更新后写入的状态标记文件
        private const string DefaultMarker = "update.ok";
        /// <summary>
        /// --marker may replace this name; BuildSkipSet protects both the default and the custom
        /// name.
        /// </summary>
        private static string MarkerName = DefaultMarker;
        /// <summary>
        /// Set by the form so the update runs only once per process even if OnShown fires again.
        /// </summary>
        internal static bool UpgradeStarted;

        [STAThread]
        private static void Main()
        {
            // Element 0 of GetCommandLineArgs is the executable path, so it is skipped.
            var args = Environment.GetCommandLineArgs().Skip(1).ToArray();

            if (!ParseArgs(args))
            {
                // The values parsed so far are logged so a bad launch can be traced; the message
                // loop is never started in this case.
                DumpDiagnostics(args);
                MessageBox.Show("更新器参数错误，无法完成更新。", "自动更新",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new UpdaterForm());
        }

        private static void DumpDiagnostics(string[] args)
        {
            // Any I/O failure is swallowed because the log is only a diagnostic aid and the caller
            // reports the error itself.
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("==== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " ====");
                sb.AppendLine("[raw] " + Environment.CommandLine);
                for (int i = 0; i < args.Length; i++) sb.AppendLine("[arg" + i + "]=" + args[i]);
                sb.AppendLine("url=" + (PackageUrl ?? "<null>"));
                sb.AppendLine("hash=" + (PackageHash ?? "<null>"));
                sb.AppendLine("zip=" + (ZipPath ?? "<null>"));
                sb.AppendLine("zipExists=" + (!string.IsNullOrEmpty(ZipPath) && File.Exists(ZipPath)));
                sb.AppendLine("dir=" + (InstallDir ?? "<null>"));
                sb.AppendLine("exe=" + (ExeName ?? "<null>"));
                sb.AppendLine("pid=" + MainPid);
                sb.AppendLine();
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "updater_diag.log"), sb.ToString());
            }
            catch { }
        }

        private static bool ParseArgs(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                // Unknown switches and stray values are ignored, a repeated switch overwrites the
                // earlier value, and a switch in last position gets null.
                switch (args[i])
                {
                    case "--url":
                        PackageUrl = Next(args, ref i);
                        break;
                    case "--hash":
                        PackageHash = Next(args, ref i);
                        break;
                    case "--zip":
                        ZipPath = Next(args, ref i);
                        break;
                    case "--dir":
                        InstallDir = Next(args, ref i);
                        break;
                    case "--exe":
                        ExeName = Next(args, ref i);
                        break;
                    case "--pid":
                        // A non-numeric or non-positive pid leaves MainPid at -1.
                        if (ParsePid(Next(args, ref i), out var pid)) MainPid = pid;
                        break;
                    case "--marker":
                        var m = Next(args, ref i);
                        if (!string.IsNullOrWhiteSpace(m)) MarkerName = m.Trim();
                        break;
                }
            }
            // A URL alone is a sufficient source, while a zip path must also exist on disk now;
            // for example "--dir C:\app --exe a.exe --zip missing.zip" returns false.
            return !string.IsNullOrEmpty(InstallDir) && !string.IsNullOrEmpty(ExeName)
                && (!string.IsNullOrEmpty(PackageUrl) || (!string.IsNullOrEmpty(ZipPath) && File.Exists(ZipPath)));
        }

        /// <summary>
        /// Advances i past the consumed value so the loop does not read it as a switch; at the last
        /// index it returns null without moving.
        /// </summary>
        private static string Next(string[] args, ref int i) { return i + 1 < args.Length ? args[++i] : null; }
        private static bool ParsePid(string s, out int pid)
        {
            return int.TryParse(s, out pid) && pid > 0;
        }

        /// <summary>
        /// Files cannot be replaced while the main program still runs, so waiting comes first. If
        /// download, hash check or extraction throws, the exception reaches the caller after the
        /// temp zip is removed, and no marker is written and nothing is relaunched.
        /// </summary>
        internal static async Task RunAsync(IProgress<UpdateReport> progress)
        {
            // A percent of -1 makes the form show a marquee bar.
            Report(progress, "正在等待主程序退出…", -1);
            await Task.Run(() => WaitForMainExit());

            try
            {
                var package = await ResolvePackage(progress);

                Report(progress, "正在更新文件中，请勿关闭…", -1);
                await Task.Run(() => ApplyPackage(package));
            }
            finally
            {
                // Removes the downloaded file even when verification or extraction throws; a local
                // --zip is never deleted because TempZip stays null for it.
                await Task.Run(() => CleanupTempZip());
            }
            await Task.Run(() => WriteOkMarker());

            Report(progress, "正在启动程序…", 100);
            await Task.Run(() => RelaunchApp());
        }

        private static void Report(IProgress<UpdateReport> progress, string stage, int percent)
        {
            progress?.Report(new UpdateReport { Stage = stage, Percent = percent });
        }

        private static void WaitForMainExit()
        {
            if (MainPid <= 0) return;
            try
            {
                using (var p = Process.GetProcessById(MainPid))
                {
                    // Waits up to 60 s, then kills the process and waits 5 s more; any error, such
                    // as GetProcessById throwing because the process is already gone, is ignored
                    // and the update proceeds.
                    if (!p.WaitForExit(60000))
                    {
                        try { p.Kill(); p.WaitForExit(5000); } catch { }
                    }
                }
            }
            catch { }
        }

        private static async Task<string> ResolvePackage(IProgress<UpdateReport> progress)
        {
            if (!string.IsNullOrEmpty(PackageUrl))
            {
                // A fresh GUID in the name keeps this download from colliding with earlier
                // temporary files.
                TempZip = Path.Combine(Path.GetTempPath(), "zyRemote_upd_" + Guid.NewGuid().ToString("N") + ".zip");
                await DownloadAsync(PackageUrl, TempZip, progress);

                // The check is skipped when no --hash was given; a URL always takes priority over
                // --zip.
                if (!string.IsNullOrEmpty(PackageHash) && !VerifyHash(TempZip, PackageHash))
                    throw new Exception("更新包校验失败（SHA256 不匹配）");

                return TempZip;
            }
            if (!string.IsNullOrEmpty(ZipPath) && File.Exists(ZipPath)) return ZipPath;
            throw new Exception("未提供有效的更新包");
        }

        private static async Task DownloadAsync(string url, string destPath, IProgress<UpdateReport> progress)
        {
            Report(progress, "正在下载更新包 0%", 0);

            using (var wc = new WebClient())
            {
                // Each percentage change is forwarded through the same IProgress so the form
                // updates its bar during the download.
                wc.DownloadProgressChanged += (s, e) =>
                {
                    progress?.Report(new UpdateReport
                    {
                        Stage = "正在下载更新包 " + e.ProgressPercentage + "%",
                        Percent = e.ProgressPercentage
                    });
                };
                await wc.DownloadFileTaskAsync(url, destPath);
            }

            Report(progress, "正在校验更新包…", 100);
        }

        private static void ApplyPackage(string packagePath)
        {
            // Deletion runs before extraction and both use the same skip set, so protected files
            // are neither removed nor overwritten.
            var skip = BuildSkipSet();

            using (var archive = ZipFile.OpenRead(packagePath))
            {
                DetectContentRoot(archive);
                DeleteObsoleteFiles(archive, skip);

                foreach (var entry in archive.Entries)
                {
                    if (IsDirectoryEntry(entry)) continue;

                    var target = EntryTarget(entry);
                    // An empty target means the entry was the stripped root folder itself.
                    if (skip.Contains(target) || string.IsNullOrEmpty(target)) continue;

                    var dir = Path.GetDirectoryName(target);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                    // Overwrite is true so existing files are replaced in place.
                    entry.ExtractToFile(target, true);
                }
            }
        }

        /// <summary>
        /// Example: entries "pkg/a.exe" and "pkg/lib/b.dll" give one top folder and no root file,
        /// so _stripRoot becomes "pkg" and files land directly in InstallDir. A non-empty file at
        /// the root or a second folder disables stripping; zero-length root entries do not count.
        /// </summary>
        private static void DetectContentRoot(ZipArchive archive)
        {
            _stripRoot = null;

            var topDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool hasRootFile = false;

            foreach (var entry in archive.Entries)
            {
                var n = entry.FullName.Replace('\\', '/').Trim('/');
                if (n.Length == 0) continue;

                int slash = n.IndexOf('/');
                if (slash < 0)
                {
                    if (entry.Length > 0) hasRootFile = true;
                }
                else
                {
                    topDirs.Add(n.Substring(0, slash));
                }
            }

            if (!hasRootFile && topDirs.Count == 1)
                _stripRoot = topDirs.First();
        }

        private static HashSet<string> BuildSkipSet()
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                // A running executable is locked by Windows, so the updater's own exe is excluded;
                // if MainModule throws, the catch simply leaves it out of the set.
                var exe = Process.GetCurrentProcess().MainModule;
                if (exe != null) set.Add(Path.GetFullPath(exe.FileName));
            }
            catch { }

            if (!string.IsNullOrEmpty(InstallDir))
            {
                set.Add(Path.GetFullPath(Path.Combine(InstallDir, "Updater.exe.config")));
                set.Add(Path.GetFullPath(Path.Combine(InstallDir, DefaultMarker)));
                if (!string.Equals(MarkerName, DefaultMarker, StringComparison.OrdinalIgnoreCase))
                    set.Add(Path.GetFullPath(Path.Combine(InstallDir, MarkerName)));
                foreach (var f in RuntimeDataFiles)
                    set.Add(Path.GetFullPath(Path.Combine(InstallDir, f)));
            }

            return set;
        }

        /// <summary>
        /// Builds the set of full paths the package will write. Any other file under InstallDir, in
        /// any subfolder, is deleted unless it is skipped or has a protected extension. Failed
        /// deletions are ignored.
        /// </summary>
        private static void DeleteObsoleteFiles(ZipArchive archive, HashSet<string> skip)
        {
            if (string.IsNullOrEmpty(InstallDir) || !Directory.Exists(InstallDir)) return;

            var wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in archive.Entries)
            {
                if (IsDirectoryEntry(e)) continue;
                var t = EntryTarget(e);
                if (!string.IsNullOrEmpty(t)) wanted.Add(Path.GetFullPath(t));
            }

            foreach (var file in Directory.EnumerateFiles(InstallDir, "*", SearchOption.AllDirectories))
            {
                var full = Path.GetFullPath(file);
                if (skip.Contains(full)) continue;
                if (IsNoDeleteFile(full)) continue;
                if (wanted.Contains(full)) continue;

                try { File.Delete(full); } catch { }
            }

            // A child path is always longer than its parent, so sorting by length descending
            // removes emptied children before their parent is tested, letting whole empty trees go
            // in one pass.
            foreach (var dir in Directory.EnumerateDirectories(InstallDir, "*", SearchOption.AllDirectories)
                                    .OrderByDescending(d => d.Length))
            {
                try
                {
                    if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
                        Directory.Delete(dir);
                }
                catch { }
            }
        }

        private static bool IsNoDeleteFile(string fullPath)
        {
            var ext = Path.GetExtension(fullPath);
            if (string.IsNullOrEmpty(ext)) return false;
            foreach (var n in NoDeleteExtensions)
                if (string.Equals(ext, n, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static bool IsDirectoryEntry(ZipArchiveEntry entry)
        {
            // Zip directory entries end in a separator and carry no data to extract.
            return entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\");
        }

        /// <summary>
        /// Example: with _stripRoot "pkg", "pkg/lib/b.dll" becomes "lib\b.dll" and then
        /// InstallDir\lib\b.dll. The first segment is cut without comparing it to _stripRoot,
        /// relying on detection having found a single shared folder. A name containing ".." or an
        /// absolute path is reduced to its last segment and lands directly in InstallDir.
        /// </summary>
        private static string EntryTarget(ZipArchiveEntry entry)
        {
            var name = entry.FullName.Replace('/', Path.DirectorySeparatorChar);

            if (!string.IsNullOrEmpty(_stripRoot))
            {
                int slash = name.IndexOf(Path.DirectorySeparatorChar);
                name = slash >= 0 ? name.Substring(slash + 1) : "";
            }

            if (string.IsNullOrEmpty(name)) return "";
            if (name.Contains("..") || Path.IsPathRooted(name)) name = Path.GetFileName(name);

            return Path.GetFullPath(Path.Combine(InstallDir, name));
        }

        private static void CleanupTempZip()
        {
            if (string.IsNullOrEmpty(TempZip)) return;
            try { if (File.Exists(TempZip)) File.Delete(TempZip); } catch { }
        }

        private static void RelaunchApp()
        {
            // If the exe is absent after the update nothing is started and no error is raised.
            var path = Path.Combine(InstallDir, ExeName);
            if (!File.Exists(path)) return;
            Process.Start(new ProcessStartInfo
            {
                FileName = path,
                WorkingDirectory = InstallDir,
                UseShellExecute = false
            });
        }

        private static void WriteOkMarker()
        {
            // The marker holds the local time; write errors are ignored.
            try { File.WriteAllText(Path.Combine(InstallDir, MarkerName), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")); } catch { }
        }

        /// <summary>
        /// Hashes the file into lowercase hex and compares it case-insensitively against the
        /// trimmed expected value, so uppercase or padded input still matches.
        /// </summary>
        private static bool VerifyHash(string path, string expectedSha256)
        {
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(path))
            {
                var hash = sha.ComputeHash(fs);
                var sb = new StringBuilder(hash.Length * 2);
                foreach (var b in hash) sb.Append(b.ToString("x2"));
                return string.Equals(sb.ToString(), expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
