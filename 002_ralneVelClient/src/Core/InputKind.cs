/*
 * Kinds of input events the tablet sends back: pointer moves, buttons, wheel, keys and text.
 */
namespace ralneVel.Client.Core
{
    /// <summary>平板回传的输入事件类别。</summary>
    public enum InputKind
    {
        Move = 0,
        ButtonDown = 1,
        ButtonUp = 2,
        Wheel = 3,
        KeyDown = 4,
        KeyUp = 5,
        Text = 6,
    }
}
