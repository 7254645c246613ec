/*
 * The rules Install rests on: safe entry names, the choice of package, and refusing a package that
 * does not make the release version, before anything in the live folder moves.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

/// <summary>
/// Tests that unpack a workbench use a new folder each time, so a refused or partial install never
/// leaks into another test.
/// </summary>
public class InstallTests
{
    [Theory]
    [InlineData("..")]
    [InlineData("/resources/app.asar")]
    [InlineData("data/profile.json")]
    [InlineData(".taldaria-updates/install.lock")]
    [InlineData("resources\\app.asar")]
    public void SafeNameRefusesNamesOutsideTheProgramFiles(string name)
    {
        // A parent step, a rooted path, a name under data, one under .taldaria-updates, and a
        // backslash separator are each refused with the same InvalidDataException message.
        Assert.Equal("更新包包含不允许的路径。", Assert.Throws<InvalidDataException>(() => Install.SafeName(name)).Message);
    }

    [Fact]
    public void SelectTakesTheFullPackageWhenTheExeIsNotThePatchBase()
    {
        string root = Host.Workbench("1.2.0");
        // One appended byte changes the exe's hash but not its version, so the exe no longer
        // matches the patch base.
        using (var exe = File.Open(Path.Combine(root, "TaldariaWorkbench.exe"), FileMode.Append)) exe.WriteByte(0);
        Release release = Release.Load();
        // Select returns the release's own Full target object, not a copy.
        Assert.Same(release.Full, new Install(root, release).Select());
    }

    [Fact]
    public void APackageOfAnotherVersionIsRefusedAndTheFolderKept()
    {
        string root = Host.Workbench("1.2.0");
        var release = new Release { Version = new Version(1, 3, 0) };
        // The release claims 1.3.0 while its full package is the 1.2.0 one, placed in the hash
        // folder where Apply looks for it.
        release.Full = Cached(root, Path.Combine(Host.Downloads, "taldaria-workbench-v1.2.0-win-x64.zip"));
        Assert.Equal("更新包版本或内容异常。", Assert.Throws<InvalidDataException>(() => new Install(root, release).Apply(release.Full, delegate { })).Message);
        // The installed version and app.asar are still 1.2.0 after the refusal.
        Assert.Equal(new Version(1, 2, 0), Install.Installed(root));
        Assert.Equal("app 1.2.0\n", File.ReadAllText(Path.Combine(root, "resources", "app.asar")));
    }

    [Fact]
    public void APatchIsRefusedWhenItsCarryHashOrARecordDoesNotFit()
    {
        // carry.txt pairs a hash with a file name. A hash that cannot match the local exe makes
        // Apply refuse and send the user to the full package.
        Assert.Equal("本机程序文件有变化，请使用完整包升级。", ApplyPatchWith("carry.txt", Encoding.ASCII.GetBytes(new string('0', 64) + " TaldariaWorkbench.exe\n")));
        var record = new MemoryStream();
        // This is a hand-built exe.patch of a long, an int, a long and an int followed by ten zero
        // bytes, which Apply rejects with its out-of-bounds message.
        using (var writer = new BinaryWriter(record)) { writer.Write(10L); writer.Write(1); writer.Write(5L); writer.Write(10); writer.Write(new byte[10]); }
        Assert.Equal("主程序补丁越界。", ApplyPatchWith("exe.patch", record.ToArray()));
    }

    /// <summary>
    /// Applies the served patch package with one entry replaced, over a fresh 1.2.0 folder.
    /// </summary>
    static string ApplyPatchWith(string entry, byte[] content)
    {
        string root = Host.Workbench("1.2.0");
        Release release = Release.Load();
        // The package is copied to a separate folder so the served file that other tests use stays
        // intact.
        string zip = Path.Combine(Host.Folder(), release.Patch.Name);
        File.Copy(Path.Combine(Host.Downloads, release.Patch.Name), zip);
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Update))
        {
            // In Update mode CreateEntry would add a second entry with the same name, so the old
            // one is deleted first. GetEntry finds nothing and the call fails if the served
            // package lacks the entry.
            archive.GetEntry(entry).Delete();
            using (var stream = archive.CreateEntry(entry).Open()) stream.Write(content, 0, content.Length);
        }
        // The modified zip is cached under its own new hash, and that is the package Apply opens.
        release.Patch = Cached(root, zip);
        return Assert.Throws<InvalidDataException>(() => new Install(root, release).Apply(release.Patch, delegate { })).Message;
    }

    /// <summary>
    /// Puts a package where Fetch leaves it, and describes it.
    /// </summary>
    static DownloadTarget Cached(string root, string zip)
    {
        string sha256 = Install.HashFile(zip), name = Path.GetFileName(zip);
        // The layout is root/.taldaria-updates/<sha256>/<name>, which is where --fetch put the
        // patch in CommandTests.
        File.Copy(zip, Path.Combine(Directory.CreateDirectory(Path.Combine(root, ".taldaria-updates", sha256)).FullName, name));
        return new DownloadTarget("https://downloads.example/downloads/" + name, name, new FileInfo(zip).Length, sha256);
    }
}
