/*
 * Picture encoding of the stream: JPEG or H.264.
 */
namespace ralneVel.Client.Core
{
    /// <summary>画面编码。</summary>
    public enum StreamCodec
    {
        Jpeg = 0,
        H264 = 1,
    }
}
