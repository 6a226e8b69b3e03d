using System.IO;

namespace calderex
{
	/// <summary>
	/// Adjunto de un video: se descarga de su propia url y no tiene hash.
	/// </summary>
	public class Adjunto : Content
	{
		protected string url;

		public Adjunto(string filename, int update_interval, int type, string url)
		{
			this.filename = filename;
			this.outOfDate = update_interval;
			this.auto = type;
			this.url = url;
		}

		public void setID(int id) { this.id_video = id; this.updated = readUpdatedFile(); }

		public override string getURL() { return url; }

		public override bool testHash()
		{
			return File.Exists(_FOLDER + "temp\\" + getFilename());
		}
	}
}
