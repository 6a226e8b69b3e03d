/*
 * Writes timestamped log lines to the console, or to monthly files in a log folder beside the
 * running assembly, depending on the static format value set through setFormat. Each write holds a
 * process-local Mutex for up to five seconds, so lines from different threads do not interleave.
 * When anything fails, the catch creates the log folder if it is missing and writes the exception
 * text to a separate timestamped file, swallowing any error from that too.
 */
using System.IO;
using System.Threading;
using calderex.Utils;
using System.Reflection;

namespace calderex
{
	public static class GalnonorLog
	{
		/// <summary>
		/// Directory of the executing assembly with a trailing backslash: the text of its location
		/// up to the last directory separator.
		/// </summary>
		static string _FOLDER = Assembly.GetExecutingAssembly().Location.Substring(0,Assembly.GetExecutingAssembly().Location.LastIndexOf(System.IO.Path.DirectorySeparatorChar))+"\\";
		
		/** LOGS
		 * 0 - CONSOLE ONLY
		 * 1 - ONE FILE PER DAY
		 * 2 - A FILE WITH DAY SEPARATOR
		 */
		static int format = 0;
		
		static System.TimeSpan tout = new System.TimeSpan(0,0,5);

		#region fields
		static Mutex logMutex = new Mutex();
		#endregion

		#region file streams
		static FileStream fs;
		static StreamWriter sm;
		#endregion

        public static void setFormat(int format)
        {
            GalnonorLog.format = format;
        }

		#region log
		public static void write(string message)
		{
			write(message, "galnonor");
		}

		/// <summary>
		/// Escribe en el console o fichero el log de galnonor.exe
		/// </summary>
		public static void write(string message, string part)
		{
			try
			{
				if(!logMutex.WaitOne(tout, false) )
				{
					throw new System.Exception("Error al esperar Mutex LOG");
				}
				switch (format)
				{
					case 0:
						System.Console.WriteLine(System.DateTime.Now + " - " + part + " : " + message);
						break;
					case 1:
						// One file per part and month number (1 to 12), and Append creates it if
						// it is absent. For example, part rs232 in March writes
						// galnonor_rs232_3.log.
						fs = new FileStream(_FOLDER + "/log/galnonor_" + part + "_" + System.DateTime.Now.Month + ".log", FileMode.Append);
						sm = new StreamWriter(fs);
						sm.WriteLine(System.DateTime.Now + " : " + message);
						sm.Flush();
						sm.Close();
						sm.Dispose();
						fs.Close();
						fs.Dispose();
						break;
					case 2:
						fs = new FileStream(_FOLDER + "/log/galnonor_" + System.DateTime.Now.Month + ".log", FileMode.Append);
						sm = new StreamWriter(fs);
						sm.WriteLine(System.DateTime.Now + " - " + part + " : " + message);
						sm.Flush();
						sm.Close();
						sm.Dispose();
						fs.Close();
						fs.Dispose();
						break;
					default:
						System.Console.WriteLine(System.DateTime.Now + " - " + part + " : " + message);
						break;
				}	
				logMutex.ReleaseMutex();
			}
			catch(System.Exception e)
			{
				// A missing log folder makes the FileStream throw. Creating the folder here lets
				// later writes succeed, but the message of this call is not written.
				if (!System.IO.Directory.Exists(_FOLDER + "/log"))
                {
					try
					{
						System.IO.Directory.CreateDirectory(_FOLDER + "/log");
					}
					catch (System.Exception)
                    {

                    }
                }
				try
				{
					StreamWriter sw = new StreamWriter(_FOLDER + "logwrite_" + GalnonorTime.getTimestamp() + ".log");
					sw.WriteLine(System.DateTime.Now.ToString() + e.Message + " -  Write Exception");
					sw.Close();
					logMutex.ReleaseMutex();
				}
				catch(System.Exception)
				{
					
				}
				
			}
		}
        #endregion
    }
}
