/*
 * Explicit codes 1 to 11 for remote control messages, covering creation, layout, cursor and input
 * events; 0 means unknown.
 */
namespace VelreNex.Applet
{
    public enum RpcControlMessageType
    {
        Unknown = 0,
        CreateControl = 1,
        DestoryControl = 2,
        SetLayout = 3,
        CursorChanged = 4,
        ResizeEvent = 5,
        MouseEvent = 6,
        MouseWheelEvent = 7,
        KeyDownEvent = 8,
        KeyUpEvent = 9,
        KeyPressEvent = 10,
        OnLayoutChange = 11,
    }
}
