/*
 * The command-line forms, run through Program.Main against the update host stand-in.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

/// <summary>
/// Each test runs Program.Main in this process through Host.Run, which returns the exit code along
/// with the trimmed stdout and stderr. After the command come the install folder, the version the
/// caller claims for it, and a number that --apply treats as a process id.
/// </summary>
public class CommandTests
{
    [Fact]
    public void CheckReportsTheReleaseAndRemovesOnlyStaleRunners()
    {
        // root is a fresh temporary folder unpacked from the published 1.2.0 full package, so its
        // exe carries version 1.2.0.
        string root = Host.Workbench("1.2.0"), output, error;
        string updates = Directory.CreateDirectory(Path.Combine(root, ".taldaria-updates")).FullName;
        // One runner name ends in a new GUID and the other has a fixed name. The asserts below
        // show that --check deletes the GUID one and leaves runner-old.exe in place.
        string runner = Path.Combine(updates, "runner-" + Guid.NewGuid() + ".exe"), other = Path.Combine(updates, "runner-old.exe");
        File.WriteAllText(runner, ""); File.WriteAllText(other, "");
        // The claimed 1.2.0 matches the folder, and the published release is 1.3.0, so exit code 0
        // comes with the release version on stdout.
        Assert.Equal(0, Host.Run(out output, out error, "--check", root, "1.2.0", "0"));
        Assert.Equal("AVAILABLE 1.3.0", output);
        Assert.False(File.Exists(runner));
        Assert.True(File.Exists(other));
        // A folder unpacked from 1.3.0 that claims 1.3.0 is already at the release, which gives
        // CURRENT.
        Assert.Equal(0, Host.Run(out output, out error, "--check", Host.Workbench("1.3.0"), "1.3.0", "0"));
        Assert.Equal("CURRENT", output);
        // Claiming 1.1.0 for a folder whose exe says 1.2.0 gives exit code 1 and the message on
        // stderr, with nothing on the success path.
        Assert.Equal(1, Host.Run(out output, out error, "--check", root, "1.1.0", "0"));
        Assert.Equal("本机版本信息不一致。", error);
    }

    [Fact]
    public void FetchLandsThePatchPackageInItsHashFolder()
    {
        string root = Host.Workbench("1.2.0"), output, error;
        Assert.Equal(0, Host.Run(out output, out error, "--fetch", root, "1.3.0", "0"));
        Assert.StartsWith("PROGRESS ", output);
        // The output is one or more PROGRESS lines, and VERIFIED comes last on its own line.
        Assert.EndsWith("\nVERIFIED", output);
        Release release = Release.Load();
        // The package lands under .taldaria-updates, in a folder named by the package's SHA-256. A
        // 1.2.0 folder gets the patch from 1.2.0 rather than the full package.
        Assert.True(File.Exists(Path.Combine(root, ".taldaria-updates", release.Patch.Sha256, "taldaria-workbench-v1.3.0-from-1.2.0-win-x64.patch.zip")));
    }

    [Fact]
    public void InstallClosedAppliesTheFetchedPackage()
    {
        string root = Host.Workbench("1.2.0"), output, error;
        // --install-closed works from what --fetch left in the hash folder, so the fetch has to
        // run first; its own output is not checked here.
        Host.Run(out output, out error, "--fetch", root, "1.3.0", "0");
        Assert.Equal(0, Host.Run(out output, out error, "--install-closed", root, "1.3.0", "0"));
        Assert.Equal("INSTALLED 1.3.0", output);
        Assert.Equal(new Version(1, 3, 0), Install.Installed(root));
        // The version read from the exe and the new app.asar text both show that the program file
        // and the resources were replaced.
        Assert.Equal("app 1.3.0\n", File.ReadAllText(Path.Combine(root, "resources", "app.asar")));
    }

    [Fact]
    public void ApplyRefusesAProcessThatIsNotTheFoldersWorkbench()
    {
        string root = Host.Workbench("1.2.0"), output, error;
        string exe = Install.HashFile(Path.Combine(root, "TaldariaWorkbench.exe"));
        // The test runner's own process id names a process that is not this folder's
        // TaldariaWorkbench.exe, so --apply exits with 1.
        Assert.Equal(1, Host.Run(out output, out error, "--apply", root, "1.3.0", Process.GetCurrentProcess().Id.ToString()));
        Assert.Equal("目标工作台不匹配。", error);
        // The unchanged exe hash and app.asar text show the refusal came before any file was
        // replaced.
        Assert.Equal(exe, Install.HashFile(Path.Combine(root, "TaldariaWorkbench.exe")));
        Assert.Equal("app 1.2.0\n", File.ReadAllText(Path.Combine(root, "resources", "app.asar")));
    }

    [Fact]
    public void DirectoryDownloadsTheVerifiedFullPackageAndRefusesARelativeFolder()
    {
        string folder = Host.Folder(), output, error;
        Assert.Equal(0, Host.Run(out output, out error, "--directory", folder, "--no-open"));
        string file = Path.Combine(folder, "taldaria-workbench-v1.3.0-win-x64.zip");
        // Only the last output line is matched: VERIFIED, the absolute file path, and the elapsed
        // milliseconds as an integer.
        Assert.Matches("^VERIFIED " + file + " elapsedMs=\\d+$", output.Substring(output.LastIndexOf('\n') + 1));
        Assert.Equal(Release.Load().Full.Sha256, Install.HashFile(file));
        // A folder given as a relative path is refused with exit code 1 and nothing is downloaded.
        Assert.Equal(1, Host.Run(out output, out error, "--directory", "relative", "--no-open"));
        Assert.Equal("请选择完整的保存路径。", error);
    }
}
