/*
 * Serves a relief layer that reuses the parent's grid and tile codes but fetches from another path
 * and caches in its own folder. From level 6 up, each bitmap is resized to one pixel wider and
 * taller than the tile, 411 by 301. This applies both when the tile is read through GetTileBitmap
 * and when a background download delivers it.
 */
using System.Drawing;
using TerraIncognita;
using System.IO;

namespace GMapsApiMaps
{
   public class MapSourceTuristautakHuShading : MapSourceTuristautakHuMapedit
   {
      public override string Name { get { return "Turistaút-térkép shaded relief"; } }
      /// <summary>
      /// Names the parent map, so the host can offer this layer over it.
      /// </summary>
      public override string[] IsLayerOnMaps { get { return new string[] { "Turistaút-térkép" }; } }
      protected override string GetTileUrl(string code)
      {
         string server = "http://www.turistautak.hu";
         string url = server + "/maps/shading/" + code + ".png";
         return url;
      }
      public override string CacheFolder { get { return "turistautak" + Path.DirectorySeparatorChar + "shading" + Path.DirectorySeparatorChar; } }

      public override Bitmap GetTileBitmap(int x, int y, int level, delegateTileDownloaded callback)
      {
         Bitmap bmp = base.GetTileBitmap(x, y, level, callback);
         // Below level 6 the base result is returned unchanged, including null.
         if (level < 6) { return bmp; }
         if (bmp == null) { return null; }
         // Draws a resized copy; the original is disposed because only the copy is returned.
         var scaled = new Bitmap(bmp, TileSize.Width + 1, TileSize.Height + 1);
         bmp.Dispose();
         return scaled;
      }
      protected override void GetTileBitmapBackground(stTileDownload tileItem)
      {
         if (tileItem.level < 6) {
            base.GetTileBitmapBackground(tileItem);
            return;
         }
         byte[] image = null;
         // The cache keeps the downloaded bytes at their original size; only the bitmap handed to
         // the callback is resized.
         Bitmap bmp = DownloadImage(tileItem.downloadUrl, out image);
         if (bmp == null) { return; }
         var scaled = new Bitmap(bmp, TileSize.Width + 1, TileSize.Height + 1);
         bmp.Dispose();
         // Saving and the callback run under one lock on this instance, so background downloads
         // for this source do them one at a time. A null download returns before either step.
         lock (this) {
            CachedFiles.SaveCacheFile(tileItem.cacheFilename, image);
            if (tileItem.callback != null) { tileItem.callback(tileItem.X, tileItem.Y, tileItem.level, scaled); }
         }
      }
   }
}
