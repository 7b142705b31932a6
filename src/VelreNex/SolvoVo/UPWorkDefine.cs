/*
 * Room codes: negative values mark special pages and pseudo-rooms, and 0 means all live rooms.
 */
namespace VelreNex.SolvoVo
{
    public enum LiveRoomEnum
    {
        eHomePage = -102,
        eMatchLive = -101,
        eAllClass = -100,
        eAllLive = 0,
    }
    //特殊房间 Pid
    public enum SpecialRommPid
    {
        eMiniWindow = -999, // 直播间小窗口
        小窗切换到直播间 = -998 //小窗->直播间
    }
}
