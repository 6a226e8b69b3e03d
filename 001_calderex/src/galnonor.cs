/*
 * Keeps a media player's content catalogue in step with the day's XML file and with the file
 * server. _loadXML reads xmls\N.xml for the current weekday and rebuilds the videos, attachments,
 * playlists, screen settings, schedule exceptions and TDT programmes, then orders the videos for
 * download; getPlaylist later picks the active playlist from the loaded array. descarga is meant
 * to be called over and over: it walks attachments and then sorted videos from the static
 * downOrder cursor and hands one file at a time to download(), which resumes into the temp folder,
 * checks the hash and moves the file into content. Much of the state is static (player mode,
 * schedule, screen exceptions, the current download), so every instance shares it, and most
 * failures are logged and written as JSON error files through save_error instead of being thrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Data;
using calderex.Screens;
using System.IO;
using calderex.Utils;
using System.Xml;
using System.Windows.Forms;

namespace calderex
{
    /// <summary>
    /// Instances hold the per-load catalogue (videos, attachments, playlists), while the download
    /// cursor, player mode, schedule and exception lists are static, so a load or download through
    /// one instance changes what every other instance sees.
    /// </summary>
    public  class galnonor {

    protected bool loadedDS;
        
        public static  source status_source = source.file;

        public static DateTime time_disconnected = DateTime.UtcNow;
        public static DateTime time_disconnected_old = DateTime.UtcNow;

        /// <summary>
        /// Directory of the running assembly with a trailing backslash, for example
        /// "C:\app\calderex.exe" gives "C:\app\"; every content, temp, xmls and log path below is
        /// built by appending to it.
        /// </summary>
        public static string _FOLDER = System.Reflection.Assembly.GetExecutingAssembly().Location.Substring(0, System.Reflection.Assembly.GetExecutingAssembly().Location.LastIndexOf(System.IO.Path.DirectorySeparatorChar)) + "\\";

        public static string vactual = "0";
        public static int pactual = -1;
        
        public static int orden = -1;

        public static long id_proyecto = 0;

        public long _act;

        /// <summary>
        /// Keyed by the video id read from the XML; _loadXML clears and refills it, limpiaVideos
        /// uses it to decide which files to keep, and checkDownload tests the current download
        /// against its keys.
        /// </summary>
        public SortedList<int, Video> videos = new SortedList<int, Video>();
        /// <summary>
        /// Keyed by attachment id across all files, so two files naming the same attachment id make
        /// the second Add throw inside that file's try block.
        /// </summary>
        public SortedList<int, Adjunto> adjuntos = new SortedList<int, Adjunto>();
        public SortedList<int, Plantilla> plantillas = new SortedList<int, Plantilla>();

         /// <summary>
         /// The keys are the Video objects themselves, so the order comes from Video's own
         /// comparison; descarga reads this list by position through Keys[i], and a video that
         /// compares equal to one already present makes Add throw in sortVideos.
         /// </summary>
         public SortedList<Video, string> videosSorted = new SortedList<Video, String>();
        /// <summary>
        /// Replaced as a whole by _loadXML on every successful reach of the playlist section;
        /// getPlaylist only scans this array.
        /// </summary>
        protected playlist[] playlists = new playlist[0];

        /// <summary>
        /// Static, so the constructor's reset to 30 affects every instance; _loadXML only ever
        /// raises it to the longest file duration. Example: durations 12, 45 and 20 leave 45, while
        /// durations all below 30 leave it at 30.
        /// </summary>
        protected static int maxDuration = 30;

        
        /// <summary>
        /// Player mode and screensaver time, filled from the config node by _loadXML; time is only
        /// assigned when the mode is 1, and SetPlayerMode writes both to disk.
        /// </summary>
        public static playerMode type = playerMode.Normal;
        public static int time = 0;

        /// <summary>
        /// Proxy handed to the constructor and used by the xdownload, xdownload2 and
        /// download(filename, servername) helpers; DownloadFile and the parameterless download()
        /// use API.WP instead.
        /// </summary>
        protected System.Net.WebProxy _AWP;

        /// <summary>
        /// Rebuilds videosSorted from videos each time; the try wraps the whole loop, so the first
        /// failing Add stops it and leaves only the videos added before it in the sorted list.
        /// </summary>
        private void sortVideos() {

            videosSorted.Clear();
           
            try
            {
                foreach (Video v in videos.Values) {
                    videosSorted.Add(v, v.getFilename());
                }
            }
            catch (Exception e)
            {
                GalnonorLog.write("exception sorting videos -" + e.Message);
            }
        }

        /// <summary>
        /// Deletes every file directly in the content folder whose name is not the filename of a
        /// loaded video or attachment, so it should run only after a successful _loadXML or it
        /// would remove files still in use.
        /// </summary>
        public void limpiaVideos() {
            
            try
            {
                ArrayList files = new ArrayList();
                foreach (Video f in videos.Values)
                {
                    files.Add(f.getFilename());
                }
                foreach (Adjunto f in adjuntos.Values)
                {
                    files.Add(f.getFilename());
                }

                // GetFiles lists only the top level, so files under content\plantillas are never
                // touched; each match is an exact, case-sensitive string comparison of fi.Name
                // against the stored filenames.
                DirectoryInfo di = new DirectoryInfo(_FOLDER + "content");
                FileInfo[] rgFiles = di.GetFiles();
                foreach (FileInfo fi in rgFiles)
                {
                    if(!files.Contains(fi.Name)) {
                        // Each delete has its own try, so a locked file is logged and skipped
                        // while the remaining files are still checked.
                        try
                        {
                            fi.Delete();
                        }
                        catch (Exception e)
                        {
                            GalnonorLog.write("Deleting file error: " + e.Message);
                        }
                    }
                    
                }
            }
            catch (Exception e)
            {
                GalnonorLog.write(e.Message,e.TargetSite.ToString());
            }
        }

        /// <summary>
        /// Delegates to each attachment's own cleanOutOfDate; videos are not visited here.
        /// </summary>
        public void cleanOutOfDateVideos() {
            foreach (Adjunto a in adjuntos.Values) {
                a.cleanOutOfDate();
            }
        }

        /// <summary>
        /// Returns the id of the playlist that should be playing now, or 0 when none qualifies.
        /// Today's candidates must be enabled for today's day number, have a start date not after
        /// now, and a start minute already passed; among several, the one with the latest start
        /// minute wins. Only start date and start minute are compared, not the end values.
        /// </summary>
        public long getPlaylist() {
            long playlistActual = 0;
            ArrayList candidatos = new ArrayList();
            playlist play;
            int hoy=galnonorSystem.Utils.getDay();
            foreach (playlist p in playlists)
            {
                if ((p.day(hoy))&&(p.fechaInicio() <= DateTime.Now))
                {
                    // Minutes since midnight: at 14:30 the right side is 870, so a playlist
                    // starting at minute 870 or later is not yet a candidate because the test is
                    // strict.
                    if (p.horaInicio() < (DateTime.Now.Minute + DateTime.Now.Hour*60))
                    {
                        candidatos.Add(p);
                    }
                }
            }
            if (candidatos.Count == 1)
            {
                return ((playlist)candidatos[0]).getIdPlaylist();
            }
            else if(candidatos.Count>1)
            {
                play = (playlist)candidatos[0];
                foreach (playlist p in candidatos)
                {
                    // Strict comparison, so when two candidates share the latest start minute the
                    // one earlier in the playlists array is kept.
                    if (p.horaInicio() > play.horaInicio())
                    {
                        play = p;
                    }
                }
                return play.getIdPlaylist();
            }
        

            // Fallback when nothing has started today: steps back one day at a time for up to six
            // days and takes the latest-starting playlist enabled on that day; candidatos is still
            // empty at each step because any match returns at once.
            if (candidatos.Count == 0)
            {
                for (int i = 1; i < 7; i++)
                {
                    // Wraps the day number backwards inside 0 to 6, for example 0 becomes 6 and 3
                    // becomes 2.
                    hoy = (hoy - 1 + 7) % 7;
                    foreach (playlist p in playlists)
                    {
                        if (p.day(hoy))
                        {
                            // For a past day the start date is compared with now minus i days and
                            // the start minute is not checked, since that day's whole schedule has
                            // already gone by.
                            if (p.fechaInicio() <= DateTime.Now.AddDays(-i))
                            {
                                candidatos.Add(p);
                            }
                        }
                    }
                    if (candidatos.Count == 1)
                    {
                        return ((playlist)candidatos[0]).getIdPlaylist();
                    }
                    else if (candidatos.Count > 1)
                    {
                        play = (playlist)candidatos[0];
                        foreach (playlist p in candidatos)
                        {
                            if (p.horaInicio() > play.horaInicio())
                            {
                                play = p;
                            }
                        }
                        return play.getIdPlaylist();
                    }
                }
            }

            return playlistActual;
        }

        /// <summary>
        /// Builds an empty catalogue; nothing is read from disk until _loadXML is called, and the
        /// proxy is kept for the download helpers.
        /// </summary>
        public galnonor(System.Net.WebProxy WP) {
            try
            {
                loadedDS = false;
                this._AWP = WP;
                _act = 2;
                // maxDuration is static, so constructing a second instance also lowers the value
                // seen by the first back to 30.
                maxDuration = 30;
                GalnonorLog.write("Creando galnonor sin Dataset");
            }
            catch (Exception ec)
            {
                GalnonorLog.write(ec.Message, ec.TargetSite.ToString());
            }
        }
        /// <summary>
        /// Player-wide schedule shared by all instances; loadSch, addSchEx and the schedule node in
        /// _loadXML all change this one object.
        /// </summary>
        public static Schedule horario = new Schedule();

        public static int cam = 0;

        /// <summary>
        /// Maps a weekday to a lowercase Spanish day name; the default branch returns the same
        /// value as Sunday.
        /// </summary>
        private static string dia(DayOfWeek dw)
        {
            switch (dw)
            {
                case DayOfWeek.Monday:
                    return "lunes";
                case DayOfWeek.Tuesday:
                    return "martes";
                case DayOfWeek.Wednesday:
                    return "miercoles";
                case DayOfWeek.Thursday:
                    return "jueves";
                case DayOfWeek.Friday:
                    return "viernes";
                case DayOfWeek.Saturday:
                    return "sabados";
                case DayOfWeek.Sunday:
                    return "domingos";
                default:
                    return "domingos";
            }
        }

        /// <summary>
        /// Replaces the shared schedule with the given schedule text, which is handed unchanged to
        /// changeSchedule.
        /// </summary>
        public static void loadSch(string sch)
        {
            horario.changeSchedule(sch);
        }

        /// <summary>
        /// Adds one exception to the shared schedule.
        /// </summary>
        public static void addSchEx(ScheduleException schEx) {
            horario.addException(schEx);
        }
        /// <summary>
        /// Overwrites player.mode with two lines, the numeric mode and then the time; a write
        /// failure is only logged, so the file may keep its earlier content.
        /// </summary>
        public static void SetPlayerMode() {
            try
            {
                StreamWriter sw = new StreamWriter(_FOLDER+"player.mode",false);
                sw.WriteLine((int)type);
                sw.WriteLine(time);
                sw.Close();
                sw.Dispose();
            }
            catch (Exception e)
            {
                GalnonorLog.write(e.Message);
            }
        }

        
        /// <summary>
        /// Loads the XML for today and rebuilds the catalogue section by section. Config, screen
        /// exceptions, screens, TDT and each file node have their own try blocks, so a bad entry
        /// there is reported and the load goes on; a failure in the file load, the root attribute
        /// or the playlist section ends the load and returns false.
        /// </summary>
        public bool _loadXML()
        {
            try
            {//load
                XmlDocument doc;
                // Turns DayOfWeek (Sunday 0 to Saturday 6) into 1 for Monday through 7 for Sunday:
                // Monday gives (6+1)%7+1 = 1 and Sunday gives (6+0)%7+1 = 7.
                int dia = ((6 + (int)DateTime.Now.DayOfWeek) % 7) + 1;
                doc = new XmlDocument();
                // Loading happens before any list is cleared, so a missing or broken file returns
                // false with the previous catalogue intact.
                doc.Load(_FOLDER + "xmls\\" + dia + ".xml");

                videos.Clear();
                adjuntos.Clear();
                videosSorted.Clear();
                // Takes the first attribute of the document's second child node; a document
                // without that node or attribute throws here and the whole load returns false
                // after the lists were cleared.
                _act = Int64.Parse(doc.ChildNodes[1].Attributes[0].Value);
                foreach (System.Xml.XmlNode x in doc.SelectNodes("//config"))
                {
                    // Defaults used when the attributes are missing or not numbers; if mode parses
                    // and time fails, the parsed mode is kept and time stays 60.
                    int mode = 0;
                    int time = 60;
                    //player mode!!!
                    try
                    {
                        mode = int.Parse(x.Attributes["mode"].Value);
                        time = int.Parse(x.Attributes["time"].Value);
                        
                    }
                    catch (Exception e)
                    {
                        string mess = e.Message;
                        // Backslashes are escaped before quotes so that the backslashes added for
                        // quotes are not doubled again, keeping the message a valid JSON string.
                        mess = mess.Replace("\\", "\\\\");
                        mess = mess.Replace("\"", "\\\"");
                        save_error(6, 1, "{ \"message\": \"Player mode error : " + mess + " \"}");
                        GalnonorLog.write("Error al cargar el modo de Player: " + e.Message, "api");
                    }
                    // Any mode other than 1 falls back to Normal, and the stored screensaver time
                    // is left as it was.
                    switch (mode) {
                        case 0: type = playerMode.Normal;
                            break;
                        case 1: type = playerMode.Screensaver;
                            // Qualified with the class name because the local time declared above
                            // hides the static field.
                            galnonor.time = time;
                            break;
                        default:type = playerMode.Normal;
                            break;
                    }

                    try
                    {
                        for (int i = 0; i < x.ChildNodes.Count; i++)
                        {
                            if (x.ChildNodes.Item(i).Name == "schedule")
                            {
                                XmlAttributeCollection m = x.ChildNodes.Item(i).Attributes;
                                // Each schedule child replaces the shared schedule; halt is true
                                // only for the exact value "1" and delay defaults to 0 when
                                // absent.
                                horario.changeSchedule(m["schedule"].Value);
                                if (m.GetNamedItem("halt") != null) {
                                    horario.halt = (m.GetNamedItem("halt").Value == "1");
                                }
                                else
                                {
                                    horario.halt = false;
                                }

                                if (m.GetNamedItem("delay") != null)
                                {
                                    horario.delay = int.Parse(m.GetNamedItem("delay").Value);
                                }
                                else {
                                    horario.delay = 0;
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        string mess = e.Message;
                        mess = mess.Replace("\\", "\\\\");
                        mess = mess.Replace("\"", "\\\"");
                        save_error(6, 1, "{ \"message\": \"Player schedule error : " + mess + " \"}");
                        GalnonorLog.write("Error al cargar el horario del player: " + e.Message, "api");
                    }
                }
                GalnonorLog.write("Cargando Screens.");

                // Cleared before refilling so that exceptions dropped from the XML disappear;
                // screens below look their exceptions up in this list by id.
                exList.Clear();
                foreach (XmlNode n in doc.SelectNodes("//screen_exceptions/*"))
                {
                    try
                    {
                        int ID = int.Parse(n.Attributes["id"].Value);
                        double ddate = double.Parse(n.Attributes["day"].Value);
                        string sch = n.Attributes["schedule"].Value;
                        switch (n.Attributes["type"].Value)
                        {
                            case "0":
                                // SortedList.Add throws on a repeated id, so a duplicate exception
                                // entry is reported and skipped while the loop continues.
                                exList.Add(ID, new SpecialTvException(ID, ddate, sch));
                                break;
                            case "1":
                                exList.Add(ID, new LikeDayTvException(ID, ddate, int.Parse (sch)));
                                break;
                            case "2":
                                exList.Add(ID, new OffTvException(ID, ddate));
                                break;
                            // Unknown type values are skipped without any report.
                            default:
                                break;
                        }

                    }
                    catch (Exception e)
                    {
                        string mess = e.Message;
                        mess = mess.Replace("\\", "\\\\");
                        mess = mess.Replace("\"", "\\\"");
                        save_error(6, 1, "{ \"message\": \"Screen Exception format error : " + mess + " \"}");
                        GalnonorLog.write("Error en una de las excepciones, sigue el loop : " + e.Message, "rs232");
                    }

                }

                // Mirar pantallas a agregar o quitar Pantallas
                
                List<int> idsa = new List<int>();
                // One try covers all screens, so the first bad screen attribute or unknown
                // exception id stops the remaining screens from being updated.
                try
                {
                    foreach (XmlNode n in doc.SelectNodes("//screen"))
                    {
                        idsa.Add(int.Parse(n.Attributes["id"].Value));
                    }
                    //Eliminar si no tiene
                    foreach (int son in ScreenManager.screens.Keys)
                    {
                        if (!idsa.Contains(son))
                        {
                            // Screens whose id is no longer in the XML are removed from the shared
                            // screen manager.
                            ScreenManager.screens.Remove(son);
                        }
                    }
                    //Agregar si no las tiene
                    foreach (int fatherID in idsa)
                    {
                        if (!ScreenManager.screens.ContainsKey(fatherID))
                        {
                            // New screen ids get a fresh tvScreen, which the next loop fills in.
                            ScreenManager.screens.Add(fatherID, new tvScreen(fatherID));
                        }
                    }
                    //Añadir        fatherID  screens
                    foreach (XmlNode fatherNode in doc.SelectNodes("//screen"))
                    {
                        int fatherID = int.Parse(fatherNode.Attributes["id"].Value);
                        int remoteID = int.Parse(fatherNode.Attributes["remote_id"].Value);
                        string port = fatherNode.Attributes["port"].Value;
                        int modell = int.Parse(fatherNode.Attributes["model"].Value);
                        string sch = fatherNode.Attributes["schedule"].Value;
                        ScreenManager.screens[fatherID].port = port;
                        // Each load gives every listed screen a new Schedule built from its own
                        // schedule attribute.
                        ScreenManager.screens[fatherID].schedule = new Schedule (sch);
                        ScreenManager.screens[fatherID].remoteID = remoteID;
                        ScreenManager.screens[fatherID].brand = modell;

                        foreach (XmlNode n in fatherNode) {
                            
                            Console.WriteLine(n.Attributes[0].Value);
                            // Every child of a screen carries an exception id as its first
                            // attribute; an id not in exList throws KeyNotFoundException and ends
                            // the screen section.
                            ScreenManager.screens[fatherID].addException(exList[int.Parse(n.Attributes[0].Value)]);

                        }
                    }
                }
                catch (Exception e)
                {
                    string mess = e.Message;
                    mess = mess.Replace("\\", "\\\\");
                    mess = mess.Replace("\"", "\\\"");
                    save_error(6, 1, "{ \"message\": \"Screen XML load error : " + mess + " \"}");
                    GalnonorLog.write("Error al cargar las pantallas: " + e.Message, "api");
                }

                // Programmes are cleared first so that the loop below holds only what this XML
                // lists.
                tdt.clean();

                try
                {

                    // One try covers every TDT programme, so a bad attribute drops that one and
                    // all after it.
                    foreach (XmlNode n in doc.SelectNodes("//tdt_schedule"))
                    {
                        int frequency = int.Parse(n.Attributes["frequency"].Value);
                        int sid = int.Parse(n.Attributes["sid"].Value);
                        int duration = int.Parse(n.Attributes["duration"].Value);
                        long start = long.Parse(n.Attributes["start"].Value);
                        tdt.addTVProgram(frequency, sid, duration, start);
                    }

                }
                catch (Exception e)
                        {
                            string mess = e.Message;
                            mess = mess.Replace("\\", "\\\\");
                            mess = mess.Replace("\"", "\\\"");
                            save_error(6, 1, "{ \"message\": \"XML tdt error: " + mess + " \"}");
                            GalnonorLog.write("Error al cargar XML la info de TDT " + e.Message, "api");
                        }
                foreach (System.Xml.XmlNode n in doc.SelectNodes("//files"))
                {


                    // Each file node has its own try, so one malformed file is reported and
                    // skipped while the rest load.
                    try
                    {
                        int idvideo = int.Parse(n.Attributes["id"].Value);
                        string filename = n.Attributes["filename"].Value;
                        string hashV = n.Attributes["hash"].Value;
                        bool attachments = n.Attributes["attachments"].Value.Equals("1");
                        int duration = int.Parse(n.Attributes["duration"].Value);
                        int size=int.Parse(n.Attributes["size"].Value);
                        // The maximum is raised before the video is built, so a file that fails
                        // later in this block still counts towards it.
                        if (duration > maxDuration) {
                            maxDuration = duration;
                        }
                        Video vid = new Video(idvideo, filename, hashV, attachments);
                        if (n.Attributes.GetNamedItem("tstamp") != null)
                        {
                            vid.setUpdated(Int64.Parse(n.Attributes["tstamp"].Value));
                        }
                        vid.setSize(size);
                        // Attachments are read only when the video reports that it has them.
                        if (vid.tieneXML())
                        {
                            foreach (System.Xml.XmlNode nod in n.SelectNodes("attachment"))
                            {
                                Console.WriteLine(nod.Name + " = " + nod.Value);
                                Adjunto a = new Adjunto(nod.Attributes["filename"].Value, int.Parse(nod.Attributes["update_interval"].Value), int.Parse(nod.Attributes["type"].Value), nod.Attributes["url"].Value);
                                a.setID(int.Parse(nod.Attributes["id"].Value));
                                if (nod.Attributes.GetNamedItem("tstamp") != null)
                                {
                                    a.setUpdated(Int64.Parse(nod.Attributes["tstamp"].Value));
                                }
                                vid.addAdjunto(a);
                                // The attachment is linked to the video before this Add, so on a
                                // duplicate id it stays on the video but the exception skips
                                // videos.Add for the whole file.
                                adjuntos.Add(int.Parse(nod.Attributes["id"].Value), a);
                            }
                        }
                        
                        // Added last, so any failure above leaves the video out of the catalogue
                        // entirely.
                        videos.Add(vid.getIdVideo(), vid);
                       
                    }
                    catch (Exception e)
                    {
                        string mess = e.Message;
                        mess = mess.Replace("\\", "\\\\");
                        mess = mess.Replace("\"", "\\\"");
                        save_error(6, 1, "{ \"message\": \"Loading XML Archive error : " + mess + " \"}");
                        GalnonorLog.write("Loading XML Archive error: " + e.Message, "api");
                    }
                }

                XmlNodeList nodes = doc.SelectNodes("//playlist");
                // The old array is replaced before filling; a missing or malformed attribute jumps
                // to the outer catch, leaving later slots null and skipping sortVideos.
                playlists = new playlist[nodes.Count];
                for (int i = 0; i < nodes.Count; i++)
                {
                    XmlAttributeCollection p = nodes[i].Attributes;
                    // The seven day flags come from attributes l, m, x, j, v, s and d, each true
                    // only for "1"; dini and dfin are parsed with the invariant culture so the
                    // result does not depend on the machine's locale.
                    playlists[i] = new playlist(p["id"].Value, int.Parse(p["total"].Value),
                        p["l"].Value == "1", p["m"].Value == "1", p["x"].Value == "1", p["j"].Value == "1",
                        p["v"].Value == "1", p["s"].Value == "1", p["d"].Value == "1",
                        DateTime.Parse(p["dini"].Value, System.Globalization.CultureInfo.InvariantCulture),
                        DateTime.Parse(p["dfin"].Value, System.Globalization.CultureInfo.InvariantCulture),
                        int.Parse(p["hini"].Value), int.Parse(p["hfin"].Value), int.Parse(p["maxduracion"].Value));
                }

                //orden videos
                sortVideos();

            }//load complete
            
            catch (Exception e)
            {
                // Any failure not caught by an inner block ends the load here, with videos and
                // attachments already cleared and possibly half refilled.
                string mess = e.Message;
                mess = mess.Replace("\\", "\\\\");
                mess = mess.Replace("\"", "\\\"");
                save_error(6, 1, "{ \"message\": \"" + mess + " \"}");
                
                GalnonorLog.write(e.Message, "api"); 
                return false;
            }
            return true;
        }

        /// <summary>
        /// The dataset argument is not used; this only forwards to _loadXML.
        /// </summary>
        public bool xloadXML(System.Data.DataSet ds)
        {

            return _loadXML();
        }

        /// <summary>
        /// Download state is static, so only one download can be tracked at a time across all
        /// instances.
        /// </summary>
        public static long download_start = 0;

        public static Content downFile = null;
        public static int downOrder = 0;
        public static bool downloading = false;
        public static int ProgressPercentage = -1;
        public static System.Net.WebClient webcGalnonor = null;

        /// <summary>
        /// Stores the latest WebClient progress in the shared ProgressPercentage.
        /// </summary>
        private void downloadChanged(object sender, System.Net.DownloadProgressChangedEventArgs e)
        {
            ProgressPercentage = e.ProgressPercentage;
        }

        /// <summary>
        /// Completion handler for an asynchronous download: a file passing its hash test is copied
        /// from temp to content and the temp copy removed; a failing file stays in temp.
        /// </summary>
        protected void endDownload(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            try
            {
              
                if (downFile != null)
                {
                    GalnonorLog.write(System.DateTime.Now.ToString() + " - Fin de Descarga : " + downFile.getFilename(), "download");
                   
                    if (downFile.testHash())
                    {
                        GalnonorLog.write(System.DateTime.Now.ToString() + " - Pasa el test de hash", "download");
                        System.IO.File.Copy(_FOLDER + "temp\\" + Path.GetFileName(downFile.getFilename()),_FOLDER+"content\\"+Path.GetFileName(downFile.getFilename()),true);
                        System.IO.File.Delete(_FOLDER + "temp\\" + Path.GetFileName(downFile.getFilename()));
                        downFile.setDescargado(true);
                        downFile.downloaded();
                    }
                    else
                    {
                        GalnonorLog.write(System.DateTime.Now.ToString() + " - Falla el test de hash", "download");
                    }
                    
                }
            }
            catch (Exception ex)
            {
                GalnonorLog.write(System.DateTime.Now.ToString()+" - "+ex.TargetSite.ToString()+": "+ex.Message);
            }
            // Cleared whatever the outcome, so the next download can start and checkDownload sees
            // no current file.
            downFile = null;
            downloading = false;
            if (webcGalnonor != null)
            {
                webcGalnonor.Dispose();
            }
            webcGalnonor=null;

        }     

        /// <summary>
        /// Fetches a template file for a project from the configured file server into temp and
        /// moves it to content\plantillas\&lt;template id&gt;\, returning false on any failure. The
        /// id_proyecto parameter hides the static field of the same name, so the URL uses the
        /// argument.
        /// </summary>
        protected bool xdownload(string filename,string id_plantilla,string id_proyecto )
        {
            
            // The URL-encoded name is used both in the request path and as the local file name in
            // temp and content.
            string f = galnonorSystem.Utils.urlencode(filename);
            
            System.Net.WebClient w=null;
            try
            {
               
                w = new System.Net.WebClient();
                w.Proxy = _AWP;
                
                GalnonorLog.write(System.DateTime.Now.ToString() + " - Descargando : " + galnonorSystem.Utils.urlencode(filename),"download");
                // The plv and random id query values are added to every request; the random value
                // changes for each call.
                w.DownloadFile("http://" + galnonorSystem._FILESERVER + "/videos/plantillas/" + id_proyecto + "/" + id_plantilla + "/" + f + "?plv=" + galnonorSystem._NAME + "&id=" + galnonorSystem.Utils.ValorAleatorio(), _FOLDER + "temp\\" + f);
                
                GalnonorLog.write(System.DateTime.Now.ToString() + " - Fin de Descarga : http://" + galnonorSystem._FILESERVER + "/videos/plantillas/" + id_proyecto + "/" + id_plantilla + "/" + f + "?id=" + galnonorSystem.Utils.ValorAleatorio(), "download");
                // The target folder is created on demand; the copy overwrites an existing file
                // before the temp copy is deleted.
                System.IO.Directory.CreateDirectory(_FOLDER + "content\\plantillas\\" + id_plantilla + "\\");
                System.IO.File.Copy(_FOLDER + "temp\\" + f, _FOLDER + "content\\plantillas\\" + id_plantilla + "\\" + f, true);
                System.IO.File.Delete(_FOLDER + "temp\\" + f);
            }
            catch (Exception e)
            {
                GalnonorLog.write("ERROR al descargar " + galnonorSystem.Utils.urlencode(filename) + " : " + e.Message,"download");
                if (w!=null)
                {
                    w.Dispose();
                }
                
                return false;
            }
            
            if (w!=null)
            {
                w.Dispose();
            }
            return true;
            
        }


        /// <summary>
        /// Same as xdownload with three arguments except that an empty filename skips all work and
        /// still returns true.
        /// </summary>
        protected bool xdownload2(string filename,string id_plantilla,string id_proyecto )
        {
            
            string f = galnonorSystem.Utils.urlencode(filename);
            
            System.Net.WebClient w=null;
            try
            {
                if (filename != "") { 
                    w = new System.Net.WebClient();
                    w.Proxy = _AWP;
                    GalnonorLog.write(System.DateTime.Now.ToString() + " - Descargando : " + galnonorSystem.Utils.urlencode(filename),"download");
                    w.DownloadFile("http://" + galnonorSystem._FILESERVER + "/videos/plantillas/" + id_proyecto + "/" + id_plantilla + "/" + f + "?plv=" + galnonorSystem._NAME + "&id=" + galnonorSystem.Utils.ValorAleatorio(), _FOLDER + "temp\\" + f);
              
                    GalnonorLog.write(System.DateTime.Now.ToString() + " - Fin de Descarga : http://" + galnonorSystem._FILESERVER + "/videos/plantillas/" + id_proyecto + "/" + id_plantilla + "/" + f + "?id=" + galnonorSystem.Utils.ValorAleatorio(), "download");
                    System.IO.Directory.CreateDirectory(_FOLDER + "content\\plantillas\\" + id_plantilla + "\\");
                    System.IO.File.Copy(_FOLDER + "temp\\" + f, _FOLDER + "content\\plantillas\\" + id_plantilla + "\\" + f, true);
                    System.IO.File.Delete(_FOLDER + "temp\\" + f);
                }
               
            }
            catch (Exception e)
            {
                if (w!=null){
                    w.Dispose();
                }
                GalnonorLog.write(System.DateTime.Now.ToString() + " - ERROR al descargar " + galnonorSystem.Utils.urlencode(filename) + " : " + e.Message,"download");
                return false;
            }
            
            if (w!=null){
                w.Dispose();
            }
            return true;
            
        }

        /// <summary>
        /// Downloads an original file from the given server into temp only, using the plain file
        /// name part locally while the URL uses the encoded name; moving it is left to the caller.
        /// </summary>
        protected bool download(string filename, string servername)
        {            
            
            
            System.Net.WebClient w = null;
            try
            {
                w = new System.Net.WebClient();
                w.Proxy = _AWP;
                GalnonorLog.write(System.DateTime.Now.ToString() + " - Descargando : " + galnonorSystem.Utils.urlencode(filename),"download");
                w.DownloadFile("http://" + servername + "/videos/originales/" + galnonorSystem.Utils.urlencode(filename) + "?plv=" + galnonorSystem._NAME + "&id=" + galnonorSystem.Utils.ValorAleatorio(), _FOLDER + "temp\\" + Path.GetFileName(filename));
              
                GalnonorLog.write(System.DateTime.Now.ToString() + " - Fin de Descarga : " + galnonorSystem.Utils.urlencode(filename),"download");

            }
            catch (Exception e)
            {
                if (w!=null) { 
                    w.Dispose();
                    w = null;
                }
               
                GalnonorLog.write(System.DateTime.Now.ToString() + " - ERROR al descargar " + galnonorSystem.Utils.urlencode(filename) + " : " + e.Message, "download");
                return false;
            }
            
            if (w!=null){
                w.Dispose();
            }
            return true;
        }

        /// <summary>
        /// Downloads a template file only when it is not already in content\plantillas\&lt;template
        /// id&gt;\; an empty filename or an existing file returns true without any request.
        /// </summary>
        protected bool xdownload(string filename, string id_plantilla, string id_proyecto, string servername)
        {
            System.Net.WebClient w=null;
            string f = galnonorSystem.Utils.urlencode(filename);
            if (w != null)
            {
                w.Dispose();
            }
            try
            {
                if (filename != "") { 
                    // The existence check uses the URL-encoded name, matching how the file is
                    // saved below.
                    if (!(System.IO.File.Exists(_FOLDER + "content\\plantillas\\" + id_plantilla + "\\" + f)))
                    {
                        w = new System.Net.WebClient();
                        w.Proxy = _AWP;

                        GalnonorLog.write(System.DateTime.Now.ToString() + " - Descargando : " + f,"download");
                        w.DownloadFile("http://" + servername + "/videos/plantillas/" + id_proyecto + "/" + id_plantilla + "/" + f + "?plv=" + galnonorSystem._NAME + "&id=" + galnonorSystem.Utils.ValorAleatorio(), _FOLDER + "temp\\" + f);

                        GalnonorLog.write(System.DateTime.Now.ToString() + " - Fin de Descarga : http://" + servername + "/videos/plantillas/" + id_proyecto + "/" + id_plantilla + "/" + f + "?id=" + galnonorSystem.Utils.ValorAleatorio(),"download");

                        
                        System.IO.Directory.CreateDirectory(_FOLDER + "content\\plantillas\\" + id_plantilla + "\\");
                        System.IO.File.Copy(_FOLDER + "temp\\" + f, _FOLDER + "content\\plantillas\\" + id_plantilla + "\\" + f, true);
                        System.IO.File.Delete(_FOLDER + "temp\\" + f);
                        
                    }
                }
            }
            catch (Exception e)
            {
                if (w != null) { 
                    w.Dispose();
                    w = null;
                }
                GalnonorLog.write(System.DateTime.Now.ToString() + " - ERROR al descargar " + galnonorSystem.Utils.urlencode(filename) + " : " + e.Message, "download");
                return false;
            }
            
            if (w != null)
            {
                w.Dispose();
            }
            return true;
        }

        /// <summary>
        /// Like the four-argument xdownload but without the existence check, so it always downloads
        /// and overwrites a file that is already in place.
        /// </summary>
        protected bool xdownload2(string filename,string id_plantilla,string id_proyecto, string servername )
        {
            System.Net.WebClient w=null;
            
            string f = galnonorSystem.Utils.urlencode(filename);
            try
            {
                if (filename != "") { 
                    
                    w = new System.Net.WebClient();
                    w.Proxy = _AWP;
                    GalnonorLog.write(System.DateTime.Now.ToString() + " - Descargando : "+f,"download");
                    w.DownloadFile("http://" + servername + "/videos/plantillas/" + id_proyecto + "/" + id_plantilla + "/" + f + "?plv=" + galnonorSystem._NAME + "&id=" + galnonorSystem.Utils.ValorAleatorio(), _FOLDER + "temp\\" + f);
                    GalnonorLog.write(System.DateTime.Now.ToString() + " - Fin de Descarga : http://" + servername + "/videos/plantillas/" + id_proyecto + "/" + id_plantilla + "/" + f + "?id=" + galnonorSystem.Utils.ValorAleatorio(),"download");
                        System.IO.Directory.CreateDirectory(_FOLDER + "content\\plantillas\\" + id_plantilla + "\\");
                        System.IO.File.Copy(_FOLDER + "temp\\" + f, _FOLDER + "content\\plantillas\\" + id_plantilla + "\\" + f, true);
                        System.IO.File.Delete(_FOLDER + "temp\\" + f);
                       
                    
                }
            }
            catch (Exception e)
            {
                if (w!=null){
                    w.Dispose();
                }
                GalnonorLog.write(System.DateTime.Now.ToString() + " - ERROR al descargar " + galnonorSystem.Utils.urlencode(filename) + " : " + e.Message,"download");
                return false;
            }
            
            if (w != null)
            {
                w.Dispose();
            }
            return true;
            
        }

        /// <summary>
        /// Streams a URL into a local file and returns the file's total length afterwards. When the
        /// local file already exists, a Range request asks only for the missing bytes and they are
        /// appended.
        /// </summary>
        public int DownloadFile(string remoteFilename,string localFilename)
        {
            // Function will return the number of bytes processed
            // to the caller. Initialize to 0 here.
            int bytesProcessed = 0;

            // Assign values to these objects here so that they can
            // be referenced in the finally block
            Stream remoteStream = null;
            Stream localStream = null;
            WebResponse response = null;
            int fileSize = 0;
            // Use a try/catch/finally block as both the WebRequest and Stream
            // classes throw exceptions upon error
            try
            {
                // Create a request for the specified remote file name
                HttpWebRequest request =
                    (HttpWebRequest)WebRequest.Create(remoteFilename);
                if (request != null)
                {

                    request.UserAgent = "Mozilla/5.0 GalnoNor/" + galnonorSystem._VER;
                    request.Referer = "player-" + galnonorSystem._ID;
                    
                    request.Headers.Add("Cache-Control","no-cache");
                    request.Headers.Add("Pragma", "no-transform");

                    // Create the local file
                     FileInfo fInfo = new FileInfo(localFilename);
                     bool append = false;

                    if(fInfo.Exists) {
                        // Resume case: with 4000 bytes on disk the request asks from byte 4000 on;
                        // if 6000 more arrive the method returns 4000 + 6000 = 10000.
                        fileSize = (int)fInfo.Length;
                        append = true;
                        request.AddRange((int)fInfo.Length);
                    }

                    // Uses the API-wide proxy, not the one given to this instance.
                    request.Proxy = API.WP;
                    response = request.GetResponse();

                    if (response != null)
                    {
                        remoteStream = response.GetResponseStream();
                        if (append)
                        {
                            localStream = new FileStream(localFilename, FileMode.Append, FileAccess.Write);
                        }
                        else {
                            localStream = File.Create(localFilename);
                        }
                        
                        // Reads in 1 KB chunks until Read returns 0; the last Write of 0 bytes has
                        // no effect.
                        byte[] buffer = new byte[1024];
                        int bytesRead;

                        // Simple do/while loop to read from stream until
                        // no bytes are returned
                        do
                        {
                            // Read data (up to 1k) from the stream
                            bytesRead = remoteStream.Read(buffer, 0, buffer.Length);
                            
                            // Write the data to the local file
                            localStream.Write(buffer, 0, bytesRead);
                            
                            // Increment total bytes processed
                            bytesProcessed += bytesRead;
                        } while (bytesRead > 0);
                    }
                }
            }
            catch (Exception e)
            {
                 // Streams are closed here as well because the code after the catch does not run
                 // when it rethrows.
                 if (response != null)
                    response.Close();
                if (remoteStream != null)
                    remoteStream.Close();
                if (localStream != null)
                    localStream.Close();
                Console.WriteLine(e.Message);
                // The new exception carries only the message, not the original type or stack
                // trace.
                throw new Exception(e.Message);
                
            }

            // Close the response and streams objects here 
            // to make sure they're closed even if an exception
            // is thrown at some point
            if (response != null) response.Close();
            if (remoteStream != null) remoteStream.Close();
            if (localStream != null) localStream.Close();
            
            // Total bytes written to local file

            return fileSize + bytesProcessed;
        }

        public void cancelDowloads() {
        }

        /// <summary>
        /// If the file being downloaded belongs to a video id no longer in videos, cancelDowloads
        /// is called; attachment downloads are checked by their getIdVideo value in the same way.
        /// </summary>
        public void checkDownload() {
            try
            {
               
                if (downFile != null)
                {
                    if (!(videos.ContainsKey(downFile.getIdVideo())))
                    {
                                                
                       cancelDowloads();
                    }
                }
                
            }
            catch (Exception e) {
                GalnonorLog.write("ERROR checkdownl "+e.Message,"download");
            }
        }
        
        /// <summary>
        /// Downloads the current downFile into temp, resuming a partial file, and moves it into
        /// content when its size and hash match. Returns a table with content, content_id and type
        /// on success, an empty table when the file is not complete or fails the hash, and null
        /// when an exception occurs.
        /// </summary>
        protected Hashtable download() {
            Hashtable ret = new Hashtable();

            int _fileSize = 0;
            int lastDown = 0;
            try
            {
                
                Uri u = new Uri(downFile.getURL()+"?id="+galnonorSystem.Utils.ValorAleatorio());
                GalnonorLog.write(System.DateTime.Now.ToString() + " - Descargando " + downFile.getFilename() + " : " + u.ToString());

                    //FUNCIONA PARA SABER EL SIZE DEL ARCHIVO
                    WebRequest req = HttpWebRequest.Create(u.ToString());
                    req.Method = "HEAD";
                    using (WebResponse resp = req.GetResponse())
                    {
                        // A missing or non-numeric Content-Length leaves _fileSize at 0.
                        int.TryParse(resp.Headers.Get("Content-Length"), out _fileSize);
                    }

                    downloading = true;

                    webcGalnonor = new WebClient();
                    webcGalnonor.Proxy = API.WP;

                    ProgressPercentage = 0;

                    webcGalnonor.Headers.Add("Referer", "player-" + galnonorSystem._ID);
                    webcGalnonor.Headers.Add("user-agent", "Mozilla/5.0 GalnoNor/" + galnonorSystem._VER);
                    FileInfo fInfo = new FileInfo(_FOLDER + "temp\\" + Path.GetFileName(downFile.getFilename()));
                    
                    // A partial file left in temp by an earlier attempt counts as already
                    // downloaded bytes.
                    if (fInfo.Exists)
                    {
                        lastDown = (int)fInfo.Length;
                    }

                    // Only fetches when the server reports more bytes than are on disk; with an
                    // equal size nothing is requested.
                    if (_fileSize > lastDown)
                    {
                        lastDown = DownloadFile(u.ToString(), _FOLDER + "temp\\" + Path.GetFileName(downFile.getFilename()));
                    }

                    // Example: server 5000 bytes and temp 5000 bytes goes to the hash test; temp
                    // 3000 after a cut transfer goes to the stopped branch; temp 6000 goes to the
                    // last branch.
                    if (_fileSize == lastDown)
                    {
                        //Comprobar que este tl como deberia
                        if (downFile.testHash())
                        {
                            GalnonorLog.write(System.DateTime.Now.ToString() + " - Pasa el test de hash", "download");
                            System.IO.File.Copy(_FOLDER + "temp\\" + Path.GetFileName(downFile.getFilename()), _FOLDER + "content\\" + Path.GetFileName(downFile.getFilename()), true);
                            System.IO.File.Delete(_FOLDER + "temp\\" + Path.GetFileName(downFile.getFilename()));
                            downFile.setDescargado(true);
                            downFile.downloaded();

                            //crear el hashtable de descarga correctamente
                            ret.Add("content", downFile.getFilename());
                            ret.Add("content_id", "" + downFile.getIdVideo());
                            // The type is the second dot-separated segment of the runtime type
                            // name, for example "Video" from "calderex.Video". A type in a deeper
                            // namespace would give a different segment.
                            ret.Add("type", downFile.GetType().ToString().Split(new Char[] { '.' })[1]);
                        }
                        else
                        {

                            // A failed hash deletes the temp file so the next attempt starts from
                            // zero instead of appending to bad data.
                            String mess = "Hash test failed";
                            save_error(5, 1, "{ \"content_id\":\"" + downFile.getIdVideo() + "\", \"message\": \"" + mess + " \"}");        
                            GalnonorLog.write(System.DateTime.Now.ToString() + " - Falla el test de hash ","download");
                            System.IO.File.Delete(_FOLDER + "temp\\" + Path.GetFileName(downFile.getFilename()));
                        }
                    }else if (_fileSize > lastDown){
                        // The partial temp file is kept, so the next call resumes it through the
                        // Range request in DownloadFile.
                        String mess = "Dowload stopped";
                        save_error(5, 1, "{ \"content_id\":\"" + downFile.getIdVideo() + "\", \"message\": \"" + mess + " \"}");        
                        GalnonorLog.write(System.DateTime.Now.ToString() + " - Descarga cortada", "download");
                    }
                    else
                    {
                        // Reached when the local file is larger than the reported size, including
                        // an unknown size of 0 with data on disk; the temp file is removed so the
                        // next try starts fresh.
                        System.IO.File.Delete(_FOLDER + "temp\\" + Path.GetFileName(downFile.getFilename()));
                    }

                    GalnonorLog.write(System.DateTime.Now.ToString() + " - Fin de Descarga : " + downFile.getFilename(), "download");

                    // downFile and webcGalnonor are static and shared by every instance, so they
                    // are cleared here to leave no stale download for checkDownload or
                    // endDownload.
                    downFile = null;
                    downloading = false;
                    
                    if (webcGalnonor != null)
                    {
                        webcGalnonor.Dispose();
                        webcGalnonor = null;
                    }
                    
            }
            catch (Exception e)
            {
                GalnonorLog.write("ERROR al descargar " + galnonorSystem.Utils.urlencode(downFile.getFilename()) + " : " + e.Message, "download");

                String myid = "0";
                if (downFile != null)
                {
                    myid = "" + downFile.getIdVideo();
                }
                String mess = e.Message;
                mess = mess.Replace("\\", "\\\\");
                mess = mess.Replace("\"", "\\\"");

                // Error id 4 marks a download exception; the message is escaped the same way as in
                // _loadXML.
                save_error(4, 1, "{ \"content_id\":\"" + myid + "\"  ,\"message\": \"" + mess + " \"}");      
                
                downloading = false;
                downFile = null;
                if (webcGalnonor != null)
                {
                    webcGalnonor.Dispose();
                    webcGalnonor = null;
                }
                ret = null;
                
                
            }
            return ret;
          
        }

        /// <summary>
        /// Picks the next attachment or video that needs downloading, starting from the shared
        /// cursor, and downloads it. When nothing needs downloading, or on error, it waits 30
        /// seconds on the calling thread and returns null, so a caller looping on it does not spin.
        /// </summary>
        public Hashtable descarga(string servername)
        {
            
            // The resume point spans both lists: values below adjuntos.Count index attachments,
            // values from there on index videosSorted at downOrder - adjuntos.Count. Example: 3
            // attachments and 5 videos give 8 slots; downOrder 4 means the second video. The reset
            // fires once downOrder is past the last slot, so with 3 + 5 it restarts at 8.
            if (downOrder >= (videosSorted.Values.Count+adjuntos.Count)) {
                downOrder = 0;
            }
            try
            {
                for (int i = downOrder; i < adjuntos.Count; i++)
                {
                    // An attachment is fetched when inTime() is true or when its file is missing
                    // from content.
                    if (adjuntos.Values[i].inTime() || !System.IO.File.Exists(_FOLDER + "content\\" + adjuntos.Values[i].getFilename()))
                    {
                        
                        GalnonorLog.write(System.DateTime.Now.ToString() + " - Descargando Adjunto: " + adjuntos.Values[i].getFilename(), "download");
                        downFile = adjuntos.Values[i];
                        // The cursor moves past the chosen slot before downloading, so the next
                        // call goes on with the following entry whether this download succeeds or
                        // not.
                        downOrder = i + 1;
                        return download();
                    }else {
                        downOrder = i + 1;
                    }
                }
                for (int i = downOrder - adjuntos.Count; i < videosSorted.Values.Count; i++)
                {
                    
                    if (videosSorted.Keys[i].inTime() || !System.IO.File.Exists(_FOLDER + "content\\" + videosSorted.Keys[i].getFilename()))
                    {
                        downFile = videosSorted.Keys[i];
                        // Here downOrder always equals adjuntos.Count + i, so adding 1 points to
                        // the next video slot just as i + 1 does for attachments.
                        downOrder = downOrder + 1;
                        return download();
                    }else{
                        // Videos whose file is already present and not inTime() are marked as
                        // downloaded without any request.
                        videosSorted.Keys[i].setDescargado(true);
                        downOrder = downOrder + 1;
                    }

                }
            }
            catch (Exception e)
            {

                
                String myid = "0";
                if (downFile != null)
                {
                    myid = "" + downFile.getIdVideo();
                }
                String mess = e.Message;
                mess = mess.Replace("\\", "\\\\");
                mess = mess.Replace("\"", "\\\"");

                save_error(4, 1, "{ \"content_id\":\"" + myid + "\"  ,\"message\": \"" + mess + " \"}");      

                GalnonorLog.write(System.DateTime.Now.ToString() + " - Error en Descarga: ");
                GalnonorLog.write(e.Message);
                System.Threading.Thread.Sleep(30000);
                return null;
            }
            System.Threading.Thread.Sleep(30000);
            return null;
            
        }
        public static bool updating = false;



        /// <summary>
        /// Keyed by exception id and shared by all instances; _loadXML refills it and screens take
        /// their exceptions from it by id.
        /// </summary>
        public static SortedList<int, ScheduleException> exList = new SortedList<int, ScheduleException>();

        /// <summary>
        /// Shared TDT programme list, cleared and refilled by _loadXML.
        /// </summary>
        public static TDT tdt = new TDT();

    /// <summary>
    /// Writes one error as a JSON file in the log folder. errorJSONMSG is inserted without quotes,
    /// so it must already be a JSON value; this file uses 4 for download exceptions, 5 for hash or
    /// cut downloads and 6 for XML load errors.
    /// </summary>
    public void save_error(int errorID, int senderID, String errorJSONMSG) {
            try
            {
                long tstamp = Utils.GalnonorTime.getTimestamp();
                // Example result: { "senderID": "1" ,"tstamp": "<ts>", "errorID": "6",
                // "errorMessage":{ "message": "..." }}.
                String error = ("{ \"senderID\": \"" + senderID + "\" ,\"tstamp\": \"" + tstamp + "\", \"errorID\": \"" + errorID + "\", \"errorMessage\":" + errorJSONMSG + "}");
                // The file name is the timestamp plus the player id, so two errors with the same
                // timestamp overwrite each other.
                StreamWriter sw = new StreamWriter(_FOLDER + "log/" + tstamp + "_" + galnonorSystem._ID + ".error", false);
                sw.Write(error);
                sw.Flush();
                sw.Close();
                sw.Dispose();
            }
            catch (System.Exception e) {
                GalnonorLog.write("error al guardar el error calderex: " + e.Message, "api");
            }
    }

    /// <summary>
    /// Returns the shared maximum, at least 30 after construction and raised by each load to the
    /// longest file duration seen.
    /// </summary>
    public int getMaxDuration()
    {
            return maxDuration;
    }
    }
}
