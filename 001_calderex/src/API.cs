using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Xml;
using System.Data;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using System.Drawing.Imaging;
using System.Net.NetworkInformation;
using System.Management;
using System.Diagnostics;
using System.Security.Principal;
using calderex;
using calderex.Utils;
using Newtonsoft.Json.Linq;

namespace calderex
{
	/// <summary>
	/// One instance per device, but the endpoint settings, intervals and flags are static, so every
	/// instance and any other code that reads them share the same values.
	/// </summary>
	public class API
	{
		/// <summary>
		/// Hardware facts gathered once by get_key during construction and appended after the four
		/// fixed fields of every register post.
		/// </summary>
		private List<KeyValuePair<string, string>> hw_info = new List<KeyValuePair<string, string>>();
		/// <summary>
		/// Extra key/value pairs queued for the next alive heartbeat; add_alive_info inserts or
		/// overwrites, and alive drains the table, restoring only the "commands" entry when the
		/// heartbeat fails.
		/// </summary>
		private Hashtable alive_info = new Hashtable();

		/// <summary>
		/// Replaced by the send_screenshot element of an alive reply, parsed with bool.Parse, so
		/// the text must read true or false in any letter case.
		/// </summary>
		public static bool send_screenshot = true; 

		/// <summary>
		/// Defaults for timing settings that an alive reply may replace with the integer in the
		/// element of the same name; rs232_timeout, rs232_sleep and rs232_interval follow the same
		/// rule.
		/// </summary>
		public static int alive_interval = 60000;
		public static int status_interval = 20000;
		public static int live_interval = 20000;
		public static int long_interval = 20000;
		public static int download_interval = 20000;
		public static int rs232_timeout = 2000;
		public static int rs232_sleep = 2000;
		public static int rs232_interval = 120000;
		/// <summary>
		/// Assigned to HttpWebRequest.Timeout in post_data, so it is in milliseconds; the default
		/// 30000 gives each backend post 30 seconds.
		/// </summary>
		public static int post_timeout = 30000;
		/// <summary>
		/// Replaced by the max_stats element of an alive reply.
		/// </summary>
		public static int max_stats = 5000;

		/// <summary>
		/// When not 0, send_errors posts no errors and uploads no screenshots, but it still deletes
		/// the local files; set from the quiet element of an alive reply.
		/// </summary>
		public static int quiet = 0;

		/// <summary>
		/// Directory of the running assembly with a trailing separator, e.g. an assembly at
		/// C:\app\player.exe yields C:\app\; every local path in the class is built on it.
		/// </summary>
		public static string _FOLDER = System.Reflection.Assembly.GetExecutingAssembly().Location.Substring(0, System.Reflection.Assembly.GetExecutingAssembly().Location.LastIndexOf(System.IO.Path.DirectorySeparatorChar)) + System.IO.Path.DirectorySeparatorChar;
		/// <summary>
		/// Playlist folder holding the day files 1.xml to 7.xml, the name_&lt;day&gt;.xml files,
		/// week.tstamp and the temp extraction folder.
		/// </summary>
		public static string _DATOS_FOLDER = _FOLDER + "xmls\\";

		// info para identificarse con el backend
		public static string key = "0";
		/// <summary>
		/// Computed once when the type initialises, as the upper-case hex SHA-1 of the current UTC
		/// time text, and sent as "token" in every heartbeat; empty if hashing fails.
		/// </summary>
		public static string token = getSharedKey();


		/// <summary>
		/// Applied to every request and upload; while it is null, requests go out without a proxy.
		/// </summary>
		public static WebProxy WP = null;
		private string player_ver = "";

		/// <summary>
		/// Set true by alive when the reply holds a playlist element and cleared only after
		/// download_playlist succeeds; must_update returns it once today's files exist.
		/// </summary>
		public static bool update_playlist_day = true;
		/// <summary>
		/// Weekly counterpart: raised by a playlist_week element in an alive reply and cleared only
		/// after download_playlist_week succeeds.
		/// </summary>
		public static bool update_playlist_week = true;

		/// <summary>
		/// First line of apps.ini, set by loadApps or saveApps; an alive reply without apps_conf
		/// resets it to null without touching the file.
		/// </summary>
		public static string apps_conf = null;


		public bool registered;
		/// <summary>
		/// Sent as current_tstamp in set_status and as both xml_day and xml_timestamp in alive; no
		/// method of this class assigns it.
		/// </summary>
		public long current_timestamp;
		/// <summary>
		/// Weekly playlist timestamp, read from the first line of week.tstamp after
		/// download_playlist_week succeeds and sent as xml_week.
		/// </summary>
		public long current_timestamp_week;
		/// <summary>
		/// Device id sent with every request; register replaces it with the id the backend returns.
		/// </summary>
		public int plv_id;
		public int project_id;

		public static string api_ver = "", api_url = "", files_url = "";

		public API(int plv_id, string api_url, string api_ver, string files_url)
		{
			// get_key runs before the endpoint fields are set; it uses none of them, only local
			// files, network adapters, drives and WMI.
			get_key();

			API.api_url = api_url;
			API.api_ver = api_ver;
			this.plv_id = plv_id;
			API.files_url = files_url;

			// Keeps the file server setting in step with files_url, as alive also does when
			// files_url changes.
			galnonorSystem._FILESERVER = files_url;
		}

		/// <summary>
		/// Reports whether the current Windows identity is in the built-in Administrators role; any
		/// exception while checking yields false.
		/// </summary>
		public static bool IsUserAdministrator()
		{
			bool admin;
			try
			{
				WindowsIdentity user = WindowsIdentity.GetCurrent();
				WindowsPrincipal principal = new WindowsPrincipal(user);
				admin = principal.IsInRole(WindowsBuiltInRole.Administrator);
			}
			catch (UnauthorizedAccessException)
			{
				admin = false;
			}
			catch (Exception)
			{
				admin = false;
			}
			return admin;
		}

		/// <summary>
		/// Formats the hash byte by byte as two upper-case hex digits, so the 20-byte SHA-1 becomes
		/// a 40-character string; on any failure the result stays empty.
		/// </summary>
		private static string getSharedKey()
		{
			string Key = "";
			try
			{
                byte[] vs = Encoding.ASCII.GetBytes(DateTime.UtcNow.ToString());
				byte[] hash = new System.Security.Cryptography.SHA1Managed().ComputeHash(vs);

				string hashString = "";
				foreach (byte x in hash)
				{
					hashString += String.Format("{0:X2}", x);
				}
				Key = hashString;
				GalnonorLog.write("Shared Key : " + Key, "api");
			}
			catch (Exception)
			{
				GalnonorLog.write("Shared Key Error", "api");
			}
			return Key;
		}

		/// <summary>
		/// Rewrites core.xml in the program folder with the current id and endpoints, inserting the
		/// values as they are; called after register and after alive changes an endpoint. Failures
		/// are only logged.
		/// </summary>
		private void save_core()
		{
			try
			{
				string XML = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\n<core>\n" +
							"  <config>\n" +
						   "    <id>" + plv_id + "</id>\n" +
						   "    <api_ver>" + api_ver + "</api_ver>\n" +
						   "    <api_url>" + api_url + "</api_url>\n" +
						   "  </config>\n" +
						   "  <server url=\"" + files_url + "\" />\n" +
						   "</core>";

				StreamWriter content = new StreamWriter(_FOLDER + "core.xml", false);
				content.Write(XML);
				content.Flush();
				content.Close();
				content.Dispose();
			}
			catch (Exception e)
			{
				GalnonorLog.write("error al guardar la configuración: " + e.Message, "api");
			}
		}

