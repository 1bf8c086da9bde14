/*
 * Sets up one shared environment for every test in the "app" collection. A temp folder receives
 * the data root (via XDG_DATA_HOME), the log paths and PYTHONPATH. A cloud_server.py process is
 * started on a free loopback port and waited on, and settings.ini is written pointing at it. Only
 * then are AppEnv and KeyMap initialized. Test parallelization is turned off because AppEnv and
 * environment variables are process-wide. The static helpers build notes and MIDI files, clear
 * folders between tests and poll for asynchronous results.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using PritaTia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PritaTia.Tests
{
    // One temporary app root (LocalApplicationData) and one cloud stand-in for the whole run.
    public class AppFixture : IDisposable
    {
        /// <summary>
        /// Set once by the constructor and read by tests; they are static, like AppEnv.S.
        /// </summary>
        public static string Top, Tmp, CloudData;
        /// <summary>
        /// Passed to the server as its --admin and --invite values, so tests can present the same
        /// ones.
        /// </summary>
        public const string AdminToken = "admin-secret", InviteKey = "invite-123";
        Process cloud;

        public AppFixture()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d);
            Top = d;
            Tmp = Path.Combine(Path.GetTempPath(), "pt-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Tmp);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Tmp, "data"));
            Environment.SetEnvironmentVariable("WINMM_LOG", Path.Combine(Tmp, "winmm.log"));
            Environment.SetEnvironmentVariable("USER32_LOG", Path.Combine(Tmp, "user32.log"));
            Environment.SetEnvironmentVariable("PYTHONPATH", Path.Combine(Top, "stubs"));
            CloudData = Path.Combine(Tmp, "cloud");
            Directory.CreateDirectory(CloudData);
            File.WriteAllText(Path.Combine(CloudData, "state.json"),
                "{\"announce\": [{\"id\": 7, \"title\": \"欢迎\", \"time\": \"2026-12-01\", \"text\": \"云曲库开张\"}]}", new UTF8Encoding(false));
            int port = FreePort();
            ProcessStartInfo psi = new ProcessStartInfo("python3", "\"" + Path.Combine(Top, "stubs", "cloud_server.py") + "\" " + port + " \"" + CloudData + "\" --admin " + AdminToken + " --invite " + InviteKey);
            psi.UseShellExecute = false; psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
            cloud = Process.Start(psi);
            // Output lines arrive on background threads, hence the lock; stderr is read and
            // discarded so neither pipe fills and stalls the server.
            cloud.OutputDataReceived += delegate (object s, DataReceivedEventArgs e) { if (e.Data != null) lock (CloudOut) CloudOut.AppendLine(e.Data); };
            cloud.ErrorDataReceived += delegate { };
            cloud.BeginOutputReadLine(); cloud.BeginErrorReadLine();
            // Makes up to 100 connection attempts 100 ms apart, about 10 s in all; the constructor
            // carries on whether or not one succeeds.
            for (int i = 0; i < 100; i++)
            {
                try { using (TcpClient c = new TcpClient("127.0.0.1", port)) break; }
                catch { Thread.Sleep(100); }
            }
            string root = Path.Combine(Tmp, "data", "PrecisionMIDI");
            Directory.CreateDirectory(root);
            Directory.CreateDirectory(Path.Combine(Tmp, "play"));
            // Written before AppEnv.Init runs; it points CloudUrl at the chosen port and
            // PlayFolder at the temp play folder.
            File.WriteAllText(Path.Combine(root, "settings.ini"), "CloudUrl=http://127.0.0.1:" + port + "/beldara\nPythonExe=python3\nStartDelay=0\nHumanize=0\nCfgVer=6\nPlayFolder=" + Path.Combine(Tmp, "play") + "\n");
            AppEnv.Init();
            KeyMap.LoadFrom(AppEnv.S.KeyMap);
        }

        public static readonly StringBuilder CloudOut = new StringBuilder();

        static int FreePort()
        {
            // Binding port 0 lets the OS pick a free port, which is read and then released for the
            // server to use.
            TcpListener l = new TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start();
            int p = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        public void Dispose()
        {
            // Failures are ignored, so a server that has already exited or a locked file cannot
            // fail the run.
            try { cloud.Kill(); } catch { }
            try { Directory.Delete(Tmp, true); } catch { }
        }

        // ---- helpers ----
        public static MidiNote N(double s, double e, int pitch, int vel = 90)
        {
            MidiNote n = new MidiNote(); n.Start = s; n.End = e; n.Pitch = pitch; n.Velocity = vel;
            return n;
        }

        // Notes one after another, each 0.4 s long, 0.5 s apart.
        public static List<MidiNote> Seq(params int[] pitches)
        {
            List<MidiNote> L = new List<MidiNote>();
            for (int i = 0; i < pitches.Length; i++) L.Add(N(i * 0.5, i * 0.5 + 0.4, pitches[i]));
            return L;
        }

        public static string Midi(string path, params KeyValuePair<string, List<MidiNote>>[] tracks)
        {
            List<string> t = new List<string>(); List<List<MidiNote>> n = new List<List<MidiNote>>();
            foreach (var kv in tracks) { t.Add(kv.Key); n.Add(kv.Value); }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Tracks are written in argument order, with names and note lists paired by index.
            MidiReader.WriteMultiTrack(path, t, n, 120);
            return path;
        }

        public static KeyValuePair<string, List<MidiNote>> Track(string name, List<MidiNote> notes) { return new KeyValuePair<string, List<MidiNote>>(name, notes); }

        // Empties the library and MIDI folders between tests.
        public static void ClearLibrary()
        {
            foreach (string d in new[] { AppEnv.LibraryDir, AppEnv.S.MidiFolder, AppEnv.S.PlayFolder })
            {
                // Missing folders are skipped; files are deleted first, then each subfolder
                // recursively.
                if (!Directory.Exists(d)) continue;
                foreach (string f in Directory.GetFiles(d)) File.Delete(f);
                foreach (string s in Directory.GetDirectories(d)) Directory.Delete(s, true);
            }
        }

        public static void Poll(Func<bool> ok, int ms = 5000)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!ok() && sw.ElapsedMilliseconds < ms) Thread.Sleep(20);
        }
    }

    /// <summary>
    /// xUnit gives every class tagged [Collection("app")] this single AppFixture instance.
    /// </summary>
    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<AppFixture> { }
}
