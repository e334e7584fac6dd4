/*
 * Serves a regional tile map as a web map source by limiting each zoom level's global tile grid to
 * a fixed window, so only tiles inside that window are downloaded. The constructor derives each
 * level's window offset and size from one base rectangle. GetProjectionTilesCount and
 * ReferencePoints report the window for m_currentLevel, so CurrentLevel must be set before they
 * are read. GenerateTileStructure shifts window-relative tile indices by that level's offset,
 * flips the row into the server's bottom-up numbering and builds the download URL. It also builds
 * a cache path keyed on the unshifted indices.
 */
using System;
using TerraIncognita;

namespace SigpacMaps
{
    public class SigpacMapSource_KmlTiles : MapSourcePluginWebBase, IMapSourcePlugin
    {
        /// <summary>
        /// Per-level window geometry, indexed by level: the first tile column and row of the window
        /// in the global grid, then the window's width and height in tiles.
        /// </summary>
        private int[] x_offset;
        private int[] y_offset;
        private int[] x_count;
        private int[] y_count;

        // Variables
        protected int m_currentLevel = 0;

        public SigpacMapSource_KmlTiles()
        {
            // Reading LevelResolutions builds a new array each time; its length sizes all four
            // tables, one entry per level.
            x_count = new int[LevelResolutions.Length];
            y_count = new int[LevelResolutions.Length];
            x_offset = new int[LevelResolutions.Length];
            y_offset = new int[LevelResolutions.Length];

            for (int i = 0; i < LevelResolutions.Length; i++)
            {
                // The base rectangle is given in level-6 tiles (scale 1), and each level halves or
                // doubles it. Level 0 has scale 1/64, which gives offsets floor(14.31)=14 and
                // floor(11.63)=11 and counts ceil(16.5)-14=3 and ceil(13.5)-11=3. Flooring the
                // start and ceiling the end keeps the whole rectangle inside the window.
                double scale = (double)(1 << i) / 64.0;
                x_offset[i] = (int)Math.Floor(916 * scale);
                y_offset[i] = (int)Math.Floor(744 * scale);
                x_count[i] = (int)Math.Ceiling(1056 * scale) - x_offset[i];
                y_count[i] = (int)Math.Ceiling(864 * scale) - y_offset[i];
            }
        }

        #region Base Properties

        /// <summary>
        /// Gets the map name
        /// </summary>
        public string Name
        {
            get { return "SigPac Topografico maps"; }
        }

        /// <summary>
        /// Gets the map description
        /// </summary>
        public string Description
        {
            get { return "http://sigpac.mapa.es/fega/visor/"; }
        }

        /// <summary>
        /// Gets the group name
        /// </summary>
        public string Group
        {
            get { return null; }
        }

        /// <summary>
        /// Gets the map copyrights string
        /// </summary>
        public string Copyright
        {
            get { return "(c) Sistema de Información Geográfica de Identificación de Parcelas Agrarias"; }
        }

        /// <summary>
        /// List of composite layers names
        /// </summary>
        public string[] IsLayerOnMaps
        {
            get { return null; }
        }

        /// <summary>
        /// Plugin constructor
        /// </summary>
        public bool Start()
        {
            return (true);
        }

        /// <summary>
        /// Plugin destructor
        /// </summary>
        public void Finish()
        {
        }

        /// <summary>
        /// Gets the map projection name
        /// </summary>
        public string MapProjection
        {
            get { return "Mercator"; }
        }

        /// <summary>
        /// Gets the map datum name
        /// </summary>
        public string MapDatum
        {
            get { return "WGS84"; }
        }

        /// <summary>
        /// Gets the map projection parameters
        /// </summary>
        public string ProjectionParameters
        {
            get { return null; }
        }

        /// <summary>
        /// Get the set of reference points
        /// </summary>
        public stReferencePoint[] ReferencePoints
        {
            get
            {
                // The global grid has 32 << level tiles per side spanning 360 units, so level 0
                // gives 11.25 per tile.
                double tileDeg = 360.0 / (32 << m_currentLevel);
                stReferencePoint[] rp = new stReferencePoint[2];

                // left upper border
                rp[0] = new stReferencePoint();
                rp[0].x = 0;
                rp[0].y = 0;
                // At level 0 the left edge is 14*11.25-180 = -22.5 degrees longitude, and row 11
                // gives 180-123.75 = 56.25 in linear Mercator units before conversion to latitude.
                rp[0].longitude = x_offset[m_currentLevel] * tileDeg - 180;
                rp[0].latitude = 180 - y_offset[m_currentLevel] * tileDeg;
                rp[0].latitude = MercatorCorrection(rp[0].latitude);

                rp[1] = new stReferencePoint();
                bool fullGlobe;
                // The second point is the window's lower-right corner. Its x and y first hold tile
                // counts so that they can place its coordinates, and only afterwards are they
                // scaled to pixels (level 0: 3 tiles becomes 768 pixels).
                GetProjectionTilesCount(out rp[1].x, out rp[1].y, out fullGlobe);

                rp[1].longitude = (x_offset[m_currentLevel] + rp[1].x) * tileDeg - 180;
                rp[1].latitude = 180 - (y_offset[m_currentLevel] + rp[1].y) * tileDeg;
                rp[1].latitude = MercatorCorrection(rp[1].latitude);

                rp[1].x *= TileSize.Width;
                rp[1].y *= TileSize.Height;

                return (rp);
            }
        }

        /// <summary>
        /// Mercator correction for latitude
        /// </summary>
        private double MercatorCorrection(double latitude)
        {
            // Converts a linear Mercator ordinate, scaled so that the top of the square world grid
            // is 180, into geographic latitude using atan(sinh).
            return (Math.Atan(Math.Sinh(latitude / 180.0 * Math.PI)) / Math.PI * 180.0);
        }

