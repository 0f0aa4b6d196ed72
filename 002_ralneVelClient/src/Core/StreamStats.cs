/*
 * Snapshot of streaming statistics: encode and send rates, byte rate, queue and client counts,
 * drops, cursor datagram timing, and client-reported receive and loss rates.
 */
namespace ralneVel.Client.Core
{
    /// <summary>推流统计快照。</summary>
    public struct StreamStats
    {
        public int EncodeFps;
        public int SendFps;
        public long SendBytesPerSec;
        public int QueueLength;
        public int ClientCount;
        public int DroppedFrames;
        public long CursorDatagrams;
        public int CursorWaitAvgMs;
        public int CursorWaitMaxMs;
        public int ClientRecvFps;
        public int ClientLostFps;
        public int ClientRecvFpsRaw;
        public int ClientLostFpsRaw;
        public bool ClientReported;
    }
}
