/*
 * Tests for UpdateTransfer's downloads, copy, hashing and progress-line parsing, run against a
 * loopback HTTPS server on a background thread. Each test builds its own temp folder, and the
 * server records every request head so tests can check how many requests reached it and which
 * Range header was sent. The progress test hooks the static ProgressChanged event and filters by
 * file name, so reports from other work don't reach its assertions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using CylerioUpdate;
using Xunit;

namespace Cylerio.Tests {
    /// <summary>An HTTPS server on 127.0.0.1 that answers each request's headers with handler's reply.</summary>
    sealed class HttpsServer : IDisposable {
        /// <summary>
        /// Port 0 lets the system pick a free port; Url reads it back from LocalEndpoint once Start
        /// has run.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly X509Certificate2 certificate = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "localhost.pfx"), "cylerio");
        /// <summary>
        /// Filled by the server thread and read by tests, so additions lock the list.
        /// </summary>
        public readonly List<string> Requests = new List<string>();
        public string Url { get { return "https://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/file.bin"; } }

        public HttpsServer(Func<string, byte[]> handler) {
            ServicePointManager.ServerCertificateValidationCallback = delegate { return true; };
            listener.Start();
            new Thread(() => {
                try {
                    // The catch sits outside the loop, so one failed handshake or read ends the
                    // thread and no later connection is answered; Dispose relies on this, since
                    // Stop makes AcceptTcpClient throw.
                    while (true)
                        using (TcpClient client = listener.AcceptTcpClient())
                        using (var tls = new SslStream(client.GetStream())) {
                            tls.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                            var head = new StringBuilder();
                            while (!head.ToString().EndsWith("\r\n\r\n")) head.Append((char)tls.ReadByte());
                            lock (Requests) Requests.Add(head.ToString());
                            byte[] reply = handler(head.ToString());
                            tls.Write(reply, 0, reply.Length);
                        }
                } catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Every reply closes the connection, so each download needs a fresh request; extra headers
        /// must each end with CRLF.
        /// </summary>
        public static byte[] Reply(string status, byte[] body, string headers = "") {
            return Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Length: " + body.Length + "\r\n" + headers + "Connection: close\r\n\r\n").Concat(body).ToArray();
        }

        public void Dispose() { listener.Stop(); }
    }

    public class UpdateTransferTests {
        /// <summary>
        /// 300000 bytes of a fixed pattern, large enough to span several 1 MiB progress chunks once
        /// repeated in the copy test.
        /// </summary>
        static readonly byte[] Body = Enumerable.Range(0, 300000).Select(i => (byte)(i * 7 % 251)).ToArray();
        static readonly string BodyHash = CustomQuests.Hash(Body);
        static string Folder() { string folder = Path.Combine(Path.GetTempPath(), "cylerio-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder); return folder; }

        [Fact]
        public void DownloadChecksSizeAndHash() {
            string folder = Folder(), destination = Path.Combine(folder, "file.bin");
            using (var server = new HttpsServer(head => HttpsServer.Reply("200 OK", Body))) {
                // Passing the hash in upper case and still succeeding shows the comparison ignores
                // case.
                UpdateTransfer.Download(server.Url, destination, Body.Length, BodyHash.ToUpperInvariant(), "download", 0, Body.Length, 1, 1);
                Assert.Equal(Body, File.ReadAllBytes(destination));
                string other = Path.Combine(folder, "other.bin");
                // An http URL is refused before any connection: had it reached the TLS server, the
                // failed handshake would stop the accept loop and the later calls could not be
                // answered.
                Assert.Throws<InvalidDataException>(() => UpdateTransfer.Download(server.Url.Replace("https:", "http:"), other, Body.Length, BodyHash, "download", 0, 0, 1, 1));
                Assert.Throws<InvalidDataException>(() => UpdateTransfer.Download(server.Url, other, Body.Length + 1, BodyHash, "download", 0, 0, 1, 1));
                Assert.Contains("校验和不匹配", Assert.Throws<InvalidDataException>(() => UpdateTransfer.Download(server.Url, destination, Body.Length, new string('0', 64), "download", 0, 0, 1, 1)).Message);
                // The three requests are the first download, the size+1 call and the bad-hash
                // call, which confirms the http call never connected.
                Assert.Equal(3, server.Requests.Count);
            }
            // Neither failed download may leave other.bin or a partial file behind.
            Assert.Equal(new[] { "file.bin" }, Directory.GetFiles(folder).Select(Path.GetFileName));
            // The failed bad-hash download into the same path left the earlier good file in place.
            Assert.Equal(Body, File.ReadAllBytes(destination));
        }

        [Fact]
        public void DownloadResumableResumesRestartsAndDropsABadPartial() {
            string folder = Folder(), destination = Path.Combine(folder, "file.bin"), partial = destination + ".partial";
            // Answers 206 only when the client asks to resume at byte 1000; any other request gets
            // the whole body.
            Func<string, byte[]> ranged = head => head.Contains("Range: bytes=1000-")
                ? HttpsServer.Reply("206 Partial Content", Body.Skip(1000).ToArray(), "Content-Range: bytes 1000-" + (Body.Length - 1) + "/" + Body.Length + "\r\n")
                : HttpsServer.Reply("200 OK", Body);
            using (var server = new HttpsServer(ranged)) {
                File.WriteAllBytes(partial, Body.Take(1000).ToArray());
                UpdateTransfer.DownloadResumable(server.Url, destination, Body.Length, BodyHash, CancellationToken.None);
                Assert.Equal(Body, File.ReadAllBytes(destination));
                // With 1000 correct bytes already on disk, a single ranged request completes the
                // file.
                Assert.Contains("Range: bytes=1000-", server.Requests.Single());

                File.Delete(destination);
                File.WriteAllBytes(partial, new byte[1000]);
                // The zero-filled partial is resumed, so the joined file fails the hash; both the
                // partial and the destination are then removed.
                Assert.Throws<InvalidDataException>(() => UpdateTransfer.DownloadResumable(server.Url, destination, Body.Length, BodyHash, CancellationToken.None));
                Assert.False(File.Exists(partial));
                Assert.False(File.Exists(destination));
            }
            // This server ignores Range and always sends 200, so the stale partial is replaced by
            // the full body.
            using (var server = new HttpsServer(head => HttpsServer.Reply("200 OK", Body))) {
                File.WriteAllBytes(partial, new byte[1000]);
                UpdateTransfer.DownloadResumable(server.Url, destination, Body.Length, BodyHash, CancellationToken.None);
                Assert.Equal(Body, File.ReadAllBytes(destination));
                Assert.False(File.Exists(partial));
            }
        }

        [Fact]
        public void CopyAndHashReportProgress() {
            string folder = Folder(), source = Path.Combine(folder, "source.bin"), copy = Path.Combine(folder, "copy.bin");
            // 3,000,000 bytes in the source, ten copies of Body.
            File.WriteAllBytes(source, Enumerable.Repeat(Body, 10).SelectMany(x => x).ToArray());
            var seen = new List<UpdateProgress>();
            Action<UpdateProgress> observe = progress => { if (progress.current == "copy.bin") seen.Add(progress); };
            UpdateTransfer.ProgressChanged += observe;
            try {
                Thread.Sleep(300);
                // The offset 100 is added to completed, and total 3000100 is the offset plus the
                // file length.
                UpdateTransfer.Copy(source, copy, "copying", 100, 3000100, 2, 3, "copy.bin");
                Thread.Sleep(300);
                Assert.Equal(CustomQuests.Hash(File.ReadAllBytes(source)), UpdateTransfer.Hash(copy, "hashing", 0, 3000000, 3, 3, "copy.bin"));
            } finally { UpdateTransfer.ProgressChanged -= observe; }
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(copy));
            UpdateProgress copying = seen.First(x => x.phase == "copying"), hashing = seen.First(x => x.phase == "hashing");
            // The first copying report arrives after one 1 MiB chunk, giving 100 + 1048576 =
            // 1048676, with the item 2 of 3 passed through.
            Assert.Equal(new long[] { 100 + (1 << 20), 3000100, 2, 3 }, new long[] { copying.completed, copying.total, copying.item, copying.items });
            // Hashing starts from offset 0, so its first report shows exactly 1048576 bytes.
            Assert.Equal(1 << 20, hashing.completed);
        }

        [Fact]
        public void TryParseTakesReportLinesAndRefusesOthers() {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            // Report writes its line to Console.Out, which is captured here so TryParse can read
            // it back.
            try { UpdateTransfer.Report("download", "bytes", 5, 10, 1, 2, "a.pak", 1.5, true); }
            finally { Console.SetOut(console); }
            UpdateProgress progress;
            Assert.True(UpdateTransfer.TryParse(output.ToString().TrimEnd(), out progress));
            Assert.Equal(new object[] { "download", "bytes", 5L, 10L, 1, 2, "a.pak", 1.5 },
                new object[] { progress.phase, progress.unit, progress.completed, progress.total, progress.item, progress.items, progress.current, progress.bytesPerSecond });
            // Rejected lines are: no prefix, schema 2, a negative count, cut-off JSON, an empty
            // phase, and a 16384-character current name.
            foreach (string line in new[] { "download 5/10", UpdateTransfer.Prefix + "{\"schema\":2,\"phase\":\"download\"}",
                    UpdateTransfer.Prefix + "{\"phase\":\"download\",\"completed\":-1}", UpdateTransfer.Prefix + "{\"phase\":", UpdateTransfer.Prefix + "{\"phase\":\"\"}",
                    UpdateTransfer.Prefix + "{\"phase\":\"download\",\"current\":\"" + new string('a', 16384) + "\"}" }) {
                Assert.False(UpdateTransfer.TryParse(line, out progress));
                // On refusal the out value is null, not a partly filled object.
                Assert.Null(progress);
            }
        }
    }
}
