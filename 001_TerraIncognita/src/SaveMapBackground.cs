/*
 * Saves a selected map region to files by fetching tiles from one or more map layers, composing
 * them row by row and handing each composed tile to a save plugin. InitializeArea must run first:
 * for each requested zoom level it matches the other layers by resolution, turns the selection
 * into a tile-aligned pixel rectangle and lists tiles outside a polygon selection to skip.
 * BackgroundJob then holds a lock on the save plugin, splits a single-level area into overlapping
 * pieces when it exceeds the plugin's maximum size, and calls SaveSingleMap for each file.
 * SaveSingleMap shares its row cache and current layer index with the tile-download callback,
 * which fills in tiles that arrive late. The static AbortAllJobs flag stops the loops early.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Drawing;
using System.Windows.Forms;

namespace TerraIncognita
{
    /// <summary>
    /// Holds one save job: its layers, target plugin, file name and selection are set in the
    /// constructor and InitializeArea, then used by BackgroundJob.
    /// </summary>
    internal class SaveMapBackground
    {
        /// <summary>
        /// Per-zoom-level settings filled by InitializeAreaLevel: the tile-aligned pixel area, the
        /// zoom index of each layer, projection tile counts and the mapping between earth and pixel
        /// positions.
        /// </summary>
        private class stLevelParams
        {
            /// <summary>
            /// Pixel rectangle within the full map of this level, widened to whole tiles; the save
            /// plugin receives tile positions relative to its top-left corner.
            /// </summary>
            public Rectangle m_areaTiles;
            /// <summary>
            /// One zoom index per entry of m_sourcePlugin, in the same order; index 0 is the
            /// requested level of the first layer.
            /// </summary>
            public int[] m_ZoomLevel;
            public Size m_tileSize;
            public int maxX;
            public int maxY;
            public bool fullGlobe;
            /// <summary>
            /// Keys "x_y" of wrapped tile columns and rows outside a polygon selection; these tiles
            /// are neither fetched nor written.
            /// </summary>
            public List<string> m_ignoredTiles;
            /// <summary>
            /// Expected number of tile fetches for the progress bar: tiles in the area minus
            /// ignored ones, times the number of layers.
            /// </summary>
            public int m_tilesCount;
            public Mapping m_mapping;

            /// <summary>
            /// Copies the level so BackgroundJob can change the area and count for each split piece
            /// without touching the original. The zoom array and ignored list get new containers,
            /// while the mapping object is shared.
            /// </summary>
            public stLevelParams copy()
            {
                stLevelParams level = new stLevelParams();
                level.m_areaTiles = m_areaTiles;
                level.m_ZoomLevel = (int[])m_ZoomLevel.Clone();
                level.m_tileSize = m_tileSize;
                level.maxX = maxX;
                level.maxY = maxY;
                level.fullGlobe = fullGlobe;
                level.m_ignoredTiles = new List<string>(m_ignoredTiles);
                level.m_tilesCount = m_tilesCount;
                level.m_mapping = m_mapping;

                return level;
            }
        };

        public delegate void delegateSaveMapFinished(SaveMapBackground sender);
        /// <summary>
        /// Raised by BackgroundJob after its files are written or the job was stopped, while the
        /// save plugin lock is still held.
        /// </summary>
        public event delegateSaveMapFinished SaveMapFinished=null;

        internal delegate void delegateUserPaint(Graphics graphics, Rectangle mapViewRectangle, bool ignoreVisibleSelected);

        /// <summary>
        /// Levels to write, in the order given to InitializeArea minus any that failed. With a
        /// single level the area may be split into several files.
        /// </summary>
        stLevelParams[] m_levels;
        /// <summary>
        /// Map layers drawn on top of each other, first layer at the bottom. InitializeAreaLevel
        /// may shorten this array.
        /// </summary>
        IMapSourcePlugin[] m_sourcePlugin;
        IMapSavePlugin m_savePlugin;
        string m_fullFilename;
        /// <summary>
        /// Tiles of the row being written: one dictionary per layer, keyed by wrapped tile column.
        /// It is null outside SaveSingleMap, which makes the download callback ignore incoming
        /// tiles.
        /// </summary>
        Dictionary<int, Bitmap>[] m_rowTiles = null;
        EarthPosition[] m_selectedArea;
        RectangleF m_selectionBoundBox = new RectangleF();
        /// <summary>
        /// Checked after each tile and row; when set, the loops stop and the current file is
        /// finished with the tiles written so far.
        /// </summary>
        internal static bool AbortAllJobs = false;
        /// <summary>
        /// Overlap in pixels between neighbouring split files. It is rounded up to whole tiles, so
        /// 20 with 256-pixel tiles gives 256.
        /// </summary>
        internal static int OverlaySavedMaps = 20;

        /// <summary>
        /// When set, index 0 is the contrast factor and index 1 the mid level passed to
        /// AdjustContrast for each composed tile.
        /// </summary>
        internal float[] imageContrast;
        public IMapSourcePlugin[] UsedMapSources
        {
            get { return m_sourcePlugin; }
        }
        public string Filename
        {
            get { return m_fullFilename; }
        }

        //specify if the availible map copyrights should be written onto the map bitmap
        internal bool writeCopyrightOnBitmap=true;
        /// <summary>
        /// This class writes a selected area to a file
        /// </summary>
        /// <param name="sourcePlugin">the map source where to read from</param>
        /// <param name="savePlugin">the save plugin, the file to write to</param>
        /// <param name="fullFilename">the filename to write to</param>
        /// <param name="selection">the eart coordinates of the area selected</param>
        public SaveMapBackground(IMapSourcePlugin[] sourcePlugin, IMapSavePlugin savePlugin, string fullFilename,
            EarthPosition[] selection)
        {
            m_sourcePlugin = sourcePlugin;
            m_savePlugin = savePlugin;
            m_fullFilename = fullFilename;
            m_selectedArea = selection;
        }

        /// <summary>
        /// Accepts the area only with positive width and negative height, that is a top latitude
        /// above the bottom latitude; otherwise it shows a message and returns false. With one
        /// level it returns that level's result. With several, levels that fail are dropped and
        /// true is returned. The first layer's CurrentLevel is switched to each level while that
        /// level is prepared and restored afterwards.
        /// </summary>
        public bool InitializeArea(int[] multiLevels, RectangleF areaLL)
        {
            if (areaLL.Width <= 0 || areaLL.Height >= 0)
            {
                FormMainUI.MessageBox("Map not saved because of area is not selected!");
                return false;
            }
            // Kept for the bounding-box selection and for the centre and bounding rectangle given
            // to a multi-level plugin.
            m_selectionBoundBox = areaLL;

            int prevLevel;
            if (multiLevels.Length == 1)
            {
                m_levels = new stLevelParams[1];
                m_levels[0] = new stLevelParams();
                return InitializeAreaLevel(m_levels[0], multiLevels[0]);
            }
            prevLevel = m_sourcePlugin[0].CurrentLevel;
            m_levels = new stLevelParams[multiLevels.Length];

            for (int i = 0; i < multiLevels.Length; i++)
            {
                m_levels[i] = new stLevelParams();
                m_sourcePlugin[0].CurrentLevel = multiLevels[i];
                // InitializeAreaLevel may also shrink m_sourcePlugin and the zoom arrays of the
                // levels already prepared.
                if (!InitializeAreaLevel(m_levels[i], multiLevels[i]))
                {
                    m_levels[i] = null; //this level cannot be used because of Tile Size Problems
                }
            }
            m_sourcePlugin[0].CurrentLevel = prevLevel;

            //remove not suitable levels
            for (int i = 0; i < m_levels.Length; i++)
            {
                // A null entry is removed by shifting the rest left and shortening the array; i is
                // decremented so the element moved into slot i is checked as well. For [A, null,
                // null, B] this yields [A, B].
                if (m_levels[i] == null)
                {
                    if (i + 1 < m_levels.Length)
                    {
                        Array.Copy(m_levels, i + 1, m_levels, i, m_levels.Length - i - 1);
                    }
                    Array.Resize(ref m_levels, m_levels.Length - 1);
                    i--;
                }
            }

            return true;
        }
        /// <summary>
        /// Fills curLevel for one zoom level and returns false when the projection can't be set up
        /// or the user cancels a very large area. It also drops every layer whose resolutions have
        /// no exact match for the first layer's resolution at this level, so later code can rely on
        /// each stored zoom index being valid.
        /// </summary>
        private bool InitializeAreaLevel(stLevelParams curLevel, int level)
        {
            //determine used zoom levels
            curLevel.m_ZoomLevel = new int[m_sourcePlugin.Length];
            curLevel.m_ZoomLevel[0] = level;
            float detail = m_sourcePlugin[0].LevelResolutions[level];
            for (int i = 1; i < m_sourcePlugin.Length; i++)
            {
                curLevel.m_ZoomLevel[i] = -1;
                // Matches by exact float equality of resolution. The first matching index wins,
                // and a layer with no match keeps -1.
                for (int j = 0; j < m_sourcePlugin[i].LevelResolutions.Length; j++)
                {
                    if (m_sourcePlugin[i].LevelResolutions[j] == detail)
                    {
                        curLevel.m_ZoomLevel[i] = j;
                        break;
                    }
                }
            }

            //remove all plugins that does not match on this level
            List<IMapSourcePlugin> list = new List<IMapSourcePlugin>();
            list.AddRange(m_sourcePlugin);
            // Runs from the last layer down, so removing index i doesn't shift indices still to be
            // checked; layer 0 is never removed. curLevel is already stored in m_levels, so its
            // own zoom array is shortened in this loop too.
            for (int i = m_sourcePlugin.Length - 1; i >= 1; i--)
            {
                if (curLevel.m_ZoomLevel[i] == -1)
                {
                    list.Remove(m_sourcePlugin[i]);
                    // The levels set up before lose the layer too, so their zoom arrays stay in
                    // step with the list.
                    foreach (stLevelParams setUp in m_levels)
                    {
                        if (setUp == null || setUp.m_ZoomLevel == null)
                            continue;
                        // Shifts the entries above i down by one and drops the last slot; for [3,
                        // 5, 7] and i = 1 this gives [3, 7].
                        Array.Copy(setUp.m_ZoomLevel, i + 1, setUp.m_ZoomLevel, i, setUp.m_ZoomLevel.Length - i - 1);
                        Array.Resize(ref setUp.m_ZoomLevel, setUp.m_ZoomLevel.Length - 1);
                    }
                }
            }
            m_sourcePlugin = list.ToArray();

            curLevel.m_tileSize = m_sourcePlugin[0].TileSize;
            m_sourcePlugin[0].GetProjectionTilesCount(out curLevel.maxX, out curLevel.maxY, out curLevel.fullGlobe);
            curLevel.m_mapping = new Mapping();
            // The mapping spans the whole projection: tile counts times tile size in pixels.
            curLevel.m_mapping.SetMapParameters(curLevel.maxX * curLevel.m_tileSize.Width, curLevel.maxY * curLevel.m_tileSize.Height);

            if(!curLevel.m_mapping.InitializeProjection(m_sourcePlugin[0]))
            {
                return false;
            }

            Rectangle selection;
            // A polygon selection is converted point by point and then bounded; otherwise the
            // corners of the bounding box give the rectangle directly.
            if (m_selectedArea != null)
            {
                Geometrics.Point[] pointsLoc = new Geometrics.Point[m_selectedArea.Length];
                for (int i = 0; i < m_selectedArea.Length; i++)
                {
                    Mapping.stPixelPosition p=curLevel.m_mapping.Earth2Pixel(m_selectedArea[i]);
                    pointsLoc[i].X = p.x;
                    pointsLoc[i].Y = p.y;
                }
                selection = (Rectangle)Geometrics.PolyMath.BoundingRectangle(pointsLoc);
            }
            else
            {
                selection = new Rectangle();
                Mapping.stPixelPosition p = curLevel.m_mapping.Earth2Pixel(m_selectionBoundBox.Left, 
                        m_selectionBoundBox.Top);
                selection.X = p.x;
                selection.Y = p.y;
                p = curLevel.m_mapping.Earth2Pixel(m_selectionBoundBox.Right, m_selectionBoundBox.Bottom);
                selection.Width = p.x - selection.X;
                selection.Height = p.y - selection.Y;
            }

            // On a map that wraps around, a selection starting left of or above pixel 0 is moved
            // by one full map width or height so its coordinates become non-negative. Tile indices
            // past the map edge are wrapped back later.
            if (curLevel.fullGlobe)
            {
                //switch to section on right side of the map
                if (selection.Left < 0)
                {
                    selection.Offset(curLevel.maxX * m_sourcePlugin[0].TileSize.Width, 0);
                }
                if (selection.Top < 0)
                {
                    selection.Offset(0, curLevel.maxY * m_sourcePlugin[0].TileSize.Height);
                }
            }

            // Rounds left and top down and right and bottom up to tile boundaries. With 256-pixel
            // tiles, left 300 and right 700 give 256 and 768, two columns. A right edge of exactly
            // 768 gives 1024, since one tile is always added.
            curLevel.m_areaTiles = Rectangle.FromLTRB(
                selection.Left / curLevel.m_tileSize.Width * curLevel.m_tileSize.Width,
                selection.Top / curLevel.m_tileSize.Height * curLevel.m_tileSize.Height,
                (selection.Right / curLevel.m_tileSize.Width + 1) * curLevel.m_tileSize.Width,
                (selection.Bottom / curLevel.m_tileSize.Height + 1) * curLevel.m_tileSize.Height);

            // Rows times columns of the tile area, so 2 rows of 3 columns gives 6. The large-area
            // question below uses this count before ignored tiles are subtracted and layers
            // multiplied in.
            curLevel.m_tilesCount = ((curLevel.m_areaTiles.Bottom / curLevel.m_tileSize.Height -
                curLevel.m_areaTiles.Top / curLevel.m_tileSize.Height) *
                ((curLevel.m_areaTiles.Right / curLevel.m_tileSize.Width) -
                curLevel.m_areaTiles.Left / curLevel.m_tileSize.Width));
            //if fewer ZoomLevels but high amount of total layers the time would be splitted to bitmap calculating
            if (curLevel.m_tilesCount > 20000
                    && FormMainUI.MessageBox(Languages.TranslateText("Very large area selected! Continue?"),
                        MessageBoxButtons.OKCancel) == DialogResult.Cancel)
            {
                return false;
            }

            curLevel.m_ignoredTiles = new List<string>();
            if (m_selectedArea != null)
            {
                SelectedArea selected = new SelectedArea();
                selected.SetMapping(curLevel.m_mapping);
                selected.SelectionArea = m_selectedArea;

                // Tiles are tested against the polygon only when the area is wider or taller than
                // four tiles; smaller areas keep every tile.
                if (curLevel.m_areaTiles.Width > curLevel.m_tileSize.Width * 4
                    || curLevel.m_areaTiles.Height > curLevel.m_tileSize.Height * 4)
                {
                    for (int y = curLevel.m_areaTiles.Top / curLevel.m_tileSize.Height;
                        y < curLevel.m_areaTiles.Bottom / curLevel.m_tileSize.Height; y++)
                    {
                        for (int x = curLevel.m_areaTiles.Left / curLevel.m_tileSize.Width;
                            x < curLevel.m_areaTiles.Right / curLevel.m_tileSize.Width; x++)
                        {
                            int ax, ay;
                            // Wraps indices back into range by one map width or height, so the
                            // keys match the wrapped indices SaveSingleMap builds when looking
                            // tiles up.
                            if (x < 0)
                            {
                                ax = x + curLevel.maxX;
                            }
                            else
                            {
                                ax = x;
                            }
                            if (y < 0)
                            {
                                ay = y + curLevel.maxY;
                            }
                            else
                            {
                                ay = y;
                            }
                            if (x >= curLevel.maxX)
                            {
                                ax= x - curLevel.maxX;
                            }
                            if (y >= curLevel.maxY)
                            {
                                ay = y - curLevel.maxY;
                            }
                            // test if the tile lies inside the selection
                            if (!selected.IsTileInSelected(ax, ay, curLevel.m_tileSize.Width, curLevel.m_tileSize.Height))
                            {
                                curLevel.m_ignoredTiles.Add(ax + "_" + ay);
                            }
                        }
                    }
                    curLevel.m_tilesCount -= curLevel.m_ignoredTiles.Count;
                }
            }
            // Each non-ignored tile is fetched once per layer, so 4 tiles with 3 layers count as
            // 12.
            curLevel.m_tilesCount *= m_sourcePlugin.Length;
            return true;
        }
        /// <summary>
        /// Its object parameter matches the WaitCallback and ParameterizedThreadStart signatures.
        /// The lock on the save plugin is held for the whole save, so two jobs sharing a plugin
        /// don't interleave. It writes one file or several split files, raises SaveMapFinished, and
        /// then clears the progress bar and status text.
        /// </summary>
        public void BackgroundJob(object state)
        {
            IMapSavePlugin savePlugin;

            stLevelParams curLevel = m_levels[0];

            lock (savePlugin = m_savePlugin)
            {
                FormMainUI.ProgressBar(0, curLevel.m_tilesCount, 0);
                int statusId = FormMainUI.StatusText("Saving map "+System.IO.Path.GetFileNameWithoutExtension(m_fullFilename));

                // Splitting applies only with a single level; a multi-level save always goes to
                // one file.
                bool splitted = false;
                //the bitmap would be too large, so split it
                if (m_levels.Length == 1)
                {
                    if (m_savePlugin.MaxWidth < curLevel.m_areaTiles.Width
                        || m_savePlugin.MaxHeight < curLevel.m_areaTiles.Height)
                    {
                        splitted = true;
                        // Example with 256-pixel tiles, overlap 20, area width 5120 and MaxWidth
                        // 2048: overlayW is 256, and each piece advances by at most
                        // RoundModuloLow(1792) = 1792, so fullSplitsX = ceil(5120/1792) = 3.
                        int overlayW = RoundModuloHigh(OverlaySavedMaps, m_sourcePlugin[0].TileSize.Width);
                        int overlayH = RoundModuloHigh(OverlaySavedMaps, m_sourcePlugin[0].TileSize.Height);
                        int fullSplitsX = (int)Math.Ceiling((double)curLevel.m_areaTiles.Width /
                            (double)Math.Max(RoundModuloLow(m_savePlugin.MaxWidth - overlayW, m_sourcePlugin[0].TileSize.Width),
                                m_sourcePlugin[0].TileSize.Width));
                        int fullSplitsY = (int)Math.Ceiling((double)curLevel.m_areaTiles.Height /
                            (double)Math.Max(RoundModuloLow(m_savePlugin.MaxHeight - overlayH, m_sourcePlugin[0].TileSize.Height),
                                m_sourcePlugin[0].TileSize.Height));

                        // Divides the area evenly among the pieces and rounds each step up to
                        // whole tiles, so every piece starts on a tile boundary; in the example
                        // 5120/3 = 1707 becomes 1792.
                        Size splitSize = new Size();
                        splitSize.Width = RoundModuloHigh(Math.Ceiling((double)curLevel.m_areaTiles.Width /
                            (double)fullSplitsX), m_sourcePlugin[0].TileSize.Width);
                        splitSize.Height = RoundModuloHigh(Math.Ceiling((double)curLevel.m_areaTiles.Height /
                            (double)fullSplitsY), m_sourcePlugin[0].TileSize.Height);
                        //correct the final splited size to overlay to the map with smallest resolution
                        if (curLevel.m_areaTiles.Width - (fullSplitsX - 1) * splitSize.Width <= overlayW)
                        {
                            // When the part left for the last piece fits inside the previous
                            // piece's overlap, that piece is dropped; rows are handled the same
                            // way. In the example 5120 - 2*1792 = 1536 exceeds 256, so three
                            // pieces stay.
                            fullSplitsX--;
                        }
                        if (curLevel.m_areaTiles.Height - (fullSplitsY - 1) * splitSize.Height <= overlayH)
                        {
                            fullSplitsY--;
                        }

                        for (int y = 0; y < fullSplitsY; y++)
                        {
                            for (int x = 0; x < fullSplitsX; x++)
                            {
                                FormMainUI.StatusText(statusId,"Saving map "+System.IO.Path.GetFileNameWithoutExtension(m_fullFilename)
                                    +" "+(y*fullSplitsX+x+1)+" of "+(fullSplitsX*fullSplitsY));

                                Rectangle splittedRectangle = new Rectangle();
                                // Each piece starts at a multiple of splitSize and extends by the
                                // overlap, trimmed at the area's right and bottom edges. In the
                                // example the pieces cover 0-2048, 1792-3840 and 3584-5120.
                                splittedRectangle.Location = new Point(curLevel.m_areaTiles.Left + x * splitSize.Width,
                                    curLevel.m_areaTiles.Top + y * splitSize.Height);
                                splittedRectangle.Width = splitSize.Width + overlayW;
                                if (splittedRectangle.Left + splittedRectangle.Width > curLevel.m_areaTiles.Right)
                                {
                                    splittedRectangle.Width = curLevel.m_areaTiles.Right - splittedRectangle.Left;
                                }
                                splittedRectangle.Height = splitSize.Height + overlayH;
                                if (splittedRectangle.Top + splittedRectangle.Height > curLevel.m_areaTiles.Bottom)
                                {
                                    splittedRectangle.Height = curLevel.m_areaTiles.Bottom - splittedRectangle.Top;
                                }

                                //new filename extended with x and y
                                string fullFilenameSplitted = System.IO.Path.GetFileNameWithoutExtension(m_fullFilename);
                                // A file "map.png" becomes "map_1_0.png" in the same folder for
                                // column 1, row 0.
                                fullFilenameSplitted += "_" + x + "_" + y + System.IO.Path.GetExtension(m_fullFilename);
                                fullFilenameSplitted = System.IO.Path.Combine(
                                    System.IO.Path.GetDirectoryName(m_fullFilename), fullFilenameSplitted);

                                //overwrite the other areas
                                m_levels[0] = curLevel.copy();
                                // SaveSingleMap reads m_levels[0], so each piece works on a fresh
                                // copy of the full level with its own area and tile count, while
                                // curLevel keeps the whole area for the next piece.
                                m_levels[0].m_tilesCount = (splittedRectangle.Width / m_sourcePlugin[0].TileSize.Width) *
                                    (splittedRectangle.Height / m_sourcePlugin[0].TileSize.Height);
                                m_levels[0].m_areaTiles = splittedRectangle;

                                // save the subarea
                                SaveSingleMap(fullFilenameSplitted);
                                if (AbortAllJobs)
                                    break;
                            }
                        }
                    }
                }

                if (!splitted)
                {
                    SaveSingleMap(m_fullFilename);
                }
                // Raised while the lock is still held, before the progress bar is cleared.
                if (SaveMapFinished != null)
                {
                    SaveMapFinished(this);
                }
                FormMainUI.ProgressBar(0, 0, 0);
                FormMainUI.StatusText(statusId, null);
            }
        }

        /// <summary>
        /// Rounds down to a multiple of modulo: 1800 with 256 gives 1792.
        /// </summary>
        int RoundModuloLow(double number, int modulo)
        {
            return ((int)Math.Floor(number / modulo)) * modulo;
        }
        /// <summary>
        /// Rounds up to a multiple of modulo: 1707 with 256 gives 1792, and 20 gives 256.
        /// </summary>
        int RoundModuloHigh(double number, int modulo)
        {
            return ((int)Math.Ceiling(number / modulo)) * modulo;
        }

        /// <summary>
        /// Index of the layer whose row is being fetched; the download callback reads it to decide
        /// where a late tile goes.
        /// </summary>
        int m_rowTilesCurrentPlugin;
        /// <summary>
        /// Level being written; the download callback reads it to check a tile's zoom level.
        /// </summary>
        stLevelParams m_currentLevel;
        /// <summary>
        /// Called when a tile requested through GetTileBitmap arrives later. It stores the tile in
        /// the row cache under column x, which makes the entry non-null and ends the wait loop in
        /// SaveSingleMap. A tile is dropped when no save is running, when all layers of the row
        /// have already been fetched, or when its level differs from the current layer's zoom
        /// index.
        /// </summary>
        void m_mapSource_TileDownloadedForSave(int x, int y, int level, Bitmap bmp)
        {
            if (m_rowTiles != null)
            {
                // A tile that comes after the row's last layer was fetched belongs to no layer
                // being fetched.
                if (m_rowTilesCurrentPlugin >= m_currentLevel.m_ZoomLevel.Length)
                    return;
                if (level != m_currentLevel.m_ZoomLevel[m_rowTilesCurrentPlugin])
                    return;

                // The fetch loop takes the same lock, so a tile delivered here isn't replaced by a
                // null placeholder.
                lock (m_rowTiles)
                {
                    if (bmp == null)
                    {
                        //make at least a picture that is not null to stop waiting loop
                        m_rowTiles[m_rowTilesCurrentPlugin][x] = new Bitmap(1,1);
                    } else
                    {
                        m_rowTiles[m_rowTilesCurrentPlugin][x] = bmp;
                    }
                }
            }
        }

        /// <summary>
        /// Lets other code draw on each composed tile before it is saved. It receives the tile's
        /// graphics, the tile's rectangle in full-map pixels and true.
        /// </summary>
        internal event SaveMapBackground.delegateUserPaint UserPaint;

        void SaveSingleMap(string filename)
        {
            if (m_savePlugin is IMapSaveMultiLevelPlugin)
            {
                EarthPosition centerEarth = new EarthPosition();
                // Each level's pixel resolution for StartMultiLevel is measured at the centre of
                // the bounding box.
                centerEarth.longitude = m_selectionBoundBox.X + m_selectionBoundBox.Width / 2;
                centerEarth.latitude = m_selectionBoundBox.Y + m_selectionBoundBox.Height / 2;
                float[] detailLevels = new float[m_levels.Length];
                for (int i = 0; i < m_levels.Length; i++)
                {
                    detailLevels[i]=(float)m_levels[i].m_mapping.GetPixelResolution(centerEarth);
                }
                ((IMapSaveMultiLevelPlugin)m_savePlugin).StartMultiLevel(filename, detailLevels);
                ((IMapSaveMultiLevelPlugin)m_savePlugin).SetBoundingRectangle((float)m_selectionBoundBox.Left,
                    (float)m_selectionBoundBox.Top, (float)m_selectionBoundBox.Right,(float)m_selectionBoundBox.Bottom);
            }
            for (int i = 0; i < m_levels.Length; i++)
            {
                m_currentLevel = m_levels[i];
                if (m_savePlugin is IMapSaveMultiLevelPlugin)
                {
                    ((IMapSaveMultiLevelPlugin)m_savePlugin).SelectedZoomLevel =i;
                }
                // A plugin of one level gets the first level, which is then written and finished.
                else if (i > 0)
                    break;
                Mapping.stPixelPosition pixel = new Mapping.stPixelPosition();
                EarthPosition earth = new EarthPosition();
                // Reference point 0 ties output pixel (0, 0) to the area's top-left earth
                // position; point 1 ties the last pixel (Width-1, Height-1) to the bottom-right
                // position.
                stReferencePoint[] refPoints = new stReferencePoint[2];
                refPoints[0].x = 0;
                refPoints[0].y = 0;
                pixel.x = m_currentLevel.m_areaTiles.Left;
                pixel.y = m_currentLevel.m_areaTiles.Top;
                earth = m_currentLevel.m_mapping.Pixel2Earth(pixel);
                refPoints[0].longitude = earth.longitude;
                refPoints[0].latitude = earth.latitude;
                refPoints[1].x = m_currentLevel.m_areaTiles.Width-1;
                refPoints[1].y = m_currentLevel.m_areaTiles.Height-1;
                pixel.x = m_currentLevel.m_areaTiles.Right-1;
                pixel.y = m_currentLevel.m_areaTiles.Bottom-1;
                // After the selection was shifted on a wrapping map, the bottom-right pixel can
                // lie past the map edge, so it is moved back by one map width or height before
                // conversion.
                if (pixel.x > m_currentLevel.maxX * m_currentLevel.m_tileSize.Width)
                {
                    pixel.x -= m_currentLevel.maxX * m_currentLevel.m_tileSize.Width;
                }
                if (pixel.y > m_currentLevel.maxY * m_currentLevel.m_tileSize.Height)
                {
                    pixel.y -= m_currentLevel.maxY * m_currentLevel.m_tileSize.Height;
                }
                earth = m_currentLevel.m_mapping.Pixel2Earth(pixel);
                refPoints[1].longitude = earth.longitude;
                refPoints[1].latitude = earth.latitude;
                m_savePlugin.ReferencePoints = refPoints;
                m_savePlugin.TileSize = m_currentLevel.m_tileSize;
                if (!m_savePlugin.Start(filename, m_currentLevel.m_areaTiles.Width, m_currentLevel.m_areaTiles.Height,
                    new string[3]{m_sourcePlugin[0].MapProjection, 
                        m_sourcePlugin[0].ProjectionParameters,
                        m_sourcePlugin[0].MapDatum}))
                    return;
            }

            for (int i = 0; i < m_levels.Length; i++)
            {
                m_currentLevel = m_levels[i];
                if (m_savePlugin is IMapSaveMultiLevelPlugin)
                {
                    ((IMapSaveMultiLevelPlugin)m_savePlugin).SelectedZoomLevel = i;
                }
                else if (i > 0)
                    break;

                // determine text inside the image
                string text = null;
                SizeF textSizeBmp = new SizeF(0, 0);
                if (writeCopyrightOnBitmap)
                {
                    for (int mapsource = 0; mapsource < m_sourcePlugin.Length; mapsource++)
                    {
                        string copyright = m_sourcePlugin[mapsource].Copyright;
                        //skip, if the copyright is the same of the first layer
                        if (mapsource > 0 && copyright.Equals(m_sourcePlugin[0].Copyright))
                            continue;
                        if (!String.IsNullOrEmpty(copyright))
                        {
                            if (String.IsNullOrEmpty(text))
                            {
                                text = copyright;
                            }
                            else
                            {
                                text = text + "\n" + copyright;
                            }
                        }
                    }
                    //determine size of copyright text
                    if (!String.IsNullOrEmpty(text))
                    {
                        Font font = new Font(FontFamily.GenericSansSerif, 16, GraphicsUnit.Pixel);
                        Bitmap bmpA=new Bitmap(1, 1);
                        Graphics graphicsA = Graphics.FromImage(bmpA);
                        textSizeBmp = graphicsA.MeasureString(text, font);
                        font.Dispose();
                        graphicsA.Dispose();
                        bmpA.Dispose();
                        // Adds an 8-pixel margin to the measured text size; this size decides
                        // which bottom-row tiles receive part of the text.
                        textSizeBmp.Height += 8;
                        textSizeBmp.Width += 8;
                    }
                }

                int curTilesCount = 0;
                // The cache is rebuilt for every row, so only one row of tiles per layer is held
                // at a time.
                m_rowTiles = new Dictionary<int, Bitmap>[m_sourcePlugin.Length];

                for (int y = m_currentLevel.m_areaTiles.Top / m_currentLevel.m_tileSize.Height;
                    y < m_currentLevel.m_areaTiles.Bottom / m_currentLevel.m_tileSize.Height; y++)
                {
                    //cache all tiles for one line
                    for (int mapsource = 0; mapsource < m_sourcePlugin.Length; mapsource++)
                    {
                        m_rowTiles[mapsource] = new Dictionary<int, Bitmap>();
                    }
                    // The loop variable is the field the download callback reads, so layers are
                    // fetched one at a time and late tiles reach the right cache.
                    for (m_rowTilesCurrentPlugin = 0; m_rowTilesCurrentPlugin < m_sourcePlugin.Length; m_rowTilesCurrentPlugin++)
                    {
                        for (int x = m_currentLevel.m_areaTiles.Left / m_currentLevel.m_tileSize.Width;
                            x < m_currentLevel.m_areaTiles.Right / m_currentLevel.m_tileSize.Width; x++)
                        {
                            int ax = x;
                            int ay = y;
                            if (m_currentLevel.fullGlobe)
                            {
                                if (x < 0)
                                {
                                    ax = x + m_currentLevel.maxX;
                                }
                                if (y < 0)
                                {
                                    ay = y + m_currentLevel.maxY;
                                }
                                if (x >= m_currentLevel.maxX)
                                {
                                    ax = x - m_currentLevel.maxX;
                                }
                                if (y >= m_currentLevel.maxY)
                                {
                                    ay = y - m_currentLevel.maxY;
                                }
                            }

                            // The key uses wrapped indices, matching those stored by
                            // InitializeAreaLevel.
                            if (!m_currentLevel.m_ignoredTiles.Contains(ax + "_" + ay))
                            {
                                // A non-null result is the finished tile; a null result means the
                                // tile will arrive later through the callback.
                                Bitmap indexTileBmp = m_sourcePlugin[m_rowTilesCurrentPlugin].GetTileBitmap(ax, ay,
                                    m_currentLevel.m_ZoomLevel[m_rowTilesCurrentPlugin],
                                    new delegateTileDownloaded(m_mapSource_TileDownloadedForSave));
                                //it can be the tiles are already cached; so do not adding bitmap twice
                                lock (m_rowTiles)
                                {
                                    // A null result records a placeholder only when the callback
                                    // hasn't already stored the tile, so an earlier delivery isn't
                                    // lost.
                                    if (indexTileBmp != null || !m_rowTiles[m_rowTilesCurrentPlugin].ContainsKey(ax))
                                    {
                                        m_rowTiles[m_rowTilesCurrentPlugin][ax] = indexTileBmp;
                                    }
                                }
                                if (AbortAllJobs)
                                    break;
                            }
                        }
                        for (int x = m_currentLevel.m_areaTiles.Left / m_currentLevel.m_tileSize.Width;
                            x < m_currentLevel.m_areaTiles.Right / m_currentLevel.m_tileSize.Width; x++)
                        {
                            if (AbortAllJobs)
                                break;

                            int ax = x;
                            int ay = y;
                            if (m_currentLevel.fullGlobe)
                            {
                                if (x < 0)
                                {
                                    ax = x + m_currentLevel.maxX;
                                }
                                if (y < 0)
                                {
                                    ay = y + m_currentLevel.maxY;
                                }
                                if (x >= m_currentLevel.maxX)
                                {
                                    ax = x - m_currentLevel.maxX;
                                }
                                if (y >= m_currentLevel.maxY)
                                {
                                    ay = y - m_currentLevel.maxY;
                                }
                            }

                            if (!m_currentLevel.m_ignoredTiles.Contains(ax + "_" + ay))
                            {
                                {
                                    // Progress counts each tile of each layer once, matching how
                                    // m_tilesCount was computed.
                                    if (m_rowTiles[m_rowTilesCurrentPlugin][ax] != null)
                                    {
                                        //already loaded... ok
                                        curTilesCount++;
                                        FormMainUI.ProgressBar(0, m_currentLevel.m_tilesCount, curTilesCount);
                                    }
                                    else
                                    {
                                        // Polls every 100 ms up to 300 times, about 30 seconds per
                                        // tile. After that the tile counts as done even if still
                                        // missing: a missing first layer skips the tile, and other
                                        // missing layers are left out of it.
                                        int wait = 300;
                                        while (m_rowTiles[m_rowTilesCurrentPlugin][ax] == null)
                                        {
                                            Thread.Sleep(100);
                                            if (wait-- <= 0 || AbortAllJobs)
                                                break;
                                        }
                                        curTilesCount++;
                                        if (AbortAllJobs)
                                            break;
                                        //already loaded... ok
                                        FormMainUI.ProgressBar(0, m_currentLevel.m_tilesCount, curTilesCount);
                                    }
                                }
                            }
                        }
                        // A web source gets CleanBackgroundLoop once its row is fetched, before
                        // the next layer starts.
                        if (m_sourcePlugin[m_rowTilesCurrentPlugin] is MapSourcePluginWebBase)
                        {
                            ((MapSourcePluginWebBase)m_sourcePlugin[m_rowTilesCurrentPlugin]).CleanBackgroundLoop();
                        }
                        if (AbortAllJobs)
                            break;
                    }

                    for (int x = m_currentLevel.m_areaTiles.Left / m_currentLevel.m_tileSize.Width;
                        x < m_currentLevel.m_areaTiles.Right / m_currentLevel.m_tileSize.Width; x++)
                    {
                        if (AbortAllJobs)
                            break;

                        int ax = x;
                        int ay = y;
                        if (m_currentLevel.fullGlobe)
                        {
                            if (x < 0)
                            {
                                ax = x + m_currentLevel.maxX;
                            }
                            if (y < 0)
                            {
                                ay = y + m_currentLevel.maxY;
                            }
                            if (x >= m_currentLevel.maxX)
                            {
                                ax = x - m_currentLevel.maxX;
                            }
                            if (y >= m_currentLevel.maxY)
                            {
                                ay = y - m_currentLevel.maxY;
                            }
                        }

                        // A tile is composed only when the first layer has it, since that layer
                        // sets the output tile's size.
                        if (!m_currentLevel.m_ignoredTiles.Contains(ax + "_" + ay) && m_rowTiles[0][ax] != null)
                        {
                            //combine the layers
                            Bitmap bitmap = new Bitmap(m_rowTiles[0][ax].Width, m_rowTiles[0][ax].Height,
                                System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                            // Layers are drawn in array order onto a 24-bit RGB bitmap, each at
                            // full size at the origin, so later layers cover earlier ones where
                            // they are opaque; each layer bitmap is disposed once drawn.
                            Graphics gTarget = Graphics.FromImage(bitmap);
                            for (int mapsource = 0; mapsource < m_sourcePlugin.Length; mapsource++)
                            {
                                if (m_rowTiles[mapsource][ax] != null)
                                {
                                    gTarget.DrawImage(m_rowTiles[mapsource][ax], 0, 0,
                                        m_rowTiles[mapsource][ax].Width, m_rowTiles[mapsource][ax].Height);
                                    m_rowTiles[mapsource][ax].Dispose();
                                }
                            }
                            // draw map copyright text at the bottom image
                            if (!String.IsNullOrEmpty(text) &&
                                y + 1 == m_currentLevel.m_areaTiles.Bottom / m_currentLevel.m_tileSize.Height)
                            {
                                // The text goes only into the bottom row, right-aligned to the
                                // area's right edge, and may span several tiles; posX counts
                                // columns from the right edge, 0 for the last. With 256-pixel
                                // tiles and text 300 wide, columns 0 and 1 qualify. In column 1
                                // the width drops by 256 to 44, so drawing starts at x = 211 and
                                // the rest falls into column 0.
                                int posX = m_currentLevel.m_areaTiles.Right / m_currentLevel.m_tileSize.Width - x - 1;
                                if ((textSizeBmp.Width / m_currentLevel.m_tileSize.Width) >= posX)
                                {
                                    Font font = new Font(FontFamily.GenericSansSerif, 16, GraphicsUnit.Pixel);
                                    SizeF textSizeTile = textSizeBmp;
                                    textSizeTile.Width -= posX * m_currentLevel.m_tileSize.Width;
                                    // White text one pixel up and to the left, then black text on
                                    // top, keeps it readable on both dark and light maps.
                                    gTarget.DrawString(text, font, Brushes.White,
                                        m_currentLevel.m_tileSize.Width - textSizeTile.Width - 1, m_currentLevel.m_tileSize.Height - textSizeTile.Height - 1);
                                    gTarget.DrawString(text, font, Brushes.Black,
                                        m_currentLevel.m_tileSize.Width - textSizeTile.Width, m_currentLevel.m_tileSize.Height - textSizeTile.Height);
                                    font.Dispose();
                                }
                            }

                            if (UserPaint != null)
                            {
                                // The rectangle is in full-map pixels, not relative to the saved
                                // area.
                                Rectangle rc=new Rectangle(x*m_currentLevel.m_tileSize.Width,y*m_currentLevel.m_tileSize.Height,
                                    m_currentLevel.m_tileSize.Width,m_currentLevel.m_tileSize.Height);
                                UserPaint(gTarget, rc, true);
                            }
                                
                            gTarget.Dispose();
                            // adjust contrast
                            if (bitmap != null && imageContrast != null)
                            {
                                AdjustContrast(bitmap, imageContrast[0], imageContrast[1]);
                            }
                            if (bitmap != null)
                            {
                                // Earth bounds come from the tile's top-left and bottom-right
                                // corners in full-map pixels; the location is then made relative
                                // to the area's top-left for the plugin.
                                Point location = new Point(x * m_currentLevel.m_tileSize.Width,
                                    y * m_currentLevel.m_tileSize.Height);
                                RectangleD rectangle=new RectangleD();
                                EarthPosition xy=m_currentLevel.m_mapping.Pixel2Earth(
                                    location.X , location.Y );
                                rectangle.X = xy.longitude ;
                                rectangle.Y = xy.latitude;
                                xy = m_currentLevel.m_mapping.Pixel2Earth(location.X + m_currentLevel.m_tileSize.Width,
                                    location.Y + m_currentLevel.m_tileSize.Height);
                                rectangle.Width = xy.longitude - rectangle.X;
                                rectangle.Height = xy.latitude - rectangle.Y;
                                location.Offset(-m_currentLevel.m_areaTiles.Left, -m_currentLevel.m_areaTiles.Top);
                                m_savePlugin.AddMapTile(location, bitmap, rectangle);
                                bitmap.Dispose();
                            }
                        }
                    }
                    if (AbortAllJobs)
                        break;
                }
                // Called for each level even after an abort, so the file holds the tiles written
                // so far.
                m_savePlugin.Finish();
                // Clearing the cache makes the callback ignore tiles that arrive after this level
                // is done.
                m_rowTiles = null;

            }
            if (m_savePlugin is IMapSaveMultiLevelPlugin)
            {
                ((IMapSaveMultiLevelPlugin)m_savePlugin).FinishMultiLevel();
            }
        }

        /// <summary>
        /// Moves each colour channel away from or towards midLevel by the factor Value and clamps
        /// the result to 0-255. It steps three bytes per pixel in blue, green, red order, which
        /// fits the 24-bit bitmaps built by SaveSingleMap. Example with Value 2 and midLevel 0.5:
        /// byte 191 becomes 0.749, then (0.749 - 0.5) * 2 + 0.5 = 0.998, written as 254.
        /// </summary>
        internal static void AdjustContrast(Bitmap bmp, float Value, float midLevel)
        //The Value: The value of 1.0 leaves the picture unchanged the larger the more the image gets lighter or darker
        //the MidValue: the picture color around this value are more affected by the change than darker or lighter colors
        {
            System.Drawing.Imaging.BitmapData data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
                System.Drawing.Imaging.ImageLockMode.ReadWrite, bmp.PixelFormat);
            // Copies the locked pixels, row padding included, into a managed buffer, changes them
            // there and copies them back before unlocking.
            byte[] pixelBuffer = new byte[data.Stride * bmp.Height];

            System.Runtime.InteropServices.Marshal.Copy(data.Scan0, pixelBuffer, 0, pixelBuffer.Length);

            for (int y = 0; y < bmp.Height; y++)
            {
                // Each row starts at a multiple of Stride, so the padding at the end of a row is
                // skipped.
                int index = data.Stride * y;
                for (int x = 0; x < bmp.Width; x++)
                {
                    float b = ((float)pixelBuffer[index]) / 255;
                    float g = ((float)pixelBuffer[index + 1]) / 255;
                    float r = ((float)pixelBuffer[index + 2]) / 255;
                    r = (r - midLevel) * Value + midLevel;
                    g = (g - midLevel) * Value + midLevel;
                    b = (b - midLevel) * Value + midLevel;
                    int o = (int)(r * 255);
                    if (o > 255) o = 255;
                    if (o < 0) o = 0;
                    int n = (int)(g * 255);
                    if (n > 255) n = 255;
                    if (n < 0) n = 0;
                    int m = (int)(b * 255);
                    if (m > 255) m = 255;
                    if (m < 0) m = 0;
                    pixelBuffer[index] = (byte)m;
                    pixelBuffer[index+1] = (byte)n;
                    pixelBuffer[index + 2] = (byte)o;
                    index += 3;
                }
            }
            System.Runtime.InteropServices.Marshal.Copy(pixelBuffer, 0, data.Scan0, pixelBuffer.Length);
            bmp.UnlockBits(data);
        }
    }
}
