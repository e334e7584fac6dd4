/*
 * Swaps the trails overlay for a topographic base map from the same site, keeping the parent's
 * Start, grid and crop frame. Only three levels remain, mapped to real levels 13 to 15, so the
 * inherited crop frame takes only its scale-up branch, with factors 1, 2 and 4. Tiles use plain
 * "level/x/y" paths.
 */
using TerraIncognita;
using System.IO;

namespace GMapsApiMaps
{
   public class MapSourceTuristickaMapaSkTopo : MapSourceTuristickaMapaSk
   {
      public override string Name { get { return "turistická mapa"; } }
      public override string Copyright { get { return "(c) SHOCart"; } }
      public override string[] IsLayerOnMaps { get { return null; } }

      public override string[] LevelNames
      {
         get {
            return new string[] { 
               "1km", 
               "500m", 
               "200m" 
            };
         }
      }
      public override float[] LevelResolutions { get { return new float[] { 16, 8, 4 }; } }
      protected override int GetRealLevel(int level) { return level + 13; }

      #region download tiles from settings
      /// <summary>
      /// Unlike the parent, y is passed unchanged, so rows run in the same direction as the grid
      /// and match the cache name.
      /// </summary>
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

      protected override string GetMapTileCode(int x, int y, int level)
      {
         // Plugin level 0 with x 4476 and y 2790 gives "13/4476/2790".
         return "" + GetRealLevel(level) + "/" + x.ToString() + "/" + y.ToString();
      }
      protected override string GetTileUrl(string code)
      {
         string server = "http://mapy.hiking.sk";
         string url = server + "/layers/topo/" + code + ".png";
         return url;
      }
      public override string CacheFolder { get { return "HikingSk" + Path.DirectorySeparatorChar + "Shocart" + Path.DirectorySeparatorChar; } }
      #endregion download tiles from settings
   }
}
