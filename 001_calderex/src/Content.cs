/*
 * Base for downloadable items keyed by a video id, holding the file name, expected hash, size, a
 * downloaded flag and an update timestamp. The timestamp is mirrored in content/log/<id>.update
 * under the program folder. setDescargado writes the in-memory value to that file and inTime
 * compares the two, so an item reads as changed until it is marked downloaded again.
 * cleanOutOfDate removes expired files, using the time recorded by downloaded().
 */
using System;
using System.IO;
using System.Reflection;

namespace calderex
{
	public abstract class Content:IComparable
	{
		/// <summary>
		/// Folder of the running assembly with a trailing backslash; for example, C:\app\x.exe
		/// gives C:\app\. Every path in this class is built on it.
		/// </summary>
		public static string _FOLDER=Assembly.GetExecutingAssembly().Location.Substring(0,Assembly.GetExecutingAssembly ().
			Location.LastIndexOf(System.IO.Path.DirectorySeparatorChar))+"\\";
		protected int outOfDate;
		protected int auto;
		protected int id_video;
		protected string filename;
		protected string hash;
		protected bool descargado;
		protected int size;
		protected DateTime latestDownload;
		protected long updated;

		public abstract bool testHash();
		/// <summary>
		/// updated is read from the id's update file once the id is set (Video._setup, Adjunto.setID).
		/// </summary>
		public Content ()
		{
		}

		/// <summary>
		/// Orders items by id_video, ascending. obj must be a Content, or the cast throws.
		/// </summary>
		int IComparable.CompareTo(object obj) {
			Content o=(Content) obj;
			if(this.getIdVideo()==o.getIdVideo()) {
				return(0);
			} else if(this.getIdVideo()>o.getIdVideo()) {
				return(1);
			}
			return(-1);
		}

		public void setUpdated(long tstamp) {
			try {
				this.updated=tstamp;
			} catch (Exception e) {
				GalnonorLog.write(e.Message,"download");
			}
		}
		
		public long getUpdated() {
			return(this.updated);
		}

		protected void saveUpdatedFile(long tstamp) {
			try {
				StreamWriter StreamTemplate=new StreamWriter(_FOLDER+"content/log/"+this.id_video+".update",false);
				StreamTemplate.Write (tstamp.ToString ());
				StreamTemplate.Flush ();
				StreamTemplate.Close ();
				StreamTemplate.Dispose ();
			} catch (Exception  e) {
				GalnonorLog.write("Ex saveUpdateFile : "+e.Message,"download");
			}
		}

		/// <summary>
		/// Returns 0 when the file is missing or when its first line does not parse as a long.
		/// </summary>
		protected long readUpdatedFile() {
			try {
				string fname=_FOLDER + "content/log/" + this.id_video+".update";
				if(File.Exists(fname)) {
					StreamReader sreader=new StreamReader(fname);
					string data=sreader.ReadLine();
					sreader.Close();
					sreader.Dispose();
					return(long.Parse(data));
				}
				return(0);
			} catch (Exception e) {
				GalnonorLog.write("content updated log file not found: "+e.Message,"downloads");
				return(0);
			}
		}

		public long getSize() {
			return(this.size);
		}

		public void setSize(int sz) {
			this.size=sz;
		}

		public string getFilename() {
			return(Path.GetFileName(this.filename));
		}

		/// <summary>
		/// Integer division truncates, so a 1536-byte partial file in temp reports 1 KB. Any
		/// failure reports 0.
		/// </summary>
		public long getDownKBytes() {
			long kb=0;
			try {
				FileInfo fi=new FileInfo(_FOLDER+"temp\\"+Path.GetFileName(this.filename));
				kb=fi.Length/1024;
				GalnonorLog.write(kb+" / "+this.size,"downpercent");
			} catch (Exception) {}
			return(kb);
		}

		public virtual string getURL() {
			return("http://"+galnonorSystem._FILESERVER+"/videos/"+galnonorSystem.Utils.urlencode(this.filename));
		}

		public bool tienePlantilla() {
			return(false);
		}

		public string getHash() { return(hash); }
		public int getIdVideo () { return(id_video); }
		public bool getDescargado() {return(this.descargado);}
		/// <summary>
		/// Also persists updated, which makes inTime false until updated changes.
		/// </summary>
		public void setDescargado(bool b) {
			this.descargado=b;
			this.saveUpdatedFile(this.updated);
		}
		public void setFilename(string name) { this.filename=name; }
		public void setHash (string hash)  { this.hash=hash; }

		public bool cleanOutOfDate() {
			bool ret=false;
			// Expiry needs both outOfDate (in hours) and auto above zero. If downloaded() was
			// never called, latestDownload is DateTime.MinValue, so an enabled item expires at
			// once.
			if(this.outOfDate>0 & this.auto>0 && this.latestDownload.AddHours(this.outOfDate)<DateTime.Now) {
				GalnonorLog.write(this.filename+" is out of date","outofdate");
				try {
					File.Delete(_FOLDER+"content\\"+this.getFilename());
				} catch (Exception e) {
					GalnonorLog.write(" - Error deleting "+this.getFilename()+" :"+e.Message,"outofdate");
				}
				this.descargado=false;
				ret=true;
			}
			return(ret);
		}
		
		public void downloaded() {
			this.latestDownload=DateTime.Now;
		}
		
		
		/// <summary>
		/// True while the in-memory timestamp differs from the one last saved, or while no file
		/// exists and updated is nonzero.
		/// </summary>
		public bool inTime() {
			return (this.updated!=this.readUpdatedFile());
		}
	}
}
