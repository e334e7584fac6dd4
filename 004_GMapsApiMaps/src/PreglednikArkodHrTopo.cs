using System.IO;

namespace GMapsApiMaps
{
	/// <summary>
	/// Same grid, levels and tile code as the ortho-photo source, but one level fewer and a
	/// different image set.
	/// </summary>
	public class PreglednikArkodHrTopo : PreglednikArkodHr
	{
		/// <summary>
		/// Get the name of map source
		/// </summary>
		public override string Name
		{
			get
			{
				return "Topografska";
			}
		}

		/// <summary>
		/// Get the description of map source
		/// </summary>
		public override string Description
		{
			get
			{
				return "Topografska Karta 1:25000";
			}
		}

		/// <summary>
		/// Get map levels names, from smallest scale to biggest in digits (1:50M, 1:25M, ... 1:1000, ...)
		/// </summary>
		public override string[] LevelNames
		{
			get
			{
				// This list has one entry fewer than the parent, so the last ortho level is not
				// offered; LevelResolutions must keep the same length.
				return new string[]
				{
					"100 km",
					"50 km",
					"25 km",
					"10 km",
					"7,5 km",
					"5 km",
					"2,5 km",
					"750 m",
					"500 m",
					"250 m",
					"100 m"
				};
			}
		}

		/// <summary>
		/// Get map levels resolutions, meters in pixel, from lowest resolution to highest
		/// </summary>
		public override float[] LevelResolutions
		{
			get
			{
				return new float[]
				{
					1024, // 100 km
					512,
					256,
					128,
					64,
					32,
					16,
					8,
					4,
					2,
					1
				};
			}
		}

		/// <summary>
		/// Get path for cached maps
		/// </summary>
		public override string CacheFolder
		{
			// A separate folder keeps these tiles from mixing with ortho tiles that share the same
			// codes.
			get { return "preglednik_arkod_hr" + Path.DirectorySeparatorChar + "topo" + Path.DirectorySeparatorChar; }
		}

		/// <summary>
		/// Get URL of map source tile
		/// </summary>
		protected override string GetTileUrl(string code)
		{
			string url = "http://preglednik.arkod.hr/images/TK25_OUT";
			string urlwpath = url + "/" + code + ".jpg";
			return urlwpath;
		}
	}
}
