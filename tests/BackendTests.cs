/*
 * Integration tests that drive API and galnonor against a local Backend process. They cover
 * registration and alive settings, day and week playlists, content download with resume and hash
 * check, error and stats upload with resend, and the transfer program running and updating itself.
 * They also cover screenshot upload and download progress. Each call's effect is checked on disk
 * or through Backend.Kept, which returns what the backend stored for an endpoint. The tests set
 * static API fields directly, so state such as update flags, intervals and api_url carries between
 * calls.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using calderex;
using calderex.Screens;
using Xunit;

public class BackendTests
{
    /// <summary>
    /// The version the backend serves for the day playlist. Holding it in current_timestamp means
    /// alive raises no day update flag.
    /// </summary>
    const long DayVersion = 1797200000;

    /// <summary>
    /// Downloads the day playlist and parses it into a new player, failing the test if either step
    /// fails.
    /// </summary>
    static galnonor LoadPlaylist(API api)
    {
        Assert.NotNull(api.download_playlist());
        galnonor player = new galnonor(API.WP);
        Assert.True(player._loadXML());
        return player;
    }

    [Fact]
    public void RegisterThenAliveBringsTheSettings()
    {
        Run.Folders();
        using (Backend backend = new Backend())
        {
            API api = new API(0, backend.Host, "v1", backend.Host);
            Assert.True(api.register());
            Assert.Equal(1, galnonorSystem._ID);
            // Registration writes the id given by the backend into core.xml as well as into
            // galnonorSystem._ID, so a restart keeps it.
            Assert.Contains("<id>1</id>", File.ReadAllText(API._FOLDER + "core.xml"));
            Assert.Contains("\"key\": \"" + API.key + "\"", backend.Kept("register"));

            // The flags and apps_conf are cleared first, so the asserts below prove that this
            // alive reply set them.
            API.update_playlist_day = API.update_playlist_week = false;
            API.apps_conf = null;
            Assert.True(api.alive(true));
            Assert.Equal(10000, API.alive_interval);
            Assert.Equal(200, API.rs232_sleep);
            Assert.Equal("player.exe|60", API.apps_conf);
            Assert.True(API.update_playlist_day && API.update_playlist_week);

            API.update_playlist_day = API.update_playlist_week = false;
            // Both versions now equal the server's, and the same reply leaves both flags down. The
            // flags therefore follow the version comparison, not the reply alone.
            api.current_timestamp = api.current_timestamp_week = DayVersion;
            Assert.True(api.alive(true));
            Assert.False(API.update_playlist_day || API.update_playlist_week);
        }
    }

    [Fact]
    public void ThePlaylistsAreDownloadedAndLoaded()
    {
        Run.Folders();
        using (Backend backend = new Backend())
        {
            API api = new API(1, backend.Host, "v1", backend.Host);
            galnonor player = LoadPlaylist(api);
            Assert.Equal(DayVersion, player._act);
            // The backend's day file lists videos 1 and 2, attachment 10 at tiempo.xml on the
            // backend host, three screens, an OffTvException with id 1 and one TDT program.
            Assert.Equal(new[] { 1, 2 }, player.videos.Keys);
            Assert.Equal("http://" + backend.Host + "/videos/tiempo.xml", player.adjuntos[10].getURL());
            Assert.Equal(new[] { 1, 2, 3 }, ScreenManager.screens.Keys);
            Assert.Equal(7, ScreenManager.screens[3].brand);
            Assert.Equal("COM8", ScreenManager.screens[3].port);
            Assert.True(galnonor.exList[1] is OffTvException);
            Assert.Equal(1, galnonor.tdt.Count());
            DateTime now = DateTime.Now;
            // The served playlist switches from 100 to 101 on weekdays after minute 600 of the
            // day. The expected id is therefore worked out from the local clock: Wednesday 10:01
            // gives 601 > 600 and so 101.
            bool weekdayAfterTen = now.DayOfWeek != DayOfWeek.Saturday && now.DayOfWeek != DayOfWeek.Sunday && now.Hour * 60 + now.Minute > 600;
            Assert.Equal(weekdayAfterTen ? 101 : 100, player.getPlaylist());

            galnonor.SetPlayerMode();
            Assert.Equal(new[] { "1", "45" }, File.ReadAllLines(API._FOLDER + "player.mode"));

            api.download_playlist_week();
            Assert.Equal(DayVersion, api.current_timestamp_week);
            // Moves today's 1..7 number on by one, wrapping Sunday to Monday. Sunday 7 gives 7%7+1
            // = 1, and Wednesday 3 gives 4.
            int tomorrow = (((6 + (int)now.DayOfWeek) % 7) + 1) % 7 + 1;
            // The week file is saved under tomorrow's number, with that number inside its version.
            // For tomorrow 4 the version is 1797200040.
            Assert.Contains("version=\"17972000" + tomorrow + "0\"", File.ReadAllText(API._DATOS_FOLDER + tomorrow + ".xml"));
        }
    }

    [Fact]
    public void ContentIsDownloadedResumedAndCheckedByHash()
    {
        Run.Folders();
        using (Backend backend = new Backend())
        {
            API api = new API(1, backend.Host, "v1", backend.Host);
            // An update stamp older than DayVersion marks video 1 as out of date, so
            // cleanOutOfDate returns true.
            File.WriteAllText(API._FOLDER + "content/log/1.update", "1797000000");
            galnonor player = LoadPlaylist(api);
            Assert.True(player.videos[1].cleanOutOfDate());
            File.WriteAllText(API._FOLDER + "content/old.mp4", "not in the playlist");
            player.limpiaVideos();
            Assert.False(File.Exists(API._FOLDER + "content/old.mp4"));

            byte[] intro = File.ReadAllBytes(Path.Combine(backend.Data, "files", "intro.mp4"));
            // Leaving the first 10 bytes of intro.mp4 in temp makes its download a resume. The
            // finished file must still equal the whole source.
            File.WriteAllBytes(API._FOLDER + "temp/intro.mp4", intro.Take(10).ToArray());
            // Changing the source after the playlist was built makes its hash no longer match.
            File.AppendAllText(Path.Combine(backend.Data, "files", "promo spot.mp4"), "changed");

            // With downOrder at 0, the first call fetches the tiempo.xml attachment and the second
            // fetches intro.mp4.
            galnonor.downOrder = 0;
            Hashtable first = player.descarga(backend.Host);
            Assert.Equal("tiempo.xml", first["content"]);
            Assert.Equal("Adjunto", first["type"]);
            Assert.Equal("intro.mp4", player.descarga(backend.Host)["content"]);
            Assert.Equal(intro, File.ReadAllBytes(API._FOLDER + "content/intro.mp4"));
            Assert.Equal("1797000000", File.ReadAllText(API._FOLDER + "content/log/1.update"));
            // The third call reaches the changed promo file, which fails the hash test. It returns
            // an empty table, keeps no copy in content or temp, and logs the failure in a .error
            // file.
            Assert.Empty(player.descarga(backend.Host));
            Assert.False(File.Exists(API._FOLDER + "content/promo spot.mp4"));
            Assert.False(File.Exists(API._FOLDER + "temp/promo spot.mp4"));
            Assert.Contains("Hash test failed", string.Concat(Directory.GetFiles(API._FOLDER + "log", "*.error").Select(File.ReadAllText)));
        }
    }

    [Fact]
    public void ErrorsAndStatsAreSentAndAFailedSendIsKeptAndResent()
    {
        Run.Folders();
        using (Backend backend = new Backend())
        {
            API api = new API(1, backend.Host, "v1", backend.Host);
            api.save_error(3, 1, "{ \"message\": \"pantalla caida\" }", false);
            api.send_errors();
            // send_errors deletes each .error file once it has been sent.
            Assert.Empty(Directory.GetFiles(API._FOLDER + "log", "*.error"));
            Assert.Contains("pantalla caida", backend.Kept("errors"));

            File.WriteAllText(API._FOLDER + "stats/a.json", "{\"plv\":1,\"content\":7}");
            File.WriteAllText(API._FOLDER + "stats/b.json", "{\"plv\":1,\"content\":8}");
            api.packStats();
            Assert.Single(Directory.GetFiles(API._FOLDER + "stats"), f => f.EndsWith(".pack"));

            // An unreachable address makes the pack send fail. The pack is renamed .bad and
            // nothing reaches stats_json.
            API.api_url = "127.0.0.1:1";
            api.sendJSONStats(false);
            API.api_url = backend.Host;
            string[] bad = Directory.GetFiles(API._FOLDER + "stats");
            Assert.Single(bad, f => f.EndsWith(".bad"));
            Assert.Equal("", backend.Kept("stats_json"));

            // sendJSONStats(true) sends .bad files to stats_errors_json and deletes them on
            // success. The stats arrive JSON-escaped inside the body.
            api.sendJSONStats(true);
            Assert.Empty(Directory.GetFiles(API._FOLDER + "stats"));
            Assert.Contains("\\\"content\\\":8", backend.Kept("stats_errors_json"));
        }
    }

    [Fact]
    public void TransferRegistersAndDownloadsByItself()
    {
        using (Backend backend = new Backend())
        {
            string dir = Run.TransferFolder(backend);
            StringWriter output = new StringWriter();
            // transfer.exe runs as its own mono process in a prepared folder. The test waits up to
            // 90 seconds for the last content file, then checks that it registered, reported a
            // download and sent status.
            Process transfer = Run.Start("mono", "transfer.exe", dir, output);
            bool done = Run.Until(() => File.Exists(Path.Combine(dir, "content", "promo spot.mp4")), 90);
            Run.Stop(transfer);
            Assert.True(done, output.ToString());
            Assert.Contains("<id>1</id>", File.ReadAllText(Path.Combine(dir, "core.xml")));
            Assert.Contains("\"content\": \"intro.mp4\"", backend.Kept("downloaded"));
            Assert.Contains("\"pase\"", backend.Kept("status"));
        }
    }

    [Fact]
    public void OnActionOneTransferStartsTheDownloadedUpdater()
    {
        using (Backend backend = new Backend())
        {
            string dir = Run.TransferFolder(backend);
            // An action of 1 makes management return 1. transfer then fetches an updater saved as
            // u_*.exe, which ends with transfer.exe gone and manager.exe started. The stub
            // manager.exe shows it ran by creating manager.started.
            File.WriteAllText(Path.Combine(backend.Data, "action"), "1");
            // The runtime is copied under the name transfer so the running process carries that
            // name, which is one the updater stops (see UpdTests).
            File.Copy("/usr/bin/mono-sgen", Path.Combine(dir, "transfer"));
            File.Copy(Path.Combine(Run.Root, "stubs", "manager.sh"), Path.Combine(dir, "manager.exe"));
            Process.Start("chmod", "+x " + dir + "/transfer " + dir + "/manager.exe").WaitForExit();
            StringWriter output = new StringWriter();
            // A new PID namespace with --kill-child keeps transfer, the updater and the manager in
            // one tree that ends with it.
            Process run = Run.Start("unshare", "-fp --kill-child --mount-proc sh -c \"./transfer transfer.exe; sleep 5\"", dir, output);
            bool done = Run.Until(() => File.Exists(Path.Combine(dir, "manager.started")), 90);
            Run.Stop(run);
            Assert.True(done, output.ToString());
            Assert.Single(Directory.GetFiles(dir, "u_*.exe"));
            Assert.False(File.Exists(Path.Combine(dir, "transfer.exe")));
        }
    }

    [Fact]
    public void AScreenshotIsUploaded()
    {
        Run.Folders();
        using (Backend backend = new Backend())
        {
            // With any old screenshot.jpg deleted, the upload must come from a new capture. The
            // kept file must start with the JPEG start marker FF D8.
            File.Delete("screenshot.jpg");
            new API(1, backend.Host, "v1", backend.Host).upload_screen();
            string[] shots = Directory.GetFiles(Path.Combine(backend.Data, "kept"), "screenshot_id_1_*");
            Assert.Single(shots);
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(shots[0]).Take(2));
        }
    }

    [Fact]
    public void DownloadProgressIsReported()
    {
        using (Backend backend = new Backend())
        {
            new API(1, backend.Host, "v1", backend.Host).download_progress(2, 100, 40);
            // The video id, total and downloaded counts are sent together with the device id, all
            // as strings.
            Assert.Contains("{\"video_id\": \"2\", \"total\": \"100\", \"downloaded\": \"40\", \"id\": \"1\"}", backend.Kept("downloading"));
        }
    }
}
