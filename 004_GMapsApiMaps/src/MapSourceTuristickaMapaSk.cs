/*
 * Describes a Mercator overlay of marked trails with six levels, which become real levels 10 to 15
 * after adding 10, and 256-pixel tiles. Start fetches the site's front page first, so later
 * requests carry its cookies in m_cookies. For each tile, GenerateTileStructure mirrors the row
 * before GetMapTileCode splits x and y into three-digit folders; the cache path keeps the
 * unmirrored row. GetTilesCropFrame scales one fixed window from real level 13 to the level in
 * use.
 */
using System;
using System.Collections.Generic;
using TerraIncognita;
using System.IO;

namespace GMapsApiMaps
{
   public class MapSourceTuristickaMapaSk : MapSourcePluginWebBase, IMapSourcePlugin
   {
      protected int m_currentLevel;
      public virtual string Name { get { return "turistické značky"; } }
      public string Description { get { return "http://mapy.hiking.sk/"; } }
      public string Group { get { return "Turistická mapa .sk"; } }

      public virtual string Copyright { get { return "(c) HIKING.SK"; } }
      public virtual string[] IsLayerOnMaps { get { return new string[] { "turistická mapa", "maps.google.com|*", "OpenStreetMap|*", "www.bing.com/maps|*" }; } }

      public bool Start()
      {
         // In offline mode the page request is skipped and Start reports success with no cookies
         // set.
         if (Network.Offline) { return true; }
         string url = "http://mapy.hiking.sk/";
         string html = Network.DownloadHtml(url, null, new string[] { "text/html" }, null, out m_cookies);
         // An empty or failed page makes Start return false.
         if (String.IsNullOrEmpty(html)) { return false; }
         // If the response carried no cookies, a fixed pair for the site's host is built, so tile
         // requests still send cookies.
         if (m_cookies == null) {
            m_cookies = new System.Net.CookieCollection();
            m_cookies.Add(new System.Net.Cookie("ui_m2", "1", "/", "mapy.hiking.sk"));
            m_cookies.Add(new System.Net.Cookie("auth_new", "YOUR_AUTH_TOKEN", "/", "mapy.hiking.sk"));
         }
         return true;
      }
      public void Finish() { }
      public string MapProjection { get { return "Mercator"; } }
      public string MapDatum { get { return "WGS84"; } }
      public string ProjectionParameters { get { return null; } }
      public stReferencePoint[] ReferencePoints { get { return null; } }
      public void GetProjectionTilesCount(out int width, out int height, out bool fullGlobe)
      {
         var rl = GetRealLevel(m_currentLevel);
         width = 1 << rl;
         height = 1 << rl;
         fullGlobe = false;
      }
      public virtual string[] LevelNames
      {
         get {
            return new string[] { 
               "10km", 
               "5km", 
               "2km", 
               "1km", 
               "500m", 
               "200m" 
            };
         }
      }
      public virtual float[] LevelResolutions { get { return new float[] { 128, 64, 32, 16, 8, 4 }; } }
      public int CurrentLevel { get { return m_currentLevel; } set { m_currentLevel = value; } }
      public Size TileSize { get { return new Size(256, 256); } }

      public void GetTilesCropFrame(out int left, out int top, out int right, out int bottom)
      {
         // The window corners are held at real level 13. Above 13 they are multiplied by
         // 2^(rl-13); below 13 they are divided with truncation. At rl 10 the divisor is 8, giving
         // left 559, top 348, right 576 and bottom 357. At rl 15 the result is left 17904, top
         // 11160, right 18448 and bottom 11440.
         const int km10 = 4476;
         const int km1 = 2790;
         int rl = GetRealLevel(m_currentLevel);
         if (rl >= 13) {
            int c = 1 << (rl - 13);
            left = km10 * c;
            top = km1 * c;
            right = (km10 + 136) * c;
            bottom = (km1 + 70) * c;
         } else {
            int c = 1 << (13 - rl);
            left = km10 / c;
            top = km1 / c;
            right = (km10 + 136) / c;
            bottom = (km1 + 70) / c;
         }
      }
      public Dictionary<string, object> Settings { get { return null; } set { } }
      public virtual string CacheFolder { get { return "HikingSk" + Path.DirectorySeparatorChar + "trails" + Path.DirectorySeparatorChar; } }

      protected virtual int GetRealLevel(int level) { return level + 10; }
      #region download tiles from settings
      protected override stTileDownload GenerateTileStructure(int x, int y, int level)
      {
         stTileDownload tileItem = new stTileDownload();
         // c is the last row index, 2^(level+10) - 1, and the code uses c - y, so row 0 maps to
         // the last row. At level 0, row 348 becomes 1023 - 348 = 675.
         int c = (1 << GetRealLevel(level)) - 1;
         tileItem.X = x;
         tileItem.Y = y;
         tileItem.level = level;
         string code = GetMapTileCode(x, c - y, level);
         tileItem.downloadUrl = GetTileUrl(code);
         tileItem.cacheFilename = GenerateCacheFilename(x, y, level);
         return tileItem;
      }

      protected virtual string GetMapTileCode(int x, int y, int level)
      {
         // x and y each become three zero-padded groups of three digits: millions, thousands and
         // units. Level 0 with x 559 and y 675 gives "10/000/000/559/000/000/675", and x 17904
         // gives "000/017/904".
         int kx = x / 1000;
         int ky = y / 1000;
         return "" + GetRealLevel(level) +"/" + (kx / 1000).ToString("000") + "/" + (kx % 1000).ToString("000") + "/" + (x % 1000).ToString("000") + "/" + (ky / 1000).ToString("000") + "/" + (ky % 1000).ToString("000") + "/" + (y % 1000).ToString("000");
      }
      protected virtual string GetTileUrl(string code)
      {
         string server = "http://mapy.hiking.sk";
         string url = server + "/layers/tzt/" + code + ".png";
         return url;
      }
      protected virtual string GenerateCacheFilename(int x, int y, int level)
      {
         // Keyed by plugin level and the unmirrored y, so cache names follow the host's grid and
         // not the server's row order.
         return CacheFolder + level + "" + Path.DirectorySeparatorChar + "" + x + "_" + y + ".png";
      }
      #endregion download tiles from settings
   }
}
