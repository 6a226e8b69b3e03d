/*
 * Unit tests of the rule classes. They cover PhilipsMessage framing, checking and reading from a
 * serial line, Schedule's week of hours and day exceptions, when TDT and App programs are on air,
 * and Bloque's turn-by-turn rotation. Week and Midnight build schedule inputs and exception dates;
 * ScreenTests uses them too.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using calderex;
using calderex.Screens;
using calderex.Utils;
using Xunit;

public class RulesTests
{
    [Fact]
    public void PhilipsFramingAndValidate()
    {
        PhilipsMessage m = new PhilipsMessage();
        m.Id = 0x18;
        m.Data = "01";
        // The first byte counts every byte of the frame: 04 with one data byte, 03 without,
        // matching Length 4. The last byte is a check value, so changing it alone, or the length,
        // fails Validate. Letter case is ignored.
        Assert.Equal("0418011d", m.ToString());
        Assert.Equal(4, m.Length);
        Assert.True(PhilipsMessage.Validate("0418011d"));
        Assert.True(PhilipsMessage.Validate("0418011D"));
        Assert.False(PhilipsMessage.Validate("0418011c"));
        Assert.False(PhilipsMessage.Validate("0518011c"));

        PhilipsMessage noData = new PhilipsMessage();
        noData.Id = 0x18;
        Assert.Equal("03181b", noData.ToString());
    }

    /// <summary>The reply that getFromSerialPort reads from a line sending these hex pieces.</summary>
    static string PhilipsReply(params string[] pieces)
    {
        // The line script creates the link path and writes the given hex pieces. The helper waits
        // for the link to exist, then opens it with a 1 second read timeout.
        string link = Path.Combine(Run.TempFolder(), "philips");
        Process line = Run.Start("python3", Path.Combine(Run.Root, "tests", "serial_line.py") + " " + link + " " + string.Join(" ", pieces), Run.Bin, new StringWriter());
        Assert.True(Run.Until(() => File.Exists(link), 10));
        SerialPort sp = new SerialPort(link);
        sp.ReadTimeout = 1000;
        sp.Open();
        try
        {
            return PhilipsMessage.getFromSerialPort(sp).Data;
        }
        finally
        {
            sp.Close();
            Run.Stop(line);
        }
    }

    [Fact]
    public void PhilipsRepliesAreReadWholeOrNotAtAll()
    {
        // A reply split over two writes, 05 01 19 then 02 1f, is joined into one message with data
        // 1902. A reply cut short gives empty data rather than a partial one.
        Assert.Equal("1902", PhilipsReply("050119", "021f"));
        Assert.Equal("", PhilipsReply("050119"));
    }

    /// <summary>
    /// The first hour of today in a 168-hour week: Today + current hour is the present hour, and
    /// Today / 24 is today's day index.
    /// </summary>
    static int Today { get { return Schedule.getDay(); } }

    /// <summary>The week as Schedule reads it, from the hours that are on.</summary>
    internal static string Week(Func<int, bool> on)
    {
        string hex = "";
        for (int i = 0; i < 168; i += 4)
        {
            int nibble = 0;
            for (int b = 0; b < 4; b++) nibble = nibble * 2 + (on(i + b) ? 1 : 0);
            hex += nibble.ToString("x");
        }
        return hex;
    }

    /// <summary>
    /// Unix seconds of UTC midnight, offset by days from today: 0 for today, 1 for tomorrow, -1 for
    /// yesterday.
    /// </summary>
    internal static double Midnight(int days)
    {
        return galnonorSystem.Utils.ConvertToUnixTimestamp(DateTime.UtcNow.Date.AddDays(days));
    }

    [Fact]
    public void ScheduleFollowsTheWeekAndTodaysExceptions()
    {
        int now = Today + DateTime.Now.Hour;
        // The hour before today begins, wrapping from hour 0 back to 167.
        int lastHourOfYesterday = (Today + 167) % 168;
        Assert.False(new Schedule(Week(h => h != now)).getstatus());
        Assert.True(new Schedule(Week(h => h == now)).getstatus());

        // Only yesterday's last hour is off, so today is on. An off exception dated tomorrow
        // leaves today on, while one dated today turns it off.
        Schedule onToday = new Schedule(Week(h => h != lastHourOfYesterday));
        onToday.addException(new OffTvException(1, Midnight(1)));
        Assert.True(onToday.getstatus());
        onToday.addException(new OffTvException(2, Midnight(0)));
        Assert.False(onToday.getstatus());

        Func<int, bool> offToday = h => h < Today || h >= Today + 24;
        // All of today's 24 hours are off. A SpecialTvException dated today, with its own hex
        // mask, turns the present hour on.
        Schedule special = new Schedule(Week(offToday));
        Assert.False(special.getstatus());
        special.addException(new SpecialTvException(3, Midnight(0), "ffffff000000"));
        Assert.True(special.getstatus());

        Schedule likeTomorrow = new Schedule(Week(offToday));
        // (Today / 24 + 1) % 7 is tomorrow's day index, whose hours are all on. Running today like
        // that day turns today on.
        likeTomorrow.addException(new LikeDayTvException(4, Midnight(0), (Today / 24 + 1) % 7));
        Assert.True(likeTomorrow.getstatus());

        // Yesterday ran like tomorrow, whose last hour carries into the day after it, all on.
        int carried = (Today + 47) % 168;
        // Only carried and the 24 hours after it are on, wrapping past hour 167. carried is
        // tomorrow's last hour, (Today + 47) % 168. Today's own hours are all off, so the true
        // status can come only from yesterday's exception.
        Schedule dayAfterLikeTomorrow = new Schedule(Week(h => (h - carried + 168) % 168 < 25));
        dayAfterLikeTomorrow.addException(new LikeDayTvException(5, Midnight(-1), (Today / 24 + 1) % 7));
        Assert.True(dayAfterLikeTomorrow.getstatus());
    }

    [Fact]
    public void TdtAndAppsAreOnAirBetweenStartAndEnd()
    {
        long now = GalnonorTime.getTimestamp();
        TDT tdt = new TDT();
        // The third argument is a length in minutes and the fourth a start in Unix seconds. A
        // program starting in 60 seconds is not yet on air.
        tdt.addTVProgram(600, 1, 10, now + 60);
        Assert.Null(tdt.onAir());
        tdt.addTVProgram(600, 2, 10, now - 60);
        tdt.addTVProgram(600, 3, 10, now - 120);
        Assert.Equal(2, tdt.onAir().sid);
        tdt.clean();
        // A 1 minute program that began 60 seconds ago is over, so nothing is on air after clean.
        tdt.addTVProgram(600, 4, 1, now - 60);
        Assert.Null(tdt.onAir());

        App apps = new App();
        apps.addAppProgram("late.exe", 10, now + 60);
        apps.addAppProgram("ended.exe", 1, now - 120);
        Assert.Null(apps.onAir());
        apps.addAppProgram("now.exe", 10, now - 60);
        Assert.Equal("now.exe", apps.onAir().path);

        // The same program must stay on air when the local zone is in daylight saving time. TZ is
        // restored and the zone cache cleared afterwards so later code sees the usual zone.
        string tz = Environment.GetEnvironmentVariable("TZ");
        try
        {
            // A zone in its summer time now: Madrid from March to October, Sydney from October to April.
            bool madridSummer = TimeZoneInfo.FindSystemTimeZoneById("Europe/Madrid").IsDaylightSavingTime(DateTime.UtcNow);
            Environment.SetEnvironmentVariable("TZ", madridSummer ? "Europe/Madrid" : "Australia/Sydney");
            TimeZoneInfo.ClearCachedData();
            Assert.True(TimeZoneInfo.Local.IsDaylightSavingTime(DateTime.Now));
            Assert.Equal("now.exe", apps.onAir().path);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", tz);
            TimeZoneInfo.ClearCachedData();
        }
    }

    [Fact]
    public void BloqueTurnsGoOnWhereTheLastStopped()
    {
        // The block plays 2 of its 3 videos per turn. Each turn starts after the last video
        // played, wrapping: 0,1 then 2,0 then 1,2.
        Bloque bloque = new Bloque(2, false);
        List<Video> v = new List<Video>();
        for (int i = 0; i < 3; i++)
        {
            v.Add(new Video(i, "v" + i + ".mp4", "", false));
            bloque.addVideo(v[i]);
        }
        Assert.Equal(new[] { v[0], v[1] }, bloque.play());
        Assert.Equal(new[] { v[2], v[0] }, bloque.play());
        Assert.Equal(new[] { v[1], v[2] }, bloque.play());
    }
}
