/*
 * Downloads one release file as many byte-range segments into part files, then joins them and
 * checks the whole file's length and SHA-256 hash. Run picks a staging folder named after the
 * expected hash and holds a lock file there for the whole run. RunLocked probes the server once to
 * pin its ETag, writes a marker that ties the part files to the URL, hash, length and ETag, and
 * starts up to eight workers that take segment indexes from a shared counter. Cancel sets a shared
 * flag and aborts every registered request, and workers, the progress loop and assembly all check
 * that flag.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

internal sealed class FastDownload
{
    /// <summary>
    /// Segment count of the oldest staging layout. Run still resumes a folder in this layout when
    /// any of its parts holds data.
    /// </summary>
    internal const int LegacyConnections = 4;
    /// <summary>
    /// Default segment count. It is also the limit on concurrent worker tasks and on connections to
    /// the host.
    /// </summary>
    internal const int Connections = 8;
    private const int BufferSize = 65536;
    private const int MaximumAttempts = 5;
    /// <summary>
    /// Holds the live request for each worker index, with -1 used by the probe, so Cancel can abort
    /// it. Each entry is removed when its attempt ends.
    /// </summary>
    private readonly ConcurrentDictionary<int, HttpWebRequest> requests = new ConcurrentDictionary<int, HttpWebRequest>();
    /// <summary>
    /// Bytes already on disk for each segment, summed by GetReceived for progress. The 64 slots
    /// match the segment cap in Run.
    /// </summary>
    private readonly long[] received = new long[64];
    /// <summary>
    /// Gives this run its own connection group, so its pooled keep-alive connections are not shared
    /// with other requests.
    /// </summary>
    private readonly string runId = Guid.NewGuid().ToString("N");
    private readonly DownloadTarget target;
    private readonly string directory;
    private readonly Action<long, long> onProgress;
    /// <summary>
    /// Called between retries with a delay in milliseconds. It defaults to Thread.Sleep.
    /// </summary>
    private readonly Action<int> wait;
    /// <summary>
    /// Set to 1 by Cancel and never reset, so a cancelled instance stays cancelled.
    /// </summary>
    private int stopped;
    internal FastDownload(DownloadTarget target, string directory, Action<long, long> onProgress, Action<int> wait = null)
    {
        this.target = target;
        this.directory = Path.GetFullPath(directory);
        this.onProgress = onProgress;
        this.wait = wait ?? new Action<int>(Thread.Sleep);
    }

    internal void Cancel()
    {
        // The flag is set before aborting, so a request registered at the same moment sees it in
        // the recheck at the end of Request.
        Interlocked.Exchange(ref stopped, 1);
        foreach (var request in requests.Values) request.Abort();
    }

    private void CheckCancellation()
    {
        if (Volatile.Read(ref stopped) != 0) throw new OperationCanceledException();
    }

    private static string Number(long n)
    {
        return n.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Builds a GET for the inclusive byte range start..end and registers it under the worker index
    /// before returning it.
    /// </summary>
    private HttpWebRequest Request(int worker, long start, long end, string etag)
    {
        CheckCancellation();
        var request = (HttpWebRequest)WebRequest.Create(target.Url);
        request.ProtocolVersion = HttpVersion.Version11;
        request.ConnectionGroupName = "TaldariaFastDownload-" + runId;
        request.KeepAlive = true;
        request.ServicePoint.ConnectionLimit = Connections;
        request.Proxy = null;
        // Keeps every body coming from target.Url itself.
        request.AllowAutoRedirect = false;
        request.AutomaticDecompression = DecompressionMethods.None;
        request.Timeout = 16000;
        request.ReadWriteTimeout = 22000;
        request.UserAgent = "TaldariaWorkbench-FastDownload/1";
        // Asks for the raw bytes so that range offsets match the file. Validate rejects any other
        // encoding.
        request.Headers[HttpRequestHeader.AcceptEncoding] = "identity";
        // With If-Range, a server whose entity no longer matches the ETag sends the whole file
        // with status 200, and Validate rejects that.
        if (etag != null) request.Headers["If-Range"] = etag;
        request.AddRange(start, end);
        requests[worker] = request;
        // Close the startup race for a user who cancels just as a worker begins
        // to start its HTTP request.
        if (Volatile.Read(ref stopped) != 0) request.Abort();
        return request;
    }

    /// <summary>
    /// A 4xx status other than 408 or 429 becomes DownloadChangedException, which both retry loops
    /// rethrow at once. Other statuses and network errors stay WebException and are retried.
    /// </summary>
    private HttpWebResponse Response(HttpWebRequest request)
    {
        try { return (HttpWebResponse)request.GetResponse(); }
        catch (WebException error)
        {
            using (var response = error.Response as HttpWebResponse)
                if (response != null)
                {
                    int status = (int)response.StatusCode;
                    if (status >= 400 && status < 500 && status != 408 && status != 429)
                        throw new DownloadChangedException("官网未能提供所需的安装包范围（HTTP " + status + "）。");
                }
            throw;
        }
    }

    /// <summary>
    /// Accepts only a 206 whose Content-Range matches exactly; for example, start 0, end 0 and
    /// length 1000 must give "bytes 0-0/1000". An unknown length (-1) is allowed, but a known one
    /// must equal end - start + 1.
    /// </summary>
    private void Validate(HttpWebResponse response, long start, long end, string etag)
    {
        string range = "bytes " + Number(start) + "-" + Number(end) + "/" + Number(target.Length);
        string encoding = response.Headers[HttpResponseHeader.ContentEncoding];
        if (response.StatusCode != HttpStatusCode.PartialContent ||
            response.Headers["Content-Range"] != range ||
            (response.ContentLength >= 0 && response.ContentLength != end - start + 1) ||
            (!string.IsNullOrEmpty(encoding) && !string.Equals(encoding, "identity", StringComparison.OrdinalIgnoreCase)) ||
            (etag != null && response.Headers[HttpResponseHeader.ETag] != etag))
            throw new DownloadChangedException("官网文件或续传范围已变化，已停止下载。请重新运行以核对新版文件。");
    }

    /// <summary>
    /// Requests byte 0 alone to learn the ETag that later ranges are tied to. It retries transient
    /// failures like DownloadPart does.
    /// </summary>
    private string GetValidator()
    {
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                var request = Request(-1, 0, 0, null);
                using (var response = Response(request))
                {
                    Validate(response, 0, 0, null);
                    string etag = response.Headers[HttpResponseHeader.ETag];
                    // Requires a quoted tag of 2 to 256 characters with no control characters. A
                    // weak tag beginning W/ fails the first-character test.
                    if (string.IsNullOrEmpty(etag) || etag.Length < 2 || etag.Length > 256 || etag[0] != '"' || etag[etag.Length - 1] != '"' || etag.Any(char.IsControl))
                        throw new DownloadChangedException("官网未提供安全续传标识，请使用官网浏览器下载。");
                    using (var stream = response.GetResponseStream())
                        if (stream.ReadByte() < 0 || stream.ReadByte() >= 0)
                            throw new IOException("无法读取官网检测响应。");
                    return etag;
                }
            }
            catch (DownloadChangedException) { throw; }
            catch (WebException) { CheckCancellation(); if (attempt + 1 >= MaximumAttempts) throw; }
            catch (IOException) { CheckCancellation(); if (attempt + 1 >= MaximumAttempts) throw; }
            finally { HttpWebRequest ignored; requests.TryRemove(-1, out ignored); }
            // Waits 700, 1400, 2100 and then 2800 ms between the five attempts. After the fifth
            // failure the exception propagates.
            wait(700 * (attempt + 1));
        }
    }

    /// <summary>
    /// Rejects the given path itself if it is a link or junction (a reparse point). A path that
    /// does not exist passes.
    /// </summary>
    private static void EnsureOrdinary(string path)
    {
        if ((File.Exists(path) || Directory.Exists(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("下载目录包含重定向文件，请使用其他保存目录。");
    }

    private static long SafeLength(string file)
    {
        EnsureOrdinary(file);
        // A missing file counts as zero bytes held.
        return File.Exists(file) ? new FileInfo(file).Length : 0;
    }

    /// <summary>
    /// Fills one segment's part file up to end - start + 1 bytes, resuming from its current length.
    /// For example, start 1000, end 1999 and 300 bytes on disk requests 1300-1999.
    /// </summary>
    private void DownloadPart(int index, long start, long end, string file, string etag)
    {
        long expected = end - start + 1;
        byte[] buffer = new byte[BufferSize];
        for (int attempt = 0; ; attempt++)
        {
            CheckCancellation();
            long have = SafeLength(file);
            // A finished part returns without any network request, so a rerun skips completed
            // segments.
            if (have == expected) return;
            try
            {
                var request = Request(index, start + have, end, etag);
                using (var response = Response(request))
                {
                    Validate(response, start + have, end, etag);
                    using (var network = response.GetResponseStream())
                    using (var output = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.Read, BufferSize))
                    {
                        while (have < expected)
                        {
                            CheckCancellation();
                            // Never reads past the segment's end, so extra bytes are caught
                            // separately below.
                            int read = network.Read(buffer, 0, (int)Math.Min(buffer.Length, expected - have));
                            // The bytes already appended stay in the file, so the retry resumes
                            // after them.
                            if (read == 0) throw new IOException("连接中断，已保留下载进度。");
                            output.Write(buffer, 0, read);
                            have += read;
                            // Stores the segment's running total rather than an increment, so
                            // retries do not count bytes twice.
                            Interlocked.Exchange(ref received[index], have);
                        }
                        // Extra data is treated as a changed file and is not retried.
                        if (network.ReadByte() >= 0) throw new DownloadChangedException("服务器返回了额外的数据。");
                        output.Flush();
                    }
                }
                break;
            }
            catch (DownloadChangedException) { throw; }
            catch (WebException) { CheckCancellation(); if (attempt + 1 >= MaximumAttempts) throw; }
            catch (IOException) { CheckCancellation(); if (attempt + 1 >= MaximumAttempts) throw; }
            finally { HttpWebRequest ignored; requests.TryRemove(index, out ignored); }
            wait(700 * (attempt + 1));
        }
    }

    /// <summary>
    /// Deletes every part, the marker and the assembled file, so the next download starts from byte
    /// 0.
    /// </summary>
    private void ResetParts(string[] parts, string marker, string assembled)
    {
        foreach (var path in parts.Concat(new[] { marker, assembled }))
        {
            EnsureOrdinary(path);
            File.Delete(path);
        }
    }

    private long GetReceived(int connections)
    {
        long total = 0;
        for (int i = 0; i < connections; i++) total += Interlocked.Read(ref received[i]);
        return total;
    }

    private string FileHash(string file)
    {
        using (var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.SequentialScan))
        using (HashAlgorithm algorithm = new SHA256CryptoServiceProvider())
            return BitConverter.ToString(algorithm.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Resumes an older staging layout when one has data, and otherwise creates a folder named by
    /// segment count. The lock is opened with FileShare.None and kept through the whole download,
    /// so a second process cannot open it and write the same parts.
    /// </summary>
    internal string Run()
    {
        Directory.CreateDirectory(directory);
        // The folder is named from the first 20 characters of the expected hash, so each release
        // gets its own folder.
        string legacyStage = Path.Combine(directory, ".taldaria-download-" + target.Sha256.Substring(0, 20));
        EnsureOrdinary(legacyStage);
        Directory.CreateDirectory(legacyStage);
        string legacyLock = Path.Combine(legacyStage, "download.lock");
        EnsureOrdinary(legacyLock);
        using (new FileStream(legacyLock, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            if (Enumerable.Range(0, LegacyConnections).Any(index => SafeLength(PartPath(legacyStage, index)) > 0))
                return RunLocked(legacyStage, LegacyConnections);
            string old = legacyStage + "-lanes" + Number(Connections);
            EnsureOrdinary(old);
            if (Enumerable.Range(0, Connections).Any(i => SafeLength(PartPath(old, i)) > 0))
                return RunLocked(old, Connections);

            // One segment per 6,000,000 bytes, clamped to 8..64. For example, 120,000,000 bytes
            // gives 20 segments, 30,000,000 gives 5 (raised to 8), and 1,000,000,000 gives 166
            // (capped at 64).
            int connections = Math.Max(Connections, Math.Min(64, (int)(target.Length / (6 * 1000 * 1000))));
            string stage = legacyStage + "-lanes" + Number(connections);
            EnsureOrdinary(stage);
            Directory.CreateDirectory(stage);
            return RunLocked(stage, connections);
        }
    }

    private static string PartPath(string stage, int index)
    {
        return Path.Combine(stage, "segment-" + Number(index) + ".part");
    }

    /// <summary>
    /// Reuses a matching final file if present. Otherwise it downloads all segments, joins them in
    /// index order, verifies the result and moves it into place.
    /// </summary>
    private string RunLocked(string stage, int connections)
    {
        string[] parts = Enumerable.Range(0, connections).Select(index => PartPath(stage, index)).ToArray();
        string marker = Path.Combine(stage, "release.txt");
        string assembled = Path.Combine(stage, "assembled.part");
        string final = Path.Combine(directory, target.Name);
        EnsureOrdinary(final);
        // A final file with the right length and hash is returned without any network access.
        if (File.Exists(final) && SafeLength(final) == target.Length && FileHash(final) == target.Sha256) return final;
        if (File.Exists(final))
        {
            // A different file already has the name, so the target name gets the first eight hash
            // characters in parentheses before its extension.
            final = Path.Combine(directory, Path.GetFileNameWithoutExtension(target.Name) + " (" + target.Sha256.Substring(0, 8) + ")" + Path.GetExtension(target.Name));
            EnsureOrdinary(final);
            if (File.Exists(final))
            {
                if (SafeLength(final) == target.Length && FileHash(final) == target.Sha256) return final;
                throw new IOException("目标目录存在同名文件，请选择其他保存目录。");
            }
        }

        string etag = GetValidator();
        string marked = target.Url.AbsoluteUri + "\n" + target.Sha256 + "\n" +
            Number(target.Length) + "\n" + etag;
        EnsureOrdinary(marker);
        // A missing marker, one over 4096 bytes, or one with another URL, hash, length or ETag
        // discards all parts, because bytes from another entity cannot be mixed in.
        if (!File.Exists(marker) || SafeLength(marker) > 4096 || File.ReadAllText(marker) != marked)
        {
            ResetParts(parts, marker, assembled);
            File.WriteAllText(marker, marked, System.Text.Encoding.UTF8);
        }

        // At most eight workers run, even with up to 64 segments. Each takes the next unclaimed
        // segment when it finishes one.
        Task[] tasks = new Task[Math.Min(Connections, connections)];
        for (int i = 0; i < connections; i++)
        {
            // Integer division spreads the remainder over the segments. For length 1000 and 8
            // segments, index 0 covers 0..124 and index 7 covers 875..999.
            int index = i; long start = target.Length * index / connections;
            long end = target.Length * (index + 1) / connections - 1;
            long expected = end - start + 1; long have = SafeLength(parts[index]);
            // A part longer than its segment cannot be resumed, so it is restarted from zero.
            if (have > expected) { File.Delete(parts[index]); have = 0; }
            Interlocked.Exchange(ref received[index], have);
        }
        // Starting at -1 makes Interlocked.Increment hand out 0, 1, 2 and so on, each index
        // exactly once.
        int next = -1;
        for (int i = 0; i < tasks.Length; i++)
            tasks[i] = Task.Factory.StartNew(() => {
                try
                {
                    int index;
                    while ((index = Interlocked.Increment(ref next)) < connections)
                        DownloadPart(index, target.Length * index / connections,
                            target.Length * (index + 1) / connections - 1, parts[index], etag);
                }
                catch
                {
                    // One worker's failure cancels all the others, so WaitAll ends promptly.
                    Cancel();
                    throw;
                }
            }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        try
        {
            while (!Task.WaitAll(tasks, 1000)) if (onProgress != null) onProgress.Invoke(GetReceived(connections), target.Length);
        }
        catch (AggregateException error)
        {
            // Reports the real failure rather than the cancellations it triggered in the other
            // workers.
            var failure = error.Flatten().InnerExceptions.FirstOrDefault(e => !(e is OperationCanceledException));
            if (failure != null) throw failure;
            throw new OperationCanceledException();
        }
        CheckCancellation();
        if (onProgress != null) onProgress.Invoke(target.Length, target.Length);
        EnsureOrdinary(assembled);
        using (var output = new FileStream(assembled, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize))
        {
            foreach (var path in parts)
            {
                CheckCancellation();
                using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.SequentialScan)) input.CopyTo(output, BufferSize);
            }
            // Flushes to disk before the file is hashed and moved.
            output.Flush(true);
        }
        if (SafeLength(assembled) != target.Length || FileHash(assembled) != target.Sha256)
        {
            // A wrong hash leaves no usable parts, so everything is cleared and the next run
            // downloads from scratch.
            ResetParts(parts, marker, assembled);
            throw new DownloadChangedException("安装包完整性校验失败，未生成安装包。请重新下载。");
        }
        CheckCancellation();
        File.Move(assembled, final);
        // The marker and parts are deleted only after the verified file is in place.
        foreach (var path in parts) File.Delete(path);
        File.Delete(marker);
        return final;
    }
}
