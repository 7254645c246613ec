/*
 * The rules FastDownload rests on, against files put on the update host stand-in; the host's
 * /slow/ path sends them at 1 MB/s a connection, so a download is still running at its first
 * progress report, which pauses it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// Each test serves freshly written random bytes from Host.Downloads and downloads them into its
/// own new temporary folder.
/// </summary>
public class FastDownloadTests
{
    [Fact]
    public void APausedDownloadKeepsItsPartsAndTheNextRunFinishesIt()
    {
        // At 1 MB/s a connection, 16,000,000 bytes take seconds, so the first progress report,
        // which cancels, arrives while the parts are still filling.
        DownloadTarget target = Served("pause.bin", 16000000, "slow");
        string folder = Host.Folder();
        Pause(target, folder);
        // At least one .part file still holds bytes after the cancel.
        Assert.True(Parts(folder).Sum(part => new FileInfo(part).Length) > 0);
        // A second FastDownload on the same folder, with no progress callback, runs to the end and
        // returns folder/pause.bin.
        Assert.Equal(Path.Combine(folder, "pause.bin"), new FastDownload(target, folder, null).Run());
        Assert.Equal(target.Sha256, Install.HashFile(Path.Combine(folder, "pause.bin")));
    }

    [Fact]
    public void AFileChangedOnTheHostBetweenRunsRestartsItsParts()
    {
        DownloadTarget target = Served("change.bin", 16000000, "slow");
        string folder = Host.Folder();
        Pause(target, folder);
        // Kept parts that were used again would now fail the hash; a new ETag must discard them.
        foreach (string part in Parts(folder)) File.WriteAllBytes(part, new byte[new FileInfo(part).Length]);
        // The file's bytes are unchanged and only its timestamp moves an hour ahead, so the
        // expected hash still describes what Run must produce.
        File.SetLastWriteTimeUtc(Path.Combine(Host.Downloads, "change.bin"), DateTime.UtcNow.AddHours(1));
        Assert.Equal(target.Sha256, Install.HashFile(new FastDownload(target, folder, null).Run()));
    }

    [Fact]
    public void AWrongHashThrowsAndLeavesNoParts()
    {
        DownloadTarget served = Served("wrong.bin", 1000, "downloads");
        // The URL, name and length are the served ones, but the hash is not the hash of the random
        // content.
        var target = new DownloadTarget(served.Url.AbsoluteUri, served.Name, served.Length, new string('0', 64));
        string folder = Host.Folder();
        Assert.Throws<DownloadChangedException>(() => new FastDownload(target, folder, null).Run());
        // After the throw, download.lock is the only file that may remain anywhere under the
        // folder, so no parts and no finished file are left.
        Assert.DoesNotContain(Directory.GetFiles(folder, "*", SearchOption.AllDirectories), file => Path.GetFileName(file) != "download.lock");
    }

    [Fact]
    public void ADifferentFileUnderTheNameGetsTheHashInItsName()
    {
        DownloadTarget target = Served("clash.zip", 1000, "downloads");
        string folder = Host.Folder();
        // Another file already holds the target name.
        File.WriteAllText(Path.Combine(folder, "clash.zip"), "another file");
        // The download then goes to the name with the first 8 hex characters of its SHA-256 in
        // brackets before the extension, for example clash (1a2b3c4d).zip.
        Assert.Equal(Path.Combine(folder, "clash (" + target.Sha256.Substring(0, 8) + ").zip"), new FastDownload(target, folder, null).Run());
    }

    [Fact]
    public void AMissingFileFailsAtOnceWithoutRetries()
    {
        var waits = new List<int>();
        // missing.zip is never written to Host.Downloads, so the host has nothing to serve at that
        // URL.
        var target = new DownloadTarget("https://downloads.example/downloads/missing.zip", "missing.zip", 1000, new string('0', 64));
        // The fourth argument collects each wait FastDownload asks for before trying again, so an
        // empty list means it gave up on the first answer.
        Assert.Throws<DownloadChangedException>(() => new FastDownload(target, Host.Folder(), null, waits.Add).Run());
        Assert.Empty(waits);
    }

    /// <summary>
    /// Random bytes put on the host, described as served under that path.
    /// </summary>
    static DownloadTarget Served(string name, int length, string path)
    {
        var content = new byte[length];
        new Random().NextBytes(content);
        File.WriteAllBytes(Path.Combine(Host.Downloads, name), content);
        // The hash comes from the same bytes that were written, and the path segment picks the
        // route that serves them: slow or downloads.
        return new DownloadTarget("https://downloads.example/" + path + "/" + name, name, length, Install.Hash(new MemoryStream(content)));
    }

    static void Pause(DownloadTarget target, string folder)
    {
        FastDownload download = null;
        // The delegate is the progress callback. It cancels its own download at the first report,
        // and it can refer to download because the variable is assigned before Run starts.
        download = new FastDownload(target, folder, delegate { download.Cancel(); });
        Assert.Throws<OperationCanceledException>(() => download.Run());
    }

    static string[] Parts(string folder)
    {
        // Parts are matched by the .part extension at any depth under the folder.
        return Directory.GetFiles(folder, "*.part", SearchOption.AllDirectories);
    }
}
