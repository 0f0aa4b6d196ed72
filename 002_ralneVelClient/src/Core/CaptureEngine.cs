/*
 * Selects how the screen is captured: automatic choice, DXGI or GDI.
 */
namespace ralneVel.Client.Core
{
    /// <summary>抓屏方式。</summary>
    public enum CaptureEngine
    {
        Auto = 0,
        Dxgi = 1,
        Gdi = 2,
    }
}
