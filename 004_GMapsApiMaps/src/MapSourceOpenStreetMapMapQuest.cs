using System;
using System.IO;

namespace GMapsApiMaps
{
	public class MapSourceOpenStreetMapMapQuest : MapSourceOpenStreetMapStandard
	{
		/// <summary>
		/// Get the name of map source
		/// </summary>
		public override string Name
		{
			get
			{
				return "MapQuest Open";
			}
		}

		/// <summary>
		/// Get URL of map source tile
		/// </summary>
		protected override string GetTileUrl(string code)
		{
			Random rand = new Random();
			// rand.Next(1, 5) is 1 to 4, picking one of four numbered servers.
			string url = "http://otile" + rand.Next(1, 5) + ".mqcdn.com";
			string urlwpath = url + "/tiles/1.0.0/osm/" + code + ".png";
			return urlwpath;
		}
		
		/// <summary>
		/// Get path for cached maps
		/// </summary>
		public override string CacheFolder
		{
			// A separate folder keeps these tiles from mixing with other styles at the same
			// coordinates.
			get { return "openstreetmap" + Path.DirectorySeparatorChar + "mapquestopen" + Path.DirectorySeparatorChar; }
		}
	}
}
