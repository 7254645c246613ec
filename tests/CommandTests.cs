/*
 * The command-line forms, run through Program.Main against the update host stand-in.
 */
using System;
using System.IO;
using Xunit;

public class CommandTests
{
    [Fact]
    public void CheckReportsTheReleaseAndRemovesOnlyStaleRunners()
    {
        string root = Host.Workbench("1.2.0"), output, error;
        string updates = Directory.CreateDirectory(Path.Combine(root, ".taldaria-updates")).FullName;
        string runner = Path.Combine(updates, "runner-" + Guid.NewGuid() + ".exe"), other = Path.Combine(updates, "runner-old.exe");
        File.WriteAllText(runner, ""); File.WriteAllText(other, "");
        Assert.Equal(0, Host.Run(out output, out error, "--check", root, "1.2.0", "0"));
        Assert.Equal("AVAILABLE 1.3.0", output);
        Assert.False(File.Exists(runner));
        Assert.True(File.Exists(other));
        Assert.Equal(0, Host.Run(out output, out error, "--check", Host.Workbench("1.3.0"), "1.3.0", "0"));
        Assert.Equal("CURRENT", output);
        Assert.Equal(1, Host.Run(out output, out error, "--check", root, "1.1.0", "0"));
        Assert.Equal("本机版本信息不一致。", error);
    }
}
