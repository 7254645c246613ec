/*
 * Installs a downloaded release over an existing install folder. The constructor reads the
 * installed version from the main executable's file version and accepts only a newer release.
 * Select picks the patch package only when the version and executable hash match its base, Fetch
 * downloads into a cache folder named by the package hash, and Apply builds the new tree in a
 * staging folder and then swaps each top-level item with the live one under an install lock. Each
 * swap step pushes an undo action, so a failure or a wrong resulting version moves everything back
 * in reverse order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;

internal sealed class Install
{
    private const string Exe = "TaldariaWorkbench.exe";
    private const string Asar = "resources/app.asar";
    private const string Worker = "resources/app.asar.unpacked/out/main/profile-state-writer-worker-entry.js";
    private readonly string root;
    private readonly string cache;
    private readonly string exe;
    private readonly Version current;
    internal readonly Release ReleaseInfo;

    /// <summary>
    /// Returns lowercase hex with no separators, the same form as the Sha256 values it is compared
    /// with.
    /// </summary>
    internal static string Hash(Stream input)
    {
        using (var digest = SHA256.Create()) return BitConverter.ToString(digest.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
    }

    internal static string HashFile(string file)
    {
        using (var input = File.OpenRead(file)) return Hash(input);
    }

    private static void Check(bool ok, string message)
    {
        Release.Require(ok, message);
    }

    internal static void Ordinary(string path)
    {
        if ((Directory.Exists(path) || File.Exists(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            Check(false, "不能通过目录链接更新，请选择原安装位置。");
    }

    /// <summary>
    /// Requires the executable, the app archive and the worker script to exist, and the product
    /// name to match. The version keeps only major.minor.build and drops the revision.
    /// </summary>
    internal static Version Installed(string root)
    {
        Ordinary(root);
        string path = Path.Combine(root, Exe);
        Ordinary(path);
        Check(File.Exists(path) && File.Exists(Path.Combine(root, Asar)) && File.Exists(Path.Combine(root, Worker)), "请选择已解压的小胡同学工作台目录。");
        var inspected = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
        Check(inspected.ProductName == "小胡同学工作台", "请选择小胡同学工作台主程序。");
        return new Version(inspected.FileMajorPart, inspected.FileMinorPart, inspected.FileBuildPart);
    }

    internal Install(string path, Release release)
    {
        root = Path.GetFullPath(path); current = Installed(root); exe = Path.Combine(root, Exe);
        ReleaseInfo = release;
        // The release must be strictly newer than the installed version.
        Check(release.Version > current, "已是最新版本，无需安装。");
        cache = Path.Combine(root, ".taldaria-updates"); Ordinary(cache); Directory.CreateDirectory(cache);
    }

    internal DownloadTarget Select()
    {
        // Picks the patch only if it exists and both the installed version and the executable hash
        // equal its recorded base; otherwise it picks the full package.
        return ReleaseInfo.Patch != null && current.ToString() == ReleaseInfo.Previous && HashFile(exe) == ReleaseInfo.PreviousExe ? ReleaseInfo.Patch : ReleaseInfo.Full;
    }

    internal string Fetch(DownloadTarget target, Action<FastDownload> active, Action<long, long> progress)
    {
        // Each package gets its own cache folder, named by its hash.
        string dir = Path.Combine(cache, target.Sha256); Ordinary(dir);
        var download = new FastDownload(target, dir, progress, null);
        active(download);
        string path = download.Run();
        // Run may return a renamed copy with hash characters in its name, and that is rejected
        // here.
        Check(Path.GetFileName(path) == target.Name, "更新缓存异常，请检查 .taldaria-updates 目录。");
        return path;
    }

    /// <summary>
    /// Accepts only '/'-separated relative names whose segments are non-empty, have no trailing
    /// space or dot, and contain no invalid filename characters or backslash. For example, ".."
    /// fails because trimming dots leaves an empty string, and a leading '/' gives an empty first
    /// segment. The top segment may not be data, workspaces or start with a dot, which keeps the
    /// cache folder out of reach.
    /// </summary>
    internal static string SafeName(string name)
    {
        string[] parts = name.Split('/');
        Check(!string.IsNullOrEmpty(name) && parts.All(p => p.Length > 0 && p.TrimEnd(' ', '.') == p && p.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && p.IndexOf('\\') < 0) && !parts[0].Equals("data", StringComparison.OrdinalIgnoreCase) && !parts[0].StartsWith(".") && !parts[0].Equals("workspaces", StringComparison.OrdinalIgnoreCase), "更新包包含不允许的路径。");
        return name;
    }

    /// <summary>
    /// Checks the path and every directory below it for reparse points. Files are not inspected.
    /// </summary>
    private static void EnsureTree(string path)
    {
        Ordinary(path);
        if (Directory.Exists(path)) foreach (string child in Directory.EnumerateDirectories(path)) EnsureTree(child);
    }

    private static void Move(string a, string b)
    {
        if (Directory.Exists(a)) Directory.Move(a, b);
        else File.Move(a, b);
    }

    /// <summary>
    /// Cleanup is best effort, so locked or denied files are left behind silently.
    /// </summary>
    private static void RemoveStage(string folder)
    {
        try { EnsureTree(folder); Directory.Delete(folder, true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Starts from a copy of the current executable and overwrites changed ranges. The format is an
    /// Int64 new length, an Int32 record count, then per record an Int64 offset, an Int32 byte
    /// count and the bytes. For length 1000 and count 100, the largest allowed offset is 900.
    /// </summary>
    private void WriteExe(ZipArchiveEntry patch, string next)
    {
        Check(HashFile(exe) == ReleaseInfo.PreviousExe, "本机版本已变化，请重新检查更新。");
        File.Copy(exe, next);
        using (var reader = new BinaryReader(patch.Open()))
        using (var output = new FileStream(next, FileMode.Open, FileAccess.Write, FileShare.None))
        {
            long length = reader.ReadInt64(); Check(length > 0 && length < 536870912, "主程序长度无效。");
            // Truncates or zero-extends the copy to the new length before the ranges are written.
            output.SetLength(length);
            int changed = reader.ReadInt32(); Check(changed >= 0 && changed <= 8192, "主程序补丁无效。");
            for (int i = 0; i < changed; i++)
            {
                long offset = reader.ReadInt64(); int count = reader.ReadInt32();
                Check(count > 0 && count <= 65536 && offset >= 0 && offset <= length - count, "主程序补丁越界。");
                output.Position = offset; byte[] bytes = reader.ReadBytes(count);
                Check(bytes.Length == count, "主程序补丁不完整。");
                output.Write(bytes, 0, bytes.Length);
            }
        }
    }

    private string[] Prepare(string folder, DownloadTarget target)
    {
        // The patch is identified by reference to ReleaseInfo.Patch, which is the object that
        // Select returns.
        bool patch = ReferenceEquals(target, ReleaseInfo.Patch);
        string zip = Path.Combine(cache, target.Sha256, target.Name); Ordinary(zip);
        using (var input = File.OpenRead(zip))
        {
            // Hashing reads to the end of the stream, so the position is reset before opening the
            // archive.
            Check(input.Length == target.Length && Hash(input) == target.Sha256, "更新包校验未通过。");
            input.Position = 0;
            using (var archive = new ZipArchive(input, ZipArchiveMode.Read))
            {
                long total = 0;
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var entry in archive.Entries)
                {
                    // The checked sum throws on overflow. Uncompressed totals are capped at 5 GiB,
                    // and names that differ only in case are rejected.
                    string name = SafeName(entry.FullName); total = checked(total + entry.Length);
                    Check(total < 5368709120 && names.Add(name), "更新包条目无效。");
                    if (patch && name == "carry.txt") continue;
                    // exe.patch is not extracted; the executable is rebuilt from it in the staging
                    // folder.
                    if (patch && name == "exe.patch") WriteExe(entry, Path.Combine(folder, Exe));
                    else
                    {
                        string next = Path.Combine(folder, name);
                        Directory.CreateDirectory(Path.GetDirectoryName(next)); entry.ExtractToFile(next);
                    }
                }
                if (patch)
                    using (var reader = new StreamReader(archive.GetEntry("carry.txt").Open()))
                        for (string row; (row = reader.ReadLine()) != null; )
                        {
                            // Each row is a 64-character hash, one separator and a name. The
                            // executable is checked in staging after patching, and every other
                            // file in the live install.
                            string name = SafeName(row.Substring(65)); string live = Path.Combine(name == Exe ? folder : root, name);
                            Check(File.Exists(live) && HashFile(live) == row.Substring(0, 64), "本机程序文件有变化，请使用完整包升级。");
                        }
            }
        }
        // The staged tree must report exactly the release version and contain the updater
        // executable.
        Check(Installed(folder) == ReleaseInfo.Version && File.Exists(Path.Combine(folder, "TaldariaUpdate.exe")), "更新包版本或内容异常。");
        // A patch swaps a fixed set of top-level items, while a full package swaps every staged
        // top-level entry with the executable first.
        return patch
            ? new[] { Exe, Asar, "resources/app.asar.unpacked", "TaldariaUpdate.exe", "开始使用.txt" }
            : Directory.GetFileSystemEntries(folder).Select(Path.GetFileName).OrderBy(x => x == Exe ? 0 : 1).ToArray();
    }

    internal void Apply(DownloadTarget target, Action prepared)
    {
        string applyLock = Path.Combine(cache, "install.lock");
        Ordinary(applyLock);
        using (new FileStream(applyLock, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
        {
            // n holds the new tree and b receives the displaced live items.
            string stage = Path.Combine(cache, "i" + Guid.NewGuid().ToString("N").Substring(0, 10)), fresh = Path.Combine(stage, "n"), old = Path.Combine(stage, "b");
            Directory.CreateDirectory(fresh); Directory.CreateDirectory(old);
            bool cleanup = true;
            try
            {
                string[] names = Prepare(fresh, target);
                // Checks each live target and its parent for reparse points, and creates backup
                // parents before anything moves.
                foreach (string name in names) { string next = Path.Combine(root, name); Ordinary(Path.GetDirectoryName(next)); EnsureTree(next); Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(old, name))); }
                prepared();
                // The installed version is checked again after the callback, in case the folder
                // changed meanwhile.
                Check(Installed(root) == current, "安装目录已变化，请重新检查。");
                // Opening the executable exclusively fails if the program is running, which stops
                // the install before any move.
                using (File.Open(exe, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                var backup = new Stack<Action>();
                try
                {
                    foreach (string name in names)
                    {
                        string live = Path.Combine(root, name), previous = Path.Combine(old, name), next = Path.Combine(fresh, name);
                        if (Directory.Exists(live) || File.Exists(live))
                        {
                            Move(live, previous);
                            // The stack runs undo actions in reverse, so the new item returns to
                            // staging before the old one is restored.
                            backup.Push(() => Move(previous, live));
                        }
                        Move(next, live);
                        backup.Push(() => Move(live, next));
                    }
                    Check(Installed(root) == ReleaseInfo.Version, "安装校验未通过。");
                }
                catch
                {
                    // Clearing cleanup keeps the staging folder, which holds the only backup, if
                    // any undo fails.
                    cleanup = false; bool safe = true;
                    foreach (var undo in backup) try { undo(); } catch { safe = false; }
                    if (!safe) throw new IOException("恢复遇到文件占用。已保留恢复目录 " + old);
                    cleanup = true; throw;
                }
            }
            finally { if (cleanup) RemoveStage(stage); }
            try
            {
                // The verified package is no longer needed once the install is complete.
                File.Delete(Path.Combine(cache, target.Sha256, target.Name));
            }
            catch (IOException)
            {
                // A completed verified installation must not be reported as failed merely because
                // its cache copy is briefly inspected by another program.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
