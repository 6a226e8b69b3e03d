using System.Collections.Generic;

namespace calderex
{
	public class TDT
	{
		/// <summary>
		/// Lista de programas TDT
		/// </summary>
		private List<TVProgram> programas = new List<TVProgram>();

        public void addTVProgram(int freq, int tsid, int onid, int sid, int duration, long tstamp)
        {
            programas.Add(new TVProgram(freq, tsid, onid, sid, duration, tstamp));
        }

		public void addTVProgram(int freq, int sid, int duration, long tstamp)
		{
            programas.Add(new TVProgram(freq, sid, duration, tstamp));
		}

		/// <summary>
		/// Retorna el numero de programas disponibles
		/// </summary>
		/// <returns></returns>
		public int Count()
		{
			return programas.Count;
		}

		public void clean()
		{
			programas.Clear();
		}

		/// <summary>
		/// Retorna el programa en emisión o null
		/// </summary>
		/// <returns></returns>
		public TVProgram onAir()
		{
			TVProgram current = null;
			// The first matching entry wins, so list order decides between overlapping programmes.
			for (int i = 0; i < programas.Count && current == null; i++)
			{
				if (programas[i].onAir())
				{
					current = programas[i];
				}
			}
			return current;
		}

    }

    public class TVProgram
    {
        public int tsid;
        public int onid;
        public int sid;
        public int freq;
        //Schedule
        public int duration; //In seconds
        public long tstamp;

    	public TVProgram(int freq, int sid, int duration, long tstamp)
        {
    	    this.freq = freq;
    	    // -1 marks tsid and onid as not given.
    	    this.tsid = -1;
    	    this.onid = -1;
    	    this.sid = sid;
    	    this.duration = duration * 60; //minutes to seconds
    	    this.tstamp = tstamp;

        }

        public TVProgram(int freq, int tsid, int onid, int sid, int duration, long tstamp)
        {
            this.freq = freq;
            this.tsid = tsid;
            this.onid = onid;
            this.sid = sid;
            this.duration = duration * 60; //minutes to seconds
            this.tstamp = tstamp;
        }

		public bool prepare()
		{
			return true;
		}

		/// <summary>
		/// Retorna true si el programa debería emitirse en este momento
		/// </summary>
		/// <returns></returns>
		public bool onAir()
		{
			long now = calderex.Utils.GalnonorTime.getTimestamp();
			// On air from tstamp to tstamp + duration - 1.
			return ( now >= tstamp && (tstamp + duration) > now);
		}
    }

} //End namespace
