/*
 * Checks and holds the description of one downloadable file: an HTTPS address on a single fixed
 * host with no user info (loopback allowed only when the test flag is set), a bare file name, a
 * positive length and a 64-digit hex SHA-256 stored in lowercase. DownloadChangedException is an
 * IOException subtype that carries a message.
 */
using System;
using System.IO;
using System.Linq;

internal sealed class DownloadTarget
{
    internal readonly Uri Url;
    internal readonly string Name;
    internal readonly long Length;
    internal readonly string Sha256;

    internal DownloadTarget(string url, string name, long length, string sha256, bool allowTestLoopback = false)
    {
        Url = new Uri(url);
        if (!allowTestLoopback || !Url.IsLoopback)
            if (Url.Scheme != Uri.UriSchemeHttps || Url.Host != "downloads.example")
                throw new ArgumentException("下载地址必须使用晨光官网 HTTPS。");
        if (Url.UserInfo.Length != 0 || Path.GetFileName(name) != name || length <= 0 || sha256.Length != 64 || sha256.Any(delegate(char character) { return !Uri.IsHexDigit(character); }))
            throw new ArgumentException("安装包信息无效。");
        Name = name; Length = length; Sha256 = sha256.ToLowerInvariant();
    }
}

internal sealed class DownloadChangedException : IOException
{
    internal DownloadChangedException(string message) : base(message) { }
}