		/// <summary>
		/// Extracts every file entry of the archive into outFolder and creates subfolders as
		/// needed; directory entries are skipped because their folders are created from the file
		/// paths.
		/// </summary>
		private void ExtractZipFile(string archiveFilenameIn, string password, string outFolder)
		{
			ZipFile zf = null;
			try
			{
				FileStream fs = File.OpenRead(archiveFilenameIn);
				zf = new ZipFile(fs);
				// A null or empty password leaves the archive opened without one.
				if (!String.IsNullOrEmpty(password))
				{
					zf.Password = password;		// AES encrypted entries are handled automatically
				}
				foreach (ZipEntry zipEntry in zf)
				{
					if (!zipEntry.IsFile)
					{
						continue; 
					}
					String entryFileName = zipEntry.Name;

					// A fresh 4096-byte copy buffer is made for each entry.
					byte[] buffer = new byte[4096];
					Stream zipStream = zf.GetInputStream(zipEntry);

					// Entries that would land outside outFolder ("..\" in their names) are skipped.
					String fullZipToPath = Path.GetFullPath(Path.Combine(outFolder, entryFileName).Replace('\\', '/'));
					// Both paths go through GetFullPath, so relative parts are resolved before the
					// prefix test.
					if (!fullZipToPath.StartsWith(Path.GetFullPath(outFolder.Replace('\\', '/'))))
					{
						continue;
					}
					string directoryName = Path.GetDirectoryName(fullZipToPath);
					if (directoryName.Length > 0)
					{
						Directory.CreateDirectory(directoryName);
					}

					using (FileStream streamWriter = File.Create(fullZipToPath))
					{
						ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(zipStream, streamWriter, buffer);
					}
				}
			}
			finally
			{
				if (zf != null)
				{
					// Setting IsStreamOwner before Close makes the ZipFile also close the
					// FileStream opened above.
					zf.IsStreamOwner = true;
					zf.Close();
				}
			}
		}

		/// <summary>
		/// Deletes the name_&lt;day&gt;.xml files of every weekday except today, so today's files
		/// from the daily download stay in place; the plain &lt;day&gt;.xml files have no
		/// underscore and do not match.
		/// </summary>
		private void cleanWeekFiles()
		{
			try
			{
				// 1 lunes, 2 martes, 3 miécoles, 4 jueves, 5 viernes, 6 sabado, 7 domingo
				// C# assigns 0(Sun)-6 to sun-sat days (Sun  = 0 , Sat = 6)

				int day = ((6 + (int)DateTime.Now.DayOfWeek) % 7) + 1;
				// Weekdays are numbered 1 to 7; e.g. Sunday (DayOfWeek 0) maps to ((6+0)%7)+1 = 7
				// and Monday (1) to ((6+1)%7)+1 = 1.
				for (int a = 1; a < 8; a++)
				{
					if (a == day) continue;
					string[] var = Directory.GetFiles(_DATOS_FOLDER, "*_" + a + ".xml");
					foreach (string v in var)
					{
						File.Delete(v);
					}
				}

			}
			catch (System.Exception e)
			{
				GalnonorLog.write("Error al limpiar xmls = " + e.Message);
			}
		}
		/// <summary>
		/// Deletes only today's name_&lt;day&gt;.xml files before download_playlist copies fresh
		/// ones; e.g. on Wednesday (day 3) the pattern *_3.xml removes news_3.xml but not 3.xml,
		/// which is overwritten later.
		/// </summary>
		private void cleanAuxFiles()
		{
			try
			{
				int day = ((6 + (int)DateTime.Now.DayOfWeek) % 7) + 1;
				string[] var = Directory.GetFiles(_DATOS_FOLDER, "*_" + day + ".xml");
				foreach (string v in var)
				{
					File.Delete(v);
				}


			}
			catch (System.Exception e)
			{
				GalnonorLog.write("Error al limpiar xmls = " + e.Message);
			}
		}

		/// <summary>
		/// Empties the extraction folder xmls/temp before each archive is unpacked, so files from
		/// an earlier archive are not copied again; only files are deleted, not subfolders.
		/// </summary>
		private void cleanTemp()
		{
			try
			{
				string[] var = Directory.GetFiles(_DATOS_FOLDER + "//temp//", "*");
				foreach (string v in var)
				{
					File.Delete(v);
				}
			}
			catch (System.Exception e)
			{
				GalnonorLog.write("Error al limpiar temp = " + e.Message);
			}
		}
		/// <summary>
		/// Reads the volume serial number of a drive letter through WMI Win32_LogicalDisk, e.g. "C"
		/// queries deviceid "C:"; any failure returns an empty string.
		/// </summary>
		private string getVolumeSerial(string drive)
		{
			try
			{
				ManagementObject disk = new ManagementObject(@"win32_logicaldisk.deviceid=""" + drive + @":""");
				disk.Get();
				string result = disk["VolumeSerialNumber"].ToString();
				disk.Dispose();
				return result;
			}
			catch (System.Exception) { }

			return "";
		}

		/// <summary>
		/// Returns the processorID of the first processor WMI lists, or an empty string when there
		/// is none or the query fails.
		/// </summary>
		private string getCPUID()
		{
			try
			{
				String CPUID = "";
				ManagementClass cpuMgmt = new ManagementClass("win32_processor");
				ManagementObjectCollection cpuCI = cpuMgmt.GetInstances();
				foreach (ManagementObject results in cpuCI)
				{
					if (CPUID == "")
					{
						CPUID = results.Properties["processorID"].Value.ToString();
						break;
					}
				}
				return CPUID;

			}
			catch (Exception)
			{
			}

			return "";
		}

		/// <summary>
		/// Sets key and fills hw_info; it is called only from the constructor.
		/// </summary>
		private void get_key()
		{
			try
			{
				string MAC = string.Empty;
				// Takes the first adapter whose address text does not contain "000000"; if none
				// qualifies, MAC stays empty.
				foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
				{
					if (!nic.GetPhysicalAddress().ToString().Contains("000000"))
					{
						MAC = nic.GetPhysicalAddress().ToString();
					}

					if (MAC != string.Empty)
					{
						break;
					}
				}

				// An existing license file wins and its first line becomes the key, so the key
				// stays fixed even if the adapters change; only when the file is missing is a new
				// key hashed from the MAC and written there.
				if (File.Exists(_FOLDER + "galnonor.lic"))
				{
					StreamReader keyread = new StreamReader(_FOLDER + "galnonor.lic");
					key = keyread.ReadLine();
					keyread.Close();
					keyread.Dispose();
				}
				else
				{
					byte[] vs = Encoding.ASCII.GetBytes(MAC);
					byte[] hash = new System.Security.Cryptography.SHA1Managed().ComputeHash(vs);

					string hashString = "";
					foreach (byte x in hash)
					{
						hashString += String.Format("{0:X2}", x);
					}

					key = hashString;

					StreamWriter keysave = new StreamWriter(_FOLDER + "galnonor.lic", false);
					keysave.Write(key);
					keysave.Flush();
					keysave.Close();
					keysave.Dispose();
				}

				// Each ready drive adds its name, its free and total space (bytes divided by 1024
				// twice), root, type and format, with entries separated by " | "; a drive that is
				// not ready adds only its name.
				string allDrives = "";
				DriveInfo[] allDrivesInf = DriveInfo.GetDrives();
				foreach (DriveInfo d in allDrivesInf)
				{
					allDrives += d.Name;
					if (d.IsReady)
					{
						allDrives += " " + (d.TotalFreeSpace / 1024 / 1024) + " / " + (d.TotalSize / 1024 / 1024) + " GB Free ";
						allDrives += d.RootDirectory;
						allDrives += " " + d.DriveType + " " + d.DriveFormat + " | ";
					}
				}

				String ifaces = "";
				foreach (NetworkInterface item in NetworkInterface.GetAllNetworkInterfaces())
				{
					ifaces += item.Name + " "
						   + item.Description + " "
						   + item.GetPhysicalAddress() + " "
						   + item.NetworkInterfaceType + " "
						   + item.Speed + " | ";
				}

				// An exception anywhere above ends the list early, so register may send fewer
				// hardware fields.
				hw_info.Add(new KeyValuePair<string, string>("os", System.Environment.OSVersion.VersionString));
				hw_info.Add(new KeyValuePair<string, string>("mac", MAC));
				hw_info.Add(new KeyValuePair<string, string>("display", SystemInformation.PrimaryMonitorSize.ToString() + SystemInformation.ScreenOrientation.ToString() + SystemInformation.VirtualScreen.ToString()));
				hw_info.Add(new KeyValuePair<string, string>("drives", allDrives));
				hw_info.Add(new KeyValuePair<string, string>("ifaces", ifaces));
				hw_info.Add(new KeyValuePair<string, string>("folder", _FOLDER));
				hw_info.Add(new KeyValuePair<string, string>("cpu_id", getCPUID()));
				// Uses the drive letter of the program folder, which is the first character of
				// _FOLDER.
				hw_info.Add(new KeyValuePair<string, string>("hdd_id", getVolumeSerial(_FOLDER.Substring(0, 1))));
				hw_info.Add(new KeyValuePair<string, string>("serial_ports", String.Join(" - ", System.IO.Ports.SerialPort.GetPortNames())));
			}
			catch (System.Exception exc)
			{
				GalnonorLog.write("error getKey:" + exc, "api");
			}
		}

