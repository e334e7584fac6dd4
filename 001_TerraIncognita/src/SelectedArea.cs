/*
 * Keeps the user's map selection as a ring of EarthPosition vertices, edits it from clicks and
 * drags on an AreaSelectionControl, and decides which tiles fall inside it. The vertex array
 * m_selectionArea is the shared state: rectangle selections also keep two corners in
 * m_selectionRectangle and rebuild the four vertices from them, while polygon edits change the
 * vertices directly, and m_selectedAreaMode records which shape the vertices describe. Each edit
 * ends in UpdateSelectionOnMap, which projects the vertices to pixels through Mapping, hands them
 * to the control and writes the size to the status bar. SetMapping and SetEventHandlers must run
 * before any editing, since ClearSelection and the SelectionMode setter use the control without a
 * null check. Selections can also be kept as comma-separated strings in a named history, which is
 * mirrored to a text file and to the main form's menu.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using System.IO;

using System.Resources;

namespace TerraIncognita
{
    class SelectedArea
    {
        /// <summary>
        /// Used both for the chosen tool and for the stored shape; manual has no branch in the
        /// click, drag or tile tests, so clicks and drags do nothing with it and IsTileInSelected
        /// returns false.
        /// </summary>
        public enum enSelectionMode
        {
            none,
            rectangle,
            polygon,
            manual,
        }

        public SelectedArea()
        {
        }

        /// <summary>
        /// Converts between pixel and earth positions for every projection here; set through
        /// SetMapping.
        /// </summary>
        private Mapping m_mapping;
        /// <summary>
        /// Set by SetEventHandlers and kept after ResetEventHandlers; its overPoint, overLine and
        /// overArea tell the handlers what the cursor is over.
        /// </summary>
        private AreaSelectionControl m_mapControl;
        /// <summary>
        /// Tool chosen through SelectionMode; decides how clicks and drags are routed.
        /// </summary>
        private enSelectionMode m_selectMode;
        /// <summary>
        /// Shape the stored vertices describe: none when there is no selection, rectangle when they
        /// come from m_selectionRectangle, polygon otherwise.
        /// </summary>
        private enSelectionMode m_selectedAreaMode;

        public void SetMapping(Mapping mapping)
        {
            m_mapping = mapping;
        }

        /// <summary>
        /// Write-only; the control's selection mode is on for every tool except none, and the
        /// invalidate redraws the control at once.
        /// </summary>
        public enSelectionMode SelectionMode
        {
            set
            {
                m_selectMode = value;
                m_mapControl.SelectionMode = value != enSelectionMode.none;
                m_mapControl.Invalidate();
            }
        }

        /// <summary>
        /// Vertices of the current selection in earth coordinates, or null; rectangle selections
        /// store their four corners here as well.
        /// </summary>
        private EarthPosition[] m_selectionArea;
        /// <summary>
        /// Two opposite corners of a rectangle selection, or null when the selection is a polygon
        /// or empty.
        /// </summary>
        private EarthPosition[] m_selectionRectangle;
        public EarthPosition[] SelectionArea
        {
            // Returns a new array so callers can resize or reorder it without touching the
            // selection; Array.Clone is shallow, so the EarthPosition objects are still shared.
            get
            {
                if (m_selectionArea == null)
                    return null;
                return (EarthPosition[])m_selectionArea.Clone(); 
            }
            // Any assignment drops the rectangle corners, so an area set here is always treated as
            // a polygon; fewer than three points clears the selection instead. The passed array
            // itself is kept, not copied.
            set
            {
                m_selectionRectangle = null;
                if (value == null || value.Length < 3)
                {
                    m_selectionArea = null;
                    m_selectedAreaMode = enSelectionMode.none;
                }
                else
                {
                    m_selectionArea = value;
                    m_selectedAreaMode = enSelectionMode.polygon;
                }
                UpdateSelectionOnMap();
            }
        }

        /// <summary>
        /// True as soon as any vertex exists, including the one- and two-point shapes built up by
        /// left clicks.
        /// </summary>
        internal bool IsSelectedArea
        {
            get
            {
                return (m_selectionArea != null);
            }
        }

        /// <summary>
        /// Joins each vertex's ToString with ", "; this string is the key of the selection history
        /// and the form SetSelectionArea reads back.
        /// </summary>
        internal string SelectionArea2String()
        {
            if (m_selectionArea == null)
                return string.Empty;
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < m_selectionArea.Length; i++)
            {
                if (i > 0)
                    sb.Append(", ");
                sb.AppendFormat(m_selectionArea[i].ToString());
            }
            return sb.ToString();
        }

        /// <summary>
        /// Items that EarthPosition.Parse rejects are dropped without notice, and the rest go
        /// through the SelectionArea setter, so fewer than three parsed points clears the current
        /// selection and returns false.
        /// </summary>
        internal bool SetSelectionArea(string areaString)
        {
            string[] items = areaString.Split(new string[] { "," }, StringSplitOptions.None);
            // Fewer than three items returns false and leaves the current selection untouched.
            if (items.Length < 3)
                return false;
            List<EarthPosition> ePositions = new List<EarthPosition>();
            for (int i = 0; i < items.Length; ++i)
            {
                EarthPosition bepos = EarthPosition.Parse(items[i]);
                if (bepos != null)
                    ePositions.Add(bepos);
            }
            SelectionArea = ePositions.ToArray();
            return IsSelectedArea;
        }

        /// <summary>
        /// Updates the control directly, so SetEventHandlers must have run first.
        /// </summary>
        public void ClearSelection()
        {
            m_selectionArea = null;
            m_selectionRectangle = null;
            m_selectedAreaMode = enSelectionMode.none;
            m_mapControl.SetSelectionArea(null);
            // Blanks the status slot this object holds and marks it free, so the next
            // UpdateSelectionOnMap allocates a new one.
            FormMainUI.StatusText(m_statusSelectionText, string.Empty);
            m_statusSelectionText = -1;
        }

        /// <summary>
        /// Selects the whole map of the source, limited to its crop frame where one is set.
        /// </summary>
        public void SelectAllMap(IMapSourcePlugin mapSource)
        {
            if (mapSource == null)
                return;

            int tilesHorizontal, tilesVertical;
            bool loopedHorizontal;
            mapSource.GetProjectionTilesCount(out tilesHorizontal, out tilesVertical, out loopedHorizontal);

            int tileXmin, tileYmin, tileXmax, tileYmax;
            mapSource.GetTilesCropFrame(out tileXmin, out tileYmin, out tileXmax, out tileYmax);

            // A zero maximum is taken as no crop on that axis, so the full tile count is used.
            // Example: 4 horizontal tiles of width 256 and no crop give pixels 0 to 4*256-1 =
            // 1023.
            if (tileXmax == 0)
                tileXmax = tilesHorizontal;
            if (tileYmax == 0)
                tileYmax = tilesVertical;

            SetSelectionRectangle(tileXmin * mapSource.TileSize.Width, tileYmin * mapSource.TileSize.Height, tileXmax * mapSource.TileSize.Width - 1, tileYmax * mapSource.TileSize.Height - 1);
        }

        /// <summary>
        /// Pixel variant: converts each corner through Pixel2Earth and keeps them in the order
        /// given, without sorting by latitude or longitude.
        /// </summary>
        void SetSelectionRectangle(int fromX, int fromY, int toX, int toY)
        {
            // calculate selection area
            m_selectionRectangle = new EarthPosition[2];

            EarthPosition ep;

            Mapping.stPixelPosition pixelPos = new Mapping.stPixelPosition();
  
            pixelPos.x = fromX;
            pixelPos.y = fromY;

            ep = m_mapping.Pixel2Earth(pixelPos);

            m_selectionRectangle[0] = ep;

            pixelPos = new Mapping.stPixelPosition();
            pixelPos.x = toX;
            pixelPos.y = toY;

            ep = m_mapping.Pixel2Earth(pixelPos);

            m_selectionRectangle[1] = ep;

            // The four vertices are rebuilt from the two corners, so the corners stay the source
            // for later rectangle edits.
            m_selectionArea = GetRectangleAreaPoints();
            m_selectedAreaMode = enSelectionMode.rectangle;
            UpdateSelectionOnMap();
        }

        /// <summary>
        /// Degree variant: sorts the inputs so corner 0 holds the smaller latitude and longitude
        /// and corner 1 the larger ones, whatever order the caller passed.
        /// </summary>
        public void SetSelectionRectangle(double lonFrom, double latFrom, double lonTo, double latTo)
        {
            // calculate selection area
            m_selectionRectangle = new EarthPosition[2];

            EarthPosition ep = new EarthPosition();
            ep.latitude = Math.Min(latFrom, latTo);
            ep.longitude = Math.Min(lonFrom, lonTo);

            m_selectionRectangle[0] = ep;

            ep = new EarthPosition();
            ep.latitude = Math.Max(latFrom, latTo);
            ep.longitude = Math.Max(lonFrom, lonTo);

            m_selectionRectangle[1] = ep;

            m_selectionArea = GetRectangleAreaPoints();
            m_selectedAreaMode = enSelectionMode.rectangle;
            UpdateSelectionOnMap();
        }

        /// <summary>
        /// Bounding box of the vertices in degrees, X as longitude and Y as latitude; with no
        /// selection the empty rectangle is returned.
        /// </summary>
        public RectangleF GetSelectedAreaBoundaryLL()
        {
            if (m_selectionArea == null)
                return Rectangle.Empty;

            double lonMin = double.MaxValue;
            double lonMax = double.MinValue;
            double latMin = double.MaxValue;
            double latMax = double.MinValue;

            for (int i = 0; i < m_selectionArea.Length; ++i)
            {
                if (m_selectionArea[i].longitude < lonMin)
                    lonMin = m_selectionArea[i].longitude;
                if (m_selectionArea[i].longitude > lonMax)
                    lonMax = m_selectionArea[i].longitude;
                if (m_selectionArea[i].latitude < latMin)
                    latMin = m_selectionArea[i].latitude;
                if (m_selectionArea[i].latitude > latMax)
                    latMax = m_selectionArea[i].latitude;
            }

            // Top gets latMax and Bottom latMin, so Top is the northern edge and Height equals
            // latMin - latMax.
            return RectangleF.FromLTRB((float)lonMin, (float)latMax, (float)lonMax, (float)latMin);
        }

        /// <summary>
        /// Id of the status-bar slot showing the selection size; -1 means no slot is held.
        /// </summary>
        int m_statusSelectionText = -1;

        /// <summary>
        /// Stores the control and subscribes both handlers; this must precede any call that touches
        /// the control.
        /// </summary>
        public void SetEventHandlers(AreaSelectionControl control)
        {
            m_mapControl = control;
            control.SelectionClick += new AreaSelectionControl.delegateSelectionClick(m_mapControl_SelectionClick);
            control.SelectionDragDrop += new AreaSelectionControl.delegateSelectionDragDrop(m_mapControl_SelectionDragDrop);
        }

        /// <summary>
        /// Removing freshly built delegates works because delegates compare equal by target and
        /// method.
        /// </summary>
        public void ResetEventHandlers(AreaSelectionControl control)
        {
            control.SelectionClick -= new AreaSelectionControl.delegateSelectionClick(m_mapControl_SelectionClick);
            control.SelectionDragDrop -= new AreaSelectionControl.delegateSelectionDragDrop(m_mapControl_SelectionDragDrop);
        }

        /// <summary>
        /// Routes a click by the chosen tool; in rectangle mode clicks change nothing, since
        /// rectangles are made by dragging.
        /// </summary>
        void m_mapControl_SelectionClick(Point location, MouseButtons button)
        {
            switch(m_selectMode)
            {
                case enSelectionMode.polygon:
                    {
                        m_mapControl_SelectionClick_Polygon(location.X, location.Y, button);
                    }
                    break;
                case enSelectionMode.rectangle:
                    {
                    }
                    break;
                case enSelectionMode.none:
                    {   // play back mode
                        // With no tool chosen, clicks still edit a polygon or start one when
                        // nothing is selected, but leave a rectangle untouched.
                        if ((m_selectedAreaMode == enSelectionMode.polygon) || (m_selectedAreaMode == enSelectionMode.none))
                            m_mapControl_SelectionClick_Polygon(location.X, location.Y, button);
                    }
                    break;
            }
        }

        /// <summary>
        /// Routes a drag by tool; with no tool the stored shape decides, and with no selection at
        /// all a drag draws a new rectangle.
        /// </summary>
        void m_mapControl_SelectionDragDrop(Point from, Point to, MouseButtons button, bool preview)
        {
            if (m_mapControl == null)
                return;
            if (m_mapping == null)
                return;
            switch (m_selectMode)
            {
                case enSelectionMode.polygon:
                    {
                        m_mapControl_SelectionDragDrop_Polygon(from.X, from.Y, to.X, to.Y, button, preview);
                    }
                    break;
                case enSelectionMode.rectangle:
                    {
                        m_mapControl_SelectionDragDrop_Rectangle(from.X, from.Y, to.X, to.Y, button, preview);
                    }
                    break;
                case enSelectionMode.none:
                    {
                        // play back mode
                        if (m_selectedAreaMode == enSelectionMode.polygon)
                            m_mapControl_SelectionDragDrop_Polygon(from.X, from.Y, to.X, to.Y, button, preview);
                        else if ((m_selectedAreaMode == enSelectionMode.rectangle) || (m_selectedAreaMode == enSelectionMode.none))
                            m_mapControl_SelectionDragDrop_Rectangle(from.X, from.Y, to.X, to.Y, button, preview);
                    }
                    break;

            }
        }

        /// <summary>
        /// Projects each vertex to pixels for the control and in the same pass finds both the pixel
        /// and the degree bounds used for the size text. Returns early when either dependency is
        /// missing, so state changed before that is kept but not shown.
        /// </summary>
        public void UpdateSelectionOnMap()
        {
            if (m_mapControl == null)
                return;
            if (m_mapping == null)
                return;

            // No vertices means no selection: reset the shape, clear the drawing and free the
            // status slot.
            if (m_selectionArea == null)
            {
                m_selectedAreaMode = enSelectionMode.none;
                m_mapControl.SetSelectionArea(null);
                FormMainUI.StatusText(m_statusSelectionText, string.Empty);
                m_statusSelectionText = -1;
                return;
            }

            Point[] points = new Point[m_selectionArea.Length];
            int xmin, ymin, xmax, ymax;
            xmin = ymin = int.MaxValue;
            xmax = ymax = int.MinValue;
            double lonmin, latmin, lonmax, latmax;
            lonmin = latmin = double.MaxValue;
            lonmax = latmax = double.MinValue;

            for (int i = 0; i < m_selectionArea.Length; i++)
            {
                Mapping.stPixelPosition pixelPosition = m_mapping.Earth2Pixel(m_selectionArea[i]);
                points[i] = new Point(pixelPosition.x, pixelPosition.y);
                if (pixelPosition.x < xmin)
                    xmin = pixelPosition.x;
                if (pixelPosition.x > xmax)
                    xmax = pixelPosition.x;
                if (pixelPosition.y < ymin)
                    ymin = pixelPosition.y;
                if (pixelPosition.y > ymax)
                    ymax = pixelPosition.y;
                if (m_selectionArea[i].longitude < lonmin)
                    lonmin = m_selectionArea[i].longitude;
                if (m_selectionArea[i].latitude < latmin)
                    latmin = m_selectionArea[i].latitude;
                if (m_selectionArea[i].longitude > lonmax)
                    lonmax = m_selectionArea[i].longitude;
                if (m_selectionArea[i].latitude > latmax)
                    latmax = m_selectionArea[i].latitude;
            }
            // The control draws the outline from these pixel points in vertex order.
            m_mapControl.SetSelectionArea(points);

            // Height is measured along the middle meridian from latmin to latmax and width along
            // the middle latitude from lonmin to lonmax; dividing by 1000 gives the km figures in
            // the text.
            Ellipsoid ellipsoid = new Ellipsoid();
            ellipsoid.latitude = latmin;
            ellipsoid.longitude = (lonmin + lonmax)/2;
            ellipsoid.latitude2 = latmax;
            ellipsoid.longitude2 = (lonmin + lonmax) / 2;
            double height = ellipsoid.GetDistance() / 1000;

            ellipsoid.latitude = (latmin + latmax) / 2;
            ellipsoid.longitude = lonmin;
            ellipsoid.latitude2 = (latmin + latmax) / 2;
            ellipsoid.longitude2 = lonmax;
            double width = ellipsoid.GetDistance() / 1000;

            // The pixel size is the span of the projected vertices, e.g. x from 100 to 356 gives
            // 256 px; the distances print with three decimals.
            string info = "selection " + (xmax - xmin) + " x " + (ymax - ymin) + " px [" + width.ToString("f3") + " x " + height.ToString("f3") + " km]";
            // The first update allocates a status slot and keeps its id; later updates rewrite
            // that slot.
            if (m_statusSelectionText == -1)
                m_statusSelectionText = FormMainUI.StatusText(info);
            else
                FormMainUI.StatusText(m_statusSelectionText, info);
        }

        /// <summary>
        /// Check selected area for containing complete tile.
        /// This is required during tile loading/caching - any tile not in selected area should not be processed.
        /// </summary>
        /// <param name="x">Tile X ordinal.</param>
        /// <param name="y">Tile Y ordinal.</param>
        /// <param name="tileWidth">Tile width in pixels.</param>
        /// <param name="tileHeight">Tile height in pixels.</param>
        /// <returns>True if all tile points are in selection area.</returns>
        internal bool IsTileInSelected(int tileX, int tileY, int tileWidth, int tileHeight)
        {
            // Tile corners in pixels, last pixel inclusive: tile (2,3) with 256x256 tiles spans x
            // 512..767 and y 768..1023. Order is (minX,minY), (maxX,minY), (minX,maxY),
            // (maxX,maxY).
            Mapping.stPixelPosition[] pointsToTest = new Mapping.stPixelPosition[4];
            pointsToTest[0] = new Mapping.stPixelPosition();
            pointsToTest[0].x = tileX * tileWidth;
            pointsToTest[0].y = tileY * tileHeight;

            pointsToTest[1] = new Mapping.stPixelPosition();
            pointsToTest[1].x = (tileX + 1) * tileWidth - 1;
            pointsToTest[1].y = tileY * tileHeight;

            pointsToTest[2] = new Mapping.stPixelPosition();
            pointsToTest[2].x = tileX * tileWidth;
            pointsToTest[2].y = (tileY + 1) * tileHeight - 1;

            pointsToTest[3] = new Mapping.stPixelPosition();
            pointsToTest[3].x = (tileX + 1) * tileWidth - 1;
            pointsToTest[3].y = (tileY + 1) * tileHeight - 1;

            // Both shape tests return true as soon as one corner lies inside, or for polygons one
            // tested line crosses an edge, so partly covered tiles count.
            switch (m_selectedAreaMode)
            {
                // No selection means every tile is processed.
                case enSelectionMode.none:
                    return true;
                case enSelectionMode.polygon:
                    return IsTileInSelected_Polygon(pointsToTest);
                case enSelectionMode.rectangle:
                    return IsTileInSelected_Rectangle(pointsToTest);
            }
            // Reached only for manual, which no shape test handles.
            return false;
        }

        /// <summary>
        /// Left click adds a vertex and right click on a vertex removes it; the control's overPoint
        /// gives the vertex under the cursor, or -1.
        /// </summary>
        void m_mapControl_SelectionClick_Polygon(int x, int y, MouseButtons button)
        {
            if (m_mapping == null)
                return;

            if (button == System.Windows.Forms.MouseButtons.Left)
            {
                if (m_selectionArea == null)
                { // no polygon yet, create simple line
                    m_selectionArea = new EarthPosition[1];
                    Mapping.stPixelPosition pixelPos = new Mapping.stPixelPosition();
                    pixelPos.x = x;
                    pixelPos.y = y;
                    EarthPosition ep = m_mapping.Pixel2Earth(pixelPos);
                    m_selectionArea[0] = ep;
                }
                else
                {
                    // A left click on an existing vertex adds nothing, which leaves that vertex
                    // for dragging.
                    if (m_mapControl.overPoint != -1)
                        return; // no changes

                    Mapping.stPixelPosition pos = new Mapping.stPixelPosition();
                    pos.x = x;
                    pos.y = y;
                    EarthPosition ep = m_mapping.Pixel2Earth(pos);
                    // Array.Copy shifts the tail right by one and handles the overlap. Example: 4
                    // vertices and index 2 give length 5, old [2] and [3] move to [3] and [4],
                    // then [2] takes the new point.
                    int newPointIndex = GetNewPointPolygonIndex(ep);
                    Array.Resize(ref m_selectionArea, m_selectionArea.Length + 1);
                    // An index equal to the old length means the point is appended.
                    if (newPointIndex < (m_selectionArea.Length - 1))
                    {
                        Array.Copy(m_selectionArea, newPointIndex, m_selectionArea, newPointIndex + 1, (m_selectionArea.Length - 1) - newPointIndex);
                        m_selectionArea[newPointIndex] = ep;
                    }
                    else
                    {
                        m_selectionArea[m_selectionArea.Length - 1] = ep;
                    }
                }
                // Any click edit makes the stored shape a polygon, even one that started as a
                // rectangle; m_selectionRectangle is left as it was.
                m_selectedAreaMode = enSelectionMode.polygon;
                UpdateSelectionOnMap();
            }
            if (button == System.Windows.Forms.MouseButtons.Right)
            {
                if (m_selectionArea == null)
                    return;
                if (m_mapControl.overPoint != -1)
                {
                    // Removing from three or fewer vertices would leave no polygon, so the whole
                    // selection is dropped and UpdateSelectionOnMap clears the map.
                    if (m_selectionArea.Length <= 3)
                        m_selectionArea = null;
                    else
                    {
                        // Shifts every vertex after the removed one left by one before the array
                        // shrinks.
                        for (int i = m_mapControl.overPoint; i < m_selectionArea.Length - 1; ++i)
                        {
                            m_selectionArea[i] = m_selectionArea[i + 1];
                        }
                        Array.Resize(ref m_selectionArea, m_selectionArea.Length - 1);
                    }
                    m_selectedAreaMode = enSelectionMode.polygon;
                    UpdateSelectionOnMap();
                }
            }
        }

        /// <summary>
        /// Polygon drag: moves the vertex under the cursor, both ends of the edge under it, or the
        /// whole area. Nothing happens when no vertices exist.
        /// </summary>
        void m_mapControl_SelectionDragDrop_Polygon(int fromX, int fromY, int toX, int toY, MouseButtons button, bool preview)
        {
            // if preview we need to store area somewhere, cause it is not the same as preview previously
            EarthPosition[] oldSelection = null;
            if (m_selectionArea != null)
            {
                // Each position is copied so the offsets below and the preview restore start from
                // untouched positions.
                oldSelection = new EarthPosition[m_selectionArea.Length];
                for (int i = 0; i < m_selectionArea.Length; ++i)
                    oldSelection[i] = new EarthPosition(m_selectionArea[i]);
            }

            if (m_selectionArea != null)
            {
                if (m_mapControl.overPoint != -1)
                {
                    // The dragged vertex jumps to the drop position.
                    EarthPosition ep = m_mapping.Pixel2Earth(new Mapping.stPixelPosition(toX, toY));
                    m_selectionArea[m_mapControl.overPoint] = ep;
                }
                else
                {
                    // moving line or the whole selection
                    EarthPosition dragFromPosition = m_mapping.Pixel2Earth(new Mapping.stPixelPosition(fromX, fromY));
                    EarthPosition dragToPosition = m_mapping.Pixel2Earth(new Mapping.stPixelPosition(toX, toY));
                    // The drag vector in degrees, from both ends converted through Mapping.
                    double offsetLat = dragToPosition.latitude - dragFromPosition.latitude;
                    double offsetLon = dragToPosition.longitude - dragFromPosition.longitude;

                    if (m_mapControl.overLine != -1)
                    {
                        //move them both
                        dragFromPosition = new EarthPosition(oldSelection[m_mapControl.overLine]);
                        // Both ends start from their copies, so the offset is applied exactly once
                        // per call.
                        dragFromPosition.Offset(offsetLat, offsetLon);
                        m_selectionArea[m_mapControl.overLine] = dragFromPosition;
                        // Edge i joins vertex i and vertex i+1, wrapping to 0 after the last, so
                        // dragging the closing edge moves the last and the first vertex.
                        int nextPoint = (m_mapControl.overLine + 1) % m_selectionArea.Length;
                        dragFromPosition = new EarthPosition(oldSelection[nextPoint]);
                        dragFromPosition.Offset(offsetLat, offsetLon);
                        m_selectionArea[nextPoint] = dragFromPosition;
                    }
                    else if (m_mapControl.overArea)
                    {
                        // move all points
                        for (int i = 0; i < m_selectionArea.Length; ++i)
                        {
                            // Each vertex is offset from its copy, so the shape keeps its form
                            // while it moves.
                            dragFromPosition = new EarthPosition(oldSelection[i]);
                            dragFromPosition.Offset(offsetLat, offsetLon);
                            m_selectionArea[i] = dragFromPosition;
                        }
                    }
                }
                m_selectedAreaMode = enSelectionMode.polygon;
                UpdateSelectionOnMap();
                // UpdateSelectionOnMap has already drawn the preview; the stored area then goes
                // back to the copy, so only a non-preview drag keeps the change.
                if (preview) // restore selection
                    m_selectionArea = oldSelection;
            }
        }

        /// <summary>
        /// Chooses where a clicked point goes in the vertex ring, working in pixel space; the
        /// result is the insert index, so the point lands between vertices index-1 and index. Below
        /// three vertices it appends.
        /// </summary>
        int GetNewPointPolygonIndex(EarthPosition pos)
        {
            if (m_selectionArea.Length < 3)
                return m_selectionArea.Length;
            Mapping.stPixelPosition pixelPos = m_mapping.Earth2Pixel(pos);
            PointF newPoint = new PointF(pixelPos.x, pixelPos.y);

            PointF[] points = new PointF[m_selectionArea.Length];
            // Candidates are every vertex, scored by its distance to the new point, and every
            // edge, scored by the distance to the foot of the perpendicular when that foot lies on
            // the edge.
            double[] pointDistances = new double[m_selectionArea.Length];
            for (int i = 0; i < m_selectionArea.Length; ++i)
            {
                pixelPos = m_mapping.Earth2Pixel(m_selectionArea[i]);
                points[i] = new PointF(pixelPos.x, pixelPos.y);
                pointDistances[i] = Geometrics.Math.PointDistance(points[i], newPoint);
            }
            double[] tangentDistances = new double[m_selectionArea.Length];
            for (int i = 0; i < m_selectionArea.Length; ++i)
            {
                int outOfSegment;
                // Edge i runs from vertex i to i+1, with the last edge closing back to vertex 0.
                Geometrics.Segment line = new Geometrics.Segment(points[i], points[(i + 1) % m_selectionArea.Length]);
                Geometrics.Point tangent = line.PointTangent(newPoint, out outOfSegment);

                // A non-zero outOfSegment means the foot lies beyond the edge, so that edge is no
                // candidate.
                if (outOfSegment == 0)
                    tangentDistances[i] = Geometrics.Math.PointDistance(tangent, newPoint);
                else
                    tangentDistances[i] = double.MaxValue;
            }
            // Each pass takes the nearest remaining candidate and either returns it or marks it
            // used with MaxValue, so the loop ends after at most twice the vertex count passes.
            while (true)
            {
                int minTangenIndex = -1;
                double minTangenDistance = double.MaxValue;
                bool line = true;

                for(int i = 0; i < m_selectionArea.Length; ++i)
                {
                    if (tangentDistances[i] < minTangenDistance)
                    {
                        minTangenIndex = i;
                        minTangenDistance = tangentDistances[i];
                    }
                }
                // A vertex replaces the best edge only when strictly nearer, which also switches
                // line to false.
                for (int i = 0; i < m_selectionArea.Length; ++i)
                {
                    if (pointDistances[i] < minTangenDistance)
                    {
                        minTangenIndex = i;
                        minTangenDistance = pointDistances[i];
                        line = false;
                    }
                }
                // Every candidate is used up, so the point is appended.
                if (minTangenDistance == double.MaxValue)
                    break;

                int crossPoint = minTangenIndex;
                int nextPoint = (crossPoint + 1) % m_selectionArea.Length;

                // For edge i the new point goes before vertex i+1. Example: a square with a click
                // just outside the middle of edge 1 gives index 2 when no crossing is found below.
                if (line)
                    crossPoint = nextPoint;

                // if intersect moved at first	
                int prevPoint = (crossPoint - 1 + m_selectionArea.Length) % m_selectionArea.Length;

                // If the edge from crossPoint to the next vertex crosses the line from the new
                // point to the previous vertex, insertion moves one step on; a NaN X from
                // Intersect2Abscissa means no crossing.
                PointF vertex = Geometrics.Math.Intersect2Abscissa(points[crossPoint], points[nextPoint], newPoint, points[prevPoint]);

                if (!float.IsNaN(vertex.X))
                    crossPoint = nextPoint;

                // find intersection from nearest point on each segment
                bool foundCrossOut = false;
                // Rejects the candidate when a new edge, from the new point to vertex crossPoint
                // or to vertex crossPoint-1, crosses an existing edge other than the one ending at
                // crossPoint.
                for (int i = 0; i < m_selectionArea.Length; ++i)
                {
                    // first and second segments
                    if (i + 1 != crossPoint)
                    {
                        vertex = Geometrics.Math.Intersect2Abscissa(points[crossPoint], newPoint, points[i], points[(i + 1) % m_selectionArea.Length]);
                        if (!float.IsNaN(vertex.X))
                        {
                            foundCrossOut = true;
                            break;
                        }
                    }
                    // last and first segments
                    if (i + 1 != crossPoint)
                    {
                        vertex = Geometrics.Math.Intersect2Abscissa(points[(crossPoint - 1 + m_selectionArea.Length) % m_selectionArea.Length], newPoint, points[i], points[(i + 1) % m_selectionArea.Length]);
                        if (!float.IsNaN(vertex.X))
                        {
                            foundCrossOut = true;
                            break;
                        }
                    }
                }
                // No crossing was found, so this index is used.
                if (!foundCrossOut)
                    return crossPoint;

                // Marks this candidate used and tries the next nearest.
                if (line)
                    tangentDistances[minTangenIndex] = double.MaxValue;
                else
                    pointDistances[minTangenIndex] = double.MaxValue;
            };
            return m_selectionArea.Length;
        }

        /// <summary>
        /// Tests in degree space, with the polygon from the vertices and each tile corner converted
        /// from pixels: true when a corner lies inside the polygon or a line between consecutive
        /// corners crosses a polygon edge.
        /// </summary>
        bool IsTileInSelected_Polygon(Mapping.stPixelPosition[] testPoints)
        {
            Geometrics.Point[] points = new Geometrics.Point[m_selectionArea.Length];
            for (int i = 0; i < m_selectionArea.Length; ++i)
                points[i] = new Geometrics.Point(m_selectionArea[i].longitude, m_selectionArea[i].latitude);

            Geometrics.Point[] testLines = new Geometrics.Point[testPoints.Length];
            for (int i = 0; i < testPoints.Length; ++i)
            {
                EarthPosition pos = m_mapping.Pixel2Earth(testPoints[i]);
                Geometrics.Point pt = new Geometrics.Point((float)pos.longitude, (float)pos.latitude);
                if (Geometrics.PolyMath.IsPointInPolygon(pt, points))
                    return true;
                testLines[i] = pt;
            }

            // Corner i pairs with i+1 and the last with 0; with the corner order from
            // IsTileInSelected the pairs are 0-1, 1-2, 2-3 and 3-0.
            for (int i = 0; i < testLines.Length; ++i)
            {
                for (int j = 0; j < points.Length; ++j)
                {
                    Geometrics.Point testLinesPoint;
                    if (i < testLines.Length - 1)
                        testLinesPoint = testLines[i + 1];
                    else
                        testLinesPoint = testLines[0];

                    Geometrics.Point pointsPoint;
                    if (j < points.Length - 1)
                        pointsPoint = points[j + 1];
                    else
                        pointsPoint = points[0];

                    // Intersect2Abscissa gives NaN coordinates when the segments do not cross; the
                    // loop variable is reused to hold its result.
                    testLinesPoint = (Geometrics.Point)Geometrics.Math.Intersect2Abscissa(testLines[i], testLinesPoint, points[j], pointsPoint);
                    if (!double.IsNaN(testLinesPoint.X) && !double.IsNaN(testLinesPoint.Y))
                        return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Expands the two corners into four vertices in ring order (lon0,lat0), (lon1,lat0),
        /// (lon1,lat1), (lon0,lat1); the objects are new, so later corner edits do not move them.
        /// Needs m_selectionRectangle set.
        /// </summary>
        EarthPosition[] GetRectangleAreaPoints()
        {
            EarthPosition[] points = new EarthPosition[4];
            points[0] = new EarthPosition();
            points[0].longitude = m_selectionRectangle[0].longitude;
            points[0].latitude = m_selectionRectangle[0].latitude;

            points[1] = new EarthPosition();
            points[1].longitude = m_selectionRectangle[1].longitude;
            points[1].latitude = m_selectionRectangle[0].latitude;

            points[2] = new EarthPosition();
            points[2].longitude = m_selectionRectangle[1].longitude;
            points[2].latitude = m_selectionRectangle[1].latitude;
            
            points[3] = new EarthPosition();
            points[3].longitude = m_selectionRectangle[0].longitude;
            points[3].latitude = m_selectionRectangle[1].latitude;

            return points;
        }

        /// <summary>
        /// Rectangle drag: moves it whole when the drag starts over its area, moves an edge or
        /// corner when it starts near one, and otherwise draws a new rectangle from the drag.
        /// </summary>
        void m_mapControl_SelectionDragDrop_Rectangle(int fromX, int fromY, int toX, int toY, MouseButtons button, bool preview)
        {
            // if preview we need to store area somewhere, cause it is not the same as preview previously
            EarthPosition[] oldRectangle = null;
            // Keeping the reference is enough, because the area below is replaced rather than
            // edited in place.
            EarthPosition[] oldArea = m_selectionArea;
            if (m_selectionRectangle != null)
            {
                // The corners are copied field by field because Offset and the field writes below
                // change the corner objects in place.
                oldRectangle = new EarthPosition[m_selectionRectangle.Length];
                for (int i = 0; i < m_selectionRectangle.Length; ++i)
                {
                    oldRectangle[i] = new EarthPosition();
                    oldRectangle[i].latitude = m_selectionRectangle[i].latitude;
                    oldRectangle[i].longitude = m_selectionRectangle[i].longitude;
                }
            }

            if (m_selectionRectangle != null)
            {
                if (m_mapControl.overArea)
                {
                    EarthPosition dragFromPosition = m_mapping.Pixel2Earth(new Mapping.stPixelPosition(fromX, fromY));
                    EarthPosition dragToPosition = m_mapping.Pixel2Earth(new Mapping.stPixelPosition(toX, toY));
                    // Both corners move by the same degree offset, so the rectangle keeps its
                    // size.
                    m_selectionRectangle[0].Offset(dragToPosition.latitude - dragFromPosition.latitude, dragToPosition.longitude - dragFromPosition.longitude);
                    m_selectionRectangle[1].Offset(dragToPosition.latitude - dragFromPosition.latitude, dragToPosition.longitude - dragFromPosition.longitude);
                }
                else
                {
                    Mapping.stPixelPosition dragToPosition = new Mapping.stPixelPosition();
                    dragToPosition.x = toX;
                    dragToPosition.y = toY;
                    EarthPosition earthPos = m_mapping.Pixel2Earth(dragToPosition);

                    Mapping.stPixelPosition pos0 = m_mapping.Earth2Pixel(m_selectionRectangle[0]);
                    Mapping.stPixelPosition pos1 = m_mapping.Earth2Pixel(m_selectionRectangle[1]);

                    // Bit mask of which corner coordinates the drag start is near, within the
                    // control's click area: 0x01 corner 0 x, 0x02 corner 1 x, 0x04 corner 0 y,
                    // 0x08 corner 1 y.
                    int xy;
                    xy = 0;
                    if (Math.Abs(fromX - pos0.x) < ShowMapControl.ClickAreaSize.Width)
                        xy |= 0x01;
                    if (Math.Abs(fromX - pos1.x) < ShowMapControl.ClickAreaSize.Width)
                        xy |= 0x02;
                    if (Math.Abs(fromY - pos0.y) < ShowMapControl.ClickAreaSize.Height)
                        xy |= 0x04;
                    if (Math.Abs(fromY - pos1.y) < ShowMapControl.ClickAreaSize.Height)
                        xy |= 0x08;

                    // One bit moves one edge, and an x bit with a y bit moves a corner. Example: a
                    // start near corner 0's x and corner 1's y gives 0x01|0x08 = 0x09, so corner 0
                    // takes the new longitude and corner 1 the new latitude. Any other mix, or no
                    // bit, drops the rectangle so a new one is drawn.
                    switch (xy)
                    {
                        case 0x01:
                            {
                                m_selectionRectangle[0].longitude = earthPos.longitude;
                            }
                            break;
                        case 0x02:
                            {
                                m_selectionRectangle[1].longitude = earthPos.longitude;
                            }
                            break;
                        case 0x04:
                            {
                                m_selectionRectangle[0].latitude = earthPos.latitude;
                            }
                            break;
                        case 0x08:
                            {
                                m_selectionRectangle[1].latitude = earthPos.latitude;
                            }
                            break;

                        case 0x05: // -x, -y
                            {
                                // The whole corner object is replaced by the drop position.
                                m_selectionRectangle[0] = earthPos;
                            }
                            break;
                        case 0x0a: // +x, +y
                            {
                                m_selectionRectangle[1] = earthPos;
                            }
                            break;
                        case 0x09: // -x, +y
                            {
                                m_selectionRectangle[0].longitude = earthPos.longitude;
                                m_selectionRectangle[1].latitude = earthPos.latitude;
                            }
                            break;
                        case 0x06: // +x, -y
                            {
                                m_selectionRectangle[0].latitude = earthPos.latitude;
                                m_selectionRectangle[1].longitude = earthPos.longitude;
                            }
                            break;
                        default:
                            {
                                m_selectionRectangle = null;
                            }
                            break;
                    }
                }
            }

            // New rectangle: orders the pixel ends so from holds the smaller x and y, then
            // converts them.
            if (m_selectionRectangle == null)
            {
                if (fromX > toX)
                {
                    int tmp = fromX;
                    fromX = toX;
                    toX = tmp;
                }
                if (fromY > toY)
                {
                    int tmp = fromY;
                    fromY = toY;
                    toY = tmp;
                }
                // Saves the current selection to history before the new rectangle replaces it;
                // previews skip this once the stored shape is already a rectangle, and
                // AddSelectionHistory ignores repeats.
                if (!preview || (m_selectedAreaMode != enSelectionMode.rectangle))
                    AddSelectionHistory();
                SetSelectionRectangle(fromX, fromY, toX, toY);
            }
            else
            {
                // Edit of the existing corners: rebuild the four vertices and redraw.
                m_selectionArea = GetRectangleAreaPoints();
                m_selectedAreaMode = enSelectionMode.rectangle;
                UpdateSelectionOnMap();
            }
              
            // The shown preview stays on the map; the selection is restored, so the history
            // records it when the drag ends.
            if (preview) // restore selection
            {
                m_selectionRectangle = oldRectangle;
                m_selectionArea = oldArea;
            }
        }

        /// <summary>
        /// True when any tile corner, converted to degrees, lies within the corner bounds, edges
        /// included; Min and Max make the corner order irrelevant.
        /// </summary>
        bool IsTileInSelected_Rectangle(Mapping.stPixelPosition[] testPoints)
        {
            double lonMin = Math.Min(m_selectionRectangle[0].longitude, m_selectionRectangle[1].longitude);
            double lonMax = Math.Max(m_selectionRectangle[0].longitude, m_selectionRectangle[1].longitude);
            double latMin = Math.Min(m_selectionRectangle[0].latitude, m_selectionRectangle[1].latitude);
            double latMax = Math.Max(m_selectionRectangle[0].latitude, m_selectionRectangle[1].latitude);
            for (int i=0; i<testPoints.Length; ++i)
            {
                EarthPosition ep = m_mapping.Pixel2Earth(testPoints[i]);
                if (ep.longitude >= lonMin && ep.longitude <= lonMax &&
                    ep.latitude <= latMax && ep.latitude >= latMin)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Splits an optional name from a history line: text before the first comma counts as a
        /// name only when it does not parse as an EarthPosition. On false the line is unchanged,
        /// but name may still hold the first item, so callers discard it.
        /// </summary>
        bool SplitSelectionHistory(ref string history, out string name)
        {
            name = string.Empty;
            int idx = history.IndexOf(',');
            if (idx < 0)
                return false;
            name = history.Substring(0, idx);
            EarthPosition ep = EarthPosition.Parse(name);
            if(ep != null)
                return false;
            // Trim drops the space written after the name, so the rest matches the
            // SelectionArea2String form used as key.
            history = history.Substring(idx + 1).Trim();
            return true;
        }
  
        /// <summary>
        /// Maps each stored area string to its name, or null when unnamed; the file and the main
        /// form's menu mirror it.
        /// </summary>
        Dictionary<string, string> m_selectionHistory = new Dictionary<string, string>();

        internal bool IsInHistory(string polygon)
        {
            return m_selectionHistory.ContainsKey(polygon);
        }

        internal string GetHistoryName(string polygon)
        {
            if (m_selectionHistory.ContainsKey(polygon))
                return m_selectionHistory[polygon];
            return null;
        }

        /// <summary>
        /// Reads the history file line by line into the dictionary and the menu; a file that cannot
        /// be opened counts as an empty history, and a repeated area keeps its first name.
        /// </summary>
        internal void LoadHistoryFile()
        {
            StreamReader reader;
            try
            {
                reader = new StreamReader(FormMainUI.SelectionHistoryFilePath);
            }
            catch
            {
                return;
            }
            try
            {
                while (!reader.EndOfStream)
                {
                    string data = reader.ReadLine();
                    string name;
                    if(!SplitSelectionHistory(ref data, out name))
                        name = null;
                    if (!m_selectionHistory.ContainsKey(data))
                    {
                        m_selectionHistory.Add(data, name);
                        FormMainUI.AddSelectionHistoryMenuItem(data, name);
                    }
                }
            }
            finally
            {
                // Closes the reader even when reading a line throws.
                reader.Close();
            } 
        }

        internal void AddSelectionHistory()
        {
            AddSelectionHistory(null);
        }
        /// <summary>
        /// Stores the current selection under an optional name unless there is none or the same
        /// area string is already stored, then appends one line to the file with the name first
        /// when given.
        /// </summary>
        internal void AddSelectionHistory(string name)
        {
            if (!IsSelectedArea)
                return;    // no selection
            string data = SelectionArea2String();
            if (m_selectionHistory.ContainsKey(data))
                return;

            m_selectionHistory.Add(data, name);
            FormMainUI.AddSelectionHistoryMenuItem(data, name);

            // Append mode keeps the earlier lines; full rewrites are left to CreateHistoryFile.
            StreamWriter writer = new StreamWriter(FormMainUI.SelectionHistoryFilePath, true);
            if (!string.IsNullOrEmpty(name))
                writer.Write(name + ", ");
            writer.WriteLine(data);
            writer.Close();
        }

        /// <summary>
        /// Rewrites the whole file from the dictionary, one line per area in dictionary enumeration
        /// order; used after removals and renames.
        /// </summary>
        void CreateHistoryFile()
        {
            StreamWriter writer = new StreamWriter(FormMainUI.SelectionHistoryFilePath);
            foreach (KeyValuePair<string, string> polygon in m_selectionHistory)
            {
                if (!string.IsNullOrEmpty(polygon.Value))
                    writer.Write(polygon.Value + ", ");
                writer.WriteLine(polygon.Key);
            }
            writer.Close();
        }

        /// <summary>
        /// Unknown keys are ignored; otherwise the entry is dropped and the file rewritten.
        /// </summary>
        internal void RemoveSelectionHistory(string polygon)
        {
            if (m_selectionHistory.ContainsKey(polygon))
            {
                m_selectionHistory.Remove(polygon);
                CreateHistoryFile();
            }
        }

        /// <summary>
        /// Unknown keys are ignored; a null or empty new name makes the line unnamed in the
        /// rewritten file.
        /// </summary>
        internal void RenameSelectionHistory(string polygon, string newName)
        {
            if (m_selectionHistory.ContainsKey(polygon))
            {
                m_selectionHistory[polygon] = newName;
                CreateHistoryFile();
            }
        }
    }
}
