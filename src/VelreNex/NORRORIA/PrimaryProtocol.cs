using System.Collections.Generic;

namespace VelreNex.NORRORIA
{
    // One pipe message: iUrl is a PrimaryPackType, sSecPck the type name of the struct in vData.
    public class PrimaryProtocol : Wup.Jce.JceStruct
    {
        public int iUrl = 0;
        public string sSecPck = "";
        public List<byte> vData = null;
    }
}