		/// <summary>
		/// Stacks the bitmaps top to bottom on one canvas as wide as the widest and as tall as all
		/// of them together; e.g. 1920x1080 and 1280x1024 give 1920x2104, with the second drawn at
		/// y = 1080.
		/// </summary>
		private Bitmap Concat_Bitmaps(Bitmap[] bitmaps)
		{
			Bitmap outputImage = null;
			int imgHeights = 0;
			int imgMaxWidth = 0;
			int imgFileWidth = 0;
			for (int i = 0; i < bitmaps.Length; i++)
			{
				if (imgMaxWidth < bitmaps[i].Width)
				{
					imgMaxWidth = bitmaps[i].Width;
				}

				imgHeights = imgHeights + bitmaps[i].Height;
			}

			// Create the output image
			outputImage = new Bitmap(imgMaxWidth, imgHeights);
			Graphics g = Graphics.FromImage(outputImage);

			for (int i = 0; i < bitmaps.Length; i++)
			{
				g.DrawImage(bitmaps[i], 0, imgFileWidth, bitmaps[i].Width, bitmaps[i].Height);
				// imgFileWidth holds the running vertical offset and grows by each bitmap's
				// height.
				imgFileWidth = imgFileWidth + bitmaps[i].Height;
			}
			g.Dispose();

			return outputImage;
		}


		/// <summary>
		/// Captures every screen, stacks the captures with Concat_Bitmaps and scales the result
		/// into one JPEG: full primary-screen size as screenshot_fs.jpg, or a 250x140 thumbnail as
		/// screenshot.jpg.
		/// </summary>
		private void screenshoot(bool bigShoot)
		{
			int height, width;
			Graphics gfxScreenshot;
			Screen[] AllScreens = Screen.AllScreens;
			Bitmap[] CapturedScreen = new Bitmap[AllScreens.Length];
			Bitmap NewBitmap;
			string filename = null;

			try
			{
				for (int i = 0; i < AllScreens.Length; i++)
				{
					// Each capture buffer matches its screen's bounds and copies from that
					// screen's desktop position, so screens placed left of or above the primary
					// one, at negative coordinates, are still captured.
					CapturedScreen[i] = new Bitmap(AllScreens[i].Bounds.Width, AllScreens[i].Bounds.Height, PixelFormat.Format32bppArgb);
					gfxScreenshot = Graphics.FromImage(CapturedScreen[i]);
					gfxScreenshot.CopyFromScreen(AllScreens[i].Bounds.X, AllScreens[i].Bounds.Y, 0, 0, new Size(CapturedScreen[i].Width, CapturedScreen[i].Height), CopyPixelOperation.SourceCopy);

					gfxScreenshot.Dispose();
				}

				NewBitmap = Concat_Bitmaps(CapturedScreen);

				if (bigShoot)
				{
					height = Screen.PrimaryScreen.Bounds.Height;
					width = Screen.PrimaryScreen.Bounds.Width;
					filename = "screenshot_fs.jpg";
				}
				else
				{
					height = 140;
					width = 250;
					filename = "screenshot.jpg";
				}

				Bitmap target = new Bitmap(width, height, PixelFormat.Format32bppArgb);
				Graphics graph = Graphics.FromImage(target);
				using (graph)
					graph.DrawImage(NewBitmap, 0, 0, width, height);

				// The name has no folder, so the file lands in the process's current directory;
				// upload_screen reads the same relative name.
				target.Save(filename, ImageFormat.Jpeg);
				target.Dispose();
				NewBitmap.Dispose();
				foreach (Bitmap captured in CapturedScreen) captured.Dispose();
			}
			catch (Exception exc)
			{
				System.Console.WriteLine("screenshot ex" + exc.Message);
			}
		}

		/// <summary>
		/// Same capture as above, always scaled to primary-screen size and saved as
		/// log/&lt;filename&gt;.jpg under the program folder; save_error passes the base name of
		/// its error file so send_errors can find the pair.
		/// </summary>
		private void screenshoot(string filename)
		{
			int height, width;
			Graphics gfxScreenshot;
			Screen[] AllScreens = Screen.AllScreens;
			Bitmap[] CapturedScreen = new Bitmap[AllScreens.Length];
			Bitmap NewBitmap;

			try
			{
				for (int i = 0; i < AllScreens.Length; i++)
				{
					CapturedScreen[i] = new Bitmap(AllScreens[i].Bounds.Width, AllScreens[i].Bounds.Height, PixelFormat.Format32bppArgb);
					gfxScreenshot = Graphics.FromImage(CapturedScreen[i]);
					gfxScreenshot.CopyFromScreen(AllScreens[i].Bounds.X, AllScreens[i].Bounds.Y, 0, 0, new Size(CapturedScreen[i].Width, CapturedScreen[i].Height), CopyPixelOperation.SourceCopy);

					gfxScreenshot.Dispose();
				}

				NewBitmap = Concat_Bitmaps(CapturedScreen);

				height = Screen.PrimaryScreen.Bounds.Height;
				width = Screen.PrimaryScreen.Bounds.Width;
				filename = _FOLDER + "log/"+filename+".jpg";

				Bitmap target = new Bitmap(width, height, PixelFormat.Format32bppArgb);
				Graphics graph = Graphics.FromImage(target);
				using (graph)
					graph.DrawImage(NewBitmap, 0, 0, width, height);

				target.Save(filename, ImageFormat.Jpeg);
				target.Dispose();
				NewBitmap.Dispose();
				foreach (Bitmap captured in CapturedScreen) captured.Dispose();
			}
			catch (Exception exc)
			{
				System.Console.WriteLine("screenshot error ex" + exc.Message);
			}
		}

		/// <summary>
		/// Returns a pseudo-random int seeded by the current millisecond; e.g. at millisecond 500 a
		/// first draw of 200 gives the bound 200*500 = 100000, so the result lies in 0..99999. At
		/// millisecond 0 both bounds are 0 and the result is 0. The largest product, 998*999, stays
		/// far below int.MaxValue, so the modulo never changes it.
		/// </summary>
		internal static int ValorAleatorio()
		{
			int semilla = System.DateTime.Now.Millisecond;
			Random n = new Random(semilla);
			int semilla1 = n.Next(0, semilla) * semilla;
			return n.Next(0, semilla1 % int.MaxValue);
		}

		/// <summary>
		/// Posts form data to the named backend method and returns the trimmed body. On any failure
		/// (network, timeout, or a non-success status raised by GetResponse) it logs the problem,
		/// stores an error record with id 20 via save_error and returns null, so callers test for
		/// null rather than catching.
		/// </summary>
		private string post_data(KeyValuePair<string, string>[] datos, string method, bool reportErrors)
		{
			try
			{
				// agrega los datos a la cadena que se enviará via POST
				StringBuilder data = new StringBuilder();
				int index = 0;
				foreach (KeyValuePair<string, string> item in datos)
				{
					if (index > 0) data.Append("&");
					// Keys and values are URL-encoded and joined with &, e.g. id=5&status=1.
					data.Append(WebUtility.UrlEncode(item.Key) + "=" + WebUtility.UrlEncode(item.Value));
					index++;
				}

				// para recepcionar datos remotos
				string strResponse = null;

				// transforma los datos en un array para POST
				byte[] bytes = System.Text.Encoding.ASCII.GetBytes(data.ToString());

				// crea un nuevo request tipo POST
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://" + api_url + "/" + api_ver + "/" + method);
				request.Method = "POST";
				request.UserAgent = "Mozilla/5.0 GalnoNor/" + galnonorSystem._VER;
				request.Referer = "player-" + plv_id;
				request.Headers.Add("Cache-Control", "no-cache");
				request.Headers.Add("Pragma", "no-transform");
				request.Timeout = post_timeout;
				request.Proxy = WP;
				// KeepAlive false opens a new connection for each post.
				request.KeepAlive = false;

				request.ContentType = "application/x-www-form-urlencoded";
				// The declared length must equal the bytes written to the request stream below.
				request.ContentLength = bytes.Length;
				Stream requestStream = request.GetRequestStream();
				requestStream.Write(bytes, 0, bytes.Length);
				requestStream.Flush();
				requestStream.Close();

				// crea un stream de respuesta
				HttpWebResponse response = (HttpWebResponse)request.GetResponse();
				Stream responseStream = response.GetResponseStream();
				StreamReader reader = new StreamReader(responseStream);
				strResponse = reader.ReadToEnd();
				reader.Close();
				responseStream.Close();
				return strResponse.Trim();
			}
			catch (Exception exc)
			{
				GalnonorLog.write(method + " " + exc.Message, "api");
				string msg = exc.Message;
				// Backslashes are doubled before quotes are escaped; the reverse order would
				// double the backslashes just added for the quotes. The escaped text then sits
				// inside a JSON string in the error record.
				msg = msg.Replace("\\", "\\\\");
				msg = msg.Replace("\"", "\\\"");

				save_error(20, 1, "{ \"message\": \"API POST error : " + msg + "\", \"url\": \"" + method + "\"}", false);
				return null;
			}
		}

