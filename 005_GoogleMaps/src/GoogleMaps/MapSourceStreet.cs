/*
 * Adds a street-map source that reuses every satellite behaviour but selects map type 0 for URLs
 * and overrides and stores its .jpg tiles in a separate "street" cache folder. It also returns no
 * downsample tiles, so nothing is built from the next level's tiles.
 */
using System;
using System.IO;
using System.Windows.Forms;
using TerraIncognita;

namespace GoogleMaps
{
    public class MapSourceStreet : MapSourceSatellite
    {
        public override string Name
        {
            get { return "Google street map"; }
        }

        public override String Description
        {
            get { return "http://maps.google.com/ - Street map"; }
        }

        protected override int MapTypeId
        {
            get { return 0; }
        }

        public override string CacheFolder
        {
            get { return @"GoogleMaps" + Path.DirectorySeparatorChar + @"street" + Path.DirectorySeparatorChar; }
        }

        protected override stTileDownload[] GetDownsampleTileStructures(int x, int y, int level)
        {
            // has no meaning in MapSourceStreet
            return null;
        }
    }
}
