using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using TerraIncognita;

namespace GoogleMaps
{
    public class MapSourceSatellite : MapSourcePluginWebBase, IMapSourcePlugin
    {
        /// <summary>
        /// Only set through CurrentLevel and read by GetProjectionTilesCount. m_started gates tile
        /// requests until Start has run.
        /// </summary>
        protected int m_currentLevel;
        protected bool m_started;

        /// <summary>
        /// Static, so once the page text is held, later Start calls on any instance skip the
        /// download and parsing and reuse the shared tables.
        /// </summary>
        static string m_startHtml = null;
        protected static string[][] m_apiCallback = null;
        /// <summary>
        /// Holds one parsed override region: its map type, its inclusive zoom range, its areas in
        /// degrees, and for each zoom level the tile rectangles covering those areas. It also holds
        /// the URL list to use inside them.
        /// </summary>
        protected struct stOverrideBLock
        {
            public int mapType;
            public int minZoom;
            public int maxZoom;
            public RectangleF[] rectArea;
            public Rectangle[][] tiles;
            public string[] rectUri;
        }
        /// <summary>
        /// Stays null unless at least one override block parses. A block that throws keeps its
        /// default entry, whose tiles field is null.
        /// </summary>
        protected static stOverrideBLock[] m_overrides = null;
        protected static string m_copyright = "(c) 2014 Google";

        #region interface IMapSourcePlugin
        public virtual string Name
        {
            get { return "Google satellite map"; }
        }

        public virtual String Description
        {
            get { return "http://maps.google.com/ - Satellite without Labels"; }
        }

        public String Group
        {
            get { return "maps.google.com"; }
        }

        public string Copyright
        {
            get { return m_copyright; }
        }

        public string[] IsLayerOnMaps
        {
            get { return null; }
        }