		/// <summary>
		/// Inserts or replaces a value that alive sends with the next heartbeat and then removes
		/// from the queue.
		/// </summary>
		public void add_alive_info(string key, string value)
		{
			if (alive_info.ContainsKey(key))
			{
				alive_info[key] = value;
			}
			else
			{
				alive_info.Add(key, value);
			}
		}
		/// <summary>
		/// Captures a thumbnail and uploads it as a file to player/screenshot/id/&lt;plv_id&gt;;
		/// failures are written to the console only.
		/// </summary>
		public void upload_screen()
		{
			try
			{
				screenshoot(false);

				string file = "screenshot.jpg";

				WebClient web = new WebClient();
				web.Proxy = WP;
				web.Headers.Add("user-agent", "Mozilla/5.0 GalnoNor/" + galnonorSystem._VER);
				web.Headers.Add("Referer", "player-" + plv_id);
				web.UploadFile("http://" + api_url + "/" + api_ver + "/player/screenshot/id/" + plv_id, "POST", file);
				web.Dispose();
				Console.WriteLine(DateTime.Now + " Upload");
			}
			catch (System.Exception exc)
			{
				Console.WriteLine("Upload SS ex " + exc.Message);
			}
		}

		/// <summary>
		/// Uploads a saved error screenshot; error is the backend's reply to the matching
		/// player/errors post, placed as the last path segment.
		/// </summary>
		private void upload_error(String error, string filename)
		{
			try
			{
				WebClient web = new WebClient();
				web.Headers.Clear();
				web.Proxy = WP;
				web.Headers.Add("user-agent", "Mozilla/5.0 GalnoNor/" + galnonorSystem._VER);
				web.Headers.Add("Referer", "player-" + plv_id);
				web.UploadFile("http://" + api_url + "/" + api_ver + "/player/screenshot/id/" + plv_id + "/error/" + error, "POST", filename);
				web.Dispose();
				Console.WriteLine(DateTime.Now + " Upload");
			}
			catch (System.Exception exc)
			{
				Console.WriteLine("Upload SS ex " + exc.Message);
			}
		}

		/// <summary>
		/// Reports playback state: status goes out as 1 or 0, with the video id, current_timestamp,
		/// both version strings and galnonor.pactual. The reply is ignored, and a failed post is
		/// recorded by post_data itself.
		/// </summary>
		public void set_status(bool status, int video_id)
		{
			try
			{
				KeyValuePair<string, string>[] data = new KeyValuePair<string,string>[7];
				data[0] = new KeyValuePair<string, string>("id", plv_id.ToString());
				data[1] = new KeyValuePair<string, string>("video_id", video_id.ToString());
				data[2] = new KeyValuePair<string, string>("status", Convert.ToInt32(status) + "");
				data[3] = new KeyValuePair<string, string>("current_tstamp", current_timestamp + "");
				data[4] = new KeyValuePair<string, string>("ver_transfer", galnonorSystem._VER);
				data[5] = new KeyValuePair<string, string>("ver_player", galnonorSystem._VER_PLAYER);
				data[6] = new KeyValuePair<string, string>("pase", galnonor.pactual.ToString());

				post_data(data, "player/status", true);
			}
			catch (Exception exc)
			{
				GalnonorLog.write("Error status:" + exc.Message, "status");
			}
		}

		/// <summary>
		/// Returns true when either datos.xml or today's &lt;day&gt;.xml is missing; otherwise
		/// returns update_playlist_day, which alive raises and download_playlist clears.
		/// </summary>
		public bool must_update()
		{
			// checkeo de updates 
			// si no existe el xml correspondiente al día de la semana => update

			int day = ((6 + (int)DateTime.Now.DayOfWeek) % 7) + 1;
			bool output = false;

			try
			{
				if (!File.Exists(_FOLDER + "datos.xml"))
				{
					return true;
				}

				if (!File.Exists(_DATOS_FOLDER + day + ".xml"))
				{
					return true;
				}
			}
			catch (Exception exc)
			{
				Console.WriteLine("Update Playlist: " + exc.Message);
				output = false;
			}
			if (!output)
			{
				return API.update_playlist_day;
			}

			return true;
		}

		/// <summary>
		/// Returns true when week.tstamp is missing, otherwise update_playlist_week.
		/// </summary>
		public bool must_update_week()
		{
			bool output = false;

			try
			{
				if (!File.Exists(_DATOS_FOLDER + "week.tstamp"))
				{
					return true;
				}
			}
			catch (Exception exc)
			{
				Console.WriteLine("Update Playlist: " + exc.Message);
				output = false;
			}
			if (!output)
			{
				return API.update_playlist_week;
			}

			return true;
		}

		/// <summary>
		/// Registers with the backend by sending id, key, name and transfer version followed by all
		/// hw_info pairs; the reply is expected to be the new numeric id.
		/// </summary>
		public bool register()
		{
			try
			{
				KeyValuePair<string, string>[] myData = new KeyValuePair<string, string>[4 + hw_info.Count];

				myData[0] = new KeyValuePair<string, string>("id", plv_id.ToString());
				myData[1] = new KeyValuePair<string, string>("key", key);
				myData[2] = new KeyValuePair<string, string>("name", galnonorSystem._NAME);
				myData[3] = new KeyValuePair<string, string>("transfer_ver", galnonorSystem._VER);

				int offset = 4;
				foreach (KeyValuePair<string, string> item in hw_info)
				{
					myData[offset] = item;
					offset++;
				}

				// A null reply, non-numeric text and 0 all end in the catch and return false,
				// leaving plv_id unchanged.
				int received = int.Parse(post_data(myData, "player/register", true));

				if (received == 0)
				{
					throw new Exception("cant register");
				}

				// The new id is kept here, in galnonorSystem._ID and in core.xml, so later runs
				// start with it.
				plv_id = received;
				galnonorSystem._ID = received;
				save_core();
				registered = true;
			}
			catch (Exception exc)
			{
				GalnonorLog.write("problema al registrarse: " + exc.Message, "api");

				return false;
			}

			GalnonorLog.write("Registrado: " + plv_id + " : " + key, "api");
			return true;
		}

