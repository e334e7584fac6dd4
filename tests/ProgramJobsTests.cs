/*
 * Drives the main window's menu handlers and dialogs by name through App, on a 4096 x 3072 chart
 * that is reopened before each test. Dialogs are filled in by delegates given to App.RunAnswering,
 * which set a DialogResult while the menu handler runs. Several tests read non-public MainClass
 * fields such as the mapping, the replay positions and the live positions, or invoke private
 * handlers by reflection. The tests share the program's global state, so changed settings,
 * selection modes and added waypoints are undone, often in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace TerraIncognita.Tests
{
	/// <summary>
	/// The main program's menus and dialogs, as the window runs them, on a chart made for the
	/// purpose (50.5N 14E to 50N 15E), larger than the window.
	/// </summary>
	public class ProgramJobsTests
	{
		/// <summary>
		/// Static, so the chart file is written once and shared by every test in the class.
		/// </summary>
		static readonly string s_chart = MapFiles.Kap(MapFiles.NewFolder(), 4096, 3072);

		public ProgramJobsTests()
		{
			FormMainUI form = App.Form;
			// Reopening the chart in each constructor replaces any map source that another test
			// left open.
			App.Call("OpenMapFile", s_chart);
		}

		static void Menu(string handler)
		{
			// Handlers get a null sender and empty arguments, so only handlers that ignore their
			// sender can be called this way.
			App.Call(handler, null, EventArgs.Empty);
		}

		static T Control<T>(Control form, string name) where T : Control
		{
			// The search includes nested controls, and Single throws unless exactly one control
			// has the name.
			return (T)form.Controls.Find(name, true).Single();
		}

		static void AssertCentre(double latitude, double longitude)
		{
			EarthPosition centre = App.Run(() => MainClass.Instance.PositionCenter);
			Assert.Equal(latitude, centre.latitude, 2);
			Assert.Equal(longitude, centre.longitude, 2);
		}

		static object MainClassField(string name)
		{
			// GetField returns null for an unknown name, so a wrong name ends in a
			// NullReferenceException.
			return typeof(MainClass).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(MainClass.Instance);
		}

		[Fact]
		public void GoToGpsPositionCentresTheMapThere()
		{
			App.RunAnswering("FormPosition", delegate(Form dlg)
			{
				// Half a degree west typed as a number, then its minutes changed: it stays west.
				Control longitude = dlg.Controls.Find("CtlPosLongitude", true).Single();
				Control<TextBox>(longitude, "TbDeg1").Text = "-0.5";
				Control<TextBox>(longitude, "TbMin2").Text = "15";
				// The sign comes from the degrees box: -0.5 with its minutes set to 15 gives -(0 +
				// 15/60) = -0.25.
				Assert.Equal(-0.25, ((ControlDegreesMinutesSeconds)longitude).Value, 6);
				((FormPosition)dlg).Latitude = 50.3;
				((FormPosition)dlg).Longitude = 14.6;
				// The dialog's latitude and longitude are then set directly, so the accepted
				// position is 50.3, 14.6.
				dlg.DialogResult = DialogResult.OK;
			}, () => Menu("MnuGotoPosition_Click"));
			AssertCentre(50.3, 14.6);
		}

		[Fact]
		public void APositionTypedInUtmIsConverted()
		{
			string zone;
			double easting, northing;
			// The expected zone, easting and northing come from the same converter, called with
			// longitude first, for 14.7E 50.2N.
			new UTM(MapDatumUtils.GetMapDatum("WGS 84")).LatLon2UTM(14.7, 50.2, out zone, out easting, out northing);
			string format = MainClass.Instance.PositionFormatString;
			// Switching the format to UTM makes the dialog show its zone, easting and northing
			// boxes; the old format is restored in the finally block.
			MainClass.Instance.PositionFormatString = "UTM";
			try
			{
				App.RunAnswering("FormPosition", delegate(Form dlg)
				{
					Control<TextBox>(dlg, "TbZone").Text = zone;
					// Whole metres written with the invariant culture, so the number has no group
					// or comma separators.
					Control<TextBox>(dlg, "TbEasting").Text = easting.ToString("f0", System.Globalization.CultureInfo.InvariantCulture);
					Control<TextBox>(dlg, "TbNorthing").Text = northing.ToString("f0", System.Globalization.CultureInfo.InvariantCulture);
					dlg.DialogResult = DialogResult.OK;
				}, () => Menu("MnuGotoPosition_Click"));
			}
			finally
			{
				MainClass.Instance.PositionFormatString = format;
			}
			// The centre is compared to 2 decimals, so rounding to whole metres does not matter.
			AssertCentre(50.2, 14.7);

			// Southern Norway lies in zone 32V, whose central meridian is 9E as in every zone 32.
			UTM utm = new UTM(MapDatumUtils.GetMapDatum("WGS 84"));
			utm.LatLon2UTM(10, 60, out zone, out easting, out northing);
			Assert.Equal("32V", zone);
			Assert.Equal(555776, easting, 0);
			Assert.Equal(6651833, northing, 0);
			double longitude, latitude;
			utm.UTM2LatLon("32V", 555776.27, 6651832.74, out longitude, out latitude);
			Assert.Equal(10, longitude, 5);
			Assert.Equal(60, latitude, 5);
		}

		[Fact]
		public void PastedLatitudeLongitudeCentresTheMapAndOtherTextDoesNothing()
		{
			App.Run(() => Clipboard.SetText("50.15N 14.35E"));
			Menu("MnuGotoPasteLatLon_Click");
			AssertCentre(50.15, 14.35);
			// Plain numbers: latitude, then longitude, as the menu names them
			App.Run(() => Clipboard.SetText("50.08, 14.42"));
			Menu("MnuGotoPasteLatLon_Click");
			AssertCentre(50.08, 14.42);
			App.Run(() => Clipboard.SetText("no position"));
			// Text that holds no position leaves the centre where the previous paste put it.
			Menu("MnuGotoPasteLatLon_Click");
			AssertCentre(50.08, 14.42);
		}

		[Fact]
		public void EnteredValuesMakeASelectionOfThatSize()
		{
			App.RunAnswering("FormManualSelection", delegate(Form dlg)
			{
				((FormManualSelection)dlg).LatLon = new EarthPosition(50.25, 14.5);
				Control<NumericUpDown>(dlg, "NumWidth").Value = 2000;
				Control<NumericUpDown>(dlg, "NumHeight").Value = 1000;
				Control<ComboBox>(dlg, "CbAlignment").SelectedIndex = (int)FormManualSelection.enRectangleAlign.TopLeft;
				dlg.DialogResult = DialogResult.OK;
			}, () => Menu("MnuSelectionEnterValues_Click"));
			// The rectangle holds longitude in X and Width, and latitude in Y and Height.
			System.Drawing.RectangleF area = App.Run(() => MainClass.Selection.GetSelectedAreaBoundaryLL());
			Assert.Equal(14.5, area.X, 4);
			Assert.Equal(50.25, area.Y, 4);
			// 2 km east and 1 km south at 50.25N
			Assert.Equal(2000 / (111320 * Math.Cos(50.25 * Math.PI / 180)), area.Width, 3);
			Assert.Equal(-1000 / 111200.0, area.Height, 3);

			// South of the equator the entered size is kept as well.
			App.RunAnswering("FormManualSelection", delegate(Form dlg)
			{
				((FormManualSelection)dlg).LatLon = new EarthPosition(-50.25, 14.5);
				Control<NumericUpDown>(dlg, "NumWidth").Value = 20000;
				Control<NumericUpDown>(dlg, "NumHeight").Value = 10000;
				Control<ComboBox>(dlg, "CbAlignment").SelectedIndex = (int)FormManualSelection.enRectangleAlign.TopLeft;
				dlg.DialogResult = DialogResult.OK;
			}, () => Menu("MnuSelectionEnterValues_Click"));
			area = App.Run(() => MainClass.Selection.GetSelectedAreaBoundaryLL());
			// DistanceTo is in metres here, so the west edge must be 10000 m long within 5 m.
			Assert.InRange(new EarthPosition(area.Y, area.X).DistanceTo(new EarthPosition(area.Y + area.Height, area.X)), 9995, 10005);
		}

		[Fact]
		public void AChangedSettingIsSavedAndReadAtTheNextStart()
		{
			string proxy = Network.proxyServer;
			App.RunAnswering("FormSettings", delegate(Form dlg)
			{
				Control<TextBox>(dlg, "Proxy_username").Text = "walker";
				dlg.DialogResult = DialogResult.OK;
			}, () => Menu("MnuSettings_Click"));
			Assert.Equal("walker", Network.proxyUserName);
			// The settings file under App.DataHome; it is deleted at the end of the test.
			string file = Path.Combine(App.DataHome, "TerraIncognita", "settings.xml");
			Assert.Contains("<Proxy_username>walker</Proxy_username>", File.ReadAllText(file));
			// The user name is blanked in memory, so the following load can only bring "walker"
			// back from the file.
			MainClass.Instance.Settings = new Dictionary<string, object> { { "Proxy_username", "" } };
			App.Call("LoadPluginSettings");
			Assert.Equal("walker", Network.proxyUserName);

			// A plug-in's setting held as a double is written and read back as a double.
			List<ISettings> parts = App.Field<List<ISettings>>("m_settingsPlugins");
			Scale scale = new Scale();
			App.Run(() => parts.Add(scale));
			try
			{
				scale.Settings = new Dictionary<string, object> { { "Factor", 2.25 } };
				App.Call("SavePluginSettings", true);
				// The value is changed before loading, so reading back 2.25 shows it came from the
				// file; the boxed comparison also fails if the value comes back as anything other
				// than a double.
				scale.Settings = new Dictionary<string, object> { { "Factor", 1.5 } };
				App.Call("LoadPluginSettings");
				Assert.Equal(2.25, scale.Settings["Factor"]);
			}
			finally
			{
				// The extra settings part is removed so later saves do not write it.
				App.Run(() => parts.Remove(scale));
			}
			// Blanking the name and deleting the file lets other tests start from the defaults.
			MainClass.Instance.Settings = new Dictionary<string, object> { { "Proxy_username", "" } };
			File.Delete(file);
		}

		class Scale : MyPluginSettings
		{
			public override Dictionary<string, object> GetDefaultSettings()
			{
				return new Dictionary<string, object> { { "Factor", 1.5 } };
			}
		}

		[Fact]
		public void AWaypointAddedThroughTheEditorAppearsInTheTable()
		{
			Menu("MnuAddWaypoint_Click");
			App.Run(delegate()
			{
				Control<TextBox>(FormWptDetail.Instance, "TbName").Text = "Added";
				Control<TextBox>(FormWptDetail.Instance, "TbElevation").Text = "321";
				// Pressing OK closes the editor, and FormWptDetail.Instance becomes null.
				Control<Button>(FormWptDetail.Instance, "BtnOk").PerformClick();
			});
			Assert.Null(FormWptDetail.Instance);
			// The new waypoint is appended, so it is the last in the list.
			Waypoint added = MainClass.WptTrack.Waypoints.Last();
			Assert.Equal("Added", added.name);
			Assert.Equal(321, added.elevation);
			// The table shows it.
			Menu("MnuWaypoints_Click");
			Assert.True(App.Run(() => Control<ListBox>(MainClass.WptTrack.m_formWaypoints, "m_listbox").Items.Contains(added)));
			Menu("MnuWaypoints_Click");
		}

		[Fact]
		public void ClosingWithUnsavedWaypointsCanBeCancelled()
		{
			Waypoint changed = new Waypoint(new EarthPosition(50.2, 14.2)) { name = "unsaved", visible = true };
			FormMainUI.LoadWaypoints(new List<Waypoint> { changed });
			// Marked as modified only after loading, so closing the window brings up the question.
			changed.modified = true;
			IMapSourcePlugin chart = MainClass.Instance.MapSource;
			// File ▸ Exit, and Cancel in the question that follows
			App.RunAnswering("MessageBoxForm", delegate(Form box) { box.DialogResult = DialogResult.Cancel; }, () => App.Form.Close());
			try
			{
				Assert.True(App.Run(() => App.Form.Visible));
				// The chart is still open: its tiles still come.
				Assert.NotNull(WebSourcesTests.WaitForTile(chart, 0, 0, 0));
				// Cancelling the close leaves the abort flag for background save jobs unset.
				Assert.False(SaveMapBackground.AbortAllJobs);
			}
			finally
			{
				MainClass.WptTrack.Waypoints.Remove(changed);
			}
		}

		[Fact]
		public void TimeReplayShowsEachTrackWhereItWasAtThatTime()
		{
			WptTrack.stChangeset read;
			// The GPX file is read into a separate WptTrack, so the program's own lists stay
			// unchanged.
			new WptTrack().LoadWaypointsTracks(new[] { WptTrackTests.TempFile("a.gpx", WptTrackTests.Gpx) }, out read);
			Track track = read.m_tracks[0];
			App.Run(delegate()
			{
				FormTimeReplay replay = new FormTimeReplay(track.segments[0].points[0].timestamp, track.segments[0].points[2].timestamp, new[] { track });
				replay.Show();
				// half way between the second (10:10) and the third point (10:20)
				Control<TrackBar>(replay, "TrackTime").Value = 900;
				// Setting Value from code does not raise the TrackBar's Scroll event, so the
				// handler is invoked directly.
				typeof(FormTimeReplay).GetMethod("TrackTime_Scroll", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(replay, new object[] { null, null });
				// The replay position of the first track is kept under the key "replay0".
				Waypoint shown = ((Dictionary<string, Waypoint>)MainClassField("m_replayPosition"))["replay0"];
				Assert.Equal(50.15, shown.latitude, 6);
				Assert.Equal(14.2, shown.longitude, 6);
				replay.Close();
				// Closing the replay form removes that position again.
				Assert.False(((Dictionary<string, Waypoint>)MainClassField("m_replayPosition")).ContainsKey("replay0"));
			});
		}

		[Fact]
		public void ASelectionGoesToTheClipboardComesBackAndIsKeptInHistory()
		{
			// Arguments are longitude and latitude of one corner, then of the opposite corner.
			App.Run(() => MainClass.Selection.SetSelectionRectangle(14.2, 50.4, 14.4, 50.3));
			string area = App.Run(() => MainClass.Selection.SelectionArea2String());
			Menu("MnuSelection2Clipboard_Click");
			Menu("MnuSelectionClear_Click");
			Assert.False(App.Run(() => MainClass.Selection.IsSelectedArea));
			Menu("MnuSelectionPaste_Click");
			Assert.Equal(area, App.Run(() => MainClass.Selection.SelectionArea2String()));
			App.Run(() => MainClass.Selection.AddSelectionHistory());
			string history = Path.Combine(App.DataHome, "TerraIncognita", "selectionareas.txt");
			Assert.Contains(area, File.ReadAllText(history));

			// A new rectangle dragged on the map: the selection it replaces goes to the history,
			// not a rectangle shown while dragging.
			App.Run(() => MainClass.Selection.SetSelectionRectangle(14.25, 50.35, 14.35, 50.25));
			string replaced = App.Run(() => MainClass.Selection.SelectionArea2String());
			Mapping mapping = (Mapping)MainClassField("m_mapping");
			// Earth2Pixel takes longitude first, then latitude.
			Mapping.stPixelPosition from = mapping.Earth2Pixel(14.6, 50.45), over = mapping.Earth2Pixel(14.7, 50.3), to = mapping.Earth2Pixel(14.8, 50.2);
			MethodInfo drag = typeof(SelectedArea).GetMethod("m_mapControl_SelectionDragDrop", BindingFlags.Instance | BindingFlags.NonPublic);
			App.Run(delegate()
			{
				// Two drag steps with the button held and a final one with it released; only the
				// selection that was there before the drag may reach the history.
				drag.Invoke(MainClass.Selection, new object[] { new System.Drawing.Point(from.x, from.y), new System.Drawing.Point(over.x, over.y), MouseButtons.Left, true });
				drag.Invoke(MainClass.Selection, new object[] { new System.Drawing.Point(from.x, from.y), new System.Drawing.Point(to.x, to.y), MouseButtons.Left, true });
				drag.Invoke(MainClass.Selection, new object[] { new System.Drawing.Point(from.x, from.y), new System.Drawing.Point(to.x, to.y), MouseButtons.Left, false });
			});
			Assert.Contains(replaced, File.ReadAllText(history));
			// The final drag point at 14.8E becomes the new right edge.
			Assert.Equal(14.8, App.Run(() => MainClass.Selection.GetSelectedAreaBoundaryLL()).Right, 2);
		}

		[Fact]
		public void ASelectionWithFewerCornersIsDrawnAfterAnEdgeWasPointedAt()
		{
			// The map control is declared as ButtonsControl and used here through its
			// AreaSelectionControl members.
			AreaSelectionControl map = App.Field<ButtonsControl>("showMapControl1");
			Mapping mapping = (Mapping)MainClassField("m_mapping");
			App.Run(delegate()
			{
				// Polygon mode is reset to none in the finally block, since later tests share the
				// selection.
				MainClass.Selection.SelectionMode = SelectedArea.enSelectionMode.polygon;
				try
				{
					MainClass.Selection.SelectionArea = new[] { new EarthPosition(50.4, 14.2), new EarthPosition(50.4, 14.4),
						new EarthPosition(50.3, 14.5), new EarthPosition(50.2, 14.4), new EarthPosition(50.2, 14.2) };
					// The mouse over the last edge, from the fifth corner back to the first
					Mapping.stPixelPosition a = mapping.Earth2Pixel(14.2, 50.2), b = mapping.Earth2Pixel(14.2, 50.4);
					// The mouse is placed at the middle of the edge from the fifth corner back to
					// the first, whose index is expected to be 4.
					typeof(AreaSelectionControl).GetMethod("OnMouseMove", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(System.Drawing.Point), typeof(MouseButtons) }, null)
						.Invoke(map, new object[] { new System.Drawing.Point((a.x + b.x) / 2, (a.y + b.y) / 2), MouseButtons.None });
					Assert.Equal(4, map.overLine);
					// The selection shrinks to four corners while the pointed-at edge index is
					// still 4; the test passes if painting does not throw.
					MainClass.Selection.SetSelectionRectangle(14.2, 50.4, 14.4, 50.2);
					using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(map.Width, map.Height))
					using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp))
						typeof(AreaSelectionControl).GetMethod("OnPaint", BindingFlags.Instance | BindingFlags.NonPublic)
							.Invoke(map, new object[] { new PaintEventArgs(g, new System.Drawing.Rectangle(0, 0, map.Width, map.Height)) });
				}
				finally
				{
					MainClass.Selection.SelectionMode = SelectedArea.enSelectionMode.none;
				}
			});
		}

		[Fact]
		public void ALivePositionIsShownOnTheMap()
		{
			App.Run(() => FormMainUI.GpsLivePosition("receiver", new EarthPosition(50.2, 14.3), "Waypoint"));
			Waypoint live = ((List<Waypoint>)MainClassField("m_livePosition")).Single(w => w.name == "receiver");
			Assert.Equal(50.2, live.latitude);
			// A non-zero XY shows that a pixel position was computed for the live point.
			Assert.NotEqual(new System.Drawing.Point(0, 0), live.XY);
		}

		[Fact]
		public void ThePositionFormatsWriteDegreesMinutesSecondsAndUtm()
		{
			Mapping.stEarthPosition p = new Mapping.stEarthPosition(new EarthPosition(50.5125, -14.25));
			// A negative longitude is written with W and without a minus sign.
			Assert.Equal("50.512500N 14.250000W", p.ToString("D", "WGS 84"));
			// 0.5125 x 60 = 30.75 minutes, and 0.25 x 60 = 15 minutes.
			Assert.Equal("50\u00b030.750'N 14\u00b015.000'W", p.ToString("D.M", "WGS 84"));
			// The 0.75 minute is 45.0 seconds.
			Assert.Equal("50\u00b030'45.0\"N 14\u00b015'00.0\"W", p.ToString("D.M.S", "WGS 84"));
			// Longitude -14.25 falls in zone floor((-14.25 + 180) / 6) + 1 = 28, and latitude 50.5
			// in band U.
			Assert.StartsWith("28U ", p.ToString("UTM", "WGS 84"));
		}
	
		[Fact]
		public void AClickOnTheMapMovesTheWaypointBeingEdited()
		{
			Waypoint wpt = new Waypoint(new EarthPosition(50.45, 14.05)) { name = "moved", visible = true };
			FormMainUI.LoadWaypoints(new List<Waypoint> { wpt });
			App.Run(() => FormWptDetail.Open(App.Form, wpt));
			// a left click on the map at the position of 50.1N 14.9E
			Mapping mapping = (Mapping)MainClassField("m_mapping");
			Mapping.stPixelPosition pixel = mapping.Earth2Pixel(14.9, 50.1);
			// The private map click handler is invoked with the pixel of 50.1N 14.9E; with the
			// editor open, the click moves the edited waypoint.
			App.Run(() => typeof(MainClass).GetMethod("m_mapControl_MapClick", BindingFlags.Instance | BindingFlags.NonPublic)
				.Invoke(MainClass.Instance, new object[] { pixel.x, pixel.y, MouseButtons.Left, false }));
			App.Run(() => Control<Button>(FormWptDetail.Instance, "BtnOk").PerformClick());
			Assert.Equal(50.1, wpt.latitude, 3);
			Assert.Equal(14.9, wpt.longitude, 3);
			// Confirming the editor after the move marks the waypoint as modified.
			Assert.True(wpt.modified);
		}
	}
}
