/*
 * Runs the legacy serial protocol plug-in through the main window's Device menu, against a
 * Receiver opened on a serial path and preloaded with one waypoint and one track. The constructor
 * activates the plug-in, if it is not active yet, by clicking its entry after the drop-down
 * handler has refilled the menu. It then waits up to 30000 for the menu caption to carry the
 * receiver's product name. Tests click items through Click, which polls until the item is there
 * and enabled. Dispose waits for a running transfer to end before closing the receiver, and two
 * tests call the protocol class directly by reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using GarminDevice;
using Xunit;

namespace TerraIncognita.Tests
{
	/// <summary>
	/// The serial device plug-in as the Device menu drives it, against the receiver stand-in.
	/// </summary>
	public class GarminDeviceTests : IDisposable
	{
		/// <summary>
		/// Owned by the fixture and disposed in Dispose, or in the constructor when the receiver is
		/// not found; the unplugging test disposes it early and opens another Receiver on the same
		/// path.
		/// </summary>
		readonly Receiver m_receiver;
		readonly GarminOldDevice.Device m_device;

		public GarminDeviceTests()
		{
			m_receiver = new Receiver("/dev/ttyUSB7");
			m_receiver.Waypoints.Add(Receiver.Waypoint("HOME", "start here", 50.0833, 14.4167, 250));
			m_receiver.Tracks.Add(Receiver.Track("WALK", new double[,] { { 50.08, 14.42 }, { 50.09, 14.43 }, { 50.10, 14.45 } }, new DateTime(2020, 5, 1, 10, 0, 0, DateTimeKind.Utc)));
			FormMainUI form = App.Form;
			// Single throws unless exactly one plug-in of this type is registered.
			m_device = Devices.Plugins.OfType<GarminOldDevice.Device>().Single();
			// The plug-in can still be active from an earlier test in the same process, so the
			// menu entry is only clicked when it is not.
			if (!m_device.IsActive)
			{
				// Device ▸ Garmin legacy serial protocol: the ports are scanned.
				ToolStripMenuItem menu = App.Field<ToolStripMenuItem>("MnuDevice");
				App.Run(delegate()
				{
					App.Call("MnuDevice_DropDownOpening", menu, EventArgs.Empty);
					foreach (ToolStripItem item in menu.DropDownItems)
					{
						// The entry is matched by its Tag, which holds the plug-in object, not by
						// its text.
						if (item.Tag == m_device)
							item.PerformClick();
					}
				});
			}
			// Both conditions must hold: an active plug-in alone is not enough until the menu
			// caption has changed to "Garmin " plus the product name.
			if (!App.WaitFor(() => m_device.IsActive && App.Field<ToolStripMenuItem>("MnuDevice").Text == "Garmin " + Receiver.ProductName, 30000))
			{
				// xUnit does not call Dispose when the constructor throws, so the receiver is
				// closed here before failing.
				m_receiver.Dispose();
				Assert.Fail("the receiver was not found");
			}
		}

		/// <summary>
		/// The receiver goes when the transfer in progress has ended.
		/// </summary>
		public void Dispose()
		{
			// The || short-circuits, so MenuItem is only asked while the device is active; an
			// inactive device may have no "Turn off" item, and MenuItem would return null. The
			// wait's result is ignored, so the receiver is closed even if the wait runs out.
			App.WaitFor(() => !m_device.IsActive || MenuItem("Turn off").Enabled);
			m_receiver.Dispose();
		}

		/// <summary>
		/// Calls the drop-down handler first so the items reflect the current state, then returns
		/// the first item whose text matches exactly, or null.
		/// </summary>
		ToolStripItem MenuItem(string item)
		{
			ToolStripMenuItem menu = App.Field<ToolStripMenuItem>("MnuDevice");
			App.Call("MnuDevice_DropDownOpening", menu, EventArgs.Empty);
			foreach (ToolStripItem entry in menu.DropDownItems)
			{
				if (entry.Text == item)
					return entry;
			}
			return null;
		}

		/// <summary>
		/// An item of the Device menu, which shows the active device's own menu; while a
		/// transfer runs its items are disabled, and the click waits for them.
		/// </summary>
		void Click(string item)
		{
			// The lookup and the click both sit inside the polled delegate, so each poll rebuilds
			// the menu and the click happens once, on the first poll that finds the item enabled.
			Assert.True(App.WaitFor(delegate()
			{
				ToolStripItem entry = MenuItem(item);
				if (entry == null || !entry.Enabled)
					return false;
				entry.PerformClick();
				return true;
			}), item + " stays disabled");
		}

		[Fact]
		public void TheReceiverIsFoundUnderItsName()
		{
			Assert.Equal("Garmin " + Receiver.ProductName, m_device.Name);
			Assert.Equal("Garmin " + Receiver.ProductName, App.Field<ToolStripMenuItem>("MnuDevice").Text);
		}

		[Fact]
		public void ImportedWaypointsComeWithNameAndPosition()
		{
			Click("Import Waypoints");
			// The import finishes in the background, so the list is checked for null before it is
			// searched.
			Assert.True(App.WaitFor(() => MainClass.WptTrack.Waypoints != null && MainClass.WptTrack.Waypoints.Exists(w => w.name == "HOME")));
			Waypoint home = MainClass.WptTrack.Waypoints.Find(w => w.name == "HOME");
			Assert.Equal(50.0833, home.latitude, 4);
			Assert.Equal(14.4167, home.longitude, 4);
			Assert.Equal("start here", home.description);
		}

		[Fact]
		public void ImportedTracksKeepTheirPointsInOrder()
		{
			Click("Import Tracks");
			Assert.True(App.WaitFor(() => MainClass.WptTrack.Tracks != null && MainClass.WptTrack.Tracks.Exists(t => t.name == "WALK")));
			Track walk = MainClass.WptTrack.Tracks.Find(t => t.name == "WALK");
			TrackPoint[] points = walk.segments.SelectMany(s => s.points).ToArray();
			// Flattening the segments in order keeps the point order across segments; latitudes
			// are rounded to 4 places before comparing.
			Assert.Equal(new[] { 50.08, 50.09, 50.10 }, points.Select(p => Math.Round(p.latitude, 4)));
			// DateTime equality compares ticks only, so the unspecified kind of the expected value
			// does not matter.
			Assert.Equal(new DateTime(2020, 5, 1, 10, 2, 0), points[2].timestamp);
		}

		[Fact]
		public void AReceiverUnpluggedDuringATransferIsReachedAgainWhenBack()
		{
			// A long track, so the receiver goes while its points come at high speed.
			double[,] points = new double[20000, 2];
			// Latitude rises by 1e-5 a point, so point 10000 lies at 50.1 and the last at
			// 50.19999, all at longitude 14.
			for (int i = 0; i < 20000; i++)
			{
				points[i, 0] = 50 + i * 1e-5;
				points[i, 1] = 14;
			}
			m_receiver.Tracks.Add(Receiver.Track("LONG", points, new DateTime(2020, 5, 1, 10, 0, 0, DateTimeKind.Utc)));
			Click("Import Tracks");
			// The pause lets the import start before the receiver is disposed in the middle of the
			// transfer.
			System.Threading.Thread.Sleep(300);
			m_receiver.Dispose();
			// A new Receiver on the same path with another track: the import reaching it and "Turn
			// off" becoming enabled again show that the plug-in recovered from the broken
			// transfer.
			using (Receiver back = new Receiver("/dev/ttyUSB7"))
			{
				back.Tracks.Add(Receiver.Track("BACK", new double[,] { { 49.5, 15.5 }, { 49.6, 15.6 } }, new DateTime(2020, 5, 2, 10, 0, 0, DateTimeKind.Utc)));
				Click("Import Tracks");
				Assert.True(App.WaitFor(() => MainClass.WptTrack.Tracks != null && MainClass.WptTrack.Tracks.Exists(t => t.name == "BACK")));
				Assert.True(App.WaitFor(() => MenuItem("Turn off").Enabled));
			}
		}

		/// <summary>
		/// Looked up by name in the plug-in's assembly; GetType returns null if no such type exists
		/// there.
		/// </summary>
		static readonly Type s_protocol = typeof(GarminOldDevice.Device).Assembly.GetType("GarminOldDevice.GarminSerialProtocol");

		[Fact]
		public void APortThatCouldNotBeOpenedIsTriedAgain()
		{
			// A fresh protocol object for a path on which no Receiver is open yet.
			object garmin = Activator.CreateInstance(s_protocol, "/dev/ttyUSB6");
			// PresenceCheck writes the product name back into name[0] through Invoke.
			object[] name = { null };
			// The same object first fails and then succeeds once a Receiver is opened on its path,
			// so a failed open is not kept.
			Assert.False((bool)s_protocol.GetMethod("PresenceCheck").Invoke(garmin, name));
			using (new Receiver("/dev/ttyUSB6"))
				Assert.True((bool)s_protocol.GetMethod("PresenceCheck").Invoke(garmin, name));
			Assert.Equal(Receiver.ProductName, name[0]);
		}

		[Fact]
		public void AWaypointColourComesWithoutItsDisplayFlags()
		{
			object garmin = Activator.CreateInstance(s_protocol, "/dev/ttyUSB6");
			System.Reflection.BindingFlags own = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
			// Sets a non-public instance field to 110 so that DecodeWaypoint reads the record in
			// that layout.
			s_protocol.GetField("WaypointDataProtocol", own).SetValue(garmin, 110);
			// D110: type, class, colour byte (display flags 0x20 over red 9), attributes ... ident
			byte[] record = new byte[70];
			record[2] = 0x29;
			Encoding.ASCII.GetBytes("RED").CopyTo(record, 62);
			// args[0] receives the decoded waypoint from DecodeWaypoint.
			object[] args = { null, record };
			Assert.True((bool)s_protocol.GetMethod("DecodeWaypoint", own).Invoke(garmin, args));
			Assert.Equal(System.Drawing.Color.Red, args[0].GetType().GetField("color").GetValue(args[0]));
			// the default colour, 0x1F
			record[2] = 0x1F;
			// Only checks that the default colour value decodes; its colour is not asserted.
			Assert.True((bool)s_protocol.GetMethod("DecodeWaypoint", own).Invoke(garmin, args));
		}

		[Fact]
		public void ExportedWaypointsAreKeptAndComeBack()
		{
			// The random 4-hex suffix tells this waypoint apart from others left in the program's
			// shared waypoint list.
			Waypoint sent = new Waypoint(new EarthPosition(48.2, 16.37)) { name = "SENT" + Guid.NewGuid().ToString("N").Substring(0, 4), description = "by test", visible = true };
			FormMainUI.LoadWaypoints(new List<Waypoint> { sent });
			Click("Export Waypoints");
			Assert.True(App.WaitFor(() => m_receiver.Waypoints.Exists(w => Receiver.Ident(w) == sent.name)));
			// Removing the local copy means the following check can only pass through the imported
			// waypoint.
			MainClass.WptTrack.Waypoints.Remove(sent);
			Click("Import Waypoints");
			Assert.True(App.WaitFor(() => MainClass.WptTrack.Waypoints.Exists(w => w.name == sent.name)));
			Assert.Equal(16.37, MainClass.WptTrack.Waypoints.Find(w => w.name == sent.name).longitude, 4);
		}

		[Fact]
		public void ExportedTracksAreKeptAndComeBack()
		{
			string name = "T" + Guid.NewGuid().ToString("N").Substring(0, 6);
			Track track = new Track { name = name, visible = true };
			track.segments = new[] { new TrackSegment(new[] { new TrackPoint(new EarthPosition(47.0, 8.0)), new TrackPoint(new EarthPosition(47.1, 8.1)) }) };
			FormMainUI.LoadTracks(new List<Track> { track });
			Click("Export Tracks");
			// The name is read from the bytes of each track's first record, from index 2 up to the
			// one before the last, e.g. 7 bytes of a 10-byte record; on failure the message lists
			// every name found.
			Assert.True(App.WaitFor(() => m_receiver.Tracks.Exists(t => Encoding.ASCII.GetString(t[0], 2, t[0].Length - 3) == name)),
				string.Join(",", m_receiver.Tracks.Select(t => Encoding.ASCII.GetString(t[0], 2, t[0].Length - 3))));
			Click("Import Tracks");
			// Two tracks with this name: the one exported stays in the program, and the import
			// adds its copy.
			Assert.True(App.WaitFor(() => MainClass.WptTrack.Tracks.Count(t => t.name == name) == 2));
			// Last picks the imported copy, whose first segment must hold both exported points.
			Assert.Equal(2, MainClass.WptTrack.Tracks.Last(t => t.name == name).segments[0].points.Length);
		}

		[Fact]
		public void TurningOffEndsTheLink()
		{
			// After this the device is inactive, so Dispose no longer asks for the menu item.
			Click("Turn off");
			Assert.True(App.WaitFor(() => m_receiver.PoweredOff));
			Assert.False(m_device.IsActive);
			Assert.True(App.WaitFor(() => App.Field<ToolStripMenuItem>("MnuDevice").Text == "Device"));
		}
	}
}
