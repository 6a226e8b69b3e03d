/*
 * Writes the latest condition value to a fixed XML file, stamped with getTimestamp's Unix seconds
 * and the caller's id. Each call replaces the whole file, and any I/O error is printed to the
 * console and swallowed, so the caller never sees it.
 */
using System;
using System.IO;

namespace Velvalor
{
    static class ConditionsController
    {
        private static string conditionFile = "C:\\GalnoNorPlayer\\Galnonor\\conditions\\velvalor.xml";

        public static Int64 getTimestamp()
        {
            // Whole seconds since 1970-01-01 UTC; the cast drops the fraction, so 90.9 seconds
            // after the epoch gives 90.
            return (Int64)((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalSeconds);
        }

        public static void writeConditionValue(string value, int id)
        {
            try
            {
                // FileMode.Create truncates an existing file, so only the most recent value
                // remains.
                FileStream fs = new FileStream(conditionFile, FileMode.Create);

                StreamWriter sr = new StreamWriter(fs);

                sr.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                sr.Write("<condition id=\"" + id + "\" tstamp=\"" + getTimestamp() + "\" version=\"1.0\" status=\"ok\" >");
                sr.Write("<value>" + value + "</value>");
                sr.Write("<info> Service OK .</info>");
                sr.Write("</condition>");

                sr.Flush();
                sr.Close();
                fs.Close();
                sr.Dispose();
                fs.Dispose();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }
    }
}
