/*
 * Provides an aerial photo layer over all 15 levels; it requests JPEG tiles and caches them with a
 * .jpg extension, and the label layer names this Name as the map it overlays.
 */
using System;


namespace GMapsApiMaps
{
   public class TuttoCittaItSat : TuttoCittaItBase, TerraIncognita.IMapSourcePlugin
   {
      public string Name { get { return "Foto Aerea"; } }

      public string Copyright { get { return "(c) e-GEOS XLimage(r), TuttoCitta.it"; } }

      public string[] IsLayerOnMaps { get { return null; } }

      public bool Start() { return true; }
      public void Finish() { }

      public string CacheFolder {
         get { return "tuttocitta" + System.IO.Path.DirectorySeparatorChar + "foto" + System.IO.Path.DirectorySeparatorChar; }
      }

      protected override string GetTileUrl(string code)
      {
         Random rnd = new Random();
         // Next(1, 5) picks one of four hosts, 1 to 4.
         string sub = "http://visualapi" + rnd.Next(1, 5) + ".paginegialle.it";
         string url = sub + "/xml.php/europa-orto.imgi?cmd=tile&format=jpeg&" + code + "&q=85&extra=2&ts=256&sito=tcol&v=1";
         return url;
      }
      protected override string GenerateCacheFilename(int x, int y, int level)
      {
         // The .jpg extension matches the format=jpeg requested in GetTileUrl.
         return CacheFolder + level + "" + System.IO.Path.DirectorySeparatorChar + "" + x + "_" + y + ".jpg";
      }
   }
}
