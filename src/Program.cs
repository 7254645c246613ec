/*
 * Runs the updater: with no arguments it opens the download window, and with a command it first
 * loads and verifies the signed release manifest through Release.Load and Release.Verify. It then
 * checks the installed version, fetches a verified package, or applies one and restarts the app.
 * Status lines such as PROGRESS, READY, VERIFIED and INSTALLED go to standard output and are
 * flushed at once, so a calling process can read each one as it is written. Every command needs a
 * verified manifest before it touches the install root. Failures return exit code 1, with the
 * message on standard error, or in a message box once the workbench has been told to exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

static class Program {
  [STAThread]
  internal static int Main(string[] args) {
    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
    // Raises the per-host connection limit so several requests to the update host can run at the
    // same time.
    ServicePointManager.DefaultConnectionLimit = 16;
    if (args.Length == 0) {
      Application.EnableVisualStyles();
      Application.Run(new DownloadWindow());
      return 0;
    }
    // Becomes true only after the workbench process has exited, so a later failure is shown in a
    // message box rather than on a console that no one is reading.
    bool exiting = false;
    try {
      Release release = Release.Load();
      // For these commands args[1] is the install root and args[2] is a version; args[3] is a
      // process id, which only --apply reads.
      if (args.Length == 4 && (args[0] == "--check" || args[0] == "--fetch" || args[0] == "--apply" || args[0] == "--install-closed")) {
        string root = Path.GetFullPath(args[1]);
        Version installed = Install.Installed(root);
        if (args[0] == "--check") {
          // For example, with 1.2.0 installed, args[2] of 1.2.0 and a manifest of 1.3.0, this
          // prints AVAILABLE 1.3.0.
          Release.Require(new Version(args[2]) == installed, "本机版本信息不一致。");
          CleanupRunners(root);
          Print(installed >= release.Version ? "CURRENT" : "AVAILABLE " + release.Version);
          return 0;
        }
        // If the manifest has moved to a newer version since the check, this stops rather than
        // installing a version the caller did not ask for.
        Release.Require(release.Version.ToString() == args[2], "新版本已发布，请重新检查更新。");
        Install install = new Install(root, release);
        DownloadTarget target = install.Select();
        if (args[0] == "--fetch") {
          install.Fetch(target, delegate(FastDownload engine) {}, Progress);
          Print("VERIFIED");
        } else if (args[0] == "--install-closed") {
          install.Apply(target, delegate {});
          Print("INSTALLED " + release.Version);
        } else {
          using (Process parent = Process.GetProcessById(int.Parse(args[3]))) {
            // The process in args[3] must be the workbench executable inside this same root before
            // anything is applied.
            Release.Require(string.Equals(parent.MainModule.FileName, Path.Combine(root, "TaldariaWorkbench.exe"), StringComparison.OrdinalIgnoreCase), "目标工作台不匹配。");
            // Apply calls this callback, which prints READY and then waits up to 120 seconds for
            // the workbench to exit; exiting is set only when it has.
            install.Apply(target, delegate {
              Print("READY");
              Release.Require(parent.WaitForExit(120000), "工作台仍在运行，请保存工作后重试。");
              exiting = true;
            });
          }
          // Reached only if Apply returned without throwing.
          Restart(root);
        }
        return 0;
      }
      // The only other accepted form is --directory, an absolute path, then --no-open; it
      // downloads the full package.
      if (args.Length != 3 || args[0] != "--directory" || args[2] != "--no-open" || !Path.IsPathRooted(args[1])) {
        throw new ArgumentException("请选择完整的保存路径。");
      }
      Stopwatch timer = Stopwatch.StartNew();
      FastDownload dl = new FastDownload(release.Full, args[1], Progress, null);
      // Ctrl+C cancels the download instead of ending the process.
      Console.CancelKeyPress += delegate(object s, ConsoleCancelEventArgs e) { e.Cancel = true; dl.Cancel(); };
      string file = dl.Run();
      Print("VERIFIED " + file + " elapsedMs=" + timer.ElapsedMilliseconds);
      return 0;
    } catch (Exception ex) {
      if (exiting) {
        MessageBox.Show("安装或重新启动未完成，请重新打开工作台。\n" + ex.Message, "示例工作台");
      } else {
        Console.Error.WriteLine(ex.Message);
      }
      return 1;
    }
  }

  internal static string Downloads() {
    // Tries E:, then D:, then the user's Downloads folder; it only builds the path and does not
    // create it.
    if (Directory.Exists("E:\\")) {
      return "E:\\下载\\示例工作台";
    }
    if (Directory.Exists("D:\\")) {
      return "D:\\下载\\示例工作台";
    }
    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "示例工作台");
  }

  internal static void OpenFolder(string file) {
    // The /select switch opens the folder with the file highlighted.
    Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), "/select,\"" + file + "\"") { UseShellExecute = true });
  }

  internal static void Restart(string root) {
    ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(root, "TaldariaWorkbench.exe")) { WorkingDirectory = root, UseShellExecute = false };
    // Removes these variables from the environment the app inherits from this process;
    // ELECTRON_RUN_AS_NODE, for one, makes an Electron executable run as plain Node.
    foreach (string name in new string[] { "ELECTRON_RUN_AS_NODE", "ORCA_BACKGROUND_LAUNCH", "ORCA_E2E" }) {
      psi.EnvironmentVariables.Remove(name);
    }
    Process.Start(psi);
  }

  static void Print(string line) {
    Console.WriteLine(line);
    Console.Out.Flush();
  }

  static void Progress(long done, long total) {
    // Whole percent, e.g. 50 of 200 bytes prints PROGRESS 25.
    Print("PROGRESS " + (100L * done / total));
  }

  static void CleanupRunners(string root) {
    string updates = Path.Combine(root, ".taldaria-updates");
    if (!Directory.Exists(updates)) {
      return;
    }
    // Only delete the fixed runner namespace, never another private file.
    Install.Ordinary(updates);
    foreach (string path in Directory.GetFiles(updates, "runner-*.exe")) {
      Guid id;
      // Substring(7) skips "runner-", so a file is deleted only when the rest of its name is a
      // GUID in D form; files that are locked or denied are left for a later run.
      if (!Guid.TryParseExact(Path.GetFileNameWithoutExtension(path).Substring(7), "D", out id)) {
        continue;
      }
      try {
        File.Delete(path);
      }
      catch (IOException) {
      }
      catch (UnauthorizedAccessException) {
      }
    }
  }
}

/// <summary>
/// Only the public payload and signature are read from the manifest JSON; Verify fills the internal
/// fields from the signed payload.
/// </summary>
sealed class Release {
  const string Host = "https://downloads.example/downloads/";
  const string Modulus = "pE5Pj49oUEhX5M9b/iWSGIB9/miDbaKh0GY5YrVBIjwtKxdM8HRAamZ53pIQw8VhSoawuFFzgdxYxUrpg8iab8RXVMRRcWudWEx5XaEjnlREQgvXZVGpSgd6CNE1g2eJ4jSjyqYSO/aqNA5FN6ffF9CbqD0e3PetvR3a6+ycMltMkL+1sKt+C7vCyOb7f+r+v8PlHKZs5kigX1AIeHKMc8G6R+1kevx39cjmxbTSgAm6NYsxuesnPxqpEGblScPgl4ly3MEzZ5nppYfh/Bh4NErEI9YCSGBDxqpacXl3QMl64hBe8MwUwyZ+Rh6L4KSWZSWenoFWhN7zjeydqAmjKg/n70vNhAyest34DSHko8uZijrsC9iqZ/XMB2gaaJzJfGt1J7jWrRFcIFkSbl3GUQwrK3Xg3avBDNeJyS5WcA6T9DBfsnX/YYThBawZoz8LRm25RVgktPDXqMVy8cf/ZAwd/U+LQ3k4SZ4l2Ey2qDd+d7dUI+aIvP5VxCVt0+zV";
  internal Version Version;
  internal DownloadTarget Full;
  internal DownloadTarget Patch;
  internal string Previous;
  internal string PreviousExe;
  internal string Json;
  public string payload { get; set; }
  public string signature { get; set; }

  internal static void Require(bool ok, string reason) {
    if (!ok) {
      throw new InvalidDataException(reason);
    }
  }

  internal static Release Load() {
    // The tick count in the query gets past caches; redirects and proxies are refused.
    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Host + "taldaria-workbench-update.json?t=" + DateTime.UtcNow.Ticks);
    request.Timeout = 15000;
    request.ReadWriteTimeout = 15000;
    request.AllowAutoRedirect = false;
    request.Proxy = null;
    request.UserAgent = "TaldariaWorkbench-Update/2";
    request.Headers[HttpRequestHeader.CacheControl] = "no-cache";
    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
    using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) {
      Require(response.StatusCode == HttpStatusCode.OK, "无法读取工作台更新信息。");
      // One char more than the allowed 16384, so a completely filled buffer means the manifest is
      // too long.
      char[] buffer = new char[16385];
      int used = reader.ReadBlock(buffer, 0, buffer.Length);
      Require(used < buffer.Length, "更新信息过长。");
      return Verify(new string(buffer, 0, used));
    }
  }

  internal static Release Verify(string json) {
    JavaScriptSerializer serializer = new JavaScriptSerializer();
    serializer.MaxJsonLength = 16384;
    serializer.RecursionLimit = 3;
    Release release = serializer.Deserialize<Release>(json);
    byte[] payload = Convert.FromBase64String(release.payload);
    // Provider type 24 supports SHA-256 signatures, and the ephemeral key means nothing is saved
    // to a key container.
    using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(24) { Flags = CspProviderFlags.CreateEphemeralKey })) {
      rsa.PersistKeyInCsp = false;
      // TALDARIA_UPDATE_KEY lets a test update host sign with its own key; unset, the built-in key is used.
      rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(Environment.GetEnvironmentVariable("TALDARIA_UPDATE_KEY") ?? Modulus), Exponent = new byte[] { 1, 0, 1 } });
      Require(rsa.VerifyData(payload, "SHA256", Convert.FromBase64String(release.signature)), "工作台更新签名无效，已停止。");
    }
    string[] lines = Encoding.ASCII.GetString(payload).Split('\n');
    // The payload has either four lines (format tag, version, full size, full hash) or eight,
    // which add the previous version, a 64-hex value and the patch size and hash.
    Require((lines.Length == 4 || lines.Length == 8) && lines[0] == "taldaria-win-x64-1" && Regex.IsMatch(lines[1], @"^\d+\.\d+\.\d+$"), "工作台版本无效。");
    release.Version = new Version(lines[1]);
    string tag = "taldaria-workbench-v" + release.Version;
    release.Full = Target(tag + "-win-x64.zip", lines[2], lines[3]);
    if (lines.Length == 8) {
      // ToString(3) normalizes the version, e.g. 1.2 becomes 1.2.0, and it must be lower than the
      // new version.
      release.Previous = new Version(lines[4]).ToString(3);
      Require(new Version(release.Previous) < release.Version && Regex.IsMatch(lines[5], "^[a-f0-9]{64}$"), "增量版本无效。");
      release.PreviousExe = lines[5];
      release.Patch = Target(tag + "-from-" + release.Previous + "-win-x64.patch.zip", lines[6], lines[7]);
    }
    release.Json = json;
    return release;
  }

  static DownloadTarget Target(string file, string bytes, string sha) {
    long size = long.Parse(bytes);
    // Sizes must be at least 8 bytes and under 4 GiB.
    Require(size >= 8 && size < 4294967296L, "工作台包大小无效。");
    return new DownloadTarget(Host + file, file, size, sha, false);
  }
}
