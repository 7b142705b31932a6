// Stand-in for the Wup library's WupHelper and UniPacket, which no registry serves: structs to and
// from JCE bytes, and report packets that carry a struct to a servant's function.
using System;
using System.IO;
using System.Linq;

namespace Wup
{
    public static class WupHelper
    {
        // null when the bytes are not a T
        public static T ByteToResp<T>(byte[] vBytes) where T : Jce.JceStruct, new()
        {
            try
            {
                T obj = new T();
                Jce.JceCodec.ReadStruct(new MemoryStream(vBytes), obj, false);
                return obj;
            }
            catch
            {
                return null;
            }
        }

        // encodes the runtime type of obj
        public static byte[] RespToBytes<T>(T obj) where T : Jce.JceStruct
        {
            MemoryStream stream = new MemoryStream();
            Jce.JceCodec.WriteStruct(stream, obj);
            return stream.ToArray();
        }

        public static UniPacket MakeupPacket(Jce.JceStruct req, string sServantName, string sFuncName)
        {
            return new UniPacket(req, sServantName, sFuncName);
        }
    }

    public class UniPacket
    {
        readonly Jce.JceStruct m_req;
        readonly string m_sServantName;

        internal UniPacket(Jce.JceStruct req, string sServantName, string sFuncName)
        {
            m_req = req;
            m_sServantName = sServantName;
            FuncName = sFuncName;
        }

        public string FuncName { get; }

        // a 4-byte big-endian length, then a JCE request packet: iVersion (1), sServantName (5),
        // sFuncName (6) and the encoded struct as sBuffer (7)
        public byte[] Encode()
        {
            MemoryStream stream = new MemoryStream();
            stream.Write(new byte[4], 0, 4);
            Jce.JceCodec.Write(stream, 3, 1);
            Jce.JceCodec.Write(stream, m_sServantName, 5);
            Jce.JceCodec.Write(stream, FuncName, 6);
            Jce.JceCodec.Write(stream, WupHelper.RespToBytes(m_req).ToList(), 7);
            byte[] vPacket = stream.ToArray();
            byte[] vLength = BitConverter.GetBytes(vPacket.Length);
            Array.Reverse(vLength);
            Array.Copy(vLength, vPacket, 4);
            return vPacket;
        }
    }
}
