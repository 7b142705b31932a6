/*
 * Exercises the private download methods of DownloadHelper through reflection, against an
 * HttpListener on a free loopback port that serves one in-memory zip, with or without a
 * Content-Length. The tests check MD5 verification, unpacking with subfolders, saving non-zip
 * types as plain files, the player's version folder with its cfg file, and the silent update's
 * edit of versionConfig.ini and its removal of old versions. Each test instance has its own temp
 * root and listener, which Dispose closes and deletes.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using VelreNex.NORRORIA.Player;
using VelreNex.NORRORIA.SecPack;
using Xunit;

namespace SeldaRex.Tests
{
    // The pipe jobs start and answer through App, which can't run under Mono: each test calls the
    // deepest method of its job below App, with the archive served from 127.0.0.1.
    public class DownloadHelperTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID per instance keeps runs apart; Dispose deletes this tree recursively.
        /// </summary>
        readonly string m_sRoot = Path.Combine(Path.GetTempPath(), "SeldaRexTest_" + Guid.NewGuid().ToString("N"));
        readonly DownloadHelper m_helper = new DownloadHelper();
        readonly HttpListener m_listener = new HttpListener();
        /// <summary>
        /// Two entries, one inside sub/, so unpacking must recreate folders; every test downloads
        /// these same bytes.
        /// </summary>
        readonly byte[] m_vArchive = MakeZip();
        readonly string m_sUrl;
        readonly string m_sMd5;

        public DownloadHelperTests()
        {
            Directory.CreateDirectory(m_sRoot);
            // Lower-case hex with the dashes stripped, e.g. bytes AB-01 give ab01, the form the
            // MD5 fields carry.
            m_sMd5 = BitConverter.ToString(MD5.Create().ComputeHash(m_vArchive)).Replace("-", "").ToLower();
            // Binding port 0 lets the OS choose a free port; the probe is stopped at once so
            // HttpListener can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int iPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            m_sUrl = "http://127.0.0.1:" + iPort + "/pack.zip";
            m_listener.Prefixes.Add("http://127.0.0.1:" + iPort + "/");
            m_listener.Start();
            // Runs in the background until Close makes GetContextAsync throw, which the empty
            // catch in Serve absorbs.
            Task.Run(Serve);
        }

        public void Dispose()
        {
            m_listener.Close();
            Directory.Delete(m_sRoot, true);
        }

        static byte[] MakeZip()
        {
            MemoryStream stream = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable after the archive is disposed, which is when
            // the zip's central directory is written, so ToArray comes after the using.
            using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                foreach (string sName in new[] { "root.txt", "sub/inner.txt" })
                {
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry(sName).Open()))
                    {
                        writer.Write(sName);
                    }
                }
            }
            return stream.ToArray();
        }

        async Task Serve()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext ctx = await m_listener.GetContextAsync();
                    // "?chunked" is sent without a length
                    if (ctx.Request.Url.Query == "?chunked")
                    {
                        // Chunked replies carry no Content-Length, so the test also covers
                        // downloads of unknown size.
                        ctx.Response.SendChunked = true;
                    }
                    else
                    {
                        ctx.Response.ContentLength64 = m_vArchive.Length;
                    }
                    ctx.Response.OutputStream.Write(m_vArchive, 0, m_vArchive.Length);
                    ctx.Response.Close();
                }
            }
            catch
            {
            }
        }

        object Call(string sMethod, params object[] args)
        {
            // Invokes a private instance method by name; an exception it throws arrives wrapped in
            // TargetInvocationException.
            return typeof(DownloadHelper).GetMethod(sMethod, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(m_helper, args);
        }

        static void AssertUnpacked(string sFolder)
        {
            // Each entry's text is its own name, as MakeZip wrote it; the second check shows sub/
            // was recreated on disk.
            Assert.Equal("root.txt", File.ReadAllText(Path.Combine(sFolder, "root.txt")));
            Assert.Equal("sub/inner.txt", File.ReadAllText(Path.Combine(sFolder, "sub", "inner.txt")));
        }

        [Fact]
        public void DownloadOneFile_UnpacksIntoSavePath_SavesPlainFile_OrFailsOnWrongMd5()
        {
            string sSavePath = Path.Combine(m_sRoot, "pack");
            SecDownloadReq req = new SecDownloadReq { sDownloadUrl = m_sUrl, sTaskGuid = "task", sFileType = "ZIP", sSavePath = sSavePath, sFileMd5 = m_sMd5 };
            SecDownloadRsp rsp = (SecDownloadRsp)Call("DoPackDownload", req);
            Assert.Equal(0, rsp.iSucceed);
            Assert.Equal("task", rsp.sTaskGuid);
            AssertUnpacked(sSavePath);

            req.sDownloadUrl = m_sUrl + "?chunked";
            req.sSavePath = Path.Combine(m_sRoot, "chunked");
            Assert.Equal(0, ((SecDownloadRsp)Call("DoPackDownload", req)).iSucceed);
            AssertUnpacked(req.sSavePath);

            // A type other than zip saves the downloaded bytes as they are, so sSavePath now names
            // a file, not a folder.
            req.sFileType = "dll";
            req.sSavePath = Path.Combine(m_sRoot, "plain.dll");
            Assert.Equal(0, ((SecDownloadRsp)Call("DoPackDownload", req)).iSucceed);
            Assert.Equal(m_vArchive, File.ReadAllBytes(req.sSavePath));

            req.sFileType = "zip";
            req.sSavePath = Path.Combine(m_sRoot, "bad");
            // A well-formed MD5 that cannot match: the reply is 1 and the save folder is left
            // absent.
            req.sFileMd5 = "0123456789abcdef0123456789abcdef";
            rsp = (SecDownloadRsp)Call("DoPackDownload", req);
            Assert.Equal(1, rsp.iSucceed);
            Assert.False(Directory.Exists(req.sSavePath));
        }

        [Fact]
        public void UpdatePlayer_UnpacksIntoVersionFolderWithCfg()
        {
            // A unique version keeps the test away from any player folder already present.
            string sVersion = "test" + Guid.NewGuid().ToString("N");
            string sFolder = m_helper.GetPlayerFolderByVersion(sVersion);
            string sParent = Path.GetDirectoryName(sFolder);
            // Cleanup removes only what the test made: the version folder, or the whole parent
            // when the download created it.
            bool bHadParent = Directory.Exists(sParent);
            try
            {
                Call("DoDownloadPlayer", new UpdatePlayerReq { sVersion = sVersion, sDownloadUrl = m_sUrl, sMd5 = m_sMd5 }, new ZENTERIX.UserId());
                AssertUnpacked(sFolder);
                Assert.True(File.Exists(Path.Combine(sFolder, "cfg")));
                // A version containing ..\ gets an empty path instead of a folder outside the
                // parent.
                Assert.Equal("", m_helper.GetPlayerFolderByVersion("..\\..\\" + sVersion));
            }
            finally
            {
                Directory.Delete(bHadParent ? sFolder : sParent, true);
            }
        }

        [Fact]
        public void SilentUpdate_UnpacksWritesVersionConfigAndKeepsTwoVersions_OrSavesPlainFile()
        {
            // Three version folders; updating from 2.0 to 3.0 must leave only 2.0 and 3.0, so 1.0
            // goes.
            foreach (string sVersion in new[] { "1.0", "2.0", "3.0" })
            {
                Directory.CreateDirectory(Path.Combine(m_sRoot, sVersion));
            }
            // Ends in a separator because path and file name are joined by plain concatenation, as
            // this test itself does below.
            string sConfigPath = m_sRoot + Path.DirectorySeparatorChar;
            // [Other] also holds a Version key, so the expected file shows that only keys under
            // [Verify] change.
            File.WriteAllLines(sConfigPath + "versionConfig.ini", new[] { "[Other]", "Version=9", "[Verify]", "Version=1.0", "MD5=old" });
            SilenceUpdateReq req = new SilenceUpdateReq
            {
                sDownloadUrl = m_sUrl, sFileType = "zip", sSavePath = Path.Combine(m_sRoot, "3.0"), sFileMd5 = m_sMd5,
                configSavePath = sConfigPath, updateVersion = "3.0", updateMD5 = m_sMd5, srcVersion = "2.0"
            };

            SecDownloadRsp rsp = (SecDownloadRsp)Call("DoUpdatePackDownload", req);
            Assert.Equal(0, rsp.iSucceed);
            AssertUnpacked(req.sSavePath);
            // Traced: Version=1.0 becomes Version=3.0 and MD5=old becomes the archive's MD5 in
            // place, while [Other] keeps Version=9.
            Assert.Equal(new[] { "[Other]", "Version=9", "[Verify]", "Version=3.0", "MD5=" + m_sMd5 }, File.ReadAllLines(sConfigPath + "versionConfig.ini"));
            // Directory order isn't guaranteed, hence the sort before comparing.
            Assert.Equal(new[] { "2.0", "3.0" }, Directory.GetDirectories(m_sRoot).Select(Path.GetFileName).OrderBy(s => s));

            req.sFileType = "dll";
            req.sSavePath = Path.Combine(m_sRoot, "plain.dll");
            Assert.Equal(0, ((SecDownloadRsp)Call("DoUpdatePackDownload", req)).iSucceed);
        }
    }
}