		/// <summary>
		/// Downloads today's playlist archive, spreads its contents into the day files and returns
		/// datos.xml as a DataSet, or null on failure; update_playlist_day is cleared only on
		/// success.
		/// </summary>
		public DataSet download_playlist()
		{
			DataSet res = new DataSet();

			try
			{
				string filename = "data.zip";

				try
				{
					// The previous archive is removed first; a failed delete is only logged.
					if (File.Exists(_DATOS_FOLDER + filename))
					{
						File.Delete(_DATOS_FOLDER + filename);
					}
				}
				catch (Exception e)
				{
					calderex.GalnonorLog.write("Delete data.zip failed: " + e.Message, "api");
				}

				using (var myWebClient = new WebClient())
				{
					myWebClient.Proxy = WP;
					myWebClient.Headers.Add("Referer", "player-" + plv_id);
					myWebClient.Headers.Add("user-agent", "Mozilla/5.0 GalnoNor/" + galnonorSystem._VER);
					myWebClient.DownloadFile("http://" + api_url + "/" + api_ver + "/player/download_playlist/zip/1/id/" + plv_id, _DATOS_FOLDER + filename);
					myWebClient.Dispose();
				}

				// Order matters: temp is emptied, the archive is unpacked there, and then today's
				// name_<day>.xml files are removed, so files no longer in the archive do not
				// survive.
				cleanTemp();
				ExtractZipFile(_DATOS_FOLDER + filename, null, _DATOS_FOLDER + "temp\\");
				cleanAuxFiles();

				int day = ((6 + (int)DateTime.Now.DayOfWeek) % 7) + 1;

				// datos.xml becomes both today's day file and the folder-level datos.xml that
				// must_update checks and ReadXml loads below.
				File.Copy(_DATOS_FOLDER + "temp\\datos.xml", _DATOS_FOLDER + day + ".xml", true);
				File.Copy(_DATOS_FOLDER + "temp\\datos.xml", _FOLDER + "datos.xml", true);

				string[] var = Directory.GetFiles(_DATOS_FOLDER + "temp\\", "*_data.xml");
				foreach (string v in var)
				{
					string name = Path.GetFileName(v);
					string[] file = name.Split('_');

					// Each name_data.xml is renamed with today's number, keeping the text before
					// its first underscore; e.g. on Wednesday news_data.xml becomes news_3.xml,
					// and a_b_data.xml becomes a_3.xml.
					string fut = file[0] + "_" + day.ToString() + ".xml";
					File.Copy(v, _DATOS_FOLDER + fut, true);
				}

				res.ReadXml(_FOLDER + "datos.xml");
				API.update_playlist_day = false;
			}
			catch (Exception exc)
			{
				GalnonorLog.write("Error al descargar Playlist " + exc.Message, "api");
				res = null;
			}

			return res;

		}

		/// <summary>
		/// Weekly counterpart of download_playlist: it fills the files of the other six days and
		/// records the weekly timestamp; failures are logged and leave update_playlist_week set.
		/// </summary>
		public void download_playlist_week()
		{
			try
			{
				string filename = "data_week.zip";

				try
				{
					if (File.Exists(_DATOS_FOLDER + filename))
					{
						File.Delete(_DATOS_FOLDER + filename);
					}
				}
				catch (Exception e)
				{
					calderex.GalnonorLog.write("Delete data_week.zip failed: " + e.Message, "api");
				}

				using (var myWebClient = new WebClient())
				{
					myWebClient.Proxy = WP;
					myWebClient.Headers.Add("Referer", "player-" + plv_id);
					myWebClient.Headers.Add("user-agent", "Mozilla/5.0 GalnoNor/" + galnonorSystem._VER);
					myWebClient.DownloadFile("http://" + api_url + "/" + api_ver + "/player/download_playlist_week/zip/1/id/" + plv_id, _DATOS_FOLDER + filename);
					myWebClient.Dispose();
				}

				cleanTemp();
				ExtractZipFile(_DATOS_FOLDER + filename, null, _DATOS_FOLDER + "temp\\");
				// cleanWeekFiles spares today's name files, so the daily download keeps control of
				// the current day.
				cleanWeekFiles();

				int currentDay = ((6 + (int)DateTime.Now.DayOfWeek) % 7) + 1;

				File.Copy(_DATOS_FOLDER + "temp\\week.tstamp", _DATOS_FOLDER + "\\week.tstamp", true);

				// Today's number is skipped; for each other day every temp file ending in that
				// number and .xml is copied over, e.g. on Monday 2.xml and news_2.xml through
				// 7.xml and news_7.xml.
				for (int a = 1; a < 8; a++)
				{
					if (a == currentDay) continue;
					string[] var = Directory.GetFiles(_DATOS_FOLDER + "temp", "*" + a + ".xml");
					foreach (string v in var)
					{
						string name = Path.GetFileName(v);
						File.Copy(v, _DATOS_FOLDER + name, true);
					}
				}

				// The timestamp is read from the copy just made; a non-numeric first line throws
				// and leaves update_playlist_week set.
				using (StreamReader r = new StreamReader(_DATOS_FOLDER + "week.tstamp"))
				{
					string tstamp = r.ReadLine();
					r.Close();
					current_timestamp_week = long.Parse(tstamp);
					GalnonorLog.write("New weeklyTstamp: " + current_timestamp_week);
					API.update_playlist_week = false;
				}
			}
			catch (Exception exc)
			{
				GalnonorLog.write("Error al descargar xml semanal" + exc.Message, "api");
			}
		}
		/// <summary>
		/// Asks the backend for a pending screen command and returns its raw reply; a failed post
		/// returns null, and an exception while building the request returns an empty string.
		/// </summary>
		public string get_serial_command()
		{
			string result = "";
			try
			{
				KeyValuePair<string, string>[] data = new KeyValuePair<string, string>[1];

				data[0] = new KeyValuePair<string, string>("id", plv_id.ToString());

				result = post_data(data, "player/screen_command_request", true);

			}
			catch (System.Exception e)
			{
				Console.WriteLine("Management: " + e.Message);
				result = "";
			}
			return result;
		}

		/// <summary>
		/// Sends the device's response for command_id and returns the backend's reply, or null when
		/// the post fails.
		/// </summary>
		public string set_serial_command(string response, int command_id)
		{
			string result = "";
			try
			{
				KeyValuePair<string, string>[] data = new KeyValuePair<string, string>[3];

				data[0] = new KeyValuePair<string, string>("id", plv_id.ToString());
				data[1] = new KeyValuePair<string, string>("response", response);
				data[2] = new KeyValuePair<string, string>("command_id", command_id.ToString());

				result = post_data(data, "player/screen_command_response", true);

			}
			catch (System.Exception e)
			{
				Console.WriteLine("Management: " + e.Message);
				result = "";
			}
			return result;
		}

		/// <summary>
		/// Returns the action code taken from the first column of the first row of the mtv table in
		/// the XML reply. A failed post gives -1, because the null reply makes GetBytes throw after
		/// action was set; any other parse failure gives 0.
		/// </summary>
		public int management()
		{
			int action = 0;
			try
			{
				KeyValuePair<string, string>[] data = new KeyValuePair<string, string>[2];
				data[0] = new KeyValuePair<string, string>("id", plv_id.ToString());
				data[1] = new KeyValuePair<string, string>("hour", DateTime.Now.Hour.ToString());

				DataSet my_feed = new DataSet();
				string d = post_data(data, "player/management", true);

				if (d == null)
				{
					action = -1;
				}

				byte[] _byteArray = System.Text.Encoding.ASCII.GetBytes(d);
				MemoryStream xmlStream = new MemoryStream(_byteArray);
				my_feed.ReadXml(xmlStream);

				action = int.Parse(my_feed.Tables["mtv"].Rows[0].ItemArray[0].ToString());
				GalnonorLog.write("action : " + action, "management");
			}
			catch (System.Exception exc)
			{
				GalnonorLog.write("action Error: " + exc.Message, "management");

			}
			return action;
		}

