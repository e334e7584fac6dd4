using System;

namespace JnxMaps
{
	struct stBoundBoxInt32
	{
		/// <summary>
		/// The empty box starts inverted, so the first Merge takes the merged box's edges directly.
		/// </summary>
		public static stBoundBoxInt32 Empty = new stBoundBoxInt32(Int32.MaxValue, Int32.MinValue, Int32.MinValue, Int32.MaxValue);
		public static double Int32_Double(int value)
		{
			// Maps the full int range onto ±180 degrees. Example: Int32.MaxValue/2 gives about
			// 90.0.
			return ((double)value / (double)Int32.MaxValue) * 180.0;
		}
		public static int Double_Int32(double value)
		{
			// Inputs beyond ±180 overflow the int range, so the result is unspecified.
			return (int)((value / 180.0) * (double)Int32.MaxValue);
		}
		public int latitudeTop;
		public int latitudeBottom;
		public int longitudeLeft;
		public int longitudeRight;
		public stBoundBoxInt32(int left, int top, int right, int bottom)
		{
			latitudeTop = top;
			latitudeBottom = bottom;
			longitudeLeft = left;
			longitudeRight = right;
		}
		/// <summary>
		/// The order is top, right, bottom, left.
		/// </summary>
		public int[] all
		{
			get
			{
				int[] all = new int[4];
				all[0] = latitudeTop;
				all[1] = longitudeRight;
				all[2] = latitudeBottom;
				all[3] = longitudeLeft;
				return all;
			}
		}
		public void Merge(stBoundBoxInt32 box)
		{
			if (box.longitudeLeft < longitudeLeft) longitudeLeft = box.longitudeLeft;
			if (box.longitudeRight > longitudeRight) longitudeRight = box.longitudeRight;
			if (box.latitudeTop > latitudeTop) latitudeTop = box.latitudeTop;
			if (box.latitudeBottom < latitudeBottom) latitudeBottom = box.latitudeBottom;
		}
	}

	struct stBoundBoxDouble
	{
		public double latitudeTop;
		public double latitudeBottom;
		public double longitudeLeft;
		public double longitudeRight;
		/// <summary>
		/// Arguments are normalised, so swapped corners still give top ≥ bottom and left ≤ right.
		/// </summary>
		public stBoundBoxDouble(double left, double top, double right, double bottom)
		{
			latitudeTop = Math.Max(top, bottom);
			latitudeBottom = Math.Min(top, bottom);
			longitudeLeft = Math.Min(left, right);
			longitudeRight = Math.Max(left, right);
		}
		public double Left { get { return longitudeLeft; } }
		public double Top { get { return latitudeTop; } }
		public double Right { get { return longitudeRight; } }
		public double Bottom { get { return latitudeBottom; } }
	}

	/// <summary>
	/// The file header, with the names of the map loader info block and the tile count of each
	/// level.
	/// </summary>
	struct stFileHeader
	{
		public int formatVersion;
		public uint deviceID;
		public stBoundBoxInt32 boundBox;
		public int detailLevels;
		public int productId;
		public int[] levelTilesCount;
		public string guid;
		public string productName;
		public string productDescription;
		public string detailLevel;
		public string copyright;
	}

	/// <summary>
	/// One detail level: where its tile table lies, its scale and names, and its tiles with the
	/// boxes they cover, in coordinates and in pixels.
	/// </summary>
	struct stLevel
	{
		public uint tileDescriptionTablesOffset;
		public uint scaleValue;
		public string name;
		public string description;
		public string copyright;
		public stBoundBoxInt32 boundBox;
		public System.Drawing.Rectangle bitmapBox;
		public stTileImage[] tiles;
	}

	/// <summary>
	/// One tile: its size, where its JPEG data lies in the file, its box, and its pixel position
	/// in the level.
	/// </summary>
	struct stTileImage
	{
		public int width;
		public int height;
		public int byteSize;
		public uint byteOffset;
		public stBoundBoxInt32 boundBox;
		public int x;
		public int y;
	}
}
