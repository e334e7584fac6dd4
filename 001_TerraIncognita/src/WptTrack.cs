/*
 * Keeps the map's waypoint and track overlay: a single stChangeset holds every loaded item, and
 * the current Mapping turns their earth coordinates into pixel positions. Import and export
 * handlers are found by reflection and keyed by file extension. Loading and appending invalidate
 * pixel positions, and OnPaint recomputes what is stale before it draws tracks and then waypoints.
 * Symbol icons come from a list file on first use, and an encoded-polyline reader turns HTML page
 * text into a track. MultiAddWaypoint gives map clicks sequentially named waypoints.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;

namespace TerraIncognita
{
    /// <summary>
    /// Plugin that owns the overlay data and drawing, with its settings exposed through the
    /// MyPluginSettings base.
    /// </summary>
    class WptTrack : MyPluginSettings
    {
        #region Ui properties
        /// <summary>
        /// Static colours are shared by every instance, so a Settings assignment on any instance
        /// changes what all of them paint.
        /// </summary>
        internal static Color colorTrack = Color.Crimson;
        internal static Color colorWaypoint = Color.OrangeRed;
        /// <summary>
        /// Alpha 192 of 255 makes label backgrounds partly see-through, and PaintWaypoints skips
        /// the fill entirely when alpha is 0.
        /// </summary>
        internal static Color colorWaypointBackground = Color.FromArgb(192, Color.White);
        #endregion

        #region Private fields
        private Mapping m_mapping;
        private stChangeset m_changeset;

        /// <summary>
        /// Symbol name to bitmap; several names can point to the same Bitmap object when the list
        /// file gives aliases.
        /// </summary>
        private Dictionary<string, Bitmap> m_wptIcons = new Dictionary<string, Bitmap>();
        /// <summary>
        /// Keyed by each handler's FileExtension, while lookups use the lowercased
        /// Path.GetExtension result with its leading dot, so only keys in that form are ever
        /// matched.
        /// </summary>
        private Dictionary<string, IWaypointTrackImport> m_importFiles;
        private Dictionary<string, IWaypointTrackExport> m_exportFiles;
        #endregion

        /// <summary>
        /// When false, OnPaint draws nothing unless the caller passes ignoreVisibleSelected.
        /// </summary>
        public bool Visible = true;
        #region Private settings
        private Font fontWaypointText = new Font("SansSerif", 7f);
        private Color colorSelected = Color.FromArgb(192, Color.Yellow);
        private float minTrackLineWidth = 2f;
        /// <summary>
        /// Base position error in earth units; divided by a pixel resolution it sizes track widths
        /// and waypoint circles in pixels.
        /// </summary>
        private float PositonError = 3f;
        /// <summary>
        /// Icon scale in percent, used for any waypoint whose own iconScale is not positive.
        /// </summary>
        private int iconScalePercent = 100;
        #endregion

        public FormWaypoints m_formWaypoints = null;
        public FormTracks m_formTracks = null;
        public MultiAddWaypoint m_multiAddWaypoint = null;

        /// <summary>
        /// Builds the extension-to-handler maps once, so the file filters and load/save dispatch
        /// depend only on what is registered here.
        /// </summary>
        public WptTrack()
            : base()
        {
            // find import file types
            m_importFiles = new Dictionary<string, IWaypointTrackImport>();
            m_exportFiles = new Dictionary<string, IWaypointTrackExport>();
            // Every class in this assembly is scanned; one class may implement both interfaces and
            // then gets two separate instances.
            Type[] types = GetType().Assembly.GetTypes();
            foreach (Type type in types)
            {
                if (type.IsClass)
                {
                    if (typeof(IWaypointTrackImport).IsAssignableFrom(type))
                    {
                        IWaypointTrackImport item = (IWaypointTrackImport)Activator.CreateInstance(type);
                        // Dictionary.Add throws on a repeated key, so two handlers with the same
                        // FileExtension make construction fail.
                        m_importFiles.Add(item.FileExtension, item);
                    }
                    if (typeof(IWaypointTrackExport).IsAssignableFrom(type))
                    {
                        IWaypointTrackExport item = (IWaypointTrackExport)Activator.CreateInstance(type);
                        m_exportFiles.Add(item.FileExtension, item);
                    }
                }
            }
        }

        #region Defaults
        public Color DefaultColorWaypoint { get { return colorWaypoint; } }
        public Color DefaultColorWaypointBackground { get { return colorWaypointBackground; } }
        public Font DefaultFontWaypointText { get { return fontWaypointText; } }
        public int DefaultIconScale { get { return iconScalePercent; } }
        #endregion

        #region UpdateWptPositions
        /// <summary>
        /// Changes coordinates after map projection change
        /// </summary>
        /// <param name="value"></param>
        public void SetMapping(Mapping value)
        {
            // The new mapping is stored even when null, which makes later recalculations return
            // early until a mapping is set again.
            m_mapping = value;
            if (m_mapping != null && m_changeset != null)
            {
                if (m_changeset.m_waypoints != null && m_changeset.m_waypoints.Count > 0)
                {
                    RecalculateWptPositions(m_changeset.m_waypoints);
                }
                if (m_changeset.m_tracks != null && m_changeset.m_tracks.Count > 0)
                {
                    foreach (Track track in m_changeset.m_tracks)
                    {
                        RecalculateTrackPositions(track);
                    }
                }
            }
        }

        /// <summary>
        /// Projects each waypoint to pixels, stores its local pixel resolution and fills a missing
        /// icon from its symbol; without a mapping it changes nothing.
        /// </summary>
        internal void RecalculateWptPositions(ICollection<Waypoint> waypoints)
        {
            if (m_mapping == null) { return; }
            // Icons must be loaded before GetSymbolIcon is used, or every symbol lookup would
            // return null.
            if (m_wptIcons.Count == 0) { LoadWptIcons(); }
            foreach (Waypoint wpt in waypoints)
            {
                // XY becomes non-empty here, which stops OnPaint from calling this method again
                // for the same data.
                wpt.XY = m_mapping.Earth2Pixel(wpt);
                wpt.pixResolution = (float)m_mapping.GetPixelResolution(wpt);
                if (wpt.icon == null && !string.IsNullOrEmpty(wpt.symbol))
                {
                    wpt.icon = GetSymbolIcon(wpt.symbol);
                }
            }
        }

        /// <summary>
        /// Projects every point of every segment; each segment keeps one resolution value, which
        /// PaintTrack uses for its line width.
        /// </summary>
        private void RecalculateTrackPositions(Track track)
        {
            if (m_mapping == null) { return; }
            foreach (TrackSegment trkseg in track.segments)
            {
                for (int pointIx = 0; pointIx < trkseg.points.Length; pointIx++)
                {
                    trkseg.points[pointIx].XY = m_mapping.Earth2Pixel(trkseg.points[pointIx]);
                }
                // The middle point stands for the whole segment, e.g. with 5 points index 5 / 2 =
                // 2 is sampled; a segment with no points would fail here, which AppendTrack
                // prevents by dropping such segments.
                trkseg.pixResolution = (float)m_mapping.GetPixelResolution(trkseg.points[trkseg.points.Length / 2]);
            }
            // Clearing the flag keeps OnPaint from reprojecting this track on every repaint.
            track.invalidateXY = false;
        }
        #endregion

        #region Load icons
        bool IconsLoaded = false;
        /// <summary>
        /// Reads icons/waypoint_icons.lst next to the entry assembly; each line is a file name then
        /// ';'-separated symbol names, with '#' starting a comment, e.g. "a.png; Flag; Red" maps
        /// both "Flag" and "Red" to one bitmap.
        /// </summary>
        internal void LoadWptIcons()
        {
            if (IconsLoaded) { return; }
            // Set before reading, so a missing folder or unreadable list is reported once and
            // never retried.
            IconsLoaded = true;
            string assFile = Assembly.GetEntryAssembly().Location;
            assFile = Path.GetDirectoryName(assFile);
            assFile = Path.Combine(assFile, "icons");
            try
            {
                // A missing folder reaches the DirectoryNotFoundException handler below, and any
                // other failure reaches the general handler.
                StreamReader strm = new StreamReader(Path.Combine(assFile, "waypoint_icons.lst"));
                while (!strm.EndOfStream)
                {
                    string line = strm.ReadLine();
                    if (!string.IsNullOrEmpty(line))
                    {
                        // Everything from '#' on is dropped, so a line holding only a comment ends
                        // up empty and is skipped.
                        int ix = line.IndexOf('#');
                        if (ix >= 0)
                        {
                            line = line.Substring(0, ix);
                        }
                        if (!string.IsNullOrEmpty(line))
                        {
                            // names[0] is the image file; names from index 1 on are the symbols
                            // that share it, so a line with no ';' loads an image but registers no
                            // names.
                            string[] names = line.Split(new char[] { ';' });
                            string fileName = names[0].Trim();
                            try
                            {
                                fileName = Path.Combine(assFile, fileName);
                                Bitmap icon = (Bitmap)Bitmap.FromFile(fileName);
                                if (icon != null)
                                {
                                    for (int nmIx = 1; nmIx < names.Length; nmIx++)
                                    {
                                        string name = names[nmIx].Trim();
                                        // When a symbol name repeats across lines, the first
                                        // bitmap loaded keeps it.
                                        if (!string.IsNullOrEmpty(name) && !m_wptIcons.ContainsKey(name))
                                        {
                                            m_wptIcons.Add(name, icon);
                                        }
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }
                strm.Close();
            }
            catch (DirectoryNotFoundException)
            {
                string err = "Missing waypoint icons folder!";
                // The first error creates a status entry and keeps its id; later errors pass that
                // id to reuse the entry.
                if (StatusErrorId == 0)
                { StatusErrorId = FormMainUI.StatusText(err); }
                else { FormMainUI.StatusText(StatusErrorId, err); }
            }
            catch (Exception ex)
            {
                string err = ex.Message;
                if (StatusErrorId == 0)
                { StatusErrorId = FormMainUI.StatusText(err); }
                else { FormMainUI.StatusText(StatusErrorId, err); }
            }
        }

        /// <summary>
        /// Static, so every instance writes its icon errors into the same status entry.
        /// </summary>
        static int StatusErrorId = 0;

        internal string[] GetSymbolNames()
        {
            if (m_wptIcons.Count == 0) { LoadWptIcons(); }
            string[] result = new string[m_wptIcons.Count];
            m_wptIcons.Keys.CopyTo(result, 0);
            return result;
        }

        /// <summary>
        /// Exact match is tried first, then a case-insensitive scan; returns null when no name
        /// matches, including when icons failed to load.
        /// </summary>
        internal Bitmap GetSymbolIcon(string name)
        {
            if (m_wptIcons.ContainsKey(name))
            {
                return m_wptIcons[name];
            }
            // Linear over all names, so this fallback costs one ToLower pair per icon name.
            foreach (KeyValuePair<string, Bitmap> item in m_wptIcons)
            {
                if (item.Key.ToLower() == name.ToLower())
                {
                    return item.Value;
                }
            }
            return null;
        }
        #endregion

        #region OnPaint
        /// <summary>
        /// Draws all tracks and then all waypoints, offset by the view's top-left corner;
        /// ignoreVisibleSelected draws hidden items and leaves out selection highlights.
        /// </summary>
        public void OnPaint(
            Graphics graphics,
            Rectangle mapViewRectangle,
            bool ignoreVisibleSelected)
        {
            // Painting is skipped as a whole only when hidden and the caller does not force it.
            if (!Visible && !ignoreVisibleSelected) return;

            graphics.SmoothingMode = SmoothingMode.AntiAlias;

            // paint tracks
            if (m_changeset != null && m_changeset.m_tracks != null)
            {
                // First pass draws unselected tracks, so the second pass can draw selected ones on
                // top of them.
                foreach (Track track in m_changeset.m_tracks)
                {
                    if (track.visible || ignoreVisibleSelected)
                    {
                        if (track.invalidateXY)
                        {
                            RecalculateTrackPositions(track);
                        }
                        if (!track.selected)
                        {
                            PaintTrack(track, graphics, mapViewRectangle, ignoreVisibleSelected);
                        }
                    }
                }
                // Selected tracks are drawn last so their highlight and line are never covered by
                // other tracks.
                foreach (Track track in m_changeset.m_tracks)
                {
                    if (track.visible || ignoreVisibleSelected)
                    {
                        if (track.invalidateXY)
                        {
                            RecalculateTrackPositions(track);
                        }
                        if (track.selected)
                        {
                            PaintTrack(track, graphics, mapViewRectangle, ignoreVisibleSelected);
                        }
                    }
                }
            }

            // paint waypoints
            if (m_changeset != null && m_changeset.m_waypoints != null)
            {
                foreach (Waypoint wpt in m_changeset.m_waypoints)
                {
                    // Point.Empty or a zero resolution marks stale data; one stale waypoint
                    // triggers a full recalculation of the list, and a zero resolution would also
                    // yield infinite radii in PaintWaypoints.
                    if (wpt.XY.IsEmpty || wpt.pixResolution == 0f)
                    {
                        RecalculateWptPositions(m_changeset.m_waypoints);
                        break;
                    }
                }

                PaintWaypoints(m_changeset.m_waypoints, graphics, mapViewRectangle, ignoreVisibleSelected);
            }
        }

        /// <summary>
        /// ptIxFrom keeps the track-wide index of each segment's first point, because selectionFrom
        /// and selectionTo count points across all segments.
        /// </summary>
        private void PaintTrack(Track trk, Graphics graphics, Rectangle mapViewRectangle, bool ignoreVisibleSelected)
        {
            int ptIxFrom = 0;
            foreach (TrackSegment t in trk.segments)
            {
                // Width grows with horizDOP and shrinks as pixels cover more ground, e.g. horizDOP
                // 1, error 3, resolution 0.5 gives 1 * 3 * 2 / 0.5 = 12 pixels.
                float w = t.horizDOP * PositonError * 2F / t.pixResolution;
                // The width is clamped to between minTrackLineWidth and 20 times it, so with the
                // default 2 it stays within 2..40.
                if (w > minTrackLineWidth * 20f) { w = minTrackLineWidth * 20f; }
                if (w < minTrackLineWidth) { w = minTrackLineWidth; }
                using (Pen pen = new Pen(Color.FromArgb(192, trk.color), (float)Math.Ceiling(w)))
                {
                    pen.StartCap = LineCap.Triangle;
                    pen.EndCap = LineCap.Triangle;
                    Point[] points = new Point[t.points.Length];
                    for (int i = 0; i < t.points.Length; i++)
                    {
                        int x = t.points[i].XY.X - mapViewRectangle.Left;
                        int y = t.points[i].XY.Y - mapViewRectangle.Top;
                        points[i] = new Point(x, y);
                    }

                    // paint selection line
                    if (trk.selected)
                    {
                        // must be ignored for PaintTool, to hide selection lines from captures
                        if (trk.selectionTo >= trk.selectionFrom
                            || trk.selectionTo == -1)
                        {
                            if (!ignoreVisibleSelected)
                            {
                                // Converts the track-wide end index to an exclusive end within
                                // this segment, e.g. selectionTo 12 with ptIxFrom 10 gives 3, so
                                // points 0..2 are highlighted.
                                int ptIxTo = trk.selectionTo - ptIxFrom + 1;
                                // -1 means the selection runs to the end of the track, so it
                                // covers the rest of this segment.
                                if (trk.selectionTo == -1) { ptIxTo = t.points.Length; }
                                // Only segments that overlap the selection are highlighted; a
                                // selection starting past this segment's last point skips it.
                                if (trk.selectionFrom < t.points.Length + ptIxFrom)
                                {
                                    if (trk.selectionTo >= ptIxFrom || trk.selectionTo == -1)
                                    {
                                        // A selection that started in an earlier segment gives a
                                        // negative start, which is clamped to 0; e.g. with
                                        // segments of 10 and 8 points and selection 7..12, the
                                        // first gets points 7..9 and the second points 0..2.
                                        int ptIx = trk.selectionFrom - ptIxFrom;
                                        if (ptIx < 0) { ptIx = 0; }
                                        if (ptIxTo > t.points.Length) { ptIxTo = t.points.Length; }
                                        // The highlight pen is twice the track width, so a yellow
                                        // band shows around the normal line drawn over it
                                        // afterwards.
                                        Point[] sel = new Point[ptIxTo - ptIx];
                                        Array.Copy(points, ptIx, sel, 0, ptIxTo - ptIx);
                                        // A one-point span gets a second point one pixel away so
                                        // that DrawLines has at least two points.
                                        if (sel.Length == 1)
                                        {// need 2 points for DrawLines
                                            Array.Resize<Point>(ref sel, 2);
                                            sel[1] = sel[0];
                                            sel[1].Offset(1, 1);
                                        }
                                        using (var penSel = new Pen(colorSelected, (float)Math.Ceiling(w * 2)))
                                        {
                                            penSel.StartCap = LineCap.Triangle;
                                            penSel.EndCap = LineCap.Triangle;
                                            graphics.DrawLines(penSel, sel);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // A single-point segment is padded the same way so it still shows as a short
                    // mark.
                    if (points.Length == 1)
                    {// need 2 points for DrawLines
                        Array.Resize<Point>(ref points, 2);
                        points[1] = points[0];
                        points[1].Offset(1, 1);
                    }
                    graphics.DrawLines(pen, points);
                    // Below 2 ground units per pixel each point is also marked with a black pixel
                    // to show where samples lie.
                    if (t.pixResolution < 2)
                    {   // draw points as blacked areas
                        for (int i = 0; i < points.Length; i++)
                        {
                            graphics.FillRectangle(Brushes.Black,
                                points[i].X, points[i].Y, 1, 1);
                        }
                    }
                }
                // Advances the track-wide index by this segment's size before the next segment is
                // handled.
                ptIxFrom += t.points.Length;
            }


        }

        /// <summary>
        /// For each visible waypoint, checks its marker and label against the view, then draws an
        /// icon or circle, an optional selection highlight and the name.
        /// </summary>
        internal void PaintWaypoints(ICollection<Waypoint> wpts, Graphics graphics, Rectangle mapViewRectangle, bool ignoreVisibleSelected)
        {
            using (Pen pen = new Pen(Color.FromArgb(192, colorWaypoint), 5f))
            using (SolidBrush bkgBrush = new SolidBrush(colorWaypointBackground))
            using (SolidBrush wBrush = new SolidBrush(colorWaypoint))
            {
                foreach (Waypoint wpt in wpts)
                {
                    if (wpt.visible || ignoreVisibleSelected)
                    {
                        // Circle radius in pixels from the position error, at least 5, e.g.
                        // resolution 0.25 gives ceil(3 / 0.25) = 12.
                        int ptR = (int)Math.Ceiling(PositonError / wpt.pixResolution);
                        if (ptR < 5) { ptR = 5; }
                        Rectangle rectPt = new Rectangle(wpt.XY.X - ptR, wpt.XY.Y - ptR,
                            ptR * 2, ptR * 2);
                        // A waypoint's own positive iconScale wins over the plugin default
                        // percentage.
                        int adjustSz =
                            (wpt.iconScale > 0 ? wpt.iconScale : iconScalePercent);
                        // Offset from the point to the top of the label: 10 without an icon, or
                        // half the scaled icon height plus one, e.g. a 32-pixel icon at 100% gives
                        // 17.
                        int iconHeight = wpt.icon == null ? 10 : wpt.icon.Height
                            * adjustSz / 100 / 2 + 1;
                        SizeF textSz = new SizeF();
                        if (!String.IsNullOrEmpty(wpt.name))
                        {
                            textSz = graphics.MeasureString(wpt.name, wpt.fontWaypointText == null
                                ? fontWaypointText : wpt.fontWaypointText);
                            // A label wider than the circle widens the test rectangle, keeping it
                            // centred on the point.
                            if (textSz.Width > rectPt.Width)
                            {
                                rectPt.Width = (int)Math.Ceiling(textSz.Width);
                                rectPt.X = wpt.XY.X - rectPt.Width / 2;
                            }
                            rectPt.Height = wpt.XY.Y + iconHeight + (int)Math.Ceiling(textSz.Height);
                        }
                        // Waypoints whose rectangle misses the view are not drawn at all.
                        if (mapViewRectangle.IntersectsWith(rectPt))
                        {
                            // Converts map pixels to control coordinates by subtracting the view's
                            // top-left corner.
                            int x = wpt.XY.X - mapViewRectangle.Left;
                            int y = wpt.XY.Y - mapViewRectangle.Top;
                            if (wpt.icon != null)
                            {
                                int w = wpt.icon.Width * adjustSz / 100;
                                int h = wpt.icon.Height * adjustSz / 100;
                                if (wpt.selected && !ignoreVisibleSelected)
                                {
                                    using (var selBrush = new SolidBrush(colorSelected))
                                    {
                                        // The highlight is a 2-pixel margin around the centred,
                                        // scaled icon.
                                        graphics.FillRectangle(selBrush,
                                            x - w / 2 - 2, y - h / 2 - 2,
                                            w + 4, h + 4);
                                    }
                                }
                                graphics.DrawImage(wpt.icon, x - w / 2, y - h / 2, w, h);
                            }
                            else
                            {
                                if (wpt.selected && !ignoreVisibleSelected)
                                {
                                    using (var penSel = new Pen(colorSelected, 5f))
                                    {
                                        graphics.DrawEllipse(penSel,
                                            x - ptR * 1.5f, y - ptR * 1.5f,
                                            ptR * 3f, ptR * 3f);
                                    }
                                }
                                // The shared pen is reused unless the waypoint has its own colour,
                                // and a pen made here is disposed right after use.
                                Pen p = pen;
                                if (!wpt.colorWaypoint.IsEmpty)
                                {
                                    p = new Pen(Color.FromArgb(192, wpt.colorWaypoint), 5f);
                                }
                                graphics.DrawEllipse(p,
                                    x - ptR, y - ptR,
                                    ptR * 2, ptR * 2);
                                // Only a pen created for this waypoint is disposed; the shared pen
                                // belongs to the using block.
                                if (p != pen) { p.Dispose(); }
                            }
                            if (!String.IsNullOrEmpty(wpt.name))
                            {
                                RectangleF rectF = new RectangleF(
                                    new PointF((float)x - textSz.Width / 2F, (float)(y + iconHeight)),
                                    textSz);
                                SolidBrush bk = bkgBrush;
                                SolidBrush wb = wBrush;
                                Font fnt = fontWaypointText;
                                if (!wpt.colorWaypoint.IsEmpty)
                                { wb = new SolidBrush(wpt.colorWaypoint); }
                                if (!wpt.colorWaypointBackground.IsEmpty)
                                { bk = new SolidBrush(wpt.colorWaypointBackground); }
                                if (wpt.fontWaypointText != null)
                                { fnt = wpt.fontWaypointText; }
                                // A fully transparent background colour means no fill, so the name
                                // text is drawn directly on the map.
                                if (bk.Color.A > 0)
                                {
                                    graphics.FillRectangle(bk, rectF);
                                }
                                graphics.DrawString(wpt.name, fnt, wb, rectF.Location);
                                // Per-waypoint brushes are disposed, while the shared ones live
                                // until the end of the using block.
                                if (bk != bkgBrush) { bk.Dispose(); }
                                if (wb != wBrush) { wb.Dispose(); }
                            }
                        }
                    }
                }
            }
        }
        #endregion

        public override string HumanName { get { return "Waypoints/Tracks"; } }

        /// <summary>
        /// Icon_scale is stored as an int array; the Settings setter reads only its first element
        /// as the scale.
        /// </summary>
        public override Dictionary<string, object> GetDefaultSettings()
        {
            return new Dictionary<string, object>
            {
                { "Waypoint_color", Color.Crimson },
                { "WaypointBackground_color", Color.FromArgb(192, Color.White) },
                { "Track_color", Color.OrangeRed},
                { "Selected_color", Color.Yellow },
                { "Track_width", 2f },
                { "Waypoint_font", new Font("SansSerif", 8f) },
                { "Icon_scale", new int[] {100, 10, 1000} }
            };
        }

        /// <summary>
        /// Assigning settings stores them in the base and then copies each known key into the
        /// fields used while painting; unknown keys are kept but ignored here.
        /// </summary>
        public override Dictionary<string, object> Settings
        {
            get
            {
                return base.Settings;
            }
            set
            {
                // The base is updated first, so the values stay there even if a cast below throws.
                base.Settings = value;
                foreach (var item in value)
                {
                    switch (item.Key)
                    {
                        case "Waypoint_color":
                            colorWaypoint = (Color)item.Value;
                            break;
                        case "WaypointBackground_color":
                            colorWaypointBackground = (Color)item.Value;
                            // Any non-zero alpha is replaced by 192, so a background can only be
                            // absent or partly transparent.
                            if (colorWaypointBackground.A > 0)
                            {
                                colorWaypointBackground = Color.FromArgb(192,
                                    colorWaypointBackground);
                            }
                            break;
                        case "Track_color":
                            colorTrack = (Color)item.Value;
                            break;
                        case "Selected_color":
                            colorSelected = (Color)item.Value;
                            break;
                        case "Track_width":
                            minTrackLineWidth = (float)item.Value;
                            break;
                        case "Waypoint_font":
                            fontWaypointText = (Font)item.Value;
                            break;
                        case "Icon_scale":
                            // Accepts either the int array form or a plain int, as the value may
                            // arrive in either shape.
                            if (item.Value.GetType().Name == "Int32[]")
                            {
                                iconScalePercent = ((int[])item.Value)[0];
                            }
                            else
                            {
                                iconScalePercent = (int)item.Value;
                            }
                            break;
                    }
                }
            }
        }

        #region Data
        public int WaypointCount
        {
            get
            {
                // Counts are 0 when nothing was loaded yet, whereas the list properties below
                // return null then.
                return m_changeset != null && m_changeset.m_waypoints != null
                    ? m_changeset.m_waypoints.Count : 0;
            }
        }

        public int TrackCount
        {
            get
            {
                return m_changeset != null && m_changeset.m_tracks != null
                    ? m_changeset.m_tracks.Count : 0;
            }
        }

        /// <summary>
        /// Returns the live list, so changes made through it affect what is painted.
        /// </summary>
        public List<Waypoint> Waypoints
        {
            get { return m_changeset != null ? m_changeset.m_waypoints : null; }
        }

        public List<Track> Tracks
        {
            get { return m_changeset != null ? m_changeset.m_tracks : null; }
        }

        #endregion
        #region LoadWaypointsTracks
        /// <summary>
        /// Appends waypoints and fills icons for any that lack one; the changeset is created on
        /// first use.
        /// </summary>
        public void LoadWaypoints(List<Waypoint> items)
        {
            if (m_wptIcons.Count == 0) { LoadWptIcons(); }
            if (m_changeset == null) { m_changeset = new stChangeset(); }
            // AppendWaypoints may remove entries from items, so the caller's list can shrink.
            m_changeset.AppendWaypoints(items);
            if (m_changeset.m_waypoints != null)
            {
                foreach (Waypoint wpt in m_changeset.m_waypoints)
                {
                    if (wpt.icon == null && !string.IsNullOrEmpty(wpt.symbol))
                    {
                        wpt.icon = GetSymbolIcon(wpt.symbol);
                    }
                }
            }
        }

        /// <summary>
        /// Tracks with no points in any segment are dropped by AppendTrack, so TrackCount can grow
        /// by less than items.Count.
        /// </summary>
        public void LoadTracks(List<Track> items)
        {
            if (m_changeset == null) { m_changeset = new stChangeset(); }
            foreach (Track item in items)
            {
                m_changeset.AppendTrack(item);
            }
        }

        /// <summary>
        /// Loads the files into one changeset, appends it to the current data and then resolves
        /// icons for all waypoints held.
        /// </summary>
        public void LoadWaypointsTracks(string[] files)
        {
            if (m_wptIcons.Count == 0) { LoadWptIcons(); }
            stChangeset chSet;
            LoadWaypointsTracks(files, out chSet);
            if (chSet != null)
            {
                if (m_changeset == null) { m_changeset = new stChangeset(); }
                m_changeset.AppendChangeset(chSet);
                if (m_changeset.m_waypoints != null)
                {
                    foreach (Waypoint wpt in m_changeset.m_waypoints)
                    {
                        if (wpt.icon == null && !string.IsNullOrEmpty(wpt.symbol))
                        {
                            wpt.icon = GetSymbolIcon(wpt.symbol);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Combines what every file yields into chSet, which stays null when no file has a known
        /// extension or no handler returns data.
        /// </summary>
        public void LoadWaypointsTracks(string[] files, out stChangeset chSet)
        {
            chSet = null;
            if (files == null || files.Length == 0) { return; }
            foreach (string fileName in files)
            {
                // Lowercasing makes ".GPX" and ".gpx" reach the same handler.
                string ext = Path.GetExtension(fileName).ToLower();
                stChangeset tmpChSet = null;
                // Files with unknown extensions are skipped without any message.
                if (m_importFiles.ContainsKey(ext))
                {
                    tmpChSet = m_importFiles[ext].LoadFile(fileName);
                }

                // A null result from a handler is treated as an empty file.
                if (tmpChSet != null)
                {
                    if (chSet == null) { chSet = new stChangeset(); }
                    chSet.AppendChangeset(tmpChSet);
                }
            }
        }

        public void SaveWaypointsTracks(string filename)
        {
            SaveWaypointsTracks(filename, m_changeset);
        }
        /// <summary>
        /// Does nothing when there is no data or no exporter for the extension.
        /// </summary>
        public void SaveWaypointsTracks(string filename, stChangeset chSet)
        {
            if (chSet == null) { return; }
            string ext = Path.GetExtension(filename).ToLower();
            // The exporter is chosen only by the lowercased extension of the target name.
            if (m_exportFiles.ContainsKey(ext))
            {
                IWaypointTrackExport file = m_exportFiles[ext];
                file.SaveFile(filename, chSet);
            }
        }

        /// <summary>
        /// Collects import handlers that fit the requested kinds; a handler that does both
        /// waypoints and tracks passes if either flag matches.
        /// </summary>
        private string GetFileFilterImport(bool forWpt, bool forTrk)
        {
            List<string[]> src = new List<string[]>();
            foreach (var item in m_importFiles.Values)
            {
                if ((item.IsForWaypoint && forWpt != false) ||
                    (item.IsForTrack && forTrk != false))
                {
                    src.Add(new string[] { item.FileExtension, item.Description });
                }
            }
            return GetFileFilter(src);
        }

        private string GetFileFilterExport(bool forWpt, bool forTrk)
        {
            List<string[]> src = new List<string[]>();
            foreach (var item in m_exportFiles.Values)
            {
                if ((item.IsForWaypoint && forWpt != false) ||
                    (item.IsForTrack && forTrk != false))
                {
                    src.Add(new string[] { item.FileExtension, item.Description });
                }
            }
            return GetFileFilter(src);
        }

        /// <summary>
        /// Builds a file-dialog filter of description|pattern pairs: all known extensions together
        /// first, then one entry per handler, then all files.
        /// </summary>
        private string GetFileFilter(List<string[]> source)
        {
            string wildCards = string.Empty;
            for (int wcIx = 0; wcIx < source.Count; wcIx++)
            {
                // e.g. extensions ".aaa" and ".bbb" give "*.aaa;*.bbb;" and the trailing ';' is
                // trimmed next.
                wildCards += "*" + source[wcIx][0] + ";";
            }
            wildCards = wildCards.TrimEnd(new char[] { ';' });
            // With the example above the filter starts "Known files (*.aaa;*.bbb)|*.aaa;*.bbb",
            // with the label translated.
            string filter = Languages.TranslateText("Known files")
                + " (" + wildCards + ")|" + wildCards;
            for (int wcIx = 0; wcIx < source.Count; wcIx++)
            {
                filter += "|" + source[wcIx][1] + " (*" + source[wcIx][0]
                    + ")|*" + source[wcIx][0];
            }
            // The all-files entry is always last, so it is available even when no handler matched.
            filter += "|" + Languages.TranslateText("All files") + " (*.*)|*.*";
            return filter;
        }

        public string LoadWaypointsFilter
        {
            get
            {
                return GetFileFilterImport(true, false);
            }
        }

        public string LoadWaypointsTracksFilter
        {
            get
            {
                return GetFileFilterImport(true, true);
            }
        }

        public string SaveWaypointsFilter
        {
            get
            {
                return GetFileFilterExport(true, false);
            }
        }

        public string SaveTracksFilter
        {
            get
            {
                return GetFileFilterExport(false, true);
            }
        }

        public string SaveWaypointsTracksFilter
        {
            get
            {
                return GetFileFilterExport(true, true);
            }
        }
        #endregion

        #region Google Maps track import

        #region LoadGoogleMapsTrack
        /// <summary>
        /// Appends the track read from the page text to the current data; a page without a track
        /// leaves the data unchanged.
        /// </summary>
        public void LoadGoogleMapsTrack(string htmlCode)
        {
            stChangeset loadGm = LoadGoogleMapsTrackHtml(htmlCode);
            if (loadGm != null)
            {
                if (m_changeset == null) m_changeset = new stChangeset();
                m_changeset.AppendChangeset(loadGm);
            }
        }

        /// <summary>
        /// Reads every encoded point string after the marker as one segment of a single track named
        /// from the page's title text.
        /// </summary>
        private stChangeset LoadGoogleMapsTrackHtml(string htmlCode)
        {
            List<TrackSegment> trkPts = new List<TrackSegment>();
            // Searching starts at "polylines:", so "points:'" entries that appear earlier in the
            // page are not read. A page without the marker holds no track.
            int x = htmlCode.IndexOf("polylines:");
            if (x < 0) return null;
            while (true)
            {
                // Each pass continues from the previous match, so successive point strings become
                // successive segments.
                x = htmlCode.IndexOf("points:'", x);
                if (x < 0) { break; }
                // Skips the 8 characters of the matched marker, so x points at the first encoded
                // character.
                x += 8;
                // The closing quote ends the encoded text.
                int y = htmlCode.IndexOf("'", (int)x);
                int[] src = new int[y - x];
                for (int k = 0; k < (y - x); k++)
                {
                    // A backslash escapes the next character, so it is skipped and that character
                    // is read instead.
                    if (htmlCode[k + x] == '\\') { x++; }
                    src[k] = (int)(htmlCode[k + x] - 63);
                }
                // Each backslash skipped shortened the span by one, which y - x now is; the slots
                // past it were never filled.
                Array.Resize(ref src, y - x);

                List<int> srcSub = new List<int>();
                List<float> ptCoordIntLL = new List<float>();
                for (int gmIx = 0; gmIx < src.Length; gmIx++)
                {
                    // A value below 32 has no continuation bit and ends one number; its chunk is
                    // added unmasked because its high bit is already clear.
                    if (src[gmIx] < 32)
                    {
                        srcSub.Add(src[gmIx]);
                        double dlAsDouble =
                            GetFloat(srcSub.ToArray());
                        // (dl * 5 + 0.5) OR (ROUND_DOWN(dl * 5 + 0.5, 0) AS dl) 
                        // per http://code.google.com/apis/maps/documentation/polylinealgorithm.html
                        // we however load the source data rounded to 5 digits and ignore the 6th
                        ptCoordIntLL.Add((float)dlAsDouble);
                        srcSub = new List<int>();
                    }
                    else
                    {
                        // Values of 32 or more carry the 0x20 continuation bit, and only the low 5
                        // bits are data.
                        srcSub.Add(src[gmIx] & 0x1F);
                    }
                }

                // Numbers come as latitude/longitude pairs, so an odd trailing number is left out.
                TrackPoint[] trkPt = new TrackPoint[ptCoordIntLL.Count / 2];
                float lat = 0f;
                float lng = 0f;
                for (int llCount = 0; llCount < ptCoordIntLL.Count / 2; llCount++)
                {
                    // Each pair is a change from the previous point, so coordinates are running
                    // sums, e.g. 38.5, then -0.5 gives 38.0.
                    lat = lat + ptCoordIntLL[(llCount * 2) + 0];
                    lng = lng + ptCoordIntLL[(llCount * 2) + 1];
                    TrackPoint trp = new TrackPoint();
                    trp.latitude = lat;
                    trp.longitude = lng;
                    trkPt[llCount] = trp;
                }
                // Every segment gets horizDOP 1, which sets the width PaintTrack computes for it.
                trkPts.Add(new TrackSegment(trkPt, 1f));
            }

            stChangeset result = new stChangeset();

            // The name is the text between "title:'" and the next quote.
            int titleX = htmlCode.IndexOf("title:'");
            int titleY = htmlCode.IndexOf("'", titleX + 7);
            Track trk = new Track();
            trk.originalFrom = "Google Maps";
            trk.segments = trkPts.ToArray();
            trk.name = htmlCode.Substring(titleX + 7, titleY - titleX - 7);
            trk.color = colorTrack;
            trk.visible = true;
            trk.modified = false;
            result.AppendTrack(trk);
            return result;
        }
        /// <summary>
        /// Joins 5-bit chunks, first chunk lowest, then reads bit 0 as the sign and scales by
        /// 0.00001, e.g. [2] gives 0.00001 and [1] gives -0.00001.
        /// </summary>
        private double GetFloat(int[] bits)
        {
            uint sm = 0;
            // Walking from the last chunk and shifting left puts the first chunk in the lowest
            // bits.
            for (int i = bits.Length - 1; i >= 0; i--)
            {
                sm = (sm << 5) | ((uint)bits[i]);
            }
            // An even value is non-negative: shifting out the sign bit leaves the magnitude.
            if ((sm & 1) == 0)
            {// MSB = 0
                return (double)(sm >> 1) * 0.00001;
            }
            // For odd values the inverted bits, shifted arithmetically, give the negative number,
            // e.g. sm 1 gives ~1 = -2, then -2 >> 1 = -1.
            return (double)((int)~sm >> 1) * 0.00001;
        }
        #endregion
        #endregion

        #region stChangeset
        /// <summary>
        /// Holder for a set of waypoints and tracks, both lists null until the first item is
        /// appended.
        /// </summary>
        internal class stChangeset
        {
            public List<Waypoint> m_waypoints;
            public List<Track> m_tracks;

            /// <summary>
            /// Appends waypoints that are not already held, comparing references rather than
            /// positions.
            /// </summary>
            public void AppendWaypoints(List<Waypoint> wpts)
            {
                // check for duplicates
                if (m_waypoints != null)
                {
                    foreach (Waypoint wpt in m_waypoints)
                    {
                        foreach (Waypoint wptN in wpts)
                        {// same reference 
                            if (wpt == wptN)
                            {
                                // The inner loop stops right after the removal, so enumeration of
                                // wpts does not continue once it has been changed.
                                wpts.Remove(wptN);
                                break;
                            }
                            // Clearing XY marks the incoming waypoint for reprojection the next
                            // time OnPaint runs.
                            wptN.XY = Point.Empty; // invalidate
                        }
                    }
                }
                if (wpts.Count > 0)
                {
                    if (m_waypoints == null) { m_waypoints = new List<Waypoint>(); }
                    m_waypoints.AddRange(wpts);
                }
            }

            /// <summary>
            /// Adds one waypoint unless that same object is already held, and marks it for
            /// reprojection.
            /// </summary>
            internal void AppendWaypoint(Waypoint wpt)
            {
                // check for duplicates
                if (m_waypoints != null)
                {
                    foreach (Waypoint wptN in m_waypoints)
                    {// same reference 
                        if (wptN == wpt)
                        {
                            return;
                        }
                    }
                }
                // Point.Empty makes OnPaint recalculate positions before drawing.
                wpt.XY = Point.Empty; //invalidate;
                if (m_waypoints == null) { m_waypoints = new List<Waypoint>(); }
                m_waypoints.Add(wpt);
            }

            /// <summary>
            /// Removes segments with no points, then adds the track only if a segment is left, with
            /// its selection reset and positions marked stale.
            /// </summary>
            public void AppendTrack(Track track)
            {
                if (track.segments == null || track.segments.Length == 0) { return; }

                int emptySegments = 0;
                // Walking backwards, each empty segment is covered by shifting later segments
                // left, so the trailing slots to be cut hold only copies.
                for (int i = track.segments.Length - 1;  i >= 0; i--)
                {
                    if (track.segments[i].points.Length == 0)
                    {
                        Array.Copy(track.segments, i + 1, track.segments, i,
                            track.segments.Length - i - 1);
                        emptySegments++;
                    }
                }
                if (emptySegments > 0)
                {
                    // Cuts one slot from the end for each empty segment removed, e.g. 4 segments
                    // with 1 empty leave 3.
                    Array.Resize<TrackSegment>(ref track.segments, track.segments.Length - emptySegments);
                }

                if (track.segments.Length > 0)
                {
                    // The reset selects nothing and makes a later selection run to the end by
                    // default, and invalidateXY makes OnPaint project the new points.
                    track.selected = false;
                    track.selectionFrom = 0;
                    track.selectionTo = -1;
                    track.invalidateXY = true;

                    if (m_tracks == null) { m_tracks = new List<Track>(); }
                    m_tracks.Add(track);
                }
            }

            /// <summary>
            /// Appending a changeset adds its waypoints and each of its tracks through the same
            /// checks as single appends.
            /// </summary>
            public void AppendChangeset(stChangeset chSet)
            {
                if (chSet == null) return;
                if (chSet.m_waypoints != null)
                {
                    AppendWaypoints(chSet.m_waypoints);
                }
                if (chSet.m_tracks != null)
                {
                    foreach (Track track in chSet.m_tracks)
                    {
                        AppendTrack(track);
                    }
                }
            }

            /// <summary>
            /// For each held waypoint gives the index in wpts at the same position, or -1; returns
            /// null if either list is null.
            /// </summary>
            public int[] CompareWaypointPositions(List<Waypoint> wpts)
            {
                if (m_waypoints == null || wpts == null) { return null; }
                int[] result = new int[m_waypoints.Count];
                // find in parameter wpts the waypoints with same positions
                // from this changeset
                for (int thisWptIx = 0; thisWptIx < m_waypoints.Count; thisWptIx++)
                {
                    result[thisWptIx] = -1;
                    for (int wptIx = 0; wptIx < wpts.Count; wptIx++)
                    {
                        if (m_waypoints[thisWptIx].IsSamePosition(wpts[wptIx]))
                        {
                            // The search does not stop at a match, so the last matching index wins
                            // when several share the position.
                            result[thisWptIx] = wptIx;
                        }
                    }
                }
                return result;
            }
        }
        #endregion
    }

    #region MultiAddWaypoint
    /// <summary>
    /// Creates waypoints named "prefix-number" on left clicks, with the prefix chosen above any
    /// numeric prefix already in use.
    /// </summary>
    class MultiAddWaypoint
    {
        int m_namePrefix;
        int m_number;

        /// <summary>
        /// Scans existing names like "3-1" and "5-2" and picks one past the largest prefix, here 6,
        /// with numbering starting at 1.
        /// </summary>
        public MultiAddWaypoint()
        {
            m_namePrefix = 1;
            m_number = 1;
            if (MainClass.WptTrack.Waypoints == null) { return; }
            foreach (Waypoint wpt in MainClass.WptTrack.Waypoints)
            {
                // A '-' at position 0 gives no prefix, so names like "-x" are ignored.
                int ix = wpt.name.IndexOf('-');
                if (ix > 0)
                {
                    int nm;
                    // Names whose part before '-' is not an integer leave the prefix unchanged.
                    if (Int32.TryParse(wpt.name.Substring(0, ix), out nm))
                    {
                        if (nm >= m_namePrefix)
                        {
                            m_namePrefix = nm + 1;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns false for buttons other than left so the caller can handle the click another
        /// way.
        /// </summary>
        public bool OnMapClick(EarthPosition position, MouseButtons button)
        {
            if (button != MouseButtons.Left) { return false; }
            Waypoint wpt = new Waypoint(position);
            wpt.name = String.Format("{0}-{1}", m_namePrefix, m_number);
            wpt.timestamp = DateTime.Now;
            wpt.icon = null;
            wpt.visible = true;
            wpt.modified = true;
            wpt.selected = false;
            m_number++;

            // The waypoint is passed as a one-item list through the main form rather than appended
            // here directly.
            FormMainUI.LoadWaypoints(new List<Waypoint>(new Waypoint[] { wpt }));
            return true;
        }
    }
    #endregion
    
}