		/// <summary>
		/// Heartbeat: sends the device state and the queued alive_info, then applies the settings
		/// in the reply; returns true only when a reply arrived and every setting parsed.
		/// </summary>
		public bool alive(bool status)
		{
			string response = null;

			List<KeyValuePair<string, string>> tmpSS = new List<KeyValuePair<string, string>>();

			// Keys are walked on a clone because removing entries from the table being enumerated
			// would throw; each queued value moves into tmpSS and leaves alive_info.
			Hashtable cloned = (Hashtable)alive_info.Clone();

			try
			{
				foreach (string key in cloned.Keys)
				{
					tmpSS.Add(new KeyValuePair<string, string>(key, (string)alive_info[key]));
					alive_info.Remove(key);
				}

				// Eight fixed fields come first and queued pairs follow from index 8, so the array
				// is sized tmpSS.Count + 8.
				int max = 8;
				KeyValuePair<string, string>[] data = new KeyValuePair<string, string>[tmpSS.Count + max];
				data[0] = new KeyValuePair<string, string>("id", plv_id.ToString());
				data[1] = new KeyValuePair<string, string>("status", Convert.ToInt32(status) + "");
				data[2] = new KeyValuePair<string, string>("token", token);
				data[3] = new KeyValuePair<string, string>("xml_day", current_timestamp + "");
				data[4] = new KeyValuePair<string, string>("xml_week", current_timestamp_week + "");
				data[5] = new KeyValuePair<string, string>("xml_timestamp", current_timestamp + "");
				data[6] = new KeyValuePair<string, string>("api_key", key);
				data[7] = new KeyValuePair<string, string>("local_ip", GetComputer_LanIP());

				foreach (KeyValuePair<string, string> kvp in tmpSS)
				{
					data[max] = kvp;
					max++;
				}

				response = post_data(data, "player/alive", false);
				XmlDocument xml_doc = new XmlDocument();
				// A null reply makes LoadXml throw, which sends control to the catch.
				xml_doc.LoadXml(response);

				// The presence of the element alone raises the flag; its content is not read.
				if (xml_doc.GetElementsByTagName("playlist").Count > 0)
				{
					API.update_playlist_day = true;
				}

				if (xml_doc.GetElementsByTagName("playlist_week").Count > 0)
				{
					API.update_playlist_week = true;
				}

				bool save = false;
				if (xml_doc.GetElementsByTagName("api_ver").Count > 0)
				{
					api_ver = xml_doc.GetElementsByTagName("api_ver").Item(0).InnerText;
					save = true;
				}
				if (xml_doc.GetElementsByTagName("api_url").Count > 0)
				{
					api_url = xml_doc.GetElementsByTagName("api_url").Item(0).InnerText;
					save = true;
				}
				if (xml_doc.GetElementsByTagName("files_url").Count > 0)
				{
					files_url = xml_doc.GetElementsByTagName("files_url").Item(0).InnerText;
					galnonorSystem._FILESERVER = files_url;
					save = true;
				}
				// Endpoint changes are saved once, after all three elements have been read.
				if (save)
				{
					save_core();
				}


				// Settings are applied one by one as they parse; a bad value throws and skips the
				// settings after it, while those already applied stay.
				if (xml_doc.GetElementsByTagName("alive_interval").Count > 0)
				{
					alive_interval = int.Parse(xml_doc.GetElementsByTagName("alive_interval").Item(0).InnerText);
				}

				if (xml_doc.GetElementsByTagName("long_interval").Count > 0)
				{
					long_interval = int.Parse(xml_doc.GetElementsByTagName("long_interval").Item(0).InnerText);
				}
				if (xml_doc.GetElementsByTagName("download_interval").Count > 0)
				{
					download_interval = int.Parse(xml_doc.GetElementsByTagName("download_interval").Item(0).InnerText);
				}

				if (xml_doc.GetElementsByTagName("status_interval").Count > 0)
				{
					status_interval = int.Parse(xml_doc.GetElementsByTagName("status_interval").Item(0).InnerText);
				}
				if (xml_doc.GetElementsByTagName("live_interval").Count > 0)
				{
					live_interval = int.Parse(xml_doc.GetElementsByTagName("live_interval").Item(0).InnerText);
				}

				if (xml_doc.GetElementsByTagName("send_screenshot").Count > 0)
				{
					send_screenshot = bool.Parse(xml_doc.GetElementsByTagName("send_screenshot").Item(0).InnerText);
				}

				if (xml_doc.GetElementsByTagName("rs232_timeout").Count > 0)
				{
					rs232_timeout = int.Parse(xml_doc.GetElementsByTagName("rs232_timeout").Item(0).InnerText);
				}

				if (xml_doc.GetElementsByTagName("rs232_sleep").Count > 0)
				{
					rs232_sleep = int.Parse(xml_doc.GetElementsByTagName("rs232_sleep").Item(0).InnerText);
				}

				if (xml_doc.GetElementsByTagName("rs232_interval").Count > 0)
				{
					rs232_interval = int.Parse(xml_doc.GetElementsByTagName("rs232_interval").Item(0).InnerText);
				}

				if (xml_doc.GetElementsByTagName("max_stats").Count > 0)
				{
					max_stats = int.Parse(xml_doc.GetElementsByTagName("max_stats").Item(0).InnerText);
				}

                if (xml_doc.GetElementsByTagName("quiet").Count > 0)
                {
                    quiet = int.Parse(xml_doc.GetElementsByTagName("quiet").Item(0).InnerText);
                }
                

				// The element names a file under the program folder whose last kilobyte is queued
				// for the next heartbeat.
				if (xml_doc.GetElementsByTagName("get_file_content").Count > 0)
				{
					addFileContentToAlive(xml_doc.GetElementsByTagName("get_file_content").Item(0).InnerText);
				}

				if (xml_doc.GetElementsByTagName("post_timeout").Count > 0)
				{
					post_timeout = int.Parse(xml_doc.GetElementsByTagName("post_timeout").Item(0).InnerText);
				}

				// An apps_conf value containing '|' is stored and saved to apps.ini, and one
				// without it deletes apps.ini; a reply with no element at all only clears the
				// value in memory.
				if (xml_doc.GetElementsByTagName("apps_conf").Count > 0)
				{
					saveApps(xml_doc.GetElementsByTagName("apps_conf").Item(0).InnerText);
				}
				else
				{
					apps_conf = null;
				}
			}
			catch (System.Exception e)
			{
				// Only the queued "commands" entry is put back for the next heartbeat; the other
				// drained pairs are not.
				if (cloned.ContainsKey("commands"))
				{
					add_alive_info("commands", cloned["commands"].ToString());
				}

				GalnonorLog.write("alive: " + e.Message, "api");
				response = null;
			}

			// response is null both when post_data failed and after any exception.
			return !(response == null);
		}

		/// <summary>
		/// Loads the first line of apps.ini into apps_conf, or null if the file is absent; read
		/// errors are logged and leave apps_conf as it was.
		/// </summary>
		public void loadApps()
		{
			try
			{
				if (File.Exists(_FOLDER + "apps.ini"))
				{
					StreamReader keyread = new StreamReader(_FOLDER + "apps.ini", false);
					apps_conf = keyread.ReadLine();
					keyread.Close();
					keyread.Dispose();
				}
				else
				{
					apps_conf = null;
				}
			}
			catch (Exception e)
			{
				GalnonorLog.write("Error loading Apps : " + e.Message, "api");
			}
		}

		/// <summary>
		/// In the delete branch apps_conf keeps its previous value; File.Delete on a missing file
		/// does not throw.
		/// </summary>
		private void saveApps(string p)
		{
			try
			{
				if (p.Contains("|"))
				{
					apps_conf = p;
					StreamWriter keysave = new StreamWriter(_FOLDER + "apps.ini", false);
					keysave.Write(p);
					keysave.Flush();
					keysave.Close();
					keysave.Dispose();
				}
				else
				{
					File.Delete(_FOLDER + "apps.ini");
				}
			}
			catch (Exception e)
			{
				GalnonorLog.write("Error loading Apps : " + e.Message, "api");
			}
		}

		/// <summary>
		/// Queues the tail of a file under its name: the last 1024 bytes, or the whole file if
		/// shorter, decoded with the system default encoding; e.g. a 5000-byte file is read from
		/// offset 3976.
		/// </summary>
		private void addFileContentToAlive(string filename)
		{
			try
			{
				FileStream fs = new FileStream(_FOLDER + filename, FileMode.Open);
				int size = 1024;


				if (fs.Length < 1024)
				{
					size = (int)fs.Length;
				}

				byte[] bytes = new byte[size];

				fs.Seek(-size, SeekOrigin.End);
				int total = fs.Read(bytes, 0, size);
				Console.WriteLine("total " + total);
				add_alive_info(filename, System.Text.Encoding.Default.GetString(bytes));

				fs.Close();
				fs.Dispose();
			}
			catch (Exception e)
			{
				GalnonorLog.write("Reading file log " + filename + " error: " + e.Message);
			}
		}

