/*
 * Holds the server's videos, attachments and templates in id-keyed sorted lists, picks the
 * playlist to play from weekday and start-time rules, and fetches media over HTTP through a proxy.
 * Every fetch lands first in the temp folder under the program directory. It is then copied to its
 * final folder, videos\originales for media or videos\plantillas\<project>\<template> for template
 * files, and the temp copy is deleted. The overloads taking servername use that host; the others
 * use galnonorSystem._FILESERVER. descarga walks attachments and videos and reports whether
 * anything new arrived.
 */
using System;
using System.Collections.Generic;

using System.Net;
using System.IO;
using System.Reflection;

namespace calderex
{
	public class galnonorSvr
	{
		/// <summary>
		/// Keyed by id, so Values iterates in ascending id order.
		/// </summary>
		protected SortedList<int, Video> videos=new SortedList<int, Video>();
		protected SortedList<int,Adjunto> adjuntos=new SortedList<int,Adjunto>();
		protected SortedList<int, Plantilla> plantillas=new SortedList<int, Plantilla>();
		/// <summary>
		/// Same folder rule as Content._FOLDER: the assembly's directory plus a backslash.
		/// </summary>
		public static string _FOLDER=Assembly.GetExecutingAssembly ().Location.Substring (
			0,
			Assembly.GetExecutingAssembly ().Location.LastIndexOf(System.IO.Path.DirectorySeparatorChar)
			) + "\\";
		public string vactual;
		public int pactual;
		protected int maxDuration;
		public long _act;
		protected playlist[] playlists;
		protected WebProxy _AWP;

		public int getMaxDuration() {
			return (this.maxDuration);
		}

		/// <summary>
		/// Returns the id of the playlist that should be active now, or 0 when none applies.
		/// Today's candidates must be flagged for this weekday, have a start date not in the
		/// future, and have a start minute before the current minute of the day; among several, the
		/// latest start wins. Example: at 14:30 the clock value is 870, so lists starting at 480
		/// and 840 qualify and 840 is chosen.
		/// </summary>
		public long getPlaylist() {
			long find=0;
			//Busca la primera playlist con horaini < HORA actual
			System.Collections.ArrayList candidatos=new System.Collections.ArrayList ();
			playlist plistTemp;

			//primero recoge playlists del dia
			int temp_day = galnonorSystem.Utils.getDay();
			foreach (playlist p in playlists) {
				if (p.day (temp_day)) {
					if (p.fechaInicio() <= DateTime.Now) {
						// horaInicio is minutes after midnight and is compared strictly, so a list
						// starting exactly now is not yet a candidate.
						if (p.horaInicio () < (DateTime.Now.Minute + (DateTime.Now.Hour * 60))) {
							candidatos.Add (p);
						}
					}
				}
			}
			if (candidatos.Count == 1) {
				return (((playlist)candidatos[0]).getIdPlaylist());
			} else if (candidatos.Count>1) {
				//más de una opción, me quedo con la de hora mayor
				plistTemp = ((playlist)candidatos[0]);
				foreach (playlist ptemp in candidatos) {
					if (ptemp.horaInicio () > plistTemp.horaInicio ()) {
						plistTemp = ptemp;
					}
				}
				return (plistTemp.getIdPlaylist());
			} else {
				//0 candidatos
				if (candidatos.Count == 0) {
					//vamos hacia atrás
					//rotación!
					for(int i=1;i<7;i++) {
							temp_day--;
							// Wraps the weekday index, so the day before 0 is 6.
							if(temp_day==-1) {
								temp_day=6;
							}
							foreach (playlist p in playlists) {
								if (p.day (temp_day)) {
									// The start date must be on or before the same time i days
									// ago, so a list whose dates begin today is not picked for an
									// earlier day.
									if (p.fechaInicio() <= DateTime.Now.AddDays(i*-1)) {
										candidatos.Add (p);
									}
								}
							}
							if (candidatos.Count == 1) {
								return (((playlist)candidatos[0]).getIdPlaylist());
							} else if (candidatos.Count>1) {
								//más de una opción, me quedo con la de hora mayor
								plistTemp = ((playlist)candidatos[0]);
								foreach (playlist ptemp in candidatos) {
									if (ptemp.horaInicio () > plistTemp.horaInicio ()) {
										plistTemp = ptemp;
									}
								}
								return (plistTemp.getIdPlaylist());
							}
					}
				}
			}
			return (find);
		}

