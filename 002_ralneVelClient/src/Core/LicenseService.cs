/*
 * Keeps a license verdict per device from a remote status endpoint and raises events when it
 * changes or when the device is explicitly unpaid. QueryAsync posts the device id, model and
 * manufacturer as JSON and parses a Code/Msg/Data envelope. On success, Store caches the result
 * and arms the hourly Report timer for bound devices. ArmGrace schedules a one-shot Verify for
 * devices still Unknown. A definite unbound answer from Verify or Report sets Denied and raises
 * OnLicenseRevoked, while failed queries only lead to backoff retries via ScheduleRetry; Dispose
 * stops every timer in the three timer maps.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ralneVel.Client.Core
{
    /// <summary>设备在授权服务端的三态结论。</summary>
    public enum LicenseVerdict
    {
        /// <summary>已付款，可以投屏。</summary>
        Allowed,
        /// <summary>服务端明确答复没付款（未付款 / 退款 / 后台解绑）。</summary>
        Denied,
        /// <summary>还没查过或查询失败（断网 / 授权服务器维护 / 响应解析不了）——**宽限，不踢**。</summary>
        Unknown,
    }

    /// <summary>
    /// 授权服务端交互：发码前核一次付款状态 + 专线中周期性复核。
    ///
    /// 两个原则：
    ///   1. **只读**。`/api/device/status` 是查询端点，纯读。
    ///   2. **fail-open**。网络错误 / 超时 / 解析失败 ⇒ 记为 <c>Unknown</c> 并**宽限**，绝不当作"未授权"。
    ///
    /// 只有服务端**明确返回** <c>Code==200</c> 且 <c>IsBound=false</c> 这一种结果才算"没付款"。
    /// </summary>
    public class LicenseService : IDisposable
    {
        /// <summary>没填地址就连这里。</summary>
        public const string DefaultBaseUrl = "https://license-server.example:7211";

        /// <summary>
        /// One shared HttpClient with a 10 s timeout serves all queries and is disposed in Dispose.
        /// </summary>
        private readonly HttpClient _client;
        /// <summary>
        /// Volatile so timer callbacks on pool threads see the flag Dispose sets. ArmReport and
        /// ScheduleRetry check it before creating timers.
        /// </summary>
        private volatile bool _disposed;

        /// <summary>当前生效的服务地址（已去掉末尾斜杠）。</summary>
        public string BaseUrl { get; private set; }

        /// <summary>拿到的是明确的"未付款"答复，而不是查询失败。参数：设备 id、原因。</summary>
        public event Action<string, string>  OnLicenseRevoked;
        /// <summary>某台设备的授权状态变了。</summary>
        public event Action<string>            OnStateChanged;

        /// <summary>设备 → 最近一次的结论。键是设备 id。</summary>
        private readonly ConcurrentDictionary<string, DeviceState> _states =
            new ConcurrentDictionary<string, DeviceState>(StringComparer.Ordinal);
        /// <summary>延迟复核的定时器。一台设备同一时刻只保留一个。</summary>
        private readonly ConcurrentDictionary<string, Timer> _graces =
            new ConcurrentDictionary<string, Timer>(StringComparer.Ordinal);
        /// <summary>定时上报的定时器。</summary>
        private readonly ConcurrentDictionary<string, Timer> _reports =
            new ConcurrentDictionary<string, Timer>(StringComparer.Ordinal);
        /// <summary>宽限后那一次查询也失败时补的重试定时器。和宽限定时器分开放，免得互相顶掉。</summary>
        private readonly ConcurrentDictionary<string, Timer> _retries =
            new ConcurrentDictionary<string, Timer>(StringComparer.Ordinal);
        /// <summary>
        /// Counts consecutive failed verifications per device to drive the backoff. The count is
        /// removed once a query succeeds.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> _retryCounts =
            new ConcurrentDictionary<string, int>(StringComparer.Ordinal);
        /// <summary>宽限时长。</summary>
        public static readonly TimeSpan GraceDelay = TimeSpan.FromMinutes(3);

        /// <summary>
        /// 宽限后那一次查询也失败（授权服务器挂着、断网）要**补查**，否则退款/后台解绑就永远失效。
        /// 退避：20s 后再查一次，仍失败则 60s→2m→4m→5m 封顶。
        /// </summary>
        private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(20);
        /// <summary>
        /// Upper bound for the backoff delay computed in ScheduleRetry.
        /// </summary>
        private static readonly TimeSpan RetryMaxDelay = TimeSpan.FromMinutes(5);

        /// <summary>
        /// 投屏期间的定时复核周期。1 小时一次。
        /// </summary>
        public static readonly TimeSpan ReportInterval = TimeSpan.FromMinutes(60);

        /// <summary>
        /// Cached snapshot for one device. SetState replaces it as a whole and nothing mutates it
        /// after insertion, so readers see consistent fields.
        /// </summary>
        private class DeviceState
        {
            public LicenseVerdict Verdict;
            public bool IsBound;
            public decimal Amount;
            /// <summary>服务端返回的单价。</summary>
            public decimal Price;
            public DateTime CheckedUtc;
            /// <summary>绑到的商品名。</summary>
            public string ProductName = "";
        }

        /// <summary>
        /// A null or empty address falls back to the default. Trailing slashes are trimmed so that
        /// BaseUrl + "/api/..." has a single slash.
        /// </summary>
        public LicenseService(string baseUrl = null)
        {
            BaseUrl  = (string.IsNullOrEmpty(baseUrl) ? DefaultBaseUrl : baseUrl).TrimEnd('/');

            // Adds TLS 1.2 to the process-wide ServicePointManager protocol set, which affects
            // other connections in the process too.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
            // 环境里没这个枚举（很老的 OS）就走默认值，别让查接口整个挂掉。
            catch (NotSupportedException) { }

            _client  = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        }

        /// <summary>这台设备当前的结论。没有机器码算未授权，没查过算宽限。</summary>
        public LicenseVerdict Check(string deviceId)
        {
            // A missing device id counts as Denied. An id never queried, or dropped by Invalidate,
            // counts as Unknown.
            if (string.IsNullOrEmpty(deviceId)) return LicenseVerdict.Denied;
            DeviceState state;
            if (!_states.TryGetValue(deviceId, out state)) return LicenseVerdict.Unknown;
            return state.Verdict;
        }

        /// <summary>最近一次查到的授权信息；没查过 ⇒ <c>null</c>。</summary>
        public DeviceLicense LastKnown(string deviceId)
        {
            DeviceState state;
            if (string.IsNullOrEmpty(deviceId) || !_states.TryGetValue(deviceId, out state)) return null;
            // Copies the cached fields into a new object. BoundTime is not cached, so it is not
            // set here.
            return new DeviceLicense
            {
                DeviceId    = deviceId,
                IsBound     = state.IsBound,
                Amount      = state.Amount,
                Price       = state.Price,
                ProductName = state.ProductName ?? ""
            };
        }

        /// <summary>
        /// 结论还拿不准的设备先放行，<see cref="GraceDelay"/> 后再核一次。
        /// 已有明确结论的设备不再排宽限。
        /// </summary>
        public void ArmGrace(string deviceId, string model = "", string manufacturer = "")
        {
            if (string.IsNullOrEmpty(deviceId)) return;
            DeviceState state;
            // Devices already Allowed or Denied get no grace timer.
            if (_states.TryGetValue(deviceId, out state) && state.Verdict != LicenseVerdict.Unknown) return;

            // One-shot timer that fires after GraceDelay. TryAdd fails when the device already has
            // a grace timer, and the new one is disposed, so repeated calls do not stack checks.
            // Verify's finally removes the entry so a later call can arm again.
            var timer = new Timer(_ => Verify(deviceId, model, manufacturer), null,
                                  GraceDelay, Timeout.InfiniteTimeSpan);
            if (!_graces.TryAdd(deviceId, timer))
                timer.Dispose();
        }

        /// <summary>已付款的设备按 <see cref="ReportInterval"/> 周期性复核。</summary>
        public void ArmReport(string deviceId)
        {
            // ContainsKey is only a fast path; TryAdd still handles two callers passing it at
            // once. The timer repeats every ReportInterval until Dispose, and nothing here removes
            // it per device.
            if (string.IsNullOrEmpty(deviceId) || _disposed) return;
            if (_reports.ContainsKey(deviceId)) return;

            var timer = new Timer(_ => Report(deviceId), null, ReportInterval, ReportInterval);
            if (!_reports.TryAdd(deviceId, timer))
                timer.Dispose();
        }

        /// <summary>
        /// 查一次这台设备，把结论塞进缓存。
        ///
        /// 失败 / 超时一律返回 <c>QuerySucceeded=false</c>，<em>不是</em>"未付款"——见类顶部原则 2。
        /// 只有拿到 <c>Code==200 && Data.IsBound==false</c> 才是明确的答复。
        /// </summary>
        public async Task<DeviceLicense> QueryAsync(string deviceId, string model = "", string manufacturer = "")
        {
            // The result carries a non-null DeviceId. Every failure path fills Error and returns
            // before Store, so the cache is left untouched.
            var result = new DeviceLicense { DeviceId = deviceId ?? "" };
            if (string.IsNullOrEmpty(deviceId))
            {
                result.Error = "这台设备没有上报机器码，请在平板上安装新版 App";
                return result;
            }
            try
            {
                // The request body has the form {"DeviceId":"...","Model":"","Manufacturer":""},
                // with null model or manufacturer sent as empty strings.
                string body = JsonConvert.SerializeObject(new
                {
                    DeviceId     = deviceId,
                    Model        = model        ?? "",
                    Manufacturer = manufacturer ?? ""
                });
                using (var content = new StringContent(body, Encoding.UTF8, "application/json"))
                using (HttpResponseMessage response = await _client.PostAsync(
                           BaseUrl + "/api/device/status", content).ConfigureAwait(false))
                {
                    string raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                    // The envelope's Code, not the HTTP status, decides success. The HTTP status
                    // only appears in the fallback message when Msg is absent. A body that is not
                    // JSON throws in Parse and ends in the catch.
                    JObject envelope = JObject.Parse(raw);
                    if (envelope.Value<int?>("Code") != (int)HttpStatusCode.OK)
                    {
                        result.Error = envelope.Value<string>("Msg")
                                       ?? "授权服务器返回 HTTP " + (int)response.StatusCode;
                        return result;
                    }

                    JObject data = envelope["Data"] as JObject;
                    if (data == null)
                    {
                        result.Error = "授权服务器没有返回设备信息";
                        return result;
                    }

                    // Missing fields default to false, 0 or "", so a Data object without IsBound
                    // reads as unbound.
                    result.IsBound     = data.Value<bool?>("IsBound") ?? false;
                    result.Amount      = data.Value<decimal?>("Amount") ?? 0;
                    result.Price       = data.Value<decimal?>("Price") ?? 0;
                    result.ProductName = data.Value<string>("ProductName") ?? "";

                    // BoundTime is parsed with the current culture and left unset when it cannot
                    // be parsed.
                    string boundTime = data.Value<string>("BoundTime");
                    if (!string.IsNullOrEmpty(boundTime) &&
                        DateTime.TryParse(boundTime, out DateTime parsed))
                        result.BoundTime = parsed;

                    Store(result);
                    return result;
                }
            }
            catch (Exception ex)
            {
                // Turns the exception into one line of text, e.g. an HttpClient timeout becomes
                // the "timed out" message.
                result.Error = Describe(ex);
                return result;
            }
        }

        /// <summary>丢掉这台设备的结论，下次按没查过处理。</summary>
        public void Invalidate(string deviceId)
        {
            // Only the cached verdict is dropped, so Check returns Unknown. Pending timers are not
            // touched.
            if (string.IsNullOrEmpty(deviceId)) return;
            DeviceState removed;
            _states.TryRemove(deviceId, out removed);
        }

        /// <summary>宽限 / 重试到点后的复核。查询失败不踢，只排下一次重试。</summary>
        private async void Verify(string deviceId, string model, string manufacturer)
        {
            // Removes and disposes the retry timer that may have fired this call, or any pending
            // one, so only one verification chain stays scheduled.
            Timer retry;
            if (_retries.TryRemove(deviceId, out retry) && retry != null)
                retry.Dispose();
            try
            {
                DeviceLicense license = await QueryAsync(deviceId, model, manufacturer).ConfigureAwait(false);
                if (!license.QuerySucceeded)
                {
                    // One second chance after RetryDelay (20 s) before falling into the timed
                    // backoff.
                    await Task.Delay(RetryDelay).ConfigureAwait(false);
                    license = await QueryAsync(deviceId, model, manufacturer).ConfigureAwait(false);
                }
                if (!license.QuerySucceeded)
                {
                    ScheduleRetry(deviceId, model, manufacturer);
                    return;
                }

                // A successful answer resets the backoff. For a bound device nothing more is
                // needed, because Store already recorded Allowed inside QueryAsync.
                int count;
                _retryCounts.TryRemove(deviceId, out count);
                if (license.IsBound) return;

                // An explicit unbound answer overrides the Unknown that Store just wrote, then the
                // revoke event is raised.
                SetState(deviceId, license, LicenseVerdict.Denied);
                RaiseRevoked(deviceId, "设备未授权（未付款）");
            }
            catch (Exception)
            {
                ScheduleRetry(deviceId, model, manufacturer);
            }
            finally
            {
                // The grace entry is cleared on every path, including failures, so ArmGrace can
                // arm this device again.
                Timer grace;
                if (_graces.TryRemove(deviceId, out grace) && grace != null)
                    grace.Dispose();
            }
        }

        private void ScheduleRetry(string deviceId, string model, string manufacturer)
        {
            if (_disposed) return;

            // Delay = 60 s × 2^(attempt-1), capped at 300 s. Attempt 1 → 60 s, 2 → 120 s, 3 → 240
            // s, 4 → 480 s capped to 300 s. The exponent stops growing at 3, so later attempts
            // stay at 300 s.
            int attempt = _retryCounts.AddOrUpdate(deviceId, 1, (key, value) => value + 1);
            TimeSpan delay = TimeSpan.FromSeconds(Math.Min(
                RetryDelay.TotalSeconds * 3 * Math.Pow(2, Math.Min(attempt - 1, 3)),
                RetryMaxDelay.TotalSeconds));

            var timer = new Timer(_ => Verify(deviceId, model, manufacturer), null,
                                  delay, Timeout.InfiniteTimeSpan);
            Timer old;
            // Any existing retry timer is removed and disposed before the new one is added. If
            // TryAdd loses a race, the new timer is dropped.
            if (_retries.TryRemove(deviceId, out old) && old != null)
                old.Dispose();
            if (!_retries.TryAdd(deviceId, timer))
                timer.Dispose();
        }

        /// <summary>定时复核：只有明确答复"未付款"才踢，查询失败照旧放行。</summary>
        private async void Report(string deviceId)
        {
            try
            {
                // Report queries without model or manufacturer. A failed query or a bound answer
                // leaves the state as Store set it, so the device keeps streaming.
                DeviceLicense license = await QueryAsync(deviceId, "", "").ConfigureAwait(false);
                if (!license.QuerySucceeded || license.IsBound) return;

                SetState(deviceId, license, LicenseVerdict.Denied);
                RaiseRevoked(deviceId, "设备授权已失效（退款或后台解绑）");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The handler is copied before invoking it, and its exceptions are swallowed so a faulty
        /// subscriber cannot break the timer callbacks.
        /// </summary>
        private void RaiseRevoked(string deviceId, string reason)
        {
            try
            {
                Action<string, string> handler = OnLicenseRevoked;
                if (handler != null) handler(deviceId, reason);
            }
            catch (Exception) { }
        }

        private void Store(DeviceLicense license)
        {
            DeviceState old;
            _states.TryGetValue(license.DeviceId, out old);
            var verdict = license.IsBound
                        ? LicenseVerdict.Allowed
                        : (old != null && old.Verdict == LicenseVerdict.Denied)
                            ? LicenseVerdict.Denied       // 明确答复压住宽限
                            : LicenseVerdict.Unknown;     // 没付款但还没复核 ⇒ 宽限
            SetState(license.DeviceId, license, verdict);

            // Every bound answer arms periodic reporting; ArmReport ignores devices that already
            // have a report timer.
            if (license.IsBound) ArmReport(license.DeviceId);
        }

        /// <summary>记这台的结论；内容有变化才通知。</summary>
        private void SetState(string deviceId, DeviceLicense license, LicenseVerdict verdict)
        {
            // Builds a fresh snapshot. A null license yields unbound with zero amounts and an
            // empty product name.
            var state = new DeviceState
            {
                Verdict     = verdict,
                IsBound     = license != null && license.IsBound,
                Amount      = license != null ? license.Amount : 0m,
                Price       = license != null ? license.Price : 0m,
                ProductName = license == null ? "" : (license.ProductName ?? ""),
                CheckedUtc  = DateTime.UtcNow
            };
            DeviceState old;
            _states.TryGetValue(deviceId, out old);
            _states[deviceId] = state;

            // 没变就别叫，免得 UI 无谓地走一遍列表
            if (old != null && old.Verdict == state.Verdict
                && old.IsBound == state.IsBound
                && old.Amount == state.Amount && old.Price == state.Price
                && string.Equals(old.ProductName, state.ProductName, StringComparison.Ordinal))
                return;

            // Fires only when some cached field differs from the previous snapshot, or when the
            // device had no entry before. Handler exceptions are swallowed.
            Action<string> handler = OnStateChanged;
            if (handler == null) return;
            try { handler(deviceId); }
            catch (Exception) { }
        }

        /// <summary>把异常翻成给人看的一句话（取最里层）。</summary>
        private static string Describe(Exception ex)
        {
            // The innermost exception decides the message. HttpClient timeouts surface as
            // TaskCanceledException.
            Exception inner = ex;
            while (inner.InnerException != null)
                inner = inner.InnerException;

            if (inner is TaskCanceledException || inner is TimeoutException)
                return "连接授权服务器超时";
            if (inner is HttpRequestException || inner is WebException)
                return "连不上授权服务器（" + inner.Message + "）";
            return inner.Message;
        }

        public void Dispose()
        {
            // A second call does nothing. The flag is set first so that ArmReport and
            // ScheduleRetry stop creating timers while the maps are emptied.
            if (_disposed) return;
            _disposed = true;

            // Each map is iterated over a ToArray snapshot, and each entry is TryRemoved before
            // its timer is disposed.
            foreach (KeyValuePair<string, Timer> pair in _graces.ToArray())
            {
                Timer timer;
                if (_graces.TryRemove(pair.Key, out timer) && timer != null)
                    timer.Dispose();
            }
            foreach (KeyValuePair<string, Timer> pair in _reports.ToArray())
            {
                Timer timer;
                if (_reports.TryRemove(pair.Key, out timer) && timer != null)
                    timer.Dispose();
            }
            foreach (KeyValuePair<string, Timer> pair in _retries.ToArray())
            {
                Timer timer;
                if (_retries.TryRemove(pair.Key, out timer) && timer != null)
                    timer.Dispose();
            }
            _client.Dispose();
        }
    }
}
