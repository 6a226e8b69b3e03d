/*
 * Offers one static method that takes an exception and a web proxy, and returns at once without
 * using either argument.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Windows.Forms;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Management;
using System.Xml.Serialization;
using ICSharpCode.SharpZipLib.Zip;


namespace calderex
{
    public static class errGalnonor
    {

        public static void catchEx(Exception ex1, WebProxy wp)
        {

        }
    }
}
