/*
 * Download result; tests expect iSucceed 0 on success, 1 on MD5 mismatch.
 */
namespace VelreNex.NORRORIA.SecPack
{
    public class SecDownloadRsp : Wup.Jce.JceStruct
    {
        public int iSucceed = 0;
        public string sMessage = "";
        public string sTaskGuid = "";
    }
}
