using System;
using System.Drawing;
using System.IO;
using System.Threading;
using Xunit;

namespace TerraIncognita.Tests
{
	public class MapFileTests
	{
		/// <summary>
		/// The mapping the program builds for a source at a level (MainClass.SetZoomLevel).
		/// </summary>
		static Mapping MappingOf(IMapSourcePlugin source)
		{
			int w, h;
			bool square;
			source.GetProjectionTilesCount(out w, out h, out square);
			Mapping mapping = new Mapping();
			mapping.SetMapParameters(w * source.TileSize.Width, h * source.TileSize.Height);
			Assert.True(mapping.InitializeProjection(source));
			return mapping;
		}

		static void AssertAt(Mapping mapping, int x, int y, double latitude, double longitude)
		{
			EarthPosition p = mapping.Pixel2Earth(x, y);
			Assert.Equal(latitude, p.latitude, 2);
			Assert.Equal(longitude, p.longitude, 2);
		}

		[Fact]
		public void AKapChartShowsItsColoursAtTheRightPlace()
		{
			string kap = MapFiles.Kap(MapFiles.NewFolder());
			BsbKapMaps.MapSource bsb = new BsbKapMaps.MapSource();
			Assert.True(bsb.IsMyFile(kap));
			Assert.True(App.Run(() => bsb.StartWithFile(kap)));
			Mapping mapping = MappingOf(bsb);
			AssertAt(mapping, 0, 0, 50.5, 14.0);
			AssertAt(mapping, 512, 300, 50.0, 15.0);
			Bitmap left = WebSourcesTests.WaitForTile(bsb, 0, 0, 0);
			Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), left.GetPixel(10, 10).ToArgb());
			Bitmap right = WebSourcesTests.WaitForTile(bsb, 1, 0, 0);
			Assert.Equal(Color.FromArgb(0, 0, 255).ToArgb(), right.GetPixel(10, 10).ToArgb());
			// Closed with tiles queued: none is read from the closed file or left for the next chart.
			for (int level = 1; level <= 100; level++)
				bsb.GetTileBitmap(0, 0, level, delegate { });
			bsb.GetTileBitmap(1, 0, 0, delegate { });
			bsb.Finish();
			Thread.Sleep(200);

