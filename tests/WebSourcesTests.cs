/*
 * Runs the web map sources and the window's map commands end to end against a local tile proxy.
 * The static field starts that proxy once, on a free port, with the certificates made by
 * certificate.sh. Each test calls UseProxyAndNewCache, which points the program's proxy setting at
 * it and gives CachedFiles a fresh empty folder, so cache checks see only that test's tiles.
 * WaitForTile hides whether a tile is handed back at once or later through a callback. Tests that
 * drive the window go through App's Run, Call, WaitFor and RunAnswering helpers.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GMapsApiMaps;
using Xunit;

namespace TerraIncognita.Tests
{
	/// <summary>
	/// The web map sources against the tile stand-in, reached through the proxy setting as the
	/// program does.
	/// </summary>
	public class WebSourcesTests
	{
		/// <summary>
		/// Port 0 lets the system pick a free port; the port actually bound is read back from the
		/// listener's endpoint and used by every proxy setting below.
		/// </summary>
		internal static readonly int ProxyPort = ((IPEndPoint)TileProxy.Program.Start(0, Certificates()).LocalEndpoint).Port;

		/// <summary>
		/// The stand-in's https certificates, made and trusted as the README says (once: what is
		/// there is kept).
		/// </summary>
		static string Certificates()
		{
			// The folder path is the same on every run, so the script may be handed a folder it
			// already filled.
			string folder = Path.Combine(Path.GetTempPath(), "ti-certificates");
			string script = Path.Combine(Path.GetDirectoryName(typeof(WebSourcesTests).Assembly.Location), "certificate.sh");
			// WaitForExit blocks until the script ends, so the certificates exist before the proxy
			// is started with this folder.
			System.Diagnostics.Process.Start("sh", script + " " + folder).WaitForExit();
			return folder;
		}

		internal static string UseProxyAndNewCache()
		{
			// As the settings tests show, assigned entries merge into the defaults, so only the
			// proxy entry changes.
			MainClass.Instance.Settings = new System.Collections.Generic.Dictionary<string, object> { { "Proxy_server", "127.0.0.1:" + ProxyPort } };
			// A new GUID in the name keeps each call's cache apart from every earlier one.
			string cache = Path.Combine(Path.GetTempPath(), "ti-cache-" + Guid.NewGuid().ToString("N"));
			CachedFiles.PathRoot = cache;
			return cache;
		}

		internal static Bitmap WaitForTile(IMapSourcePlugin source, int x, int y, int level)
		{
			Bitmap arrived = null;
			ManualResetEvent done = new ManualResetEvent(false);
			// GetTileBitmap either returns a bitmap right away or returns null, and then the
			// delegate is expected to bring the tile later and set the event.
			Bitmap now = source.GetTileBitmap(x, y, level, delegate(int tx, int ty, int tl, Bitmap bmp) { arrived = bmp; done.Set(); });
			if (now != null)
				return now;
			// Twenty seconds at most; a callback that delivers a null bitmap still ends the wait,
			// and null is returned.
			Assert.True(done.WaitOne(20000), "no tile came back");
			return arrived;
		}

		[Fact]
		public void ATileIsDownloadedThroughTheProxyAndThenComesFromTheCache()
		{
			string cache = UseProxyAndNewCache();
			MapSourceOpenStreetMapStandard osm = new MapSourceOpenStreetMapStandard();
			Assert.True(osm.Start());
			Bitmap tile = WaitForTile(osm, 3, 5, 4);
			Assert.NotNull(tile);
			Assert.Equal(256, tile.Width);
			// Cached tiles are laid out as map folder, style folder, level, then x_y.png: tile 3,
			// 5 at level 4 lands in 4/3_5.png.
			string cached = Path.Combine(cache, "openstreetmap", "mapnik", "4", "3_5.png");
			Assert.True(File.Exists(cached));

			// Offline, the tile still comes, from the cache, at once.
			Network.Offline = true;
			try
			{
				Assert.NotNull(osm.GetTileBitmap(3, 5, 4, null));
				// Tile 3, 6 was never fetched, so while offline the call gives null instead of a
				// tile.
				Assert.Null(osm.GetTileBitmap(3, 6, 4, null));
			}
			finally
			{
				// Offline is a static switch; resetting it in finally keeps a failing assert from
				// leaving later tests offline.
				Network.Offline = false;
			}
		}

		[Fact]
		public void ADownloadThatBreaksOffIsTriedAgainAndAFormIsPosted()
		{
			FormMainUI form = App.Form;
			UseProxyAndNewCache();
			// A server of the test's own on this machine, which the proxy setting leaves out
			TcpListener server = new TcpListener(IPAddress.Loopback, 0);
			server.Start();
			string site = "http://127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port + "/";
			int requests = 0;
			string posted = null;
			// Answers one connection at a time: it reads the request line and headers, takes the
			// body length from Content-Length, and returns the bytes 1, 2, 3 as a PNG, or for a
			// POST reads the body into posted and answers "thanks".
			new Thread(delegate()
			{
				while (true)
				{
					TcpClient call;
					// Stopping the listener in the finally below makes AcceptTcpClient throw,
					// which ends this thread.
					try { call = server.AcceptTcpClient(); } catch (Exception) { return; }
					using (NetworkStream stream = call.GetStream())
					{
						StreamReader reader = new StreamReader(stream, System.Text.Encoding.ASCII);
						string request = reader.ReadLine(), header;
						int length = 0;
						while (!string.IsNullOrEmpty(header = reader.ReadLine()))
							if (header.StartsWith("Content-Length:"))
								length = int.Parse(header.Substring(15).Trim());
						byte[] answer = { 1, 2, 3 };
						string type = "image/png";
						if (request.StartsWith("POST"))
						{
							char[] body = new char[length];
							reader.ReadBlock(body, 0, length);
							posted = new string(body);
							answer = System.Text.Encoding.ASCII.GetBytes("thanks");
							type = "text/html";
						}
						// The first try breaks off without an answer.
						else if (++requests == 1)
							continue;
						// Reached for POSTs and for every GET after the first; for the first GET,
						// continue still leaves the using block, so the stream is disposed and the
						// connection closes with nothing sent.
						byte[] head = System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: " + type + "\r\nContent-Length: " + answer.Length + "\r\nConnection: close\r\n\r\n");
						stream.Write(head, 0, head.Length);
						stream.Write(answer, 0, answer.Length);
					}
				}
			}) { IsBackground = true }.Start();
			try
			{
				// The download must be tried again after the broken-off first connection; requests
				// being 2 shows exactly one retry.
				Assert.Equal(new byte[] { 1, 2, 3 }, Network.Download(site + "tile.png"));
				Assert.Equal(2, requests);
				string reply = null;
				// Any MessageBoxForm that opens during the post is closed with Cancel, and the
				// reply and posted body are still expected below.
				App.RunAnswering("MessageBoxForm", delegate(System.Windows.Forms.Form box) { box.DialogResult = System.Windows.Forms.DialogResult.Cancel; },
					() => reply = Network.UploadPostHtml(site + "form", "name=value", null));
				Assert.Equal("thanks", reply);
				Assert.Equal("name=value", posted);
			}
			finally
			{
				server.Stop();
			}
		}

		[Fact]
		public void ACacheFolderOfMoreThanTenThousandTilesIsSplitThoughATileIsGone()
		{
			FormMainUI form = App.Form;
			string folder = Path.Combine(UseProxyAndNewCache(), "big");
			Directory.CreateDirectory(folder);
			// One file beyond ten thousand, each a single byte.
			string[] files = new string[10001];
			for (int i = 0; i < files.Length; i++)
			{
				files[i] = Path.Combine(folder, i + ".png");
				File.WriteAllBytes(files[i], new byte[1]);
			}
			// One of them is taken away after the folder was listed.
			File.Delete(files[5000]);
			// Move10kFiles is not public, so it is built and started through reflection, with the
			// path list as the constructor's only argument; Start runs on the test's own thread.
			Type move = typeof(CachedFiles).GetNestedType("Move10kFiles", System.Reflection.BindingFlags.NonPublic);
			object mover = Activator.CreateInstance(move, new object[] { files });
			move.GetMethod("Start", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(mover, null);
			// Of the 10000 files left, 9999 are expected in subfolder 00000001, and the static
			// IsWorking must be false again, so the missing file neither stops the move nor leaves
			// the mover marked busy.
			Assert.Equal(9999, Directory.GetFiles(Path.Combine(folder, "00000001")).Length);
			Assert.False((bool)move.GetField("IsWorking").GetValue(null));
		}

		[Fact]
		public void AMissingTileIsBuiltFromTheFourCachedTilesOfTheNextLevel()
		{
			UseProxyAndNewCache();
			GoogleMaps.MapSourceSatellite satellite = new GoogleMaps.MapSourceSatellite();
			// Online, through the stand-in: its https start page first
			Assert.True(satellite.Start());
			// i from 0 to 3 gives tiles 2,4, 3,4, 2,5 and 3,5 at level 5, the four children of
			// tile 1, 2 at level 4, since halving each x and y gives 1 and 2.
			for (int i = 0; i < 4; i++)
				Assert.NotNull(WaitForTile(satellite, 2 + i % 2, 4 + i / 2, 5));
			Network.Offline = true;
			try
			{
				// That parent was never downloaded and the network is off, so a 256-pixel tile
				// here can only have been built from the four cached children.
				Bitmap parent = satellite.GetTileBitmap(1, 2, 4, null);
				Assert.NotNull(parent);
				Assert.Equal(256, parent.Width);
			}
			finally
			{
				Network.Offline = false;
			}

			// A street map whose area override did not parse still gets its tiles, from its hosts.
			GoogleMaps.MapSourceStreet street = new GoogleMaps.MapSourceStreet();
			Assert.True(street.Start());
			// m_overrides is a non-public static of MapSourceSatellite; a one-element array of
			// default values stands for an override that failed to parse, and null is put back in
			// finally.
			System.Reflection.FieldInfo overrides = typeof(GoogleMaps.MapSourceSatellite).GetField("m_overrides", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
			overrides.SetValue(null, Array.CreateInstance(overrides.FieldType.GetElementType(), 1));
			try
			{
				Assert.NotNull(WaitForTile(street, 2, 4, 5));
			}
			finally
			{
				overrides.SetValue(null, null);
			}
		}

		[Fact]
		public void APastedMapsGoogleLinkShowsItsMapThere()
		{
			FormMainUI form = App.Form;
			UseProxyAndNewCache();
			// Go to ▸ Paste maps.google link, with the link on the clipboard
			App.Run(() => System.Windows.Forms.Clipboard.SetText("http://maps.google.com/maps?f=q&ll=50.08,14.42&z=12&t=k"));
			App.Call("mnuGotoGurl_Click", null, EventArgs.Empty);
			// The link's t=k is expected to choose the satellite map and its ll the centre,
			// compared to two decimals.
			Assert.Equal("Google satellite map", MainClass.Instance.MapSource.Name);
			EarthPosition centre = App.Run(() => MainClass.Instance.PositionCenter);
			Assert.Equal(50.08, centre.latitude, 2);
			Assert.Equal(14.42, centre.longitude, 2);
		}

		[Fact]
		public void EachLayerOfAUserDefinedFileBecomesASource()
		{
			string dir = Path.Combine(Path.GetTempPath(), "ti-ud-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(dir, "UserDefined"));
			File.WriteAllText(Path.Combine(dir, "UserDefined", "mine.xml"), @"<group name=""My maps"">
 <layer><name>Roads</name><tile width=""256"" height=""256""/>
  <zoomlevels><level id=""1"">1</level><level id=""2"" left=""1"" right=""4"">2</level></zoomlevels>
  <calibration><tiles level=""1"" horizontal=""2"" vertical=""2""/><tiles level=""2"" horizontal=""4"" vertical=""4""/></calibration>
  <url>http://tiles.example.org/%level/%x/%y.png</url></layer>
 <layer base=""Roads""><name>Labels</name><tile width=""256"" height=""256""/>
  <zoomlevels><level id=""1"">1</level></zoomlevels>
  <calibration><tiles level=""1"" horizontal=""2"" vertical=""2""/></calibration>
  <url>http://labels.example.org/%level/%x/%y.png</url></layer>
</group>");
			// The dll path lies in the temporary folder whose UserDefined subfolder holds
			// mine.xml; each layer should come out as a UserDefined source named after its name
			// element and grouped under the group's name.
			Assert.True(MapSource.Assign(typeof(UserDefined), Path.Combine(dir, "GMapsApiMaps.dll")));
			IMapSourcePlugin roads = MapSource.WebPlugins.Find(p => p is UserDefined && p.Name == "Roads" && p.Group == "My maps");
			IMapSourcePlugin labels = MapSource.WebPlugins.Find(p => p is UserDefined && p.Name == "Labels");
			Assert.NotNull(roads);
			// The Labels layer's base attribute makes it a layer over Roads.
			Assert.Equal(new[] { "Roads" }, labels.IsLayerOnMaps);
			// Two zoomlevels entries give two level names.
			Assert.Equal(2, roads.LevelNames.Length);
			// Round the globe at level 1; level 2 is cropped in width only, so it is no whole globe.
			int width, height;
			bool fullGlobe;
			roads.GetProjectionTilesCount(out width, out height, out fullGlobe);
			Assert.True(fullGlobe);
			// Setting CurrentLevel to 1 selects the second entry, level id 2, so levels are
			// counted from zero.
			roads.CurrentLevel = 1;
			roads.GetProjectionTilesCount(out width, out height, out fullGlobe);
			Assert.False(fullGlobe);

			UseProxyAndNewCache();
			roads.CurrentLevel = 1;
			// Tile 3, 2 lies inside the 4 by 4 grid that the calibration gives level 2, and it
			// comes through the proxy from the layer's url.
			Assert.NotNull(WaitForTile(roads, 3, 2, 1));
		}

		[Fact]
		public void TheShadedReliefIsOfferedOverTheHikingMap()
		{
			// The shading source names the hiking map among the maps it may be layered on.
			Assert.Contains(new MapSourceTuristautakHuMapedit().Name, new MapSourceTuristautakHuShading().IsLayerOnMaps);
		}

		[Fact]
		public void APastedDirectionsLinkBecomesAStraightTrack()
		{
			FormMainUI form = App.Form;
			UseProxyAndNewCache();
			// Waypoints,Tracks ▸ Paste maps.google track, with the link on the clipboard
			App.Run(() => System.Windows.Forms.Clipboard.SetText("http://maps.google.com/maps?saddr=50.08,14.42&daddr=49.19,16.61"));
			// saddr and daddr each give one point; the new track is the last in the shared list
			// and holds just those two, in order.
			App.Call("MnuTrkWptPasteGoogleTrack_Click", null, EventArgs.Empty);
			Track track = MainClass.WptTrack.Tracks.Last();
			TrackPoint[] points = track.segments[0].points;
			Assert.Equal(2, points.Length);
			Assert.Equal(50.08, points[0].latitude, 4);
			Assert.Equal(16.61, points[1].longitude, 4);
		}

		/// <summary>
		/// Map source ▸ OpenStreetMap ▸ Standard (Mapnik), at level 6 far from Prague.
		/// </summary>
		static void ShowOpenStreetMapAwayFromPrague()
		{
			IMapSourcePlugin osm = MapSource.WebPlugins.Find(p => p.Name == "Standard (Mapnik)");
			// MapSourceChanging must agree to the change before MapSourceChanged applies it.
			Assert.True((bool)App.Call("MapSourceChanging", osm));
			App.Call("MapSourceChanged", osm);
			// Level 6 at -30, -60 keeps the view's tiles away from tile 34, 21, which the saving
			// tests wait for.
			App.Run(() => MainClass.Instance.SetZoomLevel(6, new EarthPosition(-30, -60)));
		}

		[Fact]
		public void SavingASelectedAreaWithTheDummyFillsTheCacheAndClearingEmptiesIt()
		{
			FormMainUI form = App.Form;
			string cache = UseProxyAndNewCache();
			// A small area at level 6, away from the view (whose tiles the window fetches again
			// after clearing)
			ShowOpenStreetMapAwayFromPrague();
			App.Run(() => MainClass.Selection.SetSelectionRectangle(14.3, 50.15, 14.6, 50.0));
			// File ▸ Save map ▸ Dummy - without saving
			App.Run(() => MainClass.Instance.SaveMap(MapSave.Plugins[0], string.Empty));
			// 50.0 to 50.15N, 14.3 to 14.6E lie in the level 6 tile 34, 21
			string saved = Path.Combine(cache, "openstreetmap", "mapnik", "6", "34_21.png");
			// The area's tiles are fetched in the background, so the file is polled for up to 30
			// seconds.
			Assert.True(App.WaitFor(() => File.Exists(saved), 30000));
			// Map source ▸ Clear cache ▸ current map
			App.Call("MnuClearCacheCurrentMap_Click", null, EventArgs.Empty);
			// Clearing also finishes in the background, so its result is waited for too.
			Assert.True(App.WaitFor(() => !File.Exists(saved)));
		}
	
		/// <summary>
		/// Depth-first search of a menu tree for the first item whose Tag is a map source with the
		/// given name; items that are not menu items are skipped, and null means no match.
		/// </summary>
		static System.Windows.Forms.ToolStripMenuItem MapMenuItem(System.Windows.Forms.ToolStripItemCollection items, string name)
		{
			foreach (System.Windows.Forms.ToolStripItem item in items)
			{
				System.Windows.Forms.ToolStripMenuItem menu = item as System.Windows.Forms.ToolStripMenuItem;
				if (menu == null)
					continue;
				if (menu.Tag is IMapSourcePlugin && ((IMapSourcePlugin)menu.Tag).Name == name)
					return menu;
				System.Windows.Forms.ToolStripMenuItem inside = MapMenuItem(menu.DropDownItems, name);
				if (inside != null)
					return inside;
			}
			return null;
		}

		[Fact]
		public void AnOverlayIsDrawnOverItsBaseMap()
		{
			FormMainUI form = App.Form;
			string cache = UseProxyAndNewCache();
			System.Windows.Forms.ToolStripMenuItem menu = App.Field<System.Windows.Forms.ToolStripMenuItem>("MnuMapSource");
			// Map source ▸ www.turistautak.hu ▸ the hiking map, then its shaded relief
			App.Call("MapSourceMenuItem_Click", MapMenuItem(menu.DropDownItems, new MapSourceTuristautakHuMapedit().Name), EventArgs.Empty);
			App.Run(() => MainClass.Instance.SetZoomLevel(3, new EarthPosition(47.5, 19.0)));
			System.Windows.Forms.ToolStripMenuItem shading = MapMenuItem(menu.DropDownItems, new MapSourceTuristautakHuShading().Name);
			// The layer's menu item carries a "+ " prefix and toggles: this click checks it and
			// the one at the end unchecks it.
			Assert.StartsWith("+ ", shading.Text);
			App.Call("MapSourceMenuItem_Click", shading, EventArgs.Empty);
			Assert.True(shading.Checked);
			// Refresh makes the window draw and so request the view's tiles; a filled shading
			// folder shows the layer's tiles were fetched, not only the map's.
			App.Run(() => form.Refresh());
			// Both the map's and the layer's tiles are fetched for the view.
			Assert.True(App.WaitFor(() => Directory.Exists(Path.Combine(cache, "turistautak", "shading"))
				&& Directory.GetFiles(Path.Combine(cache, "turistautak", "shading"), "*", SearchOption.AllDirectories).Length > 0));
			App.Call("MapSourceMenuItem_Click", shading, EventArgs.Empty);
			Assert.False(shading.Checked);
		}
	
		[Fact]
		public void MapsAroundAWaypointAreSavedInTheFormatChosen()
		{
			FormMainUI form = App.Form;
			string cache = UseProxyAndNewCache();
			ShowOpenStreetMapAwayFromPrague();
			// The waypoint window's "save maps": the dialog, then the maps (the file name
			// asked in between is given here).
			IMapSavePlugin plugin = null;
			double perimeter = 0;
			// The first delegate fills the dialog once it opens, setting the perimeter to 500 and
			// closing with OK; the second opens it and records the plugin and perimeter it gives
			// back.
			App.RunAnswering("FormSaveMapWaypoint", delegate(System.Windows.Forms.Form dlg)
			{
				((System.Windows.Forms.NumericUpDown)dlg.Controls.Find("NumPerimeter", true)[0]).Value = 500;
				dlg.DialogResult = System.Windows.Forms.DialogResult.OK;
			}, delegate()
			{
				FormSaveMapWaypoint frm = new FormSaveMapWaypoint();
				if (frm.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				{
					plugin = frm.SelectedPlugin;
					perimeter = frm.Perimeter;
				}
			});
			// No plugin is picked in the dialog, so the first one is expected to be preselected.
			Assert.Same(MapSave.Plugins[0], plugin);
			Assert.Equal(500, perimeter);
			Waypoint home = new Waypoint(new EarthPosition(50.08, 14.42)) { name = "home" };
			// A 500 perimeter around Prague at level 6 must reach tile 34, 21, the same tile the
			// selected-area test waits for.
			App.Run(() => MainClass.Instance.SaveMaps(plugin, Path.Combine(cache, "maps.x"), new[] { home }, perimeter, false));
			Assert.True(App.WaitFor(() => File.Exists(Path.Combine(cache, "openstreetmap", "mapnik", "6", "34_21.png")), 30000));
		}
	}
}
