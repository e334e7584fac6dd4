using System;
using System.Collections.Generic;
using System.IO;
using TerraIncognita;

namespace GMapsApiMaps
{
	/// <summary>
	/// OpenStreetMap standard tiles: 256-pixel square Mercator tiles, 2^level per side, with level,
	/// x and y in the slippy-map order. Subclasses change only the name, server and cache folder.
	/// </summary>
	public class MapSourceOpenStreetMapStandard : MapSourcePluginWebBase, IMapSourcePlugin
	{
		protected int m_currentLevel;

		/// <summary>
		/// Get the name of map source
		/// </summary>
		public virtual string Name
		{
			get
			{
				return "Standard (Mapnik)";
			}
		}

		/// <summary>
		/// Get the description of map source
		/// </summary>
		public string Description
		{
			get
			{
				return "http://www.openstreetmap.org - " + Name;
			}
		}

		/// <summary>
		/// Group name for maps
		/// </summary>
		public string Group
		{
			get
			{
				return "OpenStreetMap";
			}
		}

		/// <summary>
		/// Get the copyright info
		/// </summary>
		public string Copyright
		{
			get
			{
				return "Map data © OpenStreetMap contributors, CC-BY-SA";
			}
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
				return "Mercator";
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
				return null;
			}
		}

		/// <summary>
		/// Get 1-3 points with reference geographical coordinates
		/// </summary>
		public stReferencePoint[] ReferencePoints
		{
			// Standard implementation not supports calibration
			get
			{
				return null;
			}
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
					"10000 km",
					"5000 km",
					"2000 km",
					"1000 km",
					"500 km",
					"200 km",
					"100 km",
					"50km",
					"25km",
					"20km",
					"10km",
					"5km",
					"2km",
					"1km",
					"500m",
					"250m",
					"200 m",
					"100 m",
					"50m"
				};
			}
		}

		/// <summary>
		/// Get map levels resolutions, meters in pixel, from lowest resolution to highest
		/// Pixel size = 1 / ( cos(lat)*2*PI*6378137 / (256 * 2^zoom) )
		/// </summary>
		public virtual float[] LevelResolutions
		{
			get
			{
				// Each level halves the previous value, matching the doubling of tiles per side in
				// GetProjectionTilesCount; the array length must stay equal to LevelNames.
				return new float[]
				{
					131072f,
					65536f,
					32768f,
					16384f,
					8192f,
					4096f,
					2048f,
					1024f,
					512f,
					256f,
					128f,
					64f,
					32f,
					16f,
					8f,
					4f,
					2f,
					1f,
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
		/// Querying projection tiles count horizontally/vertically and if it's global map
		/// </summary>
		public void GetProjectionTilesCount(out int width, out int height, out bool fullGlobe)
		{
			// Level z has 2^z tiles per side; level 3 gives 8×8.
			width = 1 << m_currentLevel;
			height = 1 << m_currentLevel;
			fullGlobe = true;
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
			get { return "openstreetmap" + Path.DirectorySeparatorChar + "mapnik" + Path.DirectorySeparatorChar; }
		}

		/// <summary>
		/// Custom settings values to save/load
		/// </summary>
		public Dictionary<string, object> Settings
		{
			get { return null; }
			set { }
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
			string tilecode = GetMapTileCode(x, y, level);
			td.downloadUrl = GetTileUrl(tilecode);
			td.cacheFilename = GenerateCacheFilename(x, y, level);
			return td;
		}

		protected virtual string GetMapTileCode(int x, int y, int level)
		{	// Standard ordinary code http://openstreetmap.org/help_do/slippy_map_spec
			return level + "/" + x + "/" + y;
		}

		/// <summary>
		/// Get URL of map source tile
		/// </summary>
		protected virtual string GetTileUrl(string code)
		{
			Random random = new Random();
			// random.Next(0, 3) is 0 to 2, picking server a, b or c.
			string url = "http://" + (char)('a' + random.Next(0, 3)) + ".tile.openstreetmap.org";
			string urlwpath = url + "/" + code + ".png";
			return urlwpath;
		}

		/// <summary>
		/// Generate filename with full path for cache
		/// </summary>
		protected virtual string GenerateCacheFilename(int x, int y, int level)
		{
			// The cache path is the folder, then the level, then x_y.png, so each subclass keeps
			// its tiles apart through its own CacheFolder.
			return CacheFolder + level + "" + Path.DirectorySeparatorChar + "" + x + "_" + y + ".png";
		}
	}
}
