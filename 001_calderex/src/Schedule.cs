/*
 * Keeps a weekly on/off table of 168 hourly slots, with Monday 00:00 first, decoded from a hex
 * string where each digit covers four hours. getstatus picks the current hour's slot after letting
 * each added ScheduleException, in order, return a replacement table. changeSchedule rebuilds the
 * table and drops all exceptions.
 */
using System.Collections.Generic;

using calderex;

namespace calderex
{
	public class Schedule
	{

		public int delay;

		public bool halt;

		/// <summary>
		/// A slot index is getDay's Monday-based offset plus the hour. For example, Wednesday 14:00
		/// is 48 + 14 = 62.
		/// </summary>
		private bool[] tvWeekSch = new bool[168];

		private List<ScheduleException> exList = new List<ScheduleException>();
		private string str_schedule = "ffffffffffffffffffffffffffffffffffffffffff";

		public Schedule(string schString)
		{
			str_schedule = schString;
			// hex2binary gives four bits per digit, so at least 42 digits are needed, or the loop
			// reads past the end and throws.
			string binSch = hex2binary(schString);
			for (int i = 0; i < 168; i++)
			{
				tvWeekSch[i] = (binSch[i] == '1');
			}
			exList.Clear();
		}

		public Schedule()
		{
			exList.Clear();
			for (int i = 0; i < 168; i++)
			{
				tvWeekSch[i] = true;
			}
		}

		public string get_string_schedule()
		{
			return str_schedule;
		}

		public void changeSchedule(string schString)
		{
			str_schedule = schString;
			exList.Clear();
			string binSch = hex2binary(schString);
			for (int i = 0; i < 168; i++)
			{
				tvWeekSch[i] = (binSch[i] == '1');
			}
		}

		public void addException(ScheduleException tve)
		{
			exList.Add(tve);
		}

		/// <summary>
		/// Retorna si la pantalla debe o no emitir.
		/// </summary>
		/// <returns><c>true</c>, if ON , <c>false</c> otherwise.</returns>
		public bool getstatus()
		{
			int hora = System.DateTime.Now.Hour;
			int dia = getDay();
			int index = (dia + hora);
			bool[] actual = tvWeekSch;
            try
            {
                // The first exception receives the stored table itself. The subclasses write into
                // the array they get, so their changes stay in the table on later calls.
                foreach (ScheduleException ex in exList)
                {
                    bool[] exArray = ex.getSched(actual);
                    if (exArray != null)
                    {
                        actual = exArray;
                    }
                }

            }
            catch (System.Exception e)
            {
                GalnonorLog.write("Exception get status: " + e.Message);
            }
			

			// For the first delay minutes of an hour, the previous slot decides. With delay 10 at
			// Tuesday 08:05 the index goes from 32 to 31, and at Monday 00:05 it wraps to 167.
			if (System.DateTime.Now.Minute < this.delay)
			{
				if (index == 0)
				{
					index = 167;
				}
				else
				{
					index--;
				}
			}
			return actual[index];
		}

		public static string hex2binary(string hex1)
		{
			char[] hex = hex1.ToCharArray();

			string bin = "";

			for (int i = 0; i < hex.Length; i++)
			{
				string temp = System.Convert.ToString(hex[i]);
				// Convert gives no leading zeros, so values below 8 are padded to four digits
				// below. A non-hex character throws.
				string temp2 = System.Convert.ToString(System.Convert.ToInt16(temp, 16), 2);

				if (temp2 == "0")
				{
					temp2 = "0000";
				}
				else if (temp2 == "1")
				{
					temp2 = "0001";
				}
				else if (temp2 == "10")
				{
					temp2 = "0010";
				}
				else if (temp2 == "11")
				{
					temp2 = "0011";
				}
				else if (temp2 == "100")
				{
					temp2 = "0100";
				}
				else if (temp2 == "101")
				{
					temp2 = "0101";
				}
				else if (temp2 == "110")
				{
					temp2 = "0110";
				}
				else if (temp2 == "111")
				{
					temp2 = "0111";
				}

				bin += temp2;


			}
			return bin;
		}

		public static int getDay()
		{
			System.DayOfWeek day = System.DateTime.Today.DayOfWeek;
			int days = 0;
			switch (day)
			{
				case System.DayOfWeek.Monday:
					days = 0;
					break;
				case System.DayOfWeek.Tuesday:
					days = 24;
					break;
				case System.DayOfWeek.Wednesday:
					days = 48;
					break;
				case System.DayOfWeek.Thursday:
					days = 72;
					break;
				case System.DayOfWeek.Friday:
					days = 96;
					break;
				case System.DayOfWeek.Saturday:
					days = 120;
					break;
				case System.DayOfWeek.Sunday:
					days = 144;
					break;
			}
			return days;
		}

		
	}

}