        /// <summary>
        /// Returns false only when the start page cannot be downloaded, and m_started then stays
        /// false. Every other path, including offline mode and page formats that are not
        /// recognized, starts with whatever tables are already filled in.
        /// </summary>
        public bool Start()
        {
            m_started = false;
            if (m_startHtml == null)
            {
                //apiCallback[Map_Type][LayerVariants]
                m_apiCallback = new string[5][];                // types of maps - regular, satellite, hybrid, terrain
                m_apiCallback[0] = new string[] { 
                    "http://mt0.google.com/vt/lyrs=m@168000000&hl=en&", 
                    "http://mt1.google.com/vt/lyrs=m@168000000&hl=en&" };
                m_apiCallback[1] = new string[] { 
                    "http://khm0.google.com/kh/v=101&",
                    "http://khm1.google.com/kh/v=101&" };
                m_apiCallback[2] = new string[] {
                    "http://mt0.google.com/vt/lyrs=h@168000000&hl=en&",
                    "http://mt1.google.com/vt/lyrs=h@168000000&hl=en&" };
                m_apiCallback[3] = new string[] { 
                    "http://mt0.google.com/vt/lyrs=t@128,r@168000000&hl=en&",
                    "http://mt1.google.com/vt/lyrs=t@128,r@168000000&hl=en&" };
                
                // In offline mode the default URL lists are kept and no page is fetched.
                if (Network.Offline)
                {
                    m_started = true;
                    return true;
                }
                m_startHtml = Network.DownloadHtml(@"https://maps.google.com/", null);
                if (String.IsNullOrEmpty(m_startHtml))
                    return false;

                // Without this marker the default URL lists set above remain in use.
                int tokenStart = m_startHtml.IndexOf(@"appOptions =");
                if (tokenStart == -1)
                {
                    m_started = true;
                    return true;
                }

                String tokenBlock = m_startHtml.Substring(tokenStart);
                tokenBlock = GetBracketBlock(tokenBlock, '[', ']');
                tokenBlock = tokenBlock.Replace(@"\x26", @"&");
                tokenBlock = tokenBlock.Replace(@"\x3d", @"=");
                tokenBlock = tokenBlock.Replace(@"&#169;", "©");

                string[] blocksArray = Split2Items(tokenBlock, ',', new char[] { '{', '[', '(' }, new char[] { '}', ']', ')' });
                // Element 18 is read next, so fewer than 19 elements means the expected layout is
                // absent and the defaults are kept.
                if (blocksArray.Length < 19)
                {
                    m_started = true;
                    return true;
                }
                // The value is sent as the same cookie on three tile paths, and it is added to the
                // cookie collection shared with the captcha window.
                string prefKh = blocksArray[18].Trim('"');

                if (m_cookies == null)
                    m_cookies = new CookieCollection();
                m_cookies.Add(new Cookie("khcookie", prefKh, @"/kh", ".google.com"));
                m_cookies.Add(new Cookie("khcookie", prefKh, @"/maptilecompress", ".google.com"));
                m_cookies.Add(new Cookie("khcookie", prefKh, @"/vt/lbw", ".google.com"));

                // The five-entry default table is replaced by four lists taken from elements 0 to
                // 3. Each element's outer brackets are stripped, and it is split on commas outside
                // brackets and quotes. For example, ["u1","u2"] becomes u1 and u2.
                m_apiCallback = new string[4][];
                for (int i = 0; i < 4; i++)
                {
                    string[] scriptBlocks = Split2Items(blocksArray[i].Substring(1, blocksArray[i].Length - 2), ',', new char[] { '{', '[', '(', '\"' }, new char[] { '}', ']', ')', '\"' });
                    m_apiCallback[i] = new string[scriptBlocks.Length];
                    for (int j = 0; j < scriptBlocks.Length; j++)
                        m_apiCallback[i][j] = scriptBlocks[j].Trim('"');
                }

                if ((blocksArray.Length > 57) && !String.IsNullOrEmpty(blocksArray[57]))
                    m_copyright = blocksArray[57];

                if (!String.IsNullOrEmpty(blocksArray[7]))                  // override areas and uris 
                {
                    MercatorProjection mp = new MercatorProjection();
                    string[] overrideArray = Split2Items(blocksArray[7].Substring(1, blocksArray[7].Length - 2), ',', new char[] { '{', '[', '(' }, new char[] { '}', ']', ')' });
                    for (int i = 0; i < overrideArray.Length; i++)          // arraysized
                    {
                        // Any parse error in one override block skips just that block and leaves
                        // the others in place.
                        try
                        {
                            string[] oblock = Split2Items(overrideArray[i].Substring(1, overrideArray[i].Length - 2), ',', new char[] { '{', '[', '(' }, new char[] { '}', ']', ')' });
                            stOverrideBLock sob = new stOverrideBLock();
                            // When element 3 is empty the zoom range runs up to the last level
                            // index, which is 20 because the resolution table has 21 entries.
                            sob.maxZoom = LevelResolutions.Length - 1;
                            sob.mapType = int.Parse(oblock[1].Trim('"'));            // 0 - map, 1 - satellite, 2 - hybrid, 4 - terrain
                            sob.minZoom = int.Parse(oblock[2].Trim('"'));
                            if (!String.IsNullOrEmpty(oblock[3]))
                                sob.maxZoom = int.Parse(oblock[3].Trim('"'));
                            string[] areaArray = Split2Items(oblock[4].Substring(1, oblock[4].Length - 2), ',', new char[] { '{', '[', '(' }, new char[] { '}', ']', ')' });
                            sob.rectArea = new RectangleF[areaArray.Length];
                            for (int j = 0; j < areaArray.Length; j++)
                                sob.rectArea[j] = GetOverrideRect(areaArray[j]);
                            // calculate square in tiles for all levels
                            sob.tiles = new Rectangle[LevelResolutions.Length][];
                            for (int j = sob.minZoom; j <= sob.maxZoom; j++)
                            {
                                // set image size in radiants
                                int tileCount = 1 << j;
                                // At zoom j the world is 2^j tiles of 256 pixels each. For
                                // example, j = 3 gives an 8 by 8 grid and a 2048 by 2048 pixel
                                // image.
                                int imageWidth = tileCount * 256;
                                int imageHeight = tileCount * 256;
                                mp.SetImageSize(imageWidth, imageHeight);
                                sob.tiles[j] = new Rectangle[sob.rectArea.Length];
                                for (int k = 0; k < sob.rectArea.Length; k++)
                                {
                                    double dl, dt, dr, db;
                                    // Pixel positions are divided by the tile size and truncated
                                    // to tile indices, so pixel x 700 at zoom 3 falls in tile 2.
                                    // Higher latitudes give smaller pixel y, so the high-latitude
                                    // corner supplies the top (db) and the low one the bottom
                                    // (dt).
                                    mp.Earth2Pixel(sob.rectArea[k].Left, sob.rectArea[k].Top, out dl, out dt);
                                    dl /= TileSize.Width;
                                    dt /= TileSize.Height;
                                    mp.Earth2Pixel(sob.rectArea[k].Right, sob.rectArea[k].Bottom, out dr, out db);
                                    dr /= TileSize.Width;
                                    db /= TileSize.Height;
                                    sob.tiles[j][k] = Rectangle.FromLTRB((int)dl, (int)db, (int)dr, (int)dt);
                                }
                            }

                            string[] uriArray = Split2Items(oblock[5].Substring(1, oblock[5].Length - 2), ',', new char[] { '{', '[', '(', '"' }, new char[] { '}', ']', ')', '"' });
                            sob.rectUri = new string[uriArray.Length];
                            for (int j = 0; j < uriArray.Length; j++)
                                sob.rectUri[j] = uriArray[j].Trim('"');

                            // The array is sized from the count of override blocks when the first
                            // one parses, so a block's index in the page stays its index here.
                            if (m_overrides == null)
                                m_overrides = new stOverrideBLock[overrideArray.Length];
                            m_overrides[i] = sob;                               // save to overrides block
                        }
                        catch (Exception)
                        { }
                    }
                }
            }
            m_started = true;
            return true;
        }

