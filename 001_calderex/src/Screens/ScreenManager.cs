/*
 * Polls a list of display devices over serial ports, TCP sockets or module folders, and switches
 * each one on or off to match its scheduled state. start_manager runs checkScreens on a background
 * thread, pausing API.rs232_interval between passes. Each pass walks the static screens list in
 * key order and picks a protocol by tvScreen.brand. It queries power and often the input, records
 * status, channel, lastCMD and tstamp on that tvScreen, and sends a power command when the reading
 * differs from getStatus(). sendFreeCommand reuses the same per-brand senders for one-off
 * DeviceCommand requests and puts the reply in cmd.output. Serial and TCP senders open a fresh
 * connection on every call, and most pause afterwards, so all exchanges on one thread run strictly
 * one after another.
 */
using calderex;
using calderex.Utils;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;

namespace calderex.Screens
{
    /// <summary>
    /// Keeps no per-screen state of its own. screens is static, so every instance polls and reports
    /// the same list, and the results of each exchange are stored on the tvScreen involved.
    /// </summary>
    public class ScreenManager
    {
        /// <summary>
        /// Directory of the running assembly with a backslash appended. It is the root for
        /// Pantallas.log, CH.log, the log folder and the module folders. Example: an assembly at
        /// C:\app\calderex.exe gives C:\app\. As a static initializer it is computed once, when the
        /// class is first used.
        /// </summary>
        public static String _FOLDER = System.Reflection.Assembly.GetExecutingAssembly().Location.Substring(0, System.Reflection.Assembly.GetExecutingAssembly().Location.LastIndexOf(System.IO.Path.DirectorySeparatorChar)) + "\\";
        /// <summary>
        /// Thread created by start_manager. Only the most recent one is referenced here, so each
        /// further call to start_manager adds another polling thread.
        /// </summary>
        private Thread SMThread;
        /// <summary>
        /// Loop flag tested by screen_manager_thread before every pass. stop_manager clears it, and
        /// the thread leaves only after the pass and the sleep that are already running have
        /// finished.
        /// </summary>
        private bool running;
        private int update_interval = 20;
        public ScreenManager()
        {
        }
        /// <summary>
        /// Shared by all instances and keyed by an int. checkScreens enumerates Values in ascending
        /// key order, so screens are polled one after another in that order on every pass.
        /// </summary>
        public static SortedList<int, tvScreen> screens = new SortedList<int, tvScreen>();
        /// <summary>
        /// Only clears the flag. It does not wait, interrupt the thread or close ports, so a pass
        /// already under way runs to completion, including any serial timeouts it hits.
        /// </summary>
        public void stop_manager()
        {
            running = false;
        }
        /// <summary>
        /// running is set before the thread starts, so the loop's first test passes. IsBackground
        /// lets the process exit without waiting for a pass to end.
        /// </summary>
        public void start_manager()
        {
            running = true;
            SMThread = new Thread(screen_manager_thread);
            SMThread.IsBackground = true;
            SMThread.Start();
        }
        /// <summary>
        /// Runs one full checkScreens pass, then pauses API.rs232_interval milliseconds, until
        /// running is false. A single pass can last much longer than the pause, because each
        /// exchange inside it sleeps and may wait on read timeouts.
        /// </summary>
        private void screen_manager_thread()
        {
            while (running)
            {
                checkScreens();
                Thread.Sleep(API.rs232_interval);
            }
        }
        /// <summary>
        /// Builds a copy of s in which each char whose value, cast to byte, lies in 32–127 is kept
        /// and every other char becomes replaceWith. checkScreens applies it to lastCMD with '¿',
        /// so NULs from fixed-size socket buffers and framing or control bytes show as that mark. s
        /// must not be null, since its Length is read.
        /// </summary>
        private string ReplaceNonPrintableCharacters(string s, char replaceWith)
        {
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char character = s[i];
                if ((byte)character >= 32 && (byte)character <=127)
                    builder.Append(character);
                else
                    builder.Append(replaceWith);
            }
            return builder.ToString();
        }
        /// <summary>
        /// Serializes the values of the shared screens list to a JSON array with Json.NET. If
        /// serialization throws, the message is logged under devices and the literal {} is returned
        /// instead.
        /// </summary>
        public override String ToString()
        {
            string r = "{}";
            try{
                r = JsonConvert.SerializeObject(screens.Values);
            }catch(Exception e){
                GalnonorLog.write("devices json parse error: "+e.Message,"devices");
            }
            return r;
        }
        /// <summary>
        /// True when at least one screen is registered; checkScreens makes the same test before
        /// starting a pass.
        /// </summary>
        public static bool hasScreens()
        {
            return screens.Count > 0;
        }
        /// <summary>
        /// Returns the shared list itself, so callers that add or remove entries change what the
        /// next checkScreens pass polls.
        /// </summary>
        public SortedList<int, tvScreen> getScreens() { return screens; }
        /// <summary>
        /// Appends one line to a file under _FOLDER, creating the file first when it does not
        /// exist. The writer is opened and closed on each call, so every line reaches the file at
        /// once. Any IO error is logged under extralog and swallowed, so a logging failure never
        /// interrupts a device exchange.
        /// </summary>
        private void extra_log(string filename, string line)
        {
            try
            {
                System.IO.StreamWriter writer;
                if (!(System.IO.File.Exists(_FOLDER + filename)))
                {
                    writer = new System.IO.StreamWriter(_FOLDER + filename);
                }
                else
                {
                    writer = System.IO.File.AppendText(_FOLDER + filename);
                }
                writer.WriteLine(line);
                writer.Close();
            }
            catch (Exception err)
            {
                GalnonorLog.write(err.Message, "extralog");
            }
        }
        /// <summary>
        /// Accepts byte values 32 through 127 inclusive. The SendVENCO, sendPanasonic and sendEpson
        /// readers use it to drop framing bytes, CR and LF from replies.
        /// </summary>
        private bool IsPrintableCharacter(byte candidate)
        {
            if (candidate <= 31 || candidate > 127) { return false; }

            return true;
        }
        /// <summary>
        /// Sends s as raw chars at 57600 baud 8N1 and reads exactly bytes reply bytes, keeping only
        /// printable ones. If fewer arrive, ReadByte throws after API.rs232_timeout, the catch
        /// closes the port, and r keeps what was read so far. checkScreens passes 1, so its replies
        /// are a single char such as 0, 1 or 2; sendFreeCommand passes 3.
        /// </summary>
        public string SendVENCO(string s, tvScreen tv, int bytes)
        {
            string r = "";
            System.IO.Ports.SerialPort rs232 = new System.IO.Ports.SerialPort();
            try
            {
                rs232.BaudRate = 57600;
                rs232.StopBits = System.IO.Ports.StopBits.One;
                rs232.Parity = System.IO.Ports.Parity.None;
                rs232.DataBits = 8;
                rs232.ReadTimeout = API.rs232_timeout;
                rs232.PortName = tv.port;
                // SerialPort.Write(char[]) encodes through the port's Encoding, ASCII by default,
                // so any char outside ASCII in s goes out as '?'.
                char[] msg = s.ToCharArray();
                GalnonorLog.write("VENCO Command Sent : " + s, "rs232");
                rs232.Open();
                extra_log("Pantallas.log", DateTime.Now.ToString() + " command=" + s+" port: "+tv.port);
                rs232.Write(msg, 0, msg.Length);
                int b;
                // Each ReadByte blocks up to ReadTimeout. A dropped non-printable byte still uses
                // up one of the bytes slots, so bytes counts raw bytes received, not chars kept.
                for (b = 0; b < bytes; b++)
                {
                    Byte[] buffer = new Byte[1];
                    
                    buffer[0] = (Byte)rs232.ReadByte();
                    if(IsPrintableCharacter(buffer[0]))
                        r += System.Text.Encoding.ASCII.GetString(buffer);
                    
                }
                rs232.Close();
            }
            catch (Exception e)
            {
                GalnonorLog.write("RS232 VENCO error: " + e.Message, "rs232");

                // The port is closed here only if Open had succeeded. A failure in Open, for
                // example an unknown port name, leaves r empty.
                if (rs232.IsOpen)
                {
                    rs232.Close();
                }
            }
            // The port is disposed after every call, so the next exchange reopens it from scratch
            // and no port is held between commands.
            rs232.Dispose();
            extra_log("Pantallas.log", DateTime.Now.ToString() + " response=" + r + " port: " + tv.port);
            // tstamp records the last time this screen answered; an empty reply leaves the earlier
            // value in place.
            if (r != "")
            {
                tv.tstamp = GalnonorTime.getTimestamp();
            }

            
            // Request and response go into the per-call .232 file built by log_232, which rewrites
            // backslashes, CR and LF before writing.
            log_232(tv, "{ \"port\":\"" + tv.port + "\", \"request\":\"" + s + "\",\"response\":\"" + r + "\" , \"tstamp\":" + GalnonorTime.getTimestamp() + " }");
            // The fixed pause after each exchange also separates a query from any power command
            // checkScreens sends right after it.
            System.Threading.Thread.Sleep(API.rs232_sleep);
            GalnonorLog.write("Resultado id" + tv.remoteID +" : "+ r, "rs232");

            return r;
        }
        /// <summary>
        /// Frames s for the unit numbered remoteID, sends it at 9600 baud 8N1 and reads up to 32
        /// bytes, keeping the printable ones. A reply shorter than 32 bytes ends in a timeout after
        /// API.rs232_timeout, which the catch absorbs, and r holds what arrived. The reply is
        /// escaped for the JSON log, and callers receive that escaped form.
        /// </summary>
        public string sendPanasonic(string s, tvScreen tv)
        {
            string r = "";
            System.IO.Ports.SerialPort rs232 = new System.IO.Ports.SerialPort();
            try
            {
                rs232.BaudRate = 9600;
                rs232.StopBits = System.IO.Ports.StopBits.One;
                rs232.Parity = System.IO.Ports.Parity.None;
                rs232.DataBits = 8;
                rs232.ReadTimeout = API.rs232_timeout;
                rs232.PortName = tv.port;

                // remoteID as three decimal digits: 5 becomes 005 and 42 becomes 042. checkScreens
                // searches replies for this same three-digit prefix.
                string tv_id = tv.remoteID.ToString("D3");

                // For remoteID 5 and s = QPW, the body is AD94;RAD:005;QPW.
                string fullcommand = "AD94;RAD:" + tv_id + ";" + s;
                char[] msg = fullcommand.ToCharArray();
                GalnonorLog.write("Panasonic Send Command : AD94;RAD:" + tv_id + s, "rs232");
                // Two extra slots hold the framing: index 0 gets 0x02 and the last index gets
                // 0x03, with the body copied between them. So QPW for unit 5 goes out as 0x02,
                // AD94;RAD:005;QPW, 0x03.
                char[] msg_Res = new char[msg.Length + 2];
                msg_Res[0] = (Char)0x02;
                msg_Res[msg_Res.Length - 1] = (Char)0x03;
                for (int msgI = 0; msgI < msg.Length; msgI++)
                {
                    msg_Res[msgI + 1] = msg[msgI];
                }
                rs232.Open();
                extra_log("Pantallas.log", DateTime.Now.ToString() + " id=" + tv_id + " command=AD94;RAD:" + tv_id + ";" + s);
                rs232.Write(msg_Res, 0, msg_Res.Length);
                // A fixed 32 bytes are read. IsPrintableCharacter drops the framing bytes, so r
                // holds only the reply text, for example text containing 005;QPW:1, which
                // checkScreens matches.
                for (int b = 0; b < 32; b++)
                {
                    Byte[] buffer = new Byte[1];
                    
                    buffer[0] = (Byte)rs232.ReadByte();
                    if (IsPrintableCharacter(buffer[0]))
                        r += System.Text.Encoding.ASCII.GetString(buffer);
                }
                rs232.Close();

            }
            catch (Exception e)
            {
                GalnonorLog.write("RS232 Panasonic error: " + e.Message, "rs232");
                if (rs232.IsOpen)
                {
                    rs232.Close();
                }
            }
            rs232.Dispose();
            if (r != "")
            {
                tv.tstamp = GalnonorTime.getTimestamp();
            }
            // Makes r fit inside the JSON log line: backslash becomes '/', CR and LF become
            // two-char escapes, and double quotes become single quotes. Callers receive this
            // rewritten text, not the raw reply.
            r = r.Replace("\\", "/");
            r = r.Replace("\r", "\\r");
            r = r.Replace("\n", "\\n");
            r = r.Replace("\"", "'");
            log_232(tv, "{ \"port\":\"" + tv.port + "\", \"request\":\"" + s + "\",\"response\":\"" + r + "\" , \"tstamp\":" + GalnonorTime.getTimestamp() + " }");
            extra_log("Pantallas.log", DateTime.Now.ToString() + " response=" + r);
            System.Threading.Thread.Sleep(API.rs232_sleep);
            GalnonorLog.write("Resultado id" + tv.remoteID +" : "+ r, "rs232");

            return r;
        }
        /// <summary>
        /// Sends Mcommand to the unit whose remoteID is written in decimal inside the frame, then
        /// reads byte by byte until a CR arrives, dropping CR and LF. Returns null, not an empty
        /// string, when nothing else was read, which includes a timeout or a port failure. tstamp
        /// changes only when the result is non-null.
        /// </summary>
        public string sendMitsubishi(String Mcommand, tvScreen tv)
        {
            char STX = (char)0x02;
            char ETX = (char)0x03;
            // response becomes non-null on the first byte kept, and that is what marks an answer
            // as opposed to silence for callers.
            String response = null;//no tocar
            System.IO.Ports.SerialPort rs232 = new System.IO.Ports.SerialPort();
            try
            {
                rs232.BaudRate = 9600;
                rs232.StopBits = System.IO.Ports.StopBits.One;
                rs232.Parity = System.IO.Ports.Parity.None;
                rs232.DataBits = 8;
                rs232.ReadTimeout = API.rs232_timeout;
                rs232.PortName = tv.port;
                extra_log("Pantallas.log","--- ID="+tv.remoteID.ToString("X2")+" ---");
                rs232.Open();
                // The framing bytes actually sent are 0x04 and 0x0D; the values assigned at the
                // declarations are replaced before use.
                STX = (char)0x04;
                ETX = (char)0x0D;
                // For remoteID 2 and vST, the frame is 0x04, 2, 0x0D, 00vST and then
                // tv.getEndCmd(). The id is plain decimal text, so 12 is sent as the two chars 1
                // and 2.
                String fullcommand = STX + tv.remoteID.ToString() + ETX + "00" + Mcommand + tv.getEndCmd();
                GalnonorLog.write("sent: " + fullcommand, "rs232");
                extra_log("Pantallas.log", DateTime.Now.ToString() + " command=" + Mcommand);
                rs232.Write(fullcommand);
                String rsp = "";
                // Ends only on a CR. A reply without one ends through the read timeout, and
                // whatever was collected stays in response.
                while (rsp != "\r")
                {
                    Byte[] buffer = new Byte[1];
                    Console.WriteLine(response);
                    buffer[0] = (Byte)rs232.ReadByte();
                    rsp = System.Text.Encoding.ASCII.GetString(buffer);
                    if (rsp != "\r" && rsp != "\n")
                    {
                        if (response == null){response = "";}
                        response += rsp;
                    }
                }
                rs232.Close();
            }
            catch (Exception e)
            {
                GalnonorLog.write("RS232 LG : " + e.Message, "rs232");
                if (rs232.IsOpen)
                {
                    rs232.Close();
                }
            }
            rs232.Dispose();
            extra_log("Pantallas.log", DateTime.Now.ToString() + " response=" + response);
            extra_log("Pantallas.log", "--- ---- ---");

            if (response != null)
            {
                tv.tstamp = GalnonorTime.getTimestamp();
            }
            log_232(tv, "{ \"port\":\"" + tv.port + "\", \"request\":\"" + Mcommand+ "\",\"response\":\"" + response + "\" , \"tstamp\":" + GalnonorTime.getTimestamp() + " }");
            System.Threading.Thread.Sleep(API.rs232_sleep);
            GalnonorLog.write("Resultado id" + tv.remoteID + " : " + response, "rs232");
            return response;
        }
        /// <summary>
        /// Same exchange as sendMitsubishi, but the unit number comes from the command text instead
        /// of tv.remoteID. The first char is a decimal digit, and the command starts after a
        /// one-char separator. Example: 3 vST sends 0x04, 3, 0x0D, 00vST plus the end sequence.
        /// Input of one char, or text not starting with a digit, throws inside the try and yields
        /// null.
        /// </summary>
        public string sendMitsubishiFree(String Mcommand, tvScreen tv)
        {
            char STX = (char)0x02;
            char ETX = (char)0x03;
            String response = null;//no tocar
            System.IO.Ports.SerialPort rs232 = new System.IO.Ports.SerialPort();
            try
            {
                rs232.BaudRate = 9600;
                rs232.StopBits = System.IO.Ports.StopBits.One;
                rs232.Parity = System.IO.Ports.Parity.None;
                rs232.DataBits = 8;
                rs232.ReadTimeout = API.rs232_timeout;
                rs232.PortName = tv.port;
                extra_log("Pantallas.log", "--- ID=" + tv.remoteID.ToString("X2") + " ---");
                rs232.Open();
                STX = (char)0x04;
                ETX = (char)0x0D;
                // Only one digit is read, so this form addresses units 0 through 9. The
                // Pantallas.log header line above still shows tv.remoteID.
                int id = int.Parse(Mcommand.Substring(0, 1));
                String fixed_cmd = Mcommand.Substring(2, Mcommand.Length-2);
                String fullcommand = STX + id + ETX + "00" + fixed_cmd + tv.getEndCmd();
                GalnonorLog.write("sent: " + fullcommand, "rs232");
                extra_log("Pantallas.log", DateTime.Now.ToString() + " command=" + Mcommand);
                rs232.Write(fullcommand);
                String rsp = "";
                while (rsp != "\r")
                {
                    Byte[] buffer = new Byte[1];
                    Console.WriteLine(response);
                    buffer[0] = (Byte)rs232.ReadByte();
                    rsp = System.Text.Encoding.ASCII.GetString(buffer);
                    if (rsp != "\r" && rsp != "\n")
                    {
                        if (response == null) { response = ""; }
                        response += rsp;
                    }
                }
                rs232.Close();
            }
            catch (Exception e)
            {
                GalnonorLog.write("RS232 LG : " + e.Message, "rs232");
                if (rs232.IsOpen)
                {
                    rs232.Close();
                }
            }
            rs232.Dispose();
            extra_log("Pantallas.log", DateTime.Now.ToString() + " response=" + response);
            extra_log("Pantallas.log", "--- ---- ---");

            if (response != null)
            {
                tv.tstamp = GalnonorTime.getTimestamp();
            }
            log_232(tv, "{ \"port\":\"" + tv.port + "\", \"request\":\"" + Mcommand + "\",\"response\":\"" + response + "\" , \"tstamp\":" + GalnonorTime.getTimestamp() + " }");
            System.Threading.Thread.Sleep(API.rs232_sleep);
            GalnonorLog.write("Resultado id" + tv.remoteID + " : " + response, "rs232");
            return response;
        }
        /// <summary>
        /// Sends LGCommand plus tv.getEndCmd() as UTF-8 over TCP port 9761, to the IP address held
        /// in tv.port, then does one Receive into a 128-byte buffer. The whole buffer is decoded,
        /// so a reply is followed by NUL chars filling out the buffer, and r is non-empty after any
        /// Receive that returns. checkScreens later shows those NULs as '¿' in lastCMD.
        /// </summary>
        public string sendLGeth(String LGCommand, tvScreen tv)
        {
            string r = "";
            TcpClient tcpClient = new TcpClient();
            Socket socket = tcpClient.Client;
            try
            {
                // Send and receive time out after three seconds. A Receive that times out throws a
                // SocketException, which lands in the catch with r still empty.
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 3000);
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 3000);
                // Here tv.port holds an address, not a COM name. IPAddress.Parse throws on
                // anything else, and the catch logs it.
                socket.Connect(IPAddress.Parse(tv.port), 9761);
                extra_log("Pantallas.log", "--- ID=" + tv.remoteID.ToString("X2") + " ---");
                GalnonorLog.write("sent: " + LGCommand + " to: " + tv.port, "rs232");
                extra_log("Pantallas.log", DateTime.Now.ToString() + " command=" + LGCommand);
                socket.Send(new UTF8Encoding().GetBytes(LGCommand+tv.getEndCmd()));
                // Only one Receive is made, so a reply longer than 128 bytes, or one split across
                // packets, is cut at whatever that single read returned.
                Byte[] r_buffer = new Byte[128];
                socket.Receive(r_buffer);
                r = new UTF8Encoding().GetString(r_buffer);
                socket.Close();
                tcpClient.Close();
            }
            catch (Exception e)
            {
                GalnonorLog.write("RS232 LG : " + e.Message, "rs232");
                socket.Close();
                tcpClient.Close();
            }
            extra_log("Pantallas.log", DateTime.Now.ToString() + " response=" + r);
            extra_log("Pantallas.log", "--- ---- ---");
            if (r != "") { tv.tstamp = GalnonorTime.getTimestamp(); }

            log_232(tv, "{ \"port\":\"" + tv.port + "\", \"request\":\"" + LGCommand + "\",\"response\":\"" + r + "\" , \"tstamp\":" + GalnonorTime.getTimestamp() + " }");
            System.Threading.Thread.Sleep(API.rs232_sleep);
            GalnonorLog.write("Resultado id" + tv.remoteID + " : " + r, "rs232");

            return r;
        }
        /// <summary>
        /// Same text commands as sendLG, over a serial port at 38400 baud. The reply is read with
        /// ReadLine up to the port's NewLine, left at its default here, and ReadLine strips that
        /// terminator. A reply without the terminator times out after API.rs232_timeout and comes
        /// back empty.
        /// </summary>
        public string sendAlbiralLG(String LGCommand, tvScreen tv)
        {
            String r = "";
            System.IO.Ports.SerialPort rs232 = new System.IO.Ports.SerialPort();
            try
            {
                rs232.BaudRate = 38400;
                rs232.StopBits = System.IO.Ports.StopBits.One;
                rs232.Parity = System.IO.Ports.Parity.None;
                rs232.DataBits = 8;
                rs232.ReadTimeout = API.rs232_timeout;
                rs232.PortName = tv.port;
                extra_log("Pantallas.log", "--- +tv.port+ ID=" + tv.remoteID.ToString("X2") + " ---");
                rs232.Open();
                String fullcommand = LGCommand + tv.getEndCmd();
                GalnonorLog.write("sent: "+fullcommand, "rs232");
                extra_log("Pantallas.log", DateTime.Now.ToString() + " port=" + tv.port + " command=" + LGCommand);
                rs232.Write(fullcommand);
                r = rs232.ReadLine();
                rs232.Close();
            }
            catch (Exception e)
            {
                GalnonorLog.write("RS232 Albiral model2 : " + e.Message, "rs232");
                if (rs232.IsOpen)
                {
                    rs232.Close();
                }
            }
            rs232.Dispose();
            extra_log("Pantallas.log", DateTime.Now.ToString() + " response=" + r+" puerto:"+ tv.port);
            extra_log("Pantallas.log", "--- ---- ---");

            if (r != "")
            {
                tv.tstamp = GalnonorTime.getTimestamp();
            }
            // Escapes the reply for the JSON log. The returned value is this escaped form, so a CR
            // inside the reply comes back as a backslash followed by r.
            r = r.Replace("\\", "/");
            r = r.Replace("\r", "\\r");
            r = r.Replace("\n", "\\n");
            r = r.Replace("\"", "'");
            log_232(tv, "{ \"port\":\"" + tv.port + "\", \"request\":\"" + LGCommand + "\",\"response\":\"" + r + "\" , \"tstamp\":" + GalnonorTime.getTimestamp() + " }");
            System.Threading.Thread.Sleep(API.rs232_sleep);
            GalnonorLog.write("Resultado "+tv.port+" id" + tv.remoteID + " : " + r, "rs232");

            return r;
        }
        /// <summary>
        /// Sends fullComand plus the screen's end sequence at 9600 baud 8N1 without handshake, then
        /// reads up to the next occurrence of that same end sequence, which ReadTo drops. The read
        /// timeout is fixed at 1000 ms rather than API.rs232_timeout. A reply without the end
        /// sequence comes back empty.
        /// </summary>
        public string sendSharp232(String fullComand, tvScreen tv)
        {
            String r = "";
            SerialPort rs232 = new SerialPort();
            try
            {
                rs232.BaudRate = 9600;
                rs232.StopBits = StopBits.One;
                rs232.Parity = Parity.None;
                rs232.DataBits = 8;
                rs232.Handshake = Handshake.None;
                rs232.ReadTimeout = 1000;
                rs232.PortName = tv.port;
                extra_log("Pantallas.log", "--- ID=" + tv.remoteID.ToString("X2") + " ---");
                rs232.Open();
                String fullcommand = fullComand + tv.getEndCmd();
                extra_log("Pantallas.log", DateTime.Now.ToString() + " command=" + fullComand);
                GalnonorLog.write("sending: " + fullcommand, "rs232");
                rs232.Write(fullcommand);
                GalnonorLog.write("sent: " + fullcommand, "rs232");
                r = rs232.ReadTo(tv.getEndCmd());
                rs232.Close();
            }
            catch (Exception e)
            {
                GalnonorLog.write("RS232 Sharp : " + e.Message, "rs232");

                if (rs232.IsOpen)
                {
                    rs232.Close();
                }
            }
            rs232.Dispose();

            extra_log("Pantallas.log", DateTime.Now.ToString() + " response=" + r);
            extra_log("Pantallas.log", "--- ---- ---");
            if (r != "")
            {
                tv.tstamp = GalnonorTime.getTimestamp();
            }
            // Leftover CR and LF are removed, so checkScreens can compare r to OK and inspect r[0]
            // directly.
            r = r.Replace("\r", "");
            r = r.Replace("\n", "");
            log_232(tv, "{ \"port\":\"" + tv.port + "\", \"request\":\"" + fullComand + "\",\"response\":\"" + r + "\" , \"tstamp\":" + GalnonorTime.getTimestamp() + " }");
            System.Threading.Thread.Sleep(API.rs232_sleep);
            GalnonorLog.write("Resultado id" + tv.remoteID + " : " + r, "rs232");
            return r;
        }
        /// <summary>
        /// Serial path for text commands such as ka 01 ff. It writes the command plus the end
        /// sequence at 9600 baud 8N1 and reads exactly 16 bytes, keeping every byte. Fewer than 16
        /// bytes ends in a timeout that the catch absorbs, with the partial reply kept in r, so
        /// shorter replies still come back.
        /// </summary>
        public string sendLG(String LGCommand, tvScreen tv)
        {
            // Brand code 40 goes over TCP through sendLGeth. This lets checkScreens send case 40
            // through the same branch as the serial codes, with sendLG picking the transport.
            if (tv.brand == 40)
            {
                return sendLGeth(LGCommand, tv);
            }
            String r = "";
            System.IO.Ports.SerialPort rs232 = new System.IO.Ports.SerialPort();
            try
            {
                rs232.BaudRate = 9600;
                rs232.StopBits = System.IO.Ports.StopBits.One;
                rs232.Parity = System.IO.Ports.Parity.None;
                rs232.DataBits = 8;
                rs232.ReadTimeout = API.rs232_timeout;
                rs232.PortName = tv.port;
                extra_log("Pantallas.log", "--- ID=" + tv.remoteID.ToString("X2") + " ---");
                rs232.Open();
                String fullcommand = LGCommand + tv.getEndCmd();
                GalnonorLog.write("sent: " + fullcommand, "rs232");
                extra_log("Pantallas.log", DateTime.Now.ToString() + " command=" + LGCommand);
                rs232.Write(fullcommand);
                int b ;
                // Unlike the other fixed-length serial readers, this loop keeps non-printable
                // bytes, so CR and LF stay in r until the escaping below rewrites them.
                for (b = 0; b < 16; b++)
                {
                    Byte[] buffer = new Byte[1];
                    buffer[0] = (Byte)rs232.ReadByte();
  
                        r += System.Text.Encoding.ASCII.GetString(buffer);
                   
                }
                rs232.Close();

            }
            catch (Exception e)
            {
                GalnonorLog.write("RS232 LG : " + e.Message, "rs232");
                if (rs232.IsOpen)
                {
                    rs232.Close();
                }
            }
            rs232.Dispose();
            extra_log("Pantallas.log", DateTime.Now.ToString() + " response=" + r);
            extra_log("Pantallas.log", "--- ---- ---");
            if (r != ""){tv.tstamp = GalnonorTime.getTimestamp();}
            r = r.Replace("\\", "/");
            r = r.Replace("\r", "\\r");
            r = r.Replace("\n", "\\n");
            r = r.Replace("\"", "'");
            log_232(tv, "{ \"port\":\"" + tv.port + "\", \"request\":\"" + LGCommand + "\",\"response\":\"" + r + "\" , \"tstamp\":" + GalnonorTime.getTimestamp() + " }");
            System.Threading.Thread.Sleep(API.rs232_sleep);
            GalnonorLog.write("Resultado id" + tv.remoteID +" : "+ r, "rs232");

            return r;
        }
        /// <summary>
        /// Sends one char at 19200 baud, 8 data bits, two stop bits, no parity, and returns the
        /// single byte the device answers, as 0–255. Write and read each time out after 300 ms. On
        /// any failure the result stays 256, a value no byte can take, and callers treat it as no
        /// answer.
        /// </summary>
        public int sendRLY(char RLYCommand, tvScreen tv)
        {
            int r = 256;
            System.IO.Ports.SerialPort rs232 = new System.IO.Ports.SerialPort();
            try
            {
                rs232.BaudRate = 19200;
                rs232.StopBits = StopBits.Two;
                rs232.Parity = Parity.None;
                rs232.DataBits = 8;
                rs232.Handshake = Handshake.None;
                rs232.WriteTimeout = 300;
                rs232.ReadTimeout = 300;
                rs232.PortName = tv.port;
                extra_log("Pantallas.log", "--- tdt ID=" + tv.remoteID.ToString("X2") + " ---");
                rs232.Open();
                
                GalnonorLog.write("sent: " + RLYCommand, "rs232");
                extra_log("Pantallas.log", DateTime.Now.ToString() + " command=" + RLYCommand);
                // Concatenating with an empty string sends the char as a one-char string through
                // the port's encoding.
                rs232.Write(RLYCommand + "");
                r = rs232.ReadByte();
                // tstamp is only touched after a byte was actually read.
                tv.tstamp = GalnonorTime.getTimestamp();
                rs232.Close();

            }
            catch (Exception e)
            {
                GalnonorLog.write("RS232 RLY : " + e.Message, "rs232");
                if (rs232.IsOpen)
                {
                    rs232.Close();
                }
            }
            rs232.Dispose();

            extra_log("Pantallas.log", DateTime.Now.ToString() + " response=" + r);
            extra_log("Pantallas.log", "--- ---- ---");

            log_232(tv, "{ \"port\":\"" + tv.port + "\", \"request\":\"" + RLYCommand + "\",\"response\":\"" + r + "\" , \"tstamp\":" + GalnonorTime.getTimestamp() + " }");
            System.Threading.Thread.Sleep(API.rs232_sleep);
            GalnonorLog.write("Resultado RLY id" + tv.remoteID +" : "+ r, "rs232");
            return r;
        }
        /// <summary>
        /// Runs a single user command for one device described by cmd and stores the device reply
        /// in cmd.output. A temporary tvScreen carries the port and brand into the same senders
        /// checkScreens uses, so their lastCMD and tstamp updates land on that temporary object.
        /// Any exception, including a malformed reboot argument, is logged and ends the command at
        /// that point.
        /// </summary>
        public void sendFreeCommand(DeviceCommand cmd)
        {
            extra_log("Pantallas.log", "ENTRO?");
            try
            {
                tvScreen tv = new tvScreen(0);
                tv.port = cmd.port;
                // The brand is copied as the enum's int value; sendLG compares it with 40 to
                // choose TCP.
                tv.brand = (int)cmd.device;
                extra_log("Pantallas.log", "--- FREE COMMAND= " + cmd.input + " port:" + cmd.port + " model=" + cmd.device +" ---");
                
                switch (cmd.device)
                {
                    case TvBrand.LG:
                    case TvBrand.LG_CR:
                    case TvBrand.LG_RN:
                        // For the TvBrand.LG codes, reboot N means: power-off command for unit N,
                        // a two-second wait, then power-on. Example: reboot 10 gives remoteID 10
                        // and hex 0A, so the commands are ka 0a 00 and then ka 0a 01. cmd.output
                        // keeps only the second reply.
                        if (cmd.input.Contains("reboot"))
                        {
                            String[] temp = cmd.input.Split(' ');
                            // A reboot with no number after a single space makes temp[1] or
                            // int.Parse throw, and the outer catch logs it.
                            tv.remoteID = int.Parse(temp[1]);
                            string idStr = tv.remoteID.ToString("X2");
                            cmd.output = sendLG("ka " + idStr.ToLower() + " 00", tv);
                            System.Threading.Thread.Sleep(2000);
                            cmd.output = sendLG("ka " + idStr.ToLower() + " 01", tv);
                        }
                        else
                        {
                            // Any other input is passed through verbatim, so the caller supplies
                            // the complete text command.
                            cmd.output = sendLG(cmd.input, tv);
                        }
                    break;
                    case TvBrand.Albiral_LG:

                        // Same off, wait, on sequence as for TvBrand.LG, sent through the
                        // 38400-baud ReadLine path of sendAlbiralLG.
                        if (cmd.input.Contains("reboot"))
                            {
                            String[] temp = cmd.input.Split(' ');
                            tv.remoteID = int.Parse(temp[1]);
                            string idStr = tv.remoteID.ToString("X2");

                            cmd.output = sendAlbiralLG("ka " + idStr.ToLower() + " 00", tv);
                                System.Threading.Thread.Sleep(2000);
                                cmd.output = sendAlbiralLG("ka " + idStr.ToLower() + " 01", tv);
                            }
                            else
                            {
                                cmd.output = sendAlbiralLG(cmd.input, tv);
                            }
                        
                        break;
                    case TvBrand.SHARP_232:

                        // This reboot takes no unit number. The two power commands carry three
                        // trailing spaces, exactly as checkScreens sends them.
                        if (cmd.input.Contains("reboot"))
                        {
                            cmd.output = sendSharp232("POWR0   ", tv);
                            System.Threading.Thread.Sleep(2000);
                            cmd.output = sendSharp232("POWR1   ", tv);
                        }
                        else
                        {
                            cmd.output = sendSharp232(cmd.input, tv);
                        }
                        break;
                    case TvBrand.Panasonic:

                            // reboot N sets remoteID, so sendPanasonic frames the POF and PON
                            // commands for unit N as three digits; reboot 7 addresses 007.
                            if (cmd.input.Contains("reboot"))
                            {
                            String[] temp = cmd.input.Split(' ');
                            tv.remoteID = int.Parse(temp[1]);

                            // Off, then on, like the LG and Sharp reboot.
                            cmd.output = sendPanasonic("POF", tv);
                                System.Threading.Thread.Sleep(2000);
                                cmd.output = sendPanasonic("PON", tv);
                            }
                            else
                            {
                                cmd.output = sendPanasonic(cmd.input, tv);
                            }
                        break;
                    case TvBrand.Albiral:

                        // TvBrand.Albiral, Inves and AMTEK take cmd.input as a hex string, turned
                        // into raw bytes by send_hex. They differ in baud rate and in how many
                        // reply bytes are awaited (12, 255 or 512). A shorter reply ends with the
                        // 2-second read timeout.
                        cmd.output = send_hex(cmd.input, tv.port, 2400, 12, tv);
                        break;
                    case TvBrand.VENCO:
                                // Three reply bytes are read here, against one in checkScreens, so
                                // longer answers can be seen.
                                cmd.output = SendVENCO(cmd.input, tv, 3);
                        break;
                    case TvBrand.Inves:
                        cmd.output = send_hex(cmd.input, tv.port, 9600, 255, tv);
                        break;
                    case TvBrand.AMTEK:
                        cmd.output = send_hex(cmd.input, tv.port, 9600, 512, tv);
                        
                        break;
                    // For TvBrand.RLY8, reboot N sends two chars for unit N, and plain input sends
                    // its first char as the command byte. The pairs follow the arithmetic
                    // checkScreens uses: 100 + N is the char sent when the schedule wants the
                    // screen off, and 110 + N when it wants it on. Example: N = 1 gives 'e' (101)
                    // and then 'o' (111).
                    case TvBrand.RLY8:
                        if (cmd.input.Contains("reboot"))
                        {
                            if (cmd.input.Contains(" "))
                            {
                                string[] t = cmd.input.Split(' ');
                                int input = int.Parse(t[1]);
                                // A unit number outside 1–8 matches no case, so nothing is sent
                                // and cmd.output stays as it was.
                                switch (input)
                                {
                                    case 1:   cmd.output = sendRLY('e', tv).ToString();
                                        cmd.output = sendRLY('o', tv).ToString();
                                        break;
                                    case 2:   cmd.output = sendRLY('f', tv).ToString();
                                        cmd.output = sendRLY('p', tv).ToString();
                                        break;
                                    case 3:   cmd.output = sendRLY('g', tv).ToString();
                                        cmd.output = sendRLY('q', tv).ToString();
                                        break;
                                    case 4:   cmd.output = sendRLY('h', tv).ToString();
                                        cmd.output = sendRLY('r', tv).ToString();
                                        break;
                                    case 5:   cmd.output = sendRLY('i', tv).ToString();
                                        cmd.output = sendRLY('s', tv).ToString();
                                        break;
                                    case 6:   cmd.output = sendRLY('j', tv).ToString();
                                        cmd.output = sendRLY('t', tv).ToString();
                                        break;
                                    case 7:   cmd.output = sendRLY('k', tv).ToString();
                                        cmd.output = sendRLY('u', tv).ToString();
                                        break;
                                    case 8:   cmd.output = sendRLY('l', tv).ToString();
                                        cmd.output = sendRLY('v', tv).ToString();
                                        break;
                                }
                            }
                            else
                            {

                            // A bare reboot sends the off chars for units 2 through 8 in order,
                            // then their on chars. Unit 1 ('e' and 'o') is not part of this
                            // sequence. Only the last reply survives in cmd.output.
                            cmd.output = sendRLY('f', tv).ToString();
                            cmd.output = sendRLY('g', tv).ToString();
                            cmd.output = sendRLY('h', tv).ToString();
                            cmd.output = sendRLY('i', tv).ToString();
                            cmd.output = sendRLY('j', tv).ToString();
                            cmd.output = sendRLY('k', tv).ToString();
                            cmd.output = sendRLY('l', tv).ToString();
                            cmd.output = sendRLY('p', tv).ToString();
                            cmd.output = sendRLY('q', tv).ToString();
                            cmd.output = sendRLY('r', tv).ToString();
                            cmd.output = sendRLY('s', tv).ToString();
                            cmd.output = sendRLY('t', tv).ToString();
                            cmd.output = sendRLY('u', tv).ToString();
                            cmd.output = sendRLY('v', tv).ToString();
                            }
                        }
                        else
                        {
                            // Empty input makes cmd.input[0] throw, and the outer catch logs it.
                            cmd.output = sendRLY(cmd.input[0], tv).ToString();
                        }
                        
                        // 256 is sendRLY's no-answer value, and it is shown as a dash.
                        if (cmd.output == "256")
                        {
                            cmd.output = "-";
                        }
                        break;
                    // These free commands carry their own unit digit; see sendMitsubishiFree.
                    case TvBrand.Mitsubishi:
                        cmd.output = sendMitsubishiFree(cmd.input, tv);
                        break;
                    // cmd.input becomes the message data. The Id is taken from tv.remoteID, which
                    // this method does not set for this brand, so it keeps the value the
                    // tvScreen(0) constructor gave it.
                    case TvBrand.Philips:
                        PhilipsMessage req = new PhilipsMessage();
                        req.Data = cmd.input;
                        req.Id = (byte)tv.remoteID;
                        PhilipsMessage resp = askPhilips(req, tv);
                        cmd.output = resp.Data;
                        break;
                    // Differs from the case above only in first appending the raw input to CH.log.
                    case TvBrand.PhilipsQ:
                        extra_log("CH.log", cmd.input);
                        PhilipsMessage reqq = new PhilipsMessage();
                        
                        reqq.Data = cmd.input;
                        reqq.Id = (byte)tv.remoteID;
                        PhilipsMessage respq = askPhilips(reqq, tv);
                        cmd.output = respq.Data;
                        break;
                    // TvBrand.MRI, Linsn and IMAGO work through files in their module folders. The
                    // input status reads the folder's status file, and any other text is dropped
                    // into the in folder as a command.
                    case TvBrand.MRI:
                        cmd.output = sendMRI(cmd.input, tv);
                        break;
                    case TvBrand.Linsn:
                        cmd.output = sendLinsn(cmd.input, tv);
                        break;
                    case TvBrand.IMAGO:
                        cmd.output = sendImago(cmd.input, tv);
                        break;
                    case TvBrand.Hyundai_232:
                        cmd.output = sendHyundai(cmd.input, tv);
                        break;
                    // Brands with no case here fall back to a hex send on com1 at 9600 baud
                    // awaiting 16 bytes; cmd.port is not used on this path.
                    default:
                        cmd.output = send_hex(cmd.input, "com1", 9600, 16, tv);
                        break;
                }
            }
            catch (Exception e)
            {
                GalnonorLog.write("Free command error : " + e.Message, "rs232");
            }
        }
        /// <summary>
        /// Sends several hex-string commands over a single port opening, in array order. After each
        /// one it reads read_bytes reply bytes and appends them, decoded as ASCII, to one combined
        /// string. A failure in one command, including the timeout when the device sends fewer
        /// bytes, is logged and the next command is still sent. An odd-length hex string loses its
        /// last digit, since bytes are taken two digits at a time.
        /// </summary>
        private string send_hex(string [] hexCommand, string port_num, int baud_rate, int read_bytes, tvScreen tv)
        {
            String r = "";
            System.IO.Ports.SerialPort rs232 = new System.IO.Ports.SerialPort();
            try
            {
                rs232.BaudRate = baud_rate;
                rs232.StopBits = System.IO.Ports.StopBits.One;
                rs232.Parity = System.IO.Ports.Parity.None;
                rs232.DataBits = 8;
                rs232.ReadTimeout = 1000;
                rs232.PortName = port_num;
                rs232.Open();
                for (int i = 0; i < hexCommand.Length; i++)
                {
                    try
                    {
                        // C83F becomes the two bytes 0xC8 and 0x3F. A non-hex pair makes
                        // Convert.ToByte throw, which skips only this command.
                        Byte[] buffer = new Byte[hexCommand[i].Length / 2];
                        for (int x = 0; x < hexCommand[i].Length - 1; x += 2)
                        {
                            buffer[x / 2] = System.Convert.ToByte(hexCommand[i].Substring(x, 2), 16);
                        }
                        rs232.Write(buffer, 0, buffer.Length);

                        int b;
                        // Each byte that does not arrive costs the full 1-second ReadTimeout
                        // before ReadByte throws and this command's read loop ends.
                        for (b = 0; b < read_bytes; b++)
                        {
                            Byte[] buffRes = new Byte[1];
                            buffRes[0] = (Byte)rs232.ReadByte();
                            r += System.Text.Encoding.ASCII.GetString(buffRes);
                        }
                    }
                    catch (Exception e)
                    {
                        GalnonorLog.write("hex 232 command error : " + e.Message, "rs232");
                    }
                }
                rs232.Close();
            }
            catch (Exception e)
            {
                GalnonorLog.write("RS232 Hex : " + e.Message, "rs232");

                if (rs232.IsOpen)
                {
                    rs232.Close();
                }
            }
            rs232.Dispose();

            log_232(tv, "{ \"port\":\"" + port_num + "\", \"baud_rate\":" + baud_rate + ", \"request\":\"" + hexCommand + "\",\"response\":\"" + r + "\" , \"tstamp\":" + GalnonorTime.getTimestamp() + " }");
            // A fixed one-second pause follows instead of API.rs232_sleep. This overload never
            // updates tv.tstamp.
            System.Threading.Thread.Sleep(1000);
            GalnonorLog.write(DateTime.Now.ToShortTimeString() + "Resultado id : " + r, "rs232");
            return r;
        }
        /// <summary>
        /// Sends a binary frame over TCP port 1515 to the IP held in tv.port: 0xAA, the bytes of
        /// hexCommand, and a one-byte checksum. The reply is read once into 128 bytes and returned
        /// as 256 upper-case hex digits, zero padding included, so any Receive that returns gives a
        /// non-empty r. checkScreens reads the power byte at a fixed offset of this string.
        /// </summary>
        private String sendSamsungETH(String hexCommand, tvScreen tv)
        {
            String r = "";
            TcpClient tcpClient = new TcpClient();
            Socket socket = tcpClient.Client;
            try
            {
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 3000);
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 3000);
                socket.Connect(IPAddress.Parse(tv.port), 1515);
                // One byte for 0xAA, one per hex pair of the command, and one for the checksum;
                // the command 11FF00 gives a 5-byte frame.
                Byte[] buffer = new Byte[2 + hexCommand.Length / 2];
                //primer byte AA
                buffer[0] = System.Convert.ToByte("AA", 16);
                // sum covers only the command bytes, not the leading 0xAA.
                int sum = 0;
                //resto del array comando
                for (int x = 0; x < hexCommand.Length - 1; x += 2)
                {
                    buffer[1 + x / 2] = System.Convert.ToByte(hexCommand.Substring(x, 2), 16);
                    sum += buffer[1 + x / 2];
                }
                //calcular checksum y ponerlo en el buffer
                String checksum = sum.ToString("X4").Substring(2,2);
                // The checksum is the low byte of the sum. For 11FF00 the sum is 0x11 + 0xFF +
                // 0x00 = 0x110; X4 formats it as 0110, and chars 2–3 give 10, so 0x10 is sent
                // last. The slice holds this meaning while the sum fits in four hex digits, which
                // is true for commands of up to 257 bytes.
                buffer[1 + hexCommand.Length / 2] = System.Convert.ToByte(checksum, 16);
                extra_log("Pantallas.log", "--- ID=" + tv.remoteID.ToString("X2") + " ---");
                GalnonorLog.write("sent: " + hexCommand + " to: " + tv.port, "eth");
                extra_log("Pantallas.log", DateTime.Now.ToString() + " command=AA" + hexCommand + checksum + tv.getEndCmd());
                socket.Send(buffer);
                Byte[] r_buffer = new Byte[128]; 
                socket.Receive(r_buffer);
                // Every one of the 128 buffer bytes is formatted, not just the count Receive
                // reported, so bytes past the reply show as 00.
                for (int x = 0; x < r_buffer.Length; x++)
                {
                    r += r_buffer[x].ToString("X2");
                }
                socket.Close();
                tcpClient.Close();
                
            }
            catch (Exception e)
            {
                GalnonorLog.write("ETH SAMSUNG ERROR: " + e.Message, "eth");
                socket.Close();
                tcpClient.Close();
            }
            extra_log("Pantallas.log", DateTime.Now.ToString() + " response=" + r);
            extra_log("Pantallas.log", "--- ---- ---");
            if (r != "")
            {
                tv.tstamp = GalnonorTime.getTimestamp();
            }
            log_232(tv, "{ \"port\":\"" + tv.port + "\", \"request\":\"" + hexCommand + "\",\"response\":\"" + r + "\" , \"tstamp\":" + GalnonorTime.getTimestamp() + " }");
            System.Threading.Thread.Sleep(API.rs232_sleep);
            GalnonorLog.write("Resultado id" + tv.remoteID + " : " + r, "eth");
            return r;
        }
        /// <summary>
        /// Serial counterpart of sendSamsungETH. It builds the same 0xAA, command, checksum frame,
        /// sends it at 9600 baud 8N1 and reads exactly 16 reply bytes as 32 hex digits. A shorter
        /// reply times out after 2 seconds, and r keeps the hex of the bytes read so far. The frame
        /// is built before the port opens, so a bad hex string fails without touching the port.
        /// </summary>
        private String sendSamsung232(String hexCommand, tvScreen tv)
        {
            String r = "";
            SerialPort rs232 = new SerialPort();
            try
            {
                //preparar cadena
                Byte[] buffer = new Byte[2+hexCommand.Length / 2];
                //primer byte AA
                buffer[0] = System.Convert.ToByte("AA", 16);
                int sum = 0;
                //resto del array comando
                for (int x = 0; x < hexCommand.Length - 1; x += 2)
                {
                    buffer[1 + x / 2] = System.Convert.ToByte(hexCommand.Substring(x, 2), 16);
                    sum += buffer[1+x/2];
                }
                //calcular checksum y ponerlo en el buffer
                String checksum = sum.ToString("X4").Substring(2,2);
                // The last slot holds the checksum; the frame is the command plus one byte at each
                // end.
                buffer[buffer.Length-1] = System.Convert.ToByte(checksum, 16);
                extra_log("Pantallas.log", DateTime.Now.ToString() + " command=AA" + hexCommand + checksum);
                //abrir puerto
                rs232.BaudRate = 9600;
                rs232.StopBits = StopBits.One;
                rs232.Parity = Parity.None;
                rs232.DataBits = 8;
                rs232.ReadTimeout = 2000;
                rs232.PortName = tv.port;
                rs232.Open();
                rs232.Write(buffer, 0, buffer.Length);
                //leer bytes de respuesta
                for (int x = 0; x < 16; x++)
                {
                    r += rs232.ReadByte().ToString("X2");
                }
                rs232.Close();
            }
            catch (Exception e)
            {
                GalnonorLog.write("RS232 Samsung : " + e.Message, "rs232");
                if (rs232.IsOpen)
                {
                    rs232.Close();
                }
            }
            rs232.Dispose();
            extra_log("Pantallas.log", DateTime.Now.ToString() + " result=" + r);
            log_232(tv, "{ \"port\":\"" + tv.port + "\", \"request\":\"" + hexCommand + "\",\"response\":\"" + r + "\" , \"tstamp\":" + GalnonorTime.getTimestamp() + " }");
            if (r != ""){tv.tstamp = GalnonorTime.getTimestamp();}

            System.Threading.Thread.Sleep(1000);
            GalnonorLog.write(System.DateTime.Now.ToShortTimeString() + "Resultado id : " + r, "rs232");
            return r;
        }
        /// <summary>
        /// Turns a two-digit hex id back into a number, the reverse of _necIntToHex. 2A gives 0, 31
        /// to 3A give 101 to 110, and any other pair gives its value minus 0x40, so 45 gives 5.
        /// Pairs below 40 other than those, such as 30, give negative results, and a non-hex pair
        /// throws.
        /// </summary>
        private int _necHexToInt(String dest)
        {
            int r = 1;
            if (dest == "2A")
            {
                r = 0;
            }
            else if (dest == "31" || dest == "32" || dest == "33" || dest == "34" || dest == "35" || dest == "36" || dest == "37" || dest == "38" || dest == "39" || dest == "3A")
            {
                switch (dest)
                {
                    case "31":
                        r = 101;
                        break;
                    case "32":
                        r = 102;
                        break;
                    case "33":
                        r = 103;
                        break;
                    case "34":
                        r = 104;
                        break;
                    case "35":
                        r = 105;
                        break;
                    case "36":
                        r = 106;
                        break;
                    case "37":
                        r = 107;
                        break;
                    case "38":
                        r = 108;
                        break;
                    case "39":
                        r = 109;
                        break;
                    case "3A":
                        r = 110;
                        break;
                }
            }
            else
            {
                r = System.Convert.ToByte(dest, 16) - System.Convert.ToByte("40", 16);
            }
            return r;

        }
        /// <summary>
        /// Maps an id to the two hex digits the frame carries. 0 becomes 2A; 1–100 become 0x40 +
        /// id, so 5 gives 45 and 100 gives A4; 101–110 become 31–3A. Ids above 110 match no switch
        /// case and keep the default 41, the same as id 1. Negative ids also take the 0x40 + id
        /// branch.
        /// </summary>
        private String _necIntToHex(int dest)
        {
            String r = "41";
            if (dest == 0)
            {
                r = "2A";
            }
            else if (dest <= 100)
            {
                int a = System.Convert.ToByte("40", 16) + dest;
                r = a.ToString("X2");
            }
            else
            {
                switch (dest)
                {
                    case 101:
                        r = "31";
                        break;
                    case 102:
                        r = "32";
                        break;
                    case 103:
                        r = "33";
                        break;
                    case 104:
                        r = "34";
                        break;
                    case 105:
                        r = "35";
                        break;
                    case 106:
                        r = "36";
                        break;
                    case 107:
                        r = "37";
                        break;
                    case 108:
                        r = "38";
                        break;
                    case 109:
                        r = "39";
                        break;
                    case 110:
                        r = "3A";
                        break;
                }
            }
            return r;
        }
        /// <summary>
        /// Builds one request as a string of hex digits, converts it to bytes, sends it at 9600
        /// baud 8N1 and reads exactly 28 reply bytes, returned as 56 hex digits. messageType picks
        /// the body: 0 is the default query that checkScreens reads state from, 1 is sent when the
        /// schedule wants the screen on, 2 when it wants it off, and 3 is the query whose reply
        /// becomes the channel name. A shorter reply times out after 2 seconds, and r keeps partial
        /// hex.
        /// </summary>
        private String sendNec232(int messageType, tvScreen tv)
        {
            String r = "";
            String SOH = "01";//start of header
            String destination = "30";//destination, 30 broadcast
            // The unit id in the form _necIntToHex gives: remoteID 5 becomes 45.
            String sourceIP = _necIntToHex(tv.remoteID);//id
            String destinationUnit = "30";
            String messageClass = "41";
            String messageType2bytes = "3036";//3030 -> 3034  informacion básica  6
            String STX = "02";//start of text
            String ETX = "03";//end of text
            String SB = "";//structure block binary data block
            // Types other than 1, 2 and 3 keep the default message type and this default body.
            switch (messageType)
            {
                case 1:
                    messageType2bytes = "3043";
                    SB = "433230334436";
                    SB += "30303031";
                    break;
                case 2:
                    messageType2bytes = "3043";
                    SB = "433230334436";
                    SB += "30303034";
                    break;
                case 3:  
                    messageType2bytes = "3038";
                    SB = "434130343030";
                    break;
                default:
                    SB = "30314436";//input select
                    break;
            }
            // Example for remoteID 5 and messageType 0: 01 30 45 30 41 30 36, all as hex text,
            // followed by 02, the body and 03.
            String headerHexa4Bbits = SOH + destination + sourceIP + destinationUnit + messageClass + messageType2bytes;
            String complementHexa = STX + SB + ETX;
            // The check covers everything after SOH, through ETX.
            String bccCheck = destination + sourceIP + destinationUnit + messageClass + messageType2bytes + complementHexa;//no se toma en cuenta el primer byte (SOH) para crear el checksum
            Byte BCC = System.Convert.ToByte("00", 16);
            // BCC is the XOR of those bytes, taken two hex digits at a time. The first step is
            // 0x30 ^ 0x45 = 0x75, and it continues the same way through the closing 0x03.
            for (int x = 0; x < bccCheck.Length - 1; x += 2)
            {
                BCC = (Byte)(BCC ^ System.Convert.ToByte(bccCheck.Substring(x, 2), 16));
            }
            String BCCs = BCC.ToString("X2");            
            String endOfTransmission = "0D";//0d enter 
            // Complete frame: header, then STX, body and ETX, then BCC as two hex digits, then 0D.
            // It is logged as hex text before the port opens.
            String NECstring = headerHexa4Bbits + complementHexa + BCCs + endOfTransmission;

            SerialPort rs232 = new SerialPort();
            try
            {
                extra_log("Pantallas.log", DateTime.Now.ToString() + " NEC232 command=" + NECstring);
                rs232.BaudRate = 9600;
                rs232.StopBits = System.IO.Ports.StopBits.One;
                rs232.Parity = System.IO.Ports.Parity.None;
                rs232.DataBits = 8;
                rs232.ReadTimeout = 2000;
                rs232.PortName = tv.port;
                rs232.Open();

                Byte[] buffer = new Byte[NECstring.Length / 2];
                for (int x = 0; x < NECstring.Length - 1; x += 2)
                {
                    buffer[x / 2] = System.Convert.ToByte(NECstring.Substring(x, 2), 16);
                }
                rs232.Write(buffer, 0, buffer.Length);
                // 28 bytes are read whatever the message type; checkScreens indexes into this
                // fixed-length reply.
                for (int x = 0; x < 28; x++)
                {                    
                    r += rs232.ReadByte().ToString("X2");
                }
                rs232.Close();
            }
            catch (Exception e)
            {
                GalnonorLog.write("RS232 NEC : " + e.Message, "rs232");

                if (rs232.IsOpen)
                {
                    rs232.Close();
                }
            }
            rs232.Dispose();
            extra_log("Pantallas.log", DateTime.Now.ToString() + " result=" + r);
            log_232(tv, "{ \"port\":\"" + tv.port + "\", \"request\":\"" + NECstring + "\",\"response\":\"" + r + "\" , \"tstamp\":" + GalnonorTime.getTimestamp() + " }");
            if (r != "") { tv.tstamp = GalnonorTime.getTimestamp(); }
            System.Threading.Thread.Sleep(1000);
            GalnonorLog.write(System.DateTime.Now.ToShortTimeString() + "Resultado id : " + r, "rs232");
            return r;
        }
        /// <summary>
        /// Sends the same frame as sendNec232 over TCP port 7142, to the IP held in tv.port, with
        /// one Receive into 128 bytes. The hex form of the whole buffer is then cut after its last
        /// non-zero digit to drop the zero padding, so the length of r follows the reply instead of
        /// being fixed.
        /// </summary>
        private String sendNecEth(int messageType, tvScreen tv)
        {
            String r = "";
            String SOH = "01";//start of header
            String destination = "30";//destination, 30 broadcast
            String sourceIP = _necIntToHex(tv.remoteID);//id
            String destinationUnit = "30";
            String messageClass = "41";
            String messageType2bytes = "3036";//3030 -> 3034  informacion básica  6
            String STX = "02";//start of text
            String ETX = "03";//end of text
            String SB = "";//structure block binary data block
            switch (messageType)
            {
                case 1:
                    messageType2bytes = "3043";
                    SB = "433230334436";
                    SB += "30303031";
                    break;
                case 2:
                    messageType2bytes = "3043";
                    SB = "433230334436";
                    SB += "30303034";
                    break;
                case 3:
                    messageType2bytes = "3038";
                    SB = "434130343030";
                    break;
                default:
                    SB = "30314436";//input select
                    break;
            }
            String headerHexa4Bbits = SOH + destination + sourceIP + destinationUnit + messageClass + messageType2bytes;
            String complementHexa = STX + SB + ETX;
            //no se toma en cuenta el primer byte (SOH) para crear el checksum
            String bccCheck = destination + sourceIP + destinationUnit + messageClass + messageType2bytes + complementHexa;
            Byte BCC = System.Convert.ToByte("00", 16);
            for (int x = 0; x < bccCheck.Length - 1; x += 2)
            {
                BCC = (Byte)(BCC ^ System.Convert.ToByte(bccCheck.Substring(x, 2), 16));
            }
            String BCCs = BCC.ToString("X2");
            String endOfTransmission = "0D";//0d enter 
            String NECstring = headerHexa4Bbits + complementHexa + BCCs + endOfTransmission;
            TcpClient tcpClient = new TcpClient();
            Socket socket = tcpClient.Client;
            try
            {
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 3000);
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 3000);
                socket.Connect(IPAddress.Parse(tv.port), 7142);

                Byte[] buffer = new Byte[NECstring.Length / 2];
                for (int x = 0; x < NECstring.Length - 1; x += 2)
                {
                    buffer[x / 2] = System.Convert.ToByte(NECstring.Substring(x, 2), 16);
                }
                extra_log("Pantallas.log", "--- ID=" + tv.remoteID.ToString("X2") + " ---");
                GalnonorLog.write("sent: " + NECstring + " to: " + tv.port, "eth");
                extra_log("Pantallas.log", DateTime.Now.ToString() + " command=" + NECstring + tv.getEndCmd());
                socket.Send(buffer);
                Byte[] r_buffer = new Byte[128]; 
                socket.Receive(r_buffer);
                for (int x = 0; x < r_buffer.Length; x++)
                {
                    r += r_buffer[x].ToString("X2");
                }
                // Cuts after the last non-'0' digit: ...0D0000 becomes ...0D, and a reply whose
                // own last digit is 0, such as ...A0, ends at ...A. An all-zero buffer has no such
                // digit and stays 256 zeros.
                for (int x = r.Length - 1; x >= 0; x--)
                {
                    if (r[x] != '0')
                    {
                        r = r.Substring(0, x + 1);
                        break;
                    }
                }
                socket.Close();
                tcpClient.Close();
            }
            catch (Exception e)
            {
                GalnonorLog.write("ETH NEC ERROR: " + e.Message, "eth");
                socket.Close();
                tcpClient.Close();
            }
            extra_log("Pantallas.log", DateTime.Now.ToString() + " ETH_NEC_response=" + r);
            extra_log("Pantallas.log", "--- ---- ---");
            if (r != "")
            {
                tv.tstamp = GalnonorTime.getTimestamp();
            }
            log_232(tv, "{ \"port\":\"" + tv.port + "\", \"request\":\"" + NECstring + "\",\"response\":\"" + r + "\" , \"tstamp\":" + GalnonorTime.getTimestamp() + " }");
            System.Threading.Thread.Sleep(API.rs232_sleep);
            GalnonorLog.write("Resultado id" + tv.remoteID + " : " + r, "eth");
            return r;
        }
        /// <summary>
        /// Converts hexCommand to bytes two digits at a time, sends it on port_num at baud_rate 8N1
        /// and reads read_bytes bytes. Each byte is decoded with ASCII, so bytes above 0x7F appear
        /// as '?'. When fewer bytes arrive, ReadByte throws after 2 seconds of silence and r keeps
        /// what came, so a large read_bytes such as 512 means reading until the device goes quiet.
        /// tv is used only for logging; callers set tstamp themselves.
        /// </summary>
        private String send_hex(String hexCommand, String port_num, int baud_rate, int read_bytes, tvScreen tv)
        {
            String r = "";
            System.IO.Ports.SerialPort rs232 = new System.IO.Ports.SerialPort();
            try
            {
                extra_log("Pantallas.log", DateTime.Now.ToString() + " command=" + hexCommand + " "+port_num+" baud:"+baud_rate);
                Byte[] buffer = new Byte[hexCommand.Length / 2];
                for (int x = 0; x < hexCommand.Length - 1; x += 2)
                {
                    buffer[x / 2] = System.Convert.ToByte(hexCommand.Substring(x, 2), 16);
                }
                rs232.BaudRate = baud_rate;
                rs232.StopBits = System.IO.Ports.StopBits.One;
                rs232.Parity = System.IO.Ports.Parity.None;
                rs232.DataBits = 8;
                rs232.ReadTimeout = 2000;
                rs232.PortName = port_num;
                rs232.Open();
                rs232.Write(buffer, 0, buffer.Length);

                int b;
                for (b = 0; b < read_bytes; b++ )
                {
                    Byte[] buffRes = new Byte[1];
                    buffRes[0] = (Byte)rs232.ReadByte();
                    r += System.Text.Encoding.ASCII.GetString(buffRes);
                }
                rs232.Close();
            }
            catch (Exception e)
            {
                GalnonorLog.write("RS232 Hex : " + e.Message, "rs232");

                if (rs232.IsOpen)
                {
                    rs232.Close();
                }
            }
            rs232.Dispose();
            extra_log("Pantallas.log", DateTime.Now.ToString() + " result=" + r);
            // port_num and baud_rate are written into the log line because they may differ from
            // tv.port, as in the com1 fallback of sendFreeCommand.
            log_232(tv, "{ \"port\":\"" + port_num + "\", \"baud_rate\":" + baud_rate + ", \"request\":\"" + hexCommand + "\",\"response\":\"" + r + "\" , \"tstamp\":" + GalnonorTime.getTimestamp() + " }");

            System.Threading.Thread.Sleep(1000);
            GalnonorLog.write(System.DateTime.Now.ToShortTimeString() + "Resultado id : " + r, "rs232");
            return r;
        }
        /// <summary>
        /// Talks to the module through files, not a port. The input status reads the first line of
        /// modules/linsn/out/status, expected as timestamp|value; it stores the whole line in
        /// lastCMD and the timestamp in tstamp, and returns the value. Any other text is written
        /// into a new .cmd file in modules/linsn/in named by the current timestamp, and null is
        /// returned.
        /// </summary>
        private String sendLinsn(String TVcommand,tvScreen tv)
        {
            String r = null;
            if (TVcommand == "status")
            {
                try
                {
                    
                    System.IO.StreamReader status = new StreamReader(ScreenManager._FOLDER + "//modules//linsn//out//status",true);
                    String lastCMD = status.ReadLine();
                    status.Close();
                    tv.lastCMD = lastCMD;
                    // A line without '|', or with a non-numeric first field, throws here and the
                    // method returns null after logging. A status file that does not exist throws
                    // at the StreamReader.
                    tv.tstamp = long.Parse(lastCMD.Split('|')[0]);
                    r = lastCMD.Split('|')[1];
                    
                }
                catch (Exception e)
                {
                    GalnonorLog.write(e.Message, "rs232");
                }
            }
            else
            {
                try
                {
                    // Opened in append mode, so two commands issued while getTimestamp returns the
                    // same value end up concatenated in one file.
                    System.IO.StreamWriter command = new StreamWriter(ScreenManager._FOLDER + "//modules//linsn//in//" + calderex.Utils.GalnonorTime.getTimestamp() + ".cmd", true);
                    command.Write(TVcommand);
                    command.Close();
                }
                catch (Exception e)
                {
                    GalnonorLog.write(e.Message, "rs232");
                }
            }
            // Always logged, with a null response for commands. No pause follows, unlike the
            // serial senders.
            log_232(tv, "{ \"port\":\"" + tv.port + "\", \"request\":\"" + TVcommand+ "\",\"response\":\"" + r + "\" , \"tstamp\":" + GalnonorTime.getTimestamp() + " }");
            return r;
        }
        /// <summary>
        /// Same file exchange as sendLinsn, using the imago module folders; lastCMD also receives
        /// the whole status line.
        /// </summary>
        private String sendImago(String TVcommand, tvScreen tv)
        {
            String r = null;
            if (TVcommand == "status")
            {
                try
                {

                    System.IO.StreamReader status = new StreamReader(ScreenManager._FOLDER + "//modules//imago//out//status", true);
                    String lastCMD = status.ReadLine();
                    status.Close();
                    tv.lastCMD = lastCMD;
                    tv.tstamp = long.Parse(lastCMD.Split('|')[0]);
                    r = lastCMD.Split('|')[1];

                }
                catch (Exception e)
                {
                    GalnonorLog.write(e.Message, "rs232");
                }
            }
            else
            {
                try
                {
                    System.IO.StreamWriter command = new StreamWriter(ScreenManager._FOLDER + "//modules//imago//in//" + calderex.Utils.GalnonorTime.getTimestamp() + ".cmd", true);
                    command.Write(TVcommand);
                    command.Close();
                }
                catch (Exception e)
                {
                    GalnonorLog.write(e.Message, "rs232");
                }
            }
            log_232(tv, "{ \"port\":\"" + tv.port + "\", \"request\":\"" + TVcommand + "\",\"response\":\"" + r + "\" , \"tstamp\":" + GalnonorTime.getTimestamp() + " }");
            return r;
        }
        /// <summary>
        /// Same file exchange under the MRI module folders, with one difference: lastCMD receives
        /// only the value after '|', and that value is also returned.
        /// </summary>
        private String sendMRI(String p,tvScreen tv)
        {
            String r = null;
            if (p == "status")
            {
                try
                {
                    
                    System.IO.StreamReader status = new StreamReader(ScreenManager._FOLDER + "//modules//MRI//out//status",true);
                    String lastCMD = status.ReadLine();
                    status.Close();
                    tv.lastCMD = lastCMD.Split('|')[1];
                    tv.tstamp = long.Parse(lastCMD.Split('|')[0]);
                    r = tv.lastCMD;
                    
                }
                catch (Exception e)
                {
                    GalnonorLog.write(e.Message, "rs232");
                }
            }
            else
            {
                try
                {
                    System.IO.StreamWriter command = new StreamWriter(ScreenManager._FOLDER + "//modules//MRI//in//" + calderex.Utils.GalnonorTime.getTimestamp() + ".cmd", true);
                    command.Write(p);
                    command.Close();
                }
                catch (Exception e)
                {
                    GalnonorLog.write(e.Message, "rs232");
                }
            }
            log_232(tv, "{ \"port\":\"" + tv.port + "\", \"request\":\"" + p + "\",\"response\":\"" + r + "\" , \"tstamp\":" + GalnonorTime.getTimestamp() + " }");
            return r;
        }
        /// <summary>
        /// One polling pass over every registered screen. For each screen it reads the scheduled
        /// state, queries the device with its brand's protocol, and sets status: 1 for a reading
        /// that matches a true schedule, 0 for a false one, -1 for no answer, and 2 for an
        /// unreadable answer in some branches. It also updates lastCMD, channel and often tstamp,
        /// and sends a power command when reading and schedule disagree. Brands with no case are
        /// skipped. An exception in one screen is logged and the loop moves on.
        /// </summary>
        public void checkScreens()
        {
            try
            {
                if (screens.Count > 0)
                {
                    GalnonorLog.write("checkScreens", "rs232");
                    // Changing screens from another thread during this loop makes the enumerator
                    // throw; the outer catch logs it and the rest of the pass is skipped.
                    foreach (tvScreen tvScr in screens.Values)
                    {
                        try
                        {
                            // driven_status is the scheduled state; Convert.ToInt16 turns it into
                            // 1 or 0 for comparison with status.
                            Boolean driven_status = tvScr.getStatus(); //obtener estado calendarizado
                            // Cleared on every pass, so only branches that read an input this time
                            // report one; other screens show an empty channel.
                            tvScr.channel = "";
                            GalnonorLog.write("ActualStatus  = " + tvScr.getStatus(), "rs232");
                            // brand is a plain int; codes without a TvBrand name are written as numbers.
                            switch (tvScr.brand)
                            {
                                // A QPW reply containing id;QPW:1 counts as on, and one containing
                                // id;QPW:0 as off. Any other non-empty reply sends the scheduled
                                // power command without knowing the real state. An empty first
                                // reply leads to up to two more QPW queries before acting.
                                case (int)TvBrand.Panasonic:

                                    string tv_id = tvScr.remoteID.ToString("D3");


                                    GalnonorLog.write("SendPanasonic", "rs232");
                                    string r = sendPanasonic("QPW", tvScr);
                                    tvScr.lastCMD = r;
                                    if (!r.Equals(""))
                                    {
                                        GalnonorLog.write("evaluar RS232 state :" + r.Substring(r.Length - 2), "rs232");
                                        // Example: remoteID 7 looks for 007;QPW:1 anywhere in the
                                        // reply.
                                        if (r.Contains(tv_id + ";QPW:1"))
                                        {
                                            tvScr.errors = 0;
                                            GalnonorLog.write("evaluar RS232 state :" + r.Substring(r.Length - 2), "rs232");
                                            tvScr.status = 1;
                                            r = sendPanasonic("QMI", tvScr);
                                            // The input name is whatever follows the first 17
                                            // chars of the QMI reply; a shorter reply leaves
                                            // channel empty.
                                            if (r.Length > 17)
                                            {
                                                tvScr.channel = r.Substring(17);
                                            }
                                            // On while the schedule says off: writeScreen receives
                                            // 0 and the screen id before POF is sent.
                                            if (Convert.ToInt16(driven_status) != tvScr.status)
                                            {
                                                galnonorSystem.Server.writeScreen(0, tvScr.id_screen);
                                                r = sendPanasonic("POF", tvScr);
                                            }
                                        }
                                        else
                                        {
                                            tvScr.errors = 0;
                                            if (r.Contains(tv_id + ";QPW:0"))
                                            {
                                                tvScr.status = 0;
                                                if (driven_status)
                                                {
                                                    galnonorSystem.Server.writeScreen(1, tvScr.id_screen);
                                                    r = sendPanasonic("PON", tvScr);
                                                }
                                            }
                                            else
                                            {
                                                tvScr.errors++;
                                                GalnonorLog.write("Estado por Horario: " + driven_status + " Estado Real: " + tvScr.status);
                                                if (driven_status)
                                                {
                                                    galnonorSystem.Server.writeScreen(1, tvScr.id_screen);
                                                    r = sendPanasonic("PON", tvScr);

                                                }
                                                else
                                                {
                                                    galnonorSystem.Server.writeScreen(0, tvScr.id_screen);
                                                    r = sendPanasonic("POF", tvScr);

                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // No reply at all: status is -1 until a retry answers, and
                                        // setting i to 2 below ends the retry loop early on a
                                        // recognised answer.
                                        tvScr.status = -1;
                                        tvScr.errors = 0;
                                        Boolean answered = false;
                                        for (int i = 0; i < 2; i++)
                                        {
                                            r = sendPanasonic("QPW", tvScr);
                                            if (!r.Equals(""))
                                            {
                                                if (r.Contains(tv_id + ";QPW:1"))
                                                {
                                                    i = 2;
                                                    tvScr.status = 1;
                                                    answered = true;
                                                }
                                                else if (r.Contains(tv_id + ";QPW:0"))
                                                {
                                                    i = 2;
                                                    tvScr.status = 0;
                                                    answered = true;

                                                }
                                            }
                                        }
                                        tvScr.lastCMD = r;
                                        GalnonorLog.write("Estado por Horario: " + driven_status + " Estado Real: " + tvScr.status);
                                        // Recognised on a retry: a command is sent only when
                                        // reading and schedule differ. Still silent after both
                                        // retries: the scheduled command is sent anyway, after
                                        // writeScreen receives the scheduled value.
                                        if (answered)
                                        {
                                            if (Convert.ToInt16(driven_status) != tvScr.status)
                                            {
                                                if (driven_status)
                                                {
                                                    galnonorSystem.Server.writeScreen(1, tvScr.id_screen);
                                                    tvScr.lastCMD = sendPanasonic("PON", tvScr);

                                                }
                                                else
                                                {
                                                    galnonorSystem.Server.writeScreen(0, tvScr.id_screen);
                                                    tvScr.lastCMD = sendPanasonic("POF", tvScr);

                                                }
                                            }
                                        }
                                        else
                                        {
                                            if (driven_status)
                                            {
                                                galnonorSystem.Server.writeScreen(1, tvScr.id_screen);
                                                tvScr.lastCMD = sendPanasonic("PON", tvScr);

                                            }
                                            else
                                            {
                                                galnonorSystem.Server.writeScreen(0, tvScr.id_screen);
                                                tvScr.lastCMD = sendPanasonic("POF", tvScr);
                                            }
                                        }
                                    }
                                    break;
                                // Query data 19. Reply data 1902 is treated as on and 1901 as off;
                                // anything else leaves status from the previous pass. When on and
                                // scheduled, a second query with data ad supplies the channel as
                                // the last two chars of its reply data.
                                case (int)TvBrand.Philips:
                                    {
                                    PhilipsMessage reqq = new PhilipsMessage();
                                    PhilipsMessage resp;
                                    reqq.Id = (byte)tvScr.remoteID;
                                    reqq.Data = "19";
                                    resp = askPhilips(reqq, tvScr);

                                    r = resp.Data;
                                    tvScr.lastCMD = r;
                                    if (resp.Data.Equals("1902"))
                                    {
                                        tvScr.status = 1;        
                                        if (!driven_status)
                                        {
                                            // Power changes go through sendPhilips, which does not
                                            // wait for a reply.
                                            reqq.Data = "1801";
                                            sendPhilips(reqq, tvScr);
                                        }
                                        else
                                        {
                                            reqq.Data = "ad";
                                            PhilipsMessage respChannel = askPhilips(reqq, tvScr);
                                            // Throws when the reply data is shorter than two
                                            // chars, and the per-screen catch logs it.
                                            tvScr.channel = respChannel.Data.Substring(respChannel.Data.Length - 2);
                                        }
                                    }
                                    if (resp.Data.Equals("1901"))
                                    {
                                        tvScr.status = 0;
                                        if (driven_status)
                                        {
                                            reqq.Data = "1802";
                                            sendPhilips(reqq, tvScr);

                                        }

                                    }
                                    break;
                                    }
                                // Same logic as TvBrand.Philips, with 00 in front of the query
                                // data. A six-char reply carries a two-char prefix, which is
                                // stripped before comparison and reused in front of the power
                                // command. Other lengths use ff as the prefix and are compared
                                // whole. Example: reply 011902 gives prefix 01 and data 1902, so
                                // the off command sent is 011801.
                                case (int)TvBrand.PhilipsQ:
                                    {
                                        extra_log("CH.log", "PHILIPSQ!");
                                        PhilipsMessage reqq = new PhilipsMessage();
                                        PhilipsMessage resp;
                                        reqq.Id = (byte)tvScr.remoteID;
                                        reqq.Data = "0019";
                                        resp = askPhilips(reqq, tvScr);

                                        r = resp.Data;
                                        tvScr.lastCMD = r;
                                        String input_str = resp.Data;
                                        String input = "";
                                        if(input_str.Length == 6){
                                            input = input_str.Substring(0,2);
                                            input_str = input_str.Remove(0,2);
                                        }else{
                                            input = "ff";
                                        }
                                        if (input_str.Equals("1902"))
                                        {
                                            tvScr.status = 1;
                                            if (!driven_status)
                                            {
                                                reqq.Data = input+"1801";
                                                sendPhilips(reqq, tvScr);
                                            }
                                            else
                                            {
                                                reqq.Data = "00ad";
                                                resp = askPhilips(reqq, tvScr);
                                                tvScr.channel = resp.Data.Substring(resp.Data.Length - 2);
                                            }
                                        }
                                        if (input_str.Equals("1901"))
                                        {
                                            tvScr.status = 0;
                                            if (driven_status)
                                            {
                                                reqq.Data = input + "1802";
                                                sendPhilips(reqq, tvScr);
                                            }

                                        }
                                        break;
                                    }
                                // Code 44 has no TvBrand name and goes through sendSamsungETH. The
                                // query frame is 11, the id in hex, 00, and id 0 is sent as FF. In
                                // the hex reply, chars 12–13 are the seventh byte; 01 there counts
                                // as on, any other value as off. A reply too short for that
                                // substring throws into the local catch, which sets status 2 and
                                // sends the on frame if scheduled.
                                case 44:

                                    String remoteID_hex = tvScr.remoteID.ToString("X2");
                                    if (remoteID_hex == "00") { remoteID_hex = "FF"; }
                                    r = sendSamsungETH("11" + remoteID_hex + "00", tvScr);
                                    try
                                    {
                                        String complement = r.Substring(2, r.Length - 2);
                                        String estado = r.Substring(12, 2);
                                        if (estado == "01")
                                        {
                                            tvScr.errors = 0;
                                            tvScr.status = 1;
                                            if (!driven_status)
                                            {
                                                // 11, id, 0100 is the frame this code sends to bring
                                                // an on screen in line with an off schedule, and 11,
                                                // id, 0101 the reverse.
                                                r = sendSamsungETH("11" + remoteID_hex + "0100", tvScr);

                                            }
                                        }
                                        else
                                        {
                                            tvScr.errors = 0;
                                            tvScr.status = 0;
                                            if (driven_status)
                                            {
                                                r = sendSamsungETH("11" + remoteID_hex + "0101", tvScr);

                                            }
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        tvScr.status = 2;
                                        if (driven_status)
                                        {
                                            r = sendSamsungETH("11" + remoteID_hex + "0101", tvScr);

                                        }
                                        GalnonorLog.write("Error sending Samsung Commands : " + e, "ETH");
                                    }
                                    break;
                                //samsung ---------------------------------------------------------------------------------------------
                                case 24:
                                    // Code 24: same frames and offsets as code 44, read from the
                                    // fixed 16-byte reply of sendSamsung232. remoteID_hex was
                                    // declared in case 44 and is assigned again here, since the
                                    // sections of a C# switch share one scope.
                                    remoteID_hex = tvScr.remoteID.ToString("X2");
                                    if (remoteID_hex == "00") { remoteID_hex = "FF"; }
                                    r = sendSamsung232("11" + remoteID_hex + "00", tvScr);
                                    try
                                    {
                                        String complement = r.Substring(2, r.Length - 2);
                                        String estado = r.Substring(12, 2);
                                        if (estado == "01")
                                        {
                                            tvScr.errors = 0;
                                            tvScr.status = 1;
                                            if (!driven_status)
                                            {
                                                r = sendSamsung232("11" + remoteID_hex + "0100", tvScr);

                                            }
                                        }
                                        else
                                        {
                                            tvScr.errors = 0;
                                            tvScr.status = 0;
                                            if (driven_status)
                                            {
                                                r = sendSamsung232("11" + remoteID_hex + "0101", tvScr);

                                            }
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        tvScr.status = 2;
                                        if (driven_status)
                                        {
                                            r = sendSamsung232("11" + remoteID_hex + "0101", tvScr);

                                        }
                                        GalnonorLog.write("Error sending Samsung Commands : " + e, "232");
                                    }
                                    break;
                                // Code 52 goes through sendNec232. In the default query's reply,
                                // hex chars 40–47 (reply bytes 20–23) are compared with a fixed
                                // value. A match while scheduled off sends type 2, and no match
                                // while scheduled on sends type 1; otherwise status simply mirrors
                                // the schedule. A type 3 query then yields the channel name. Any
                                // exception, such as a short reply, sets status 2 and sends type 1
                                // if scheduled on.
                                case 52://nec232
                                    r = sendNec232(0, tvScr);
                                    if (r != "")
                                    {
                                        try
                                        {
                                            String id = r.Substring(6, 2);
                                            _necHexToInt(id);
                                            Boolean muted = false;
                                            String temp = r.Substring(40, 8);
                                            muted = temp == "30303031";
                                            if (muted == true && driven_status == false)
                                            {
                                                tvScr.errors = 0;
                                                tvScr.status = 0;
                                                r = sendNec232(2, tvScr);
                                            }
                                            else if (muted == false && driven_status == true)//si esta desmueteada estará encendida
                                            {
                                                tvScr.errors = 0;
                                                tvScr.status = 1;
                                                r = sendNec232(1, tvScr);
                                            }
                                            else//si esta no se aplica la programacion de agendamiento, se considera prendida siempre
                                            {
                                                tvScr.errors = 0;
                                                tvScr.status = 1;
                                                if (!driven_status)
                                                {
                                                    tvScr.status = 0;
                                                }
                                            }
                                            //obtener el nombre del canal actual
                                            String tempChan = sendNec232(3, tvScr);
                                            id = tempChan.Substring(6, 2);
                                            _necHexToInt(id);
                                            int StartHeader = 28;
                                            // The name is taken from hex char 28 up to six chars
                                            // before the end, which drops the first 14 bytes and
                                            // the last three bytes of the reply.
                                            String val = tempChan.Substring(StartHeader, tempChan.Length - (StartHeader + 6));
                                            String hex = "";
                                            //crear los bytes resultante del hexa
                                            for (int x = 0; x < val.Length; x += 2)
                                            {
                                                // First pass: every two hex digits become one char,
                                                // so the bytes 0x34 and 0x31 become the text 41.
                                                String hs = val.Substring(x, 2);

                                                Int32 dec = System.Convert.ToInt32(hs, 16);

                                                hex += char.ConvertFromUtf32(dec);
                                            }
                                            String ascii = "";
                                            //convertir los bytes resultantes del hexa a ascii
                                            for (int x = 0; x < hex.Length; x += 2)
                                            {
                                                // Second pass: that text is itself read as hex
                                                // pairs, so 41 becomes A. An odd-length first-pass
                                                // result makes Substring throw into the catch.
                                                String hs = hex.Substring(x, 2);

                                                Int32 dec = System.Convert.ToInt32(hs, 16);

                                                ascii += char.ConvertFromUtf32(dec);
                                            }
                                            tvScr.channel = ascii;

                                        }
                                        catch (Exception e)
                                        {
                                            tvScr.status = 2;
                                            if (driven_status)
                                            {
                                                r = sendNec232(1, tvScr);
                                            }
                                            GalnonorLog.write("Error sending Nec Commands : " + e, "232");
                                        }
                                    }
                                    break;
                                // Code 53: handled like code 52, through sendNecEth. That sender
                                // trims trailing zero digits, so the offsets start in the same
                                // place but the channel slice ends relative to the trimmed reply.
                                case 53:
                                  r = sendNecEth(0, tvScr);
                                  if (r != "")
                                  {
                                      try
                                      {
                                          String id = r.Substring(6, 2);
                                          _necHexToInt(id);
                                          Boolean muted = false;
                                          String temp = r.Substring(40, 8);
                                          muted = temp == "30303031";
                                          if (muted == true && driven_status == false)
                                          {
                                              tvScr.errors = 0;
                                              tvScr.status = 0;
                                              r = sendNecEth(2, tvScr);
                                          }
                                          else if (muted == false && driven_status == true)//si esta desmueteada estará encendida
                                          {
                                              tvScr.errors = 0;
                                              tvScr.status = 1;
                                              r = sendNecEth(1, tvScr);
                                          }
                                          else//si esta no se aplica la programacion de agendamiento, se considera prendida siempre
                                          {
                                              tvScr.errors = 0;
                                              tvScr.status = 1;
                                              if (!driven_status)
                                              {
                                                  tvScr.status = 0;
                                              }
                                          }
                                          //obtener el nombre del canal actual
                                          String tempChan = sendNecEth(3, tvScr);
                                          id = tempChan.Substring(6, 2);
                                          _necHexToInt(id);
                                          int StartHeader = 28;
                                          String val = tempChan.Substring(StartHeader, tempChan.Length - (StartHeader + 6));
                                          String hex = "";
                                          //crear los bytes resultante del hexa
                                          for (int x = 0; x < val.Length; x += 2)
                                          {
                                              String hs = val.Substring(x, 2);

                                              Int32 dec = System.Convert.ToInt32(hs, 16);

                                              hex += char.ConvertFromUtf32(dec);
                                          }
                                          String ascii = "";
                                          //convertir los bytes resultantes del hexa a ascii
                                          for (int x = 0; x < hex.Length; x += 2)
                                          {
                                              String hs = hex.Substring(x, 2);

                                              Int32 dec = System.Convert.ToInt32(hs, 16);

                                              ascii += char.ConvertFromUtf32(dec);
                                          }
                                          tvScr.channel = ascii;

                                      }
                                      catch (Exception e)
                                      {
                                          tvScr.status = 2;
                                          if (driven_status)
                                          {
                                              r = sendNecEth(1, tvScr);
                                          }
                                          GalnonorLog.write("Error sending Nec Commands : " + e, "232");
                                      }
                                  }
                                    break;
                                // Uses ka id ff as the power query, with replies matched
                                // case-insensitively: ok1 counts as on and ok0 as off. When on, kb
                                // reads the input, mapping ok0 to DVI1 and ok1 to DVI2; any other
                                // kb reply stays as the channel text. A mismatch with the schedule
                                // calls writeScreen and then sends ka id 00 or 01.
                                case (int)TvBrand.Albiral_LG://Albiral with LG convertor
                                    remoteID_hex = tvScr.remoteID.ToString("X2");
                                    // The id goes in as lower-case hex: remoteID 10 gives ka 0a
                                    // ff.
                                    r = sendAlbiralLG("ka " + remoteID_hex.ToLower() + " ff", tvScr);
                                    tvScr.lastCMD = r;
                                    GalnonorLog.write("SendAlbiral ka " + remoteID_hex + " ff", "rs232");
                                    if (!r.Equals(""))
                                    {
                                        GalnonorLog.write("respuesta id " + remoteID_hex + " :" + r, "rs232");
                                        if (r.ToLower().Contains("ok1"))
                                        {
                                            tvScr.errors = 0;
                                            tvScr.status = 1;
                                            tvScr.channel = sendAlbiralLG("kb " + remoteID_hex + " ff", tvScr);
                                            if (tvScr.channel.ToLower().Contains("ok0"))
                                            {
                                                tvScr.channel = "DVI1";
                                            }
                                            if (tvScr.channel.ToLower().Contains("ok1"))
                                            {
                                                tvScr.channel = "DVI2";
                                            }
                                            if (Convert.ToInt16(driven_status) != tvScr.status)
                                            {
                                                galnonorSystem.Server.writeScreen(0, tvScr.id_screen);
                                                sendAlbiralLG("ka " + remoteID_hex + " 00", tvScr);
                                                GalnonorLog.write(remoteID_hex + " está encendida cuando debería estar apagada, se intenta apagar con respuesta = " + tvScr.lastCMD, "rs232");
                                            }
                                        }
                                        else if (r.ToLower().Contains("ok0"))
                                        {
                                            tvScr.errors = 0;
                                            tvScr.status = 0;
                                            GalnonorLog.write(remoteID_hex + " está apagada, result= " + r, "rs232");
                                            if (Convert.ToInt16(driven_status) != tvScr.status)
                                            {
                                                galnonorSystem.Server.writeScreen(1, tvScr.id_screen);
                                                sendAlbiralLG("ka " + remoteID_hex + " 01", tvScr);
                                                GalnonorLog.write(remoteID_hex + " está apagada cuando debería estar encendida, se intenta encender con respuesta = " + tvScr.lastCMD, "rs232");
                                            }

                                        }
                                        else
                                        {
                                            // Neither ok1 nor ok0: status is 0, and ok2 in the
                                            // reply is logged as no signal.
                                            tvScr.status = 0;
                                            if (r.ToLower().Contains("ok2"))
                                            {
                                                GalnonorLog.write("id : " + remoteID_hex + " puerto: " + tvScr.port + " no hay señal en la pantalla", "rs232");
                                            }
                                            if (r.ToLower().Contains("ok0") && Convert.ToInt16(driven_status) != tvScr.status)
                                            {
                                                galnonorSystem.Server.writeScreen(1, tvScr.id_screen);
                                                sendAlbiralLG("ka " + remoteID_hex + " 01", tvScr);
                                                GalnonorLog.write(remoteID_hex + "  se intenta encender con respuesta = " + tvScr.lastCMD, "rs232");
                                            }
                                        }

                                    }
                                    break;
                                // POWR???? asks for power, and the first char of the reply
                                // decides. 0 is off and 1 is on; on a mismatch the opposite POWR
                                // command goes out. E is logged as an error answer with status 0,
                                // any other first char sets status 1, and an empty reply sets -1.
                                case (int)TvBrand.SHARP_232:
                                    {
                                        GalnonorLog.write("SendSHarp POWR????<CR>", "rs232");
                                        r = sendSharp232("POWR????", tvScr);
                                        tvScr.lastCMD = r;
                                        if (!r.Equals(""))
                                        {
                                            switch (r[0])
                                            {
                                                case '0':
                                                    tvScr.errors = 0;
                                                    tvScr.status = 0;
                                                    if (Convert.ToInt16(driven_status) != tvScr.status)
                                                    {
                                                        r = sendSharp232("POWR1   ", tvScr);
                                                        GalnonorLog.write(tvScr.id_screen + " está apagada cuando debería estar encendida, se intenta encender con respuesta = " + tvScr.lastCMD, "rs232");
                                                        // status changes only when the power command answers
                                                        // exactly OK; otherwise it keeps the reading taken
                                                        // above.
                                                        if (r.Equals("OK"))
                                                        {
                                                            tvScr.status = 1;
                                                        }
                                                    }
                                                    break;
                                                case '1':
                                                    tvScr.errors = 0;
                                                    tvScr.status = 1;
                                                    if (Convert.ToInt16(driven_status) != tvScr.status)
                                                    {
                                                        r = sendSharp232("POWR0   ", tvScr);
                                                        GalnonorLog.write(tvScr.id_screen + " está encendida cuando debería estar apagada, se intenta apagar con respuesta = " + tvScr.lastCMD, "rs232");
                                                        if (r.Equals("OK"))
                                                        {
                                                            tvScr.status = 0;
                                                        }
                                                    }
                                                    break;

                                                case 'E':
                                                    tvScr.status = 0;
                                                    tvScr.errors++;
                                                    tvScr.errors = 0;
                                                    GalnonorLog.write("Error answer : [ " + r + " ] to POWR????<CR>", "rs232");

                                                    break;
                                                default:
                                                    tvScr.status = 1;
                                                    GalnonorLog.write("Unknown answer : [ " + r + " ] to POWR????<CR>", "rs232");
                                                    break;
                                            }
                                        }
                                        else
                                        {
                                            tvScr.status = -1;
                                            GalnonorLog.write("Nobody answered POWR????<CR>", "rs232");
                                        }
                                        break;
                                    }

                                //LG
                                case (int)TvBrand.LG:
                                case (int)TvBrand.LG_CR:
                                case (int)TvBrand.LG_RN:
                                case 40:
                                    // Handles the TvBrand.LG codes and code 40, which sendLG sends
                                    // over TCP. ka id ff queries power. A reply containing the
                                    // lower-case id followed by OK01 counts as on and OK00 as off;
                                    // for id 10 that is 0a OK01. When on, xb reads the input, and
                                    // the OKnnx codes below become names; an unmatched code leaves
                                    // the raw reply as the channel.
                                    remoteID_hex = tvScr.remoteID.ToString("X2");
                                    GalnonorLog.write("SendLG ka " + remoteID_hex + " ff", "rs232");
                                    r = sendLG("ka " + remoteID_hex.ToLower() + " ff", tvScr);
                                    tvScr.lastCMD = r; 
                                    if (!r.Equals(""))
                                    {
                                        GalnonorLog.write("respuesta id " + remoteID_hex + " :" + r, "rs232");
                                        if (r.Contains(remoteID_hex.ToLower() + " OK01"))
                                        {
                                            tvScr.errors = 0;
                                            tvScr.status = 1;
                                            tvScr.channel = sendLG("xb " + remoteID_hex + " FF",tvScr);
                                            if (tvScr.channel.Contains("OK60x"))
                                            {
                                                // ok60x is PC
                                                tvScr.channel = "PC";
                                            }
                                            else if (tvScr.channel.Contains("OK90x"))
                                            {
                                                // ok90x is HDMI1
                                                tvScr.channel = "HDMI1";
                                            }
                                            else if (tvScr.channel.Contains("OK91x"))
                                            {
                                                // ok91x is HDMI2
                                                tvScr.channel = "HDMI2";
                                            }
                                            else if (tvScr.channel.Contains("OK20x"))
                                            {
                                                // ok20x is AV1
                                                tvScr.channel = "AV1";
                                            }
                                            else if (tvScr.channel.Contains("OK21x"))
                                            {
                                                // ok21x is AV2
                                                tvScr.channel = "AV2";
                                            }
                                            else if (tvScr.channel.Contains("OK40x"))
                                            {
                                                // ok40x is COMPONENT1
                                                tvScr.channel = "COMPONENT1";
                                            }
                                            else if (tvScr.channel.Contains("OK41x"))
                                            {
                                                // ok41x is COMPONENT2
                                                tvScr.channel = "COMPONENT2";
                                            }
                                            else if (tvScr.channel.Contains("OK00x"))
                                            {
                                                // ok00x is DTV Antenna
                                                tvScr.channel = "DTV Antenna";
                                            }
                                            else if (tvScr.channel.Contains("OK01x"))
                                            {
                                                // ok01x is DTV Cable
                                                tvScr.channel = "DTV Cable";
                                            }
                                            else if (tvScr.channel.Contains("OK10x"))
                                            {
                                                // ok10x is Analog Antenna
                                                tvScr.channel = "Analog Antenna";
                                            }
                                            else if (tvScr.channel.Contains("OK11x"))
                                            {
                                                // ok11x is Analog Cable
                                                tvScr.channel = "Analog Cable";
                                            }
                                        
                                            if (Convert.ToInt16(driven_status) != tvScr.status)
                                            {
                                                galnonorSystem.Server.writeScreen(0, tvScr.id_screen);
                                                sendLG("ka " + remoteID_hex + " 00", tvScr);
                                                GalnonorLog.write(remoteID_hex + " está encendida cuando debería estar apagada, se intenta apagar con respuesta = " + tvScr.lastCMD, "rs232");
                                            }
                                        }
                                        else if (r.Contains(remoteID_hex.ToLower() + " OK00"))
                                        {
                                            tvScr.errors = 0;
                                            tvScr.status = 0;
                                            GalnonorLog.write(remoteID_hex + " está apagada, result= " + r, "rs232");
                                            if (Convert.ToInt16(driven_status) != tvScr.status)
                                            {
                                                galnonorSystem.Server.writeScreen(1, tvScr.id_screen);
                                                sendLG("ka " + remoteID_hex + " 01", tvScr);
                                                GalnonorLog.write(remoteID_hex + " está apagada cuando debería estar encendida, se intenta encender con respuesta = " + tvScr.lastCMD, "rs232");
                                            }

                                        }
                                        else
                                        {
                                            // Unknown non-empty reply: errors grows by one here
                                            // and by one for each further unknown reply in the two
                                            // retries, and only a recognised answer resets it.
                                            // Example: three unknown replies per pass add 3, so
                                            // the fourth such pass reaches 12 and the check after
                                            // the switch sets status 127.
                                            GalnonorLog.write(remoteID_hex + " tiene una respuesta desconocida = " + r, "rs232");
                                            tvScr.errors++;
                                            Boolean answered = false;
                                            for (int i = 0; i < 2; i++)
                                            {

                                                r = sendLG("ka " + remoteID_hex.ToLower() + " ff", tvScr);
                                                if (!r.Equals(""))
                                                {
                                                    if (r.Contains(remoteID_hex.ToLower() + " OK01"))
                                                    {
                                                        tvScr.errors = 0;
                                                        i = 2;
                                                        tvScr.status = 1;
                                                        answered = true;

                                                    }
                                                    else if (r.Contains(remoteID_hex.ToLower() + " OK00"))
                                                    {
                                                        tvScr.errors = 0;
                                                        i = 2;
                                                        tvScr.status = 0;
                                                        answered = true;

                                                    }
                                                    else
                                                    {
                                                        tvScr.errors++;
                                                    }
                                                }
                                            }
                                            tvScr.lastCMD = r;
                                            // No recognised answer after the retries: the
                                            // scheduled command is sent regardless of the real
                                            // state, after writeScreen receives the scheduled
                                            // value.
                                            if (answered == false)
                                            {
                                                if (driven_status)
                                                {
                                                    galnonorSystem.Server.writeScreen(1, tvScr.id_screen);
                                                    tvScr.lastCMD = sendLG("ka " + remoteID_hex + " 01", tvScr);

                                                }
                                                else
                                                {
                                                    galnonorSystem.Server.writeScreen(0, tvScr.id_screen);
                                                    tvScr.lastCMD = sendLG("ka " + remoteID_hex + " 00", tvScr);

                                                }
                                            }
                                            else if (Convert.ToInt16(driven_status) != tvScr.status)
                                            {
                                                if (driven_status)
                                                {
                                                    galnonorSystem.Server.writeScreen(1, tvScr.id_screen);
                                                    tvScr.lastCMD = sendLG("ka " + remoteID_hex + " 01", tvScr);

                                                }
                                                else
                                                {
                                                    galnonorSystem.Server.writeScreen(0, tvScr.id_screen);
                                                    tvScr.lastCMD = sendLG("ka " + remoteID_hex + " 00", tvScr);
                                                }
                                            }
                                            GalnonorLog.write("Final  Response id:" + remoteID_hex.ToLower() + " " + tvScr.lastCMD + " errors:" + tvScr.errors, "rs232");
                                        }

                                    }
                                    else
                                    {
                                        // Empty first reply: status is -1 until a retry answers,
                                        // and the same retry and fallback rules as the
                                        // unknown-reply path apply.
                                        tvScr.status = -1;
                                        Boolean answered = false;
                                        for (int i = 0; i < 2; i++)
                                        {

                                            r = sendLG("ka " + remoteID_hex.ToLower() + " ff", tvScr);
                                            if (!r.Equals(""))
                                            {
                                                if (r.Contains(remoteID_hex.ToLower() + " OK01"))
                                                {
                                                    tvScr.errors = 0;
                                                    i = 2;
                                                    tvScr.status = 1;
                                                    answered = true;

                                                }
                                                else if (r.Contains(remoteID_hex.ToLower() + " OK00"))
                                                {
                                                    tvScr.errors = 0;
                                                    i = 2;
                                                    tvScr.status = 0;
                                                    answered = true;

                                                }
                                                else
                                                {
                                                    tvScr.errors++;
                                                }
                                            }
                                            // Runs after every retry, whatever the reply, so a
                                            // screen that answers with silence does not build up
                                            // errors on this path.
                                            tvScr.errors = 0;
                                        }
                                        tvScr.lastCMD = r;
                                        if (answered == false)
                                        {
                                            if (driven_status)
                                            {
                                                galnonorSystem.Server.writeScreen(1, tvScr.id_screen);
                                                tvScr.lastCMD = sendLG("ka " + remoteID_hex + " 01", tvScr);

                                            }
                                            else
                                            {
                                                galnonorSystem.Server.writeScreen(0, tvScr.id_screen);
                                                tvScr.lastCMD = sendLG("ka " + remoteID_hex + " 00", tvScr);

                                            }
                                        }
                                        else if (Convert.ToInt16(driven_status) != tvScr.status)
                                        {
                                            if (driven_status)
                                            {
                                                galnonorSystem.Server.writeScreen(1, tvScr.id_screen);
                                                tvScr.lastCMD = sendLG("ka " + remoteID_hex + " 01", tvScr);

                                            }
                                            else
                                            {
                                                galnonorSystem.Server.writeScreen(0, tvScr.id_screen);
                                                tvScr.lastCMD = sendLG("ka " + remoteID_hex + " 00", tvScr);
                                            }
                                        }
                                        GalnonorLog.write("Final  Response id:" + remoteID_hex.ToLower() + " " + tvScr.lastCMD + " errors:" + tvScr.errors, "rs232");
                                    }
                                    break;

                                // A,200,000 asks for power, with a one-byte reply. 0 or 2 count as
                                // off and 1 as on. When on, A,201,000 reads the input, mapping 0–3
                                // to VGA, DVI, COMPOSITE and SVIDEO. Any other reply sets status 0
                                // and sends whichever power command the schedule calls for; an
                                // empty reply sets -1 and sends nothing.
                                case (int)TvBrand.VENCO:
                                        {
                                            GalnonorLog.write("Check VENCO Screen", "rs232");
                                            // One reply byte is read, so r is at most one char and
                                            // can be switched on directly.
                                            r = SendVENCO("A,200,000", tvScr, 1);
                                            tvScr.lastCMD = r;
                                            if (r != "")
                                            {
                                            switch (r)
                                            {
                                                case "0":
                                                case "2":
                                                    tvScr.status = 0;
                                                    if (driven_status)
                                                    {
                                                        SendVENCO("A,181,000",tvScr,1);
                                                        GalnonorLog.write("Sent Power ON ", "rs232");
                                                    }
                                                    tvScr.tstamp = GalnonorTime.getTimestamp();
                                                    tvScr.lastCMD = r;
                                                    break;
                                                case "1":
                                                    tvScr.status = 1;
                                                    if (!driven_status)
                                                    {
                                                        SendVENCO("A,180,000",tvScr,1);
                                                        GalnonorLog.write("Sent Power OFF", "rs232");
                                                    }
                                                    tvScr.tstamp = GalnonorTime.getTimestamp();
                                                    tvScr.lastCMD = r;

                                                    String response = SendVENCO("A,201,000", tvScr, 1);
                                                    switch (response)
                                                    {
                                                        case "0":
                                                            tvScr.channel = "VGA";
                                                            break;
                                                        case "1":
                                                            tvScr.channel = "DVI";
                                                            break;
                                                        case "2":
                                                            tvScr.channel = "COMPOSITE";
                                                            break;
                                                        case "3":
                                                            tvScr.channel = "SVIDEO";
                                                            break;
                                                        default:
                                                            tvScr.channel = "Unknown: " + response;
                                                            break;

                                                    }
                                                    break;
                                                default:
                                                    tvScr.status = 0;
                                                    GalnonorLog.write("Screen not powered on/off, real status=" + r, "rs232");
                                                    if (driven_status)
                                                    {
                                                        SendVENCO("A,181,000",tvScr,1);
                                                        GalnonorLog.write("Sent Power ON ", "rs232");
                                                    }
                                                    else
                                                    {
                                                        SendVENCO("A,180,000",tvScr,1);
                                                        GalnonorLog.write("Sent Power OFF", "rs232");
                                                    }
                                                    break;
                                            }
                                            }
                                            else
                                            {
                                                tvScr.status = -1;
                                                GalnonorLog.write("No response", "rs232");

                                            }
                                            break;
                                        }
                                // Hex query C83F at 2400 baud with a 3-byte reply. Only the exact
                                // text ??1 counts as on; send_hex's ASCII decoding turns bytes
                                // above 0x7F into '?', so any two such bytes followed by 1 match.
                                // Everything else, silence included, counts as off. When on and
                                // scheduled, C9 reads 5 bytes as the channel.
                                case (int)TvBrand.Albiral:

                                    GalnonorLog.write("Check albiral Screen", "rs232");
                                    r = send_hex("C83F", tvScr.port, 2400, 3, tvScr);
                                    // send_hex does not set tstamp, so it is set here after every
                                    // query, whether or not an answer came.
                                    tvScr.tstamp = GalnonorTime.getTimestamp();
                                    tvScr.lastCMD = r;
                                    if (r.Equals("??1"))
                                    {
                                        tvScr.status = 1;
                                        if (!driven_status)
                                        {
                                            r = send_hex("C830", tvScr.port, 2400, 3, tvScr);
                                            tvScr.tstamp = GalnonorTime.getTimestamp();
                                            tvScr.lastCMD = r;
                                        }
                                        else
                                        {
                                            r = send_hex("C9", tvScr.port, 2400, 5, tvScr);
                                            tvScr.channel = r;
                                        }
                                    }
                                    else
                                    {
                                        tvScr.status = 0;
                                        if (driven_status)
                                        {
                                            r = send_hex("C831", tvScr.port, 2400, 3, tvScr);
                                            tvScr.tstamp = GalnonorTime.getTimestamp();
                                            tvScr.lastCMD = r;
                                        }

                                    }


                                    break;
                                // The reply counts as on only when it equals OK exactly, meaning
                                // exactly those two bytes arrived before the read timeout, since a
                                // third byte would be appended. This branch only observes; it
                                // sends no power command.
                                case (int)TvBrand.Inves:

                                    GalnonorLog.write("Check Inves Screen", "rs232");
                                    r = send_hex("7374610d", tvScr.port, 9600, 3, tvScr);
                                    tvScr.tstamp = GalnonorTime.getTimestamp();
                                    tvScr.lastCMD = r;
                                    if (r.Equals("OK"))
                                    {
                                        tvScr.status = 1;
                                    }
                                    else
                                    {

                                        tvScr.status = 0;
                                    }
                                    break;
                                // The reply is split on commas: field 10 becomes lastCMD, and when
                                // Power:1 appears, field 8 becomes the channel. A reply with fewer
                                // than 11 fields throws at the index, and the per-screen catch
                                // logs it before any status is set.
                                case (int)TvBrand.AMTEK:
                                    GalnonorLog.write("Check AMTEK Screen command = 737461", "rs232");
                                r = send_hex("737461", tvScr.port, 9600, 512, tvScr);
                                GalnonorLog.write("AMTEK Response : " + r, "rs232");
                                tvScr.tstamp = GalnonorTime.getTimestamp();
                                String[] responseToken = r.Split(',');
                                tvScr.lastCMD = responseToken[10];
                                if(r.Contains("Power:1"))
                                {
                                    tvScr.status = 1;
                                    tvScr.channel = responseToken[8];
                                    GalnonorLog.write("AMTEK true == " + driven_status, "rs232");
                                    if (!driven_status)
                                    {
                                        GalnonorLog.write("AMTEK SEND = 617300", "rs232");
                                        tvScr.lastCMD = send_hex("617300", tvScr.port, 9600, 512, tvScr);
                                        GalnonorLog.write("AMTEK Response : " + tvScr.lastCMD, "rs232");
                                    }
                                }
                                else if (r.Contains("Power:0"))
                                {
                                    GalnonorLog.write("AMTEK false == " + driven_status, "rs232");
                                    tvScr.status = 0;
                                    if (driven_status)
                                    {
                                        GalnonorLog.write("AMTEK SEND = 617301", "rs232");
                                        tvScr.lastCMD = send_hex("617301", tvScr.port, 9600, 512, tvScr);
                                        GalnonorLog.write("AMTEK Response : " + tvScr.lastCMD, "rs232");
                                    }
                                }
                                else
                                {
                                    // Neither Power:1 nor Power:0 appears: status 2, with the raw
                                    // reply as lastCMD.
                                    tvScr.status = 2;
                                    tvScr.lastCMD = r;
                                }
                                    break;

                                // vST queries power, and only the exact reply 00vST2 counts as on;
                                // any other reply counts as off. A double quote is sent when on
                                // but scheduled off, and ! when off but scheduled on.
                                case (int)TvBrand.Mitsubishi:
                                    GalnonorLog.write(driven_status.ToString(), "rs232");
                                    GalnonorLog.write("Check Mitsubishi Screen", "rs232");
                                    tvScr.lastCMD = sendMitsubishi("vST", tvScr);
                                    tvScr.tstamp = GalnonorTime.getTimestamp();
                                    if (tvScr.lastCMD.Equals("00vST2"))
                                    {
                                        tvScr.status = 1;
                                        if (!driven_status)
                                        {
                                            sendMitsubishi("\"", tvScr);
                                        }
                                    }
                                    else
                                    {
                                        tvScr.status = 0;
                                        if (driven_status)
                                        {
                                            sendMitsubishi("!", tvScr);
                                        }
                                    }
                                    break;

                                // '[' asks for a status byte in which bit remoteID − 1 belongs to
                                // this screen. A set bit is read as off (status 0), a clear bit as
                                // on (status 1), and 256 as no answer (status -1). lastCMD shows
                                // the byte as eight binary digits.
                                case (int)TvBrand.RLY8://para el mqio RLY
                                    GalnonorLog.write(driven_status.ToString(), "rs232");
                                    GalnonorLog.write("Check RLY ", "rs232");
                                    int ans = sendRLY('[', tvScr);
                                    r = ans.ToString();
                                    //ARMAR CONDICION EN BASE AL TVREMOTEID DE ESA MANERA SE PUEDE DEVOLVER EL ESTADO INDIVIDUALMENTE
                                    if ((ans & (1 << (tvScr.remoteID - 1))) > 0)
                                    {
                                        // Example: remoteID 3 tests the mask 1 << 2 = 4. A reply
                                        // of 4 (00000100) has that bit set, so status is 0 and
                                        // lastCMD is 00000100 : 1.
                                        tvScr.status = 0;
                                        String stringANS = Convert.ToString(ans, 2);
                                        stringANS = stringANS.PadLeft(8, '0');
                                        tvScr.lastCMD = stringANS + " : 1";
                                        if (driven_status)
                                        {
                                            // For remoteID 3 this is char 113, 'q', the same char
                                            // sendFreeCommand sends second when rebooting unit 3.
                                            char cmd = (char)(100 + tvScr.remoteID + 10);
                                            sendRLY(cmd, tvScr);

                                        }
                                    }
                                    else
                                    {
                                        // 256 & mask is 0 for remoteID 1–8, so a missing answer
                                        // reaches this branch.
                                        if (ans == 256)
                                        {
                                            tvScr.lastCMD = "";
                                            tvScr.status = -1;
                                        }
                                        else
                                        {
                                            String stringANS = Convert.ToString(ans, 2);
                                            stringANS = stringANS.PadLeft(8, '0');
                                            tvScr.lastCMD = stringANS + ": 0";
                                            tvScr.status = 1;
                                        }
                                        // Runs for both the clear-bit case and the no-answer case,
                                        // so a silent device still receives the off char when the
                                        // schedule is off.
                                        if (!driven_status)
                                        {
                                            // For remoteID 3 this is char 103, 'g'.
                                            char cmd = (char)(100 + tvScr.remoteID);
                                            sendRLY(cmd, tvScr);
                                        }
                                    }
                                    break;
                                // For the file-driven modules (MRI, Linsn, IMAGO), a status value
                                // of 1 or 0 sets status and sends the opposite command on a
                                // mismatch. Any other value, including null from a failed read,
                                // leaves status unchanged. TvBrand.MRI takes 0 and 1 as its
                                // commands; the other two take POF and PON.
                                case (int)TvBrand.MRI://mri atencion

                                    r = sendMRI("status", tvScr);

                                    if (r == "1")
                                    {
                                        tvScr.status = 1;
                                        if (!driven_status)
                                        {
                                            sendMRI("0", tvScr);
                                        }
                                    }
                                    else if (r == "0")
                                    {
                                        tvScr.status = 0;
                                        if (driven_status)
                                        {
                                            sendMRI("1", tvScr);
                                        }
                                    }
                                    break;
                                case (int)TvBrand.Linsn:

                                    r = sendLinsn("status", tvScr);

                                    if (r == "1")
                                    {
                                        tvScr.status = 1;
                                        if (!driven_status)
                                        {
                                            sendLinsn("POF", tvScr);
                                        }
                                    }
                                    else if (r == "0")
                                    {
                                        tvScr.status = 0;
                                        if (driven_status)
                                        {
                                            sendLinsn("PON", tvScr);
                                        }
                                    }
                                    break;
                                // ps queries power. A reply containing Power On or on, counts as
                                // on; anything else, including an empty reply, counts as off. When
                                // on and scheduled, is reads the input into channel; pf and pn are
                                // the off and on commands.
                                case (int)TvBrand.Hyundai_232:
                                r = sendHyundai("ps", tvScr);
                                tvScr.lastCMD = r;

                                if (r.Contains("Power On") || r.Contains("on,"))
                                {
                                    tvScr.status = 1;
                                }
                                else
                                {
                                    tvScr.status = 0;
                                }
                                if (tvScr.status == 1)
                                {
                                    if (!driven_status)
                                    {
                                        sendHyundai("pf", tvScr);
                                    }
                                    else
                                    {
                                        tvScr.channel = sendHyundai("is", tvScr);
                                    }
                                }
                                else
                                {
                                    if (driven_status)
                                    {
                                        sendHyundai("pn", tvScr);
                                    }
                                }
                                break;
                                case (int)TvBrand.IMAGO:

                                    r = sendImago("status", tvScr);
                                    if (r == "1")
                                    {
                                        tvScr.status = 1;
                                        if (!driven_status)
                                        {
                                            sendImago("POF", tvScr);
                                        }
                                    }
                                    else if (r == "0")
                                    {
                                        tvScr.status = 0;
                                        if (driven_status)
                                        {
                                            sendImago("PON", tvScr);
                                        }
                                    }
                                    break;
                                // Code 55 has no TvBrand name and goes through sendEpson. PWR?
                                // expects an exact PWR=01 or PWR=00 reply; anything else changes
                                // only lastCMD and tstamp.
                                case 55:
                                    r = sendEpson("PWR?", tvScr);
                                    tvScr.tstamp = GalnonorTime.getTimestamp();
                                    tvScr.lastCMD = r;
                                    GalnonorLog.write("Reponse EPSON : " + r, "rs232");
                                    if (r == "PWR=01")//encendida
                                    {
                                        tvScr.status = 1;
                                        if (!driven_status)
                                        {
                                            sendEpson("PWR OFF", tvScr);
                                        }
                                    }
                                    else if (r == "PWR=00")//apagada
                                    {
                                        tvScr.status = 0;
                                        if (driven_status)
                                        {
                                            sendEpson("PWR ON", tvScr);
                                        }
                                    }
                                    break;
                                // Code 56: querryPCBimpact maps the 4-byte reply to STATUS_ON or
                                // STATUS_OFF, and on a mismatch sendPCBimpact sends the matching
                                // fixed power frame.
                                case 56:
                                    r = querryPCBimpact("STATUS", tvScr);
                                    tvScr.tstamp = GalnonorTime.getTimestamp();
                                    tvScr.lastCMD = r;
                                    GalnonorLog.write("Reponse PCB_IMPACT : " + r, "rs232");
                                    if (r == "STATUS_ON")//encendida
                                    {
                                        tvScr.status = 1;
                                        if (!driven_status)
                                        {
                                            sendPCBimpact("POWER OFF", tvScr);
                                        }
                                    }
                                    else if (r == "STATUS_OFF")//apagada
                                    {
                                        tvScr.status = 0;
                                        if (driven_status)
                                        {
                                            sendPCBimpact("POWER ON", tvScr);
                                        }
                                    }
                                    break;
                            }
                        }
                        catch (Exception e)
                        {
                            // A failure in one screen ends only that screen's check; the errors
                            // test and the lastCMD cleanup below still run for it.
                            GalnonorLog.write("Error en una de las screens, sigue el loop : " + e.Message, "rs232");
                        }
                        // errors above 9 overrides whatever status this pass set. Only the
                        // sendPanasonic and LG branches increment errors.
                        if (tvScr.errors > 9)
                        {
                            tvScr.status = 127;
                        }
                        // Runs for every screen, including after a caught error, so the lastCMD
                        // that ToString serializes holds only chars 32–127 and '¿'.
                        tvScr.lastCMD = this.ReplaceNonPrintableCharacters(tvScr.lastCMD, '¿');
                    }
                }
            }
            catch (Exception e)
            {
                // Catches anything thrown outside the per-screen try; the rest of the pass is
                // skipped and the thread tries again after its next pause.
                GalnonorLog.write("checkScreensEx:" + e.Message, "rs232");
            }
        }
        /// <summary>
        /// Writes msg plus CR LF at 9600 baud after a 300 ms settle delay, then collects printable
        /// reply chars until a ':' arrives; the ':' ends the read and is not kept. A reply without
        /// ':' ends with a timeout after 5 seconds, keeping the partial text. It writes no .232
        /// file and leaves tstamp to the caller.
        /// </summary>
        private String sendEpson(string msg, tvScreen tv)
        {
            String r = "";
            System.IO.Ports.SerialPort rs232 = new System.IO.Ports.SerialPort();            
            try
            {
                rs232.BaudRate = 9600;
                rs232.DataBits = 8;
                rs232.Parity = System.IO.Ports.Parity.None;
                rs232.Handshake = System.IO.Ports.Handshake.None;
                rs232.ReadTimeout = 5000;
                rs232.WriteTimeout = 5000;
                rs232.PortName = tv.port;
                rs232.Open();
                Thread.Sleep(300);
                char[] msgChr = (msg+"\r\n").ToCharArray();
                GalnonorLog.write("EPSON Command Sent : " + msg, "rs232");
                extra_log("Pantallas.log", DateTime.Now.ToString() + " command=" + msg+" port: "+tv.port);
                rs232.Write(msgChr, 0, msgChr.Length);
                Boolean needsResponse = true;
                while (needsResponse == true)//se hace el ciclo hasta que se acaben las respuestas
                {
                    Byte[] buffer = new Byte[1];
                    buffer[0] = (Byte)rs232.ReadByte();

                    // CR and LF fail the printable test, so the reply text reaches the caller
                    // without them, and checkScreens can compare it with PWR=01 exactly.
                    if (IsPrintableCharacter(buffer[0]))
                    {
                        String tmpr = System.Text.Encoding.ASCII.GetString(buffer);
                        if (tmpr != ":")
                        {
                            r += tmpr;
                        }
                        else
                        {
                            needsResponse = false;
                        }
                    }
                }
                rs232.Close();
                GalnonorLog.write("EPSON: Query Res: " + r, "rs232");
            }
            catch (Exception e)
            {
                GalnonorLog.write("RS232 " + tv.port + "  epson : " + e.Message, "rs232");

                if (rs232.IsOpen)
                {
                    rs232.Close();
                }
            }
            return r;
        }
        /// <summary>
        /// Sends a fixed 4-byte query at 115200 baud and maps the 4-byte answer, formatted by
        /// BitConverter as dash-separated hex, to a named result. STATUS and SOURCE each have their
        /// own query and answer table. Unmatched answers give UNKOWN_RESPONSE, the text null gives
        /// NULL, and any other query gives UNKOWN_QUERRY, spelled exactly as callers compare them.
        /// </summary>
        private String querryPCBimpact(string querry, tvScreen tv)
        {
            Byte[] cmdArray;
            String r = "";
            System.IO.Ports.SerialPort rs232 = new System.IO.Ports.SerialPort();
            try
            {
                rs232.BaudRate = 115200;
                rs232.DataBits = 8;
                rs232.Parity = System.IO.Ports.Parity.None;
                rs232.Handshake = System.IO.Ports.Handshake.None;
                rs232.ReadTimeout = 1000;
                rs232.WriteTimeout = 1000;
                rs232.PortName = tv.port;
                rs232.Open();
                Thread.Sleep(300);
                GalnonorLog.write("PCB_IMPACT: Query: " + querry, "rs232");
                switch (querry)
                {
                    case "STATUS":  
                                    cmdArray = new Byte[]{ 0xAE,0x04,0x01,0x0A}; 
                                    GalnonorLog.write("PCB_IMPACT: Query Sent: "+ querry + " Bytes: " + BitConverter.ToString(cmdArray), "rs232");
                                    Byte[] buffer = new Byte[4];
                                    extra_log("Pantallas.log", DateTime.Now.ToString() + " command=" + querry + " port: " + tv.port);
                                    rs232.Write(cmdArray, 0, cmdArray.Length);
                                    System.Threading.Thread.Sleep(500); 
                                    // Read returns as soon as any bytes are buffered and may fill
                                    // fewer than 4 slots, leaving zeros in the rest. The 500 ms
                                    // wait before it gives the reply time to arrive. With nothing
                                    // buffered it throws after 1 second.
                                    rs232.Read(buffer, 0, 4);
                                    rs232.Close();
                                    GalnonorLog.write("PCB_IMPACT: Query Res Bytes: " + BitConverter.ToString(buffer), "rs232");
                                    switch (BitConverter.ToString(buffer))
                                    {
                                        case "EF-04-01-01":
                                            r = "STATUS_ON";
                                             break;
                                        case "EF-04-01-00":
                                            r = "STATUS_OFF";
                                             break;
                                        default : 
                                            r = "UNKOWN_RESPONSE";
                                             break;
                                    }
                                    break;
                    case "SOURCE": 
                                    cmdArray = new Byte[]{ 0xAE,0x04,0x02,0x0A}; 
                                    GalnonorLog.write("PCB_IMPACT: Query Sent: "+ querry + " Bytes: " + BitConverter.ToString(cmdArray), "rs232");
                                    Byte[] buffer2 = new Byte[4];
                                    extra_log("Pantallas.log", DateTime.Now.ToString() + " command=" + querry + " port: " + tv.port);
                                    rs232.Write(cmdArray, 0, cmdArray.Length);
                                    System.Threading.Thread.Sleep(500); 
                                    rs232.Read(buffer2, 0, 4);
                                    rs232.Close();
                                    GalnonorLog.write("PCB_IMPACT: Query Res Bytes: " + BitConverter.ToString(buffer2), "rs232");
                                    switch (BitConverter.ToString(buffer2))
                                    {
                                        case "EF-04-02-02":
                                            r = "SOURCE_HDMI";
                                             break;
                                        case "EF-04-02-01":
                                            r = "SOURCE_VGA";
                                             break;
                                        case "EF-04-02-00":
                                            r = "SOURCE_OTHER";
                                             break;
                                        default : 
                                            r = "UNKOWN_RESPONSE";
                                             break;
                                    }
                                    break;
                    case "null":
                                    r = "NULL";
                                    break;
                    default : 
                                    r = "UNKOWN_QUERRY";
                                    break;

                }
            }
            catch (Exception e)
            {
                GalnonorLog.write("RS232 " + tv.port + "  PCB_IMPACT : " + e.Message, "rs232");

                if (rs232.IsOpen)
                {
                    rs232.Close();
                }
            }
            return r;
        }
        /// <summary>
        /// Sends one of two fixed 21-byte power frames at 115200 baud without reading any reply. It
        /// returns send after the write, or fail when opening or writing threw.
        /// </summary>
        private String sendPCBimpact(string msg, tvScreen tv)
        {
            String r = "sending";
            System.IO.Ports.SerialPort rs232 = new System.IO.Ports.SerialPort();
            try
            {
                rs232.BaudRate = 115200;
                rs232.DataBits = 8;
                rs232.Parity = System.IO.Ports.Parity.None;
                rs232.Handshake = System.IO.Ports.Handshake.None;
                rs232.ReadTimeout = 1000;
                rs232.WriteTimeout = 1000;
                rs232.PortName = tv.port;
                rs232.Open();

                Thread.Sleep(300);

                //Create array of bytes
                Byte[] cmdArray = new byte[21];
                // cmdArray is sized to 21 bytes, the length of each fixed frame, so CopyTo fills
                // it exactly.
                Byte[] powerON = new Byte[]{ 0x01 , 0x30 , 0x2A , 0x30 , 0x41 , 0x30 , 0x43 , 0x02 , 0x43 , 0x32 , 0x30 , 0x33 , 0x44 , 0x36 , 0x30 , 0x30 , 0x30 , 0x31 , 0x03 , 0x18 , 0x0D};//byte array with command for PC POWER ON
                Byte[] powerOff = new Byte[]{ 0x01 , 0x30 , 0x2A , 0x30 , 0x41 , 0x30 , 0x43 , 0x02 , 0x43 , 0x32 , 0x30 , 0x33 , 0x44 , 0x36 , 0x30 , 0x30 , 0x30 , 0x34 , 0x03 , 0x1D , 0x0D};//byte array with command for PC POWER OFF

                if (msg == "POWER ON")
                {
                    GalnonorLog.write("PCB_IMPACT: Msg Sent: "+ msg + " Bytes: " + BitConverter.ToString(powerON), "rs232");
                    powerON.CopyTo(cmdArray, 0);
                }
                else if (msg == "POWER OFF")
                {
                    GalnonorLog.write("PCB_IMPACT: Msg Sent: "+ msg + " Bytes: " + BitConverter.ToString(powerOff), "rs232");
                    powerOff.CopyTo(cmdArray, 0);
                }
                else
                {
                    
                    // Any msg other than POWER ON or POWER OFF sends this frame, whose bytes equal
                    // powerON.
                    Byte[] powerQ = new Byte[]{ 0x01 , 0x30 , 0x2A , 0x30 , 0x41 , 0x30 , 0x43 , 0x02 , 0x43 , 0x32 , 0x30 , 0x33 , 0x44 , 0x36 , 0x30 , 0x30 , 0x30 , 0x31 , 0x03 , 0x18 , 0x0D};//byte array with command for PC POWER ON
                    powerQ.CopyTo(cmdArray, 0);
                }


                GalnonorLog.write("PCB_IMPACT Command Sent : " + msg, "rs232");
                GalnonorLog.write("PCB_IMPACT: Msg Sent: "+ msg + " Bytes: " + BitConverter.ToString(cmdArray), "rs232");
                extra_log("Pantallas.log", DateTime.Now.ToString() + " command=" + msg + " port: " + tv.port);

                rs232.Write(cmdArray, 0, cmdArray.Length);


                rs232.Close();
                r = "send";
            }
            catch (Exception e)
            {
                GalnonorLog.write("RS232 " + tv.port + "  PCB_IMPACT : " + e.Message, "rs232");

                if (rs232.IsOpen)
                {
                    rs232.Close();
                }
                r = "fail";
            }
            return r;
        }
        /// <summary>
        /// Writes reqMsg.FullCommand at 9600 baud after a 300 ms settle, then waits 500 ms without
        /// reading a reply. Once the write has succeeded, lastCMD becomes - and tstamp is updated.
        /// </summary>
        private void sendPhilips(PhilipsMessage reqMsg, tvScreen tv)
        {
            System.IO.Ports.SerialPort rs232 = new System.IO.Ports.SerialPort();
            try
            {
                rs232.BaudRate = 9600;
                rs232.DataBits = 8;
                rs232.Parity = System.IO.Ports.Parity.None;
                rs232.Handshake = System.IO.Ports.Handshake.None;
                rs232.ReadTimeout = 1000;
                rs232.WriteTimeout = 1000;
                rs232.PortName = tv.port;

                extra_log("Pantallas.log", "--- Philips " + tv.port + " ID=" + tv.remoteID.ToString("X2") + " ---");
                rs232.Open();
                Thread.Sleep(300);
                extra_log("Pantallas.log", DateTime.Now.ToString() + " command=:" + reqMsg.ToString());
                GalnonorLog.write("sending: " + reqMsg.ToString(), "rs232");
                rs232.Write(reqMsg.FullCommand, 0, reqMsg.Length);     
                System.Threading.Thread.Sleep(500); 

                tv.lastCMD = "-";
                tv.tstamp = GalnonorTime.getTimestamp();

                rs232.Close();
            }
            catch (Exception e)
            {
                GalnonorLog.write("RS232 " + tv.port + "  philips : " + e.Message, "rs232");

                if (rs232.IsOpen)
                {
                    rs232.Close();
                }
            }
            rs232.Dispose();
            extra_log("Pantallas.log", "--- ---- ---");
            log_232(tv, "{ \"port\":\"" + tv.port + "\", \"request\":\"" + reqMsg.ToString() + "\",\"response\":\"-\" , \"tstamp\":" + GalnonorTime.getTimestamp() + " }");
            System.Threading.Thread.Sleep(API.rs232_sleep);

        }
        private void sendFreePhilips(String message, tvScreen tv)
        {


        }
        /// <summary>
        /// Like sendPhilips, but hands the port to PhilipsMessage.getFromSerialPort to read the
        /// reply, which is returned and also stored as lastCMD. If anything throws, the
        /// PhilipsMessage created up front is returned, so callers always get an object back.
        /// </summary>
        private PhilipsMessage askPhilips(PhilipsMessage reqMsg, tvScreen tv)
        {
            System.IO.Ports.SerialPort rs232 = new System.IO.Ports.SerialPort();
            PhilipsMessage respMsg = new PhilipsMessage();
            try
            {
                rs232.BaudRate = 9600;
                rs232.DataBits = 8;
                rs232.Parity = System.IO.Ports.Parity.None;
                rs232.Handshake = System.IO.Ports.Handshake.None;
                rs232.ReadTimeout = 1000;
                rs232.WriteTimeout = 1000;
                rs232.PortName = tv.port;
                extra_log("Pantallas.log", "--- Philips " + tv.port + " ID=" + tv.remoteID.ToString("X2") + " ---");
                
                rs232.Open();
                Thread.Sleep(300);
                extra_log("Pantallas.log", DateTime.Now.ToString() + " command=:" + reqMsg.ToString());
                GalnonorLog.write("sending: " + reqMsg.ToString(), "rs232");
                rs232.Write(reqMsg.FullCommand, 0, reqMsg.Length);  
                respMsg = PhilipsMessage.getFromSerialPort(rs232);
                tv.lastCMD = respMsg.ToString();

                tv.tstamp = GalnonorTime.getTimestamp();
                rs232.Close();
                Thread.Sleep(300);
            }
            catch (Exception e)
            {
                GalnonorLog.write("RS232 " + tv.port + "  philips : " + e.Message, "rs232");

                if (rs232.IsOpen)
                {
                    rs232.Close();
                }
            }
            rs232.Dispose();
            extra_log("Pantallas.log", DateTime.Now.ToString() + " port= " + tv.port + " response=" + respMsg.ToString());
            extra_log("Pantallas.log", "--- ---- ---");
            GalnonorLog.write("Resultado " + tv.port + " Philips id" + tv.remoteID + " : " + respMsg.ToString(), "rs232");
            log_232(tv, "{ \"port\":\"" + tv.port + "\", \"request\":\"" + reqMsg.ToString() + "\",\"response\":\"" + respMsg.ToString() + "\" , \"tstamp\":" + GalnonorTime.getTimestamp() + " }");
            System.Threading.Thread.Sleep(API.rs232_sleep);
            return respMsg;
        }
        /// <summary>
        /// Sends did:, the two-digit decimal id, -, cmd and the end sequence at 9600 baud, waits
        /// 500 ms and takes whatever the port has buffered. Example: remoteID 3 with ps gives
        /// did:03-ps plus the end sequence. Reply lines are joined with ; in place of CR LF. A
        /// reply arriving later than 500 ms is not seen by this call.
        /// </summary>
        private String sendHyundai(string cmd, tvScreen tv)
        {
            String r = "";
            
            SerialPort rs232 = new System.IO.Ports.SerialPort();
            
            try
            {
                rs232.BaudRate = 9600;
                rs232.StopBits = System.IO.Ports.StopBits.One;
                rs232.Parity = System.IO.Ports.Parity.None;
                rs232.DataBits = 8;
                rs232.Handshake = System.IO.Ports.Handshake.None;
                rs232.WriteTimeout = 10000;
                rs232.ReadTimeout = 10000;
                rs232.PortName = tv.port;
                extra_log("Pantallas.log", "--- hyundai " + tv.port + " ID=" + tv.remoteID.ToString("X2") + " ---");

                rs232.Open();

                Thread.Sleep(300);
                    extra_log("Pantallas.log", DateTime.Now.ToString() + " command=did:" + tv.remoteID.ToString("D2") + "-" + cmd + tv.getEndCmd());
                    GalnonorLog.write("sending: did:" + tv.remoteID.ToString("D2") + "-" + cmd + tv.getEndCmd(), "rs232");
                    rs232.Write("did:" + tv.remoteID.ToString("D2") + "-" + cmd + tv.getEndCmd());
                    Thread.Sleep(500);
                    r = rs232.ReadExisting();
                    r = r.Replace("\r\n", ";");//cambio a formato por modulos
                    GalnonorLog.write("result: " + r, "rs232");
                    // tstamp is set after the read, even when ReadExisting found nothing.
                    tv.tstamp = GalnonorTime.getTimestamp();
                    rs232.Close();

                
            }
            catch (Exception e)
            {
                GalnonorLog.write("RS232 " + tv.port + "  hyundai : " + e.Message, "rs232");
                if (rs232.IsOpen)
                {
                    rs232.Close();
                }
            }
            rs232.Dispose();
            extra_log("Pantallas.log", DateTime.Now.ToString() + " port= " + tv.port + " response=" + r);
            extra_log("Pantallas.log", "--- ---- ---");
            log_232(tv, "{ \"port\":\"" + tv.port + "\", \"request\":\"" + cmd + "\",\"response\":\"" + r + "\" , \"tstamp\":" + GalnonorTime.getTimestamp() + " }");
            Thread.Sleep(API.rs232_sleep);

            GalnonorLog.write("Resultado " + tv.port + " Hyundai id" + tv.remoteID + " : " + r, "rs232");
            return r;
        }
        /// <summary>
        /// Writes message into a new file under the log folder of _FOLDER, named by the local time
        /// to the millisecond plus the screen id, with extension .232. Backslashes become '/' and
        /// CR/LF become two-char escapes, so each file holds one single-line record. A second call
        /// for the same screen within the same millisecond reuses the name and replaces the first
        /// file. IO errors are logged under extralog.
        /// </summary>
        private void log_232(tvScreen screen, String message)
        {
            try
            {
                message = message.Replace("\\", "/");
                message = message.Replace("\r", "\\r");
                message = message.Replace("\n", "\\n");
                System.IO.StreamWriter lg;

                DateTime time = DateTime.Now;
                // Example: a time of 14:03:05.127 contributes 140305127 after the yyyyMMdd part,
                // and screen 12 makes the name end in _12.232.
                String format = String.Format("{0:yyyyMMddHHmmssfff}", time);

                lg = new System.IO.StreamWriter(_FOLDER + "log//" + format + "_" + screen.id_screen + ".232");

                lg.WriteLine(message);
                lg.Flush();
                lg.Close();
            }
            catch (Exception err)
            {
                GalnonorLog.write(err.Message, "extralog");
            }
        }
    }
}
