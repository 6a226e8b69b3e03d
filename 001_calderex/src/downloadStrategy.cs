/*
 * Downloads a content item's file over HTTP through a caller-given proxy, using one of three
 * strategies derived from downloadStrategy. Each strategy first uses its own isInside check to
 * make sure the item's file name cannot reach outside the target folders. It then builds a request
 * URL from the server name, the urlencoded file name, galnonorSystem._NAME and a random id.
 * downloadTorrent fetches only a .torrent file, and skips the request when that file already
 * exists. downloadDirect and downloadServer download into temp\, keep the file only when the
 * item's hash test passes, and move it to content\ or videos\originales\.
 */
using System;
using System.IO;
using System.Net;

namespace calderex
{
    public abstract class downloadStrategy
    {
        /// <summary>
        /// Each subclass fetches v1's file from servername through WProxy. Exceptions are caught,
        /// logged and returned as false instead of being thrown to the caller.
        /// </summary>
        public abstract bool download(Content v1, WebProxy WProxy, string servername);

        /// <summary>
        /// Overload that sends the request to the default file server, galnonorSystem._FILESERVER.
        /// </summary>
        public bool download(Content v1, WebProxy WProxy)
        {
            return download(v1, WProxy, galnonorSystem._FILESERVER);
        }

        public void dead()
        {
        }
    }

