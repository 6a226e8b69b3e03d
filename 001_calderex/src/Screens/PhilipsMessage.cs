using System;
using System.Text;

namespace calderex.Screens
{
	/// <summary>
	/// Frame layout is size byte, control byte, data bytes, checksum byte; the size byte counts the
	/// whole frame, so a frame with no data is three bytes.
	/// </summary>
	public class PhilipsMessage
	{
		// Message size in hex
		protected byte msgSize = 0x03;
		// Control byte
		protected byte control;
		// Data array
		protected byte[] data;

		public PhilipsMessage()
		{

		}

		/**	Control property
		 * Returns the value of the control byte
		 * @type: byte
		 * @access: public
		 * @return: byte
		 */
		public byte Id
		{
			get
			{
				return control;
			}
			set
			{
				control = value;
			}
		}

		/**	Data property
		 * Returns a string with the data converted from a byte array
		 * @type: byte
		 * @access: public
		 * @return: string
		 */
		public string Data
		{
			get
			{
				return ByteArrayToString(data);
			}
			set
			{
				data = StringToByteArray(value);
				// Size is data plus size, control and checksum bytes; for example "0a0b" gives 2 +
				// 3 = 5.
				this.msgSize = (byte)(data.Length + 0x03);
			}
		}

		/**	Length property
		 * Returns the actual MessageSize byte of the object
		 * @type: int
		 * @access: public
		 * @return: int
		 */
		public int Length
		{
			get
			{
				return this.msgSize;
			}
		}

		/**	FullCommand property
		 * Returns the full command with MessageSize, control and checksum
		 * @type: byte[]
		 * @access: public
		 * @return: byte[]
		 */
		public byte[] FullCommand
		{
			get
			{
				if(data == null)
				{
					// With no data the checksum is 0x03 XOR control.
					return new byte[3] { 0x03, control, (byte)(0x03 ^ control) };
				}
				byte[] Command = new byte[this.msgSize];
				Command[0] = this.msgSize;
				Command[1] = this.control;
				Buffer.BlockCopy(data, 0, Command, 2, data.Length);
				// The checksum must be computed after msgSize is final, since it folds msgSize in.
				Command[Command.Length - 1] = getChecksum();
				return Command;
			}
		}

		/**	toString Method
		 * Returns a string with the command in hex.
		 * @type: string
		 * @access: public
		 * @return: string
		 */
		public override string ToString()
		{
			return ByteArrayToString(this.FullCommand);
		}
		
		/**	Validate Method
		 * Validates a command in string format and returns boolean value.
		 * @access: public
		 * @param: command
		 * @type: string
		 * @return: boolean
		 */
		public static bool Validate(string Command)
		{
			// Expects at least two hex bytes; shorter input throws instead of returning false.
			byte[] NewCommand = StringToByteArray(Command);
			PhilipsMessage NewMsg = new PhilipsMessage();
			NewMsg.Id = NewCommand[1];
			// Drops the size byte (first four hex characters) and the checksum (last two) so the
			// rebuilt message recomputes both.
			NewMsg.Data = Command.Substring(4, Command.Length - 6);
			// Comparison ignores case because ToString always emits lowercase hex.
			return (Command.ToLower().Equals(NewMsg.ToString().ToLower()));
		}

		 /**	getChecksum Method
		 * Returns a checksum for the actual message using the defined message size,
		 * the control number and the defined data inside.
		 * @access: private
		 * @type: byte
		 * @return: byte
		 */
		private byte getChecksum()
		{
			// XOR of every frame byte except the checksum itself; for size 0x04, control 0x18,
			// data 0x01 this is 0x04 ^ 0x18 ^ 0x01 = 0x1d.
			byte checksum = (byte)(msgSize ^ control);
			if (this.data != null)
			{
				for (int i = 0; i < data.Length; i++)
				{
					checksum ^= this.data[i];
				}
			}
			return checksum;	
		}

		/**	StringToByteArray Method
		 * Returns a byte array from a hexadecimal string value.
		 * @access: private
		 * @type: byte[]
		 * @param: hex
		 * @type: string
		 * @return: byte[]
		 */
		private static byte[] StringToByteArray(String hex)
		{
			// An odd trailing character is ignored because of integer division.
			int dataLength = hex.Length / 2;
			byte[] bytes = new byte[dataLength];
			using (var reader = new System.IO.StringReader(hex))
			{
				for (int i = 0; i < dataLength; ++i)
				{
					bytes[i] = Convert.ToByte(new string(new char[2] { (char)reader.Read(), (char)reader.Read() }), 16);
				}
			}
			return bytes;
		}

		/**	ByteArrayToString Method
		 * Returns a hexadecimal string from a byte[] value.
		 * @access: private
		 * @type: string
		 * @param: ba
		 * @type: byte[]
		 * @return: string
		 */
		private static string ByteArrayToString(byte[] ba)
		{
			if(ba == null)
			{
				return "";
			}
			StringBuilder hex = new StringBuilder(ba.Length * 2);
			foreach (byte b in ba)
				hex.AppendFormat("{0:x2}", b);
			return hex.ToString();
		}

		/** getFromSerialPort Method
		 * Reads a PhilipsMessage object from a SerialPort
		 * @param: sp
		 * @type: SerialPort
		 * @access: public
		 * @return: PhilipsMessage
		 */
		public static PhilipsMessage getFromSerialPort(System.IO.Ports.SerialPort sp)
		{
			PhilipsMessage newMsg = new PhilipsMessage();
			try
			{
				newMsg.msgSize = (byte)sp.ReadByte();
				// A size byte below 3 makes this length negative and throws; the catch below logs it
				// and an empty message is returned.
				newMsg.data = new byte[newMsg.msgSize - 3];
				newMsg.control = (byte)sp.ReadByte();
				Console.WriteLine("MSg size : {0} Control : {1}", newMsg.msgSize, newMsg.control);
				// Read may return fewer bytes than asked, so it is called until data is full.
				for (int read = 0; read < newMsg.data.Length; read += sp.Read(newMsg.data, read, newMsg.data.Length - read)) ;
				int chsum = (byte)sp.ReadByte();
				Console.WriteLine("{0} checksum pass : {1} ", newMsg.ToString(), (newMsg.FullCommand[newMsg.msgSize - 1] == chsum));
				if (newMsg.FullCommand[newMsg.msgSize - 1] != chsum)
				{
					throw new Exception("checksum error");
				}
			}catch(Exception e)
			{
				GalnonorLog.write("Ex en la lectura : " + e.Message, "rs232");
				// A timeout, a bad size or a bad checksum gives an empty message, as a failed
				// exchange does in askPhilips.
				newMsg = new PhilipsMessage();
			}
			return newMsg;
		}
	}

	// class EndPhilipsMessage
}
