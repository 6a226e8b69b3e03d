/*
 * Holds one screen's state (id, port, brand, schedule, error count and last command) and maps the
 * brand to the terminator its commands end with. getStatus simply delegates to the Schedule.
 */
using System;

using System.Security.Cryptography;
using calderex.Screens;

namespace calderex
{
	public class tvScreen
	{
		public int id_screen;
        public string port;
		public Schedule schedule;
		public int brand;
		public  long tstamp;
		public int errors;
		public int remoteID=1;
		public short status=-1;
		public string channel="";
		public string lastCMD="";

        /// <summary>
        /// Failures from the schedule are swallowed, so a rejected exception leaves no trace.
        /// </summary>
        public void addException(ScheduleException tve) {
			try {
			    this.schedule.addException(tve);
			} catch (Exception) {}
		}
		
		public tvScreen (int id_screen) {
			this.schedule = new Schedule();
			this.id_screen=id_screen;
		}
		
		/// <summary>
		/// id_screen stays 0 with this constructor.
		/// </summary>
		public tvScreen(string schedule) {
			this.schedule = new Schedule(schedule);
		}
		
		public tvScreen() {
			this.schedule = new Schedule();
		}
		
		public void loadSchedule(string Stringschedule) {
			this.schedule.changeSchedule(Stringschedule);
		}

		public bool getStatus() { return(this.schedule.getstatus()); }
		
		/// <summary>
		/// Picks the terminator by brand: a carriage return alone for LG_CR, Albiral_LG, SHARP_232
		/// and Mitsubishi; CR LF for LG_RN; Environment.NewLine for LG and brand 40; a period for
		/// Hyundai_232; and nothing for any other brand.
		/// </summary>
		public string getEndCmd() {
			string cmd="";
			switch (this.brand) {
					case (int)TvBrand.Panasonic:
						cmd="";
						break;
					case (int)TvBrand.LG:
						// Environment.NewLine depends on the host platform, unlike the fixed CR LF
						// used for LG_RN.
						cmd=Environment.NewLine;
					break;
				case (int)TvBrand.LG_CR:
					cmd=char.ConvertFromUtf32(13);
					break;
                case (int)TvBrand.LG_RN:
                    cmd = "\r\n";
                    break;
				case (int)TvBrand.Albiral_LG:
					cmd=char.ConvertFromUtf32(13);
					break;
					case (int)TvBrand.Hyundai_232:
						cmd=".";
						break;
					case (int)TvBrand.SHARP_232:
						cmd=char.ConvertFromUtf32(13);
						break;
				case (int)TvBrand.Albiral:
						cmd="";
						break;
				case (int)TvBrand.Inves:
						cmd="";
					break;
                    case (int)TvBrand.Mitsubishi:
                        cmd = char.ConvertFromUtf32(13);
                    break;
                    case 40:
                        cmd=Environment.NewLine;
                    break;
				default:
					cmd="";
					break;
			}
			return(cmd);
		}
		
		public string sendCommand() {
            return null;
		}
		
		
		
	}
	
	
	
	
}
