/*
 * Runs a display player client. It creates its working folders and reads the device id and server
 * addresses from core.xml. It loads today's playlist if one is stored, then starts the screen
 * manager. A background thread keeps pulling content from the file server and reports what it
 * fetched. The foreground loop runs once per alive interval: it registers, sends alive data,
 * refreshes the day and week playlists, relays one serial command and sends logs, stats and
 * screenshots. Any exception ends only that pass.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using System.Xml;
using calderex.Screens;
using Newtonsoft.Json;

namespace calderex
{
    class Program
    {
        static void Main(string[] args)
        {
            // The folders must exist before anything reads or writes under API._FOLDER.
            // CreateDirectory does nothing for a folder that already exists, so a restart repeats
            // this step without effect.
            foreach (string folder in new string[] { "xmls", "temp", "content", "content/log", "log", "stats" })
            {
                Directory.CreateDirectory(API._FOLDER + folder);
            }

            XmlDocument core = new XmlDocument();
            // core.xml must hold /core/config/id, api_url and api_ver, plus the url attribute of
            // /core/server. A missing node or a non-numeric id throws here, before either loop
            // starts.
            core.Load(API._FOLDER + "core.xml");
            API api = new API(int.Parse(core.SelectSingleNode("/core/config/id").InnerText),
                core.SelectSingleNode("/core/config/api_url").InnerText,
                core.SelectSingleNode("/core/config/api_ver").InnerText,
                core.SelectSingleNode("/core/server/@url").Value);
            galnonorSystem._ID = api.plv_id;
            api.loadApps();

            galnonor player = new galnonor(API.WP);
            // Maps DayOfWeek (Sunday is 0) to 1 for Monday through 7 for Sunday. Monday gives
            // (6+1)%7+1 = 1 and Sunday gives (6+0)%7+1 = 7. The day's playlist file is named by
            // that number.
            int dia = ((6 + (int)DateTime.Now.DayOfWeek) % 7) + 1;
            if (File.Exists(API._DATOS_FOLDER + dia + ".xml"))
            {
                // When today's file exists, its version (_act) becomes current_timestamp. That
                // lets alive compare it with the server's version instead of asking for a playlist
                // already held.
                player._loadXML();
                api.current_timestamp = player._act;
            }

            ScreenManager manager = new ScreenManager();
            manager.start_manager();

            // Downloads run on their own thread so a long transfer does not hold up the alive
            // loop. descarga fetches one item per call, and only a non-empty result is reported.
            Thread downloads = new Thread(() =>
            {
                while (true)
                {
                    Hashtable content = player.descarga(galnonorSystem._FILESERVER);
                    if (content != null && content.Count > 0)
                    {
                        api.downloaded(content);
                        api.notify_library(player.videosSorted);
                    }
                    Thread.Sleep(API.download_interval);
                }
            });
            downloads.IsBackground = true;
            downloads.Start();

            HwInfo hw = new HwInfo();
            while (true)
            {
                try
                {
                    if (!api.registered)
                    {
                        api.register();
                    }
                    api.add_alive_info("devices", manager.ToString());
                    api.add_alive_info("cpu", hw.CpuUsage);
                    api.add_alive_info("ram", hw.AvailableRAM);
                    api.alive(galnonor.horario.getstatus());

                    // The playlist is reloaded only when an update is due and the download
                    // returned something. Then the version is recorded, player.mode is rewritten
                    // and content files not in the playlist are deleted.
                    if (api.must_update() && api.download_playlist() != null)
                    {
                        player._loadXML();
                        api.current_timestamp = player._act;
                        galnonor.SetPlayerMode();
                        player.limpiaVideos();
                    }
                    if (api.must_update_week())
                    {
                        api.download_playlist_week();
                    }
                    galnonor.pactual = (int)player.getPlaylist();
                    // int.Parse throws if vactual is empty or not a number. The catch below logs
                    // it and skips the rest of the pass.
                    api.set_status(galnonor.horario.getstatus(), int.Parse(galnonor.vactual));

                    string command = api.get_serial_command();
                    if (!String.IsNullOrEmpty(command))
                    {
                        DeviceCommand cmd = JsonConvert.DeserializeObject<DeviceCommand>(command);
                        manager.sendFreeCommand(cmd);
                        api.set_serial_command(cmd.output, cmd.id);
                    }

                    api.send_errors();
                    api.send_232_log();
                    // packStats must come before the sends: it joins the .json stats into one
                    // .pack. A failed send keeps the pack as .bad, and sendJSONStats(true) resends
                    // it.
                    api.packStats();
                    api.sendJSONStats(false);
                    api.sendJSONStats(true);
                    if (API.send_screenshot)
                    {
                        api.upload_screen();
                    }
                    if (api.management() == 1)
                    {
                        api.upgrade();
                    }
                }
                catch (Exception e)
                {
                    GalnonorLog.write("main loop: " + e.Message);
                }
                // The sleep runs after every pass, failing ones included. A server that keeps
                // failing is therefore retried at the alive interval, not in a tight loop.
                Thread.Sleep(API.alive_interval);
            }
        }
    }
}