        public void Finish()
        {
            m_started = false;
        }

        public string MapProjection
        {
            get { return "Mercator"; }
        }

        public string MapDatum
        {
            get { return "WGS84"; }
        }

        public string ProjectionParameters
        {
            get
            {
                return null;
            }
        }

        public stReferencePoint[] ReferencePoints
        {
            get { return null; }
        }

        public string[] LevelNames
        {
            get
            {
                return new string[] {
                    "10000 km", "5000 km", "2000 km", "1000 km", "500 km", 
                    "200 km", "100 km", "50 km", "25 km", "20 km", "10 km", 
                    "5 km", "2 km", "1 km", "500 m", "250 m", "200 m", "100 m",
                    "50 m", "20 m", "10 m"
                };
            }
        }

        /// <summary>
        /// Gives 21 entries matching the 21 level names. Each value is half the one before.
        /// </summary>
        public float[] LevelResolutions
        {
            get
            {
                return new float[] {131072, 65536, 32768, 16384, 8192,		// 10000,5000,2000,1000,500 kms
									4096, 2048, 1024, 512, 256,			    // 200,100,50,25,20 kms
									128, 64, 32, 16, 8,					    // 10,5,2,1,half kms
									4, 2, 1, 0.5f, 0.25f, 0.125f			// 500,250,200,100 meters per pixel
				};
            }
        }

        public int CurrentLevel
        {
            get { return m_currentLevel; }
            set { m_currentLevel = value; }
        }

        public TerraIncognita.Size TileSize
        {
            get { return new TerraIncognita.Size(256, 256); }
        }

        /// <summary>
        /// At level L the grid is 2^L tiles in each direction. For example, level 10 gives 1024 by
        /// 1024.
        /// </summary>
        public void GetProjectionTilesCount(out int width, out int height, out bool fullGlobe)
        {
            width = (1 << m_currentLevel);
            height = (1 << m_currentLevel);
            fullGlobe = true;
        }

