/*
 * Adds a hybrid source that builds each tile from two layers: a satellite picture with a label
 * layer drawn over it. Each tile request carries two URLs and two cache names. The label layer
 * uses map type 2, and the satellite layer uses the base class's type 1 and cache name. The
 * satellite name is the same one the plain satellite source uses, so the two sources share those
 * tiles. A request returns a composite at once when both layers are cached. Otherwise it is
 * queued, and the background download fetches only the missing layers, saves each layer's raw
 * bytes separately, then composes and reports the tile through the callback.
 */
using System;
using System.Drawing;
using System.IO;
using System.Web;
using TerraIncognita;

namespace GoogleMaps
{
    public class MapSourceHybrid : MapSourceSatellite
    {
        public override string Name
        {
            get { return "Google hybrid map"; }
        }

        public override String Description
        {
            get { return "http://maps.google.com/ - Satellite with Labels"; }
        }

        /// <summary>
        /// Calls the base properties directly, so the satellite URL and cache name come from
        /// MapSourceSatellite's implementations (type 1, .jpg). The label layer gets this class's
        /// type 2 and its .png name. Both URLs share the same x/y/z query.
        /// </summary>
        protected override stTileDownload GenerateTileStructure(int x, int y, int level)
        {
            stTileDownloadHybrid item = new stTileDownloadHybrid();
            item.X = x;
            item.Y = y;
            item.level = level;
            string code = GetMapTileCode(x, y, level);
            item.downloadUrl = GetTileUrl(GetTileUris(x, y, level, MapTypeId), code);
            item.downloadUrlSat = GetTileUrl(GetTileUris(x, y, level, base.MapTypeId), code);
            item.cacheFilename = GenerateCacheFilename(x, y, level);
            item.cacheFilenameSat = base.GenerateCacheFilename(x, y, level);

            return item;
        }

        /// <summary>
        /// Does not go through the base GetTileBitmap. The label image is stretched to the
        /// satellite image's size and drawn onto it, and the satellite Bitmap is returned as the
        /// composite. Before Start, an uncached tile returns null and is never queued.
        /// </summary>
        public override Bitmap GetTileBitmap(int x, int y, int level, delegateTileDownloaded callback)
        {
            stTileDownloadHybrid item = (stTileDownloadHybrid)GenerateTileStructure(x, y, level);

            lock (this)
            {
                if (CachedFiles.IsCachedFile(item.cacheFilename, item.cacheFilenameSat))
                {
                    Image imgSat = CachedImage(item.cacheFilenameSat);
                    Image img = CachedImage(item.cacheFilename);
                    if ((imgSat != null) && (img != null))
                    {
                        Graphics gr = Graphics.FromImage(imgSat);
                        gr.DrawImage(img, 0, 0, imgSat.Width, imgSat.Height);
                        gr.Dispose();
                        img.Dispose();
                        return (Bitmap)imgSat;
                    }
                }
            }

            if (!m_started)
                return null;
            item.callback = callback;
            AddDownloadStack(item);

            return null;
        }

        protected override void GetTileBitmapBackground(stTileDownload item)
        {
            Bitmap imgSat = null;
            Bitmap img = null;
            byte[] dndWebPictureSat = null;
            byte[] dndWebPicture = null;
            stTileDownloadHybrid itemHybrid = (stTileDownloadHybrid)item;
            // Only the missing layers are downloaded; if either download fails, nothing is saved,
            // no callback is made and a satellite image already downloaded is let go.
            if (!CachedFiles.IsCachedFile(itemHybrid.cacheFilenameSat))
            {
                imgSat = DownloadImage(itemHybrid.downloadUrlSat, out dndWebPictureSat);
                if (imgSat == null)
                    return;
            }
            if (!CachedFiles.IsCachedFile(itemHybrid.cacheFilename))
            {
                img = DownloadImage(itemHybrid.downloadUrl, out dndWebPicture);
                if (img == null)
                {
                    if (imgSat != null)
                        imgSat.Dispose();
                    return;
                }
            }
            // Layers that were downloaded in this call are saved from their original bytes, not
            // from the composite, so each cache file holds a single layer. Layers that were not
            // downloaded are loaded from the cache. The lock keeps this cache work apart from the
            // cache reads in GetTileBitmap.
            lock (this)
            {
                if (imgSat == null)
                    imgSat = (Bitmap)CachedImage(itemHybrid.cacheFilenameSat);
                else
                    CachedFiles.SaveCacheFile(itemHybrid.cacheFilenameSat, dndWebPictureSat);
                if (img == null)
                    img = (Bitmap)CachedImage(itemHybrid.cacheFilename);
                else
                    CachedFiles.SaveCacheFile(itemHybrid.cacheFilename, dndWebPicture);
                if ((imgSat != null) && (img != null))
                {
                    Graphics gr = Graphics.FromImage(imgSat);
                    gr.DrawImage(img, 0, 0, imgSat.Width, imgSat.Height);
                    gr.Dispose();
                    img.Dispose();
                    if (item.callback != null)
                        item.callback(item.X, item.Y, item.level, imgSat);
                }
            }
        }

        /// <summary>
        /// Indexes the URL lists in m_apiCallback and is matched against the map type of each
        /// override block.
        /// </summary>
        protected override int MapTypeId
        {
            get { return 2; }
        }

        /// <summary>
        /// Stays in the base CacheFolder (satellite) and is told apart from satellite tiles by the
        /// "h" prefix and the .png extension. For example, level 5, x 3, y 7 gives "...satellite" +
        /// separator + "5" + separator + "h3_7.png".
        /// </summary>
        protected override string GenerateCacheFilename(int x, int y, int level)
        {
            return CacheFolder + level + @"" + Path.DirectorySeparatorChar + @"h" + x + @"_" + y + @".png";
        }

        /// <summary>
        /// Carries the satellite layer's URL and cache name next to the label layer's fields
        /// inherited from stTileDownload.
        /// </summary>
        protected class stTileDownloadHybrid : stTileDownload
        {
            public string cacheFilenameSat;
            public string downloadUrlSat;
        }

        protected override stTileDownload[] GetDownsampleTileStructures(int x, int y, int level)
        {
            // has no meaning in MapSourceHybrid, have no such cache
            return null;
        }
    }
}
