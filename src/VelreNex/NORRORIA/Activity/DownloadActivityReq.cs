/*
 * Request struct with download URLs, an expected file MD5 and a save path.
 */
using System.Collections.Generic;

namespace VelreNex.NORRORIA.Activity
{
    public class DownloadActivityReq : Wup.Jce.JceStruct
    {
        public List<string> vDownloadUrl = null;
        public string sFileMd5 = "";
        public string sSavePath = "";
    }
}
