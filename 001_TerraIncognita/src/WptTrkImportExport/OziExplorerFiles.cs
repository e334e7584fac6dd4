/*
 * Reads and writes OziExplorer .wpt waypoint files: a four-line header, then one comma-separated
 * line per waypoint with WGS 84 degrees, time as a Delphi day number, colors as packed integers
 * and elevation in feet. OziExplorerBase converts between DateTime and that day number, and
 * OziExplorerWpt maps fields to Waypoint objects both ways.
 */
namespace TerraIncognita.WptTrkImportExport
{
	using System;
	using System.Collections.Generic;
	using System.Drawing;
	using System.Globalization;
	using System.Windows.Forms;

	using System.IO;
	
	
	internal class OziExplorerBase
	{
		/// <summary>
		/// Days count from the base date in the code and the fraction is the time of day, rounded
		/// to whole seconds: 1.5 gives the base date plus one day and twelve hours.
		/// </summary>
		protected DateTime FromDelphyTime(double datetime)
		{
			DateTime res = new DateTime(1899, 12, 30);
			int days = (int)Math.Truncate(datetime);
			res = res.AddDays(days);
			datetime -= days;
			res = res.AddSeconds(Math.Round(datetime*60*60*24));
			return res;
		}

		/// <summary>
		/// Whole days plus the time-of-day fraction; any result before the base date, such as
		/// DateTime.MinValue for a waypoint with no time, is clamped to 0.
		/// </summary>
		protected double ToDelphyTime(DateTime timestamp)
		{
			double res;
			TimeSpan ts = timestamp - new DateTime(1899, 12, 30);
			res = ts.Days;
			res += timestamp.TimeOfDay.TotalSeconds/60/60/24;
			if (res < 0) res = 0;
			return res;
		}
	}

	
	internal class OziExplorerWpt : OziExplorerBase, IWaypointTrackImport, IWaypointTrackExport
	{
		public string FileExtension { get {return ".wpt";} }
		public string Description { get {return "OziExplorer waypoint";} }
		public bool IsForWaypoint { get {return true;} }
		public bool IsForTrack { get {return false;} }

		
		public WptTrack.stChangeset LoadFile(string filename)
		{
			WptTrack.stChangeset chSet = new WptTrack.stChangeset();
			StreamReader streamReader = new StreamReader(filename);
			string[] lines = new string[4];
			for (int i=0; i<4; i++)
				lines[i] = streamReader.ReadLine();
			// Only a file whose first line starts with the waypoint-file title and whose second is
			// WGS 84, in any case, is read; any other returns null. Lines three and four are
			// ignored.
			if (lines[0].ToLower().StartsWith("oziexplorer waypoint file") && lines[1].ToLower() == "wgs 84")
			{
				List<Waypoint> waypoints = new List<Waypoint>();
				while (!streamReader.EndOfStream)
				{
					try
					{
						string line = streamReader.ReadLine();
						string[] props = line.Split(',');
						// Fields used: 1 name, 2 latitude, 3 longitude, 4 time, 5 symbol, 8 and 9
						// colors, 10 description, 14 elevation; a line whose latitude or longitude
						// does not parse is skipped by the catch below.
						if (props.Length < 4) continue;
						Waypoint wp = new Waypoint();
						wp.latitude = double.Parse(props[2], NumberFormatInfo.InvariantInfo);
						wp.longitude = double.Parse(props[3], NumberFormatInfo.InvariantInfo);
						wp.name = props[1].Trim();
						wp.originalFrom = lines[0];
						double dt;
						if (props.Length > 4 && double.TryParse(props[4].Trim(), NumberStyles.Float, NumberFormatInfo.InvariantInfo, out dt))
							wp.timestamp = FromDelphyTime(dt);
						if (props.Length > 5)
							wp.symbol = props[5].Trim();
						if (props.Length > 8)
						{
							try
							{
								int color = int.Parse(props[8]);
								// Red is in the low byte: 255 is red and 16711680 blue; a bad
								// number falls back to the default color.
								wp.colorWaypoint = Color.FromArgb(color & 0xFF, (color&0xFF00)>>8, (color&0xFF0000)>>16);
							}
							catch
							{
								wp.colorWaypoint = WptTrack.colorWaypoint;
							}
						}
						if (props.Length > 9)
						{
							try
							{
								int color = int.Parse(props[9]);
								wp.colorWaypointBackground = Color.FromArgb(color & 0xFF, (color&0xFF00)>>8, (color&0xFF0000)>>16);
							}
							catch
							{
								wp.colorWaypointBackground = WptTrack.colorWaypointBackground;
							}
						}
						if (props.Length > 10)
							wp.description = props[10].Trim();
						// Feet become meters by dividing by feet per meter: 328 gives about 99.97.
						if ((props.Length > 14) && double.TryParse(props[14], NumberStyles.Float, NumberFormatInfo.InvariantInfo, out wp.elevation))
							wp.elevation /= 3.2808399;
						wp.visible = true;
						wp.modified = false;
						waypoints.Add(wp);
					}
					catch (Exception) {}
				}
				streamReader.Close();
				chSet.AppendWaypoints(waypoints);
				return chSet;
			}
			streamReader.Close();
			return null;
		}
		
		public void SaveFile(string filename, WptTrack.stChangeset chSet)
		{
			// Some comments about output values:
			// 	- ElevationFactor = 3.2808399
			if (chSet == null || chSet.m_waypoints == null) return;
			StreamWriter streamWriter = new StreamWriter(filename);
			streamWriter.WriteLine("OziExplorer Waypoint File Version 1.1");
			streamWriter.WriteLine("WGS 84");
			streamWriter.WriteLine("Reserved 2");
			streamWriter.WriteLine("garmin");
			for (int i=0; i<chSet.m_waypoints.Count; i++)
			{
				Waypoint wp = chSet.m_waypoints[i];
				int symbol;
				// A symbol that is not an integer, such as a style id from KML import, is written
				// as 70.
				if (!int.TryParse(wp.symbol, out symbol)) symbol = 70;
				// Commas in name and description become spaces because a comma separates fields;
				// colors are packed red-low as the loader reads them, and meters become rounded
				// feet, 100 giving 328.
				streamWriter.WriteLine("{0},{1}, {2}, {3},{4},{5}, 1, 3, {6}, {7},{8}, 0, 0, 0, {9}, 6, 0,17",
					i+1,
					wp.name.Replace(',', ' '),
					wp.latitude.ToString("f6", NumberFormatInfo.InvariantInfo),
					wp.longitude.ToString("f6", NumberFormatInfo.InvariantInfo),
					ToDelphyTime(wp.timestamp).ToString("f5", NumberFormatInfo.InvariantInfo),
					symbol,
					wp.colorWaypoint.R | (wp.colorWaypoint.G << 8) | (wp.colorWaypoint.B << 16),
					wp.colorWaypointBackground.R | (wp.colorWaypointBackground.G << 8) | (wp.colorWaypointBackground.B << 16),
					wp.description.Replace(',', ' '),
					Math.Round(wp.elevation*3.2808399));
			}
			streamWriter.Close();

			// Modification done!
			for (int i=0; i<chSet.m_waypoints.Count; i++)
				chSet.m_waypoints[i].modified = false;
		}

	}
}
