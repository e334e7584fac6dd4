using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using TerraIncognita;

namespace OziExplorerMaps
{
	/// <summary>
	/// What the map sources of this plug-in share: the OziExplorer .map calibration file, which
	/// names the image, the map datum, the projection and its setup, the calibration points and
	/// the resolution.
	/// </summary>
	public abstract class MapSource : MyPluginSettings
	{
		protected string m_MapName;
		protected string m_bitmapFile;
		protected string m_mapProjection;
		protected string m_mapDatum;
		protected string m_projectionParameters;
		protected List<stReferencePoint> m_referencePoints;
		protected float m_resolution;

		public override string HumanName
		{
			get { return "OziExplorer maps"; }
		}

		public int MenuOrder
		{
			get { return 100; }
		}

		public string FilenameFullPath { get; private set; }

		/// <summary>
		/// Asks for a .map file, reads it and loads its image.
		/// </summary>
		public bool Start()
		{
			return StartParseMap() && LoadMap();
		}

		/// <summary>
		/// Reads the .map file given and loads its image.
		/// </summary>
		public bool StartWithFile(string filename)
		{
			return ParseMap(filename) && LoadMap();
		}

		/// <summary>
		/// Loads the image the .map file names, once it is read.
		/// </summary>
		protected abstract bool LoadMap();

		/// <summary>
		/// An OziExplorer .map file whose image is (or is not) a SmartComGPS .ogf2 container.
		/// </summary>
		protected static bool IsMapWithImage(string filename, bool ogf2)
		{
			if (!filename.ToLower().EndsWith(".map"))
				return false;
			string image = ImageFile(filename);
			return image != null && image.ToLower().EndsWith(".ogf2") == ogf2;
		}

		/// <summary>
		/// Asks for a .map file and reads it.
		/// </summary>
		protected bool StartParseMap()
		{
			using (OpenFileDialog dlg = new OpenFileDialog())
			{
				dlg.DefaultExt = "*.map";
				dlg.AddExtension = true;
				dlg.CheckPathExists = true;
				dlg.CheckFileExists = true;
				dlg.Filter = "All files (*.*)|*.*|OziExplorer map files (*.map)|*.map";
				dlg.FilterIndex = 2;
				if (dlg.ShowDialog() != DialogResult.OK)
					return false;
				return ParseMap(dlg.FileName);
			}
		}

		/// <summary>
		/// The image file that a .map file names, looked for where it says and else beside the
		/// .map file; null when the file is no OziExplorer map.
		/// </summary>
		protected static string ImageFile(string mapFile)
		{
			string[] lines = File.ReadAllLines(mapFile);
			if (lines.Length < 3 || !lines[0].StartsWith("OziExplorer Map Data File"))
				return null;
			string image = lines[2].Trim();
			if (File.Exists(image))
				return image;
			return Path.Combine(Path.GetDirectoryName(mapFile), Path.GetFileName(image.Replace('\\', '/')));
		}

		protected bool ParseMap(string filename)
		{
			try
			{
				m_bitmapFile = ImageFile(filename);
				if (m_bitmapFile == null || !File.Exists(m_bitmapFile))
					return false;
				string[] lines = File.ReadAllLines(filename);
				m_MapName = lines[1].Trim();
				m_mapDatum = lines[4].Split(',')[0].Trim();
				m_mapProjection = null;
				m_projectionParameters = null;
				m_resolution = 0;
				m_referencePoints = new List<stReferencePoint>();
				foreach (string line in lines)
				{
					string[] v = line.Split(',');
					for (int i = 0; i < v.Length; i++)
						v[i] = v[i].Trim();
					if (v[0] == "Map Projection" && v.Length > 1)
					{
						m_mapProjection = v[1];
					}
					else if (v[0].StartsWith("Point") && v.Length > 11 && v[2].Length > 0 && v[6].Length > 0)
					{
						// Point01,xy,x,y,in,deg,lat deg,lat min,N|S,lon deg,lon min,E|W,...
						stReferencePoint p = new stReferencePoint();
						p.x = int.Parse(v[2], CultureInfo.InvariantCulture);
						p.y = int.Parse(v[3], CultureInfo.InvariantCulture);
						p.latitude = Degrees(v[6], v[7], v[8] == "S");
						p.longitude = Degrees(v[9], v[10], v[11] == "W");
						m_referencePoints.Add(p);
					}
					else if (v[0] == "Projection Setup" && v.Length > 7)
					{
						// lat origin, central meridian, scale, false easting, false northing,
						// standard parallels 1 and 2
						if (m_mapProjection == "Transverse Mercator")
							m_projectionParameters = "CentralMeridian=" + v[2];
						else if (m_mapProjection == "Lambert Conformal Conic")
							m_projectionParameters = "ReferenceLongitude=" + v[2] + ";StandardParallel1=" + v[6] + ";StandardParallel2=" + v[7];
					}
					else if (v[0] == "MM1B" && v.Length > 1)
					{
						m_resolution = float.Parse(v[1], CultureInfo.InvariantCulture);
					}
				}
				if (m_mapProjection == null || m_referencePoints.Count < 2)
					return false;
				if (m_resolution <= 0)
				{
					// metres per pixel between the first two calibration points
					stReferencePoint a = m_referencePoints[0], b = m_referencePoints[1];
					double pixels = Math.Sqrt((double)(a.x - b.x) * (a.x - b.x) + (double)(a.y - b.y) * (a.y - b.y));
					m_resolution = (float)(new EarthPosition(a.latitude, a.longitude).DistanceTo(new EarthPosition(b.latitude, b.longitude)) / pixels);
				}
				FilenameFullPath = filename;
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		private static double Degrees(string degrees, string minutes, bool negative)
		{
			double value = double.Parse(degrees, CultureInfo.InvariantCulture) + double.Parse(minutes, CultureInfo.InvariantCulture) / 60;
			return negative ? -value : value;
		}
	}
}
