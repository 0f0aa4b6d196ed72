/*
 * A mutable per-client record holding a network endpoint, screen size, send counters, reported
 * loss and receive statistics, and capability flags, with ToString giving a one-line summary.
 */
using System;
using System.Net;

namespace ralneVel.Client.Core
{
    public class ClientInfo
    {
        public IPEndPoint EndPoint;
        public bool IsWeb;
        public int Width;
        public int Height;
        public DateTime LastSeenUtc;
        public long FramesSent;
        public long BytesSent;
        // 统计上报相关
        public uint ClientBandsShown;
        public uint LastClientLost;
        public long StatCount;
        public long StatCountSampled;
        public uint GotSample;
        public uint LostSample;
        public DateTime SampleUtc;
        public bool RateSampled;
        public double LastRecvRatePerSec;
        public double LastLostRatePerSec;
        // 客户端声明的能力位
        public bool SupportsCursor;
        public bool SupportsH264;
        public bool NeedsCursorShape = false;

        public override string ToString()
        {
            // A null or empty Name is replaced by a fixed placeholder label, and the line then
            // lists endpoint, Width x Height and FramesSent.
            return string.Format("{0} ({1}) {2}x{3} 已发{4}帧",
                string.IsNullOrEmpty(Name) ? "未命名" : Name, EndPoint, Width, Height, FramesSent);
        }

        /// <summary>
        /// Name starts empty, so ToString shows the placeholder until Name is assigned.
        /// </summary>
        public string Name = "";
        public string DeviceId = "";
    }
}