		/// <summary>
		/// Reports which playlist videos are already in the content folder. For each file whose
		/// name is a value in videos, the id of every Video with that filename is posted as a
		/// repeated videos[] field. Nothing is sent when videos is null or the folder is empty.
		/// </summary>
		public void notify_library(SortedList<Video, string> videos)
		{
			try
			{
				if (videos == null)
				{
					return;
				}

				List<KeyValuePair<string, string>> optionalPOST = new List<KeyValuePair<string, string>>();

				DirectoryInfo dir = new DirectoryInfo(_FOLDER + "content");

				FileInfo[] cFiles = dir.GetFiles();
				if (cFiles.Length == 0)
				{
					return;
				}
				optionalPOST.Add(new KeyValuePair<string, string>("id", plv_id.ToString()));

				foreach (FileInfo fi in cFiles)
				{
					if (videos.ContainsValue(fi.Name))
					{		
						foreach (Video v in videos.Keys)
						{
							if (v.getFilename() == fi.Name)
							{
								optionalPOST.Add(new KeyValuePair<string, string> ("videos[]", v.getIdVideo()+ "" ));
							}
					    }
					}
				}

				post_data(optionalPOST.ToArray(), "player/library", true);

			}
			catch (Exception exc)
			{
				Console.WriteLine(exc.Message);
			}
		}
		/// <summary>
		/// Posts download progress for one video and writes the backend's reply to the downpercent
		/// log.
		/// </summary>
		public void download_progress(int video_id, long total, long downloaded)
		{
			try
			{
				KeyValuePair<string, string>[] data = new KeyValuePair<string, string>[4];
				data[0] = new KeyValuePair<string, string>("video_id", video_id + "");
				data[1] = new KeyValuePair<string, string>("total", total + "");
				data[2] = new KeyValuePair<string, string>("downloaded", downloaded + "");
				data[3] = new KeyValuePair<string, string>("id", plv_id + "");
				GalnonorLog.write(post_data(data, "player/downloading", true), "downpercent");
			}
			catch (Exception exc)
			{
				GalnonorLog.write(exc.Message, "downpercent");
			}
		}
		/// <summary>
		/// Downloads an installer from player/upgrade into the program folder as
		/// u_&lt;yyyyMMddHHmmss&gt;.exe and starts it with the program folder as working directory;
		/// the same time stamp appears in the URL and in the file name. Failures go to the console.
		/// </summary>
		public void upgrade()
		{
			try
			{
				WebClient web = new WebClient();
				web.Proxy = WP;
				web.Headers.Add("user-agent", "Mozilla/5.0 GalnoNor/" + galnonorSystem._VER);
				web.Headers.Add("Referer", "player-" + plv_id);
				String suffix = DateTime.Now.ToString("yyyyMMddHHmmss");
				web.DownloadFile("http://" + api_url + "/" + api_ver + "/player/upgrade/" + "id/" + plv_id + "/rnd/" + suffix, API._FOLDER + "u_" + suffix + ".exe");
				web.Dispose();


				ProcessStartInfo PSI = new ProcessStartInfo();
				PSI.WorkingDirectory = API._FOLDER;
				PSI.FileName = API._FOLDER + "u_" + suffix + ".exe";
				Process.Start(PSI);
			}
			catch (Exception exc)
			{
				Console.Write(exc.Message);
			}
		}

		/// <summary>
		/// Wraps the comma-joined JSON objects in brackets to form an array; with resend the array
		/// goes to player/stats/errors/json, otherwise to player/stats/json. A failed post returns
		/// null through post_data.
		/// </summary>
		private string send_stats_jsons(string jsons, bool resend)
		{
			KeyValuePair<string, string>[] data = new KeyValuePair<string, string>[2];

			data[0] = new KeyValuePair<string, string>("jsons", "[" + jsons + "]");
			data[1] = new KeyValuePair<string, string>("id", plv_id.ToString());

			GalnonorLog.write(DateTime.Now + " - Sending  stats ", "stats");

			if (resend)
			{
				return post_data(data, "player/stats/errors/json", true);
			}
			else
			{
				return post_data(data, "player/stats/json", true);
			}

		}

		/// <summary>
		/// Appends the objects as a comma-separated list; e.g. a file holding {a} that receives {b}
		/// and {c} ends as {a},{b},{c}, which sendJSONStats later wraps in brackets.
		/// </summary>
		private void saveJSONs(string[] jsons, string filename)
		{
			try
			{
				string separator = ",";

				string saveString = string.Join(separator, jsons);

				// if file exists the data is appended, so the separator must be prepended
				if (File.Exists(_FOLDER + "stats/" + filename))
				{
					saveString = separator + saveString;
				}


				StreamWriter sw = new StreamWriter(_FOLDER + "stats/" + filename, true);
				sw.Write(saveString);
				sw.Flush();
				sw.Close();
				sw.Dispose();
				sw.Close();
			}
			catch (Exception e)
			{
				GalnonorLog.write(DateTime.Now + " save error " + e.Message, "stats");
			}
		}

		/// <summary>
		/// True when the text parses as one JSON object; sendJSONStats uses it to check a whole
		/// file's list at once.
		/// </summary>
		private bool validateJSON(string jsonTXT)
		{
			try
			{
				JObject base_datos = JObject.Parse(jsonTXT);

				return true;
			}
			catch (Exception e)
			{
				GalnonorLog.write(DateTime.Now + "Error has occurred reading json " + jsonTXT + " stats: " + e.Message, "stats");

				return false;
			}
		}
		/// <summary>
		/// Returns the text unchanged if it parses as a JSON object, otherwise defaultString, after
		/// logging the rejected text.
		/// </summary>
		private string forceJSON(string jsonTXT, string defaultString)
		{
			try
			{
				JObject base_datos = JObject.Parse(jsonTXT);

				return jsonTXT;
			}
			catch (Exception e)
			{
				GalnonorLog.write(DateTime.Now + "Error has occurred reading json " + jsonTXT + " stats: " + e.Message, "stats");

				return defaultString;
			}
		}

		/// <summary>
		/// Merges every *.json stats file into today's yyyyMMdd.pack file, replacing unparseable
		/// ones with {}, and then deletes the originals.
		/// </summary>
		public void packStats()
		{
			string ext = "json";


			// ---- JSon files;
			DirectoryInfo statsDir;
			FileInfo[] stats;
			int count;
			string[] files;
			string[] data;
			string emptyJSON;

			try
			{

				statsDir = new DirectoryInfo(API._FOLDER + "stats");
				stats = statsDir.GetFiles("*." + ext);

				if (stats.Length == 0)
				{
					return;
				}
				count = stats.Length;

				GalnonorLog.write(DateTime.Now + " Packing " + stats.Length + " " + ext + " stats files ", "stats");

				files = new string[count];
				data = new string[count];
				emptyJSON = "{}";

				for (int i = 0; i < count; i++)
				{
					try
					{
						// Only a file that was read goes into the list to delete.
						data[i] = forceJSON(File.ReadAllText(API._FOLDER + "stats/" + stats[i].Name), emptyJSON);
						files[i] = API._FOLDER + "stats/" + stats[i].Name;
					}
					catch (Exception e)
					{
						GalnonorLog.write(DateTime.Now + "Error has occurred reading " + ext + " stats: " + e.Message, "api");
					}
				}

				// save pack is required
				saveJSONs(data, DateTime.Now.ToString("yyyyMMdd") + ".pack");
				// removeFiles runs only after the pack has been written and deletes just the files
				// read above.
				removeFiles(files);

			}
			catch (Exception e)
			{
				GalnonorLog.write(e.Message, "stats");
				string msg = e.Message;
				msg = msg.Replace("\\", "\\\\");
				msg = msg.Replace("\"", "\\\"");

				save_error(18, 1, "{ \"message\": \"send_stats : " + msg + " \"}", false);
			}


		}

