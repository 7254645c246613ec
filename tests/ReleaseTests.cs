/*
 * The manifest rules of Release.Verify and the address rules of DownloadTarget.
 */
using System;
using System.IO;
using Xunit;

public class ReleaseTests
{
    /// <summary>
    /// A and B are each 64 hex characters, the length of a SHA-256 digest written in hex.
    /// </summary>
    const string A = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
    const string B = "bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb";
    /// <summary>
    /// The full payload has four lines: a format tag, the release version, the package size and the
    /// package hash.
    /// </summary>
    const string Full = "taldaria-win-x64-1\n1.3.0\n100\n" + A;

    [Fact]
    public void VerifyReadsFullAndPatchPayloadsSignedByTheHostKeyOnly()
    {
        Release release = Release.Verify(Host.Sign(Full));
        Assert.Equal(new Version(1, 3, 0), release.Version);
        // The full package URL and name are built from the version alone; the payload carries no
        // URL.
        Assert.Equal("https://downloads.example/downloads/taldaria-workbench-v1.3.0-win-x64.zip", release.Full.Url.AbsoluteUri);
        Assert.Equal(100, release.Full.Length);
        Assert.Equal(A, release.Full.Sha256);
        Assert.Null(release.Patch);
        // The patch adds four lines: the previous version, the previous exe hash, the patch size
        // and the patch hash. The patch hash is given in uppercase here and comes back in
        // lowercase.
        release = Release.Verify(Host.Sign(Full + "\n1.2.0\n" + B + "\n200\n" + B.ToUpperInvariant()));
        Assert.Equal("taldaria-workbench-v1.3.0-from-1.2.0-win-x64.patch.zip", release.Patch.Name);
        Assert.Equal(200, release.Patch.Length);
        Assert.Equal(B, release.Patch.Sha256);
        Assert.Equal("1.2.0", release.Previous);
        Assert.Equal(B, release.PreviousExe);
        // Unset, the built-in key of the maker is used, which did not sign this manifest.
        string key = Environment.GetEnvironmentVariable("TALDARIA_UPDATE_KEY");
        // The key variable is cleared only inside try/finally, so tests that run later still
        // verify with the host key.
        Environment.SetEnvironmentVariable("TALDARIA_UPDATE_KEY", null);
        try { Assert.Equal("工作台更新签名无效，已停止。", Assert.Throws<InvalidDataException>(() => Release.Verify(Host.Sign(Full))).Message); }
        finally { Environment.SetEnvironmentVariable("TALDARIA_UPDATE_KEY", key); }
    }

    [Theory]
    [InlineData("taldaria-win-x64-2\n1.3.0\n100\n" + A, "工作台版本无效。")]
    [InlineData("taldaria-win-x64-1\n1.3\n100\n" + A, "工作台版本无效。")]
    [InlineData(Full + "\n1.3.0\n" + B + "\n200\n" + B, "增量版本无效。")]
    [InlineData("taldaria-win-x64-1\n1.3.0\n7\n" + A, "工作台包大小无效。")]
    public void VerifyRefusesABadPayload(string payload, string message)
    {
        // The bad cases are format tag 2, a version with two parts, a patch whose previous version
        // equals the release version, and a package size of 7 where 100 passes.
        Assert.Equal(message, Assert.Throws<InvalidDataException>(() => Release.Verify(Host.Sign(payload))).Message);
    }

    [Theory]
    [InlineData("https://updates.example/a.zip", "a.zip", A, false, "下载地址必须使用晨光官网 HTTPS。")]
    [InlineData("http://downloads.example/a.zip", "a.zip", A, false, "下载地址必须使用晨光官网 HTTPS。")]
    [InlineData("https://127.0.0.1/a.zip", "a.zip", A, false, "下载地址必须使用晨光官网 HTTPS。")]
    [InlineData("https://user@downloads.example/a.zip", "a.zip", A, false, "安装包信息无效。")]
    [InlineData("https://downloads.example/a.zip", "b/a.zip", A, false, "安装包信息无效。")]
    [InlineData("https://downloads.example/a.zip", "a.zip", "gbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb", false, "安装包信息无效。")]
    [InlineData("https://127.0.0.1/a.zip", "a.zip", A, true, null)]
    public void TargetAcceptsOnlyTheUpdateHost(string url, string name, string sha256, bool loopback, string message)
    {
        // Another host, plain http, userinfo, a name with a slash, or a non-hex hash all throw. A
        // loopback address is refused unless the last argument allows loopback.
        var error = Record.Exception(() => new DownloadTarget(url, name, 8, sha256, loopback));
        // A null exception stands for acceptance and is matched against a null message.
        Assert.Equal(message, error == null ? null : ((ArgumentException)error).Message);
    }
}
