/*
 * One-byte packet type codes of the streaming protocol: discovery, handshake, heartbeats, frames,
 * cursor, input and control messages.
 */
namespace ralneVel.Client.Core
{
    /// <summary>投屏协议的包类型。</summary>
    public enum PacketType : byte
    {
        Announce = 1,
        Hello = 2,
        Welcome = 3,
        Leave = 4,
        Heartbeat = 5,
        Frame = 6,
        Config = 7,
        Stat = 8,
        Goodbye = 9,
        CursorShape = 10,
        CursorPos = 11,
        HeartbeatAck = 12,
        Refresh = 13,
        Tick = 14,
        Pointer = 15,
        Key = 16,
        SwitchPrimary = 17,
    }
}
