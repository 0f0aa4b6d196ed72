/*
 * Runs the built Updater.exe under mono as a separate process against a temporary install folder.
 * The folder is seeded with config files that must survive and with a stale file and folder that
 * must disappear. MakePackage compiles a tiny program that writes relaunched.txt beside itself
 * when started, and zips it with a readme and a data file. The tests hand that zip over either as
 * a URL served by LocalServer with its SHA-256, or as a local path. They then check the replaced
 * files, the kept config, the marker file and the relaunch. The failure tests check that a hash
 * mismatch leaves the folder alone and that missing --dir arguments are logged. Every wait has a
 * timeout, Kill only ends the updater the test started, and Dispose removes the whole temporary
 * root.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.CSharp;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// 以用户的方式跑编译好的 Updater.exe：Mono 下的独立进程，显示由 xvfb-run 提供，
    /// 临时安装目录；每次等待都有上限，只结束自己启动的进程。
    /// </summary>
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// Unique per instance, so concurrent or repeated runs never share files.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "updater_test_" + Guid.NewGuid().ToString("N"));
        private readonly string _inst;
        private readonly string _tmp;

        public UpdaterTests()
        {
            // inst is passed as --dir; tmp becomes the updater's TMPDIR, where the diagnostic log
            // is expected.
            _inst = Directory.CreateDirectory(Path.Combine(_root, "inst")).FullName;
            _tmp = Directory.CreateDirectory(Path.Combine(_root, "tmp")).FullName;
            File.WriteAllText(Path.Combine(_inst, "servers.json"), "[\"keep\"]");
            File.WriteAllText(Path.Combine(_inst, "settings.json"), "{\"keep\":1}");
            File.WriteAllText(Path.Combine(_inst, "obsolete.txt"), "old");
            Directory.CreateDirectory(Path.Combine(_inst, "gone"));
            File.WriteAllText(Path.Combine(_inst, "gone", "x.txt"), "old");
        }

        public void Dispose()
        {
            try { Directory.Delete(_root, true); } catch { }
        }

        [Fact]
        public void Url_WithRightHash_ReplacesFilesWritesMarkerAndRelaunches()
        {
            var zip = MakePackage("app/");
            // Runs true to completion, so --pid gets the id of a process that has already exited.
            var ended = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false });
            ended.WaitForExit();
            using (var server = new LocalServer(r => File.ReadAllBytes(zip)))
            using (var p = StartUpdater("--url", server.Url + "package.zip", "--hash", Sha256(zip), "--dir", _inst,
                "--exe", "lorvavel.exe", "--pid", ended.Id.ToString()))
            {
                // Disposing the process object in using does not stop it, so the exit itself is
                // waited for, capped at 60 seconds.
                Assert.True(p.WaitForExit(60000), "更新器没有自己退出");
            }

            Assert.Equal("v2", File.ReadAllText(Path.Combine(_inst, "readme.txt")));
            Assert.True(File.Exists(Path.Combine(_inst, "data", "x.txt")));
            // The package's app/ prefix is stripped, so the files land directly in the install
            // folder.
            Assert.False(Directory.Exists(Path.Combine(_inst, "app")));
            Assert.False(File.Exists(Path.Combine(_inst, "obsolete.txt")));
            Assert.False(Directory.Exists(Path.Combine(_inst, "gone")));
            Assert.Equal("[\"keep\"]", File.ReadAllText(Path.Combine(_inst, "servers.json")));
            Assert.Equal("{\"keep\":1}", File.ReadAllText(Path.Combine(_inst, "settings.json")));
            Assert.True(File.Exists(Path.Combine(_inst, "update.ok")));
            // The relaunched program runs on its own after the updater exits, so its output is
            // polled for.
            Assert.True(WaitFor(() => File.Exists(Path.Combine(_inst, "relaunched.txt")), 20000), "--exe 没有被重新启动");
        }

        [Fact]
        public void Zip_WithOtherMarker_KeepsRootLayoutAndWritesThatMarker()
        {
            // Empty prefix: the entries sit at the root of the zip.
            var zip = MakePackage("");
            // 用绝对路径打包的条目也只落在安装目录里
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Update))
            using (var w = new StreamWriter(archive.CreateEntry(Path.Combine(_root, "rooted.txt")).Open())) w.Write("r");
            using (var p = StartUpdater("--zip", zip, "--dir", _inst, "--exe", "lorvavel.exe", "--marker", "done.flag"))
            {
                Assert.True(p.WaitForExit(60000), "更新器没有自己退出");
            }

            Assert.Equal("v2", File.ReadAllText(Path.Combine(_inst, "readme.txt")));
            Assert.True(File.Exists(Path.Combine(_inst, "data", "x.txt")));
            Assert.False(File.Exists(Path.Combine(_inst, "obsolete.txt")));
            Assert.True(File.Exists(Path.Combine(_inst, "done.flag")));
            Assert.False(File.Exists(Path.Combine(_root, "rooted.txt")));
            Assert.Equal("r", File.ReadAllText(Path.Combine(_inst, "rooted.txt")));
            // When --marker is given, only that file is written and update.ok is not.
            Assert.False(File.Exists(Path.Combine(_inst, "update.ok")));
            Assert.True(WaitFor(() => File.Exists(Path.Combine(_inst, "relaunched.txt")), 20000), "--exe 没有被重新启动");
        }

        [Fact]
        public void Url_WithWrongHash_LeavesInstallFolderUntouched()
        {
            var zip = MakePackage("app/");
            using (var server = new LocalServer(r => File.ReadAllBytes(zip)))
            using (var p = StartUpdater("--url", server.Url + "package.zip", "--hash", new string('0', 64), "--dir", _inst, "--exe", "lorvavel.exe"))
            {
                try
                {
                    // Waiting for the download first means the 3-second check below covers the
                    // time after the hash check, not the time before the download.
                    Assert.True(server.Served.Wait(60000), "更新包没有被下载");
                    // 校验失败后弹出错误框并停在那里，不会自己退出
                    Assert.False(p.WaitForExit(3000), "校验失败后更新器不该继续");
                }
                finally { Kill(p); }
            }

            Assert.True(File.Exists(Path.Combine(_inst, "obsolete.txt")));
            Assert.True(File.Exists(Path.Combine(_inst, "gone", "x.txt")));
            Assert.False(File.Exists(Path.Combine(_inst, "readme.txt")));
            Assert.False(File.Exists(Path.Combine(_inst, "update.ok")));
        }

        [Fact]
        public void MissingDir_AppendsArgumentsToDiagLog()
        {
            var log = Path.Combine(_tmp, "updater_diag.log");
            File.WriteAllText(log, "earlier\n");
            // No --dir is given, and the URL points at port 9 on localhost; only the log entry
            // "dir=<null>" is awaited.
            using (var p = StartUpdater("--url", "http://127.0.0.1:9/p.zip", "--exe", "lorvavel.exe"))
            {
                try
                {
                    Assert.True(WaitFor(() => File.ReadAllText(log).Contains("dir=<null>"), 60000), "没有写诊断日志");
                }
                finally { Kill(p); }
            }

            var text = File.ReadAllText(log);
            // The earlier line survives, so the log is appended to, not replaced.
            Assert.StartsWith("earlier\n", text);
            Assert.Contains("[arg0]=--url", text);
            // Arguments are logged by index in the order passed: --url, the URL, --exe,
            // lorvavel.exe, so arg3 is the exe name.
            Assert.Contains("[arg3]=lorvavel.exe", text);
        }

        private Process StartUpdater(params string[] args)
        {
            var updater = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater.exe");
            // Each argument is wrapped in double quotes so temp paths with spaces stay single
            // arguments.
            var psi = new ProcessStartInfo("mono", Quote(updater) + " " + string.Join(" ", Array.ConvertAll(args, Quote)))
            {
                UseShellExecute = false,
                WorkingDirectory = _root,
            };
            // Mono's temp path follows TMPDIR, so the updater's temp output lands in _tmp instead
            // of the shared temp folder.
            psi.EnvironmentVariables["TMPDIR"] = _tmp;
            return Process.Start(psi);
        }

        /// <summary>包里有 lorvavel.exe（被重启时在自己目录留下 relaunched.txt）、readme.txt 和 data/x.txt。</summary>
        private string MakePackage(string top)
        {
            // Compiled into _root, outside inst, so the only copy in the install folder comes from
            // the update.
            var exe = Path.Combine(_root, "lorvavel.exe");
            var result = new CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { GenerateExecutable = true, OutputAssembly = exe },
                "class P { static void Main() { System.IO.File.WriteAllText(System.IO.Path.Combine(" +
                "System.AppDomain.CurrentDomain.BaseDirectory, \"relaunched.txt\"), \"1\"); } }");
            Assert.False(result.Errors.HasErrors);

            var zip = Path.Combine(_root, "package.zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                // top is "app/" or "", and it decides whether the files sit in a subfolder of the
                // zip or at its root.
                archive.CreateEntryFromFile(exe, top + "lorvavel.exe");
                using (var w = new StreamWriter(archive.CreateEntry(top + "readme.txt").Open())) w.Write("v2");
                using (var w = new StreamWriter(archive.CreateEntry(top + "data/x.txt").Open())) w.Write("x");
            }
            return zip;
        }

        private static string Sha256(string path)
        {
            // Uppercase hex with the dashes removed, so bytes AB-CD give "ABCD"; the full digest
            // is 64 characters.
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "");
        }

        private static string Quote(string s) { return "\"" + s + "\""; }

        /// <summary>
        /// Polls every 100 ms until the timeout; an IOException counts as not yet, because the file
        /// may be missing or still being written.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, int timeoutMs)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                try { if (condition()) return true; } catch (IOException) { }
                Thread.Sleep(100);
            }
            return false;
        }

        private static void Kill(Process p)
        {
            // HasExited or Kill throw InvalidOperationException when there is no running process;
            // that case is ignored, and the exit wait is capped at 10 seconds.
            try { if (!p.HasExited) { p.Kill(); p.WaitForExit(10000); } } catch (InvalidOperationException) { }
        }
    }
}
