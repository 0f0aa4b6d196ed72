/*
 * Tests LicenseService against a local server. An "unpaid" answer counts as a successful query and
 * is remembered, but the verdict stays Unknown. State-change events fire only when a remembered
 * answer changes. Server error codes and unreachable servers return an error text and leave
 * nothing remembered. An empty device id is denied without any request.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using ralneVel.Client.Core;
using Xunit;

namespace Program.Tests
{
    /// <summary>授权服务端由本机的 HttpListener 代替，它总是答复没付款。</summary>
    public class LicenseServiceTests
    {
        private static byte[] Json(string text) { return Encoding.UTF8.GetBytes(text); }

        [Fact]
        public async Task RefusingServer_IsAnAnswer_ButOnlyAGrace()
        {
            decimal price = 39.9m;
            string lastPath = null, lastBody = null;
            using (var server = new LocalServer(r =>
            {
                lastPath = r.HttpMethod + " " + r.Url.AbsolutePath;
                using (var reader = new StreamReader(r.InputStream)) lastBody = reader.ReadToEnd();
                // Price is read on each request, so changing the local variable later changes what
                // the server answers.
                return Json("{\"Code\":200,\"Data\":{\"IsBound\":false,\"Amount\":0,\"Price\":" + price + ",\"ProductName\":\"投屏授权\"}}");
            }))
            using (var license = new LicenseService(server.Url))
            {
                int changes = 0;
                license.OnStateChanged += id => changes++;

                // The first answer for a device counts as a change, so OnStateChanged fires once.
                var answer = await license.QueryAsync("dev-1", "Pad 5", "Acme");

                Assert.Equal("POST /api/device/status", lastPath);
                Assert.Contains("\"DeviceId\":\"dev-1\"", lastBody);
                Assert.True(answer.QuerySucceeded);
                Assert.False(answer.IsBound);
                // A successful "not bound" answer still leaves the verdict Unknown, not Denied.
                Assert.Equal(LicenseVerdict.Unknown, license.Check("dev-1"));
                var known = license.LastKnown("dev-1");
                Assert.Equal(39.9m, known.Price);
                Assert.Equal("投屏授权", known.ProductName);
                Assert.Equal(1, changes);

                // An identical repeat answer raises no event. Only the price change below raises
                // one, bringing the count to 2.
                await license.QueryAsync("dev-1");
                Assert.Equal(1, changes);

                price = 49m;
                await license.QueryAsync("dev-1");
                Assert.Equal(2, changes);
                Assert.Equal(49m, license.LastKnown("dev-1").Price);
            }
        }

        [Fact]
        public async Task ServerErrorAndUnreachableServer_AreErrors_NotCached()
        {
            using (var server = new LocalServer(r => Json("{\"Code\":500,\"Msg\":\"授权服务器维护中\"}")))
            using (var license = new LicenseService(server.Url))
            {
                var answer = await license.QueryAsync("dev-2");
                Assert.False(answer.QuerySucceeded);
                Assert.Equal("授权服务器维护中", answer.Error);
                // An error answer stores nothing for LastKnown, and the verdict stays Unknown.
                Assert.Null(license.LastKnown("dev-2"));
                Assert.Equal(LicenseVerdict.Unknown, license.Check("dev-2"));
            }

            // FreePort returns a port with no listener, so the connection fails and the query
            // returns an error text instead of throwing.
            using (var license = new LicenseService("http://127.0.0.1:" + LocalServer.FreePort()))
            {
                var answer = await license.QueryAsync("dev-3");
                Assert.False(answer.QuerySucceeded);
                Assert.False(string.IsNullOrEmpty(answer.Error));
                Assert.Equal(LicenseVerdict.Unknown, license.Check("dev-3"));
            }
        }

        [Fact]
        public async Task EmptyDeviceId_IsDenied_WithoutAQuery()
        {
            using (var server = new LocalServer(r => Json("{\"Code\":200,\"Data\":{\"IsBound\":true}}")))
            using (var license = new LicenseService(server.Url))
            {
                // The empty id is refused locally. The server, which would answer "bound",
                // receives zero requests.
                Assert.Equal(LicenseVerdict.Denied, license.Check(""));
                var answer = await license.QueryAsync("");
                Assert.False(answer.QuerySucceeded);
                Assert.Equal(0, server.Requests);
            }
        }
    }
}
