// STAND-IN for the library that reads SmartComGPS .ogf2 tile containers, which no package
// registry serves. It reads an ordinary image file (PNG, JPEG, ...) in place of the container
// and cuts it into 256-pixel tiles at a few levels: level 0 is the image itself, each further
// level halves it, down to the level that fits in one tile. Only what Ogf2MapsSource calls.
using System;
using System.Drawing;
using TerraIncognita;

namespace OziExplorerMaps
{
	public class Ogf2Lib : IDisposable
	{
		private const int Tile = 256;
		private Bitmap m_image;

		public bool OpenFile(string filename)
		{
			try
			{
				m_image = new Bitmap(filename);
				return true;
			}
			catch (ArgumentException)
			{
				return false;
			}
		}

		public void CloseFile()
		{
			if (m_image != null)
				m_image.Dispose();
			m_image = null;
		}

		public void Dispose()
		{
			CloseFile();
		}

		/// <summary>
		/// The levels held, most detailed (0) first.
		/// </summary>
		public int[] GetUsedLevels()
		{
			int levels = 1;
			while ((m_image.Width >> (levels - 1)) > Tile || (m_image.Height >> (levels - 1)) > Tile)
				levels++;
			int[] used = new int[levels];
			for (int i = 0; i < levels; i++)
				used[i] = i;
			return used;
		}

		public TerraIncognita.Size TileSize
		{
			get { return new TerraIncognita.Size(Tile, Tile); }
		}

		public TerraIncognita.Size GetTileCount(int level)
		{
			int scale = 1 << level;
			int size = Tile * scale;
			return new TerraIncognita.Size((m_image.Width + size - 1) / size, (m_image.Height + size - 1) / size);
		}

		/// <summary>
		/// The tile, drawn from the image scaled for the level; null outside the image.
		/// </summary>
		public Bitmap GetTile(int level, int x, int y)
		{
			TerraIncognita.Size count = GetTileCount(level);
			if (x < 0 || y < 0 || x >= count.Width || y >= count.Height)
				return null;
			int size = Tile << level;
			Bitmap tile = new Bitmap(Tile, Tile);
			using (Graphics g = Graphics.FromImage(tile))
			{
				lock (m_image)
				{
					g.DrawImage(m_image, new Rectangle(0, 0, Tile, Tile), new Rectangle(x * size, y * size, size, size), GraphicsUnit.Pixel);
				}
			}
			return tile;
		}
	}
}
