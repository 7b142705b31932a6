// Stand-in for FXPipeWrapper, which no registry serves: a named-pipe server over System.IO.Pipes
// that serves one client at a time, the next one once it leaves. Each message is framed by a
// 4-byte length, since Linux pipes have no message mode.
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;

namespace FXPipeWrapper
{
    public class NamedPipeServer
    {
        readonly string m_sPipeName;
        NamedPipeServerStream m_pipe = null;

        public event EventHandler ClientConnected;
        public event EventHandler ClientDisconnected;
        public event EventHandler<IO.DataArgs> ServerMessage;

        public NamedPipeServer(string sPipeName)
        {
            m_sPipeName = sPipeName;
        }

        public void Start()
        {
            m_pipe = new NamedPipeServerStream(m_sPipeName, PipeDirection.InOut, 1);
            Thread serveThread = new Thread(Serve);
            serveThread.IsBackground = true;
            serveThread.Start();
        }

        void Serve()
        {
            while (true)
            {
                m_pipe.WaitForConnection();
                ClientConnected?.Invoke(this, EventArgs.Empty);
                try
                {
                    byte[] vLength;
                    while ((vLength = ReadExact(m_pipe, 4)) != null)
                    {
                        byte[] vMessage = ReadExact(m_pipe, BitConverter.ToInt32(vLength, 0));
                        if (vMessage == null)
                        {
                            break;
                        }
                        ServerMessage?.Invoke(this, new IO.DataArgs { byteBuf = vMessage });
                    }
                }
                catch
                {
                }
                m_pipe.Disconnect();
                ClientDisconnected?.Invoke(this, EventArgs.Empty);
            }
        }

        // null when the client leaves first
        static byte[] ReadExact(Stream stream, int iCount)
        {
            byte[] vBuf = new byte[iCount];
            for (int iRead = 0, n; iRead < iCount; iRead += n)
            {
                n = stream.Read(vBuf, iRead, iCount - iRead);
                if (n <= 0)
                {
                    return null;
                }
            }
            return vBuf;
        }

        // dropped when no client is connected
        public void PushMessage(ref byte[] vMessage)
        {
            if (m_pipe == null || !m_pipe.IsConnected)
            {
                return;
            }
            byte[] vFramed = BitConverter.GetBytes(vMessage.Length).Concat(vMessage).ToArray();
            lock (m_pipe)
            {
                m_pipe.Write(vFramed, 0, vFramed.Length);
                m_pipe.Flush();
            }
        }
    }
}

namespace FXPipeWrapper.IO
{
    public class DataArgs : EventArgs
    {
        public byte[] byteBuf;
    }
}
