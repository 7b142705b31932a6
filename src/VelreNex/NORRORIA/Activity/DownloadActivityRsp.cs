/*
 * Response struct: success code, message, the download URLs and the resulting zip path.
 */
using System.Collections.Generic;

namespace VelreNex.NORRORIA.Activity
{
    public class DownloadActivityRsp : Wup.Jce.JceStruct
    {
        public int iSucceed = 0;
        public string sMessage = "";
        public List<string> vDownloadUrl = null;
        public string sZipPath = "";
    }
}
