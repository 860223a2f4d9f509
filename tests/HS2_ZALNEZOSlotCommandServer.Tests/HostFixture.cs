/*
 * Runs the plugin inside the host, in-process, and gives tests blocking HTTP helpers against it.
 * The constructor takes a free loopback port, writes it into the plugin's config file under a
 * fresh temporary root, and only then starts the host. Dispose stops the host and deletes that
 * root. A static tee sends all console output, the plugin's log included, into one shared buffer
 * that tests search. Test parallelization is turned off for the assembly, so fixtures never run
 * side by side while writing to that shared buffer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HS2_ZALNEZOSlotCommandServer.Tests
{
    /// <summary>The plugin started in the stand-in host, in-process, on its own loopback port set through its config file.</summary>
    public class HostFixture : IDisposable
    {
        /// <summary>
        /// A new GUID per fixture gives each one its own folder tree; Dispose removes it.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "slotcmd-test-" + Guid.NewGuid().ToString("N"));
        public readonly int Port;
        public readonly StandInHost.Host Host;
        /// <summary>
        /// Every helper blocks on .Result, so this timeout bounds how long a stuck request can hold
        /// a test.
        /// </summary>
        public readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        static readonly StringBuilder _log = new StringBuilder();

        static HostFixture()
        {
            // Runs once per process, before the first fixture starts a host, so the plugin's
            // startup messages are captured too.
            var tee = new LogTee(Console.Out);
            Console.SetOut(tee);
        }

        /// <summary>Everything printed to the console (the plugin's log) since the test process started.</summary>
        public static string Log { get { lock (_log) return _log.ToString(); } }

        /// <summary>
        /// Every write goes into the shared _log under the same lock that Log reads with, because
        /// the plugin's threads and the test threads can write at the same time.
        /// </summary>
        sealed class LogTee : TextWriter
        {
            readonly TextWriter _inner;
            public LogTee(TextWriter inner) { _inner = inner; }
            public override Encoding Encoding { get { return Encoding.UTF8; } }
            public override void Write(char value) { lock (_log) _log.Append(value); }
            public override void Write(string value) { lock (_log) _log.Append(value); }
            public override void WriteLine(string value) { lock (_log) _log.Append(value).Append('\n'); }
        }

        public HostFixture() : this(false, "") { }

        protected HostFixture(bool studio, string extraConfig)
        {
            // Binding port 0 lets the operating system pick a free port; the listener is stopped
            // at once so the plugin can bind that port itself.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Directory.CreateDirectory(ConfigDir);
            // The config file must exist before Host.Start, because the plugin takes its port from
            // it at startup; extraConfig lines fall under [General] unless they open a section of
            // their own.
            File.WriteAllText(ConfigFile, "[General]\nPort = " + Port + "\n" + extraConfig);
            Host = new StandInHost.Host(Root, studio);
            Host.Start();
        }

        /// <summary>Runs an action on the host's main (frame) thread and waits for it.</summary>
        public void OnMain(Action a) { UnityEngine.EngineLoop.Invoke(a); }

        public string ConfigDir { get { return Path.Combine(Root, "BepInEx", "config"); } }
        public string ConfigFile { get { return Path.Combine(ConfigDir, "ACGManageraCommand.cfg"); } }
        public string Url(string path) { return "http://127.0.0.1:" + Port + path; }

        public (int Status, string Body) Get(string path)
        {
            // A status other than 2xx is returned with its body, not thrown, so callers assert on
            // the status themselves.
            var r = Http.GetAsync(Url(path)).Result;
            return ((int)r.StatusCode, r.Content.ReadAsStringAsync().Result);
        }

        public byte[] GetBytes(string path, out string contentType)
        {
            var r = Http.GetAsync(Url(path)).Result;
            contentType = r.Content.Headers.ContentType?.MediaType;
            return r.Content.ReadAsByteArrayAsync().Result;
        }

        public (int Status, string Body) Post(string path, string body)
        {
            var r = Http.PostAsync(Url(path), new StringContent(body, Encoding.UTF8, "text/plain")).Result;
            return ((int)r.StatusCode, r.Content.ReadAsStringAsync().Result);
        }

        /// <summary>POST /batch and the per-line results.</summary>
        public JsonElement[] Batch(string body)
        {
            var r = Post("/batch", body);
            Assert.Equal(200, r.Status);
            // Fails the test unless the reply status is 200, then returns the entries of the
            // reply's results array in order.
            return JsonDocument.Parse(r.Body).RootElement.GetProperty("results").EnumerateArray().ToArray();
        }

        public JsonElement GetJson(string path)
        {
            var r = Get(path);
            // Parses the body whatever the status was, so error replies come back as JSON too.
            return JsonDocument.Parse(r.Body).RootElement;
        }

        public void Dispose()
        {
            Host.Stop();
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
