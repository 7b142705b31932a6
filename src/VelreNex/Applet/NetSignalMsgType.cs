/*
 * Numbers net-signal message kinds, with 0 meaning unknown.
 */
namespace VelreNex.Applet
{
    public enum NetSignalMsgType
    {
        Unknown = 0,
        RegisterSignal = 1,
        UnRegisterSignal = 2,
        WSGlobalRegister = 3,
        OnSignalled = 4
    }
}
