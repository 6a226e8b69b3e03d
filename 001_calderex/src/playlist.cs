/*
 * Describes one scheduled playlist: weekday flags, a start and end date, start and end minutes of
 * the day, and a fixed-size array of capsules that add fills in order. galnonorSvr.getPlaylist
 * reads day, fechaInicio and horaInicio to choose the active list.
 */
using System;

namespace calderex
{
	public class playlist
	{
		protected int busy;
		protected DateTime fechainicio;
		protected DateTime fechafin;
		protected int hini;
		protected int hfin;
		protected string id_playlist;
		protected capsula[] capsulas;
		protected bool[] rdia;
		public int maxDuracion;

		//Getter methods
		public bool day(int dia) { return rdia[dia]; }
		public int horaInicio() {return hini;}
		public DateTime fechaInicio() { return fechainicio;}
		/// <summary>
		/// hini is minutes from midnight, so a start date at midnight with hini 90 gives 01:30 that
		/// day.
		/// </summary>
		public DateTime fechaHoraInicio() { return fechainicio.AddMinutes (hini);}
		/// <summary>
		/// Throws if id_playlist is not a number.
		/// </summary>
		public long getIdPlaylist() {return long.Parse(id_playlist);}


		public playlist(string id,int total,
				bool l,
				bool m,
				bool x,
				bool j,
				bool v,
				bool s,
				bool d,
		                DateTime dini,
		                DateTime dfin,
		                int hini,
		                int hfin
		                ) {
			this.capsulas = new capsula[total];
			this.id_playlist = id;
			this.busy=0;
			this.hfin=hfin;
			this.hini=hini;
			this.fechainicio=dini;
			this.fechafin=dfin;
			// Seven weekday flags stored in parameter order l to d, with l at index 0. Calling
			// day() with an index outside 0 to 6 throws.
			this.rdia=new bool[7];
			this.rdia[0]=l;
			this.rdia[1]=m;
			this.rdia[2]=x;
			this.rdia[3]=j;
			this.rdia[4]=v;
			this.rdia[5]=s;
			this.rdia[6]=d;
		}
		
		public playlist(string id, int total,
				bool l,
				bool m,
				bool x,
				bool j,
				bool v,
				bool s,
				bool d,
		                DateTime dini,
		                DateTime dfin,
		                int hini,
		                int hfin,
		                int maxduracion
		                ) {
			this.capsulas = new capsula[total];
			this.id_playlist = id; 
			this.busy = 0;
			this.hfin = hfin;
			this.hini = hini;
			this.fechainicio = dini;
			this.fechafin = dfin;
			this.rdia=new bool[7];
			this.rdia[0]=l;
			this.rdia[1]=m;
			this.rdia[2]=x;
			this.rdia[3]=j;
			this.rdia[4]=v;
			this.rdia[5]=s;
			this.rdia[6]=d;
			// Only this constructor sets maxDuracion; the other one leaves it at 0.
			this.maxDuracion=maxduracion;
		}
		
		/// <summary>
		/// Returns the new count, for example 1 after the first capsule. Returns -1 once all total
		/// slots are filled, and c is dropped.
		/// </summary>
		public int add(capsula c) {
			if (busy<this.capsulas.Length) {
				this.capsulas[busy]=c;
				this.busy++;
				return(this.busy);
			} 
			return(-1);
		}
	}
}
