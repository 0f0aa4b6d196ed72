/*
 * Checks a JSON manifest on a server for a newer client version. When one is found and accepted,
 * it starts Updater.exe with the package location and this process's id, then exits through the
 * exit callback. Start stores the server, paths and callbacks in static fields, creates an hourly
 * timer and can run one check at once. ManualCheck follows the same fetch, compare, confirm and
 * launch path, but also reports "no update" and errors back to the caller. The _checking flag
 * under SyncLock lets only one check run at a time; a trigger that arrives while a check runs is
 * dropped.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace ralneVel.Client.Core
{
    /// <summary>更新清单：服务器上清单文件的内容。</summary>
    public class UpdateManifest
    {
        public string version;

        public string packageUrl;

        public string packageHash;

        public bool isForce;

        public string changeLog;
    }

    /// <summary>
    /// 客户端自动更新。
    ///
    /// 检查到新版本就启动 Updater.exe，由它下载更新包、覆盖并重启，然后退出自己。
    /// </summary>
    public static class AutoUpdater
    {
        /// <summary>更新器的文件名。</summary>
        private const string UpdaterExe = "Updater.exe";

        /// <summary>后台每小时查一次。</summary>
        private const int CheckIntervalMs = 60 * 60 * 1000;

        /// <summary>
        /// Protects only the _checking flag. It is held just long enough to test and set the flag,
        /// never across the network request.
        /// </summary>
        private static readonly object SyncLock = new object();

        /// <summary>
        /// Guards the one-time creation of _timer in EnsureTimer, apart from the check flag.
        /// </summary>
        private static readonly object TimerLock = new object();

        private static string _serverUrl;

        private static string _manifestPath;

        private static string _exeName;

        private static bool _force;

        private static Func<UpdateManifest, Task<bool>> _confirm;

        private static Action _exit;

        /// <summary>
        /// Set when a check is claimed and cleared in that check's finally block. Any trigger that
        /// finds it set returns without checking.
        /// </summary>
        private static bool _checking;

        /// <summary>
        /// Created once and then reused by later Start calls. Its first tick comes one interval
        /// after it was created.
        /// </summary>
        private static Timer _timer;

        /// <summary>本机版本号，取自程序集 AssemblyVersion。</summary>
        public static Version LocalVersion
        {
            get
            {
                var v = Assembly.GetEntryAssembly()?.GetName().Version;
                return v ?? new Version(0, 0, 0, 0);
            }
        }

        /// <summary>
        /// 启动时的静默检查：force=true 时不再询问，直接更新。
        /// skipOnce=false 时才做一次检查，true 时只挂上后台定时器。
        /// </summary>
        public static void Start(
            string serverUrl,
            string manifestPath,
            string exeName,
            bool skipOnce,
            bool force,
            Func<UpdateManifest, Task<bool>> confirm,
            Action exit)
        {
            _serverUrl = serverUrl;
            _manifestPath = manifestPath;
            _exeName = exeName;
            _force = force;
            // A null confirm accepts every update. A null exit ends the process with exit code 0.
            _confirm = confirm ?? (m => Task.FromResult(true));
            _exit = exit ?? (() => Environment.Exit(0));

            // A repeated Start replaces the stored server and callbacks, but the existing timer
            // keeps its original schedule.
            EnsureTimer();
            if (!skipOnce)
            {
                CheckNow();
            }
        }

        /// <summary>用户手动点"检查更新"时调用；检查失败时把异常交给 errorCallback。</summary>
        public static void ManualCheck(Action noUpdateCallback, Action<Exception> errorCallback = null)
        {
            lock (SyncLock)
            {
                if (_checking)
                {
                    return;
                }
                _checking = true;
            }
            Task.Run(async () =>
            {
                try
                {
                    var manifest = await FetchManifestAsync(_serverUrl, _manifestPath).ConfigureAwait(false);
                    var remote = ParseVersion(manifest.version);
                    if (remote == null || remote <= LocalVersion)
                    {
                        noUpdateCallback?.Invoke();
                        return;
                    }
                    // A manifest marked isForce, or a Start with force=true, skips the question.
                    // If the user declines, the method returns without calling noUpdateCallback.
                    if (!_force && !manifest.isForce && !await _confirm(manifest).ConfigureAwait(false))
                    {
                        return;
                    }
                    // If launching throws, for example because Updater.exe is missing, _exit is
                    // never reached and the exception goes to errorCallback.
                    LaunchUpdater(_serverUrl, manifest, _exeName);
                    _exit();
                }
                catch (Exception e)
                {
                    // 手动检查失败要让用户知道
                    errorCallback?.Invoke(e);
                }
                finally
                {
                    lock (SyncLock)
                    {
                        _checking = false;
                    }
                }
            });
        }

        private static void CheckNow()
        {
            lock (SyncLock)
            {
                if (_checking)
                {
                    return;
                }
                _checking = true;
            }
            // All failures of an automatic check are swallowed here, including network, manifest
            // and launch errors. Only ManualCheck passes errors on to a caller.
            Task.Run(() =>
            {
                try
                {
                    // _ = 会丢掉异常；这里必须等它完成并把异常带回来处理
                    RunCheckAsync().GetAwaiter().GetResult();
                }
                catch
                {
                }
                finally
                {
                    lock (SyncLock)
                    {
                        _checking = false;
                    }
                }
            });
        }

        /// <summary>
        /// Runs the same sequence as ManualCheck without callbacks. Any exception propagates up to
        /// CheckNow.
        /// </summary>
        private static async Task RunCheckAsync()
        {
            var manifest = await FetchManifestAsync(_serverUrl, _manifestPath).ConfigureAwait(false);
            var remote = ParseVersion(manifest.version);
            if (remote == null || remote <= LocalVersion)
            {
                return;
            }

            if (!_force && !manifest.isForce)
            {
                var go = await _confirm(manifest).ConfigureAwait(false);
                if (!go)
                {
                    return;
                }
            }

            LaunchUpdater(_serverUrl, manifest, _exeName);
            _exit();
        }

        /// <summary>下载并解析更新清单，没有版本号就当格式不对。</summary>
        private static async Task<UpdateManifest> FetchManifestAsync(string serverUrl, string manifestPath)
        {
            var url = CombineUrl(serverUrl, manifestPath);
            using (var client = new HttpClient())
            {
                // Each request may take up to 60 seconds. A timeout or a non-success status throws
                // and ends the check.
                client.Timeout = TimeSpan.FromSeconds(60);
                using (var resp = await client.GetAsync(url).ConfigureAwait(false))
                {
                    resp.EnsureSuccessStatusCode();
                    var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var manifest = JsonConvert.DeserializeObject<UpdateManifest>(json);
                    // A manifest with no version throws as malformed. ManualCheck therefore sends
                    // it to errorCallback instead of reporting "no update".
                    if (manifest == null || string.IsNullOrEmpty(manifest.version))
                    {
                        throw new Exception("更新清单格式不正确");
                    }
                    return manifest;
                }
            }
        }

        /// <summary>把更新包交给 Updater.exe，然后本程序退出。</summary>
        private static void LaunchUpdater(string serverUrl, UpdateManifest manifest, string exeName)
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var updaterPath = Path.Combine(baseDir, UpdaterExe);
            // Checked first, so a missing updater fails the check rather than starting nothing and
            // exiting.
            if (!File.Exists(updaterPath))
            {
                throw new Exception("缺少更新器，无法完成自动更新");
            }

            // The package path is relative to the server URL. A base ending in "/" joined with
            // "update/c.zip" gets exactly one slash between them.
            var packageUrl = CombineUrl(serverUrl, manifest.packageUrl);

            var sb = new StringBuilder();
            sb.Append("--url ").Append(QuoteArg(packageUrl));
            // The hash argument is added only when the manifest carries one.
            if (!string.IsNullOrEmpty(manifest.packageHash))
            {
                sb.Append(" --hash ").Append(QuoteArg(manifest.packageHash));
            }
            sb.Append(" --dir ").Append(QuoteArg(baseDir));
            sb.Append(" --exe ").Append(QuoteArg(exeName));
            // The process id is a plain number, so it goes on the command line unquoted.
            sb.Append(" --pid ").Append(Process.GetCurrentProcess().Id);
            sb.Append(" --marker ").Append(QuoteArg("update.ok"));

            var psi = new ProcessStartInfo();
            psi.FileName = updaterPath;
            psi.WorkingDirectory = baseDir;
            // Starts the updater file directly with the built argument string, not through the
            // shell.
            psi.UseShellExecute = false;
            psi.Arguments = sb.ToString();
            Process.Start(psi);
        }

        private static void EnsureTimer()
        {
            lock (TimerLock)
            {
                if (_timer != null)
                {
                    return;
                }
                // Due time and period are both one hour. The catch keeps an exception in the
                // callback from escaping onto the timer thread.
                _timer = new Timer(_ =>
                {
                    try
                    {
                        CheckNow();
                    }
                    catch
                    {
                        // 后台检查不能连累主程序
                    }
                }, null, CheckIntervalMs, CheckIntervalMs);
            }
        }

        /// <summary>给参数加上双引号，里面的双引号转义成 \"。</summary>
        private static string QuoteArg(string value)
        {
            // Windows 命令行解析规则：一连串反斜杠只有后面跟着双引号时才有特殊含义
            // (见 CommandLineToArgvW 文档的例子二)。
            var sb = new StringBuilder();
            sb.Append('"');
            // Backslashes are counted and written only once the next character is known. Before a
            // quote they are doubled and one more is added to escape the quote; before any other
            // character they stay as they are. For example, a"b becomes "a\"b".
            int backslashes = 0;
            foreach (var c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    sb.Append('\\', backslashes * 2 + 1).Append(c);
                }
                else
                {
                    sb.Append('\\', backslashes).Append(c);
                }
                backslashes = 0;
            }
            // Trailing backslashes are doubled because the closing quote follows them. For
            // example, C:\dir\ becomes "C:\dir\\".
            sb.Append('\\', backslashes * 2).Append('"');
            return sb.ToString();
        }

        /// <summary>版本号格式：3.1.0.0。</summary>
        private static Version ParseVersion(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
            {
                return null;
            }

            Version v;
            return Version.TryParse(s.Trim(), out v) ? v : null;
        }

        private static string CombineUrl(string baseUrl, string relative)
        {
            // Joins the two parts with exactly one slash, whatever slashes they already have at
            // the join.
            return baseUrl.TrimEnd('/') + "/" + relative.TrimStart('/');
        }
    }
}