        public void GetTilesCropFrame(out int left, out int top, out int right, out int bottom)
        {
            left = 0;
            top = 0;
            right = 0;
            bottom = 0;
        }
        #endregion

        #region Map

        /// <summary>
        /// Returns null before Start has run or after Finish, instead of reaching the base
        /// download.
        /// </summary>
        public override Bitmap GetTileBitmap(int x, int y, int level, delegateTileDownloaded callback)
        {
            if (!m_started)
                return null;
            return base.GetTileBitmap(x, y, level, callback);
        }

        /// <summary>
        /// Blocks until the user closes the captcha window for the failing response's URL. It
        /// reports true only if that window loaded an image document.
        /// </summary>
        public override bool SolveWebException(WebException wex)
        {
            SolveCaptcha solver = new SolveCaptcha(wex.Response.ResponseUri.ToString(), m_cookies);
            bool isSucceeded = solver.checkCaptcha();
            return isSucceeded;
        }

        /// <summary>
        /// Returns the text inside the first startBracket and its matching finishBracket, with the
        /// brackets left out. It counts the nearest later opener or closer until closers catch up
        /// with openers. For example, "a[1,[2]],x" gives "1,[2]". When both characters are the
        /// same, as with quotes, it returns the text up to the next occurrence. An empty string is
        /// returned when there is no opener or no match is found.
        /// </summary>
        private string GetBracketBlock(string sourceText, char startBracket, char finishBracket)
        {
            int skobkaTo = 1;			                // skobka :)
            int skobkaFrom = 0;			            // skobka backward
            int curChar = sourceText.IndexOf(startBracket);
            if (curChar == -1)
                return String.Empty;
            //skip first block
            int finishPos = curChar;
            if (startBracket == finishBracket)
            {
                finishPos = sourceText.IndexOf(finishBracket, finishPos + 1);
                if (finishPos == -1)
                    return String.Empty;
                return sourceText.Substring(curChar + 1, finishPos - curChar - 1);
            }
            do
            {
                int wayFrom = sourceText.IndexOf(startBracket, finishPos + 1);
                int wayTo = sourceText.IndexOf(finishBracket, finishPos + 1);
                if ((wayFrom == -1) && (wayTo == -1))
                    return String.Empty;
                if (wayFrom == -1)
                    finishPos = wayTo;
                else if (wayTo == -1)
                    finishPos = wayFrom;
                else
                    finishPos = Math.Min(wayFrom, wayTo);
                if (finishPos == wayFrom)
                    skobkaTo++;
                if (finishPos == wayTo)
                    skobkaFrom++;
            }
            while (skobkaTo > skobkaFrom);
            return sourceText.Substring(curChar + 1, finishPos - curChar - 1);
        }

        /// <summary>
        /// Splits on the delimiter only outside bracket or quote blocks. For each cut it checks
        /// whether a block opens before the next delimiter, and if so it jumps past the block and
        /// searches again. For example, "[a,b],c" gives "[a,b]" and "c". A trailing delimiter adds
        /// no empty item, while an empty input gives one empty item.
        /// </summary>
        private string[] Split2Items(string sourceText, char delimiter, char[] startBracket, char[] finishBracket)
        {
            List<String> items = new List<string>();
            do
            {
                int firstBracket = 0;
                int firstDelimiter = 1;
                int searchFrom = 0;

                while (firstBracket < firstDelimiter)
                {
                    firstBracket = sourceText.Length;
                    for (int i = 0; i < startBracket.Length; i++)
                    {
                        int tag = sourceText.IndexOf(startBracket[i], searchFrom);
                        if ((tag < firstBracket) && (tag != -1))
                            firstBracket = tag;
                    }
                    firstDelimiter = sourceText.IndexOf(delimiter, searchFrom);
                    if (firstDelimiter == -1)
                        break;
                    if (firstBracket < firstDelimiter)
                    {
                        int startCount = 0;
                        for (; startCount < startBracket.Length; startCount++)
                            if (startBracket[startCount] == sourceText[firstBracket])
                                break;
                        // The block is the one that opens at firstBracket, not an earlier one of
                        // the same kind.
                        string bracketString = GetBracketBlock(sourceText.Substring(firstBracket), startBracket[startCount], finishBracket[startCount]);
                        // Moves past the inner text and both brackets. In "[a,b],c" the block
                        // "a,b" has length 3, so the search restarts at index 5.
                        searchFrom = firstBracket + bracketString.Length + 2;
                    }
                };
                if (firstDelimiter == -1)
                {
                    items.Add(sourceText);
                    break;
                }

                items.Add(sourceText.Substring(0, firstDelimiter));
                sourceText = sourceText.Substring(firstDelimiter + 1);
            }
            while (!String.IsNullOrEmpty(sourceText));

            return items.ToArray();
        }