		/// <summary>
		/// Fetches videos/originales/&lt;encoded name&gt; from the default file server into temp
		/// under the bare file name. The query's plv carries this player's name and id carries a
		/// random value per request. Returns false after logging any failure.
		/// </summary>
		protected bool download(string filename,WebProxy WProxy) {
			WebClient webClient=null;
			try {
				webClient= new WebClient ();
				webClient.Proxy = WProxy;
				GalnonorLog.write(DateTime.Now.ToString()+" - Descargando : "+galnonorSystem.Utils.urlencode(filename));
				webClient.DownloadFile("http://"+galnonorSystem._FILESERVER+"/videos/originales/"+galnonorSystem.Utils.urlencode(
					filename
				) + "?plv=" + galnonorSystem._NAME + "&id=" + galnonorSystem.Utils.ValorAleatorio(), _FOLDER + "temp\\" + Path.GetFileName(filename));
				GalnonorLog.write(DateTime.Now.ToString() + " - Fin de Descarga : "+galnonorSystem.Utils.urlencode(filename));
			} catch (Exception ex) {
				if(webClient!=null) {
					webClient.Dispose ();
				}
				GalnonorLog.write (DateTime.Now.ToString() + " - ERROR al descargar "+galnonorSystem.Utils.urlencode(filename)+" : "+ex.Message);
				return (false);
			}
			// The client is disposed on both paths, and success is reported only after
			// DownloadFile returns.
			if(webClient!=null) {
				webClient.Dispose ();
			}
			return (true);
		}

		/// <summary>
		/// Template fetch that does nothing for an empty name and skips work when the file already
		/// exists in videos\plantillas\&lt;project&gt;\&lt;template&gt;; both cases return true.
		/// Otherwise it downloads to temp, creates the target folder, copies with overwrite and
		/// deletes the temp file.
		/// </summary>
		protected bool xdownload(string filename,string id_plantilla,string id_proyecto,WebProxy WProxy) {
			WebClient webClient = null;
			string fnamenospaces=galnonorSystem.Utils.urlencode (filename);
			// The local name is taken from the urlencode result, so the stored file carries that
			// spelling rather than the raw name.
			string localname=Path.GetFileName (fnamenospaces);
			try {
				if (filename!="") {
                    // Presence is checked in the final folder, not in temp.
                    if (!File.Exists(_FOLDER + "videos\\plantillas\\" + id_proyecto + "\\" + id_plantilla + "\\" + localname)) {
						webClient = new WebClient ();
						webClient.Proxy = WProxy;
                        GalnonorLog.write(DateTime.Now.ToString() + " - Descargando : " + fnamenospaces);                        
                        webClient.DownloadFile("http://" + galnonorSystem._FILESERVER + "/videos/plantillas/"+id_proyecto+"/"+id_plantilla+"/" + (
							fnamenospaces
						) + "?plv=" + galnonorSystem._NAME + "&id=" + galnonorSystem.Utils.ValorAleatorio(), _FOLDER + "temp\\" + localname);
                        GalnonorLog.write(DateTime.Now.ToString() + " - Fin de Descarga : http://" + galnonorSystem._FILESERVER + "/videos/plantillas/"+id_proyecto+"/"+id_plantilla+"/" + fnamenospaces + "?id=" + galnonorSystem.Utils.ValorAleatorio());
                        // The folder is created only after a successful download. CreateDirectory
                        // does nothing if the folder already exists.
                        Directory.CreateDirectory(_FOLDER + "videos\\plantillas\\" + id_proyecto + "\\" + id_plantilla + "\\");
                        File.Copy(_FOLDER + "temp\\" + localname, _FOLDER + "videos\\plantillas\\" + id_proyecto + "\\" + id_plantilla + "\\" + localname, true);
                        File.Delete(_FOLDER + "temp\\" + localname);
					}
				}
			} catch (Exception ex) {
				if(webClient!=null) {
					webClient.Dispose ();
				}
				GalnonorLog.write (DateTime.Now.ToString() + " - ERROR al descargar "+galnonorSystem.Utils.urlencode(filename)+" : "+ex.Message);
				return (false);
			}
			if (webClient!=null) {
				webClient.Dispose ();
			}
			return (true);
		}

