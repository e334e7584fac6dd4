/*
 * Keeps an in-memory cache of one map source plugin's tile bitmaps for the map control, keyed by
 * "x_y" strings. GetBitmapForTile answers from the cache, marks a miss as downloading and asks the
 * plugin. The plugin may return the tile at once or deliver it later through
 * m_mapSource_TileDownloaded; both routes store it with SetBitmapForTile, which drops the least
 * recently used tile when full. Zoom changes set the plugin's level and refresh the crop rectangle
 * that bounds the requested indices. One lock on m_tileCache guards the cache and both lists
 * together.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace TerraIncognita
{
    /// <summary>
    ///   Package tile informations of one map source plugin
    /// </summary>
    internal class MapLayerTiles
    {
        private ShowMapControl            m_mapControl;
        /// <summary>
        /// Each cached key appears once in m_tileAge, least recently used first. The downloading
        /// list keeps a tile from being requested twice while it is on the way.
        /// </summary>
        private List<string>              m_tileAge = new List<string>(); // index age of tiles "0_1" "1_0"... order: first->oldest
        private List<string>              m_tileDownloading = new List<string>(); // index "1_1" or null
        private Dictionary<string,Bitmap> m_tileCache = new Dictionary<string,Bitmap>(); // index "0_1" "1_0"..., tile img
        private IMapSourcePlugin          m_mapSource;
        /// <summary>
        /// Right and bottom are exclusive; until UpdateCrop runs, only tile (0,0) passes the range
        /// check.
        /// </summary>
        private int                       m_tileCropLeft = 0, m_tileCropTop = 0, m_tileCropRight = 1, m_tileCropBottom = 1;

        public MapLayerTiles(ShowMapControl mapControl, IMapSourcePlugin plugin)
        {
            m_mapControl = mapControl;
            m_mapSource = plugin;
        }

        public bool Equals(IMapSourcePlugin plugin)
        {
            return plugin.Equals(m_mapSource);
        }

        public void SetZoomLevel(int level)
        {
            m_mapSource.CurrentLevel = level;
            UpdateCrop();
        }
        public float Resolution
        {
            get { return m_mapSource.LevelResolutions[m_mapSource.CurrentLevel]; }
        }

        /// <summary>
        /// Needs an exact float match. Otherwise the level becomes -1 when the value is larger than
        /// level 0's, and one past the last level in any other case. Both values make
        /// GetBitmapForTile return null, and the crop is left as it was.
        /// </summary>
        public int SetZoomLevel(float resolution)
        {
            for (int i = 0; i < m_mapSource.LevelResolutions.Length; i++)
            {
                if (m_mapSource.LevelResolutions[i] == resolution)
                {
                    m_mapSource.CurrentLevel = i;
                    UpdateCrop();
                    return i;
                }
            }

            if (m_mapSource.LevelResolutions[0] < resolution)
                m_mapSource.CurrentLevel = -1;
            else // max level
                m_mapSource.CurrentLevel = m_mapSource.LevelResolutions.Length;

            return -1;
        }

        private void UpdateCrop()
        {
            m_mapSource.GetTilesCropFrame(out this.m_tileCropLeft, out this.m_tileCropTop, out this.m_tileCropRight, out this.m_tileCropBottom);
            // A zero right or bottom from the plugin means no crop, so the full projection tile
            // count is used. Left and top stay as the plugin gave them.
            if (m_tileCropRight == 0 || m_tileCropBottom == 0)
            {
                bool isGeographic;
                m_mapSource.GetProjectionTilesCount(out this.m_tileCropRight, out this.m_tileCropBottom, out isGeographic);
            }
        }
        public string Copyright
        {
            get { return m_mapSource.Copyright; }
        }

        // the main window has changed some display settings and uses different tile resolution
        public void ClearTilesCache()
        {
            // Disposes every cached bitmap, including any a caller still holds. Downloads in
            // progress are forgotten, but if they arrive at the current level the callback still
            // stores them.
            lock (m_tileCache)
            {
                foreach (Bitmap bmp in m_tileCache.Values)
                    bmp.Dispose();
                m_tileAge.Clear();
                m_tileCache.Clear();
                m_tileDownloading.Clear();
            }
            m_mapControl.Invalidate();
        }
        public Size TileSize
        {
            get { return m_mapSource.TileSize; }
        }

        /// <summary>
        /// Get the bitmap of the current map source at level.
        /// The result will be null if the tile is not cached or get downloaded. The method is thread safe.
        /// </summary>
        public Bitmap GetBitmapForTile(int x, int y)
        {
            if (m_mapSource.CurrentLevel < 0 || m_mapSource.CurrentLevel >= m_mapSource.LevelResolutions.Length)
                return null; // no bitmap for level out of range

            if (x < m_tileCropLeft || x >= m_tileCropRight || y < m_tileCropTop || y >= m_tileCropBottom)
                return null; // no tile from this plugin for this range

            string tileIndex = x + "_" + y;
            Bitmap tileBmp;
            lock (m_tileCache)
            {
                if (m_tileCache.ContainsKey(tileIndex))
                {
                    // resort tile index, move this index to end, so we keep this tile on cache cleanup
                    m_tileAge.Remove(tileIndex);
                    m_tileAge.Add(tileIndex);
                    return m_tileCache[tileIndex];
                }
                else if (!m_tileDownloading.Contains(tileIndex))
                    m_tileDownloading.Add(tileIndex);
                else // already downloaded or download progress
                    return null;
            }

            tileBmp = null;
            try
            {
                // The plugin may return the tile at once. It may instead return null and deliver
                // the tile later through the callback, in which case the index stays in the
                // downloading list until then.
                tileBmp = m_mapSource.GetTileBitmap(x, y, m_mapSource.CurrentLevel, m_mapSource_TileDownloaded);
            }
            catch
            {
                // A failed request is removed from the downloading list so a later call can retry.
                // The exception is not rethrown, and the result is null.
                lock (m_tileCache)
                    m_tileDownloading.Remove(tileIndex);
            }
            finally
            {
                if (tileBmp != null)
                {
                    lock (m_tileCache)
                    {
                        m_tileDownloading.Remove(tileIndex);
                        // The callback may already have stored this tile, so it is added only if
                        // absent.
                        if (tileBmp != null && ! m_tileCache.ContainsKey(tileIndex))
                            // put Bitmap into cache
                            SetBitmapForTile(x, y, tileBmp);
                    }
                }
            }
            return tileBmp;
        }

        public void SetBitmapForTile(int x, int y, Bitmap bmp)
        {
            lock (m_tileCache)
            {
                Size tileSize = m_mapControl.m_tileSize;
                // manage cache size
                if (m_tileCache.Count > 4096 / tileSize.Width * (4096 / tileSize.Height))
                {
                    m_tileCache[m_tileAge[0]].Dispose();
                    m_tileCache.Remove(m_tileAge[0]);
                    m_tileAge.RemoveAt(0);
                }
                string tileIndex = x + "_" + y;
                m_tileCache.Add(tileIndex, bmp);
                m_tileAge.Add(tileIndex);
            }
        }

        void m_mapSource_TileDownloaded(int x, int y, int level, Bitmap bmp)
        {
            lock (m_tileCache)
            {
                string tileIndex = x + "_" + y;
                m_tileDownloading.Remove(tileIndex);

                if (m_mapControl != null && bmp != null && m_mapSource.CurrentLevel == level)
                {
                    SetBitmapForTile(x, y, bmp);

                    Size tileSize = m_mapControl.m_tileSize;
                    // if this is a map with higher resolution...
                    int w = m_mapSource.TileSize.Width / tileSize.Width;
                    int h = m_mapSource.TileSize.Height / tileSize.Height;
                    if (w < 1) w = 1;
                    if (h < 1) h = 1;
                    // invalidate all tiles to display
                    for (int i = 0; i < w; i++)
                        for (int j = 0; j < h; j++)
                            m_mapControl.InvalidateTile(x * w + i, y * h + j);
                }
            }
        }
    }
}
