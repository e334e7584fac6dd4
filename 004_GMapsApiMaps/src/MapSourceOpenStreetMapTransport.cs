using System;
using System.IO;

namespace GMapsApiMaps
{
	public class MapSourceOpenStreetMapTransport : MapSourceOpenStreetMapStandard
	{
		/// <summary>
		/// Get the name of map source
		/// </summary>
		public override string Name
		{
			get
			{
				return "Transport Map";
			}
		}

		/// <summary>
		/// Get URL of map source tile
		/// </summary>
		protected override string GetTileUrl(string code)
		{
			Random random = new Random();
			// Picks server a, b or c and requests the transport style with the shared level/x/y
			// code.
			string url = "http://" + (char)('a' + random.Next(0, 3)) + ".tile2.opencyclemap.org";
			string urlwpath = url + "/transport/" + code + ".png";
			return urlwpath;
		}

		/// <summary>
		/// Get path for cached maps
		/// </summary>
		public override string CacheFolder
		{
			// A separate folder keeps these tiles from mixing with other styles at the same
			// coordinates.
			get { return "openstreetmap" + Path.DirectorySeparatorChar + "transport" + Path.DirectorySeparatorChar; }
		}
	}
}
