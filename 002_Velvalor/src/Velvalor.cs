/*
 * Reads framed messages from a serial port in an endless loop and routes them to files by type.
 * Main opens COM5 at 9600 baud, 8 data bits, no parity and one stop bit, then calls
 * VelvalorMessage.getFromSerialPort once per frame and prints the result. Type 0x80 values go to
 * ConditionsController with id 24, and type 0x81 text goes to a JSON file through toJSON.
 * getFromSerialPort scans for start byte 0x02, reads size, type and a payload that depends on the
 * type, then expects end byte 0x03 and a checksum byte. ToString renders the payload according to
 * msgType.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.IO;

namespace Velvalor
{
    class Program
    {
        static void Main(string[] args)
        {
            string version = "1.0";

            SerialPort puerto = new SerialPort();

            puerto.BaudRate = 9600;
            puerto.DataBits = 8;
            puerto.Parity = Parity.None;
            puerto.StopBits = StopBits.One;
            puerto.Handshake = Handshake.None;
            puerto.ReadTimeout = 1000;
            puerto.WriteTimeout = 1000;
            puerto.PortName = "COM5";

            puerto.Open();

            Console.WriteLine("Version : " + version);
            Console.WriteLine("Press ESC to stop");

            // Runs until the process is killed; an exception thrown while handling one frame is
            // printed, and the next read starts.
            while (true)
            {
                try
                {

                    var msg = VelvalorMessage.getFromSerialPort(puerto);
                    Console.WriteLine(msg.ToString());

                    // Type 0x88 and any other type are only printed to the console.
                    if (msg.msgType == 0x80)
                    {
                        ConditionsController.writeConditionValue(msg.ToString(), 24);
                    }
                    if (msg.msgType == 0x81)
                    {
                        // msg.Full, the hex dump of the whole frame, is stored as the code field,
                        // and the decoded ASCII text is stored as the message.
                        toJSON("C:\\GalnoNorPlayer\\Galnonor\\content\\galridex.json", msg.ToString(), msg.Full);                       
                    }
                }
                catch (Exception ex)
                {                    
                    Console.WriteLine("ex : " + ex.Message);

                }
                
            }
        }

        /// <summary>
        /// Keeps only the low 8 bits, e.g. 0x1A3 becomes 0xA3.
        /// </summary>
        public static byte GetLSB(int byteValue)
        {
            return (byte)(byteValue & 0xFF);
        }

        private static void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort sp = (SerialPort)sender;
            string indata = sp.ReadExisting();
            Console.WriteLine("Data Received:");
            Console.WriteLine(indata);
        }

        private static void toJSON(string file, string message, string code)
        {
            try
            {
                string json;
                // Backslashes are escaped before quotes, so the message stays one JSON string;
                // values are wrapped in the spaces written into the literal.
                message = message.Replace("\\", "\\\\").Replace("\"", "\\\"");
                // code is inserted as is; from Main it is msg.Full, which holds only uppercase hex
                // digits.
                json = "{ \"name\" : \"galridex\", \"code\" :  \" " + code + "  \" , \"message\" : \" " + message + "  \" }";

                // append is false, so the file holds only the latest 0x81 message.
                var writer = new StreamWriter(file, false);
               
                writer.Write(json);

                writer.Flush();
                writer.Close();
                writer.Dispose();
            }
            catch (Exception e)
            {
                Console.WriteLine("error al guardar la configuración: " + e.Message);
            }
        }
    }

	
	/// <summary>
	/// Holds one decoded frame: Full collects the hex of every byte in the order it was read, and
	/// calculatedChecksum collects the sum that Checksum compares with the received byte.
	/// </summary>
	public class VelvalorMessage
	{
        /// <summary>
        /// Second byte of the frame; it is summed into the checksum but does not decide how many
        /// payload bytes are read.
        /// </summary>
        protected byte msgSize;

        protected byte[] data;

        protected byte checksum;

        public byte msgType;

        public string Full = "";

        /// <summary>
        /// Kept as an int with no truncation; Checksum takes its low byte only at comparison time.
        /// </summary>
        protected int calculatedChecksum;

		// Devuelve el byte de menor peso del valor
		private byte GetLSB(int byteValue)
		{
		    return (byte)(byteValue & 0xFF);
		}

		// Lee un mensaje completo del puerto serie
		public static VelvalorMessage getFromSerialPort(SerialPort sp){
			VelvalorMessage msg = new VelvalorMessage();

            byte start = 0;
            // With ReadTimeout set to 1000, ReadByte throws after one second of silence. That and
            // every other failure is caught below, and the caller gets back an empty message
            // (type 0, printed as "-"), which it writes nowhere.
            try
            {
                // Each byte before 0x02 is discarded and prints one asterisk; the 0x02 itself also
                // prints one.
                do
                {
                    start = (byte)sp.ReadByte();
                    Console.Write("*");
                } while (start != 0x02);

                msg.Full += start.ToString("X2");
                
                msg.msgSize = (byte)sp.ReadByte();

                msg.Full += msg.msgSize.ToString("X2");

                msg.msgType = (byte)sp.ReadByte();


                msg.Full += msg.msgType.ToString("X2");


                // 0x80 and 0x88 read one payload byte, and 0x81 reads a millis byte, a length
                // byte, then length bytes. Any other type leaves data null, so the data loop below
                // throws and the catch returns an empty message.
                switch (msg.msgType) { 
					case 0x80:
						msg.data = new byte[1];
	                    msg.data[0] = (byte)sp.ReadByte();
					    break;
                    case 0x81:
                        int millis = sp.ReadByte();
                        // millis and length are added to the checksum and to Full here because
                        // they are not stored in data.
                        msg.calculatedChecksum += millis;
                        msg.Full += millis.ToString("X2");

                        byte length = (byte)sp.ReadByte();
                        msg.calculatedChecksum += length;
                        msg.Full += length.ToString("X2");

                        msg.data = new byte[length];
                        // Because length is a byte, i stops at 254 at most and cannot wrap.
                        for (byte i = 0; i < length; i++)
                        {
                            msg.data[i] = (byte)sp.ReadByte();
                        }       
                        break;

                    case 0x88:
                        Console.WriteLine("type : " + msg.msgType + " size: " + msg.msgSize);
                        msg.data = new byte[1];
                        msg.data[0] = (byte)sp.ReadByte();

                        break;
                }




                // Example for type 0x80: size 0x03 and data 0x05 give 3+128+5=136, so a checksum
                // byte of 0x88 passes.
                msg.calculatedChecksum += msg.msgSize;
                msg.calculatedChecksum += msg.msgType;
                for (int i = 0; i < msg.data.Length; i++)
                {
                    msg.calculatedChecksum += msg.data[i];
                    msg.Full += msg.data[i].ToString("X2");
                }           

                // The end marker comes after the payload and before the checksum, so the checksum
                // byte is the last byte of the frame.
                byte end = (byte)sp.ReadByte();

                msg.Full += end.ToString("X2");

                if (0x03 != end) {
                    throw new Exception("BAD end of command: " + end + " Data : " + ByteArrayToString(msg.data));
                }

                msg.checksum = (byte)sp.ReadByte();
                msg.Full += msg.checksum.ToString("X2");

                if (!msg.Checksum())
                {                        
                    throw new Exception("checksum Error : " + msg.Checksum() + " " + ByteArrayToString(msg.data));
                }
            }
            catch (Exception e) {
                Console.WriteLine("Ex en la lectura : {0}", e.Message);
                msg = new VelvalorMessage();
            }
			return msg;
		}


		// Comprueba que el checksum recibido coincida con el calculado.
        public bool Checksum()
        {            
            // Example for type 0x81 with size 6, millis 0x10, length 2 and data 0x4F 0x4B:
            // 6+129+16+2+79+75=307=0x133, so the byte must be 0x33.
            return checksum == GetLSB(calculatedChecksum);
        }

		// Suma de msgSize y de los bytes de data, truncada a un byte.
		private byte getChecksum() {
			byte checksum = this.msgSize;
            if (this.data != null)
            {
                for (int inc = 0; inc < this.data.Length; inc++)
                {
                    checksum += this.data[inc];
                }
            }
	        return checksum ;
		}

        // Pasa un hexadecimal a bytes
        private static byte[] StringToByteArray(string hex)
        {
            var numberChars = hex.Length / 2;
            var bytes = new byte[numberChars];
            using (var sr = new StringReader(hex))
            {
                for (var i = 0; i < numberChars; i++)
                    bytes[i] = Convert.ToByte(new string(new[] { (char)sr.Read(), (char)sr.Read() }), 16);
            }
            return bytes;
        }
        /// <summary>
        /// Writes two lowercase hex digits per byte, unlike the uppercase digits in Full; null
        /// gives an empty string.
        /// </summary>
        private static string ByteArrayToString(byte[] ba)
        {
            if (ba == null) return "";
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:x2}", b);
            return hex.ToString();
        }

        // Convierte los datos del mensaje a un string según su tipo
        public override string ToString()
	    {
            string result = "";

            // Checked before the switch so that data[0] below is never read from null.
            if (data == null) {
                return "-";

            }

		    switch (this.msgType)
		    {
			    case 0x80:  
		            // Printed in decimal, so byte 0x2A becomes "42".
		            result =  "" + this.data[0];
                    break;
			    case 0x81:			        
					// Under ASCII decoding, bytes above 0x7F come out as '?'.
					result = System.Text.Encoding.ASCII.GetString(this.data);					              
					break;
                case 0x88:
                    result = "Mode " + ByteArrayToString(this.data);
                    break;
                default: result =   ByteArrayToString(this.data);
				    break;
		    }
		    return result;
		}
        
	
		
	}
}
