/*
 * Player update reply: success code, version, URL, MD5 and rule ID.
 */
namespace VelreNex.NORRORIA.Player
{
    public class UpdatePlayerRsp : Wup.Jce.JceStruct
    {
        public int iSucceed = 0;
        public string sVersion = "";
        public string sUrl = "";
        public string sMd5 = "";
        public int iRuleId = 0;
    }
}
