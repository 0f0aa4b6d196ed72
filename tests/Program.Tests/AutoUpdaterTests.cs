/*
 * Drives AutoUpdater against a manifest served by a local HttpListener. The tests check that
 * skipOnce makes no request and that a newer version reaches confirm without exiting. They also
 * check that a manual check reports an older version as up to date, and that a manifest without a
 * version gives neither result. Every confirm records the manifest, signals, and answers no.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ralneVel.Client.Core;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// AutoUpdater 是静态的，它的测试都在这一个类里。清单由本机的 HttpListener 提供。
    /// Updater.exe 就在测试程序集旁边，所以 confirm 一律答否，exit 也总是传进去：
    /// 答是就会真的去更新测试目录。
    /// </summary>
    public class AutoUpdaterTests : IDisposable
    {
        private UpdateManifest _asked;
        private readonly ManualResetEventSlim _confirmed = new ManualResetEventSlim();
        /// <summary>
        /// Set by the exit callback. Because confirm answers no, it must stay false.
        /// </summary>
        private bool _exited;

        /// <summary>回调之后后台检查还要跑完 finally 才放下“正在检查”，下一个测试等它一下。</summary>
        public void Dispose() { Thread.Sleep(300); }

        private LocalServer Serve(string manifest)
        {
            return new LocalServer(r => r.Url.AbsolutePath == "/update/manifest_client.json"
                ? Encoding.UTF8.GetBytes(manifest) : new byte[0]);
        }

        private void Start(LocalServer server, bool skipOnce)
        {
            AutoUpdater.Start(server.Url, "update/manifest_client.json", "lorvavel.exe", skipOnce, false,
                m => { _asked = m; _confirmed.Set(); return Task.FromResult(false); },
                () => _exited = true);
        }

        [Fact]
        public void NewerVersion_ReachesConfirm_AndSkipOnceChecksNothing()
        {
            using (var server = Serve("{\"version\":\"9999.0.0.0\",\"packageUrl\":\"update/c.zip\",\"changeLog\":\"修复若干问题\"}"))
            {
                // With skipOnce, the only check would come from the hourly timer, so after a
                // second the server must have seen zero requests.
                Start(server, true);
                Thread.Sleep(1000);
                Assert.Equal(0, server.Requests);

                Start(server, false);
                // Checks run on pool threads, so the test waits on the event that confirm sets
                // rather than on Start.
                Assert.True(_confirmed.Wait(30000), "新版本没有问用户");
                Assert.Equal("9999.0.0.0", _asked.version);
                Assert.Equal("修复若干问题", _asked.changeLog);
                Thread.Sleep(500);
                Assert.False(_exited);
            }
        }

        [Fact]
        public void ManualCheck_OlderVersion_CallsBack_WithoutAsking()
        {
            using (var server = Serve("{\"version\":\"0.0.0.0\",\"packageUrl\":\"update/c.zip\"}"))
            {
                Start(server, true);
                var noUpdate = new ManualResetEventSlim();
                AutoUpdater.ManualCheck(() => noUpdate.Set());
                Assert.True(noUpdate.Wait(30000), "没有回调“已是最新”");
                Assert.False(_confirmed.IsSet);
            }
        }

        [Fact]
        public void ManualCheck_ManifestWithoutVersion_DoesNeither()
        {
            using (var server = Serve("{\"packageUrl\":\"update/c.zip\"}"))
            {
                Start(server, true);
                var noUpdate = new ManualResetEventSlim();
                AutoUpdater.ManualCheck(() => noUpdate.Set());
                // Served fires once the manifest has been sent. The missing version then throws
                // into the absent errorCallback, so no callback may fire during the next second.
                Assert.True(server.Served.Wait(30000), "没有去取清单");
                Assert.False(noUpdate.Wait(1000));
                Assert.False(_confirmed.IsSet);
            }
        }
    }
}
