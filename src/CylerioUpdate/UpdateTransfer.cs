/*
 * Moves update files between places while reporting progress as one JSON object per line on
 * standard output, each line prefixed with a fixed marker. Another process can read those lines
 * back with TryParse. Download, DownloadResumable, Copy and Hash call the shared Report throttle
 * as their loops advance. The two download methods write to a ".partial" file beside the
 * destination, check its size and SHA-256 hash, and only then move it into place. Hash is also
 * used without a phase to verify a finished download without sending progress.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;

namespace CylerioUpdate {
    /// <summary>
    /// Progress payload that JavaScriptSerializer writes and reads; schema must stay 1 or TryParse
    /// rejects the line.
    /// </summary>
    public sealed class UpdateProgress { public int schema = 1; public string phase; public string unit; public string current; public long completed, total; public int item, items; public double bytesPerSecond; }
    public static class UpdateTransfer {
        /// <summary>
        /// Report puts this before every JSON line; TryParse requires it as an exact ordinal
        /// prefix, including the trailing space.
        /// </summary>
        public const string Prefix = "AFUPDATE/1 ";
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();
        /// <summary>
        /// Stopwatch timestamp of the last line written, shared by every caller and used to
        /// throttle non-forced reports.
        /// </summary>
        private static long lastReport;
        public static event Action<UpdateProgress> ProgressChanged;
        /// <summary>
        /// A non-forced call returns early if less than Frequency/4 ticks (a quarter second) have
        /// passed since the last report. With Frequency 10,000,000 that is 2,500,000 ticks. A
        /// forced call always writes and resets the clock. Output is flushed so a reading process
        /// sees the line at once. The same object is then passed to ProgressChanged.
        /// </summary>
        public static void Report(string phase, string unit, long completed, long total, int item, int items, string current, double rate, bool force) {
            long now = Stopwatch.GetTimestamp();
            if (!force && now - lastReport < Stopwatch.Frequency / 4) return;
            lastReport = now;
            var progress = new UpdateProgress { phase = phase, unit = unit, completed = completed, total = total, item = item, items = items, current = current, bytesPerSecond = rate };
            Console.WriteLine(Prefix + Serializer.Serialize(progress));
            Console.Out.Flush();
            // Copying the delegate to a local first means a handler removed right after the null
            // check does not cause a NullReferenceException.
            var observer = ProgressChanged; if (observer != null) observer(progress);
        }
        /// <summary>
        /// Never throws. Any malformed, oversized (over 16384 chars) or out-of-range line yields
        /// false with value null.
        /// </summary>
        public static bool TryParse(string line, out UpdateProgress value) {
            value = null;
            if (line == null || !line.StartsWith(Prefix, StringComparison.Ordinal) || line.Length > 16384) return false;
            try {
                value = Serializer.Deserialize<UpdateProgress>(line.Substring(Prefix.Length));
                // Unit and current may still be null. Only phase must be non-empty, counts must be
                // non-negative and the rate must be finite.
                if (value == null || value.schema != 1 || string.IsNullOrEmpty(value.phase) || value.completed < 0 || value.total < 0 || value.item < 0 || value.items < 0 || double.IsNaN(value.bytesPerSecond) || double.IsInfinity(value.bytesPerSecond)) { value = null; return false; }
                return true;
            } catch { value = null; return false; }
        }
        /// <summary>
        /// Returns lowercase hex SHA-256. With a null or empty phase it hashes in one call and
        /// reports nothing. Otherwise it reads 1 MiB chunks and reports completed plus bytes read
        /// so far. For example, completed 5,000,000 plus a first chunk of 1,048,576 gives
        /// 6,048,576.
        /// </summary>
        public static string Hash(string path, string phase, long completed, long total, int item, int items, string current) {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path)) {
                if (string.IsNullOrEmpty(phase)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                byte[] buffer = new byte[1 << 20]; long done = 0; int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) { sha.TransformBlock(buffer, 0, read, buffer, 0); done += read; Report(phase, "bytes", completed + done, total, item, items, current, 0, false); }
                // Finishing with an empty block is what makes sha.Hash available after the
                // incremental TransformBlock calls.
                sha.TransformFinalBlock(new byte[0], 0, 0);
                return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
            }
        }
        /// <summary>
        /// Accepts only absolute https URLs without user info. The finally block removes the
        /// .partial file on any failure; after success the move has already consumed it.
        /// </summary>
        public static void Download(string url, string destination, long expectedBytes, string expectedHash, string phase, long completed, long total, int item, int items) {
            Uri uri; if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != "https" || !string.IsNullOrEmpty(uri.UserInfo)) throw new InvalidDataException("更新下载必须使用不含凭据的 HTTPS 地址。");
            string partial = destination + ".partial";
            try {
                var request = (HttpWebRequest)WebRequest.Create(uri); request.UserAgent = "Cylerio-Updater"; request.Timeout = 30000; request.ReadWriteTimeout = 30000;
                Report(phase, "bytes", completed, total, item, items, Path.GetFileName(destination), 0, true);
                using (WebResponse response = request.GetResponse()) {
                    // ContentLength is -1 when the server sends no length; then only the byte
                    // counting below enforces the expected size.
                    if (response.ContentLength >= 0 && response.ContentLength != expectedBytes) throw new InvalidDataException("下载的更新大小与清单不符。");
                    using (Stream input = response.GetResponseStream())
                    using (FileStream output = File.Create(partial)) {
                        Stopwatch elapsed = Stopwatch.StartNew(); byte[] buffer = new byte[1 << 17]; long done = 0; int read;
                        // The rate is bytes divided by elapsed seconds, floored at 0.001 s to
                        // avoid dividing by zero. For example, 262,144 bytes after 0.5 s gives
                        // 524,288 B/s.
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0) { done += read; if (done > expectedBytes) throw new InvalidDataException("更新下载内容超过清单声明的大小。"); output.Write(buffer, 0, read); double rate = done / Math.Max(elapsed.Elapsed.TotalSeconds, .001); Report(phase, "bytes", completed + done, total, item, items, Path.GetFileName(destination), rate, false); }
                        if (done != expectedBytes) throw new InvalidDataException("更新下载在接收完整内容前结束。");
                        Report(phase, "bytes", completed + done, total, item, items, Path.GetFileName(destination), done / Math.Max(elapsed.Elapsed.TotalSeconds, .001), true);
                    }
                }
                if (!string.Equals(Hash(partial, "", 0, 0, 0, 0, ""), expectedHash, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("下载的更新校验和不匹配：" + Path.GetFileName(destination));
                // File.Move fails if the target exists, so the old file is deleted first.
                if (File.Exists(destination)) File.Delete(destination);
                File.Move(partial, destination);
            } finally { if (File.Exists(partial)) File.Delete(partial); }
        }
        /// <summary>
        /// Clears a read-only flag on the destination so File.Create can overwrite it. There is no
        /// hash check, and the reported rate is always 0.
        /// </summary>
        public static void Copy(string source, string destination, string phase, long completed, long total, int item, int items, string current) {
            using (FileStream input = File.OpenRead(source)) {
                if (File.Exists(destination)) { FileAttributes attrs = File.GetAttributes(destination); if ((attrs & FileAttributes.ReadOnly) != 0) File.SetAttributes(destination, attrs & ~FileAttributes.ReadOnly); }
                using (FileStream output = File.Create(destination)) { byte[] buffer = new byte[1 << 20]; long done = 0; int read; while ((read = input.Read(buffer, 0, buffer.Length)) > 0) { output.Write(buffer, 0, read); done += read; Report(phase, "bytes", completed + done, total, item, items, current, 0, false); } }
            }
        }
        /// <summary>
        /// Unlike Download, the .partial file is kept on failure or cancellation so a later call
        /// resumes from it. Progress always uses phase "download" as item 1 of 1. Returns early
        /// when the destination already has the expected size and hash.
        /// </summary>
        public static void DownloadResumable(string url, string destination, long expectedBytes, string expectedHash, CancellationToken cancel) {
            Uri uri; if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != "https" || !string.IsNullOrEmpty(uri.UserInfo) || expectedBytes <= 0) throw new InvalidDataException("可选内容下载必须使用 HTTPS，并由清单声明文件大小。");
            // OR-ing adds TLS 1.2 to the process-wide protocol set without removing protocols
            // already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            if (File.Exists(destination) && new FileInfo(destination).Length == expectedBytes && string.Equals(Hash(destination, "checking", 0, expectedBytes, 1, 1, Path.GetFileName(destination)), expectedHash, StringComparison.OrdinalIgnoreCase)) return;
            string partial = destination + ".partial"; long existing = File.Exists(partial) ? new FileInfo(partial).Length : 0;
            // A partial file longer than expected cannot be a prefix of the target, so the
            // download restarts from zero.
            if (existing > expectedBytes) { File.Delete(partial); existing = 0; }
            cancel.ThrowIfCancellationRequested();
            // When the partial file is already complete, no request is made and it goes straight
            // to hash verification.
            if (existing < expectedBytes) {
                var request = (HttpWebRequest)WebRequest.Create(uri); request.UserAgent = "Cylerio-Languages"; request.Timeout = 30000; request.ReadWriteTimeout = 30000;
                if (existing > 0) request.AddRange(existing);
                try {
                    // Aborting the request on cancellation unblocks GetResponse or Read; disposing
                    // the registration detaches the callback.
                    using (CancellationTokenRegistration unregister = cancel.Register(() => request.Abort()))
                    using (var response = (HttpWebResponse)request.GetResponse()) {
                        if (response.StatusCode == HttpStatusCode.PartialContent) {
                            // The range must start at the resume offset and name the full size.
                            // For example, existing 1000 and expected 5000 match "bytes
                            // 1000-4999/5000".
                            string range = response.Headers[HttpResponseHeader.ContentRange] ?? ""; string prefix = "bytes " + existing + "-";
                            if (!range.StartsWith(prefix, StringComparison.Ordinal) || !range.EndsWith("/" + expectedBytes, StringComparison.Ordinal)) throw new InvalidDataException("可选内容的下载范围与清单不符。");
                        } else if (response.StatusCode == HttpStatusCode.OK) existing = 0; else throw new InvalidDataException("服务器返回了不支持的可选内容下载响应。");
                        if (response.ContentLength >= 0 && response.ContentLength != expectedBytes - existing) throw new InvalidDataException("可选内容的下载大小与清单不符。");
                        using (Stream input = response.GetResponseStream())
                        using (FileStream output = new FileStream(partial, existing == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.Read)) {
                            byte[] buffer = new byte[1 << 17]; long done = existing; Stopwatch clock = Stopwatch.StartNew(); Report("download", "bytes", done, expectedBytes, 1, 1, Path.GetFileName(destination), 0, true);
                            // The speed counts only bytes from this session (done - existing), so
                            // resumed bytes do not inflate it.
                            int read; while ((read = input.Read(buffer, 0, buffer.Length)) > 0) { cancel.ThrowIfCancellationRequested(); done += read; if (done > expectedBytes) throw new InvalidDataException("可选内容超过清单声明的大小。"); output.Write(buffer, 0, read); Report("download", "bytes", done, expectedBytes, 1, 1, Path.GetFileName(destination), (done - existing) / Math.Max(clock.Elapsed.TotalSeconds, .001), false); }
                            if (done != expectedBytes) throw new InvalidDataException("可选内容下载提前结束，请重试以继续下载。");
                            Report("download", "bytes", done, expectedBytes, 1, 1, Path.GetFileName(destination), (done - existing) / Math.Max(clock.Elapsed.TotalSeconds, .001), true);
                        }
                    }
                }
                catch (WebException) { cancel.ThrowIfCancellationRequested(); throw; }
            }
            // A hash mismatch deletes the partial file so the next attempt downloads from scratch
            // instead of resuming corrupt data.
            cancel.ThrowIfCancellationRequested(); if (!string.Equals(Hash(partial, "verifying", 0, expectedBytes, 1, 1, Path.GetFileName(destination)), expectedHash, StringComparison.OrdinalIgnoreCase)) { File.Delete(partial); throw new InvalidDataException("可选内容校验和不匹配，请重试以下载全新副本。"); }
            if (File.Exists(destination)) File.Delete(destination); File.Move(partial, destination);
        }
    }
}
