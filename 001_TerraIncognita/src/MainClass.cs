/*
 * Central singleton that ties together the map view control, the current base map source with its
 * overlay layers, the pixel/earth Mapping and the waypoint/track store, and also serves as the
 * "General" settings page. Clicks, wheel turns, panning and painting on the control reach handlers
 * that SetMapControlInstance attaches, and most of them lead to SetZoomLevel, which rebuilds the
 * Mapping that every coordinate conversion here uses. The control must be attached first; without
 * a map source SetZoomLevel builds no Mapping, so PositionCenter and UsedProjections return null.
 * Map export queues SaveMapBackground jobs on the thread pool and counts their map sources in a
 * shared, locked list until every job has ended. CreateSelectionWptTrk turns visible waypoints and
 * tracks into a selection polygon by tracing the outline of grid cells marked around them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.IO;

namespace TerraIncognita
{
    /// <summary>
    /// Settings behaviour comes from MyPluginSettings; the only instance is built by the static
    /// initializer at the end of the class and reached through Instance.
    /// </summary>
    class MainClass : MyPluginSettings
    {

        /// <summary>
        /// Waypoint and track store; its OnPaint is hooked to the control and to save jobs, and it
        /// is handed each new Mapping so it can place points in pixels.
        /// </summary>
        private WptTrack m_WptTrack;
        /// <summary>
        /// Command-line words; "tablet" turns off click zooming in m_mapControl_MapClick, and null
        /// skips that check.
        /// </summary>
        internal List<string> CmdParams;
        /// <summary>
        /// Set through SetMapControlInstance; many members here use it without a null check, so it
        /// has to be set before they run.
        /// </summary>
        private AreaSelectionControl m_mapControl;
        /// <summary>
        /// Base map; null until SetMapSource receives a plugin.
        /// </summary>
        private IMapSourcePlugin m_mapSource;
        /// <summary>
        /// Overlay plugins in the order they were enabled; kept null rather than empty when no
        /// overlay is active, which SaveMap and SaveMaps test before sizing their arrays.
        /// </summary>
        private List<IMapSourcePlugin> m_mapSourceLayer;
        /// <summary>
        /// Pixel/earth projection for the current zoom level; setting it to null makes SetZoomLevel
        /// rebuild it.
        /// </summary>
        private Mapping m_mapping;
        /// <summary>
        /// Live-tracked markers, looked up by name and created on first use.
        /// </summary>
        private List<Waypoint> m_livePosition;
        /// <summary>
        /// Replay markers keyed by the caller's key; the waypoint name holds the display label.
        /// </summary>
        private Dictionary<string, Waypoint> m_replayPosition;
        /// <summary>
        /// Filled from the Subsample_tiles setting.
        /// </summary>
        internal bool SubsampleTiles = true;
        /// <summary>
        /// Format code passed to stEarthPosition.ToString for the status bar; filled from
        /// Position_format.
        /// </summary>
        internal string PositionFormatString = "D";
        /// <summary>
        /// Plugins whose Start succeeded; CloseStartedMapSources finishes each of them and empties
        /// the list.
        /// </summary>
        private List<IMapSourcePlugin> m_startedMapSource = new List<IMapSourcePlugin>();
        /// <summary>
        /// One entry per map source per running save job, so a source used by two jobs appears
        /// twice; also the lock object for access from pool threads.
        /// </summary>
        private List<IMapSourcePlugin> m_savingInProgress = new List<IMapSourcePlugin>();
        /// <summary>
        /// Unit code read by DistanceUnitCoef and appended to text by ToDistance.
        /// </summary>
        public string DistanceUnit = "m";

        //------------------------------------------------------------------------------------------
        private MainClass()
        {
            // Private so m_instance is the only object; the WptTrack has to exist before
            // SetMapControlInstance subscribes its OnPaint.
            m_WptTrack = new WptTrack();
        }

        //------------------------------------------------------------------------------------------
        public static MainClass Instance
        {
            get
            {
                // Built by the static field initializer, so this is set as soon as the class is
                // first used.
                return m_instance;
            }
        }

        //------------------------------------------------------------------------------------------
        public static string Version
        {
            get
            {
                Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                return version.ToString(2);
            }
        }

        //------------------------------------------------------------------------------------------
        public void SetMapControlInstance(AreaSelectionControl ctl)
        {
            // Handlers of the previous control are detached before switching; a delegate built
            // with new on the same target and method compares equal, so each -= removes the
            // earlier subscription.
            if (m_mapControl != null) {
                m_mapControl.MapClick -= new ShowMapControl.delegateMapClick(m_mapControl_MapClick);
                m_mapControl.MapWheel -= new ShowMapControl.delegateMapWheel(m_mapControl_MapWheel);
                m_mapControl.MapPositionChanged -= new ShowMapControl.delegateMapPositionChanged(m_mapControl_MapPositionChanged);
                m_mapControl.UserPaint -= new ShowMapControl.delegateUserPaint(m_WptTrack.OnPaint);
                m_mapControl.UserPaint -= new ShowMapControl.delegateUserPaint(m_mapControl_UserPaint);
                Selection.ResetEventHandlers(m_mapControl);
            }
            // UserPaint handlers run in subscription order, so waypoints and tracks are drawn
            // first and the live and replay markers from m_mapControl_UserPaint land on top.
            m_mapControl = ctl;
            m_mapControl.MapClick += new ShowMapControl.delegateMapClick(m_mapControl_MapClick);
            m_mapControl.MapWheel += new ShowMapControl.delegateMapWheel(m_mapControl_MapWheel);
            m_mapControl.MapPositionChanged += new ShowMapControl.delegateMapPositionChanged(m_mapControl_MapPositionChanged);
            m_mapControl.UserPaint += new ShowMapControl.delegateUserPaint(m_WptTrack.OnPaint);
            m_mapControl.UserPaint += new ShowMapControl.delegateUserPaint(m_mapControl_UserPaint);
            Selection.SetEventHandlers(m_mapControl);
        }

        //------------------------------------------------------------------------------------------
        private void m_mapControl_MapClick(int x, int y, MouseButtons button, bool gotFocus)
        {
            if (m_mapSource == null) return;

            // Open forms see the click first, in this order; the first whose OnMapClick returns
            // true consumes it and nothing is zoomed. The first two get earth coordinates, the
            // last two raw pixels.
            if (WptTrack.m_multiAddWaypoint != null && WptTrack.m_multiAddWaypoint.OnMapClick(m_mapping.Pixel2Earth(new Mapping.stPixelPosition(x, y)), button)) return;
            if (FormWptDetail.Instance != null && FormWptDetail.Instance.OnMapClick(m_mapping.Pixel2Earth(new Mapping.stPixelPosition(x, y)), button)) return;

            if (WptTrack.m_formWaypoints != null && WptTrack.m_formWaypoints.OnMapClick(x, y, button)) return;
            if (WptTrack.m_formTracks != null && WptTrack.m_formTracks.OnMapClick(x, y, button)) return;

            // In tablet mode map clicks never zoom.
            if (CmdParams != null && CmdParams.Contains("tablet")) return;

            // A click that only gave the control focus does not zoom.
            if (gotFocus) return;

            // Left button zooms in and right button zooms out around the clicked point; other
            // buttons do nothing.
            if (button == MouseButtons.Left || button == MouseButtons.Right) {
                MouseZoomUpDown(x, y, (button == MouseButtons.Left));
            }
        }

        //------------------------------------------------------------------------------------------
        private void m_mapControl_MapWheel(int x, int y, MouseButtons button, int delta)
        {
            // Positive wheel delta zooms in, zero or negative zooms out, around the cursor.
            MouseZoomUpDown(x, y, (delta > 0));
        }

        //------------------------------------------------------------------------------------------
        internal void MapZoomUp(object sender, EventArgs e)
        {
            // Zooming around the view centre gives a zero offset in MouseZoomUpDown, so the centre
            // stays where it is.
            MouseZoomUpDown(m_mapControl.PositionCenter.X, m_mapControl.PositionCenter.Y, true);
        }

        //------------------------------------------------------------------------------------------
        internal void MapZoomDown(object sender, EventArgs e)
        {
            MouseZoomUpDown(m_mapControl.PositionCenter.X, m_mapControl.PositionCenter.Y, false);
        }

        //------------------------------------------------------------------------------------------
        private void MouseZoomUpDown(int x, int y, bool zoomup)
        {
            // Changes the level by one while keeping the earth point under (x, y) at the same
            // screen spot. Example: cursor 100 px right of centre; after the change the point sits
            // at pixel spp, and the new centre becomes spp.x - 100, so the point stays 100 px
            // right of centre.
            if (m_mapping == null) return;

            int relCenterX = x - m_mapControl.PositionCenter.X;
            int relCenterY = y - m_mapControl.PositionCenter.Y;

            Mapping.stPixelPosition pixpos = new Mapping.stPixelPosition();
            pixpos.x = x;
            pixpos.y = y;
            // The earth position must be taken from the old Mapping, before SetZoomLevel replaces
            // it.
            EarthPosition ep = m_mapping.Pixel2Earth(pixpos);

            bool zoomChanged = false;
            if (zoomup) {
                // The top level is the last LevelResolutions index; at the top or at level 0
                // nothing changes and the view is not moved.
                if (m_mapControl.ZoomLevel + 1 < m_mapSource.LevelResolutions.Length) {
                    // SetZoomLevel centres the view on ep; the offset applied below then moves ep
                    // back under the cursor.
                    SetZoomLevel(m_mapControl.ZoomLevel + 1, ep);
                    zoomChanged = true;
                }
            }
            else {
                if (m_mapControl.ZoomLevel > 0) {
                    SetZoomLevel(m_mapControl.ZoomLevel - 1, ep);
                    zoomChanged = true;
                }
            }

            if (zoomChanged) {
                // Earth2Pixel here uses the Mapping rebuilt for the new level.
                Mapping.stPixelPosition spp = m_mapping.Earth2Pixel(ep);
                Point points = new Point(spp.x, spp.y);
                points.Offset(-relCenterX, -relCenterY);
                m_mapControl.SetPositionCenter(points);
            }
        }

        //------------------------------------------------------------------------------------------
        private void m_mapControl_MapPositionChanged()
        {
            // Before a Mapping exists PositionCenter is null, so the status text is cleared.
            if (PositionCenter == null || m_mapSource == null) {
                FormMainUI.StatusPositionText = string.Empty;
                return;
            }

            Mapping.stEarthPosition positionCenter = new Mapping.stEarthPosition(PositionCenter);
            // The centre is shown in the map source's datum and stored in the latitude/longitude
            // settings.
            string str = positionCenter.ToString(PositionFormatString, m_mapSource.MapDatum);
            FormMainUI.StatusPositionText = str;

            Properties.Settings.Default.latitude = positionCenter.latitude;
            Properties.Settings.Default.longitude = positionCenter.longitude;
        }

        //------------------------------------------------------------------------------------------
        internal bool IsStartedMapSource(IMapSourcePlugin plugin)
        {
            // Tells whether Start has already succeeded for this plugin, so callers can skip
            // starting it again.
            return m_startedMapSource.Contains(plugin);
        }

        //------------------------------------------------------------------------------------------
        internal string [] UsedProjections
        {
            get {
                // Null until SetZoomLevel has built the first Mapping.
                if (m_mapping == null) return null;
                return m_mapping.UsedProjections;
            }
        }

        //------------------------------------------------------------------------------------------
        internal IMapSourcePlugin MapSource
        {
            get { return m_mapSource; }
        }

        //------------------------------------------------------------------------------------------
        internal void CloseStartedMapSources()
        {
            foreach (IMapSourcePlugin plugin in m_startedMapSource) {
                // Each started plugin is finished once; the list is then emptied so a later use
                // starts them afresh.
                plugin.Finish();
            }
            m_startedMapSource.Clear();
        }

        //------------------------------------------------------------------------------------------
        internal void AddStartedMapSource(IMapSourcePlugin plugin)
        {
            // Duplicate registrations are ignored so Finish is called once per plugin.
            if (!m_startedMapSource.Contains(plugin)) {
                m_startedMapSource.Add(plugin);
            }
        }

        //------------------------------------------------------------------------------------------
        public bool SetMapSource(IMapSourcePlugin plugin)
        {
            // The source is stored even when null; in that case false is returned and the control
            // is left untouched.
            m_mapSource = plugin;
            if (plugin == null) return false;

            int w, h;
            bool square;
            m_mapSource.GetProjectionTilesCount(out w, out h, out square);
            int a, b, c, d;
            m_mapSource.GetTilesCropFrame(out a, out b, out c, out d);
            // A zero third or fourth crop value is replaced by the projection's tile count; for
            // example w = 4 and c = 0 gives c = 4.
            if (c == 0) c = w;
            if (d == 0) d = h;
            m_mapControl.SetMapParameters(a, b, c, d, m_mapSource.TileSize, square);

            // A new base map drops every overlay; m_mapSourceLayer is reset to match, while the
            // maplayers setting is not changed here.
            m_mapControl.RemoveAllLayers();
            m_mapSourceLayer = null;
            m_mapControl.AddMapLayer(m_mapSource);

            // The selection is redrawn for the new map parameters.
            Selection.UpdateSelectionOnMap();
            return true;
        }

        //------------------------------------------------------------------------------------------
        public bool SetMapSourceLayer(IMapSourcePlugin plugin, bool enable)
        {
            // Layer compatibility is checked against the base map, so without one nothing happens.
            if (m_mapSource == null) return false;

            int index = -1;
            // Each IsLayerOnMaps entry names base maps this layer fits. "Group|Name" matches that
            // group and name, "Group|*" any name in that group, and a bare entry matches a base of
            // that name in the layer's own group. The first match wins; with no match false is
            // returned and nothing changes.
            for (int i = 0; i < plugin.IsLayerOnMaps.Length; i++) {
                if (plugin.IsLayerOnMaps[i].Contains("|")) {
                    string [] sic = plugin.IsLayerOnMaps[i].Split('|');
                    if (sic[0] != m_mapSource.Group || (sic[1] != m_mapSource.Name && sic[1] != "*")) {
                        continue;
                    }
                    index = i;
                    break;
                } else {
                    if (plugin.Group == m_mapSource.Group && m_mapSource.Name == plugin.IsLayerOnMaps[i]) {
                        index = i;
                        break;
                    }
                }
            }
            if (index == -1) {
                return false;
            }

            // A layer is started on first use and recorded so CloseStartedMapSources can finish
            // it; if Start fails the layer is neither added nor removed.
            if (!m_startedMapSource.Contains(plugin)) {
                if (plugin.Start()) {
                    m_startedMapSource.Add(plugin);
                } else {
                    return false;
                }
            }

            if (enable) {
                m_mapControl.AddMapLayer(plugin);
                if (m_mapSourceLayer == null) {
                    m_mapSourceLayer = new List<IMapSourcePlugin>();
                }
                m_mapSourceLayer.Add(plugin);
            } else {
                m_mapControl.RemoveMapLayer(plugin);
                // The list goes back to null once empty, keeping the "null when no overlay" rule.
                if (m_mapSourceLayer != null) {
                    m_mapSourceLayer.Remove(plugin);
                    if (m_mapSourceLayer.Count == 0) {
                        m_mapSourceLayer = null;
                    }
                }
            }

            // The layer is remembered as "Group/Name" in the maplayers setting, added without
            // duplicates or removed.
            string name = plugin.Group + "/" + plugin.Name;
            if (enable) {
                if (Properties.Settings.Default.maplayers == null) {
                    Properties.Settings.Default.maplayers = new System.Collections.Specialized.StringCollection();
                }
                if (!Properties.Settings.Default.maplayers.Contains(name)) {
                    Properties.Settings.Default.maplayers.Add(name);
                }
            } else {
                if (Properties.Settings.Default.maplayers != null &&
                    Properties.Settings.Default.maplayers.Contains(name)) {
                    Properties.Settings.Default.maplayers.Remove(name);
                }
            }

            return true;
        }

        //------------------------------------------------------------------------------------------
        public int SetZoomLevel(int level, EarthPosition newPosition)
        {
            // Returns the level applied, or -1 when the projection cannot be initialised. An
            // out-of-range level falls back to 0, e.g. 20 on a source with 18 resolutions becomes
            // 0.
            EarthPosition positionCenter;

            if (m_mapSource == null) {
                level = 0;
            } else {
                if (level < 0 || level >= m_mapSource.LevelResolutions.Length)
                    level = 0;

                positionCenter = null;
                if (m_mapControl.ZoomLevel != level) {
                    // The old centre must be read before m_mapping is cleared, because the
                    // PositionCenter getter converts through m_mapping.
                    positionCenter = PositionCenter;
                    m_mapping = null;
                }
                // An explicit position always rebuilds the Mapping, even on the same level; when
                // neither case applies the Mapping is kept and only the title and settings below
                // are refreshed.
                if (newPosition != null) {
                    positionCenter = newPosition;
                    m_mapping = null;
                }
                if (m_mapping == null) {
                    m_mapControl.ZoomLevel = level;
                    int w, h;
                    bool square;
                    m_mapSource.GetProjectionTilesCount(out w, out h, out square);
                    int ax, ay, bx, by;
                    m_mapSource.GetTilesCropFrame(out ax, out ay, out bx, out by);
                    if (bx == 0) bx = w;
                    if (by == 0) by = h;
                    m_mapControl.SetMapParameters(ax, ay, bx, by, m_mapSource.TileSize, square);

                    m_mapping = new Mapping();
                    // The Mapping spans the whole projection in pixels, tile count times tile
                    // size, e.g. 4 tiles of 256 px give 1024 px.
                    m_mapping.SetMapParameters(w * m_mapSource.TileSize.Width, h * m_mapSource.TileSize.Height);
                    // On failure the waypoint store loses its Mapping and -1 is returned before
                    // the new Mapping reaches the control and the selection.
                    if (!m_mapping.InitializeProjection(m_mapSource)) {
                        m_WptTrack.SetMapping(null);
                        return -1;
                    }
                    m_mapControl.SetMapping(m_mapping);
                    Selection.SetMapping(m_mapping);
                    Selection.UpdateSelectionOnMap();

                    if (positionCenter != null) {
                        // A previous centre outside the new map's range is dropped.
                        if (!m_mapping.IsInMapRange(positionCenter)) {
                            positionCenter = null;
                        }
                    }
                    if (positionCenter != null && !double.IsNaN(positionCenter.latitude) && !double.IsNaN(positionCenter.longitude)) {
                        PositionCenter = positionCenter;
                    } else {
                        // Fallback centre is the middle of the crop frame in whole tiles times
                        // tile size; integer division makes ax = 0, bx = 5 with 256 px tiles give
                        // 2 × 256 = 512.
                        m_mapControl.SetPositionCenter(new Point(
                            ((ax + bx) / 2) * m_mapSource.TileSize.Width,
                            ((ay + by) / 2) * m_mapSource.TileSize.Height));
                    }

                    // The waypoint store and the live and replay markers are re-projected after
                    // every rebuild.
                    m_WptTrack.SetMapping(m_mapping);
                    RecalculateMapLivePositions();
                }
            }

            // The zoom check marks and the title are updated even without a source; the title is
            // then empty.
            FormMainUI.UpdateZoomLevelsCheck(level);

            string str = string.Empty;
            if (m_mapSource != null) {
                // Title shows description, level name and metres per pixel for the level.
                str = m_mapSource.Description + " : " + m_mapSource.LevelNames[level] +
                        " (" + m_mapSource.LevelResolutions[level] + "m/px)";
            }
            FormMainUI.WindowTitleText(str);

            if (m_mapSource != null) {
                string str2 = m_mapSource.Group + "/" + m_mapSource.Name;
                // Source and level are stored so they can be restored from settings.
                Properties.Settings.Default.mapsource = str2;
                Properties.Settings.Default.zoomlevel = level;
            }

            return level;
        }

        //------------------------------------------------------------------------------------------
        public float CurrentResolution
        {
            get {
                if (m_mapSource == null) return 0.0f;
                // Metres per pixel of the current level, or 0 without a source.
                return m_mapSource.LevelResolutions[m_mapControl.ZoomLevel];
            }
        }

        //------------------------------------------------------------------------------------------
        public EarthPosition PositionCenter
        {
            get {
                // The control's centre pixel is converted through the Mapping; without one the
                // getter returns null and the setter does nothing.
                if (m_mapping != null) {
                    Point point = m_mapControl.PositionCenter;
                    Mapping.stPixelPosition pixpos = new Mapping.stPixelPosition();
                    pixpos.x = point.X;
                    pixpos.y = point.Y;
                    return m_mapping.Pixel2Earth(pixpos);
                }
                return null;
            }
            set {
                if (m_mapping != null) {
                    Mapping.stPixelPosition pos = m_mapping.Earth2Pixel(value);
                    m_mapControl.SetPositionCenter(new Point(pos.x, pos.y));
                }
            }
        }

        //------------------------------------------------------------------------------------------
        public bool IsInsideView(EarthPosition position)
        {
            // True when the position's pixel lies inside the visible rectangle; needs a built
            // Mapping.
            Rectangle rectangle = m_mapControl.GetMapViewRectangle();
            Mapping.stPixelPosition pos = m_mapping.Earth2Pixel(position);
            return rectangle.Contains(pos.x, pos.y);
        }

        //------------------------------------------------------------------------------------------
        public void SaveMap(IMapSavePlugin plugin, string fullFilename)
        {
            // Index 0 of maps is the base map, followed by the overlays in the order they were
            // enabled.
            int n = 1;
            if (m_mapSourceLayer != null) {
                n += m_mapSourceLayer.Count;
            }
            IMapSourcePlugin [] maps = new IMapSourcePlugin[n];
            maps[0] = m_mapSource;
            for (int i = 1; i < n; i++) {
                maps[i] = m_mapSourceLayer[i - 1];
            }

            // PrepareValues can read and change these values and add options that are read back
            // below.
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("map_name", m_mapSource.Name);
            parameters.Add("map_description", m_mapSource.Description);
            parameters.Add("copyright", m_mapSource.Copyright);

            // The job covers the current selection polygon.
            SaveMapBackground savemap = new SaveMapBackground(maps, plugin, fullFilename, Selection.SelectionArea);

            if (plugin is IMapSaveMultiLevelPlugin) {
                int[] savingLevels;
                // Multi-level plugins get up to five levels. Below level 5 that is every level
                // from 0 to the current one; otherwise every second level downwards from the
                // current one, at most five, reversed to ascending. Zoom 12 gives 12,10,8,6,4 then
                // 4,6,8,10,12; zoom 6 gives 0,2,4,6.
                if (m_mapControl.ZoomLevel < 5) {
                    savingLevels = new int[m_mapControl.ZoomLevel + 1];
                    for (int i = 0; i < savingLevels.Length; i++) {
                        savingLevels[i] = i;
                    }
                } else {
                    int n2 = (m_mapControl.ZoomLevel / 2) + 1;
                    if (n2 > 5) n2 = 5;
                    savingLevels = new int[n2];
                    for (int i = 0; i < n2; i++) {
                        savingLevels[i] = m_mapControl.ZoomLevel - i * 2;
                    }
                    Array.Reverse(savingLevels);
                }
                // Levels and their resolutions are joined with ';', e.g. "4;6;8", with resolutions
                // in the same order.
                string sZoomLevel = savingLevels[0].ToString();
                string sResolutions = m_mapSource.LevelResolutions[savingLevels[0]].ToString();
                for (int i = 1; i < savingLevels.Length; i++) {
                    sZoomLevel += ";" + savingLevels[i].ToString();
                    sResolutions += ";" + m_mapSource.LevelResolutions[savingLevels[i]].ToString();
                }
                parameters.Add("zoom_levels", sZoomLevel);
                parameters.Add("zoom_resolutions", sResolutions);
                // False from PrepareValues cancels the save before any job is queued.
                if (!plugin.PrepareValues(parameters)) return;

                // The plugin's edited level list is read back; an entry that does not parse
                // becomes 0.
                if (parameters.ContainsKey("zoom_levels")) {
                    string[] sic = parameters["zoom_levels"].Split(';');
                    savingLevels = new int[sic.Length];
                    for (int i = 0; i < sic.Length; i++) {
                        int.TryParse(sic[i], out savingLevels[i]);
                    }
                }
                if (!savemap.InitializeArea(savingLevels, Selection.GetSelectedAreaBoundaryLL())) return;
            }
            else {
                // Single-level plugins save the current zoom level only.
                if (!plugin.PrepareValues(parameters)) return;
                if (!savemap.InitializeArea(new int[] { m_mapControl.ZoomLevel }, Selection.GetSelectedAreaBoundaryLL())) return;
            }

            bool writeCopyrightOnBitmap;
            if (parameters.ContainsKey("copyright_in_metadata") && bool.TryParse(parameters["copyright_in_metadata"], out writeCopyrightOnBitmap)) {
                if (writeCopyrightOnBitmap) {
                    savemap.writeCopyrightOnBitmap = false;
                }
            }

            if (parameters.ContainsKey("image_contrast")) {
                float black, white;
                // Contrast comes as "black;white"; anything but two parseable floats is ignored.
                string[] sic = parameters["image_contrast"].Split(';');
                if (sic.Length == 2 &&
                    float.TryParse(sic[0], out black) && float.TryParse(sic[1], out white)) {
                    savemap.imageContrast = new float[] { black, white };
                }
            }

            savemap.SaveMapFinished += new SaveMapBackground.delegateSaveMapFinished(savemap_SaveMapFinished);
            // Waypoints and tracks are drawn into the saved image only when they are currently
            // visible.
            if (WptTrack.Visible) {
                savemap.UserPaint += new SaveMapBackground.delegateUserPaint(m_WptTrack.OnPaint);
            }
            FormMainUI.MapSaveStarted(fullFilename);

            // Each job adds its sources here, and savemap_SaveMapFinished removes them, so the
            // list empties only when every job has ended. Jobs end on pool threads, so the list
            // is changed under its lock.
            lock (m_savingInProgress)
                m_savingInProgress.AddRange(savemap.UsedMapSources);

            // The job runs on a pool thread; its end is handled by savemap_SaveMapFinished.
            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(savemap.BackgroundJob));
        }

        //------------------------------------------------------------------------------------------
        public void SaveMaps(IMapSavePlugin plugin, string fullFilename, Waypoint[] waypoints, double perimeter, bool withWptTrk)
        {
            // Writes one file per waypoint, each covering an area around it at the current zoom,
            // without the selection polygon and without calling PrepareValues.
            int n = 1;
            if (m_mapSourceLayer != null) {
                n += m_mapSourceLayer.Count;
            }
            IMapSourcePlugin [] maps = new IMapSourcePlugin[n];
            maps[0] = m_mapSource;
            for (int i = 1; i < n; i++) {
                maps[i] = m_mapSourceLayer[i - 1];
            }

            for (int i = 0; i < waypoints.Length; i++) {
                // Files are named "<base>_<index>_<waypoint name><ext>" in the same folder, with
                // invalid file-name characters turned into '_'; "map.png" and waypoint 2 named
                // "A/B" give "map_2_A_B.png".
                string fullName = Path.GetFileNameWithoutExtension(fullFilename);
                fullName += "_" + i + "_" + waypoints[i].name;
                foreach (char c in Path.GetInvalidFileNameChars()) {
                    fullName = fullName.Replace(c, '_');
                }
                fullName += Path.GetExtension(fullFilename);
                fullName = Path.Combine(Path.GetDirectoryName(fullFilename), fullName);

                // 測地線航法(Ellipsoid)から矩形範囲を求める
                RectangleF rect = new RectangleF();
                Ellipsoid ellipsoid = new Ellipsoid();
                ellipsoid.position = waypoints[i];
                // Two destination points lie perimeter metres from the waypoint on the opposite
                // bearings 315 and 135 degrees; the first sets X and Y, and the differences to the
                // second set Width and Height.
                ellipsoid.GetDestinationPoint(perimeter, 315.0);
                rect.X = (float)ellipsoid.longitude2;
                rect.Y = (float)ellipsoid.latitude2;
                ellipsoid.GetDestinationPoint(perimeter, 135.0);
                rect.Width = (float)(ellipsoid.longitude2 - rect.X);
                rect.Height = (float)(ellipsoid.latitude2 - rect.Y);

                SaveMapBackground savemap = new SaveMapBackground(maps, plugin, fullName, null);

                // A waypoint whose area cannot be initialised is skipped and the rest still run.
                if (!savemap.InitializeArea(new int[] { m_mapControl.ZoomLevel }, rect)) continue;

                savemap.SaveMapFinished += new SaveMapBackground.delegateSaveMapFinished(savemap_SaveMapFinished);

                if (withWptTrk) {
                    // Here withWptTrk alone decides whether waypoints and tracks are drawn,
                    // whatever their visibility.
                    savemap.UserPaint += new SaveMapBackground.delegateUserPaint(m_WptTrack.OnPaint);
                }
                FormMainUI.MapSaveStarted(fullFilename);

                lock (m_savingInProgress)
                    m_savingInProgress.AddRange(savemap.UsedMapSources);

                System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(savemap.BackgroundJob));
            }
        }

        //------------------------------------------------------------------------------------------
        private void savemap_SaveMapFinished(SaveMapBackground sender)
        {
            // Runs when a job ends; removing a handler that was never added leaves the event
            // unchanged.
            sender.UserPaint -= new SaveMapBackground.delegateUserPaint(m_WptTrack.OnPaint);

            bool allFinished;
            // Jobs that end at the same time, each on its pool thread, take turns.
            lock (m_savingInProgress) {
                // List.Remove takes out one occurrence per source, so a source still used by
                // another running job stays listed.
                for (int i = 0; i < sender.UsedMapSources.Length; i++) {
                    m_savingInProgress.Remove(sender.UsedMapSources[i]);
                }

                allFinished = m_savingInProgress.Count == 0;
                if (allFinished) {
                    // With no job left the abort flag is cleared so later jobs are not aborted.
                    SaveMapBackground.AbortAllJobs = false;
                }
            }
            // The UI is told whether this was the last running job.
            FormMainUI.MapSaveFinished(sender.Filename, allFinished);
        }

        //------------------------------------------------------------------------------------------
        public void CreateSelectionWptTrk(double gridSize)
        {
            // gridSize is in metres. First the centroid of visible waypoints and all points of
            // visible tracks is found; with no such point nothing changes.
            double latsum = 0.0, lonsum = 0.0;
            int n = 0;

            if (m_WptTrack.WaypointCount > 0) {
                foreach (Waypoint wpt in m_WptTrack.Waypoints) {
                    if (wpt.visible) {
                        latsum += wpt.latitude;
                        lonsum += wpt.longitude;
                        n++;
                    }
                }
            }
            if (m_WptTrack.TrackCount > 0) {
                foreach (Track track in m_WptTrack.Tracks) {
                    if (track.visible) {
                        foreach (TrackSegment trkseg in track.segments) {
                            foreach (TrackPoint trkpt in trkseg.points) {
                                latsum += trkpt.latitude;
                                lonsum += trkpt.longitude;
                                n++;
                            }
                        }
                    }
                }
            }
            if (n == 0) return;

            Ellipsoid ellipsoid = new Ellipsoid();
            ellipsoid.longitude = lonsum / n;
            ellipsoid.latitude = latsum / n;
            ellipsoid.longitude2 = ellipsoid.longitude + 0.1;
            ellipsoid.latitude2 = ellipsoid.latitude;
            // Metres per degree at the centroid, measured over a 0.1 degree step in longitude and
            // then in latitude and divided by 0.1.
            double distLon = ellipsoid.GetDistance() / 0.1;
            ellipsoid.longitude2 = ellipsoid.longitude;
            ellipsoid.latitude2 = ellipsoid.latitude + 0.1;
            double distLat = ellipsoid.GetDistance() / 0.1;
            double distDest = gridSize;

            // Cell size in degrees. If 0.1 degree of longitude measures 9000 m, distLon is 90000 m
            // per degree and a 1000 m grid gives gridx ≈ 0.0111 degree.
            double gridx = distDest / distLon;
            double gridy = distDest / distLat;

            // あたり判定に使うリスト
            List<TrackPoint> trkpts = new List<TrackPoint>();
            // Wpt
            if (m_WptTrack.WaypointCount > 0) {
                foreach (Waypoint wpt in m_WptTrack.Waypoints) {
                    if (wpt.visible) {
                        // The same points are collected again, now to mark grid cells.
                        trkpts.Add((TrackPoint)wpt);
                    }
                }
            }
            // Trk
            if (m_WptTrack.TrackCount > 0) {
                foreach (Track track in m_WptTrack.Tracks) {
                    if (track.visible)
                        foreach (TrackSegment trkseg in track.segments) {
                            foreach (TrackPoint trkpt in trkseg.points) {
                                trkpts.Add(trkpt);
                            }
                        }
                }
            }

            // 各点のマージンを付けて属する格子座標を求める
            Dictionary<int, List<int>> gridXY = new Dictionary<int, List<int>>();
            foreach (TrackPoint trkpt in trkpts) {
                // Cell index is floor(coordinate / cell size), so negative coordinates round
                // downwards and each cell keeps the same width.
                int thisX = (int)(Math.Floor(trkpt.longitude / gridx));
                int thisY = (int)(Math.Floor(trkpt.latitude / gridy));
                // Marks offsets -1 to 2 on each axis around the cell with the four corners
                // skipped, 12 cells in all, as a margin; the loop names are crossed but the block
                // is symmetric, so the cells are the same.
                for (int y = -1; y < 2 + 1; y++) {
                    for (int x = -1; x < 2 + 1; x++) {
                        if (y == -1 && x == -1) continue;
                        if (y == -1 && x == 2) continue;
                        if (y == 2 && x == -1) continue;
                        if (y == 2 && x == 2) continue;
                        int appendX = thisX + y;
                        int appendY = thisY + x;
                        // gridXY maps each column X to its marked rows Y, without duplicates.
                        if (gridXY.ContainsKey(appendX)) {
                            if (!gridXY[appendX].Contains(appendY)) {
                                gridXY[appendX].Add(appendY);
                            }
                        } else {
                            List<int> tmp = new List<int>();
                            tmp.Add(appendY);
                            gridXY.Add(appendX, tmp);
                        }
                    }
                }
            }
            // もはやパラメータ以外の利点が怪しいので解放
            trkpts.Clear();

            // gridの(x,y)の配列の辞書から外殻だけを求める
            List<int> explore = new List<int>();
            List<int[]> XYtable = new List<int[]>();
            // 左右方向に中抜けしてるの取り除いておく
            foreach (KeyValuePair<int, List<int>> xy in gridXY) {
                int nowX = xy.Key;
                xy.Value.Sort();
                foreach (int y in xy.Value) {
                    if (!xy.Value.Contains(y - 1) ||
                        !xy.Value.Contains(y + 1) ||
                        !gridXY.ContainsKey(nowX - 1) ||
                        !gridXY[nowX - 1].Contains(y) ||
                        !gridXY.ContainsKey(nowX + 1) ||
                        !gridXY[nowX + 1].Contains(y)) {
                        XYtable.Add(new int[] { xy.Key, y });
                    }
                }
            }
            // gridXYはもはや不要
            gridXY.Clear();

            List<int[]> result = new List<int[]>();
            List<int[]> subResult = new List<int[]>();
            // Each pass traces one outline from the remaining edge cells and merges it into
            // subResult if it closes, until no edge cell is left.
            do {
                // Sorted by X then Y; BinarySearch below needs this order, and [0] becomes the
                // lowest cell of the leftmost column, the start of the trace.
                XYtable.Sort(new XYcomparer());

                // 始点は[0]
                int add = 0;
                int startX = XYtable[0][0];
                int startY = XYtable[0][1];
                result.Add(new int[] { startX, startY });
                int beforeX = startX;
                int beforeY = startY;
                // explore collects XYtable indices reached; the table is not changed while
                // tracing, so they stay valid.
                explore.Clear();

                // 8近傍探索
                // 全てなかったら終了
                // 始点と同じ座標が返ってきたら終了
                bool flag;
                // Walks the outline: from the current cell its eight neighbours are tried starting
                // at direction add, and the first one found in XYtable becomes the next cell.
                do {
                    flag = true;
                    int XX = 0;
                    int YY = 0;
                    // 8近傍を時計回りに探索
                    for (int j = 0; j < 8; j++) {
                        // Directions 0 to 7 are the (X, Y) offsets (0,-1), (-1,-1), (-1,0),
                        // (-1,+1), (0,+1), (+1,+1), (+1,0), (+1,-1).
                        switch (add) {
                            case 0:
                                XX = beforeX;
                                YY = beforeY - 1;
                                break;
                            case 1:
                                XX = beforeX - 1;
                                YY = beforeY - 1;
                                break;
                            case 2:
                                XX = beforeX - 1;
                                YY = beforeY;
                                break;
                            case 3:
                                XX = beforeX - 1;
                                YY = beforeY + 1;
                                break;
                            case 4:
                                XX = beforeX;
                                YY = beforeY + 1;
                                break;
                            case 5:
                                XX = beforeX + 1;
                                YY = beforeY + 1;
                                break;
                            case 6:
                                XX = beforeX + 1;
                                YY = beforeY;
                                break;
                            case 7:
                                XX = beforeX + 1;
                                YY = beforeY - 1;
                                break;
                        }
                        int index = XYtable.BinarySearch(new int[] { XX, YY }, new XYcomparer());
                        if (index >= 0) {
                            // あったので登録
                            if (!explore.Contains(index)) {
                                explore.Add(index);
                            }
                            flag = false;
                            break;
                        }
                        // Moves to the next direction, wrapping from 7 to 0.
                        add = ++add % 8;
                    }
                    // The next search starts three directions back from where a neighbour was
                    // found, since (add + 5) mod 8 equals add - 3; found at 6, it starts at 3.
                    // This keeps the walk against the outline.
                    add = (add + 5) % 8;
                    // 始点に戻ったら探索終了
                    if (XX == startX && YY == startY) break;
                    result.Add(new int[] { XX, YY });
                    beforeX = XX;
                    beforeY = YY;

                    // もう探索できる点がないなら
                    if (flag) break;
                } while (true);

                // 有効な外殻があったか？
                if (flag) {
                    // No closed outline: if no cell was reached, index 0, the start cell, is
                    // marked so it is removed and the outer loop moves on.
                    if (explore.Count == 0) {
                        // 探索できるところがなかったら終わり＝1点だけ
                        explore.Add(0);
                    }
                } else {
                    // 右回りか左回りに連結
                    if (subResult.Count == 0) {
                        // The first closed outline becomes the base polygon.
                        subResult.AddRange(result);
                    } else {
                        // Finds the polygon vertex nearest to this outline's first cell, then the
                        // outline cell nearest to that vertex; dist carries over, so reverse
                        // changes only when a cell is nearer than the first link.
                        int index = 0;
                        int dist = Int32.MaxValue;
                        for (int i = 0; i < subResult.Count; i++) {
                            int da = distXY(subResult[i], result[0]);
                            if (da < dist) {
                                dist = da;
                                index = i;
                            }
                        }
                        int reverse = 0;
                        for (int i = 0; i < result.Count; i++) {
                            int da = distXY(subResult[index], result[i]);
                            if (da < dist) {
                                dist = da;
                                reverse = i;
                            }
                        }
                        // Rotates the outline so it starts and ends at cell reverse: [A,B,C,D]
                        // with reverse 2 becomes [C,D,A,B,C].
                        List<int[]> resorted = result.GetRange(0, reverse + 1);
                        result.RemoveRange(0, reverse);
                        result.AddRange(resorted);
                        // The polygon vertex S is doubled and the rotated outline goes between the
                        // copies, giving ...S,C,D,A,B,C,S..., so the polygon steps to the outline,
                        // runs round it and returns over the same link.
                        subResult.Insert(index, subResult[index]);
                        subResult.InsertRange(index + 1, result);
                    }
                }

                // 使った点は取り除いておく
                explore.Sort();
                // Removing in descending index order keeps the indices still to be removed valid;
                // cells of a trace that did not close are removed too and their outline is
                // dropped.
                explore.Reverse();
                foreach (int e in explore) {
                    XYtable.RemoveAt(e);
                }
                // result更新
                result.Clear();
                // while(explore.count>0)でないのは孤立点は使わないから
                // 有効な外殻が完成しなかったもの(始点を一周しなかったもの)は捨てられる
            } while (XYtable.Count > 0);
            // resultを核としてsubresultとの連結が完成
            // 有効な戻り値になる可能性のあるSubResultの有効な点数
            if (subResult.Count < 3) return;

            // 座標獲得
            EarthPosition[] listED = new EarthPosition[subResult.Count];
            // Fewer than three vertices leave the selection as it was. Each cell index times cell
            // size gives the cell's lower-left corner in degrees, e.g. X = 9000 with gridx 0.0111
            // gives longitude 99.9.
            int k = 0;
            foreach (int[] ep in subResult) {
                EarthPosition now = new EarthPosition();
                now.longitude = ep[0] * gridx;
                now.latitude = ep[1] * gridy;
                listED[k++] = now;
            }
            // The traced polygon replaces the current selection.
            Selection.SelectionArea = listED;
        }

        //------------------------------------------------------------------------------------------
        private int distXY(int[] a, int[] b)
        {
            // Squared distance, enough for comparisons; (0,0) and (3,4) give 25.
            return (a[0] - b[0]) * (a[0] - b[0]) + (a[1] - b[1]) * (a[1] - b[1]);
        }

        //------------------------------------------------------------------------------------------
        public static WptTrack WptTrack
        {
            // Static shortcut to the single instance's store.
            get { return m_instance.m_WptTrack; }
        }

        //------------------------------------------------------------------------------------------
        public void RemoveWaypointsTracks(object[] items)
        {
            // Items that are neither Track nor Waypoint are ignored; the map is repainted once
            // afterwards.
            foreach (object obj in items) {
                if (obj is Track) {
                    m_WptTrack.Tracks.Remove((Track)obj);
                }
                if (obj is Waypoint) {
                    m_WptTrack.Waypoints.Remove((Waypoint)obj);
                }
            }
            m_mapControl.Invalidate();
        }

        //------------------------------------------------------------------------------------------
        class XYcomparer : IComparer<int[]>
        {
            public int Compare(int[] x, int[] y)
            {
                // Orders cells by X, then by Y, as both Sort and BinarySearch above expect.
                if (x[0] == y[0] && x[1] == y[1]) return 0;
                if (x[0] == y[0]) return x[1].CompareTo(y[1]);
                return x[0].CompareTo(y[0]);
            }
        }

        //------------------------------------------------------------------------------------------
        internal void SetLivePosition(string name, EarthPosition position, string symbol)
        {
            // A null position removes the named marker; the loop breaks right after Remove because
            // changing a list inside foreach would throw.
            if (position == null) {
                if (m_livePosition != null) {
                    foreach (Waypoint waypoint in m_livePosition) {
                        if (waypoint.name == name) {
                            m_livePosition.Remove(waypoint);
                            m_mapControl.Invalidate();
                            break;
                        }
                    }
                }
                return;
            }

            EarthPosition fromPosition = null;
            Waypoint livePoint = null;
            if (m_livePosition == null) {
                m_livePosition = new List<Waypoint>();
            }
            // The first marker with this name is the one updated.
            foreach (Waypoint wpt in m_livePosition) {
                if (wpt.name == name) {
                    livePoint = wpt;
                    break;
                }
            }
            // A new marker is added and the view is centred on it below; an existing one that has
            // not moved returns without redrawing.
            if (livePoint == null) {
                livePoint = new Waypoint(position);
                livePoint.name = name;
                livePoint.symbol = symbol;
                livePoint.visible = true;
                m_livePosition.Add(livePoint);
            } else {
                fromPosition = new EarthPosition(livePoint.latitude, livePoint.longitude);
                if (fromPosition.IsSamePosition(position)) return;
                livePoint.latitude = position.latitude;
                livePoint.longitude = position.longitude;
            }
            // Pixel positions of all markers are recalculated after any move.
            RecalculateMapLivePositions();

            if (fromPosition == null) {
                PositionCenter = position;
                return;
            }

            // When both old and new positions are in view, the view pans by the same amount so the
            // marker keeps its screen spot: centre + (new - old). Centre 35.00, marker 35.10 to
            // 35.12 gives centre 35.02. fromPosition is reused to hold the new centre.
            if (IsInsideView(position) && IsInsideView(fromPosition)) {
                fromPosition.latitude = PositionCenter.latitude + position.latitude - fromPosition.latitude;
                fromPosition.longitude = PositionCenter.longitude + position.longitude - fromPosition.longitude;
                PositionCenter = fromPosition;
                return;
            }
            // Otherwise the view stays and is only repainted, so the marker can leave it.
            m_mapControl.Invalidate();
        }

        //------------------------------------------------------------------------------------------
        internal void SetReplayPosition(string key, string label, EarthPosition position, string symbol)
        {
            // Works like SetLivePosition but by key and without moving the view; null removes the
            // key if present and repaints.
            if (position == null) {
                if (m_replayPosition != null) {
                    if (m_replayPosition.ContainsKey(key)) {
                        m_replayPosition.Remove(key);
                    }
                }
                m_mapControl.Invalidate();
                return;
            }

            EarthPosition fromPosition = null;
            Waypoint waypoint = null;
            if (m_replayPosition == null) {
                m_replayPosition = new Dictionary<string, Waypoint>();
            } else {
                if (m_replayPosition.ContainsKey(key)) {
                    waypoint = m_replayPosition[key];
                }
            }
            if (waypoint == null) {
                waypoint = new Waypoint(position);
                waypoint.name = label;
                waypoint.symbol = symbol;
                waypoint.visible = true;
                m_replayPosition.Add(key, waypoint);
            } else {
                fromPosition = new EarthPosition(waypoint.latitude, waypoint.longitude);
                // An unchanged position returns without recalculating or repainting.
                if (fromPosition.IsSamePosition(position)) return;
                waypoint.latitude = position.latitude;
                waypoint.longitude = position.longitude;
            }
            RecalculateMapLivePositions();
            m_mapControl.Invalidate();
        }

        //------------------------------------------------------------------------------------------
        private void RecalculateMapLivePositions()
        {
            // Called after a Mapping rebuild and after marker moves so markers are drawn at
            // current pixels.
            if (m_livePosition != null) {
                m_WptTrack.RecalculateWptPositions(m_livePosition);
            }
            if (m_replayPosition != null) {
                m_WptTrack.RecalculateWptPositions(m_replayPosition.Values);
            }
        }

        //------------------------------------------------------------------------------------------
        private void m_mapControl_UserPaint(Graphics graphics, Rectangle mapViewRectangle, bool ignoreVisibleSelected)
        {
            if (m_livePosition != null) {
                // Live markers are painted before replay markers, so replay markers end up on top.
                m_WptTrack.PaintWaypoints(m_livePosition, graphics, mapViewRectangle, ignoreVisibleSelected);
            }
            if (m_replayPosition != null) {
                m_WptTrack.PaintWaypoints(m_replayPosition.Values, graphics, mapViewRectangle, ignoreVisibleSelected);
            }
        }

        //------------------------------------------------------------------------------------------
        public float DistanceUnitCoef
        {
            get {
                float coef = 1.0f;
                // Metres per unit; "m" and any unknown code give 1.
                switch (DistanceUnit) {
                    case @"km":
                        coef = 1000f;
                        break;
                    case @"nm":
                        coef = 1852f;
                        break;
                    case @"mi":
                        coef = 1609.344f;
                        break;
                    case @"yard":
                        coef = 0.9144f;
                        break;
                }
                return coef;
            }
        }

        //------------------------------------------------------------------------------------------
        public string ToDistance(float value)
        {
            // value is in metres. Fewer decimals are shown as the number grows: below 10 up to
            // three, below 100 two, below 1000 one, else none. 1500 m in km gives "1.5 km";
            // 12345.6 m in m gives "12346 m".
            value /= DistanceUnitCoef;
            string str;
            if (value < 10f) {
                str = "{0:0.###} ";
            } else if (value < 100f) {
                str = "{0:0.##} ";
            } else if (value < 1000f) {
                str = "{0:0.#} ";
            } else {
                str = "{0:0} ";
            }
            return string.Format(str + DistanceUnit, value);
        }

        //------------------------------------------------------------------------------------------
        public override string HumanName
        {
            // Name shown for this settings page; FileName is the key it is stored under.
            get { return @"General"; }
        }
        public override string FileName
        {
            get { return @"general"; }
        }
        //------------------------------------------------------------------------------------------
        public override Dictionary<string, object> GetDefaultSettings()
        {
            // Array values list the choices; the Settings setter applies the first element when it
            // receives an array.
            Dictionary<string, object> defaults = new Dictionary<string, object>();

            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            localAppData = System.IO.Path.Combine(localAppData, "TerraIncognita");
            defaults.Add("Cache_path", System.IO.Path.Combine(localAppData, "Cache"));
            defaults.Add("Overlay_saved_maps", 0);
            defaults.Add("Subsample_tiles", true);
            defaults.Add("Tile_borders", false);
            defaults.Add("Position_format", new string[] {
                "D",
                "D.M",
                "D.M.S",
                "UTM",
            });
            defaults.Add("Proxy_server", string.Empty);
            defaults.Add("Proxy_username", string.Empty);
            defaults.Add("Proxy_password", string.Empty);
            defaults.Add("Offline", false);
            defaults.Add("DistanceUnit", new string[] {
                "m",
                "km",
                "nm",
                "mi",
                "yard",
            });

            // Language choices start with "default"; the key is left out when no language list
            // exists.
            if (Languages.AllLanguages != null) {
                List<string> source = new List<string>(Languages.AllLanguages);
                source.Insert(0, "default");
                defaults.Add("Language", source.ToArray());
            }

            return defaults;
        }
        //------------------------------------------------------------------------------------------
        public override Dictionary<string, object> Settings
        {
            get {
                return base.Settings;
            }
            set {
                // The base class stores the values first; each known key is then applied, unknown
                // keys are ignored. Values are cast directly, so a value of the wrong type throws
                // InvalidCastException, and Tile_borders needs the control already set.
                base.Settings = value;
                foreach (KeyValuePair<string, object> pair in value) {
                    switch (pair.Key) {
                        case "Subsample_tiles":
                            SubsampleTiles = (bool)pair.Value;
                            break;
                        case "Tile_borders":
                            m_mapControl.TileBordersVisible = (bool)pair.Value;
                            break;
                        case "Position_format":
                            // An array value means the list of choices, so its first element is
                            // used.
                            if (pair.Value.GetType().Name == "String[]") {
                                PositionFormatString = ((String[])pair.Value)[0];
                            } else {
                                PositionFormatString = (String)pair.Value;
                            }
                            break;
                        case "Proxy_server":
                            string proxy = (string)pair.Value;
                            // An empty server turns the proxy off; username and password are
                            // stored either way.
                            if (String.IsNullOrEmpty(proxy)) {
                                Network.useProxy = false;
                            } else {
                                Network.useProxy = true;
                                Network.proxyServer = proxy;
                            }
                            break;
                        case "Proxy_username":
                            Network.proxyUserName = (string)pair.Value;
                            break;
                        case "Proxy_password":
                            Network.proxyPasswd = (string)pair.Value;
                            break;
                        case "Cache_path":
                            CachedFiles.PathRoot = (string)pair.Value;
                            break;
                        case "Overlay_saved_maps":
                            SaveMapBackground.OverlaySavedMaps = (int)pair.Value;
                            break;
                        case "Offline":
                            // Going from offline to online finishes every started source and
                            // clears the list, so SetMapSourceLayer will call Start again for a
                            // layer.
                            if (Network.Offline && !((bool)pair.Value)) {
                                // Changed from offline to online
                                CloseStartedMapSources();
                            }
                            Network.Offline = (bool)pair.Value;
                            break;
                        case "Language":
                            if (pair.Value.GetType().Name == "String[]") {
                                Languages.SetLanguage(((String[])pair.Value)[0]);
                            } else {
                                Languages.SetLanguage((String)pair.Value);
                            }
                            break;
                        case "DistanceUnit":
                            if (pair.Value.GetType().Name == "String[]") {
                                DistanceUnit = ((String[])pair.Value)[0];
                            } else {
                                DistanceUnit = (String)pair.Value;
                            }
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Static initializers run in textual order, so m_instance is built before Selection; the
        /// constructor does not use Selection.
        /// </summary>
        private static MainClass m_instance = new MainClass();
        /// <summary>
        /// Shared selection: it receives the control's handlers in SetMapControlInstance and each
        /// new Mapping in SetZoomLevel.
        /// </summary>
        public static SelectedArea Selection = new SelectedArea();
    }
}
