// Stand-in for the Wup library's JCE (Tars) codec, which no registry serves. Every struct derives
// from JceStruct; JceCodec encodes its public fields in declaration order, the tag being the position.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Wup.Jce
{
    public abstract class JceStruct
    {
    }

    internal static class JceCodec
    {
        const int INT8 = 0, INT16 = 1, INT32 = 2, INT64 = 3, STRING1 = 6, STRING4 = 7, LIST = 9;
        const int STRUCT_BEGIN = 10, STRUCT_END = 11, ZERO_TAG = 12, SIMPLE_LIST = 13;

        static FieldInfo[] GetFields(Type type)
        {
            return type.GetFields(BindingFlags.Public | BindingFlags.Instance).OrderBy(f => f.MetadataToken).ToArray();
        }

        public static void WriteStruct(Stream stream, JceStruct obj)
        {
            FieldInfo[] vFields = GetFields(obj.GetType());
            for (int iTag = 0; iTag < vFields.Length; iTag++)
            {
                object value = vFields[iTag].GetValue(obj);
                if (value != null)
                {
                    Write(stream, value, iTag);
                }
            }
        }

        public static void Write(Stream stream, object value, int iTag)
        {
            switch (value)
            {
                case int iValue:
                    WriteNumber(stream, iValue, iTag);
                    break;
                case long lValue:
                    WriteNumber(stream, lValue, iTag);
                    break;
                case string sValue:
                    byte[] vText = Encoding.UTF8.GetBytes(sValue);
                    if (vText.Length <= 255)
                    {
                        WriteHead(stream, iTag, STRING1);
                        stream.WriteByte((byte)vText.Length);
                    }
                    else
                    {
                        WriteHead(stream, iTag, STRING4);
                        WriteBigEndian(stream, vText.Length, 4);
                    }
                    stream.Write(vText, 0, vText.Length);
                    break;
                case List<byte> vBytes:
                    WriteHead(stream, iTag, SIMPLE_LIST);
                    WriteHead(stream, 0, INT8);
                    WriteNumber(stream, vBytes.Count, 0);
                    stream.Write(vBytes.ToArray(), 0, vBytes.Count);
                    break;
                case IList vList:
                    WriteHead(stream, iTag, LIST);
                    WriteNumber(stream, vList.Count, 0);
                    foreach (object item in vList)
                    {
                        Write(stream, item, 0);
                    }
                    break;
                case JceStruct obj:
                    WriteHead(stream, iTag, STRUCT_BEGIN);
                    WriteStruct(stream, obj);
                    WriteHead(stream, 0, STRUCT_END);
                    break;
                // Float, double and map values, which the JCE library encodes, throw
                // NotSupportedException in this stub.
                default:
                    throw new NotSupportedException("JCE: " + value.GetType());
            }
        }

        static void WriteHead(Stream stream, int iTag, int iType)
        {
            if (iTag < 15)
            {
                stream.WriteByte((byte)((iTag << 4) | iType));
            }
            else
            {
                stream.WriteByte((byte)(0xF0 | iType));
                stream.WriteByte((byte)iTag);
            }
        }

        static void WriteNumber(Stream stream, long lValue, int iTag)
        {
            if (lValue == 0)
            {
                WriteHead(stream, iTag, ZERO_TAG);
            }
            else if (lValue >= sbyte.MinValue && lValue <= sbyte.MaxValue)
            {
                WriteHead(stream, iTag, INT8);
                WriteBigEndian(stream, lValue, 1);
            }
            else if (lValue >= short.MinValue && lValue <= short.MaxValue)
            {
                WriteHead(stream, iTag, INT16);
                WriteBigEndian(stream, lValue, 2);
            }
            else if (lValue >= int.MinValue && lValue <= int.MaxValue)
            {
                WriteHead(stream, iTag, INT32);
                WriteBigEndian(stream, lValue, 4);
            }
            else
            {
                WriteHead(stream, iTag, INT64);
                WriteBigEndian(stream, lValue, 8);
            }
        }

        static void WriteBigEndian(Stream stream, long lValue, int iSize)
        {
            for (int i = iSize - 1; i >= 0; i--)
            {
                stream.WriteByte((byte)(lValue >> (8 * i)));
            }
        }

        // Reads the fields of obj up to the end of the stream, or up to STRUCT_END when bNested.
        // Throws on anything that is not such a struct.
        public static void ReadStruct(Stream stream, JceStruct obj, bool bNested)
        {
            FieldInfo[] vFields = GetFields(obj.GetType());
            while (bNested || stream.Position < stream.Length)
            {
                ReadHead(stream, out int iTag, out int iType);
                if (iType == STRUCT_END && bNested)
                {
                    return;
                }
                // A tag with no field at that position throws IndexOutOfRangeException here,
                // whereas the JCE library skips fields it does not read.
                FieldInfo field = vFields[iTag];
                field.SetValue(obj, Read(stream, field.FieldType, iType));
            }
        }

        static object Read(Stream stream, Type type, int iType)
        {
            if (type == typeof(int))
            {
                return checked((int)ReadNumber(stream, iType));
            }
            if (type == typeof(long))
            {
                return ReadNumber(stream, iType);
            }
            if (type == typeof(string))
            {
                int iLength = iType == STRING1 ? ReadExact(stream, 1)[0] : iType == STRING4 ? (int)ReadBigEndian(stream, 4) : throw new InvalidDataException();
                return Encoding.UTF8.GetString(ReadExact(stream, iLength));
            }
            if (type == typeof(List<byte>))
            {
                ReadHead(stream, out _, out int iItemType);
                if (iType != SIMPLE_LIST || iItemType != INT8)
                {
                    throw new InvalidDataException();
                }
                return new List<byte>(ReadExact(stream, ReadLength(stream)));
            }
            if (typeof(IList).IsAssignableFrom(type) && iType == LIST)
            {
                IList vList = (IList)Activator.CreateInstance(type);
                Type itemType = type.GetGenericArguments()[0];
                for (int i = ReadLength(stream); i > 0; i--)
                {
                    ReadHead(stream, out _, out int iItemType);
                    vList.Add(Read(stream, itemType, iItemType));
                }
                return vList;
            }
            if (typeof(JceStruct).IsAssignableFrom(type) && iType == STRUCT_BEGIN)
            {
                JceStruct obj = (JceStruct)Activator.CreateInstance(type);
                ReadStruct(stream, obj, true);
                return obj;
            }
            // Float, double and map fields also fail here, with InvalidDataException, where the
            // JCE library reads them.
            throw new InvalidDataException();
        }

        static void ReadHead(Stream stream, out int iTag, out int iType)
        {
            byte head = ReadExact(stream, 1)[0];
            iType = head & 0x0F;
            iTag = head >> 4;
            if (iTag == 15)
            {
                iTag = ReadExact(stream, 1)[0];
            }
        }

        static long ReadNumber(Stream stream, int iType)
        {
            switch (iType)
            {
                case ZERO_TAG:
                    return 0;
                case INT8:
                    return (sbyte)ReadExact(stream, 1)[0];
                case INT16:
                    return (short)ReadBigEndian(stream, 2);
                case INT32:
                    return (int)ReadBigEndian(stream, 4);
                case INT64:
                    return ReadBigEndian(stream, 8);
                default:
                    throw new InvalidDataException();
            }
        }

        static int ReadLength(Stream stream)
        {
            ReadHead(stream, out _, out int iType);
            return checked((int)ReadNumber(stream, iType));
        }

        static long ReadBigEndian(Stream stream, int iSize)
        {
            long lValue = 0;
            foreach (byte b in ReadExact(stream, iSize))
            {
                lValue = (lValue << 8) | b;
            }
            return lValue;
        }

        static byte[] ReadExact(Stream stream, int iCount)
        {
            if (iCount < 0 || iCount > stream.Length - stream.Position)
            {
                throw new EndOfStreamException();
            }
            byte[] vBuf = new byte[iCount];
            stream.Read(vBuf, 0, iCount);
            return vBuf;
        }
    }
}
