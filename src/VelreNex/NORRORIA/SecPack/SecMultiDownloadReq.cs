/*
 * Batch download request: several SecDownloadReq entries under one task GUID.
 */
using System.Collections.Generic;

namespace VelreNex.NORRORIA.SecPack
{
    public class SecMultiDownloadReq : Wup.Jce.JceStruct
    {
        public List<SecDownloadReq> vDownloadList = null;
        public string sTaskGuid = "";
    }
}
