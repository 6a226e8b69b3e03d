using System.Collections.Generic;
using System;

namespace calderex
{
	public class App
	{
		/// <summary>
		/// Lista de programas de aplicación
		/// </summary>
		private List<AppProgram> programas = new List<AppProgram>();

		public void addAppProgram(string app_path, int duration, long tstamp)
		{
			programas.Add(new AppProgram(app_path, duration, tstamp));
		}

		public void clean()
		{
			programas.Clear();
		}
		public AppProgram onAir()
		{
			AppProgram current = null;
			// Returns the first listed programme on air; overlapping later entries are never
			// chosen.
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

    public class AppProgram
    {
        public string path;
        //Schedule
        public int duration;
        public long tstamp;
        
    	public AppProgram(string path, int duration, long tstamp)
        {
            this.path = path;
            // Duration is given in minutes and stored in seconds, so 30 becomes 1800.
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
			long now = getTimestamp();
			// From the start second on air up to, not including, the end second.
			return ( now >= tstamp && (tstamp + duration) > now);
		}

        /// <summary>
        /// Retorna el timestamp actual
        /// </summary>
        /// <returns></returns>
        private long getTimestamp()
        {
            return calderex.Utils.GalnonorTime.getTimestamp();
        }
    }

} //End namespace
