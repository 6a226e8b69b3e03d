/*
 * A Video is a Content with attachments, an XML flag and a download strategy object that performs
 * the transfer; download hands itself and the proxy to that strategy. The strategy is chosen at
 * construction and swapped by setTorrent and setServer, so whichever was set last decides how the
 * next download runs.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.IO;

namespace calderex
{
	public class Video:Content
	{
		protected Plantilla template;
		protected List<Content> adjunto = new List<Content>();
		protected bool xml;
		protected bool torr;
		protected downloadStrategy strategy;

		/// <summary>
		/// Declared without override, so it replaces the base check only when called through a
		/// Video reference.
		/// </summary>
		public bool inTime() {
			return(false);
		}

		public bool cleanOutOfDate() {
			foreach(Content c in this.adjunto) {
				c.cleanOutOfDate();
			}
			return(true);
		}

		/// <summary>
		/// Acts only when the value changes. Switching to direct also clears the downloaded flag.
		/// </summary>
		public void setTorrent(bool b) {
			if(b!=this.torr) {
				this.torr=b;
				if(b) {
					this.strategy=new downloadTorrent();
				} else {
					this.strategy=new downloadDirect();
					this.descargado=false;
					GalnonorLog.write(this.filename+" cambiado a DD");
				}
			}
		}

		public List<Content> getAdjunto() { return(adjunto); }
		public bool tienePlantilla() {return(template!=null);}
		public bool tieneXML() {return(this.xml);}
		
		public bool isTorrent() {return(this.torr);}

		public void setServer() {
			this.strategy=new downloadServer();
		}

		public void addAdjunto(Content a) { this.adjunto.Add(a); }
				
		private static FileStream GetFileStream(string pathName)
		{
			return new FileStream(pathName, 
			                      FileMode.Open, 
			                      FileAccess.Read, 
			                      FileShare.ReadWrite);
		}
		
		/// <summary>
		/// Hashes the file in temp with SHA-1 and compares the hex digits to hash, ignoring case.
		/// The file is opened with shared read/write so another writer can keep it open.
		/// </summary>
		public override bool testHash(){
			string s="";
			string returnValue="";
			byte[] myHash;

			SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
			try {
				using (FileStream streamFitxer = GetFileStream(Content._FOLDER+"temp\\"+this.getFilename())) {
					myHash=sha1.ComputeHash(streamFitxer);
				}
				returnValue = BitConverter.ToString(myHash);
				returnValue = returnValue.Replace("-", "");               
				s=returnValue;
			} catch (Exception e) {
				GalnonorLog.write(e.Message,e.TargetSite.ToString());
				return(s.Equals(this.hash));
			}
			GalnonorLog.write(DateTime.Now.ToString()+" - "+s);
			return(s.ToLower().Equals(this.hash.ToLower()));
		}
		
		
		private void _setup(int id_video,string archivo,string hash,bool xml) {
			this.filename=archivo;
			this.hash=hash;
			this.id_video=id_video;
			// Needs id_video set first, because the update file name is built from it.
			this.updated=readUpdatedFile();
			this.xml=xml;
			auto=0;
			outOfDate=0;
		}
		
		public Video(int id_video,string archivo,string hash,bool xml) {
			this.strategy=new downloadDirect();
			_setup(id_video, archivo, hash, xml);
		}
		
		public Video(int id_video,string archivo,string hash,bool xml,bool torrent) {
			if(torrent) {
				this.strategy=new downloadTorrent();
			} else {
				this.strategy=new downloadDirect();
			}
			this.torr=torrent;
			_setup(id_video, archivo, hash, xml);		
		}

		/// <summary>
		/// Leaves strategy null, so download throws until setServer or setTorrent(true) runs.
		/// </summary>
		public Video() {
		}

		public void download(System.Net.WebProxy WP) {
			this.strategy.download(this,WP);
		}
		
		public void download(System.Net.WebProxy WP,string servername) {
			this.strategy.download(this,WP,servername);
		}
	}
}
