/*
 * One file to download: URL, task GUID, file type, save path and expected MD5.
 */
namespace VelreNex.NORRORIA.SecPack
{
    public class SecDownloadReq : Wup.Jce.JceStruct
    {
        public string sDownloadUrl = "";
        public string sTaskGuid = "";
        public string sFileType = "";
        public string sSavePath = "";
        public string sFileMd5 = "";
    }
}
