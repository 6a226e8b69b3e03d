using System;

using System.Security.Cryptography;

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

        public void addException(ScheduleException tve) {
			try {
			    this.schedule.addException(tve);
			} catch (Exception) {}
		}
		
		public tvScreen (int id_screen) {
			this.schedule = new Schedule();
			this.id_screen=id_screen;
		}
		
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
		
		public string getEndCmd() {
			string cmd="";
			switch (this.brand) {
					case 7:
						cmd=""; //LG
						break;
					case 8: //sharp
						cmd=Environment.NewLine;
					break;
				case 9:
					//quixant
					cmd=char.ConvertFromUtf32(13);
					break;
                case 10:
                    cmd = "\r\n";
                    break;
				case 26: //Panasonic
					cmd=char.ConvertFromUtf32(13);
					break;
					case 50: //ifctv
						cmd=".";
						break;
					case 51: //ifctv
						cmd=char.ConvertFromUtf32(13);
						break;
				case 11:
						cmd="";
						break;
				case 12:
						cmd="";
					break;
                    case 13:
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
