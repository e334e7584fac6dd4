/*
 * Provides a street map layer that keeps only the first 13 of the base class's 15 levels, ending
 * at scale 1 : 2 000, and fetches PNG tiles.
 */
using System;

namespace GMapsApiMaps
{
   public class TuttoCittaItMap : TuttoCittaItBase, TerraIncognita.IMapSourcePlugin
   {
      public string Name { get { return "Mappa"; } }
      public string Copyright { get { return "(c) 2011 Navteq XLimage(r), TuttoCitta.it"; } }

      public string[] IsLayerOnMaps { get { return null; } }

      public bool Start() { return true; }
      public void Finish() { }

      /// <summary>
      /// The base getters build a new array on each call, so resizing to 13 drops the last two
      /// entries from this copy only; other layers still see all fifteen.
      /// </summary>
      public override string[] LevelNames { get { string[] val = base.LevelNames; Array.Resize<string>(ref val, 13); return val; } }
      public override float[] LevelResolutions { get { float[] val = base.LevelResolutions; Array.Resize<float>(ref val, 13); return val; } }

      public string CacheFolder {
         get { return "tuttocitta" + System.IO.Path.DirectorySeparatorChar + "mappa" + System.IO.Path.DirectorySeparatorChar; }
      }
      protected override string GetTileUrl(string code)
      {
         Random rnd = new Random();
         // Next(1, 3) picks host 1 or 2.
         string sub = "http://visualimages" + rnd.Next(1, 3) + ".paginegialle.it";
         string url = sub + "/xmlpng.php/europa-png.imgi?cmd=tile&" + code + "&extra=2&ts=256&utm=32&sito=tcol&v=20";
         return url;
      }
      protected override string GenerateCacheFilename(int x, int y, int level)
      {
         return CacheFolder + level + "" + System.IO.Path.DirectorySeparatorChar + "" + x + "_" + y + ".png";
      }
   }
}
