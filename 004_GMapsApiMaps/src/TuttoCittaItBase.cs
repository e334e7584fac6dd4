/*
 * Holds the shared logic for three map layers: a transverse Mercator projection, a square grid of
 * 8 << level tiles of 256 pixels, and three reference points rescaled to the current level.
 * Derived classes supply Name, Start, the cache folder and the URL and cache-file builders.
 * Because C# lets an inherited public member satisfy an interface member, the non-virtual
 * properties here fill the rest of IMapSourcePlugin in each derived class.
 */
using System.Collections.Generic;
using TerraIncognita;

namespace GMapsApiMaps
{
   public abstract class TuttoCittaItBase : MapSourcePluginWebBase
   {
      protected int m_currentLevel;
      public string Description {
         get { return "http://www.tuttocitta.it/"; }
      }
      public string Group {
         get { return "TuttoCitta.it"; }
      }
      public string MapProjection {
         get { return "transverse mercator ellipsoid"; }
      }
      public string MapDatum {
         get { return "WGS84"; }
      }
      public string ProjectionParameters {
         get {
            // Only the central meridian is set, to 9 degrees; ToString turns the parameters into
            // the string given to the host.
            var pp = new TransverseMercatorProjection.stParameters();
            pp.CentralMeridian = 9.0;
            return pp.ToString();
         }
      }
      public stReferencePoint[] ReferencePoints {
         get {
            // The first two points are pixel coordinates at level 11 and the third at level 12;
            // each is shifted by the level difference. At level 9 the first point becomes (471235,
            // 675040), because 1884941 and 2700160 are divided by 4 with truncation. At level 13
            // it is multiplied by 4 instead.
            var rps = new stReferencePoint[3];
            rps[0] = new stReferencePoint();
            rps[0].x = 1884941;
            rps[0].y = 2700160;
            rps[0].longitude = 7.723951;
            rps[0].latitude = 45.095133;
            if (m_currentLevel <= 11) {
               rps[0].x /= 1 << (11 - m_currentLevel);
               rps[0].y /= 1 << (11 - m_currentLevel);
            } else {
               rps[0].x *= 1 << (m_currentLevel - 11);
               rps[0].y *= 1 << (m_currentLevel - 11);
            }
            rps[1] = new stReferencePoint();
            rps[1].x = 2696378;
            rps[1].y = 3152336;
            rps[1].longitude = 18.508685;
            rps[1].latitude = 40.137723;
            if (m_currentLevel <= 11) {
               rps[1].x /= 1 << (11 - m_currentLevel);
               rps[1].y /= 1 << (11 - m_currentLevel);
            } else {
               rps[1].x *= 1 << (m_currentLevel - 11);
               rps[1].y *= 1 << (m_currentLevel - 11);
            }
            rps[2] = new stReferencePoint();
            rps[2].x = 3867082;
            rps[2].y = 6595631;
            rps[2].longitude = 8.470251;
            rps[2].latitude = 39.057463;
            if (m_currentLevel <= 12) {
               rps[2].x /= 1 << (12 - m_currentLevel);
               rps[2].y /= 1 << (12 - m_currentLevel);
            } else {
               rps[2].x *= 1 << (m_currentLevel - 12);
               rps[2].y *= 1 << (m_currentLevel - 12);
            }
            return rps;
         }
      }
      public void GetProjectionTilesCount(out int width, out int height, out bool fullGlobe)
      {
         // Level 0 gives 8 tiles per side and level 14 gives 131072, doubling with each level.
         width = 8 << m_currentLevel;
         height = 8 << m_currentLevel;
         fullGlobe = false;
      }
      public virtual string[] LevelNames
      {
         get {
            return new string[] { 
               "1 : 8 000 000",
               "1 : 4 000 000",
               "1 : 2 000 000",
               "1 : 1 000 000",
               "1 : 500 000",
               "1 : 250 000",
               "1 : 125 000",
               "1: 60 000",
               "1 : 30 000",
               "1 : 15 000",
               "1 : 10 000",
               "1 : 5 000",
               "1 : 2 000",
               "1 : 1 000",
               " 1 : 500",
            };
         }
      }
      /// <summary>
      /// Fifteen values, one per LevelNames entry, each about half the one before.
      /// </summary>
      public virtual float[] LevelResolutions { get { return new float[] { 2276, 1138, 569, 284, 142.5f, 71.3f, 35.7f, 17.9f, 8.9f, 4.46f, 2.23f, 1.12f, 0.56f, 0.28f, 0.140f }; } }
      public int CurrentLevel { get { return m_currentLevel; } set { m_currentLevel = value; } }
      public Size TileSize { get { return new Size(256, 256); } }

      public void GetTilesCropFrame(out int left, out int top, out int right, out int bottom)
      {
         left = 0;
         top = 0;
         right = 0;
         bottom = 0;
      }
      public Dictionary<string, object> Settings { get { return null; } set { } }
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
         // The zoom value runs opposite to the level: z = 2^(14 - level), so level 0 gives 16384
         // and level 14 gives 1. For example, x 3 and y 5 at level 12 give "x=3&y=5&z=4", a query
         // fragment that GetTileUrl places inside its own query.
         return "x=" + x + "&y=" +y+ "&z=" + ((1 << (14 - level))).ToString();
      }
      /// <summary>
      /// Each derived layer chooses its host, path and image format here.
      /// </summary>
      protected abstract string GetTileUrl(string code);
      protected abstract string GenerateCacheFilename(int x, int y, int level);
      #endregion download tiles from settings
   }
}
