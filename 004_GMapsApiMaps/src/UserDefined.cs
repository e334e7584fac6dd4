using System;
using System.Collections.Generic;
using TerraIncognita;
using System.Globalization;
using System.Xml;
using System.IO;
using System.Drawing;
using Size = TerraIncognita.Size;

namespace GMapsApiMaps
{
	/// <summary>
	/// One map source built from a single layer of one XML file in a folder; every per-level array
	/// is indexed by the same level number, in the order of the zoomlevels children.
	/// </summary>
	public class UserDefined : MapSourcePluginWebBase, IMapSourcePlugin
	{
		private string m_name;
		private string m_description;
		private string m_copyright;
		private string m_group;
		private string m_projection;
		private string m_mapDatum;
		private Size m_tileSize;
		private int m_currentLevel;
		private string[] m_level;
		private string[] m_levelNames;
		private float[] m_levelResolutions;
		private string[] m_url;
		private string m_cache;
		private Rectangle[] m_tilesCrop;
		private Size[] m_tilesCount;
		private stReferencePoint m_lefttop, m_rightbottom;
		private string m_layerTransparent;

		public UserDefined(string path, int fileNumber, int layerNumber)
		{
			// The file is picked by its index in the folder listing, so adding or removing a file
			// shifts which file each index means.
			string[] files = Directory.GetFiles(path);
			// An index past the last file throws OperationCanceledException, which lets a caller
			// probe indices until the end of the list.
			if (fileNumber >= files.Length)
				throw new OperationCanceledException();
			XmlDocument xml = new XmlDocument();
			// With no resolver, the document loads without fetching any external DTD or entity.
			xml.XmlResolver = null;
			xml.Load(Path.Combine(path, files[fileNumber]));
			m_group = null;
			m_layerTransparent = null;
			XmlNode layer;
			XmlNode node = xml.SelectSingleNode("/group");
			if (node != null)
			{   // Group
				m_group = xml.SelectSingleNode("/group/@name").InnerText;
				XmlNodeList layerList = xml.SelectNodes("/group/layer");
				// A layer index past the end of the group also ends probing with
				// OperationCanceledException.
				if (layerNumber >= layerList.Count)
					throw new OperationCanceledException();
				layer = layerList[layerNumber];
			}
			else
			{   // Single
				// A file without a group root holds exactly one layer, so only index 0 is
				// accepted.
				if (layerNumber >= 1)
					throw new OperationCanceledException();
				layer = xml.SelectSingleNode("/layer");
			}
			// A "base" attribute marks this layer as drawn over the named map, which IsLayerOnMaps
			// reports.
			node = layer.Attributes["base"];
			if (node != null)
				m_layerTransparent = node.InnerText;
			m_name = layer.SelectSingleNode("name").InnerText;
			node = layer.SelectSingleNode("description");
			m_description = node != null ? node.InnerText : m_name;
			node = layer.SelectSingleNode("copyright");
			m_copyright = node != null ? node.InnerText : string.Empty;
			node = layer.SelectSingleNode("projection");
			m_projection = node != null ? node.InnerText : "Mercator";
			node = layer.SelectSingleNode("mapdatum");
			m_mapDatum = node != null ? node.InnerText : "WGS84";
			node = layer.SelectSingleNode("cache");
			// The default cache path is the file name without extension, then the level id, then
			// x_y.jpg; for "roads.xml" at level "5" and tile 3,7 it gives roads\5\3_7.jpg.
			m_cache = node != null ? node.InnerText : Path.GetFileNameWithoutExtension(files[fileNumber]) + "\\%level\\%x_%y.jpg";
			m_tileSize.Width = Int32.Parse(layer.SelectSingleNode("tile").Attributes["width"].InnerText, CultureInfo.InvariantCulture);
			m_tileSize.Height = Int32.Parse(layer.SelectSingleNode("tile").Attributes["height"].InnerText, CultureInfo.InvariantCulture);
			XmlNodeList levelList = layer.SelectNodes("zoomlevels/*");
			m_level = new string[levelList.Count];
			m_levelNames = new string[levelList.Count];
			m_levelResolutions = new float[levelList.Count];
			m_tilesCrop = new Rectangle[levelList.Count];
			m_tilesCount = new Size[levelList.Count];
			int ii = 0;
			foreach (XmlNode zoomlevels in levelList)
			{
				m_level[ii] = zoomlevels.Attributes["id"].InnerText;
				m_levelNames[ii] = zoomlevels.InnerText;
				node = zoomlevels.Attributes["left"];
				m_tilesCrop[ii].X = node != null ? Int32.Parse(node.InnerText, CultureInfo.InvariantCulture) : 0;
				node = zoomlevels.Attributes["top"];
				m_tilesCrop[ii].Y = node != null ? Int32.Parse(node.InnerText, CultureInfo.InvariantCulture) : 0;
				node = zoomlevels.Attributes["right"];
				// The right and bottom attributes are edges, so they are turned into width and
				// height relative to left and top; with left 2 and right 10 the width is 8. A
				// missing edge leaves width or height 0, which means no crop.
				m_tilesCrop[ii].Width = node != null ? Int32.Parse(node.InnerText, CultureInfo.InvariantCulture) - m_tilesCrop[ii].X : 0;
				node = zoomlevels.Attributes["bottom"];
				m_tilesCrop[ii].Height = node != null ? Int32.Parse(node.InnerText, CultureInfo.InvariantCulture) - m_tilesCrop[ii].Y : 0;
				// The level id is pasted into the XPath unquoted, so it must read as an XPath
				// value, and each level needs a matching calibration tiles node or the next line
				// throws on null.
				node = layer.SelectSingleNode("calibration/tiles[@level=" + m_level[ii] + "]");	// $SINGLENODE
				m_tilesCount[ii].Width = Int32.Parse(node.Attributes["horizontal"].InnerText, CultureInfo.InvariantCulture);
				m_tilesCount[ii].Height = Int32.Parse(node.Attributes["vertical"].InnerText, CultureInfo.InvariantCulture);
				++ii;
			}
			node = layer.SelectSingleNode("calibration/lefttop/@longitude");		// $SINGLENODE
			m_lefttop.longitude = node != null ? Double.Parse(node.InnerText, CultureInfo.InvariantCulture) : -180;
			node = layer.SelectSingleNode("calibration/lefttop/@latitude");		// $SINGLENODE
			// The default corners are the full Mercator square: longitude ±180 and latitude
			// ±85.0511287798066.
			m_lefttop.latitude = node != null ? Double.Parse(node.InnerText, CultureInfo.InvariantCulture) : 85.0511287798066;
			node = layer.SelectSingleNode("calibration/rightbottom/@longitude");	// $SINGLENODE
			m_rightbottom.longitude = node != null ? Double.Parse(node.InnerText, CultureInfo.InvariantCulture) : 180;
			node = layer.SelectSingleNode("calibration/rightbottom/@latitude");	// $SINGLENODE
			m_rightbottom.latitude = node != null ? Double.Parse(node.InnerText, CultureInfo.InvariantCulture) : -85.0511287798066;
			GPScalculate c = new GPScalculate();
			// The two points lie a quarter and three quarters of the way along the diagonal, so
			// their distance is half the corner-to-corner distance.
			c.latitude = (m_lefttop.latitude + (m_rightbottom.latitude + m_lefttop.latitude) / 2) / 2;
			c.longitude = (m_lefttop.longitude + (m_rightbottom.longitude + m_lefttop.longitude) / 2) / 2;
			c.latitude2 = (m_rightbottom.latitude + (m_rightbottom.latitude + m_lefttop.latitude) / 2) / 2;
			c.longitude2 = (m_rightbottom.longitude + (m_rightbottom.longitude + m_lefttop.longitude) / 2) / 2;
			double hypotenuse = c.GetDistance();
			ii = 0;
			foreach (object levelObj in levelList)
			{
				XmlNode levelNode = (XmlNode)levelObj;
				// Both products use integer arithmetic before the division, so an odd pixel count
				// loses its half pixel.
				double halfDiagonalX = m_tilesCount[ii].Width * m_tileSize.Width / 2;
				double halfDiagonalY = m_tilesCount[ii].Height * m_tileSize.Height / 2;
				// Half the ground diagonal over half the pixel diagonal gives meters per pixel;
				// 1000 m over a 3×4 pixel half-diagonal of 5 pixels gives 200.
				m_levelResolutions[ii] = (float)(hypotenuse / Math.Sqrt(halfDiagonalX * halfDiagonalX + halfDiagonalY * halfDiagonalY));
				++ii;
			}
			// Any number of url elements may be given; each tile request picks one at random, so
			// at least one is required.
			XmlNodeList urlList = layer.SelectNodes("url");
			m_url = new string[urlList.Count];
			ii = 0;
			foreach (XmlNode urlNode in urlList)
			{
				m_url[ii] = urlNode.InnerText;
				++ii;
			}
		}

