/*
 * Runs two side programs as separate processes and checks what they leave on disk. Velvalor reads
 * frames from a simulated sensor on a serial link and writes a condition XML and a JSON message.
 * upd kills the running player processes, deletes their files and starts the manager. Both use Run
 * to start processes in a temporary working folder and to poll for a result with a timeout.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

public class VelvalorTests
{
    [Fact]
    public void FramesFromTheSensorBecomeTheConditionAndTheJson()
    {
        string dir = Run.TempFolder();
        // The conditions and content folders are made under a folder named C: inside the working
        // directory, where Velvalor's output is looked for.
        string conditions = Path.Combine(dir, "C:", "GalnoNorPlayer", "Galnonor", "conditions");
        string content = Path.Combine(dir, "C:", "GalnoNorPlayer", "Galnonor", "content");
        Directory.CreateDirectory(conditions);
        Directory.CreateDirectory(content);
        StringWriter sensorOut = new StringWriter(), output = new StringWriter();
        // The sensor stub creates COM5 in the working directory and, after a 2 second delay, sends
        // three frames. They are a valid 80:23 frame, one flagged bad, and an 81 text frame with
        // quotes and a backslash.
        Process sensor = Run.Start("python3", Path.Combine(Run.Root, "stubs", "sensor.py") + " COM5 --delay 2 80:23 bad:80:7 '81:hola \"a\\b\"'", dir, sensorOut);
        Assert.True(Run.Until(() => File.Exists(Path.Combine(dir, "COM5")), 10));
        Process velvalor = Run.Start("mono", Path.Combine(Run.Bin, "Velvalor.exe"), dir, output);
        string xml = Path.Combine(conditions, "velvalor.xml"), json = Path.Combine(content, "galridex.json");
        // The value 23 must reach velvalor.xml as condition 24, and the JSON file must exist. The
        // text frame becomes an escaped message, and the bad frame is rejected with a checksum
        // error.
        bool done = Run.Until(() => File.Exists(json) && File.ReadAllText(xml).Contains("<value>23</value>"), 20);
        Run.Stop(velvalor);
        Run.Stop(sensor);
        Assert.True(done, output.ToString() + sensorOut);
        Assert.Contains("<condition id=\"24\"", File.ReadAllText(xml));
        Assert.Contains("\"message\" : \" hola \\\"a\\\\b\\\"  \"", File.ReadAllText(json));
        Assert.Contains("checksum Error", output.ToString());
    }
}

public class UpdTests
{
    [Fact]
    public void StopsThePlayerDeletesItAndStartsTheManager()
    {
        string dir = Run.TempFolder();
        File.Copy(Path.Combine(Run.Bin, "upd.exe"), Path.Combine(dir, "upd.exe"));
        File.Copy(Path.Combine(Run.Root, "stubs", "manager.sh"), Path.Combine(dir, "manager.exe"));
        // Copies of /bin/sleep named transfer, Galnonor, manager and dwwin run for 60 seconds as
        // the processes upd must stop.
        foreach (string name in new[] { "transfer", "Galnonor", "manager", "dwwin" })
            File.Copy("/bin/sleep", Path.Combine(dir, name));
        foreach (string name in new[] { "transfer.exe", "Galnonor.exe", "Galnonor.swf" })
            File.WriteAllText(Path.Combine(dir, name), "");
        Process.Start("chmod", "+x " + dir + "/manager.exe " + dir + "/transfer " + dir + "/Galnonor " + dir + "/manager " + dir + "/dwwin").WaitForExit();
        StringWriter output = new StringWriter();
        // After upd runs, the script waits for each process and prints its exit code. 137 is 128
        // plus signal 9, so four of them mean all four were killed.
        string script = "./transfer 60 & a=$!; ./Galnonor 60 & b=$!; ./manager 60 & c=$!; ./dwwin 60 & d=$!; sleep 0.5; "
            + "mono upd.exe; sleep 1; for p in $a $b $c $d; do wait $p; echo exit=$?; done";
        // A new PID namespace keeps upd from seeing or killing processes outside this run.
        Process upd = Run.Start("unshare", "-fp --mount-proc sh -c \"" + script + "\"", dir, output);
        Assert.True(upd.WaitForExit(60000));
        upd.WaitForExit();
        Assert.Equal(4, output.ToString().Split(new[] { "exit=137" }, System.StringSplitOptions.None).Length - 1);
        Assert.False(File.Exists(Path.Combine(dir, "transfer.exe")) || File.Exists(Path.Combine(dir, "Galnonor.exe")) || File.Exists(Path.Combine(dir, "Galnonor.swf")), output.ToString());
        Assert.True(Run.Until(() => File.Exists(Path.Combine(dir, "manager.started")), 10), output.ToString());
    }
}
