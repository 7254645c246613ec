/*
 * Starts the update host stand-in (stubs/serve), publishes 1.2.0 and then 1.3.0 from 1.2.0
 * (stubs/publish) once, and runs the program's commands in this process as its Main does.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

internal static class Host
{
    internal static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
    internal static readonly string Downloads = Path.Combine(Stubs, "state", "downloads");

    static Host()
    {
        Shell(Path.Combine(Stubs, "serve"), "");
        Shell(Path.Combine(Stubs, "publish"), "1.2.0");
        Shell(Path.Combine(Stubs, "publish"), "1.3.0 1.2.0");
        Environment.SetEnvironmentVariable("TALDARIA_UPDATE_KEY", File.ReadAllText(Path.Combine(Stubs, "state", "modulus")).Trim());
        // Program.OpenFolder finds the Explorer stand-in on PATH.
        Environment.SetEnvironmentVariable("PATH", Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    internal static void Shell(string command, string args)
    {
        var start = new ProcessStartInfo(command, args) { UseShellExecute = false, RedirectStandardOutput = true };
        using (var process = Process.Start(start))
        {
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0) throw new InvalidOperationException(command + " failed: " + output);
        }
    }

    /// <summary>
    /// A manifest signed with the stand-in host's key, as stubs/publish signs it.
    /// </summary>
    internal static string Sign(string payload)
    {
        string file = Path.Combine(Folder(), "payload");
        File.WriteAllText(file, payload);
        Shell("openssl", "dgst -sha256 -sign " + Path.Combine(Stubs, "state", "key.pem") + " -out " + file + ".sig " + file);
        return "{\"payload\": \"" + Convert.ToBase64String(File.ReadAllBytes(file)) + "\", \"signature\": \"" + Convert.ToBase64String(File.ReadAllBytes(file + ".sig")) + "\"}";
    }

    internal static string Folder()
    {
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "taldaria-" + Guid.NewGuid().ToString("N"))).FullName;
    }

    /// <summary>
    /// An install folder unpacked from the published full package of that version.
    /// </summary>
    internal static string Workbench(string version)
    {
        string root = Folder();
        ZipFile.ExtractToDirectory(Path.Combine(Downloads, "taldaria-workbench-v" + version + "-win-x64.zip"), root);
        return root;
    }

    internal static int Run(out string output, out string error, params string[] args)
    {
        TextWriter outWas = Console.Out, errorWas = Console.Error;
        var stdout = new StringWriter(); var stderr = new StringWriter();
        Console.SetOut(stdout); Console.SetError(stderr);
        int code;
        try { code = Program.Main(args); }
        finally { Console.SetOut(outWas); Console.SetError(errorWas); }
        output = stdout.ToString().Trim(); error = stderr.ToString().Trim();
        return code;
    }
}
