using System;
using System.IO;
using calderex;
using calderex.Screens;
using Newtonsoft.Json;
using Xunit;

public class ScreenTests
{
    /// <summary>
    /// Week masks with every hour on and every hour off.
    /// </summary>
    static readonly string AllOn = RulesTests.Week(h => true), AllOff = RulesTests.Week(h => false);

    /// <summary>
    /// Uses the id as the remote id and stores the screen in the static ScreenManager.screens,
    /// which checkScreens walks.
    /// </summary>
    static tvScreen Screen(int id, int brand, string port, string schedule)
    {
        tvScreen tv = new tvScreen(id);
        tv.brand = brand;
        tv.remoteID = id;
        tv.port = port;
        tv.schedule = new Schedule(schedule);
        ScreenManager.screens[id] = tv;
        return tv;
    }

    /// <summary>
    /// Clears screens left by earlier tests and shortens the serial timeout and pause between
    /// frames so a pass finishes quickly.
    /// </summary>
    static void Fast()
    {
        Run.Folders();
        ScreenManager.screens.Clear();
        API.rs232_timeout = 300;
        API.rs232_sleep = 0;
    }

    [Fact]
    public void APassSwitchesEachDisplayToItsScheduleAndReportsTheExchanges()
    {
        Fast();
        string dir = Run.TempFolder();
        int lastHourOfYesterday = (Schedule.getDay() + 167) % 168;
        using (Backend backend = new Backend())
        using (Display lg = new Display(8, 1, dir + "/lg", "off", "91"))
        using (Display net = new Display(40, 2, null, "on", "90"))
        using (Display panasonic = new Display(7, 3, dir + "/panasonic", "on", "HM1"))
        {
            tvScreen lgScreen = Screen(1, 8, dir + "/lg", AllOn);
            // The network display's week is on except yesterday's last hour, so it is due on now.
            tvScreen netScreen = Screen(2, 40, "127.0.0.1", RulesTests.Week(h => h != lastHourOfYesterday));
            tvScreen panasonicScreen = Screen(3, 7, dir + "/panasonic", AllOff);
            ScreenManager manager = new ScreenManager();
            manager.checkScreens();

            // status holds the state read before the command. lg was off (0) and is sent ka 01 01,
            // panasonic was on (1) and is sent POF, and the network display, already on, is sent
            // only its two query frames.
            Assert.Contains("ka 01 01", lg.Received);
            Assert.Equal(0, lgScreen.status);
            Assert.Contains("POF", panasonic.Received);
            Assert.Equal(1, panasonicScreen.status);
            Assert.Equal("HM1", panasonicScreen.channel);
            Assert.Equal(new[] { "ka 02 ff", "xb 02 FF" }, net.Received.Trim().Split('\n'));
            Assert.Equal(1, netScreen.status);
            Assert.Equal("HDMI1", netScreen.channel);

            // The second pass reads back what the first one set: lg now 1 on HDMI2, panasonic 0.
            manager.checkScreens();
            Assert.Equal(1, lgScreen.status);
            Assert.Equal("HDMI2", lgScreen.channel);
            Assert.Equal(0, panasonicScreen.status);

            // An off exception dated today makes the next pass send ka 02 00 to the network
            // display.
            netScreen.addException(new OffTvException(1, RulesTests.Midnight(0)));
            manager.checkScreens();
            Assert.Contains("ka 02 00", net.Received);

            // send_232_log uploads every .232 exchange file, both the frames sent and the replies,
            // and deletes each once it has been sent.
            new API(1, backend.Host, "v1", backend.Host).send_232_log();
            Assert.Empty(Directory.GetFiles(API._FOLDER + "log", "*.232"));
            Assert.Contains("ka 01 01", backend.Kept("devices_log"));
            Assert.Contains("QPW:1", backend.Kept("devices_log"));
        }
    }

