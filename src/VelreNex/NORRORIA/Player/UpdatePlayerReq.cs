/*
 * Player update request: target version, download URL and MD5, plus identity, rule and
 * test-environment fields.
 */
namespace VelreNex.NORRORIA.Player
{
    public class UpdatePlayerReq : Wup.Jce.JceStruct
    {
        public string sVersion = "";
        public string sDownloadUrl = "";
        public string sMd5 = "";
        public long lUid = 0;
        public string sGuid = "";
        public string sZenterixUA = "";
        public int iRuleId = 0;
        public int iIsTestEnv = 0;
    }
}
