/*
 * Silent-update request: the fields of SecDownloadReq, the identity and rule fields of
 * UpdatePlayerReq, and, as the tests show, the versionConfig.ini folder, the version and MD5
 * written there and the source version that is kept.
 */
namespace VelreNex.NORRORIA.SecPack
{
    public class SilenceUpdateReq : Wup.Jce.JceStruct
    {
        public string sDownloadUrl = "";
        public string sTaskGuid = "";
        public string sFileType = "";
        public string sSavePath = "";
        public string sFileMd5 = "";
        public long lUid = 0;
        public string sGuid = "";
        public string sZenterixUA = "";
        public int iRuleId = 0;
        public int iIsTestEnv = 0;
        public string configSavePath = "";
        public string updateVersion = "";
        public string updateMD5 = "";
        public string srcVersion = "";
    }
}
