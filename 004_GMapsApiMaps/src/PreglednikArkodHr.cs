using System.Collections.Generic;
using System.IO;
using TerraIncognita;

namespace GMapsApiMaps
{
	/// <summary>
	/// Tiled transverse Mercator source with a local tile grid; it is calibrated by three fixed
	/// reference points, not by a global tile count.
	/// </summary>
	public class PreglednikArkodHr : MapSourcePluginWebBase, IMapSourcePlugin
	{
		private int m_currentLevel;

		/// <summary>
		/// Get the name of map source
		/// </summary>
		public virtual string Name
		{
			get
			{
				return "Orto-Foto";
			}
		}

		/// <summary>
		/// Get the description of map source
		/// </summary>
		public virtual string Description
		{
			get
			{
				return "Orto-Foto Karta 1:5000";
			}
		}

		/// <summary>
		/// Group name for maps
		/// </summary>
		public string Group
		{
			get
			{
				return "Preglednik.Arkod.Hr";
			}
		}

		/// <summary>
		/// Get the copyright info
		/// </summary>
		public string Copyright
		{
			get { return "© 2013 Agencija za plaćanja u poljoprivredi, ribarstvu i ruralnom razvoju"; }
		}

		/// <summary>
		/// Get the base maps this layer is drawn on, or null
		/// </summary>
		public string[] IsLayerOnMaps
		{
			get
			{
				return null;
			}
		}

		/// <summary>
		/// Start using a map source
		/// </summary>
		/// <returns>true if map source ready to use</returns>
		public bool Start()
		{
			return true;
		}

		/// <summary>
		/// Finish using a map source
		/// </summary>
		public void Finish()
		{
		}

		/// <summary>
		/// Get the projection of map (Mercator, ellipsoid...)
		/// </summary>
		public string MapProjection
		{
			get
			{
				return "transverse mercator ellipsoid";
			}
		}

		/// <summary>
		/// Get the datum of map (WGS84, GRS80, CH1903...)
		/// </summary>
		public string MapDatum
		{
			get
			{
				return "WGS84";
			}
		}

		/// <summary>
		/// Depending from projection could be Transverse Mercator parameters or null for default implementation
		/// </summary>
		public string ProjectionParameters
		{
			get
			{
				TransverseMercatorProjection.stParameters par = new TransverseMercatorProjection.stParameters();
				// Only the central meridian is set; the other parameters keep the defaults of
				// stParameters.
				par.CentralMeridian = 16.5;
				return par.ToString();
			}
		}

		/// <summary>
		/// Get 1-3 points with reference geographical coordinates
		/// </summary>
		public stReferencePoint[] ReferencePoints
		{
			get
			{
				stReferencePoint[] r = new stReferencePoint[3];
				r[0] = new stReferencePoint();
				r[1] = new stReferencePoint();
				r[2] = new stReferencePoint();
				r[0].longitude = 13.501305;
				r[0].latitude = 45.500989;
				r[1].longitude = 18.532482;
				r[1].latitude = 42.393417;
				r[2].longitude = 18.86679;
				r[2].latitude = 45.864993;

				// The pixel positions are given at level 11 and halved for each level below; at
				// level 9 131316 / 4 gives 32829 by integer division. A level above 11 makes the
				// shift count negative.
				r[0].x = 131316 / (1 << (11 - m_currentLevel));
				r[0].y = 230658 / (1 << (11 - m_currentLevel));
				r[1].x = 934669 / (1 << (11 - m_currentLevel));
				r[1].y = 925905 / (1 << (11 - m_currentLevel));
				r[2].x = 967533 / (1 << (11 - m_currentLevel));
				r[2].y = 153057 / (1 << (11 - m_currentLevel));
				// Levels 0 and 1 get an extra downward shift of 192 and 128 pixels so the points
				// match those grids, which are not halvings of the level 2 grid.
				switch (m_currentLevel)
				{
					case 0:
						for (int ii = 0; ii < r.Length; ii++)
							r[ii].y += 192;
						break;
					case 1:
						for (int ii = 0; ii < r.Length; ii++)
							r[ii].y += 128;
						break;
				}
				return r;
			}
		}

		/// <summary>
		/// Querying projection tiles count horizontally/vertically and if it's global map
		/// </summary>
		public void GetProjectionTilesCount(out int width, out int height, out bool fullGlobe)
		{
			switch (m_currentLevel)
			{
				case 0:
					width = 3;
					height = 3;
					break;
				case 1:
					width = 5;
					height = 5;
					break;
				default:
					// From level 2 the grid is 9 tiles doubled per level: level 2 gives 9, level 4
					// gives 36.
					width = 9 * (1 << (m_currentLevel - 2));
					height = 9 * (1 << (m_currentLevel - 2));
					break;
			}
			fullGlobe = false;
		}

