/*
 * Provides a label overlay for the aerial photo layer: IsLayerOnMaps names "Foto Aerea", the Name
 * of the photo source, and tiles are PNG images fetched with the shared query fragment.
 */
using System;


namespace GMapsApiMaps
{
   public class TuttoCittaItLabels : TuttoCittaItBase, TerraIncognita.IMapSourcePlugin
   {
      public string Name { get { return "Mista"; } }
      public string Copyright { get { return "(c) e-GEOS XLimage(r), TuttoCitta.it"; } }

      public string[] IsLayerOnMaps { get { return new string[] { "Foto Aerea" }; } }

      public bool Start() { return true; }
      public void Finish() { }

      public string CacheFolder {
         get { return "tuttocitta" + System.IO.Path.DirectorySeparatorChar + "mista" + System.IO.Path.DirectorySeparatorChar; }
      }
      protected override string GetTileUrl(string code)
      {
         // A new Random is created on each call; Next(1, 3) picks host 1 or 2.
         Random rnd = new Random();
         string sub = "http://visualimages" + rnd.Next(1, 3) + ".paginegialle.it";
         string url = sub + "/xmlpng_miste.php/europa-pngmix.imgi?cmd=tile&" + code + "&extra=2&ts=256&utm=32&sito=tcol&v=5";
         return url;
      }
      protected override string GenerateCacheFilename(int x, int y, int level)
      {
         return CacheFolder + level + "" + System.IO.Path.DirectorySeparatorChar + "" + x + "_" + y + ".png";
      }
   }
}
