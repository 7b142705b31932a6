/*
 * Top-level packet types, numbered from 1000 upward; the download handler compares a packet's iUrl
 * with kSecPackTypeDownload (1001) to decide whether to handle it.
 */
namespace VelreNex.NORRORIA
{
    public enum PrimaryPackType
    {
        kSecPackTypeHYLocal = 1000,                 // HY Local
        kSecPackTypeDownload = 1001,                // Download
        kSecPackTypeNet = 1002,                     // Scene
        kSecPackTypeApplet = 1003,                  // Applet
        kSecPackTypeUDB = 1004,                     //UDB
        kSecPackTypeMars = 1005,                    //Mars
        kSecPackTypeAppletRpcCtrlMsg = 1006,
        kSecPackTypeHiisee = 1007,// 智能助手
        kSecPackTypeNetSignal = 1008 // 提供全局的消息机制
    };
}