		/// <summary>
		/// Get map levels names, from smallest scale to biggest in digits (1:50M, 1:25M, ... 1:1000, ...)
		/// </summary>
		public virtual string[] LevelNames
		{
			get
			{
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
					"100 m",
					"50 m"
				};
			}
		}

		/// <summary>
		/// Get map levels resolutions, meters in pixel, from lowest resolution to highest
		/// </summary>
		public virtual float[] LevelResolutions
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
					1,
					0.5f
				};
			}
		}

		/// <summary>
		/// Get/set current level number
		/// </summary>
		public int CurrentLevel
		{
			get
			{
				return m_currentLevel;
			}
			set
			{
				m_currentLevel = value;
			}
		}

		/// <summary>
		/// Get tile size
		/// </summary>
		public Size TileSize
		{
			get
			{
				return new Size(256, 256);
			}
		}

		/// <summary>
		/// Get the tiles crop frame of the current level
		/// </summary>
		public void GetTilesCropFrame(out int left, out int top, out int right, out int bottom)
		{
			left = 0;
			top = 0;
			right = 0;
			bottom = 0;
		}

		/// <summary>
		/// Get path for cached maps
		/// </summary>
		public virtual string CacheFolder
		{
			get { return "preglednik_arkod_hr" + Path.DirectorySeparatorChar + "orto-foto" + Path.DirectorySeparatorChar; }
		}

		protected virtual int GetRealLevel(int level)
		{
			// The source levels start at server level 7.
			return level + 7;
		}

		/// <summary>
		/// Generate stTileDownload structure with proper filenames for specified tile requested
		/// </summary>
		protected override MapSourcePluginWebBase.stTileDownload GenerateTileStructure(int x, int y, int level)
		{
			MapSourcePluginWebBase.stTileDownload td = new MapSourcePluginWebBase.stTileDownload();
			td.X = x;
			td.Y = y;
			td.level = level;

			int width, height;
			bool fullGlobe;
			GetProjectionTilesCount(out width, out height, out fullGlobe);
			// The server counts rows from the bottom, so y is flipped against the tile count of
			// the current level; a level other than CurrentLevel would flip against the wrong
			// height.
			y = height - 1 - y;
			level = GetRealLevel(level);
			string tilecode = GetMapTileCode(x, y, level);
			td.downloadUrl = GetTileUrl(tilecode);
			// The cache name uses the flipped y and server level, not the requested tile numbers.
			td.cacheFilename = GenerateCacheFilename(x, y, level);
			return td;
		}

		protected virtual string GetMapTileCode(int x, int y, int level)
		{
			string code;
			string nnnn = "X";
			// Coordinates are written as upper-case hex, widened with the level: 2 digits up to
			// 12, 3 up to 16, 4 above. At level 10, x = 26 gives "1A".
			if (level < 9) nnnn = "X"; else if (level < 13) nnnn = "X02"; else if (level < 17) nnnn = "X03"; else nnnn = "X04";
			switch (level)
			{
				case 6: case 7: case 8:
					code = "H" + level;
					break;
				case 9:
					code = "H" + level;
					break;
				default:
					// From level 10 the prefix is a letter: level 10 gives HA, 11 HB.
					code = "H" + (char)('A' + (level - 10));
					break;
			}
			code += x.ToString(nnnn);
			code += y.ToString(nnnn);
			string dir = string.Empty;
			// Every pair of characters but the last becomes a folder, so "HA1A2B" turns into
			// HA/1A/HA1A2B.
			for (int ii = 0; ii < code.Length - 2; ii += 2)
				dir += code.Substring(ii, 2) + "/";
			return dir + code;
		}

		/// <summary>
		/// Get URL of map source tile
		/// </summary>
		protected virtual string GetTileUrl(string code)
		{
			string url = "http://preglednik.arkod.hr/images/DOF_OUT";
			string urlwpath = url + "/" + code + ".jpg";
			return urlwpath;
		}

		/// <summary>
		/// Generate filename with full path for cache
		/// </summary>
		protected virtual string GenerateCacheFilename(int x, int y, int level)
		{
			return CacheFolder + level + "" + Path.DirectorySeparatorChar + "" + x + "_" + y + ".jpg";
		}

		/// <summary>
		/// Custom settings values to save/load
		/// </summary>
		public Dictionary<string, object> Settings
		{
			get { return null; }
			set { }
		}
	}
}
