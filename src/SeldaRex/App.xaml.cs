/*
 * Lets only one copy of the process run, using a named mutex, then starts a named pipe server and
 * a local HTTP server. Each message that arrives on the pipe is decoded into a PrimaryProtocol
 * envelope and handed to the protocol handler. AddPipeSendTask goes the other way: it wraps a
 * serialized struct in an envelope and pushes it back over the same pipe. Worker code elsewhere
 * reaches it through Application.Current cast to App, so the pipe server must exist before any
 * reply is sent.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Windows;

namespace SeldaRex
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Stays null until App_Startup runs; a send attempted before then throws inside
        /// AddPipeSendTask and is only logged.
        /// </summary>
        FXPipeWrapper.NamedPipeServer m_pipeServer = null;
        /// <summary>
        /// Kept in a field so the owned mutex stays referenced, and therefore held, for the life of
        /// the process.
        /// </summary>
        System.Threading.Mutex mutex = null;
        Protocolhandler m_handler = new Protocolhandler();
        BlockingCollection<VelreNex.NORRORIA.PrimaryProtocol> m_vRecvDatas = new BlockingCollection<VelreNex.NORRORIA.PrimaryProtocol>();
        BlockingCollection<VelreNex.NORRORIA.PrimaryProtocol> m_vSendDatas = new BlockingCollection<VelreNex.NORRORIA.PrimaryProtocol>();

        LocalHttpSever m_httpServer = null;

        public App() : base()
        {
            this.Startup += App_Startup;
        }

        private void App_Startup(object sender, StartupEventArgs e)
        {
            try
            {
                // initiallyOwned is true, and bCreatedNew comes back false when another process
                // already created a mutex with this name.
                mutex = new System.Threading.Mutex(true, "____MUTEX_PC_EXE_NAMEPIPE_SB_____", out bool bCreatedNew);
                if (bCreatedNew == false)
                {
                    Environment.Exit(0);
                    return;
                }

                // A client has to open exactly this pipe name to reach the server.
                string pipeName = "HYExternal_Mutex_SB_";
                m_pipeServer = new FXPipeWrapper.NamedPipeServer(pipeName);
                // Handlers are attached before Start so that no early message or connection event
                // is raised with nobody listening.
                m_pipeServer.ClientConnected += PipeServer_ClientConnected;
                m_pipeServer.ClientDisconnected += PipeServer_ClientDisconnected;
                m_pipeServer.ServerMessage += PipeServer_ServerMessage;
                m_pipeServer.Start();

                m_httpServer = new LocalHttpSever();
                m_httpServer.Start();
            }
            catch (Exception ex)
            {
                // A failure here is only logged; the application keeps running without a pipe or
                // HTTP server.
                System.Diagnostics.Trace.WriteLine("[dl] App_Startup:" + ex.Message);
            }
        }

        private void PipeServer_ServerMessage(object sender, FXPipeWrapper.IO.DataArgs e)
        {
            try
            {
                // Bytes that do not decode to an envelope are dropped without a reply.
                VelreNex.NORRORIA.PrimaryProtocol obj = Wup.WupHelper.ByteToResp<VelreNex.NORRORIA.PrimaryProtocol>(e.byteBuf);
                if (obj == null) return;

                // The object is passed by reference, so the handler may replace it. Exceptions are
                // swallowed so that one bad message cannot break the pipe's event dispatch.
                m_handler.DoWork(ref obj);
            }
            catch
            {
            }
        }

        private void PipeServer_ClientDisconnected(object sender, EventArgs e)
        {

        }

        private void PipeServer_ClientConnected(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Builds the envelope that receivers switch on: iUrl carries the pack type as an int,
        /// sSecPck the full type name of the inner struct, and vData its serialized bytes.
        /// DownloadHelper compares that same typeof(...).ToString() form. It is called from worker
        /// threads.
        /// </summary>
        public void AddPipeSendTask(Wup.Jce.JceStruct jce, VelreNex.NORRORIA.PrimaryPackType packType)
        {
            try
            {
                byte[] sendBytes = Wup.WupHelper.RespToBytes<VelreNex.NORRORIA.PrimaryProtocol>(new VelreNex.NORRORIA.PrimaryProtocol()
                {
                    iUrl = (int)packType,
                    sSecPck = jce.GetType().ToString(),
                    vData = Wup.WupHelper.RespToBytes(jce).ToList()
                });
                m_pipeServer.PushMessage(ref sendBytes);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[dl] AddPipeSendTask:" + ex.Message);
            }
        }
    }
}
