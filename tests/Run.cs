using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

/// <summary>
/// Starts the built programs and the stand-ins in stubs/ as the README does.
/// </summary>
static class Run
{
    public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
    public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

    static string FindRoot(string dir)
    {
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
        return dir;
    }

    public static string TempFolder()
    {
        string dir = Path.Combine(Path.GetTempPath(), "calderex-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Starts a process whose output is gathered into the returned writer.</summary>
    public static Process Start(string file, string args, string workdir, StringWriter output)
    {
        ProcessStartInfo psi = new ProcessStartInfo(file, args);
        psi.WorkingDirectory = workdir;
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        psi.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Root, "stubs", "ptyserial.so");
        Process p = new Process();
        p.StartInfo = psi;
        DataReceivedEventHandler keep = (s, e) => { if (e.Data != null) lock (output) output.WriteLine(e.Data); };
        p.OutputDataReceived += keep;
        p.ErrorDataReceived += keep;
        p.Start();
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        return p;
    }

    public static void Stop(Process p)
    {
        try { if (!p.HasExited) p.Kill(); p.WaitForExit(5000); } catch (InvalidOperationException) { }
    }

    /// <summary>Waits up to the given seconds for the condition.</summary>
    public static bool Until(Func<bool> done, int seconds)
    {
        for (int i = 0; i < seconds * 10; i++)
        {
            if (done()) return true;
            Thread.Sleep(100);
        }
        return done();
    }
}
