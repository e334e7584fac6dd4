/*
 * Describes a latitude/longitude tile source with nine levels and 410 by 300 pixel tiles, and
 * builds each tile's download URL and cache path. The grid is 2^(level+1) tiles per side.
 * ReferencePoints ties the grid's top-left pixel and its bottom-right corner to fixed coordinates,
 * so the georeferencing follows CurrentLevel. The name, URL, cache folder and tile code members
 * are virtual, so a derived layer can replace them while keeping the same grid.
 */
using System.Collections.Generic;
using System.Drawing.Imaging;
using TerraIncognita;
using System.IO;

namespace GMapsApiMaps
{
   public class MapSourceTuristautakHuMapedit : MapSourcePluginWebBase, IMapSourcePlugin
   {
      protected int m_currentLevel;
      public virtual string Name { get { return "Turistaút-térkép"; } }
      public string Description { get { return "http://www.turistautak.hu"; } }
      public string Group { get { return "www.turistautak.hu"; } }

      public string Copyright { get { return "turistautak.hu"; } }
      public virtual string[] IsLayerOnMaps { get { return null; } }

      public bool Start() { return true; }
      public void Finish() { }
      public string MapProjection { get { return "Latitude/Longitude"; } }
      public string MapDatum { get { return "WGS84"; } }
      public string ProjectionParameters { get { return null; } }
      /// <summary>
      /// Builds two corner points: pixel (0,0) at longitude 16, latitude 49, and the grid's
      /// bottom-right pixel corner at longitude 24, latitude 45. At level 0 the grid is 2 by 2
      /// tiles, so the second point is pixel (820, 600).
      /// </summary>
      public stReferencePoint[] ReferencePoints
      {
         get {
            var rps = new stReferencePoint[2];
            rps[0] = new stReferencePoint();
            rps[0].x = 0;
            rps[0].y = 0;
            rps[0].longitude = 16;
            rps[0].latitude = 49;
            rps[1] = new stReferencePoint();
            bool mapFullGlobe;
            GetProjectionTilesCount(out rps[1].x, out rps[1].y, out mapFullGlobe);
            rps[1].x *= TileSize.Width;
            rps[1].y *= TileSize.Height;
            rps[1].longitude = 24;
            rps[1].latitude = 45;
            return rps;
         }
      }
      public virtual string[] LevelNames
      {
         get {
            return new string[] { 
               "200km", 
               "100km", 
               "50km", 
               "20km", 
               "10km", 
               "5km", 
               "2km", 
               "1km", 
               "500m" 
            };
         }
      }
      /// <summary>
      /// Values halve at each step, one per entry of LevelNames.
      /// </summary>
      public virtual float[] LevelResolutions { get { return new float[] { 737, 368, 184, 92, 46, 23, 11.52f, 5.76f, 2.88f }; } }
      public int CurrentLevel { get { return m_currentLevel; } set { m_currentLevel = value; } }
      protected virtual int GetRealLevel(int level) { return level + 7; }
      public Size TileSize { get { return new Size(410, 300); } }
      public void GetProjectionTilesCount(out int width, out int height, out bool fullGlobe)
      {
         var rl = m_currentLevel;
         // Uses the plugin level directly: 2 << level gives 2 tiles per side at level 0 and 512 at
         // level 8.
         width = 2 << rl;
         height = 2 << rl;
         fullGlobe = false;
      }

      public void GetTilesCropFrame(out int left, out int top, out int right, out int bottom)
      {
         left = 0;
         top = 0;
         right = 0;
         bottom = 0;
      }
      public Dictionary<string, object> Settings { get { return null; } set { } }
      public virtual string CacheFolder { get { return "turistautak" + Path.DirectorySeparatorChar + "mapedit" + Path.DirectorySeparatorChar; } }

      #region download tiles from settings
      protected override stTileDownload GenerateTileStructure(int x, int y, int level)
      {
         stTileDownload tileItem = new stTileDownload();
         tileItem.X = x;
         tileItem.Y = y;
         tileItem.level = level;
         string code = GetMapTileCode(x, y, level);
         tileItem.downloadUrl = GetTileUrl(code);
         tileItem.cacheFilename = GenerateCacheFilename(x, y, level);
         return tileItem;
      }
      protected virtual string GetMapTileCode(int x, int y, int level)
      {
         // The first folder is 2^level, zero-padded to three digits and followed by "x"; x and y
         // are padded the same way. Level 3 with x 5 and y 12 gives "008x/005/012". Values over
         // 999 simply print more digits.
         return "" + (1 << level).ToString("000") + "x/" + x.ToString("000") + "/" + y.ToString("000");
      }
      protected virtual string GetTileUrl(string code)
      {
         string server = "http://www.turistautak.hu";
         string url = server + "/maps/mapedit/" + code + ".png";
         return url;
      }
      protected virtual string GenerateCacheFilename(int x, int y, int level)
      {
         // Keyed by plugin level, x and y: level 3 with x 5 and y 12 gives the cache folder, then
         // "3", a separator and "5_12.png".
         return CacheFolder + level + "" + Path.DirectorySeparatorChar + "" + x + "_" + y + ".png";
      }
      #endregion download tiles from settings
   }
}
