/*
 * Adds a terrain source that reuses the satellite logic with map type 3, which selects the fourth
 * URL list and matching override blocks, and stores its tiles in its own "terrain" cache folder.
 * It also returns no downsample tiles, so no tile is built from finer-level ones.
 */
using System;
using System.IO;
using TerraIncognita;

namespace GoogleMaps
{
    public class MapSourceTerrain : MapSourceSatellite
    {
        public override string Name
        {
            get { return "Google terrain map"; }
        }

        public override String Description
        {
            get { return "http://maps.google.com/ - Terrain map"; }
        }

        protected override int MapTypeId
        {
            get { return 3; }
        }

        public override string CacheFolder
        {
            get { return @"GoogleMaps" + Path.DirectorySeparatorChar + @"terrain" + Path.DirectorySeparatorChar; }
        }

        protected override stTileDownload[] GetDownsampleTileStructures(int x, int y, int level)
        {
            // has no meaning in MapSourceTerrain
            return null;
        }
    }
}
