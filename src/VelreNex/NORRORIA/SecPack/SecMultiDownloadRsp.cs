/*
 * Batch reply: a list of SecDownloadRsp results and a task GUID.
 */
using System.Collections.Generic;

namespace VelreNex.NORRORIA.SecPack
{
    public class SecMultiDownloadRsp : Wup.Jce.JceStruct
    {
        public List<SecDownloadRsp> vResult = null;
        public string sTaskGuid = "";
    }
}
