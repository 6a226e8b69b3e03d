using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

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

    /// <summary>The folders that transfer's Main creates, emptied.</summary>
    public static void Folders()
    {
        foreach (string folder in new[] { "xmls", "temp", "content", "log", "stats" })
        {
            if (Directory.Exists(calderex.API._FOLDER + folder)) Directory.Delete(calderex.API._FOLDER + folder, true);
            Directory.CreateDirectory(calderex.API._FOLDER + folder);
        }
        Directory.CreateDirectory(calderex.API._FOLDER + "content/log");
    }

    public static string TempFolder()
    {
        string dir = Path.Combine(Path.GetTempPath(), "calderex-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A new folder with transfer.exe and its libraries, its core.xml pointed at the backend.</summary>
    public static string TransferFolder(Backend backend)
    {
        string dir = TempFolder();
        foreach (string file in new[] { "transfer.exe", "transfer.exe.config", "Newtonsoft.Json.dll", "ICSharpCode.SharpZipLib.dll" })
            File.Copy(Path.Combine(Bin, file), Path.Combine(dir, file));
        File.WriteAllText(Path.Combine(dir, "core.xml"), File.ReadAllText(Path.Combine(Root, "001_calderex", "core.xml")).Replace("127.0.0.1:18080", backend.Host));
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

    /// <summary>Waits up to ten seconds for something to listen on the loopback port.</summary>
    public static bool Listening(int port)
    {
        return Until(() =>
        {
            try { new System.Net.Sockets.TcpClient("127.0.0.1", port).Close(); return true; }
            catch (System.Net.Sockets.SocketException) { return false; }
        }, 10);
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

/// <summary>
/// The stand-in backend (stubs/backend.py) on a free loopback port, serving a copy of its data folder.
/// </summary>
sealed class Backend : IDisposable
{
    public readonly string Data = Run.TempFolder();
    public readonly string Host;
    readonly Process process;
    readonly StringWriter output = new StringWriter();

    public Backend()
    {
        Process.Start("cp", "-r " + Path.Combine(Run.Root, "stubs", "backend") + "/. " + Data).WaitForExit();
        System.Net.Sockets.TcpListener free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        free.Start();
        int port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        Host = "127.0.0.1:" + port;
        process = Run.Start("python3", Path.Combine(Run.Root, "stubs", "backend.py") + " --port " + port + " --data " + Data
            + " --upgrade " + Path.Combine(Run.Bin, "upd.exe"), Data, output);
        Run.Listening(port);
    }

    /// <summary>What the backend kept of one call.</summary>
    public string Kept(string call)
    {
        string file = Path.Combine(Data, "kept", call + ".log");
        return File.Exists(file) ? File.ReadAllText(file) : "";
    }

    public void Dispose()
    {
        Run.Stop(process);
    }
}

/// <summary>
/// The stand-in display (stubs/display.py): on a pty linked at the given path, or on TCP for brand 40.
/// </summary>
sealed class Display : IDisposable
{
    readonly Process process;
    readonly string keep = Path.Combine(Run.TempFolder(), "received.log");

    public Display(int brand, int id, string link, string power, string input)
    {
        process = Run.Start("python3", Path.Combine(Run.Root, "stubs", "display.py") + " " + brand + " " + id + " "
            + (link ?? "--tcp") + " --power " + power + " --input " + input + " --keep " + keep, Run.Bin, new StringWriter());
        if (link != null)
        {
            Run.Until(() => File.Exists(link), 10);
        }
        else
        {
            Run.Listening(9761);
        }
    }

    /// <summary>The commands the display received, one a line.</summary>
    public string Received
    {
        get { return File.Exists(keep) ? File.ReadAllText(keep) : ""; }
    }

    public void Dispose()
    {
        Run.Stop(process);
    }
}