        /// <summary>
        /// Same as xdownload, but always downloads and overwrites an existing template file.
        /// </summary>
        protected bool xdownload2(string filename, string id_plantilla, string id_proyecto, WebProxy WProxy)
        {
            WebClient webClient = null;
            string fnamenospaces = galnonorSystem.Utils.urlencode(filename);
            string localname = Path.GetFileName(fnamenospaces);
            try
            {
                if (filename != "")
                {
                        webClient = new WebClient();
                        webClient.Proxy = WProxy;
                        GalnonorLog.write(DateTime.Now.ToString() + " - Descargando : " + fnamenospaces);
                        webClient.DownloadFile("http://" + galnonorSystem._FILESERVER + "/videos/plantillas/" + id_proyecto + "/" + id_plantilla + "/" + (
                            fnamenospaces
                        ) + "?plv=" + galnonorSystem._NAME + "&id=" + galnonorSystem.Utils.ValorAleatorio(), _FOLDER + "temp\\" + localname);
                        GalnonorLog.write(DateTime.Now.ToString() + " - Fin de Descarga : http://" + galnonorSystem._FILESERVER + "/videos/plantillas/" + id_proyecto + "/" + id_plantilla + "/" + fnamenospaces + "?id=" + galnonorSystem.Utils.ValorAleatorio());
                        Directory.CreateDirectory(_FOLDER + "videos\\plantillas\\" + id_proyecto + "\\" + id_plantilla + "\\");
                        File.Copy(_FOLDER + "temp\\" + localname, _FOLDER + "videos\\plantillas\\" + id_proyecto + "\\" + id_plantilla + "\\" + localname, true);
                        File.Delete(_FOLDER + "temp\\" + localname);
                }
            }
            catch (Exception ex)
            {
                if (webClient != null)
                {
                    webClient.Dispose();
                }
                GalnonorLog.write(DateTime.Now.ToString() + " - ERROR al descargar " + galnonorSystem.Utils.urlencode(filename) + " : " + ex.Message);
                return (false);
            }
            if (webClient != null)
            {
                webClient.Dispose();
            }
            return (true);
        }


		/// <summary>
		/// Same as download, but fetches from servername instead of the default file server.
		/// </summary>
		protected bool download(string filename,WebProxy WProxy,string servername) {
			WebClient webClient=null;
			try {
				webClient= new WebClient ();
				webClient.Proxy = WProxy;
				GalnonorLog.write(DateTime.Now.ToString()+" - Descargando : "+galnonorSystem.Utils.urlencode(filename));
				webClient.DownloadFile("http://"+servername+"/videos/originales/"+galnonorSystem.Utils.urlencode(
					filename
				) + "?plv=" + galnonorSystem._NAME + "&id=" + galnonorSystem.Utils.ValorAleatorio(), _FOLDER + "temp\\" + Path.GetFileName(filename));
				GalnonorLog.write("Fin de Descarga : "+galnonorSystem.Utils.urlencode(filename));
			} catch (Exception ex) {
				if(webClient!=null) {
					webClient.Dispose ();
				}
				GalnonorLog.write (DateTime.Now.ToString() + " - ERROR al descargar "+galnonorSystem.Utils.urlencode(filename)+" : "+ex.Message);
				return (false);
			}
			if(webClient!=null) {
				webClient.Dispose ();
			}
			return (true);
		}

		/// <summary>
		/// Server-specific twin of xdownload, with the same skip-if-present rule and the same move
		/// from temp to the template folder.
		/// </summary>
		protected bool xdownload(string filename,string id_plantilla,string id_proyecto,WebProxy WProxy,string servername) {
			WebClient webClient = null;
			string fnamenospaces=galnonorSystem.Utils.urlencode (filename);
			string localname=Path.GetFileName (fnamenospaces);
			try {
				if (filename!="") {
                    if (!File.Exists(_FOLDER + "videos\\plantillas\\" + id_proyecto + "\\" + id_plantilla + "\\" + localname)) {
						webClient = new WebClient ();
						webClient.Proxy = WProxy;
                        GalnonorLog.write(DateTime.Now.ToString() + " - Descargando : " + fnamenospaces);                        
                        webClient.DownloadFile("http://" + servername + "/videos/plantillas/"+id_proyecto+"/"+id_plantilla+"/" + (
							fnamenospaces
						) + "?plv=" + galnonorSystem._NAME + "&id=" + galnonorSystem.Utils.ValorAleatorio(), _FOLDER + "temp\\" + localname);
                        GalnonorLog.write(DateTime.Now.ToString() + " - Fin de Descarga : http://" + servername + "/videos/plantillas/"+id_proyecto+"/"+id_plantilla+"/" + fnamenospaces + "?id=" + galnonorSystem.Utils.ValorAleatorio());
                        Directory.CreateDirectory(_FOLDER + "videos\\plantillas\\" + id_proyecto + "\\" + id_plantilla + "\\");
                        File.Copy(_FOLDER + "temp\\" + localname, _FOLDER + "videos\\plantillas\\" + id_proyecto + "\\" + id_plantilla + "\\" + localname, true);
                        File.Delete(_FOLDER + "temp\\" + localname);
					}
				}
			} catch (Exception ex) {
				if(webClient!=null) {
					webClient.Dispose ();
				}
				GalnonorLog.write (DateTime.Now.ToString() + " - ERROR al descargar "+galnonorSystem.Utils.urlencode(filename)+" : "+ex.Message);
				return (false);
			}
			if (webClient!=null) {
				webClient.Dispose ();
			}
			return (true);
		}

