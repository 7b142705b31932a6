/*
 * Filters primary protocol packets and hands download-related ones to a download helper. A packet
 * is forwarded only when its iUrl equals the download pack type and its sSecPck holds the full
 * type name of one of five request types. Everything else, and any exception, is dropped silently.
 */
using VelreNex.NORRORIA;

namespace SeldaRex
{
    class Protocolhandler
    {
        private DownloadHelper _downloadHelper=new DownloadHelper();
        internal void DoWork(ref PrimaryProtocol ptl)
        {
            try
            {
                if (ptl.iUrl != (int) PrimaryPackType.kSecPackTypeDownload) return;
                if (ptl.sSecPck == typeof(VelreNex.NORRORIA.SecPack.SecDownloadReq).ToString()
                    || ptl.sSecPck == typeof(VelreNex.NORRORIA.SecPack.SecMultiDownloadReq).ToString()
                    || ptl.sSecPck == typeof(VelreNex.NORRORIA.Player.UpdatePlayerReq).ToString()
                    || ptl.sSecPck == typeof(VelreNex.NORRORIA.Activity.DownloadActivityReq).ToString()
                    || ptl.sSecPck == typeof(VelreNex.NORRORIA.SecPack.SilenceUpdateReq).ToString())
                {
                    // ptl is passed by reference, so changes the helper makes reach the caller.
                    _downloadHelper.DownloadRes(ref ptl);
                }
            }
            catch
            {
            }
        }
    }
}