        private RectangleF GetOverrideRect(string[] lo, string[] hi)
        {
            int lat_hi = 0;
            int lng_hi = 0;
            int lat_lo = 0;
            int lng_lo = 0;
            for (int i = 0; i < 2; i++)
            {
                if (lo[i].StartsWith(@"lat_e7:"))
                    lat_lo = int.Parse(lo[i].Substring(7));
                if (lo[i].StartsWith(@"lng_e7:"))
                    lng_lo = int.Parse(lo[i].Substring(7));
                if (hi[i].StartsWith(@"lat_e7:"))
                    lat_hi = int.Parse(hi[i].Substring(7));
                if (hi[i].StartsWith(@"lng_e7:"))
                    lng_hi = int.Parse(hi[i].Substring(7));
            }
            RectangleF rc = RectangleF.FromLTRB(lng_lo * 0.0000001f, lat_lo * 0.0000001f, lng_hi * 0.0000001f, lat_hi * 0.0000001f);
            return rc;
        }

        /// <summary>
        /// Expects two bracketed pairs, low corner first, each as latitude then longitude in units
        /// of 1e-7 degrees. For example, 557000000 becomes 55.7. Longitude becomes the rectangle's
        /// horizontal edges and latitude its vertical ones.
        /// </summary>
        private RectangleF GetOverrideRect(string array)
        {
            string[] blocksArray = Split2Items(array.Substring(1, array.Length - 2), ',', new char[] { '{', '[', '(' }, new char[] { '}', ']', ')' });
            string[] t1lo = blocksArray[0].Substring(1, blocksArray[0].Length - 2).Split(',');
            string[] t2hi = blocksArray[1].Substring(1, blocksArray[1].Length - 2).Split(',');

            int lat_hi = 0;
            int lng_hi = 0;
            int lat_lo = 0;
            int lng_lo = 0;
            lat_lo = int.Parse(t1lo[0]);
            lng_lo = int.Parse(t1lo[1]);
            lat_hi = int.Parse(t2hi[0]);
            lng_hi = int.Parse(t2hi[1]);
            RectangleF rc = RectangleF.FromLTRB(lng_lo * 0.0000001f, lat_lo * 0.0000001f, lng_hi * 0.0000001f, lat_hi * 0.0000001f);
            return rc;
        }

        /// <summary>
        /// The cache name and URL both come from virtual members, so subclasses get their own
        /// folder and map type without overriding this.
        /// </summary>
        protected override stTileDownload GenerateTileStructure(int x, int y, int level)
        {
            stTileDownload item = new stTileDownload();
            item.X = x;
            item.Y = y;
            item.level = level;
            string code = GetMapTileCode(x, y, level);
            item.downloadUrl = GetTileUrl(GetTileUris(x, y, level, MapTypeId), code);
            item.cacheFilename = GenerateCacheFilename(x, y, level);

            return item;
        }

        int m_galileo = 0;

        /// <summary>
        /// The counter rises on each call and gives prefixes of length 0, 1, … 7, then restarts at
        /// 0. The lock keeps calls from different threads from sharing a count.
        /// </summary>
        protected String Galileo()
        {
            lock (this)
            {
                if (m_galileo > 7)
                    m_galileo = 0;
                return "Galileo".Substring(0, m_galileo++);  // returns string with 0-7 chars
            }
        }