    public class downloadTorrent : downloadStrategy
    {
        /// <summary>
        /// Resolves folder plus name to an absolute path and reports whether it still lies under
        /// folder. For example, with base C:\data\Torrents\ and name ..\a.torrent, the full path
        /// becomes C:\data\a.torrent, which lacks the base prefix, so the result is false. A rooted
        /// name replaces the base in Path.Combine and fails the same way.
        /// </summary>
        private static bool isInside(string folder, string name)
        {
            string baseDir = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            // The trailing separator stops a sibling such as C:\data\Torrents2\ from passing the
            // prefix test for C:\data\Torrents.
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString())) baseDir += Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(baseDir, name));
            // The comparison ignores case, matching Windows path rules.
            return full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }

        public override bool download(Content v1, WebProxy WProxy, string servername)
        {
            string fileName = v1.getFilename();
            WebClient wc = null;
            try
            {
                // A rejected name throws into the catch below, so it is logged and the method
                // returns false without touching the network.
                if (!isInside(galnonorSystem._FOLDER + @"Torrents\", fileName + @".torrent"))
                    throw new ArgumentException("Nombre de archivo no valido: " + fileName);
                // An existing .torrent file is kept, and no request is made for it.
                if (!File.Exists(galnonorSystem._FOLDER + @"Torrents\" + fileName + @".torrent"))
                {
                    wc = new WebClient();
                    wc.Proxy = WProxy;
                    GalnonorLog.write(" - Descargando : " + galnonorSystem.Utils.urlencode(fileName));
                    // The file name is urlencoded in the URL but used unencoded for the local
                    // path.
                    wc.DownloadFile("http://" + servername + @"/videos/torrents/" + galnonorSystem.Utils.urlencode(fileName) + @".torrent" + @"?plv=" + galnonorSystem._NAME + @"&id=" + galnonorSystem.Utils.ValorAleatorio(), galnonorSystem._FOLDER + @"Torrents\" + fileName + @".torrent");
                    GalnonorLog.write("Torrent lanzado : " + galnonorSystem.Utils.urlencode(fileName + ".torrent"));
                }
            }
            catch (Exception ex)
            {
                // Disposed here and again in finally whenever an error occurs.
                if (wc != null) wc.Dispose();
                GalnonorLog.write(" - ERROR al descargar " + galnonorSystem.Utils.urlencode(fileName) + " : " + ex.Message);
                return false;
            }
            finally
            {
                if (wc != null) wc.Dispose();
            }
            return false;
        }
    }

    public class downloadDirect : downloadStrategy
    {
        private static bool isInside(string folder, string name)
        {
            string baseDir = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString())) baseDir += Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(baseDir, name));
            return full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }

        public override bool download(Content v1, WebProxy WProxy, string servername)
        {
            WebClient wc = null;
            string fileName = v1.getFilename();
            GalnonorLog.write("DESCARGA DIRECTA " + v1.getFilename());
            try
            {
                // Both folders are checked because the file is written to temp\ first and then
                // copied to content\ under the same name.
                if (!isInside(galnonorSystem._FOLDER + @"temp\", fileName) || !isInside(galnonorSystem._FOLDER + @"content\", fileName))
                    throw new ArgumentException("Nombre de archivo no valido: " + fileName);
                wc = new WebClient();
                wc.Proxy = WProxy;
                GalnonorLog.write(" - Descargando : " + galnonorSystem.Utils.urlencode(fileName));
                // The download lands in temp\, so a partial or bad file never reaches content\.
                wc.DownloadFile("http://" + servername + @"/videos/originales/" + galnonorSystem.Utils.urlencode(fileName) + @"?plv=" + galnonorSystem._NAME + @"&id=" + galnonorSystem.Utils.ValorAleatorio(), galnonorSystem._FOLDER + "temp\\" + fileName);
                GalnonorLog.write(" - Fin de Descarga : " + galnonorSystem.Utils.urlencode(fileName));
                // The file is promoted only when the item's own testHash check succeeds.
                if (v1.testHash())
                {
                    // Overwrite is true, so an older copy in content\ is replaced. The temp file
                    // is then removed and the item is marked as downloaded.
                    File.Copy(galnonorSystem._FOLDER + @"temp\" + v1.getFilename(), galnonorSystem._FOLDER + @"content\" + v1.getFilename(), true);
                    File.Delete(galnonorSystem._FOLDER + @"temp\" + v1.getFilename());
                    v1.setDescargado(true);
                }
                else
                {
                    if (wc != null) wc.Dispose();
                    GalnonorLog.write(" - HASH ERROR: " + v1.getHash());
                    return false;
                }
            }
            catch (Exception ex)
            {
                if (wc != null) wc.Dispose();
                // Validation errors, network failures and file copy errors all end here as a
                // logged false.
                GalnonorLog.write(" - ERROR al descargar " + galnonorSystem.Utils.urlencode(fileName) + " : " + ex.Message);
                return false;
            }
            finally
            {
                if (wc != null) wc.Dispose();
            }
            return true;
        }
    }

    public class downloadServer : downloadStrategy
    {
        private static bool isInside(string folder, string name)
        {
            string baseDir = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString())) baseDir += Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(baseDir, name));
            return full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Follows the same steps as downloadDirect, but the verified file ends up in
        /// videos\originales\. It also writes the same log text.
        /// </summary>
        public override bool download(Content v1, WebProxy WProxy, string servername)
        {
            WebClient wc = null;
            string fileName = v1.getFilename();
            GalnonorLog.write("DESCARGA DIRECTA " + v1.getFilename());
            try
            {
                // The name must stay inside both temp\ and videos\originales\, since the file
                // passes through both.
                if (!isInside(galnonorSystem._FOLDER + @"temp\", fileName) || !isInside(galnonorSystem._FOLDER + @"videos\originales\", fileName))
                    throw new ArgumentException("Nombre de archivo no valido: " + fileName);
                wc = new WebClient();
                wc.Proxy = WProxy;
                GalnonorLog.write(" - Descargando : " + galnonorSystem.Utils.urlencode(fileName));
                wc.DownloadFile("http://" + servername + @"/videos/originales/" + galnonorSystem.Utils.urlencode(fileName) + @"?plv=" + galnonorSystem._NAME + @"&id=" + galnonorSystem.Utils.ValorAleatorio(), galnonorSystem._FOLDER + "temp\\" + fileName);
                GalnonorLog.write(" - Fin de Descarga : " + galnonorSystem.Utils.urlencode(fileName));
                if (v1.testHash())
                {
                    // Replaces any existing copy in videos\originales\, then clears the temp file
                    // and marks the item as downloaded.
                    File.Copy(galnonorSystem._FOLDER + @"temp\" + v1.getFilename(), galnonorSystem._FOLDER + @"videos\originales\" + v1.getFilename(), true);
                    File.Delete(galnonorSystem._FOLDER + @"temp\" + v1.getFilename());
                    v1.setDescargado(true);
                }
                else
                {
                    if (wc != null) wc.Dispose();
                    GalnonorLog.write(" - HASH ERROR: " + v1.getHash());
                    return false;
                }
            }
            catch (Exception ex)
            {
                if (wc != null) wc.Dispose();
                GalnonorLog.write(" - ERROR al descargar " + galnonorSystem.Utils.urlencode(fileName) + " : " + ex.Message);
                // Every exception, including a rejected file name, is returned as false after it
                // is logged.
                return false;
            }
            finally
            {
                if (wc != null) wc.Dispose();
            }
            return true;
        }
    }
}
