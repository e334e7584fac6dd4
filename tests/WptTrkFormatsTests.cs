/*
 * Checks the other waypoint and track formats: a round trip of the shared GPX data through each
 * format WptTrack can save, and direct reads of a geocaching LOC file, IGC flight logs, a streamed
 * KMZ and an NMEA log, plus a text file the loader must leave alone. Coordinates are compared
 * rounded to five decimals, as formats may store fewer digits.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace TerraIncognita.Tests
{
	public class WptTrkFormatsTests
	{
		static WptTrack.stChangeset Load(string file)
		{
			WptTrack.stChangeset read;
			new WptTrack().LoadWaypointsTracks(new[] { file }, out read);
			return read;
		}

		/// <summary>
		/// The flags give what each format is expected to keep: .wpt only waypoints, .plt only
		/// tracks with their times, KML and KMZ both but no times, GPX all three.
		/// </summary>
		[Theory]
		[InlineData(".gpx", true, true, true)]
		[InlineData(".kml", true, true, false)]
		[InlineData(".kmz", true, true, false)]
		[InlineData(".wpt", true, false, false)]
		[InlineData(".plt", false, true, true)]
		public void WhatIsSavedReadsBackTheSame(string extension, bool waypoints, bool tracks, bool times)
		{
			WptTrack.stChangeset original = Load(WptTrackTests.TempFile("a.gpx", WptTrackTests.Gpx));
			string saved = Path.Combine(Path.GetTempPath(), "ti-fmt-" + Guid.NewGuid().ToString("N") + extension);
			new WptTrack().SaveWaypointsTracks(saved, original);
			WptTrack.stChangeset again = Load(saved);
			Assert.NotNull(again);
			if (waypoints)
			{
				Assert.Equal(original.m_waypoints.Select(w => w.name), again.m_waypoints.Select(w => w.name));
				Assert.Equal(original.m_waypoints.Select(w => Math.Round(w.latitude, 5)), again.m_waypoints.Select(w => Math.Round(w.latitude, 5)));
				Assert.Equal(original.m_waypoints.Select(w => Math.Round(w.longitude, 5)), again.m_waypoints.Select(w => Math.Round(w.longitude, 5)));
			}
			if (tracks)
			{
				// Segments are flattened, so the points compare one by one however a format splits
				// them into segments.
				TrackPoint[] a = original.m_tracks[0].segments.SelectMany(s => s.points).ToArray();
				TrackPoint[] b = again.m_tracks[0].segments.SelectMany(s => s.points).ToArray();
				Assert.Equal(a.Select(p => Math.Round(p.latitude, 5)), b.Select(p => Math.Round(p.latitude, 5)));
				Assert.Equal(a.Select(p => Math.Round(p.longitude, 5)), b.Select(p => Math.Round(p.longitude, 5)));
				// A KML line holds no times.
				if (times)
					Assert.Equal(a.Select(p => p.timestamp), b.Select(p => p.timestamp));
			}
		}
	
		[Fact]
		public void AGeocachingLocFileGivesItsWaypoints()
		{
			WptTrack.stChangeset read = Load(WptTrackTests.TempFile("caches.loc", @"<?xml version=""1.0""?>
<loc version=""1.0""><waypoint><name id=""GC1234""><![CDATA[Hidden box]]></name><coord lat=""50.1"" lon=""14.5""/><type>Geocache</type></waypoint></loc>"));
			// The name element's id gives the waypoint name and its CDATA text the description.
			Waypoint cache = read.m_waypoints.Single();
			Assert.Equal("GC1234", cache.name);
			Assert.Equal("Hidden box", cache.description);
			Assert.Equal(14.5, cache.longitude);
		}

		[Fact]
		public void AGlidingIgcFileGivesItsFlightAndTurnPoints()
		{
			// In each B record 100000 is 10:00:00 UTC, 5005000N is 50 degrees 05.000 minutes,
			// 50.0833, and 01426000E is 14 degrees 26.000 minutes, 14.4333; after the A come the
			// pressure altitude and then the GPS altitude, and 210, the second point's pressure
			// value, is expected. HFDTE010520 gives 1 May 2020, the competition id the track name,
			// and the C record the waypoint.
			WptTrack.stChangeset read = Load(WptTrackTests.TempFile("flight.igc",
				"HFDTE010520\r\nHFCIDCOMPETITIONID:XY\r\n" +
				"B1000005005000N01425000EA0020000250\r\nB1001005006000N01426000EA0021000260\r\n" +
				"C5005000N01425000ETAKEOFF\r\n"));
			Track flight = read.m_tracks.Single();
			Assert.Equal("XY", flight.name);
			Assert.Equal(2, flight.segments[0].points.Length);
			Assert.Equal(50.0833, flight.segments[0].points[0].latitude, 4);
			Assert.Equal(14.4333, flight.segments[0].points[1].longitude, 4);
			Assert.Equal(210, flight.segments[0].points[1].elevation);
			Assert.Equal("TAKEOFF", read.m_waypoints.Single().name);

			// The newer date record, with a label and the flight's number
			read = Load(WptTrackTests.TempFile("flight2.igc", "HFDTEDATE:010520,01\r\n" +
				"B1000005005000N01425000EA0020000250\r\nB1001005006000N01426000EA0021000260\r\n"));
			// The second record's 10:01:00 on that date must come out in UTC from the HFDTEDATE
			// form too.
			Assert.Equal(new DateTime(2020, 5, 1, 10, 1, 0, DateTimeKind.Utc), read.m_tracks.Single().segments[0].points[1].timestamp.ToUniversalTime());
		}

		[Fact]
		public void AKmzWhoseSizesFollowItsDataIsRead()
		{
			byte[] doc = System.Text.Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><kml xmlns=\"http://www.opengis.net/kml/2.2\"><Document>" +
				"<Placemark><name>Peak</name><Point><coordinates>14.5,50.1,300</coordinates></Point></Placemark></Document></kml>");
			string kmz = Path.Combine(Path.GetDirectoryName(WptTrackTests.TempFile("x", "")), "streamed.kmz");
			// Zipped through a stream that cannot seek back (a hash passing the bytes on), as a
			// zip written on the fly is: each entry's sizes come after its data.
			using (ICSharpCode.SharpZipLib.Zip.ZipOutputStream zip = new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(
				new System.Security.Cryptography.CryptoStream(File.Create(kmz), System.Security.Cryptography.MD5.Create(), System.Security.Cryptography.CryptoStreamMode.Write)))
			{
				zip.PutNextEntry(new ICSharpCode.SharpZipLib.Zip.ZipEntry("doc.kml"));
				zip.Write(doc, 0, doc.Length);
			}
			Assert.Equal("Peak", Load(kmz).m_waypoints.Single().name);
		}

		/// <summary>
		/// The NMEA checksum: the XOR of every character between $ and *, written as two upper-case
		/// hex digits and followed by CR LF.
		/// </summary>
		static string Nmea(string sentence)
		{
			int sum = 0;
			foreach (char c in sentence)
				sum ^= c;
			return "$" + sentence + "*" + sum.ToString("X2") + "\r\n";
		}

		[Fact]
		public void AnNmeaLogGivesItsTrackAndSkipsBadChecksums()
		{
			// Latitudes 5005.0000 and 5005.0600 are 50.0833 and 50.0843 degrees, inside the
			// checked range; the 5105.0000 line, with a fixed *00 instead of one from Nmea, would
			// give 51.0833, so the range check shows it was dropped.
			WptTrack.stChangeset read = Load(WptTrackTests.TempFile("log.nmea",
				Nmea("GPGGA,100000.000,5005.0000,N,01425.0000,E,1,08,1.0,250.0,M,45.0,M,,") +
				Nmea("GPRMC,100000.000,A,5005.0000,N,01425.0000,E,0.0,0.0,010520,,,A") +
				"$GPRMC,100005.000,A,5105.0000,N,01425.0000,E,0.0,0.0,010520,,,A*00\r\n" +
				Nmea("GPGGA,100010.000,5005.0600,N,01425.0600,E,1,08,1.0,251.0,M,45.0,M,,") +
				Nmea("GPRMC,100010.000,A,5005.0600,N,01425.0600,E,0.0,0.0,010520,,,A")));
			TrackPoint[] points = read.m_tracks.Single().segments.SelectMany(s => s.points).ToArray();
			Assert.NotEmpty(points);
			Assert.All(points, p => Assert.InRange(p.latitude, 50.08, 50.085));
			Assert.Equal(50.0843, points.Last().latitude, 4);
		}

		[Fact]
		public void AFileInNoKnownFormatChangesNothing()
		{
			// The counts are taken before and after the load and must not change.
			int waypoints = App.Run(() => MainClass.WptTrack.WaypointCount);
			int tracks = App.Run(() => MainClass.WptTrack.TrackCount);
			// File ▸ Load waypoints, tracks, routes (and a drop on the window) with that file
			App.Run(() => FormMainUI.LoadWaypointsTracks(new[] { WptTrackTests.TempFile("notes.txt", "nothing") }));
			Assert.Equal(waypoints, App.Run(() => MainClass.WptTrack.WaypointCount));
			Assert.Equal(tracks, App.Run(() => MainClass.WptTrack.TrackCount));
		}
	}
}