        protected string GetMapTileCode(int x, int y, int level)
        {
            return @"x=" + x.ToString() + @"&y=" + y.ToString() + @"&z=" + level.ToString();
        }

        /// <summary>
        /// A new Random is made on each call, and one URL is picked uniformly from the list. The
        /// list must not be empty.
        /// </summary>
        protected string GetTileUrl(string[] uris, string code)
        {
            Random rnd = new Random();
            string mapApiChosen = uris[rnd.Next(0, uris.Length)];                  // random GoogleMapsApi+1 callback
            string url = mapApiChosen + code;
            url += @"&s=" + Galileo();
            return url;
        }

        /// <summary>
        /// The first override whose map type matches, whose zoom range includes the level, and one
        /// of whose tile rectangles covers the tile supplies the URL list. The bounds check is
        /// inclusive, so a rectangle with Left 2 and Right 5 accepts x = 5. With no match, the
        /// default list for the map type is returned.
        /// </summary>
        protected string[] GetTileUris(int x, int y, int level, int mapTypeId)
        {
            if (m_overrides != null)                                                    // processing
            {
                for (int i = 0; i < m_overrides.Length; i++)
                    // A block that failed to parse has no tiles and is passed over.
                    if (m_overrides[i].mapType == mapTypeId && m_overrides[i].tiles != null)
                    {
                        if ((m_overrides[i].minZoom <= level) && (m_overrides[i].maxZoom >= level))
                        {
                            Rectangle[] sqCalculated = m_overrides[i].tiles[level];
                            for (int j = 0; j < sqCalculated.Length; j++)
                                if ((sqCalculated[j].Left <= x) && (sqCalculated[j].Right >= x) && (sqCalculated[j].Top <= y) && (sqCalculated[j].Bottom >= y))
                                    return m_overrides[i].rectUri;
                        }
                    }
            }            
            return m_apiCallback[mapTypeId];
        }

        /// <summary>
        /// Indexes m_apiCallback and is matched against the override blocks. Subclasses return 0, 2
        /// or 3.
        /// </summary>
        protected virtual int MapTypeId
        {
            get { return 1; }
        }

        /// <summary>
        /// Builds the folder, then the level, a separator, and x_y.jpg. For example, level 4, x 9,
        /// y 5 gives "GoogleMaps" + sep + "satellite" + sep + "4" + sep + "9_5.jpg".
        /// </summary>
        protected virtual string GenerateCacheFilename(int x, int y, int level)
        {
            return CacheFolder + level + @"" + Path.DirectorySeparatorChar + @"" + x + @"_" + y + @".jpg";
        }

        /// <summary>
        /// Relative path, and it ends with a separator, so names can be appended directly.
        /// </summary>
        public virtual string CacheFolder
        {
            get { return @"GoogleMaps" + Path.DirectorySeparatorChar + @"satellite" + Path.DirectorySeparatorChar; }
        }
        #endregion

        #region Configuration
        public Dictionary<String, Object> Settings
        {
            get
            {
                return null;
            }
            set
            {
            }
        }
        #endregion


        /// <summary>
        /// Tile (x, y) at one level covers a 2 by 2 block at level + 1. For example, (3, 5) yields
        /// (6, 10), (7, 10), (6, 11) and (7, 11).
        /// </summary>
        protected override stTileDownload[] GetDownsampleTileStructures(int x, int y, int level)
        {
            stTileDownload[] added = new stTileDownload[4];
            added[0] = GenerateTileStructure(x * 2, y * 2, level + 1);
            added[1] = GenerateTileStructure(x * 2 + 1, y * 2, level + 1);
            added[2] = GenerateTileStructure(x * 2, y * 2 + 1, level + 1);
            added[3] = GenerateTileStructure(x * 2 + 1, y * 2 + 1, level + 1);
            return added;
        }
    }
}
