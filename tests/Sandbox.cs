using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

// The launcher's window takes keys from the whole display, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ComJalvolin.Tests
{
    /// <summary>
    /// A fresh home, temp and working folder for one test, in which the built launcher runs under
    /// mono as a user runs it, against the stand-in update server on a free loopback port.
    /// </summary>
    internal sealed class Sandbox : IDisposable
    {
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        readonly string _root = Path.Combine(Path.GetTempPath(), "cj-test-" + Guid.NewGuid().ToString("N"));
        readonly int _port;
        readonly List<Process> _started = new List<Process>();
        Process _server;

        public Sandbox()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            _port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Directory.CreateDirectory(Path.Combine(_root, "tmp"));
            Directory.CreateDirectory(Work);
        }

        public string Home { get { return Path.Combine(_root, "home"); } }
        public string Work { get { return Path.Combine(_root, "work"); } }
        public string DataDir { get { return Path.Combine(Home, ".local", "share", "COM-JALVOLIN"); } }
        public string AppDir { get { return Path.Combine(DataDir, "App"); } }
        public string Www { get; private set; }

        /// <summary>
        /// The launcher that Run and Start use: the one built beside the tests, unless a test
        /// points it at the copy in the data folder.
        /// </summary>
        public string Launcher = "COM-JALVOLIN.exe";
        public string Log { get { return File.ReadAllText(Path.Combine(DataDir, "launcher.log")); } }

        /// <summary>
        /// A release folder holding the stand-in app and text files given as "path=content".
        /// </summary>
        public string Release(string name, params string[] files)
        {
            string dir = Path.Combine(_root, "release-" + name);
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(Bin, "COM-JALVOLIN User.exe"), Path.Combine(dir, "COM-JALVOLIN User.exe"));
            foreach (string f in files)
            {
                string[] kv = f.Split(new[] { '=' }, 2);
                string p = Path.Combine(dir, kv[0]);
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                File.WriteAllText(p, kv[1]);
            }
            return dir;
        }

        /// <summary>
        /// Publishes appDir as the release version (with a patch from an earlier release when
        /// fromVersion and fromAppDir are given) and serves it until the next Serve or Stop.
        /// </summary>
        public void Serve(string version, string appDir, string fromVersion = null, string fromAppDir = null)
        {
            Stop();
            Www = Path.Combine(_root, "www-" + version);
            var ready = new ManualResetEventSlim();
            _server = Mono("UpdateServer.exe", Q(Www), _port.ToString(), version, Q(appDir), fromVersion, fromAppDir == null ? null : Q(fromAppDir));
            _server.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.StartsWith("serving")) ready.Set(); };
            _server.BeginOutputReadLine();
            Assert.True(ready.Wait(60000), "the stand-in update server did not start");
        }

        public void Stop()
        {
            if (_server == null) return;
            try { _server.Kill(); _server.WaitForExit(); } catch { }
            _server = null;
        }

        /// <summary>
        /// Runs the launcher to its end and returns what it and the app it started printed.
        /// </summary>
        public string Run(params string[] args)
        {
            var output = new StringBuilder();
            Process p = Start(args);
            p.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            p.BeginOutputReadLine();
            Assert.True(p.WaitForExit(90000), "the launcher did not close by itself");
            p.WaitForExit();
            lock (output) return output.ToString();
        }

        /// <summary>
        /// Runs the launcher until its log holds marker, then ends it, as a user closes a window
        /// that stays open on an error.
        /// </summary>
        public void RunUntilLog(string marker, params string[] args)
        {
            Process p = Start(args);
            var sw = Stopwatch.StartNew();
            while (!(File.Exists(Path.Combine(DataDir, "launcher.log")) && Log.Contains(marker)))
            {
                Assert.True(sw.ElapsedMilliseconds < 90000, "the log never said " + marker);
                Thread.Sleep(200);
            }
            try { p.Kill(); p.WaitForExit(); } catch { }
        }

        public Process Start(params string[] args)
        {
            return Mono(Launcher, args);
        }

        Process Mono(string exe, params string[] args)
        {
            var psi = new ProcessStartInfo("mono", Q(Path.Combine(Bin, exe)) + " " + string.Join(" ", args.Where(a => a != null)));
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.WorkingDirectory = Work;
            psi.EnvironmentVariables["HOME"] = Home;
            psi.EnvironmentVariables["TMPDIR"] = Path.Combine(_root, "tmp");
            psi.EnvironmentVariables["COM_JALVOLIN_MANIFEST"] = "http://127.0.0.1:" + _port + "/update/version.json";
            psi.EnvironmentVariables["PATH"] = Stubs() + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
            psi.EnvironmentVariables.Remove("MONO_REGISTRY_PATH");
            Process p = Process.Start(psi);
            _started.Add(p);
            return p;
        }

        static string Stubs()
        {
            for (string d = Bin; d != null; d = Path.GetDirectoryName(d.TrimEnd(Path.DirectorySeparatorChar)))
            {
                if (File.Exists(Path.Combine(d, "stubs", "cmd.exe"))) return Path.Combine(d, "stubs");
            }
            throw new DirectoryNotFoundException("stubs/ not found above " + Bin);
        }

        static string Q(string s)
        {
            return "\"" + s + "\"";
        }

        /// <summary>
        /// The values of the uninstall entry in Mono's registry files, or null when there is none.
        /// </summary>
        public Dictionary<string, string> UninstallEntry()
        {
            string f = Path.Combine(Home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "uninstall", "com-jalvolin", "values.xml");
            if (!File.Exists(f)) return null;
            return XDocument.Load(f).Root.Elements("value").ToDictionary(v => (string)v.Attribute("name"), v => v.Value);
        }

        /// <summary>
        /// Asserts that App/ holds the release's files, byte for byte, and nothing else but
        /// version.txt, which holds version.
        /// </summary>
        public void AssertAppIs(string releaseDir, string version)
        {
            Assert.Equal(version, File.ReadAllText(Path.Combine(AppDir, "version.txt")));
            var want = Files(releaseDir);
            var got = Files(AppDir);
            got.Remove("version.txt");
            Assert.Equal(want.Keys.OrderBy(k => k), got.Keys.OrderBy(k => k));
            foreach (var kv in want) Assert.Equal(kv.Value, got[kv.Key]);
        }

        static Dictionary<string, string> Files(string dir)
        {
            return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).ToDictionary(
                f => f.Substring(dir.Length + 1), f => Convert.ToBase64String(File.ReadAllBytes(f)));
        }

        public void Dispose()
        {
            Stop();
            foreach (Process p in _started)
            {
                try { if (!p.HasExited) p.Kill(); } catch { }
            }
            try { Directory.Delete(_root, true); } catch { }
        }
    }
}
