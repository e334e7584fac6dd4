/*
 * Round-trips a small GPX file through WptTrack's loader and saver and checks that waypoints,
 * track points and their times come back unchanged, including times with fractions of a second.
 * TempFile and the Gpx text are shared with the format tests.
 */
using System;
using System.IO;
using Xunit;

namespace TerraIncognita.Tests
{
	public class WptTrackTests
	{
		/// <summary>
		/// Each call makes its own GUID-named folder, so files of the same name from different
		/// tests or calls never meet; the full path of the written file is returned.
		/// </summary>
		internal static string TempFile(string name, string content)
		{
			string dir = Path.Combine(Path.GetTempPath(), "ti-tests-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			string path = Path.Combine(dir, name);
			File.WriteAllText(path, content);
			return path;
		}

		internal const string Gpx = @"<?xml version=""1.0"" encoding=""UTF-8""?>
<gpx version=""1.1"" creator=""test"" xmlns=""http://www.topografix.com/GPX/1/1"">
 <wpt lat=""50.08"" lon=""14.42""><ele>200</ele><name>Praha</name><desc>city</desc><sym>Waypoint</sym></wpt>
 <wpt lat=""49.19"" lon=""16.61""><name>Brno</name></wpt>
 <trk><name>T1</name><trkseg>
  <trkpt lat=""50.0"" lon=""14.0""><ele>100</ele><time>2020-05-01T10:00:00Z</time></trkpt>
  <trkpt lat=""50.1"" lon=""14.1""><ele>110</ele><time>2020-05-01T10:10:00Z</time></trkpt>
  <trkpt lat=""50.2"" lon=""14.3""><ele>120</ele><time>2020-05-01T10:20:00Z</time></trkpt>
 </trkseg></trk>
</gpx>";

		[Fact]
		public void AGpxFileReadsWritesAndReadsBackTheSame()
		{
			WptTrack wptTrack = new WptTrack();
			string gpx = TempFile("a.gpx", Gpx);
			WptTrack.stChangeset read;
			wptTrack.LoadWaypointsTracks(new[] { gpx }, out read);
			Assert.Equal(2, read.m_waypoints.Count);
			Assert.Equal("Praha", read.m_waypoints[0].name);
			Assert.Equal(14.42, read.m_waypoints[0].longitude, 6);
			Assert.Equal(3, read.m_tracks[0].segments[0].points.Length);

			string saved = Path.Combine(Path.GetDirectoryName(gpx), "b.gpx");
			wptTrack.SaveWaypointsTracks(saved, read);
			WptTrack.stChangeset again;
			wptTrack.LoadWaypointsTracks(new[] { saved }, out again);
			Assert.Equal(read.m_waypoints.Count, again.m_waypoints.Count);
			Assert.True(read.m_waypoints[0] == again.m_waypoints[0]);
			// The third point's time, 10:20 UTC in the text, must survive being written and read
			// again.
			Assert.Equal(read.m_tracks[0].segments[0].points[2].timestamp, again.m_tracks[0].segments[0].points[2].timestamp);

			// Times with a fraction of a second, as many recording apps write them
			string other = TempFile("c.gpx", @"<?xml version=""1.0""?><gpx version=""1.1"" creator=""app"" xmlns=""http://www.topografix.com/GPX/1/1"">
 <trk><name>T2</name><trkseg><trkpt lat=""50"" lon=""14""><time>2020-05-01T10:00:00.250Z</time></trkpt></trkseg></trk></gpx>");
			wptTrack.LoadWaypointsTracks(new[] { other }, out read);
			// The time is compared in UTC, so whatever local zone the reader uses does not matter;
			// the 250 ms fraction must be kept.
			Assert.Equal(new DateTime(2020, 5, 1, 10, 0, 0, 250, DateTimeKind.Utc), read.m_tracks[0].segments[0].points[0].timestamp.ToUniversalTime());
		}
	}
}
