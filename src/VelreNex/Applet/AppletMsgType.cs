/*
 * Numbers the applet message kinds from 0 for unknown to 17. The values are explicit, so
 * reordering the members does not change them.
 */
namespace VelreNex.Applet
{
    public enum AppletMsgType
    {
        Unknown = 0,
        /* 直应应用相关 */
        ShowLogin = 1,      //显示登录对话
        UpdateSubscribe = 2,
        SendGift = 3,
        SwitchRoom = 4, //切换机房
        AppletButtonUpdate = 5,
        AppletButtonHotState = 6,              // 设置小应用按钮热度状态
        PopupGuideWin = 7, // 弹出新功能引导界面
        InitializedWindow = 8, 
        LoginChange = 9,
        BeginLiving = 10,
        UserInfo = 11,
        UserLevel = 12,
        UserNoble = 13,
        BeginPropList = 14, //消息盒子
        UpdateSubscribeCount = 15,
        UpdateSubscribeState = 16,
        OpenApplet = 17,
    }
}
