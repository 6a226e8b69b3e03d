/*
 * Shuts down a set of running programs found by process name, deletes three program files from the
 * folder holding this executable, and then starts manager.exe from that folder. Main runs every
 * step inside one try block, so the first exception skips all steps after it, but the final launch
 * happens either way. The kill helpers share one pattern: take a snapshot of the process list,
 * compare each lower-cased name, and kill the matches. Other helpers copy or delete the top-level
 * files of a directory, or start further executables from the same folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Timers;

namespace upd
{
    class Program
    {
        public static string _FOLDER = Assembly.GetExecutingAssembly().Location.Substring(0, Assembly.GetExecutingAssembly().Location.LastIndexOf(System.IO.Path.DirectorySeparatorChar)) + "\\";    

        static void Main(string[] args)
        {
            try
            {
                Console.WriteLine("INITIAL FOLDER :" + _FOLDER);

                //creando carpeta temporal
                Console.WriteLine("s: Creating Temporally Folder");
                // CreateDirectory does nothing if the folder already exists, so repeated runs keep
                // going past this step.
                Directory.CreateDirectory(_FOLDER + "backup_update");

                Console.WriteLine("s: Killing Transfer and Player ");
                // Killing runs before the deletes below, because an executable that is still
                // running generally cannot be deleted.
                killManager();
                killTransfer();
                killDwin();

                killPlayer();
                killStopPlayer();
                killCam();
                killPhoto();
                // killDwin and killPlayer run a second time after the other kills, so matching
                // processes that appeared during the earlier steps are also ended.
                killDwin();
                killPlayer();

                // File.Delete does not throw when the file is missing. It does throw when the file
                // is locked, and then the remaining deletes are skipped.
                File.Delete(_FOLDER + "transfer.exe");
                File.Delete(_FOLDER + "Galnonor.exe");
                File.Delete(_FOLDER + "Galnonor.swf");
            }
            catch (Exception e)
            {
                Console.WriteLine("e: " + e.Message);
            }

            // This line sits outside the try block, so manager.exe is started even when an earlier
            // step failed.
            runManager();
        }


        /// <summary>
        /// Copies only the top-level files of origen into destino and overwrites existing files.
        /// Subdirectories are not copied.
        /// </summary>
        private static bool xcopy(DirectoryInfo origen, DirectoryInfo destino)
        {
            try
            {

                FileInfo[] info_files = origen.GetFiles();


                foreach (FileInfo fichero in info_files)
                {
                    try
                    {
                        Console.WriteLine(fichero.Name);
                        // The target path joins the directory and file name with "//".
                        fichero.CopyTo(destino.FullName + "//" + fichero.Name, true);
                    }
                    catch (Exception e)
                    {
                        // A failed copy is only logged and the loop moves on, so the method can
                        // still return true when some files were not copied.
                        Console.WriteLine("e: " + e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: " + e.Message);
                // False is returned only when the source directory itself cannot be listed.
                return(false);
                

            }
            return (true);
        }

        private static void runTransfer()
        {
            // This method has no catch, so a missing file or a failed start throws to the caller.
            Process.Start(_FOLDER + "transfer.exe");
        }

        private static void runManager()
        {
            try
            {
                // Exceptions are swallowed, so a missing manager.exe ends the program without any
                // message.
                Process.Start(_FOLDER + "manager.exe");
            }
            catch (Exception)
            {
            }

        }


        private static void killTransfer()
        {
            // GetProcesses returns a snapshot. A process in it may exit before it is checked or
            // killed.
            Process[] proccess = Process.GetProcesses();
            for (int p = 0; p < proccess.Length; p++)
            {
                // Each process has its own try, so an exited process or a denied Kill is logged
                // and the loop goes on to the next entry.
                try
                {
                    // ProcessName normally has no ".exe" suffix, so the bare name is usually the
                    // comparison that matches. Lower-casing makes "Transfer" match as well.
                    if (proccess[p].ProcessName.ToLower() == "transfer.exe" || proccess[p].ProcessName.ToLower() == "transfer")
                    {
                        Console.WriteLine(proccess[p].ProcessName.ToLower());
                        proccess[p].Kill();
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("errpor al matar proceso:" + e.Message);
                }
            }
        }


        private static void killManager()
        {
            Process[] proccess = Process.GetProcesses();
            for (int p = 0; p < proccess.Length; p++)
            {
                try
                {
                    if (proccess[p].ProcessName.ToLower() == "manager.exe" || proccess[p].ProcessName.ToLower() == "manager")
                    {
                        Console.WriteLine(proccess[p].ProcessName.ToLower());
                        proccess[p].Kill();

                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("errpor al matar proceso:" + e.Message);
                }
            }
        }


        private static void killPlayer()
        {
            Process[] proccess = Process.GetProcesses();
            for (int p = 0; p < proccess.Length; p++)
            {
                try
                {
                    // Both forms are compared in lower case, so "Galnonor" and "GALNONOR" are
                    // killed too.
                    if (proccess[p].ProcessName.ToLower() == "galnonor.exe" || proccess[p].ProcessName.ToLower() == "galnonor")
                    {
                        Console.WriteLine(proccess[p].ProcessName.ToLower());
                        proccess[p].Kill();

                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("errpor al matar proceso:" + e.Message);
                }
            }
        }
        private static void killStopPlayer()
        {
            Process[] proccess = Process.GetProcesses();
            for (int p = 0; p < proccess.Length; p++)
            {
                try
                {
                    if (proccess[p].ProcessName.ToLower() == "stopadmira.exe" || proccess[p].ProcessName.ToLower() == "stopadmira")
                    {
                        Console.WriteLine(proccess[p].ProcessName.ToLower());
                        proccess[p].Kill();

                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("errpor al matar proceso:" + e.Message);
                }
            }
        }

        private static void killDwin()
        {
            Process[] proccess = Process.GetProcesses();
            for (int p = 0; p < proccess.Length; p++)
            {
                try
                {
                    // One name is matched against any of four names, each checked with and without
                    // ".exe".
                    if (proccess[p].ProcessName.ToLower() == "dwwin.exe" || proccess[p].ProcessName.ToLower() == "dwwin"
                    || proccess[p].ProcessName.ToLower() == "drwatson.exe" || proccess[p].ProcessName.ToLower() == "drwatson"
                    || proccess[p].ProcessName.ToLower() == "drwtsn32.exe" || proccess[p].ProcessName.ToLower() == "drwtsn32"
                    || proccess[p].ProcessName.ToLower() == "drwtsn64.exe" || proccess[p].ProcessName.ToLower() == "drwtsn64")
                    {
                        Console.WriteLine(proccess[p].ProcessName.ToLower());
                        proccess[p].Kill();

                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("errpor al matar proceso:" + e.Message);
                }
            }
        }
        private static void killPhoto()
        {
            Process[] proccess = Process.GetProcesses();
            for (int p = 0; p < proccess.Length; p++)
            {
                try
                {
                    if (proccess[p].ProcessName.ToLower() == "admiraphotodevice.exe" || proccess[p].ProcessName.ToLower() == "admiraphotodevice")
                    {
                        Console.WriteLine(proccess[p].ProcessName.ToLower());
                        proccess[p].Kill();

                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("errpor al matar proceso:" + e.Message);
                }
            }
        }
        private static void runCam()
        {
            // Like runTransfer, this has no catch, so start failures throw to the caller.
            Process.Start(_FOLDER + "galnonorCam.exe");
        }

        private static void runPhoto()
        {
            Process.Start(_FOLDER + "GalnonorPhotoDevice.exe");
        }

        
        private static void killCam()
        {
            Process[] proccess = Process.GetProcesses();
            for (int p = 0; p < proccess.Length; p++)
            {
                try
                {
                    // Unlike the other kill helpers, this one matches on a substring. For example,
                    // "AdmiraCam2" lower-cases to "admiracam2", which contains "admiracam", so it
                    // is killed.
                    if (proccess[p].ProcessName.ToLower().Contains("admiracam"))
                    {
                        Console.WriteLine(proccess[p].ProcessName.ToLower());
                        proccess[p].Kill();

                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("errpor al matar proceso:" + e.Message);
                }
            }
        }

        /// <summary>
        /// Deletes files ending in .log or .wmv from the top level of origen. Subdirectories are
        /// left untouched.
        /// </summary>
        private static void killLogs(DirectoryInfo origen)
        {
            try
            {

                FileInfo[] info_files = origen.GetFiles();


                foreach (FileInfo fichero in info_files)
                {
                    try
                    {
                        // The extension is lower-cased before the comparison, so ".LOG" and ".Wmv"
                        // also match.
                        if(fichero.Extension.ToLower()==".log"){
                            fichero.Delete();
                        }

                        if(fichero.Extension.ToLower()==".wmv"){
                            fichero.Delete();
                        }

                    }
                    catch (Exception e)
                    {
                        // A failed delete is logged, and the remaining files are still processed.
                        Console.WriteLine("e: " + e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                // This catch covers only a failure to list the directory. Nothing is returned, so
                // callers cannot tell that it failed.
                Console.WriteLine("Error: " + e.Message);


            }
            
        }
    }
}
