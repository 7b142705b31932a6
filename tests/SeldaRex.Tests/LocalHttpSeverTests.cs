/*
 * Drives LocalHttpSever through real HTTP GETs, checking its JSON replies to CheckClientInstall
 * and OpenClient, plain or wrapped as callback(...). A test can install a fake client, a shell
 * script in a temp folder whose path goes into the registry; Dispose removes the registry keys
 * made and that folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace SeldaRex.Tests
{
    // One LocalHttpSever on 127.0.0.1:20192 for these tests; the install path is set in the
    // registry (Mono keeps HKLM in a file).
    public class LocalHttpSeverTests : IDisposable
    {
        /// <summary>
        /// Static, so all tests share one server; Get touches it before its first request.
        /// </summary>
        static readonly LocalHttpSever s_server = StartServer();
        static readonly string s_sKeyPath = Environment.Is64BitOperatingSystem ? @"SOFTWARE\WOW6432Node\ZenterixPc" : @"SOFTWARE\ZenterixPc";
        // the outermost key of that path that the tests make (WOW6432Node where missing), removed after each test
        static readonly string s_sParentKeyPath = s_sKeyPath.Substring(0, s_sKeyPath.LastIndexOf('\\'));
        /// <summary>
        /// E.g. on a 64-bit system the parent is SOFTWARE\WOW6432Node; if it exists, only the
        /// ZenterixPc key under it is deleted afterwards.
        /// </summary>
        static readonly string s_sMadeKeyPath = Registry.LocalMachine.OpenSubKey(s_sParentKeyPath) == null ? s_sParentKeyPath : s_sKeyPath;
        readonly string m_sInstallDir = Path.Combine(Path.GetTempPath(), "SeldaRexInstall_" + Guid.NewGuid().ToString("N"));

        static LocalHttpSever StartServer()
        {
            LocalHttpSever server = new LocalHttpSever();
            server.Start();
            return server;
        }

        public void Dispose()
        {
            // false means no throw when the key is absent, e.g. when a test fails before Install.
            Registry.LocalMachine.DeleteSubKeyTree(s_sMadeKeyPath, false);
            if (Directory.Exists(m_sInstallDir))
            {
                Directory.Delete(m_sInstallDir, true);
            }
        }

        void Install(string sClientScript)
        {
            string sClientPath = Path.Combine(m_sInstallDir, "Client", "ZenterixClient.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(sClientPath));
            File.WriteAllText(Path.Combine(m_sInstallDir, "unins.exe"), "");
            File.WriteAllText(sClientPath, sClientScript);
            // The script must be executable to start as the client; waiting keeps chmod ahead of
            // the next request.
            Process.Start("chmod", "+x " + sClientPath).WaitForExit();
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(s_sKeyPath + @"\ZenterixClient"))
            {
                key.SetValue("installPath", m_sInstallDir);
            }
        }

        static string Get(string sQuery)
        {
            GC.KeepAlive(s_server); // starts the server on first use
            for (int i = 0; ; i++)
            {
                try
                {
                    using (WebClient client = new WebClient())
                    {
                        return client.DownloadString("http://127.0.0.1:20192/?" + sQuery);
                    }
                }
                catch (WebException) when (i < 50)
                {
                    Thread.Sleep(100);
                }
            }
        }

        [Fact]
        public void CheckClientInstall_AnswersWhetherTheClientIsInstalled()
        {
            // Before Install no install path is registered, so isInstall is 0; callback=cb wraps
            // the same JSON as cb(...).
            Assert.Equal("{\"result\":{\"isInstall\":0,\"open\":0,\"errcode\":0}}", Get("CheckClientInstall=1"));
            Install("");
            Assert.Equal("cb({\"result\":{\"isInstall\":1,\"open\":0,\"errcode\":0}})", Get("CheckClientInstall=1&callback=cb"));
        }

        [Fact]
        public void OpenClient_StartsTheClientWithTheParameterAsOneArgument()
        {
            Assert.Equal("{\"result\":{\"isInstall\":0,\"open\":-1,\"errcode\":-1}}", Get("OpenClient=x"));
            string sArgsPath = Path.Combine(m_sInstallDir, "args.txt");
            // The script writes each argument on its own line to a .tmp file and renames it, so
            // args.txt only appears once complete.
            Install("#!/bin/sh\nprintf '%s\\n' \"$@\" > '" + sArgsPath + ".tmp' && mv '" + sArgsPath + ".tmp' '" + sArgsPath + "'\n");
            // %3D and %20 decode to '=' and a space; a single line, --room=My Room, in args.txt
            // shows it arrived as one argument.
            Assert.Equal("{\"result\":{\"isInstall\":0,\"open\":0,\"errcode\":0}}", Get("OpenClient=--room%3DMy%20Room"));
            // The client starts asynchronously, so poll for up to 5 seconds.
            for (int i = 0; i < 50 && !File.Exists(sArgsPath); i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal("--room=My Room", File.ReadAllText(sArgsPath).Trim());
        }
    }
}
