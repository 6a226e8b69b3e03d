using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace calderex
{
    public static class galnonorSystem
    {
        public static string _FILESERVER = "";
        public static string _NAME = Environment.MachineName;
        public static int _ID;
        public static string _VER = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        public static string _FOLDER = API._FOLDER;
        public static string _VER_PLAYER = File.Exists(_FOLDER + "Galnonor.exe") ? FileVersionInfo.GetVersionInfo(_FOLDER + "Galnonor.exe").FileVersion : "";

        public static class Utils
        {
            /// <summary>
            /// Nombre de archivo apto para la ruta de una URL: los espacios pasan a %20 y '/' se queda.
            /// </summary>
            public static string urlencode(string filename)
            {
                return Uri.EscapeDataString(filename).Replace("%2F", "/");
            }

            public static int ValorAleatorio()
            {
                return API.ValorAleatorio();
            }

            /// <summary>
            /// Dia de hoy de 0 a 6, lunes 0.
            /// </summary>
            public static int getDay()
            {
                return (6 + (int)DateTime.Now.DayOfWeek) % 7;
            }

            public static double ConvertToUnixTimestamp(DateTime date)
            {
                return (date - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalSeconds;
            }
        }

        public static class Server
        {
            /// <summary>
            /// Deja constancia de cada orden de encendido (1) o apagado (0) de una pantalla.
            /// </summary>
            public static void writeScreen(int status, int id_screen)
            {
                GalnonorLog.write("screen " + id_screen + " status " + status, "screens");
            }
        }
    }
}
