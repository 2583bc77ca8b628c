/*
 * Publishes DNS-SD services through BonjourServer on the system daemon and checks them by running
 * avahi-browse as a child process, as a user would. Published builds a server with the shared TXT
 * dictionary, publishes it and asserts that ServicePublished fired before Publish returned. Browse
 * then polls the listing until it matches what each test expects. Test parallelization is turned
 * off for the assembly, so no two tests publish or browse at the same time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using BelveDex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Publishing through the DNS-SD service (Avahi), checked with avahi-browse as a user would.
    /// </summary>
    public unsafe class BonjourServerTests
    {
        private static Dictionary<string, object> Txt(string text)
        {
            // One string entry and one byte-array entry; the listing test expects both in the
            // resolved TXT field, as "s=..." and "b=raw".
            return new Dictionary<string, object> { { "s", text }, { "b", Encoding.ASCII.GetBytes("raw") } };
        }

        /// <summary>
        /// The resolved entries ('=' lines) that avahi-browse -rtp lists for type and name, asked
        /// again until they show what is expected: the daemon's cache takes a moment to follow.
        /// Now and then avahi-browse -t never ends (seen while a service of the type was going
        /// away), so each try is cut off after 10 seconds by timeout(1).
        /// </summary>
        internal static string[] Browse(string type, string name, Func<string[], bool> expected)
        {
            string[] lines = null;
            // At most 20 runs, stopping early once expected accepts the filtered lines; if it
            // never does, the last result is still returned and the caller's assertion reports it.
            for (int attempt = 0; attempt < 20 && (lines == null || !expected(lines)); attempt++)
            {
                // The 500 ms wait comes only between runs, so a first listing that already matches
                // costs no sleep.
                if (lines != null) Thread.Sleep(500);
                ProcessStartInfo info = new ProcessStartInfo("timeout", "10 avahi-browse -rtp " + type)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                };
                using (Process p = Process.Start(info))
                {
                    // Reading all of standard output before WaitForExit keeps the child from
                    // blocking on a full pipe while this side waits for it.
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    // With -p each line is ';'-separated: resolved entries start with "=;", field
                    // 3 holds the service name, and the tests read field 8 as the port and field 9
                    // as the quoted TXT strings.
                    lines = output.Split('\n').Where(l => l.StartsWith("=;") && l.Split(';')[3] == name).ToArray();
                }
            }
            return lines;
        }

        private static BonjourServer Published(string type, string name, int port, string text)
        {
            BonjourServer server = new BonjourServer(type, Txt(text));
            Service published = null;
            // The handler is attached before Publish, and the assertion right after needs the
            // event raised within the Publish call.
            server.ServicePublished += s => published = s;
            server.Publish(name, port);
            Assert.NotNull(published);
            Assert.Equal(name, published.Name());
            return server;
        }

        [Fact]
        public void PublishedServiceIsListedWithPortAndTxt()
        {
            using (BonjourServer server = Published("_bdxpub._tcp", "bdx-publish", 40123, "one"))
            {
                string[] lines = Browse("_bdxpub._tcp", "bdx-publish", l => l.Length > 0);
                Assert.NotEmpty(lines);
                string[] fields = lines[0].Split(';');
                Assert.Equal("40123", fields[8]);
                Assert.Contains("\"s=one\"", fields[9]);
                Assert.Contains("\"b=raw\"", fields[9]);
                server.StopPublishing();
            }
        }

        [Fact]
        public void UpdatedTxtRecordIsAdvertised()
        {
            using (BonjourServer server = Published("_bdxupd._tcp", "bdx-update", 40124, "before"))
            {
                // The daemon may still hold the old record, so Browse keeps asking until the first
                // line shows the new value, not merely until something is listed.
                Assert.True(server.UpdateTXTRecord(Txt("after")));
                string[] lines = Browse("_bdxupd._tcp", "bdx-update", l => l.Length > 0 && l[0].Contains("after"));
                Assert.NotEmpty(lines);
                Assert.Contains("\"s=after\"", lines[0]);
                Assert.DoesNotContain("before", lines[0]);
                server.StopPublishing();
            }
        }

        [Fact]
        public void StoppedServiceIsGone()
        {
            using (BonjourServer server = Published("_bdxstop._tcp", "bdx-stop", 40125, "x"))
            {
                Assert.NotEmpty(Browse("_bdxstop._tcp", "bdx-stop", l => l.Length > 0));
                server.StopPublishing();
                // The expectation here is an empty result, so Browse retries until the entry has
                // left the cache.
                Assert.Empty(Browse("_bdxstop._tcp", "bdx-stop", l => l.Length == 0));
            }
        }

        [Fact]
        public void RejectedRegistrationRaisesPublishFailed()
        {
            using (BonjourServer server = new BonjourServer("not a type", Txt("x")))
            {
                string failedType = null;
                bool published = false;
                server.ServicePublished += s => published = true;
                server.ServicePublishFailed += t => failedType = t;
                // The invalid type makes registration fail within Publish: ServicePublishFailed
                // gets the type string and ServicePublished is not raised.
                server.Publish("bdx-bad", 40126);
                Assert.False(published);
                Assert.Equal("not a type", failedType);
            }
        }

        [Fact]
        public void TxtRecordWireFormIsLengthThenKeyEqualsValue()
        {
            Dictionary<string, object> txt = new Dictionary<string, object>
            {
                { "a", "bc" },
                { "n", 5 },
                { "d", new byte[] { 1, 2 } }
            };
            using (BonjourServer server = new BonjourServer("_bdxtxt._tcp", txt))
            {
                byte[] wire = new byte[server.txtRecordLength()];
                Marshal.Copy(new IntPtr(server.txtRecord()), wire, 0, wire.Length);
                // Each entry is one length byte then key=value bytes: "a=bc" is 4 bytes, "d=" plus
                // the two raw bytes is 4; the integer entry does not appear, and entries follow
                // insertion order.
                Assert.Equal(new byte[] { 4, (byte)'a', (byte)'=', (byte)'b', (byte)'c', 4, (byte)'d', (byte)'=', 1, 2 }, wire);
            }
        }
    }
}