        /// <summary>
        /// List of names of map levels
        /// </summary>
        public string[] LevelNames
        {
            get
            {
                return (new string[]
			    { "sigpac /2", "sigpac", "1:2 000 000 /4", "1:2 000 000 /2",
                  "1:2 000 000", "1:2 000 000 x2", "?", "1:200 000 /2", "1:200 000", "1:50 000 /2",
                  "1:50 000", "?", "Ortofotos 1", "Ortofotos 0.5", "Ortofotos 0.25"
			    });
            }
        }

        /// <summary>
        /// List of resolutions of map levels
        /// </summary>
        public float[] LevelResolutions
        {
            // The number of entries here fixes the level count, which is 15 (levels 0 to 14), and
            // every per-level table follows it.
            get { return (new float[]
                         {4096, 2048, 1024, 512, 256, 128, 64, 32, 16, 8, 4, 2, 1, 0.50f, 0.25f
				         }); }
        }

        /// <summary>
        /// Current selected map zoom level
        /// </summary>
        public int CurrentLevel
        {
            get { return (m_currentLevel); }
            // No range check is made, yet the value indexes the per-level tables, so it must lie
            // within the LevelResolutions range.
            set { m_currentLevel = value; }
        }

        /// <summary>
        /// Tile size settings
        /// </summary>
        public Size TileSize
        {
            // ReferencePoints multiplies tile counts by this size to give pixel positions.
            get { return (new Size(256, 256)); }
        }

        /// <summary>
        /// Get width and height of downloading projection in tiles
        /// </summary>
        public void GetProjectionTilesCount(out int width, out int height, out bool fullGlobe)
        {
            width = x_count[m_currentLevel];
            height = y_count[m_currentLevel];
            // The window covers only part of the world, so the projection is never reported as a
            // full globe.
            fullGlobe = false;
        }

        /// <summary>
        /// Get crop frame from downloading tiles
        /// </summary>
        public void GetTilesCropFrame(out int left, out int top, out int right, out int bottom)
        {
            // No cropping is applied, so every downloaded tile is used whole.
            left = 0;
            top = 0;
            right = 0;
            bottom = 0;
        }

        /// <summary>
        /// Folder for cache
        /// </summary>
        public string CacheFolder
        {
            get { return ("SigpacMaps" + System.IO.Path.DirectorySeparatorChar); }
        }

        #endregion

        #region MapSourcePluginWebBase

        protected override stTileDownload GenerateTileStructure(int x, int y, int level)
        {
            stTileDownload std = new stTileDownload();
            std.X = x;
            std.Y = y;
            std.level = level;

            // Here x and y are relative to the window, and the offsets turn them into global grid
            // indices for the server. The cache name keeps the relative indices, so cached files
            // depend on the current offset table.
            string strMapTileCode = GetMapTileCode(x + x_offset[level], y + y_offset[level], level);
            std.downloadUrl = GetTileUrl(strMapTileCode, level);

            std.cacheFilename = GenerateCacheFilename(x, y, level);

            return (std);
        }

        #region Vars

        protected string GetMapTileCode(int x, int y, int level)
        {
            // Rows are renumbered from the bottom of the grid, which has 2^(5+level) rows at zoom
            // 5+level. At level 0, row 11 becomes 32-11-1 = 20, which gives the code 5.14.20 for
            // column 14.
            y = (1 << (5 + level)) - y - 1;
            return ((5 + level) + "." + x + "." + y);
        }

        protected string GetTileUrl(string code, int level)
        {
            string mapPrefix = "http://sigpac.mapa.es";
            string url_part1 = mapPrefix + "/kmlserver/raster/";

            // Zoom levels
            string cartoType = String.Empty;
            // Each level selects one raster type, and the ranges follow each other without gaps up
            // to 15. A level of 16 or more leaves cartoType empty.
            if (level < 2) // 0, 1 -> sigpac-2, sigpac
                cartoType = "MTNSIGPAC";
            if (level >= 2 && level < 7) // 2, 3, 4, 5, 6 -> 1:2000000-4, 1:2000000-2, 1:2000000, 1:2000000X2, ?
                cartoType = "MTN2000";
            if (level >= 7 && level < 9) // 7, 8 -> 1:200000-2, 1:200000
                cartoType = "MTN200";
            if (level >= 9 && level < 12) // 9, 10, 11 -> 1:50000-2, 1:50000, ?
                cartoType = "MTN25";
            if (level >= 12 && level < 16) // 12, 13, 14 -> Ortofotos 1, Ortofotos 0.5, Ortofotos 0.25
                cartoType = "ORTOFOTOS";

            string url_part2 = cartoType + "@" + "3785" + "/" + code + ".img";

            string url = url_part1 + url_part2;

            return (url);
        }

        protected string GenerateCacheFilename(int x, int y, int level)
        {
            string cachFilename = CacheFolder;

            // Builds CacheFolder, the level folder and then x_y.jpg. For example, level 0 with x 1
            // and y 2 gives SigpacMaps/0/1_2.jpg where the separator is a slash.
            cachFilename += level + "" + System.IO.Path.DirectorySeparatorChar + "" + x + "_" + y + ".jpg";

            return (cachFilename);
        }

        #endregion

        #endregion

        #region Settings

        /// <summary>
        /// Gets or sets the map source settings
        /// </summary>
        public System.Collections.Generic.Dictionary<string, object> Settings
        {
            // Nothing is stored: reading returns null and any assigned value is discarded.
            get { return null; }
            set { }
        }

        #endregion
    }
}