		/// <summary>
		/// Get the name of map source
		/// </summary>
		public string Name
		{
			get
			{
				return m_name;
			}
		}

		/// <summary>
		/// Get the description of map source
		/// </summary>
		public string Description
		{
			get
			{
				return m_description;
			}
		}

		/// <summary>
		/// Group name for maps
		/// </summary>
		public string Group
		{
			get
			{
				return m_group;
			}
		}

		/// <summary>
		/// Get the copyright info
		/// </summary>
		public string Copyright
		{
			get
			{
				return m_copyright;
			}
		}

		/// <summary>
		/// Get the base maps this layer is drawn on, or null
		/// </summary>
		public string[] IsLayerOnMaps
		{
			get
			{
				if (m_layerTransparent != null)
					return new string[1] { m_layerTransparent };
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
				return m_projection;
			}
		}

		/// <summary>
		/// Get the datum of map (WGS84, GRS80, CH1903...)
		/// </summary>
		public string MapDatum
		{
			get
			{
				return m_mapDatum;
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
			get
			{
				stReferencePoint[] r = new stReferencePoint[2];
				r[0].x = 0;
				r[0].y = 0;
				r[0].longitude = m_lefttop.longitude;
				r[0].latitude = m_lefttop.latitude;
				// The second reference point is the bottom-right pixel of the whole level, so
				// calibration depends on CurrentLevel being a valid level index.
				r[1].x = m_tilesCount[m_currentLevel].Width * m_tileSize.Width;
				r[1].y = m_tilesCount[m_currentLevel].Height * m_tileSize.Height;
				r[1].longitude = m_rightbottom.longitude;
				r[1].latitude = m_rightbottom.latitude;
				return r;
			}
		}

		/// <summary>
		/// Get map levels names, from smallest scale to biggest in digits (1:50M, 1:25M, ... 1:1000, ...)
		/// </summary>
		public string[] LevelNames
		{
			get
			{
				return m_levelNames;
			}
		}

		/// <summary>
		/// Get map levels resolutions, meters in pixel, from lowest resolution to highest
		/// </summary>
		public float[] LevelResolutions
		{
			get
			{
				return m_levelResolutions;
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
				return m_tileSize;
			}
		}

		/// <summary>
		/// Querying projection tiles count horizontally/vertically and if it's global map
		/// </summary>
		public void GetProjectionTilesCount(out int width, out int height, out bool fullGlobe)
		{
			width = m_tilesCount[m_currentLevel].Width;
			height = m_tilesCount[m_currentLevel].Height;
			// The map counts as a full globe only when it spans 360 degrees of longitude and the
			// level has no crop, in width nor in height.
			fullGlobe = (m_rightbottom.longitude - m_lefttop.longitude >= 360)
				&& (m_tilesCrop[m_currentLevel].Width == 0 && m_tilesCrop[m_currentLevel].Height == 0);
		}

		/// <summary>
		/// Get the tiles crop frame of the current level
		/// </summary>
		public void GetTilesCropFrame(out int left, out int top, out int right, out int bottom)
		{
			left = m_tilesCrop[m_currentLevel].Left;
			top = m_tilesCrop[m_currentLevel].Top;
			right = m_tilesCrop[m_currentLevel].Right;
			bottom = m_tilesCrop[m_currentLevel].Bottom;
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
		/// Get path for cached maps
		/// %level - MapLevel, %x - X coordinate, %y - y coordinate
		/// </summary>
		public string CacheFolder
		{
			get
			{
				return m_cache;
			}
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
			td.downloadUrl = GetTileUrl(x, y, level);
			td.cacheFilename = GenerateCacheFilename(x, y, level);
			return td;
		}

		/// <summary>
		/// Get URL of map source tile
		/// </summary>
		protected string GetTileUrl(int x, int y, int level)
		{
			// A new Random per call spreads tiles across the listed servers; calls in quick
			// succession can share a seed and pick the same one.
			Random rand = new Random();
			string url = m_url[rand.Next(0, m_url.Length)];
			url = url.Replace("%level", m_level[level]);
			// %1x, %2x, ... stand for single digits of x counted from the right, padded with 0;
			// for x = 42 and "%3x%2x%1x" the result is 042. Plain %x is used only when %1x is
			// absent.
			if (url.Contains("%1x"))
			{
				string Xtxt = x.ToString(CultureInfo.InvariantCulture);
				for (int ii = 1; url.Contains("%" + ii + "x"); ++ii)
					url = url.Replace("%" + ii + "x", ii <= Xtxt.Length ? Xtxt[Xtxt.Length - ii].ToString() : "0");
			}
			else
				url = url.Replace("%x", x.ToString(CultureInfo.InvariantCulture));
			if (url.Contains("%1y"))
			{
				string Ytxt = y.ToString(CultureInfo.InvariantCulture);
				for (int ii = 1; url.Contains("%" + ii + "y"); ++ii)
					url = url.Replace("%" + ii + "y", ii <= Ytxt.Length ? Ytxt[Ytxt.Length - ii].ToString() : "0");
			}
			else
				url = url.Replace("%y", y.ToString(CultureInfo.InvariantCulture));
			return url;
		}

		/// <summary>
		/// Generate filename with full path for cache
		/// </summary>
		protected string GenerateCacheFilename(int x, int y, int level)
		{
			string fn = m_cache;
			// %level takes the level id string from the file, not the level index.
			fn = fn.Replace("%level", m_level[level]);
			fn = fn.Replace("%x", x.ToString(CultureInfo.InvariantCulture));
			fn = fn.Replace("%y", y.ToString(CultureInfo.InvariantCulture));
			return fn;
		}
	}
}
