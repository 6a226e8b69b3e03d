/*
 * Date-bound overrides of the weekly table in Schedule. inTime returns 1 when today's UTC date
 * converts to dt, 2 on the day after, and 0 otherwise; for 0, getSched returns null and the table
 * is left as is. When the previous day's 23:00 slot is on, the leading run of on-hours today
 * counts as carried over. On the first day, changes begin after that run; on the second day, only
 * that run is changed.
 */
using calderex;
using System;

namespace calderex
{
	public abstract class ScheduleException
	{
		protected double dt;

		public int exID;

		public abstract bool[] getSched(bool[] tvWeekSch);

		protected int inTime()
		{
			const double dayInSeconds = 86400;
			double finish = dt + dayInSeconds;

			double now = galnonorSystem.Utils.ConvertToUnixTimestamp(DateTime.UtcNow.Date);
			// The comparison is exact, so dt must equal the converted midnight value, not any
			// moment within the day.
			if (dt == now)
			{
				return 1;
			}
			else if (now == finish)
			{
				return 2;
			}
			return 0;
		}
	}

	/// <summary>
	/// This class represents a ON-OFF exception
	/// </summary>
	public class OffTvException : ScheduleException
	{
		public OffTvException(int ExceptionId, double excepTime)
		{
			dt = excepTime;
			exID = ExceptionId;
		}

		public override bool[] getSched(bool[] tvWeekSch)
		{
			int day = Schedule.getDay();
			int t = inTime();
			// Slot of the previous day's 23:00; Monday (0) wraps to 167.
			int yesterday = (day + 167) % 168;
			int h = 0;

			switch (t)
			{
				case 0: //not in X time
					return null;
				case 1: //in start
					if (tvWeekSch[yesterday])
					{
						// An empty-body loop counts the leading on-hours. With hours 0 to 2 on and
						// hour 3 off it ends at h = 4, and the next line gives 3, the first off
						// hour. If all 24 are on, h becomes 23.
						for (bool ontime = true; ontime && h < 24; ontime = ontime && tvWeekSch[day + h], h++) ;
						h = (h - 1) % 24;
					}
					// Hours from h to 23 go off, and the carried-over run before h stays on.
					for (int i = h; i < 24; i++)
					{
						if (tvWeekSch[day + i])
						{
							tvWeekSch[day + i] = false;
						}
					}
						break;
				case 2: //in end
						if (tvWeekSch[yesterday])
						{

							for (bool ontime = true; ontime && h < 24; ontime = ontime && tvWeekSch[day + h], h++) ;
							h = (h - 1) % 24;
							// Switches off the carried-over run, from its first off hour back to
							// midnight.
							for (int j = h; j >= 0; j--)
							{
								if (tvWeekSch[day + j])
								{
									tvWeekSch[day + j] = false;
								}
							}
						}
						break;
			}
			return tvWeekSch;
		}
	}

	public class LikeDayTvException : ScheduleException
	{
		private int day;

		public LikeDayTvException(int exceptionId, double excepTime, int day)
		{
			dt = excepTime;
			this.day = day;
			exID = exceptionId;
		}

		public override bool[] getSched(bool[] tvWeekSch)
		{
			int today = Schedule.getDay(); // today*24
			int someday = day*24; //someday * 24
			int t = inTime();
			int yesterday = (today + 167) % 168;
			int someyesterday = (someday + 167) % 168;
			int i = 0;
			int j = 0;

			switch (t)
			{
				case 0: //not in X time
					return null;
				case 1: //in start
					if (tvWeekSch[yesterday]) //hoy se enciende ayer
					{
						for (bool ontime = true; ontime && j < 24; ontime = ontime && tvWeekSch[today + j], j++) ;
						j = (j - 1) % 24;
					}
					if (tvWeekSch[someyesterday]) //el dia X se enciende ayer
					{
						for (bool ontime = true; ontime && i < 24; ontime = ontime && tvWeekSch[someday + i], i++) ;
						i = (i - 1) % 24;
					}
					// Taking the larger of the two carried-over runs means neither run is cut;
					// later hours take the model day's values.
					if (i < j)
					{
						i = j;
					}
					for (int x = i; x < 24; x++)
					{
						tvWeekSch[today + x] = tvWeekSch[someday + x];
					}
					break;
				case 2: //in end
					// On the following day the day after the model day is copied instead, and the
					// model day's last hour tells whether its run carries into it.
					someday = (someday + 24) % 168;
					someyesterday = (someday + 167) % 168;
					if (tvWeekSch[yesterday])
					{
						for (bool ontime = true; ontime && j < 24; ontime = ontime && tvWeekSch[today + j], j++) ;
						j = (j - 1) % 24;
					}
					if (tvWeekSch[someyesterday])
					{
						for (bool ontime = true; ontime && i < 24; ontime = ontime && tvWeekSch[someday + i], i++) ;
						i = (i - 1) % 24;
					}
					// For example, with j = 4 and i = 1, hours 4 to 2 go off and hours 1 and 0 are
					// copied from the day after the model day.
					for (int x = j; x > i; x--)
					{
						tvWeekSch[today + x] = false;
					}
					for (int x = i; x >= 0; x--)
					{
						tvWeekSch[today + x] = tvWeekSch[someday + x];
					}
					break;
			}
			return tvWeekSch;
		}
	}

	public class SpecialTvException : ScheduleException
	{
		/// <summary>
		/// Hours 0 to 23 apply on the dt day and 24 to 47 on the day after, so the string needs at
		/// least 12 hex digits.
		/// </summary>
		protected bool[] tvEx = new bool[48];

		public SpecialTvException(int ExceptionID, double excepTime, string ExString)
		{
			dt = excepTime;
			exID = ExceptionID;
			string hexString = Schedule.hex2binary(ExString);
			for (int i = 0; i < 48; i++) 
			{
				tvEx[i] = (hexString[i] == '1');
			}
		}

		public override bool[] getSched(bool[] tvWeekSch)
		{ 
			int day = Schedule.getDay();
			int t = inTime();
			int yesterday = (day + 167) % 168;
			int h = 0;

			switch (t)
			{
				case 0: //not in X time
					return null;
				case 1: //in start
					if (tvWeekSch[yesterday])
					{
						for (bool ontime = true; ontime && h < 24; ontime = ontime && tvWeekSch[day + h], h++) ;
						h = (h - 1) % 24;
					}
						for (int i = h; i < 24; i++)
						{
							tvWeekSch[day + i] = tvEx[i];
						}
					break;
				case 2: //in end
					int k = 0;
						if (tvWeekSch[yesterday])
						{
							for (bool ontime = true; ontime && h < 24; ontime = ontime && tvWeekSch[day + h], h++) ;
							h = (h - 1) % 24;
						}
						// k is the carried-over run in the pattern's second day, counted only when
						// the pattern's own 23:00 is on.
						if (tvEx[23])
						{
							for (bool ontime = true; ontime && k < 24; ontime = ontime && tvEx[24 + k], k++) ;
							k = (k - 1) % 24;
						}
						for(int i = h; i > k; i--)
						{
							tvWeekSch[day + i] = false;
						}
						for (int i = k; i >= 0; i--)
						{
							tvWeekSch[day + i] = tvEx[24 + i];
						}
					break;
			}
			return tvWeekSch;
		}
	}
}
