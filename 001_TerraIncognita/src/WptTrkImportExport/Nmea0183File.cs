/*
 * Imports an NMEA 0183 log as one track: each sentence that passes the checksum is parsed, and
 * each changed fix becomes a track point, grouped into segments.
 */
namespace TerraIncognita.WptTrkImportExport
{
	using System;
	using System.Collections.Generic;
	using System.Windows.Forms;

	using System.IO;

	
	
	internal class Nmea0183File : IWaypointTrackImport
	{
		public string FileExtension { get {return ".nmea";} }
		public string Description { get {return "Nmea0183";} }
		public bool IsForWaypoint { get {return false;} }
		public bool IsForTrack { get {return true;} }


		public WptTrack.stChangeset LoadFile(string filename)
		{
			Nmea0183 nmea = new Nmea0183();
			Nmea0183.stData nmdata;
			
			List<TrackSegment> trs = new List<TrackSegment>();
			List<TrackPoint> points = new List<TrackPoint>();
			// Start values of 1 and the year-one default make the first fix with a recent date
			// exceed the ten-minute gap, so it opens the first segment with its own precision.
			float horizontalPrecision = 1;
			DateTime timestamp = new DateTime();
			
			StreamReader streamReader = new StreamReader(filename);
			while (!streamReader.EndOfStream)
			{
				string str = streamReader.ReadLine();
				bool end;
				if (nmea.Checksum(str) && nmea.ParseLine(str, out end))
				{
					// When ParseLine gives end false, the points so far are closed as a segment.
					if (!end && points!=null && points.Count > 0)
					{
						trs.Add(new TrackSegment(points.ToArray(), horizontalPrecision));
						points = new List<TrackPoint>();
					}
					if (nmea.dataChanged)
					{
						nmdata = nmea.GetData();

						TrackPoint tp = new TrackPoint();
						tp.latitude = nmdata.latitude;
						tp.longitude = nmdata.longitude;
						tp.elevation = nmdata.altitude;
						
						bool insertBreak = false;
						
						// A change of more than 20% from the segment's precision (1.0 then 1.3
						// gives 0.3) breaks the segment; the point joins the old segment first, so
						// it ends one and starts the next.
						if (Math.Abs(horizontalPrecision-nmdata.horizontalPrecision)/horizontalPrecision > 0.2)
						{
							points.Add(tp);
							insertBreak = true;
						}
						
						DateTime newtime = nmea.ParseDateTime(nmdata);
						tp.timestamp = newtime;
						
						// A time gap over ten minutes, either way, also breaks it.
						if (Math.Abs(newtime.Subtract(timestamp).TotalMinutes) > 10.0)
							insertBreak = true;
						
						if (insertBreak)
						{
							if (points!=null && points.Count > 0)
								trs.Add(new TrackSegment(points.ToArray(), horizontalPrecision));
							points = new List<TrackPoint>();
							horizontalPrecision = nmdata.horizontalPrecision;
						}
						
						points.Add(tp);
						timestamp = newtime;
					}
				}
			}
			streamReader.Close();
			
			WptTrack.stChangeset chSet = new WptTrack.stChangeset();
			if (points!=null)
				trs.Add(new TrackSegment(points.ToArray(), horizontalPrecision));
			
			Track track = new Track();
			track.originalFrom = "NMEA 0183";
			track.segments = trs.ToArray();
			track.name = Path.GetFileName(filename);
			track.color = WptTrack.colorTrack;
			track.visible = true;
			track.modified = false;
			
			chSet.AppendTrack(track);
			return chSet;
		}
	}
}
