/*
 * Carries out download requests that arrive as PrimaryProtocol envelopes. DownloadRes only
 * enqueues them; one background thread takes each request in turn, dispatches it by its inner type
 * name to a handler, and then pauses briefly. Handlers decode vData, fetch files with
 * DoDownloadFile (which checks MD5), optionally extract archives through 7-Zip with
 * UnCompressFile, and send a response struct back over the pipe through App.AddPipeSendTask.
 * _dictDownloads records the outcome for each URL so that repeated single or silent-update
 * requests are not downloaded again. Player and silent-update work also posts result reports over
 * HTTP.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows;

namespace SeldaRex
{
    class DownloadHelper
    {
        /// <summary>
        /// Only Type_Failure_1 lets StartDownloadRes or StartSilenceUpdate run a URL again.
        /// Type_None marks a download in progress, so a second request for that URL during the
        /// download is answered as already done.
        /// </summary>
        public enum DownType
        {
            Type_None = 0,
            Type_Success = 1,
            Type_Failure_1 = 2,
            Type_Failure_2 = 3,
        }

        /// <summary>
        /// Unbounded queue: DownloadRes produces into it from any thread, and the single worker
        /// thread consumes from it.
        /// </summary>
        BlockingCollection<VelreNex.NORRORIA.PrimaryProtocol> _vWaitTask = new BlockingCollection<VelreNex.NORRORIA.PrimaryProtocol>();
        /// <summary>
        /// Keyed by download URL. It is written by the worker thread and by silent-update threads,
        /// which is why it is a concurrent dictionary.
        /// </summary>
        ConcurrentDictionary<string, DownType> _dictDownloads = new ConcurrentDictionary<string, DownType>();

        public DownloadHelper()
        {
            try
            {
                // Requests are handled strictly in queue order, one at a time, so a long download
                // delays every later request except silent updates, which start their own thread.
                System.Threading.Thread downloadThread = new System.Threading.Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            VelreNex.NORRORIA.PrimaryProtocol obj = null;
                            // With Timeout.Infinite this blocks until an item is available, so the
                            // loop does not spin while idle.
                            if (_vWaitTask.TryTake(out obj, Timeout.Infinite))
                            {
                                try
                                {
                                    if (obj != null)
                                    {
                                        DoDownloadRes(ref obj);
                                    }

                                    // The 200 ms pause follows every item, whether it succeeded,
                                    // failed or was null.
                                    System.Threading.Thread.Sleep(200);
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                    return;
                });
                // A background thread does not keep the process alive once the application shuts
                // down.
                downloadThread.IsBackground = true;
                downloadThread.Start();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns at once; the request is processed later on the worker thread. Any exception from
        /// Add is swallowed.
        /// </summary>
        public void DownloadRes(ref VelreNex.NORRORIA.PrimaryProtocol obj)
        {
            try
            {
                _vWaitTask.Add(obj);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Matches sSecPck against full type names, the same form AddPipeSendTask writes. Envelopes
        /// of any other type are ignored and get no reply.
        /// </summary>
        void DoDownloadRes(ref VelreNex.NORRORIA.PrimaryProtocol obj)
        {
            try
            {
                if (obj.sSecPck == typeof(VelreNex.NORRORIA.SecPack.SecDownloadReq).ToString())
                {
                    StartDownloadRes(ref obj);
                }
                else if (obj.sSecPck == typeof(VelreNex.NORRORIA.SecPack.SecMultiDownloadReq).ToString())
                {
                    StartDownloadMultiRes(ref obj);
                }
                else if (obj.sSecPck == typeof(VelreNex.NORRORIA.Player.UpdatePlayerReq).ToString())
                {
                    StartDownloadPlayer(ref obj);
                }
                else if (obj.sSecPck == typeof(VelreNex.NORRORIA.Activity.DownloadActivityReq).ToString())
                {
                    StartDownloadActivity(ref obj);
                }
                else if (obj.sSecPck == typeof(VelreNex.NORRORIA.SecPack.SilenceUpdateReq).ToString())
                {
                    StartSilenceUpdate(ref obj);
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Tries the URLs in vDownloadUrl in order until one downloads, matches sFileMd5 and
        /// extracts. The result, success or failure, is sent as a DownloadActivityRsp. If the URL
        /// list is empty, the reply is a failure carrying the default message.
        /// </summary>
        void StartDownloadActivity(ref VelreNex.NORRORIA.PrimaryProtocol obj)
        {
            try
            {
                if (obj == null || obj.vData == null)
                {
                    return;
                }

                VelreNex.NORRORIA.Activity.DownloadActivityReq req = Wup.WupHelper.ByteToResp<VelreNex.NORRORIA.Activity.DownloadActivityReq>(obj.vData.ToArray());
                if (req == null)
                {
                    return;
                }

                bool bSuccess = false;
                string sMessage = "活动Dll下载失败";

                // nIndex remembers the last index tried, so bFirstTry tells a URL's first pass
                // from its repeat. Example with URLs [A, B]: A downloads and matches, but all
                // three extractions fail. On this first pass i stays 0. The second pass finds the
                // file already saved with a matching hash, retries extraction three more times,
                // then moves to B. A download failure or MD5 mismatch advances to the next URL at
                // once.
                int nIndex = -1;
                // There is no increment clause; i advances only inside the body.
                for (int i = 0; i < req.vDownloadUrl.Count;)
                {
                    bool bFirstTry = (nIndex != i);
                    nIndex = i;
                    if (DoDownloadFile(req.vDownloadUrl[i], req.sFileMd5, req.sSavePath))
                    {
                        // Recomputed here, so a file that DoDownloadFile accepted without a real
                        // hash match (an empty expected MD5 or an unreadable hash) lands on the
                        // mismatch branch.
                        string sFileMd5 = GetFileMd5(req.sSavePath);
                        if (sFileMd5.ToLower() == req.sFileMd5.ToLower())
                        {
                            // GetTempPath ends with a separator, so this yields a folder named by
                            // the MD5 directly under the temp directory. UnCompressFile deletes
                            // and recreates it before each extraction anyway.
                            string zipExtractPath = System.IO.Path.GetTempPath() + req.sFileMd5;
                            if (!Directory.Exists(zipExtractPath))
                            {
                                System.IO.Directory.CreateDirectory(zipExtractPath);
                            }

                            // Up to iMaxUnCompressTimes (3) extraction attempts for each pass over
                            // a URL.
                            for (int j = 0; j < iMaxUnCompressTimes; j++)
                            {
                                if (UnCompressFile(zipExtractPath, req.sSavePath))
                                {
                                    bSuccess = true;
                                    sMessage = "活动Dll下载解压成功";
                                    break;
                                }
                            }
                            if (bSuccess)
                            {
                                break;
                            }
                            else
                            {
                                if (!bFirstTry)
                                {
                                    i = i + 1;
                                }
                            }
                        }
                        else
                        {
                            i = i + 1;
                            bSuccess = false;
                            sMessage = "活动Dll下载md5不一致";
                        }
                    }
                    else
                    {
                        i = i + 1;
                        bSuccess = false;
                        sMessage = "活动Dll下载失败";
                    }
                }

                VelreNex.NORRORIA.Activity.DownloadActivityRsp resp = new VelreNex.NORRORIA.Activity.DownloadActivityRsp();
                // 0 means success and -1 means failure. sZipPath reports the archive's save path,
                // not the folder it was extracted into.
                resp.iSucceed = bSuccess ? 0 : -1;
                resp.sMessage = sMessage;
                resp.vDownloadUrl = req.vDownloadUrl;
                resp.sZipPath = req.sSavePath;

                App app = (App)Application.Current;
                app.AddPipeSendTask(resp, VelreNex.NORRORIA.PrimaryPackType.kSecPackTypeDownload);
            }
            catch (Exception excep)
            {
                Trace.WriteLine("[dl] StartDownloadActivity:" + excep.Message);
            }
        }

        /// <summary>
        /// Handles one SecDownloadReq with deduplication by URL. On the first request for URL U,
        /// the entry becomes Type_None, then Success or Failure_1. A later request for U after
        /// success gets iSucceed 1 with the already-downloaded message and no new download. After
        /// Failure_1 the download runs again.
        /// </summary>
        void StartDownloadRes(ref VelreNex.NORRORIA.PrimaryProtocol obj)
        {
            try
            {
                if (obj == null || obj.vData == null)
                {
                    return;
                }

                VelreNex.NORRORIA.SecPack.SecDownloadReq req = Wup.WupHelper.ByteToResp<VelreNex.NORRORIA.SecPack.SecDownloadReq>(obj.vData.ToArray());
                if (req == null)
                {
                    return;
                }

                if (_dictDownloads.TryGetValue(req.sDownloadUrl, out DownType eType) && eType != DownType.Type_Failure_1)
                {
                    VelreNex.NORRORIA.SecPack.SecDownloadRsp resp = new VelreNex.NORRORIA.SecPack.SecDownloadRsp();
                    resp.iSucceed = 1;
                    resp.sMessage = "任务下载过";
                    resp.sTaskGuid = req.sTaskGuid;
                    App app = (App)Application.Current;
                    app.AddPipeSendTask(resp, VelreNex.NORRORIA.PrimaryPackType.kSecPackTypeDownload);
                }
                else
                {
                    // Marked as in progress before the blocking download, so the entry exists for
                    // the whole transfer.
                    _dictDownloads[req.sDownloadUrl] = DownType.Type_None;

                    VelreNex.NORRORIA.SecPack.SecDownloadRsp resp = DoPackDownload(req);
                    // A null response, or any nonzero iSucceed, is stored as Type_Failure_1, which
                    // allows a retry.
                    _dictDownloads[req.sDownloadUrl] = resp != null && resp.iSucceed == 0 ? DownType.Type_Success : DownType.Type_Failure_1;
                    App app = (App)Application.Current;
                    app.AddPipeSendTask(resp, VelreNex.NORRORIA.PrimaryPackType.kSecPackTypeDownload);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// 静默更新
        /// </summary>
        /// <param name="obj"></param>
        void StartSilenceUpdate(ref VelreNex.NORRORIA.PrimaryProtocol obj)
        {
            try
            {
                if (obj == null || obj.vData == null)
                {
                    return;
                }

                VelreNex.NORRORIA.SecPack.SilenceUpdateReq req = Wup.WupHelper.ByteToResp<VelreNex.NORRORIA.SecPack.SilenceUpdateReq>(obj.vData.ToArray());
                if (req == null)
                {
                    return;
                }

                // Uses the same URL dictionary as StartDownloadRes, so a URL fetched by either
                // path counts as done for both.
                if (_dictDownloads.TryGetValue(req.sDownloadUrl, out DownType eType) && eType != DownType.Type_Failure_1)
                {
                    VelreNex.NORRORIA.SecPack.SecDownloadRsp resp = new VelreNex.NORRORIA.SecPack.SecDownloadRsp();
                    resp.iSucceed = 1;
                    resp.sMessage = "任务下载过";
                    resp.sTaskGuid = req.sTaskGuid;
                    App app = (App)Application.Current;
                    app.AddPipeSendTask(resp, VelreNex.NORRORIA.PrimaryPackType.kSecPackTypeDownload);
                }
                else
                {
                    _dictDownloads[req.sDownloadUrl] = DownType.Type_None;

                    // The silent update runs on its own background thread so the worker can move
                    // on to queued requests. The Type_None entry set just before means that a
                    // repeat request arriving meanwhile gets the already-downloaded reply.
                    System.Threading.Thread updateThread = new System.Threading.Thread(() =>
                    {
                        try
                        {
                            VelreNex.NORRORIA.SecPack.SecDownloadRsp resp = DoUpdatePackDownload(req);
                            // The dictionary is updated from this thread, which may overlap with
                            // the worker thread writing other entries.
                            _dictDownloads[req.sDownloadUrl] = resp != null && resp.iSucceed == 0 ? DownType.Type_Success : DownType.Type_Failure_1;

                            App app = (App)Application.Current;
                            app.AddPipeSendTask(resp, VelreNex.NORRORIA.PrimaryPackType.kSecPackTypeDownload);
                        }
                        catch
                        {
                        }
                        return;
                    });
                    updateThread.IsBackground = true;
                    updateThread.Start();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Downloads every entry of vDownloadList in sequence through DoPackDownload and replies
        /// once with all results. It neither reads nor updates _dictDownloads. An empty or missing
        /// list gets no reply. A null result, which happens only when DoPackDownload throws before
        /// creating its response, is left out, so vResult can be shorter than the request list.
        /// </summary>
        void StartDownloadMultiRes(ref VelreNex.NORRORIA.PrimaryProtocol obj)
        {
            try
            {
                if (obj == null || obj.vData == null)
                {
                    return;
                }

                VelreNex.NORRORIA.SecPack.SecMultiDownloadReq req = Wup.WupHelper.ByteToResp<VelreNex.NORRORIA.SecPack.SecMultiDownloadReq>(obj.vData.ToArray());
                if (req == null || req.vDownloadList == null || req.vDownloadList.Count == 0)
                {
                    return;
                }

                VelreNex.NORRORIA.SecPack.SecMultiDownloadRsp resp = new VelreNex.NORRORIA.SecPack.SecMultiDownloadRsp();
                resp.vResult = new List<VelreNex.NORRORIA.SecPack.SecDownloadRsp>();
                resp.sTaskGuid = req.sTaskGuid;

                foreach (VelreNex.NORRORIA.SecPack.SecDownloadReq info in req.vDownloadList)
                {
                    VelreNex.NORRORIA.SecPack.SecDownloadRsp rsp = DoPackDownload(info);
                    if (rsp != null)
                    {
                        resp.vResult.Add(rsp);
                    }
                }

                // When every entry produced a null result, nothing is sent at all.
                if (resp.vResult.Count > 0)
                {
                    App app = (App)Application.Current;
                    app.AddPipeSendTask(resp, VelreNex.NORRORIA.PrimaryPackType.kSecPackTypeDownload);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Values for the status dimension sent by ReportPlayerUpdateQuality; StartDownloadPlayer
        /// reports kStart first and then whatever DoDownloadPlayer left behind.
        /// </summary>
        enum PlayerReportType
        {
            kUnknowError = -1,
            kStart = 0,
            kDownloadFail = 1,
            kMd5Error = 2,
            kUnCompressFail = 3,
            kSuccess = 4,
        }

        /// <summary>
        /// Shared between StartDownloadPlayer and DoDownloadPlayer: DoDownloadPlayer writes them
        /// and the caller reads them after it returns. Only the worker thread runs this path, so
        /// two runs never overlap.
        /// </summary>
        int iReportType = (int)PlayerReportType.kStart;
        string sReportMsg = "";
        /// <summary>
        /// Installs a player version. An empty version sends nothing. An unusable folder, or a
        /// version whose cfg marker already exists, gets a failure reply and no reports. Otherwise
        /// it reports start, runs the install, and reports the final status and message.
        /// </summary>
        void StartDownloadPlayer(ref VelreNex.NORRORIA.PrimaryProtocol req)
        {
            try
            {
                VelreNex.NORRORIA.Player.UpdatePlayerReq info = Wup.WupHelper.ByteToResp<VelreNex.NORRORIA.Player.UpdatePlayerReq>(req.vData.ToArray());
                if (string.IsNullOrEmpty(info.sVersion))
                {
                    return;
                }

                string folder = GetPlayerFolderByVersion(info.sVersion);
                if (string.IsNullOrEmpty(folder))
                {
                    SendDownloadPlayerBack(info, false);
                    return;
                }
                // The empty cfg file is created only at the end of a successful install, so its
                // presence means this version is already installed.
                string filePath = System.IO.Path.Combine(folder, "cfg");
                if (System.IO.File.Exists(filePath))
                {
                    System.Diagnostics.Trace.WriteLine("[dl] 文件已存在！！");
                    SendDownloadPlayerBack(info, false);
                    return;
                }
                
                // Reset before each run so that a previous run's status or message cannot leak
                // into this report.
                iReportType = (int)PlayerReportType.kStart;
                sReportMsg = "";

                ZENTERIX.UserId userId = new ZENTERIX.UserId();
                userId.lUid = info.lUid;
                userId.sGuid = info.sGuid;
                userId.sZenteRixUA = info.sZenterixUA;

                // The start report is queued on the thread pool and does not wait for the
                // download.
                ReportPlayerUpdateQuality((int)PlayerReportType.kStart, "", info.sVersion, userId);

                DoDownloadPlayer(info, userId);

                // If DoDownloadPlayer returns without setting anything, the kStart value reset
                // above is reported again.
                ReportPlayerUpdateQuality(iReportType, sReportMsg, info.sVersion, userId);
            }

            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[dl] " + ex.Message);
            }
        }

        /// <summary>
        /// Steps in order: delete any existing version folder, download into a temp file, check the
        /// MD5, extract into the folder, then create the cfg marker. ReportUpdateResult codes used
        /// here are 1 for download or MD5 failure, 0 for downloaded, 3 for extraction failure and 2
        /// for installed. Only success sends an UpdatePlayerRsp from this method.
        /// </summary>
        void DoDownloadPlayer(VelreNex.NORRORIA.Player.UpdatePlayerReq info, ZENTERIX.UserId userId)
        {
            try
            {
                string folder = GetPlayerFolderByVersion(info.sVersion);
                if (string.IsNullOrEmpty(folder))
                {
                    iReportType = (int)PlayerReportType.kUnknowError;
                    return;
                }
                string filePath = System.IO.Path.Combine(folder, "cfg");
                if (System.IO.Directory.Exists(folder))
                {
                    // Removes any previous or partial install so the folder ends up holding only
                    // the new extraction.
                    System.IO.Directory.Delete(folder, true);
                }

                // GetTempFileName creates an empty file. DoDownloadFile finds it, hashes it and,
                // unless the hash already matches, deletes it before downloading.
                string tempPath = System.IO.Path.GetTempFileName();
                if (!DoDownloadFile(info.sDownloadUrl, info.sMd5, tempPath))
                {
                    iReportType = (int)PlayerReportType.kDownloadFail;
                    ReportUpdateResult(1, info.iRuleId, info.iIsTestEnv, userId);
                    return;
                }

                // md5
                string localMd5 = GetFileMd5(tempPath);
                // Checked again after DoDownloadFile because that method also accepts a file whose
                // hash cannot be computed.
                if (localMd5.ToLower() != info.sMd5.ToLower())
                {
                    System.Diagnostics.Trace.WriteLine(String.Format("[dl] DownloadFile Md5 error!, local:{0}, server:{1}", localMd5, info.sMd5));
                    iReportType = (int)PlayerReportType.kMd5Error;

                    sReportMsg = string.Format("local:{0}, server:{1}", localMd5, info.sMd5);

                    ReportUpdateResult(1, info.iRuleId, info.iIsTestEnv, userId);
                    return;
                }

                ReportUpdateResult(0, info.iRuleId, info.iIsTestEnv, userId);

                // UnCompressFile also creates this parent folder, so this only makes it exist
                // earlier.
                string parentFolder = System.IO.Path.GetDirectoryName(folder);
                if (!System.IO.Directory.Exists(parentFolder))
                {
                    System.IO.Directory.CreateDirectory(parentFolder);
                }

                // UnCompressFile deletes the target folder first, then extracts the whole archive
                // into it.
                if (!UnCompressFile(folder, tempPath))
                {
                    System.IO.File.Delete(tempPath);
                    iReportType = (int)PlayerReportType.kUnCompressFail;
                    ReportUpdateResult(3, info.iRuleId, info.iIsTestEnv, userId);
                    return;
                }
                System.IO.File.Delete(tempPath);
                // 加版本文件
                if (!System.IO.File.Exists(filePath))
                {
                    // Only the file's existence matters; it is closed at once, empty.
                    System.IO.FileStream fs = System.IO.File.Create(filePath);
                    if (fs != null)
                    {
                        fs.Close();
                    }
                }

                ReportUpdateResult(2, info.iRuleId, info.iIsTestEnv, userId);
                SendDownloadPlayerBack(info, true);
                // Set after the reply is sent so the caller's final report shows success.
                iReportType = (int)PlayerReportType.kSuccess;
            }
            catch (Exception ex)
            {
                // Any exception ends the install with an unknown-error status and uses the
                // exception text as the report message.
                iReportType = (int)PlayerReportType.kUnknowError;

                sReportMsg = ex.Message;
                System.Diagnostics.Trace.WriteLine("[dl] " + ex.Message);
            }
        }

        /// <summary>
        /// Sends an UpdatePlayerRsp with 0 for success and -1 for failure, echoing the request's
        /// version, URL, MD5 and rule id so the receiver can match it to its request.
        /// </summary>
        void SendDownloadPlayerBack(VelreNex.NORRORIA.Player.UpdatePlayerReq info, bool bSuccess)
        {
            try
            {
                // return
                VelreNex.NORRORIA.Player.UpdatePlayerRsp rep = new VelreNex.NORRORIA.Player.UpdatePlayerRsp();
                rep.iSucceed = bSuccess ? 0 : -1;
                rep.sVersion = info.sVersion;
                rep.sUrl = info.sDownloadUrl;
                rep.sMd5 = info.sMd5;
                rep.iRuleId = info.iRuleId;
                App app = (App)Application.Current;
                app.AddPipeSendTask(rep, VelreNex.NORRORIA.PrimaryPackType.kSecPackTypeDownload);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[dl] " + ex.Message);
            }
        }

        /// <summary>
        /// For file types 7z or zip, the archive is downloaded to a temp file and extracted into
        /// sSavePath, which then names a directory. Other types are downloaded straight to
        /// sSavePath. iSucceed starts at 1 and becomes 0 only on success. The result is null only
        /// if an exception occurs before resp is created, for example a null sFileType.
        /// </summary>
        VelreNex.NORRORIA.SecPack.SecDownloadRsp DoPackDownload(VelreNex.NORRORIA.SecPack.SecDownloadReq info)
        {
            VelreNex.NORRORIA.SecPack.SecDownloadRsp resp = null;
            try
            {
                string sFileType = info.sFileType.ToLower();
                string sSavePath = info.sSavePath;
                bool bUnCompress = false;
                if (sFileType == "7z" || sFileType == "zip")
                {
                    bUnCompress = true;
                    // A fresh temp name for each request, so the archive never lands at the
                    // extraction target itself.
                    sSavePath = System.IO.Path.GetTempFileName();
                }
                resp = new VelreNex.NORRORIA.SecPack.SecDownloadRsp();
                resp.iSucceed = 1;
                resp.sTaskGuid = info.sTaskGuid;
                // 下载文件
                if (DoDownloadFile(info.sDownloadUrl, info.sFileMd5, sSavePath))
                {
                    if (bUnCompress)    // 解压文件
                    {
                        if (UnCompressFile(info.sSavePath, sSavePath))
                        {
                            resp.iSucceed = 0;
                        }
                        // The temp archive is removed whether or not extraction succeeded.
                        System.IO.File.Delete(sSavePath);
                    }
                    else
                    {
                        resp.iSucceed = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[dl] " + ex.Message);
            }
            return resp;
        }

        /// <summary>
        /// Does the same work as DoPackDownload, and also reports each stage with the silent-update
        /// flag. After a successful extraction it records the version in an INI file and prunes old
        /// version folders.
        /// </summary>
        VelreNex.NORRORIA.SecPack.SecDownloadRsp DoUpdatePackDownload(VelreNex.NORRORIA.SecPack.SilenceUpdateReq info)
        {
            VelreNex.NORRORIA.SecPack.SecDownloadRsp resp = null;
            try
            {
                string sFileType = info.sFileType.ToLower();
                string sSavePath = info.sSavePath;
                bool bUnCompress = false;
                if (sFileType == "7z" || sFileType == "zip")
                {
                    bUnCompress = true;
                    sSavePath = System.IO.Path.GetTempFileName();
                }
                resp = new VelreNex.NORRORIA.SecPack.SecDownloadRsp();
                resp.iSucceed = 1;
                resp.sTaskGuid = info.sTaskGuid;

                ZENTERIX.UserId userId = new ZENTERIX.UserId();
                userId.lUid = info.lUid;
                userId.sGuid = info.sGuid;
                userId.sZenteRixUA = info.sZenterixUA;

                // 下载文件
                if (DoDownloadFile(info.sDownloadUrl, info.sFileMd5, sSavePath))
                {
                    ReportUpdateResult(0, info.iRuleId, info.iIsTestEnv, userId, true);

                    if (bUnCompress)    // 解压文件
                    {
                        if (UnCompressFile(info.sSavePath, sSavePath))
                        {
                            resp.iSucceed = 0;
                            ReportUpdateResult(2, info.iRuleId, info.iIsTestEnv, userId, true);

                            // Built by plain concatenation, so configSavePath must already end
                            // with a separator for the INI file to sit inside it.
                            SeldaRex.Utility.IniFileHelper ini = new Utility.IniFileHelper(info.configSavePath + "versionConfig.ini");
                            ini.Write("Version", info.updateVersion, "Verify");
                            ini.Write("MD5", info.updateMD5, "Verify");

                            // Keeps only the folders named updateVersion and srcVersion. Example:
                            // with subfolders 1.0, 1.1 and 1.2, srcVersion 1.1 and updateVersion
                            // 1.2, only 1.0 is deleted. A null configSavePath makes
                            // GetDirectories("") throw; this is logged, and the response already
                            // set to 0 is still returned.
                            string[] subDirs = Directory.GetDirectories(info.configSavePath ?? "");
                            foreach (var subDir in subDirs)
                            {
                                DirectoryInfo directory = new DirectoryInfo(subDir);
                                if (directory.Name != info.updateVersion && directory.Name != info.srcVersion)
                                {
                                    Directory.Delete(subDir, true);
                                }
                            }
                        }
                        else
                        {
                            ReportUpdateResult(3, info.iRuleId, info.iIsTestEnv, userId, true);
                        }
                        System.IO.File.Delete(sSavePath);
                    }
                    else
                    {
                        // A plain file download sends no stage-2 report; only the stage-0 report
                        // above is sent.
                        resp.iSucceed = 0;
                    }
                }
                else
                {
                    ReportUpdateResult(1, info.iRuleId, info.iIsTestEnv, userId, true);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[dl] " + ex.Message);
            }
            return resp;
        }

        // 下载文件保存到本地cache目录
        // url本地路径
        // sMd5： 服务端md5
        // sLocalPath 本地保存路径
        bool DoDownloadFile(string sUrl, string sMd5, string sLocalPath)
        {
            // Returns true when sLocalPath holds an acceptable file. That is the case when an
            // existing file's hash matches sMd5 or cannot be computed, or when, after a fresh
            // download, sMd5 is empty or the new hash matches or cannot be computed. Otherwise it
            // returns false, and a mismatching file is deleted.
            System.IO.Stream resStream = null;
            System.IO.Stream outStream = null;

            try
            {
                // Only a well-formed absolute URI is fetched; anything else fails without a
                // request.
                if (sUrl == null || sUrl.Length == 0 || !System.Uri.IsWellFormedUriString(sUrl, System.UriKind.Absolute))
                {
                    return false;
                }

                if (sLocalPath == null || sLocalPath.Length == 0)
                {
                    return false;
                }

                // Reuses a file already present at the target, so a repeated call with the same
                // path and MD5 returns without any network access.
                if (System.IO.File.Exists(sLocalPath))
                {
                    string savedMd5 = GetFileMd5(sLocalPath);
                    if (savedMd5 == "" || savedMd5.ToLower() == sMd5.ToLower())
                    {
                        return true;
                    }
                    else
                    {
                        System.IO.File.Delete(sLocalPath);
                    }
                }

                // A bare file name with no directory part has no parent path and is rejected.
                string sParentPath = System.IO.Path.GetDirectoryName(sLocalPath);
                if (string.IsNullOrEmpty(sParentPath))
                {
                    return false;
                }

                if (!Directory.Exists(sParentPath))
                {
                    System.IO.Directory.CreateDirectory(sParentPath);
                }

                // GetResponse throws for non-success HTTP statuses; the catch below logs the error
                // and the method returns false.
                System.Net.HttpWebResponse webRes = (System.Net.HttpWebResponse)System.Net.WebRequest.Create(sUrl).GetResponse();
                // A length of -1 (unknown) is still streamed. A length of 0 writes nothing, so no
                // file exists below and the result is false.
                if (webRes.ContentLength != 0)
                {
                    resStream = webRes.GetResponseStream();
                    outStream = new System.IO.FileStream(sLocalPath, System.IO.FileMode.Create);

                    // Copies in 4096-byte chunks with a 1 ms sleep after each read.
                    byte[] buffer = new byte[4096];
                    int bytesRead = resStream.Read(buffer, 0, buffer.Length);
                    while (bytesRead > 0)
                    {
                        outStream.Write(buffer, 0, bytesRead);
                        bytesRead = resStream.Read(buffer, 0, buffer.Length);
                        System.Threading.Thread.Sleep(1);
                    }

                    resStream.Close();
                    outStream.Close();
                    resStream = null;
                    outStream = null;
                }
                webRes.Close();

                if (System.IO.File.Exists(sLocalPath))
                {
                    // With no expected MD5, any downloaded file is accepted.
                    if (string.IsNullOrEmpty(sMd5))
                    {
                        return true;
                    }

                    string newMd5 = GetFileMd5(sLocalPath);
                    if (newMd5 == "" || newMd5.ToLower() == sMd5.ToLower())
                    {
                        return true;
                    }

                    // A mismatching download is deleted so the next call starts from scratch.
                    System.IO.File.Delete(sLocalPath);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[dl] " + ex.Message);
                // Closes whichever streams were opened before the failure; errors while closing
                // are ignored.
                try
                {
                    if (resStream != null)
                    {
                        resStream.Close();
                    }

                    if (outStream != null)
                    {
                        outStream.Close();
                    }
                }
                catch
                {
                }
            }

            return false;
        }

        // 最大解压次数
        int iMaxUnCompressTimes = 3;
        // 解压文件， sZipFilePath 源路径， sExtractPath 目标路径
        bool UnCompressFile(string sExtractPath, string sZipFilePath)
        {
            // Note the argument order: the target folder comes first, the archive second. Any
            // existing target folder is deleted, its parent is created, and the whole archive is
            // extracted. It returns false on empty arguments, a missing archive, a target with no
            // parent directory, or any exception.
            try
            {
                if (sExtractPath == null || sExtractPath.Length == 0 || sZipFilePath == null || sZipFilePath.Length == 0)
                {
                    return false;
                }

                if (!System.IO.File.Exists(sZipFilePath))
                {
                    return false;
                }

                // Deleting first means files from an earlier extraction never mix with the new
                // contents.
                if (System.IO.Directory.Exists(sExtractPath))
                {
                    System.IO.Directory.Delete(sExtractPath, true);
                }

                string sParentPath = System.IO.Path.GetDirectoryName(sExtractPath);
                if (string.IsNullOrEmpty(sParentPath))
                {
                    return false;
                }

                if (!Directory.Exists(sParentPath))
                {
                    System.IO.Directory.CreateDirectory(sParentPath);
                }

                // Points the SevenZip wrapper at 7z.dll in the application's base directory on
                // every call, before creating the extractor.
                SevenZip.SevenZipBase.SetLibraryPath(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "7z.dll"));

                using (SevenZip.SevenZipExtractor tmp = new SevenZip.SevenZipExtractor(sZipFilePath))
                {
                    tmp.ExtractArchive(sExtractPath);
                }

                return true;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[dl] " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Returns the MD5 as lower-case hex, 32 characters for the 16-byte hash. It returns an
        /// empty string when the file is missing or any step throws, and callers treat that empty
        /// string as acceptable.
        /// </summary>
        string GetFileMd5(string FilePath)
        {
            try
            {
                if (!File.Exists(FilePath))
                {
                    return "";
                }

                System.IO.FileStream file = new System.IO.FileStream(FilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                System.Security.Cryptography.MD5CryptoServiceProvider md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
                byte[] retVal = md5.ComputeHash(file);
                file.Close();
                if (retVal == null)
                {
                    return "";
                }

                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                for (int i = 0; i < retVal.Length; i++)
                {
                    // The "x2" format gives two lower-case hex digits for each byte, so 0x0A
                    // becomes "0a".
                    sb.Append(retVal[i].ToString("x2"));
                }

                return sb.ToString();
            }
            catch
            {
            }

            return "";
        }

        /// <summary>
        /// Maps a version to a folder under the roaming AppData ZenterixPlayer folder, for example
        /// "2.1" to ...\ZenterixPlayer\2.1. The full path must lie strictly below the base, so a
        /// version such as "..\x", or an empty one that resolves to the base itself, yields an
        /// empty string. The un-normalized path is returned.
        /// </summary>
        public string GetPlayerFolderByVersion(string sVersion)
        {
            try
            {
                string sAppDataPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                string sBasePath = System.IO.Path.GetFullPath(System.IO.Path.Combine(sAppDataPath, "ZenterixPlayer"));
                string sFolder = System.IO.Path.Combine(sAppDataPath, "ZenterixPlayer\\" + sVersion);
                string sFullFolder = System.IO.Path.GetFullPath(sFolder);
                if (!sFullFolder.StartsWith(sBasePath + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    return "";
                }
                return sFolder;
            }
            catch
            {
            }

            return "";
        }

        /// <summary>
        /// Queues the report on the thread pool so the caller never waits on the network. It sends
        /// one Metric with four dimensions: client type, status, error message and version.
        /// </summary>
        private void ReportPlayerUpdateQuality(int iReportType, string sErrorMsg, string sPlayerUpdateVersion, ZENTERIX.UserId tUserId)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    ZENTERIX.Metric tData = new ZENTERIX.Metric();
                    tData.vDimension = new List<ZENTERIX.Dimension>();

                    Dictionary<string, string> vParam = new Dictionary<string, string>()
                {
                    {"client_type", "0"},
                    {"status", iReportType.ToString() },
                    {"error_msg", sErrorMsg },
                    {"player_update_version", sPlayerUpdateVersion },
                };
                    foreach (var item in vParam)
                    {
                        ZENTERIX.Dimension tDim = new ZENTERIX.Dimension();
                        tDim.sName = item.Key;
                        tDim.sValue = item.Value;
                        tData.vDimension.Add(tDim);
                    }

                    tData.sMetricName = "huyapc_exe.player.update_v2";
                    tData.eUnit = 15;
                    // DateTime.Now.Ticks counts 100-nanosecond intervals since year 1 in local
                    // time.
                    tData.iTS = DateTime.Now.Ticks;
                    tData.iSuccess = 0;
                    tData.iRetCode = 0;

                    ZENTERIX.MetricSet metricSet = new ZENTERIX.MetricSet();
                    // A null user id is replaced by an empty UserId rather than left unset.
                    if (tUserId == null)
                    {
                        metricSet.tId = new ZENTERIX.UserId();
                    }
                    else
                    {
                        metricSet.tId = tUserId;
                    }
                    metricSet.vMetric = new List<ZENTERIX.Metric>();
                    metricSet.vMetric.Add(tData);

                    Wup.UniPacket packet = Wup.WupHelper.MakeupPacket(metricSet, "metric", "report");
                    HttpSendUniPacket(packet, "http://metrics.example");
                }
                catch
                {
                }
                return;
            }, null);
        }

        /// <summary>
        /// POSTs the encoded packet with a 5-second timeout and logs the HTTP status. Failures,
        /// including non-success statuses, are only logged; the caller learns nothing either way.
        /// </summary>
        void HttpSendUniPacket(Wup.UniPacket packet, string sUrl)
        {
            try
            {
                System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)WebRequest.Create(sUrl);
                if (req == null)
                {
                    return;
                }
                req.Timeout = 5000;
                req.Method = "POST";

                byte[] buf = packet.Encode();

                Stream reqStream = req.GetRequestStream();
                if (reqStream == null)
                {
                    return;
                }
                reqStream.Write(buf, 0, buf.Length);
                // The body stream is closed before GetResponse so the request is complete when the
                // response is read.
                reqStream.Close();

                System.Net.HttpWebResponse res = (System.Net.HttpWebResponse)req.GetResponse();
                if (res == null)
                {
                    return;
                }

                HttpStatusCode stat = res.StatusCode;
                res.Close();
                System.Diagnostics.Trace.WriteLine(String.Format("[dl] HttpSendUniPacket fun:{0}, code:{1}, {2}", packet.FuncName, (int)stat, stat.ToString()));
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(String.Format("[dl] HttpSendUniPacket error:{0}", ex.Message));
            }
        }

        /// <summary>
        /// Reports one stage of an update synchronously on the calling thread. The stage codes used
        /// by callers are 0 for downloaded, 1 for download or MD5 failure, 2 for installed and 3
        /// for extraction failure. Player updates use a fixed UA string; silent updates take the UA
        /// from tUserId, and have none if tUserId is null. iIsTest greater than 0 selects the test
        /// endpoint.
        /// </summary>
        private void ReportUpdateResult(int iResultType, int iRuleId, int iIsTest, ZENTERIX.UserId tUserId, bool bSilenceUpdate = false)
        {
            try
            {
                ZENTERIX.ReportMobileUpdateResultReq req = new ZENTERIX.ReportMobileUpdateResultReq();
                req.tId = new ZENTERIX.UserId();
                if (!bSilenceUpdate)
                {
                    req.tId.sZenteRixUA = "pc_hysdkpcplayer_player&1.0.0.0&official";
                }
                if (tUserId != null)
                {
                    req.tId.sGuid = tUserId.sGuid;
                    req.tId.lUid = tUserId.lUid;
                    if (bSilenceUpdate)
                    {
                        req.tId.sZenteRixUA = tUserId.sZenteRixUA;
                    }
                }
                req.iRuleId = iRuleId;
                req.iType = iResultType;
                req.sSystemMobileInfo = "";

                Wup.UniPacket packet = Wup.WupHelper.MakeupPacket(req, "mobileui", "reportMobileUpdateResult");
                if (packet != null)
                {
                    if (iIsTest > 0)
                    {
                        HttpSendUniPacket(packet, "http://update-test.example:16258");
                    }
                    else
                    {
                        HttpSendUniPacket(packet, @"http://update.example");
                    }
                }
            }
            catch
            {
            }
        }
    }
}
