/*
 * Runs a small HTTP listener on a loopback port so a local caller can ask whether a desktop client
 * is installed and launch it with a parameter. Start registers the prefix, sets the run event and
 * moves the accept loop onto a pool task. The loop then serves one request at a time while the
 * event stays set. Each reply is JSON, wrapped in a callback call when one is given. Both the
 * install check and the launch read the install directory from the registry again on every
 * request. Stop resets the event and stops the listener, which ends the loop.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace SeldaRex
{

    internal class LocalHttpSever
    {
        /// <summary>
        /// Gate for the accept loop: Start sets it and Stop resets it. The loop re-checks it before
        /// each request, waiting up to 500 ms.
        /// </summary>
        private readonly ManualResetEvent _runEvent = new ManualResetEvent(false);
        private readonly HttpListener _httpListener = new HttpListener();
        /// <summary>
        /// Makes a second Start a no-op while a loop runs; it is cleared when the loop task
        /// finishes or when starting throws.
        /// </summary>
        private bool _isStart;

        public void Start()
        {
            if (_isStart) return;
            try
            {
                _isStart = true;
                _httpListener.Prefixes.Add("http://127.0.0.1:20192/");
                _httpListener.Start();
                // Must be set before the loop task starts; otherwise the first WaitOne times out
                // after 500 ms and the loop exits at once.
                _runEvent.Set();
                // The loop blocks on a pool thread so Start returns immediately; when the loop
                // ends, the listener is stopped and the flag cleared.
                Task.Run(() =>
                 {
                     HandleIncommingConnections().GetAwaiter().GetResult();
                     _httpListener.Stop();
                     _isStart = false;
                 });
            }
            catch (Exception exception)
            {
                _isStart = false;
                Console.WriteLine(exception);
            }
        }

        public void Stop()
        {
            // Stopping the listener makes a pending GetContextAsync throw, which the loop's catch
            // logs; the next WaitOne then sees the reset event and the loop ends.
            _runEvent.Reset();
            _httpListener.Stop();
        }

        private async Task HandleIncommingConnections()
        {
            // Each pass handles exactly one request; any failure is logged and the loop goes on to
            // the next pass.
            while (_runEvent.WaitOne(500))
            {
                HttpListenerContext ctx = null;
                try
                {
                    ctx =await _httpListener.GetContextAsync();
                    HttpListenerRequest req= ctx.Request;
                    HttpListenerResponse rsp = ctx.Response;
                    NameValueCollection qsComb = req.QueryString;
                    string sCallBack = qsComb.Get("callback");
                    string sOpenClient = qsComb.Get("OpenClient");
                    // Only the exact value "1" triggers the install check; a missing key is
                    // treated as empty and skipped.
                    string sCheckClientInstall = qsComb.Get("CheckClientInstall") ?? "";

                    var rspJson = new JsonRsp();
                    if (sCheckClientInstall == "1") rspJson.result.isInstall = IsZenterixClientInstalled();

                    // Any non-empty OpenClient value launches the client with that value as its
                    // argument, and the launch result (0 or -1) is reported as both open and
                    // errcode.
                    if (!string.IsNullOrEmpty(sOpenClient))
                    {
                        int result = OpenZenterixClient(sOpenClient);
                        rspJson.result.open = result;
                        rspJson.result.errcode = result;
                    }

                    var jsonStr = JsonSerializer.Serialize(rspJson);
                    // Example: with callback=cb the body becomes cb({...}) for script-tag callers;
                    // without a callback the bare JSON is sent.
                    string retString = string.IsNullOrEmpty(sCallBack) ? jsonStr : $"{sCallBack}({jsonStr})";
                    byte[] buf = Encoding.UTF8.GetBytes(retString);

                    rsp.ContentType = "text/plain; charset=UTF-8"; // 必须设置，否则返回显示为乱码
                    rsp.ContentEncoding = Encoding.UTF8;
                    // The length is the UTF-8 byte count of the body, not its character count,
                    // because non-ASCII text takes more than one byte per character.
                    rsp.ContentLength64 = buf.Length;
                    rsp.Headers.Set(HttpResponseHeader.Connection, "Close");
                    rsp.Headers.Set(HttpResponseHeader.Server, "Zenterix LocalHttpServer");
                    await rsp.OutputStream.WriteAsync(buf, 0, buf.Length);
                    rsp.Close();
                }
                catch (Exception exception)
                {
                    Console.WriteLine(exception);
                    // ctx is null when GetContextAsync itself threw; otherwise the connection is
                    // aborted without a normal response.
                    ctx?.Response.Abort();
                }
            }
        }

        /// <summary>
        /// Returns 1 only when an install path is found and both the uninstaller and the client
        /// executable exist under it; otherwise it returns 0, which goes straight into the JSON
        /// result.
        /// </summary>
        private int IsZenterixClientInstalled()
        {
            string installDir = GetInstallPath();
            if (string.IsNullOrEmpty(installDir)) return 0;
            string sUninstallPath = Path.Combine(installDir, "unins.exe");
            string sClientPath = Path.Combine(installDir, "Client\\ZenterixClient.exe");
            if (File.Exists(sUninstallPath) && File.Exists(sClientPath))
                return 1;
            return 0;
        }

        /// <summary>
        /// Returns -1 when the executable is missing or Process.Start returns null, and 0 once a
        /// process is started; an exception from Process.Start reaches the request loop, which
        /// aborts the response.
        /// </summary>
        private int OpenZenterixClient(string strcmd)
        {
            string installDir = GetInstallPath();
            string sClientPath = Path.Combine(installDir, "Client\\ZenterixClient.exe");
            if (!File.Exists(sClientPath))
                return -1;

            // the parameter goes to the client as one argument, quoted the way Windows splits a command line
            string sArgument = System.Text.RegularExpressions.Regex.Replace(strcmd, @"(\\*)""", @"$1$1\""");
            // Example: a"b becomes "a\"b", and c:\ becomes "c:\\" so the trailing backslash cannot
            // escape the closing quote.
            sArgument = "\"" + System.Text.RegularExpressions.Regex.Replace(sArgument, @"(\\+)$", "$1$1") + "\"";
            return Process.Start(sClientPath, sArgument) == null ? -1 : 0;
        }

        /// <summary>
        /// Returns an empty string when the registry key is absent or reading it throws.
        /// </summary>
        String GetInstallPath()
        {
            string installDir = "";
            try
            {
                // On 64-bit Windows the WOW6432Node path is the key that 32-bit programs see under
                // HKLM\SOFTWARE.
                string keyPath = Environment.Is64BitOperatingSystem ? @"SOFTWARE\WOW6432Node\ZenterixPc\ZenterixClient" : @"SOFTWARE\ZenterixPc\ZenterixClient";
                using (var regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath, false))
                {
                    // A missing installPath value makes ToString throw on null, and the empty
                    // catch below turns that into an empty result.
                    if (regKey != null) installDir = regKey.GetValue("installPath").ToString();
                }
            }
            catch
            {
                // ignored
            }

            return installDir;
        }

    }
}
