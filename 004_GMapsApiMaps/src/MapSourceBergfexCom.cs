/*
 * Describes a Mercator tile source with seven zoom levels and builds the download URL and cache
 * path for each tile. Every level-dependent member adds 9 to the plugin level before use. So
 * plugin level 0 is tile level 9, with a grid of 512 by 512 tiles, and the crop frame narrows that
 * grid to a fixed window for each level. GenerateTileStructure chains GetMapTileCode, GetTileUrl
 * and GenerateCacheFilename for each requested tile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TerraIncognita;

namespace GMapsApiMaps
{
   public class MapSourceBergfexCom : MapSourcePluginWebBase, IMapSourcePlugin
   {
      /// <summary>
      /// Plugin level set by the host through CurrentLevel and read by GetProjectionTilesCount and
      /// GetTilesCropFrame; the setter makes no range check.
      /// </summary>
      protected int m_currentLevel;
      public string Name { get { return "Bergfex"; } }
      public string Description { get { return "http://www.bergfex.com/"; } }
      public string Group { get { return null; } }

      public string Copyright { get { return "(c) 2008,2011 BEV, bergfex GmbH"; } }
      public string[] IsLayerOnMaps { get { return null; } }

      public bool Start() { return true; }
      public void Finish() { }
      public string MapProjection { get { return "Mercator"; } }
      public string MapDatum { get { return "WGS84"; } }
      public string ProjectionParameters { get { return null; } }
      public stReferencePoint[] ReferencePoints { get { return null; } }
      public string[] LevelNames
      {
         get {
            return new string[] { 
               "1 : 1 000 000",
               "1 : 500 000",
               "1 : 250 000",
               "1 : 125 000",
               "1 : 60 000",
               "1 : 30 000",
               "1 : 15 000",
            };
         }
      }
      /// <summary>
      /// Values halve at each step and line up by index with LevelNames: seven entries each, one
      /// per real level 9 to 15.
      /// </summary>
      public float[] LevelResolutions { get { return new float[] { 256, 128, 64, 32, 16, 8, 4 }; } }
      public int CurrentLevel { get { return m_currentLevel; } set { m_currentLevel = value; } }
      public Size TileSize { get { return new Size(256, 256); } }
      public void GetProjectionTilesCount(out int width, out int height, out bool fullGlobe)
      {
         // The grid is 2^(level+9) tiles per side: level 0 gives 512 by 512, and level 6 gives
         // 32768 by 32768.
         var rl = GetRealLevel(m_currentLevel);
         width = 1 << rl;
         height = 1 << rl;
         fullGlobe = false;
      }

      public void GetTilesCropFrame(out int left, out int top, out int right, out int bottom)
      {
         int rl = GetRealLevel(m_currentLevel);
         // Each case is a fixed tile window for one real level, and its values roughly double from
         // one level to the next, as the grid does. A real level outside 9 to 15 falls to default,
         // which returns the whole grid.
         switch (rl) {
         case 9:
            left = 269;
            top = 175;
            right = 281;
            bottom = 182;
            break;
         case 10:
            left = 538;
            top = 351;
            right = 562;
            bottom = 363;
            break;
         case 11:
            left = 1077;
            top = 703;
            right = 1123;
            bottom = 726;
            break;
         case 12:
            left = 2154;
            top = 1406;
            right = 2245;
            bottom = 1452;
            break;
         case 13:
            left = 4309;
            top = 2813;
            right = 4490;
            bottom = 2904;
            break;
         case 14:
            left = 8618;
            top = 5626;
            right = 8981;
            bottom = 5808;
            break;
         case 15:
            left = 17236;
            top = 11253;
            right = 17962;
            bottom = 11616;
            break;
         default:
            left = 0;
            top = 0;
            right = 1 << rl;
            bottom = 1 << rl;
            break;
         }
      }
      protected int GetRealLevel(int level) { return level + 9; }
      public Dictionary<string, object> Settings { get { return null; } set { } }
      public string CacheFolder { get { return "bergfex" + Path.DirectorySeparatorChar; } }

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

      protected string GetMapTileCode(int x, int y, int level)
      {
         level = GetRealLevel(level);
         // Real levels below 14 use "level/level_x_y": plugin level 0 with x 270 and y 176 gives
         // "9/9_270_176". From 14 up, an extra folder of x/100 is inserted: plugin level 5 with x
         // 8620 and y 5700 gives "14/86/14_8620_5700".
         if (level < 14) {
            return level + "/" + level + "_" + x + "_" + y;
         } else {
            return level + "/" + (x / 100).ToString() + "/" + level + "_" + x + "_" + y;
         }
      }
      // One generator for all tile URLs: a new one per call, seeded from the clock, would pick
      // the same host for calls close together.
      static readonly Random rnd = new Random();
      protected string GetTileUrl(string code)
      {
         int host;
         // Random is not thread-safe, so the shared instance is locked around the call; Next(2, 8)
         // yields a host number from 2 to 7.
         lock (rnd)
            host = rnd.Next(2, 8);
         string sub = "http://s" + host + ".bergfex.at";
         string url = sub + "/images/amap/" + code + ".png";
         return url;
      }
      protected string GenerateCacheFilename(int x, int y, int level)
      {
         // The subfolder is the plugin level, not the real level: level 0 with x 270 and y 176
         // gives the cache folder, then "0", a separator and "270_176.png".
         return CacheFolder + level + "" + Path.DirectorySeparatorChar + "" + x + "_" + y + ".png";
      }
      #endregion download tiles from settings
   }
}