    [Fact]
    public void AFreeCommandReachesTheDisplayAndItsOutputGoesBack()
    {
        Fast();
        string dir = Run.TempFolder();
        using (Backend backend = new Backend())
        using (Display lg = new Display(8, 1, dir + "/lg", "on", "90"))
        using (Display panasonic = new Display(7, 3, dir + "/panasonic", "on", "HM1"))
        {
            Directory.CreateDirectory(Path.Combine(backend.Data, "queue"));
            // The backend serves commands from its queue folder. The device number and port in the
            // JSON choose the display.
            File.WriteAllText(Path.Combine(backend.Data, "queue", "1.json"), "{\"id\":5,\"device\":8,\"input\":\"reboot 1\",\"port\":\"" + dir + "/lg\"}");
            API api = new API(1, backend.Host, "v1", backend.Host);
            DeviceCommand cmd = JsonConvert.DeserializeObject<DeviceCommand>(api.get_serial_command());
            new ScreenManager().sendFreeCommand(cmd);
            api.set_serial_command(cmd.output, cmd.id);
            // reboot 1 becomes an off frame then an on frame. The output sent back is the
            // display's reply, and afterwards the queue is empty.
            Assert.Equal(new[] { "ka 01 00", "ka 01 01" }, lg.Received.Trim().Split('\n'));
            Assert.Contains("\"command_id\": \"5\"", backend.Kept("screen_command_response"));
            Assert.Contains("a 01 OK01x", backend.Kept("screen_command_response"));
            Assert.Equal("", api.get_serial_command());

            DeviceCommand reboot = new DeviceCommand { device = TvBrand.Panasonic, input = "reboot 3", port = dir + "/panasonic" };
            new ScreenManager().sendFreeCommand(reboot);
            // For this brand each frame carries an address prefix built from the number in the
            // input, RAD:003 for reboot 3. The output is the last frame sent.
            Assert.Equal(new[] { "AD94;RAD:003;POF", "AD94;RAD:003;PON" }, panasonic.Received.Trim().Split('\n'));
            Assert.Equal("AD94;RAD:003;PON", reboot.output);
        }
    }

    [Fact]
    public void ADisplayThatDoesNotAnswerIsUnknownAndStillDriven()
    {
        Fast();
        string dir = Run.TempFolder();
        // Nothing answers at this path, so both statuses become -1. The command each schedule
        // calls for is still sent and written to the .232 log.
        tvScreen lgScreen = Screen(1, 8, dir + "/missing", AllOn);
        tvScreen panasonicScreen = Screen(3, 7, dir + "/missing", AllOff);
        new ScreenManager().checkScreens();
        Assert.Equal(-1, lgScreen.status);
        Assert.Equal(-1, panasonicScreen.status);
        string log = string.Concat(Array.ConvertAll(Directory.GetFiles(API._FOLDER + "log", "*.232"), File.ReadAllText));
        Assert.Contains("ka 01 01", log);
        Assert.Contains("POF", log);
    }

    [Fact]
    public void FileModuleBrandsReadTheirStatusAndWriteTheirCommands()
    {
        Fast();
        // Brands 30, 31 and 20 are driven through files. out/status holds timestamp|state, and
        // commands are written as new files into in, which is emptied first.
        foreach (string module in new[] { "linsn", "imago", "MRI" })
        {
            Directory.CreateDirectory(API._FOLDER + "modules/" + module + "/in");
            Directory.CreateDirectory(API._FOLDER + "modules/" + module + "/out");
            foreach (string old in Directory.GetFiles(API._FOLDER + "modules/" + module + "/in")) File.Delete(old);
        }
        File.WriteAllText(API._FOLDER + "modules/linsn/out/status", "1797000000|1");
        File.WriteAllText(API._FOLDER + "modules/imago/out/status", "1797000000|0");
        File.WriteAllText(API._FOLDER + "modules/MRI/out/status", "1797000000|2");
        tvScreen linsn = Screen(1, 30, "", AllOff);
        tvScreen imago = Screen(2, 31, "", AllOn);
        tvScreen mri = Screen(3, 20, "", AllOn);
        new ScreenManager().checkScreens();

        Assert.Equal(1, linsn.status);
        Assert.Equal(1797000000, linsn.tstamp);
        Assert.Equal("POF", File.ReadAllText(Directory.GetFiles(API._FOLDER + "modules/linsn/in")[0]));
        Assert.Equal(0, imago.status);
        Assert.Equal("PON", File.ReadAllText(Directory.GetFiles(API._FOLDER + "modules/imago/in")[0]));
        // MRI reports state 2, which is neither on nor off. Status becomes -1, lastCMD keeps 2 and
        // no command file is written.
        Assert.Equal(-1, mri.status);
        Assert.Equal("2", mri.lastCMD);
        Assert.Empty(Directory.GetFiles(API._FOLDER + "modules/MRI/in"));
    }
}