        /// <summary>
        /// Server-specific twin of xdownload2, which always refetches.
        /// </summary>
        protected bool xdownload2(string filename, string id_plantilla, string id_proyecto, WebProxy WProxy, string servername)
        {
            WebClient webClient = null;
            string fnamenospaces = galnonorSystem.Utils.urlencode(filename);
            string localname = Path.GetFileName(fnamenospaces);
            try
            {
                if (filename != "")
                {
                    webClient = new WebClient();
                    webClient.Proxy = WProxy;
                    GalnonorLog.write(DateTime.Now.ToString() + " - Descargando : " + fnamenospaces);
                    webClient.DownloadFile("http://" + servername + "/videos/plantillas/" + id_proyecto + "/" + id_plantilla + "/" + (
                        fnamenospaces
                    ) + "?plv=" + galnonorSystem._NAME + "&id=" + galnonorSystem.Utils.ValorAleatorio(), _FOLDER + "temp\\" + localname);
                    GalnonorLog.write(DateTime.Now.ToString() + " - Fin de Descarga : http://" + servername + "/videos/plantillas/" + id_proyecto + "/" + id_plantilla + "/" + fnamenospaces + "?id=" + galnonorSystem.Utils.ValorAleatorio());
                    Directory.CreateDirectory(_FOLDER + "videos\\plantillas\\" + id_proyecto + "\\" + id_plantilla + "\\");
                    File.Copy(_FOLDER + "temp\\" + localname, _FOLDER + "videos\\plantillas\\" + id_proyecto + "\\" + id_plantilla + "\\" + localname, true);
                    File.Delete(_FOLDER + "temp\\" + localname);
                }
            }
            catch (Exception ex)
            {
                if (webClient != null)
                {
                    webClient.Dispose();
                }
                GalnonorLog.write(DateTime.Now.ToString() + " - ERROR al descargar " + galnonorSystem.Utils.urlencode(filename) + " : " + ex.Message);
                return (false);
            }
            if (webClient != null)
            {
                webClient.Dispose();
            }
            return (true);
        }


		/// <summary>
		/// Syncs attachments and then videos from servername. Returns true if any attachment was
		/// fetched or any missing video now exists on disk. An exception stops the pass and returns
		/// whatever was gathered so far.
		/// </summary>
		public bool descarga(WebProxy WProxy,string servername) {
			bool ret=false;
			int z;
			try {
				GalnonorLog.write (DateTime.Now.ToString () + " - adjuntos" + adjuntos.Count);
				for (z=0; z<adjuntos.Count; z++) {
					// An attachment is fetched when inTime() reports a changed timestamp or when
					// its file is missing from videos\originales.
					if (adjuntos.Values[z].inTime () || !File.Exists(_FOLDER + "videos\\originales\\" + adjuntos.Values[z].getFilename())) {
						GalnonorLog.write (DateTime.Now.ToString () + " - Descargando Adjunto: " + adjuntos.Values[z].getFilename ());
						if (download (adjuntos.Values[z].getFilename (), WProxy, servername)) {
							// Overwrites the previous copy, then removes the temp file.
							File.Copy (_FOLDER + "temp\\" + adjuntos.Values[z].getFilename (), _FOLDER + "videos\\originales\\" + adjuntos.Values[z].getFilename (), true);
							File.Delete (_FOLDER + "temp\\" + adjuntos.Values[z].getFilename ());
							// For a Content, setDescargado also saves the timestamp, so the same
							// attachment is not refetched on the next pass unless its timestamp
							// changes again.
							adjuntos.Values[z].setDescargado (true);
							ret = true;
							GalnonorLog.write (DateTime.Now.ToString () + " - Fin de Descarga : " + adjuntos.Values[z].getFilename ());
							adjuntos.Values[z].downloaded ();
						}
					}
				}
				foreach (Video v in this.videos.Values) {
                    if (!File.Exists(_FOLDER + "videos\\originales\\" + v.getFilename ())) {
						// Forces the server strategy, so the video is pulled from servername
						// whatever strategy it had before.
						v.setServer ();
						v.download (WProxy,servername);
						// Success is judged by the file appearing in videos\originales after the
						// strategy runs.
						ret = ret || File.Exists(_FOLDER + "videos\\originales\\" + v.getFilename ());
					}
					// Every video's flag is reset from disk presence, including videos that were
					// already there.
					v.setDescargado (File.Exists(_FOLDER + "videos\\originales\\" + v.getFilename ()));
				}
				return (ret);
			} catch (Exception ex) {
				GalnonorLog.write (DateTime.Now.ToString () + " - Error en Descarga: ");
				GalnonorLog.write (ex.Message);
			}
			return (ret);
		}
	}
}