			// Another chart, twice as wide, in the same reader: its own calibration and rows.
			string wide = MapFiles.Kap(MapFiles.NewFolder(), 1024, 300);
			Assert.True(App.Run(() => bsb.StartWithFile(wide)));
			Assert.Equal(2, bsb.ReferencePoints.Length);
			Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), WebSourcesTests.WaitForTile(bsb, 1, 0, 0).GetPixel(10, 10).ToArgb());
			bsb.Finish();
		}

		[Fact]
		public void AnOziExplorerMapShowsItsImageCalibrated()
		{
			string map = MapFiles.OziMap(MapFiles.NewFolder(), "valley.png");
			OziExplorerMaps.BitmapMapsSource ozi = new OziExplorerMaps.BitmapMapsSource();
			OziExplorerMaps.Ogf2MapsSource ogf2 = new OziExplorerMaps.Ogf2MapsSource();
			Assert.True(ozi.IsMyFile(map));
			Assert.False(ogf2.IsMyFile(map));
			Assert.NotNull(ozi.Settings);
			// Closed at once, before its blocks are built: the background loop leaves it, and
			// leaves no status text behind, as it would if it broke off.
			Assert.True(App.Run(() => ozi.StartWithFile(map)));
			ozi.Finish();
			Thread.Sleep(500);
			Assert.DoesNotContain("Preparing", App.Field<System.Windows.Forms.ToolStripStatusLabel>("StsTextBar").Text);
			Assert.True(App.Run(() => ozi.StartWithFile(map)));
			Assert.Equal(new[] { 1000f, 500f, 250f }, ozi.LevelResolutions);
			Mapping mapping = MappingOf(ozi);
			AssertAt(mapping, 600, 400, 48.0, 18.0);
			Assert.True(App.WaitFor(() => { try { ozi.GetTileBitmap(9, 9, 0, null); return true; } catch (NullReferenceException) { return false; } }));
			Bitmap tile = WebSourcesTests.WaitForTile(ozi, 0, 0, 2);
			Assert.Equal(Color.Lime.ToArgb(), tile.GetPixel(5, 5).ToArgb());

			// A large map closed while its blocks are built, another opened at once: the first
			// one's blocks, done last, are not the tiles of the second (its right half, yellow).
			string large = MapFiles.OziMap(MapFiles.NewFolder(), "large.png", 8000, 6000);
			// The test holds a pool thread of its own: the loops start at once, as in the program.
			int workers, ports;
			ThreadPool.GetMinThreads(out workers, out ports);
			ThreadPool.SetMinThreads(workers + 2, ports);
			Assert.True(App.Run(() => ozi.StartWithFile(large)));
			Thread.Sleep(100);
			ozi.Finish();
			Assert.True(App.Run(() => ozi.StartWithFile(map)));
			Assert.True(App.WaitFor(() => !App.Field<System.Windows.Forms.ToolStripStatusLabel>("StsTextBar").Text.Contains("Preparing")));
			Assert.Equal(Color.Yellow.ToArgb(), WebSourcesTests.WaitForTile(ozi, 2, 0, 2).GetPixel(100, 5).ToArgb());
			ozi.Finish();
		}

		[Fact]
		public void ASmartComMapRunsThroughItsTiles()
		{
			string map = MapFiles.OziMap(MapFiles.NewFolder(), "valley.ogf2");
			OziExplorerMaps.Ogf2MapsSource ogf2 = new OziExplorerMaps.Ogf2MapsSource();
			Assert.True(ogf2.IsMyFile(map));
			Assert.True(App.Run(() => ogf2.StartWithFile(map)));
			// 600 px: full size, half and quarter, most detailed last
			Assert.Equal(3, ogf2.LevelNames.Length);
			ogf2.CurrentLevel = 2;
			Mapping mapping = MappingOf(ogf2);
			Assert.Equal(48.0, mapping.Pixel2Earth(600, 400).latitude, 3);
			// A tile of another level than the current one, as a saved map asks for it.
			Assert.Equal(Color.Yellow.ToArgb(), ogf2.GetTileBitmap(0, 0, 0, null).GetPixel(100, 10).ToArgb());
			Assert.Equal(Color.Lime.ToArgb(), ogf2.GetTileBitmap(0, 0, 2, null).GetPixel(200, 10).ToArgb());
			ogf2.Finish();
		}

		static stReferencePoint Reference(int x, int y, double latitude, double longitude)
		{
			return new stReferencePoint { x = x, y = y, latitude = latitude, longitude = longitude };
		}

		[Fact]
		public void ProjectionsFitReferencesOfEveryKind()
		{
			// References only shifted against the mapping: no rotation.
			PlateCarreeProjection plate = new PlateCarreeProjection();
			plate.SetImageSize(1000, 1000);
			plate.SetReferences(new[] { Reference(0, 0, 50, 14), Reference(1000, 1000, 49, 15) });
			RotatedProjection rotated = new RotatedProjection(plate);
			rotated.SetImageSize(1000, 1000);
			rotated.CaclulateRotationAngle(new[] { Reference(10, 5, 50, 14), Reference(1010, 1005, 49, 15) });
			Assert.Equal(0, rotated.Angle);

			// A UTM map over two zones: a pixel in the easternmost one comes back to its place.
			// (1 km a pixel, each zone's points placed by their own zone's eastings)
			UTMProjection utm = new UTMProjection(MapDatumUtils.GetEllipsoid("WGS 84"));
			utm.SetImageSize(9000, 300);
			Assert.True(utm.SetReferences(new[] { Reference(2915, 0, -40, 170), Reference(2959, 222, -42, 170.5), Reference(8100, 0, -40, 177), Reference(8141, 222, -42, 177.5) }));
			double longitude, latitude;
			utm.Pixel2Earth(8141, 222, out longitude, out latitude);
			Assert.Equal(177.5, longitude, 1);
			Assert.Equal(-42, latitude, 1);

			// A table of ellipsoids without WGS 84 still gives it for a name it does not hold.
			MapDatumUtils.stMapDatum[] ellipsoids = MapDatumUtils.ReferenceEllipsoids;
			MapDatumUtils.ReferenceEllipsoids = new[] { new MapDatumUtils.stMapDatum("Bessel 1841", 6377397.155, 299.1528128) };
			try
			{
				Assert.Equal(6378137.0, MapDatumUtils.GetEllipsoid("Unknown").earthSemiMajorAxis);
			}
			finally
			{
				MapDatumUtils.ReferenceEllipsoids = ellipsoids;
			}
		}

		[Fact]
		public void TheCommonDividersGiveATileThatCutsTheImageEvenly()
		{
			Assert.Equal(new[] { 2, 2, 2, 5, 5 }, OziExplorerMaps.Primes.FindCommonDividers(new[] { 1000, 600 }));
			Assert.Equal(200, OziExplorerMaps.Primes.FindBiggestDivider(new[] { 1000, 600 }, new[] { 2, 2, 2, 5, 5 }));
			Assert.Empty(OziExplorerMaps.Primes.FindCommonDividers(new[] { 7, 9 }));
		}
	
		[Fact]
		public void AMapFileOpensWithThePlugInThatTakesIt()
		{
			string dir = MapFiles.NewFolder();
			string kap = MapFiles.Kap(dir);
			string map = MapFiles.OziMap(dir, "valley.png");
			App.Call("OpenMapFile", map);
			Assert.IsType<OziExplorerMaps.BitmapMapsSource>(MainClass.Instance.MapSource);
			App.Call("OpenMapFile", kap);
			Assert.IsType<BsbKapMaps.MapSource>(MainClass.Instance.MapSource);
			// A file no plug-in takes changes nothing.
			string other = Path.Combine(dir, "notes.txt");
			File.WriteAllText(other, "no map");
			App.Call("OpenMapFile", other);
			Assert.IsType<BsbKapMaps.MapSource>(MainClass.Instance.MapSource);
			// A .kap file the chart reader refuses leaves no status text and no wait cursor.
			string notes = Path.Combine(dir, "notes.kap");
			File.WriteAllText(notes, "no chart");
			App.Call("OpenMapFile", notes);
			Assert.DoesNotContain("notes.kap", App.Field<System.Windows.Forms.ToolStripStatusLabel>("StsTextBar").Text);
			Assert.Equal(System.Windows.Forms.Cursors.Default, App.Run(() => App.Form.Cursor));
		}

		[Fact]
		public void ASelectedAreaSavedAsJnxOpensAgainAtTheSamePlace()
		{
			string dir = MapFiles.NewFolder();
			string kap = MapFiles.Kap(dir);
			string jnx = Path.Combine(dir, "saved.jnx");
			App.Call("OpenMapFile", kap);
			// The user looks at the map before saving it: the chart queues a tile only once, for
			// whoever asked first, so the view's tiles are let in before the save asks again.
			System.Threading.Thread.Sleep(1500);
			App.Run(() => MainClass.Selection.SetSelectionRectangle(14.1, 50.45, 14.9, 50.1));
			JnxMaps.MapSave save = new JnxMaps.MapSave();
			bool configured = false;
			App.RunAnswering("FormConfigure", delegate(System.Windows.Forms.Form dlg)
			{
				configured = true;
				dlg.DialogResult = System.Windows.Forms.DialogResult.OK;
			}, () => MainClass.Instance.SaveMap(save, jnx));
			Assert.True(configured);
			Assert.True(App.WaitFor(delegate()
			{
				try
				{
					byte[] bytes = File.ReadAllBytes(jnx);
					return bytes.Length > 8 && System.Text.Encoding.ASCII.GetString(bytes, bytes.Length - 8, 8) == "BirdsEye";
				}
				catch (IOException)
				{
					return false;
				}
			}, 60000), "the JNX file was not finished" + App.Run(delegate() { string t = ""; foreach (System.Windows.Forms.Form f in System.Windows.Forms.Application.OpenForms) { t += "|" + f.GetType().Name + ":" + f.Text; foreach (System.Windows.Forms.Control c in f.Controls) t += "/" + c.Text; } return t; }));

			JnxMaps.MapSource read = new JnxMaps.MapSource();
			Assert.True(read.IsMyFile(jnx));
			Assert.True(App.Run(() => read.StartWithFile(jnx)));
			Assert.Single(read.LevelNames);
			Mapping mapping = MappingOf(read);
			// The saved tiles are whole tiles of the chart: its top left corner is among them.
			AssertAt(mapping, read.ReferencePoints[0].x, read.ReferencePoints[0].y, 50.5, 14.0);
			AssertAt(mapping, read.ReferencePoints[0].x + 512, read.ReferencePoints[0].y + 300, 50.0, 15.0);
			Bitmap tile = read.GetTileBitmap(0, 0, 0, null);
			Color red = tile.GetPixel(20, 20);
			Assert.True(red.R > 200 && red.B < 60, red.ToString());
			read.Finish();
		}
	}
}