		/// <summary>
		/// Sends one stats file per call, the first one GetFiles lists: *.pack files when bad is
		/// false, *.bad files when it is true.
		/// </summary>
		public void sendJSONStats(bool bad)
		{

			string type = "pack";

			if (bad)
			{
				type = "bad";
			}


			// ---- JSon files;
			DirectoryInfo statsDir;
			FileInfo[] stats;
			int count;
			string[] files;
			string[] data;
			string emptyJSON;
			bool error;

			try
			{

				statsDir = new DirectoryInfo(API._FOLDER + "stats");
				stats = statsDir.GetFiles("*." + type);

				if (stats.Length == 0)
				{
					return;
				}


				// only send one file at a time
				count = 1;

				if (stats.Length < count)
				{
					count = stats.Length;
				}

				GalnonorLog.write(DateTime.Now + " Reading " + stats.Length + " " + type + " stats files ", "stats");

				files = new string[count];
				data = new string[count];
				emptyJSON = "{}";

				for (int i = 0; i < count; i++)
				{
					try
					{
						files[i] = API._FOLDER + "stats/" + stats[i].Name;
						string dataString = File.ReadAllText(API._FOLDER + "stats/" + stats[i].Name);
						// The file holds comma-separated objects, so it is wrapped as
						// {"data":[...]} to test the whole list; an invalid file is replaced by
						// {}.
						if (validateJSON("{ \"data\":[ " + dataString + "]}"))
						{
							data[i] = dataString;
						}
						else
						{
							data[i] = emptyJSON;
						}
					}
					catch (Exception e)
					{
						GalnonorLog.write(DateTime.Now + "Error has occurred reading " + type + " stats: " + e.Message, "api");
					}
				}

				error = (send_stats_jsons(String.Join(",", data), bad) == null);

				// A failed pack is copied into the current hour's yyyyMMddHH.bad file; a failed
				// bad file is left as it is.
				if (error)
				{
					if (!bad)
					{
						// corrupted? let's keep it safe
						saveJSONs(data, DateTime.Now.ToString("yyyyMMddHH") + ".bad");
					}
					GalnonorLog.write(DateTime.Now + " - API Sending " + type + " stats response error ", "stats");
				}
				else
				{
					GalnonorLog.write(DateTime.Now + " Sent " + files.Length + " " + type + " stats ", "stats");
				}

				// Must resend or expended stats - resend bad files for server report
				if (!bad || !error)
				{
					// Outcomes: a sent pack is deleted, a failed pack is deleted after its copy to
					// .bad, a sent bad file is deleted, and a failed bad file is kept for a later
					// call.
					removeFiles(files);
				}
			}
			catch (Exception e)
			{
				GalnonorLog.write(e.Message, "stats");

				string msg = e.Message;
				msg = msg.Replace("\\", "\\\\");
				msg = msg.Replace("\"", "\\\"");

				save_error(18, 1, "{ \"message\": \"send_stats : " + msg + " \"}", false);
			}


		}


		/// <summary>
		/// Deletes each path on its own, so one failure is logged and the others still go ahead.
		/// </summary>
		private void removeFiles(string[] files)
		{
			foreach (string file in files)
			{
				try
				{
					File.Delete(file);
				}
				catch (Exception e)
				{
					GalnonorLog.write(DateTime.Now + "  " + e.Message, "stats");
				}
			}
		}

		/// <summary>
		/// Writes one error record as JSON to log/&lt;tstamp&gt;_&lt;plv_id&gt;.error; errorJSONMSG
		/// is inserted as raw JSON, so callers pass a complete object. When screenshot is true, a
		/// full screenshot log/&lt;tstamp&gt;_&lt;plv_id&gt;.jpg is saved as well.
		/// </summary>
		public void save_error(int errorID, int senderID, string errorJSONMSG, bool screenshot)
		{
			try
			{
				long tstamp = GalnonorTime.getTimestamp();
				string XML = "{ \"senderID\": \"" + senderID + "\" ,\"tstamp\": \"" + tstamp + "\", " +
						   "\"errorID\": \"" + errorID + "\", \"errorMessage\":" + errorJSONMSG + "}";

				StreamWriter content = new StreamWriter(_FOLDER + "log/" + tstamp + "_" + plv_id + ".error", false);

				if (screenshot)
				{
					screenshoot(tstamp+"_"+plv_id);
				}

				content.Write(XML);
				content.Flush();
				content.Close();
				content.Dispose();
			}
			catch (Exception e)
			{
				GalnonorLog.write("error al guardar el error: " + e.Message, "api");
			}
		}

		public void send_errors()
		{

			try
			{
				DirectoryInfo dir = new DirectoryInfo(_FOLDER + "log");

				// Getting "err Files" Files
				FileInfo[] cFiles = dir.GetFiles("*.error");

				int i = 0;
				foreach (FileInfo fi in cFiles)
				{
					try
					{
						//will read every error file and report to the server
						StreamReader r = new StreamReader(_FOLDER + "log/" + fi.Name);
						string message = r.ReadLine();
						// Example: 123456_12.error gives tstamp 123456 and base name 123456_12,
						// which is used to find 123456_12.jpg.
						string tstamp = fi.Name.Split('_')[0];
						string filename = fi.Name.Split('.')[0];
						i++;

						r.Close();
						//this will delete the current error file;
						fi.Delete();

						// The file is already deleted at this point, so neither a failed post nor
						// quiet mode keeps it; only its first line was read as the message.
						KeyValuePair<string, string>[] data = new KeyValuePair<string, string>[3];
						data[0] = new KeyValuePair<string, string>("id", plv_id.ToString());
						data[1] = new KeyValuePair<string, string>("tstamp", tstamp);
						data[2] = new KeyValuePair<string, string>("message", message);
						String result = "";
						if (quiet == 0)
						{
							result = post_data(data, "player/errors", true);
						}
						if (File.Exists(_FOLDER + "log/" + filename + ".jpg")) {
							if (quiet == 0) {
								upload_error(result, _FOLDER + "log/" + filename + ".jpg");
							}
							File.Delete(_FOLDER + "log/" + filename + ".jpg");
						}
					}
					catch (Exception e)
					{
						GalnonorLog.write("Error has occurred one error: " + e.Message, "api");
					}

				}


			}
			catch (Exception e)
			{
				GalnonorLog.write("Error has occurred reading errors: " + e.Message, "api");
			}
		}

		public void send_232_log()
		{

			try
			{
				DirectoryInfo dir = new DirectoryInfo(_FOLDER + "log");

				// Getting "232 log" Files
				FileInfo[] cFiles = dir.GetFiles("*.232");

				foreach (FileInfo fi in cFiles)
				{
					try
					{
						//will read every log file and report to the server
						StreamReader r = new StreamReader(_FOLDER + "log/" + fi.Name);
						string message = r.ReadLine();

						int size = 3;
						// The name is split at the first underscore only; e.g. 123456_5.232 gives
						// screen_id 5.232, extension included. A name without an underscore sends
						// no screen_id.
						string[] idSensorX = fi.Name.Split(new char[] { '_' }, 2);

						r.Close();

						if (idSensorX.Length == 2)
						{
							size++;
						}


						KeyValuePair<string, string>[] data = new KeyValuePair<string, string>[size];
						data[0] = new KeyValuePair<string, string>("id", plv_id.ToString());
						data[1] = new KeyValuePair<string, string>("message", message);
						if (idSensorX.Length == 2)
						{
							data[2] = new KeyValuePair<string, string>("screen_id", idSensorX[1]);
						}

						if (post_data(data, "player/devices/log", true) != null)
						{
							//this will delete the current log file;
							fi.Delete();
						}
					}
					catch (Exception e)
					{
						GalnonorLog.write("Error has occurred one 232 log: " + e.Message, "api");
					}

				}


			}
			catch (Exception e)
			{
				GalnonorLog.write("Error has occurred reading 232 log: " + e.Message, "api");
			}
		}


		/// <summary>
		/// Posts every key/value of content after the device id; a key or value that is not a
		/// string makes the cast throw, and then nothing is sent.
		/// </summary>
		public void downloaded(Hashtable content)
		{
			try
			{
				KeyValuePair<string, string>[] myData = new KeyValuePair<string, string>[content.Count + 1];

				myData[0] = new KeyValuePair<string, string>("id", plv_id.ToString());

				int offset = 1;
				foreach (DictionaryEntry item in content)
				{
					myData[offset] = new KeyValuePair<string, string>((string)item.Key, (string)item.Value);
					offset++;
				}

				post_data(myData, "player/downloaded", true);
			}
			catch (Exception e)
			{
				Console.WriteLine("downloaded: " + e.Message);
			}
		}

		/// <summary>
		/// Returns the first IPv4 address of this host's DNS entry ("InterNetwork" is the
		/// AddressFamily name for IPv4), or "-" when there is none or the lookup fails.
		/// </summary>
		private String GetComputer_LanIP()
		{
			try
			{
				string strHostName = Dns.GetHostName();
				IPHostEntry ipEntry = Dns.GetHostEntry(strHostName);

				foreach (IPAddress addr in ipEntry.AddressList)
				{
					if (addr.AddressFamily.ToString() == "InterNetwork")
					{
						return addr.ToString();
					}
				}
			}
			catch (Exception)
			{
			}

			return "-";
		}


		/// <summary>
		/// Record with public get/set properties for one statistics entry, so a JSON mapper can
		/// fill it by property name; seconds holds strings.
		/// </summary>
		public class JSONStats
		{
			public int plv { get; set; }
			public int content { get; set; }
			public int campaign { get; set; }
			public int hour { get; set; }
			public int year { get; set; }
			public IList<string> seconds { get; set; }
			public int total { get; set; }

			public JSONStats()
			{
			}
		}
	}

	
}
