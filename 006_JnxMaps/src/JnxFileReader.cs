/*
 * Reads a tiled map file: Open parses the header, the level table, the info block and then each
 * level's tile table, in that order. The results are left in m_fileHeader, m_levels and
 * m_levelResolution for the public getters. Each step reads on from where the previous one
 * stopped, except the tile tables, which seek to offsets stored in the level table. The stream
 * stays open afterwards so ReadTile can seek to a tile's bytes on demand and rebuild a decodable
 * JPEG from them.
 */
using System;
using System.Drawing;
using System.IO;
using TerraIncognita;

namespace JnxMaps
{
	class JnxFileReader
	{
		System.IO.Stream jnxStream;

		stFileHeader m_fileHeader;
		stLevel[] m_levels;
		Double[] m_levelResolution;

		/// <summary>
		/// Reads bytes up to, but not including, a zero terminator and decodes them as UTF-8; the
		/// loop stops after 1024 bytes, so a longer string is cut there.
		/// </summary>
		string ReadCString()
		{
			byte[] b = new byte[1024];
			int i;
			for (i = 0; i<1024; i++) {
				b[i] = (byte)jnxStream.ReadByte();
				if (b[i] == 0) {
					Array.Resize<byte>(ref b, i);
					break;
				}
			}
			System.Text.UTF8Encoding enc = new System.Text.UTF8Encoding();
			return enc.GetString(b);
		}

		/// <summary>
		/// Fields are read in file order; the unassigned reads only move the stream past values
		/// this reader does not keep, and version 4 headers carry one extra 32-bit value.
		/// </summary>
		void ReadFileHeader()
		{
			BinaryReader br = new BinaryReader(jnxStream);
			m_fileHeader.formatVersion = br.ReadInt32();
			m_fileHeader.deviceID = br.ReadUInt32();
			stBoundBoxInt32 boundBox;
			boundBox.latitudeTop = br.ReadInt32();
			boundBox.longitudeRight = br.ReadInt32();
			boundBox.latitudeBottom = br.ReadInt32();
			boundBox.longitudeLeft = br.ReadInt32();
			m_fileHeader.boundBox = boundBox;
			m_fileHeader.detailLevels = br.ReadInt32();
			br.ReadInt32();
			m_fileHeader.productId = br.ReadInt32();
			br.ReadInt32();
			br.ReadInt32();
			br.ReadUInt32();
			if (m_fileHeader.formatVersion == 4) {
				br.ReadInt32();
			}
		}

		void ReadLevelDescriptionTable()
		{
			// Each level entry takes at least 12 bytes, so a count larger than the stream length
			// divided by 12 cannot fit and is rejected before any array is sized from it.
			if (m_fileHeader.detailLevels < 0 || m_fileHeader.detailLevels > jnxStream.Length / 12) {
				throw new InvalidDataException();
			}
			m_fileHeader.levelTilesCount = new int[m_fileHeader.detailLevels];
			m_levels = new stLevel[m_fileHeader.detailLevels];

			BinaryReader br = new BinaryReader(jnxStream);

			int i;
			for (i = 0; i<m_fileHeader.detailLevels; i++) {
				m_fileHeader.levelTilesCount[i] = br.ReadInt32();
				m_levels[i].tileDescriptionTablesOffset = br.ReadUInt32();
				// A level's tile table starts at its offset and holds 28 bytes per tile, so
				// negative counts and tables reaching past the end of the stream are rejected.
				if (m_fileHeader.levelTilesCount[i] < 0 ||
					(long)m_levels[i].tileDescriptionTablesOffset + 28L * m_fileHeader.levelTilesCount[i] > jnxStream.Length) {
					throw new InvalidDataException();
				}
				m_levels[i].scaleValue = br.ReadUInt32();
				if (m_fileHeader.formatVersion == 4) {
					br.ReadInt32();
					m_fileHeader.copyright = ReadCString();
				}
			}
		}

		/// <summary>
		/// Starts where the level table ends. The count stored here may be smaller than the
		/// header's level count but not larger, since it indexes m_levels.
		/// </summary>
		void ReadMapLoaderInfoBlock()
		{
			BinaryReader br = new BinaryReader(jnxStream);

			int infoBlockVersion = br.ReadInt32();

			m_fileHeader.guid = ReadCString();
			m_fileHeader.productName = ReadCString();
			m_fileHeader.productDescription = ReadCString();

			br.ReadBytes(2);

			m_fileHeader.detailLevel = ReadCString();

			int detailLevels = br.ReadInt32();
			if (detailLevels < 0 || detailLevels > m_levels.Length) {
				throw new InvalidDataException();
			}
			for (int idx = 0; idx<detailLevels; idx++) {
				m_levels[idx].name = ReadCString();
				m_levels[idx].description = ReadCString();
				m_levels[idx].copyright = ReadCString();
				br.ReadInt32();
			}
		}

		void ReadTileDescriptionTables()
		{
			BinaryReader br = new BinaryReader(jnxStream);
			m_levelResolution = new Double[m_fileHeader.detailLevels];

			int levelIdx;
			for (levelIdx = 0; levelIdx<m_fileHeader.detailLevels; levelIdx++) {
				int minX = int.MaxValue;
				int minY = int.MaxValue;
				int maxX = 0;
				int maxY = 0;
				m_levels[levelIdx].boundBox = stBoundBoxInt32.Empty;
				m_levels[levelIdx].tiles = new stTileImage[m_fileHeader.levelTilesCount[levelIdx]];

				// Tile tables are not contiguous with the info block, so each level seeks to its
				// own stored offset.
				jnxStream.Seek(m_levels[levelIdx].tileDescriptionTablesOffset, SeekOrigin.Begin);

				int[] sumResolutions = new int[m_fileHeader.levelTilesCount[levelIdx]];
				int tileIx;
				for (tileIx = 0; tileIx<m_fileHeader.levelTilesCount[levelIdx]; tileIx++) {
					stBoundBoxInt32 boundBox;
					boundBox.latitudeTop = br.ReadInt32();
					boundBox.longitudeRight = br.ReadInt32();
					boundBox.latitudeBottom = br.ReadInt32();
					boundBox.longitudeLeft = br.ReadInt32();
					m_levels[levelIdx].boundBox.Merge(boundBox);
					stTileImage tileImage;
					tileImage.width = br.ReadInt16();
					tileImage.height = br.ReadInt16();
					tileImage.byteSize = br.ReadInt32();
					tileImage.byteOffset = br.ReadUInt32();
					tileImage.boundBox = boundBox;
					//compute the pixels x, y coordinates
					tileImage.x = (int)((long)tileImage.width * (long)(boundBox.longitudeLeft - m_fileHeader.boundBox.longitudeLeft) / (boundBox.longitudeRight - boundBox.longitudeLeft));

					double topLat = stBoundBoxInt32.Int32_Double(m_fileHeader.boundBox.latitudeTop);
					double tileLatTop = stBoundBoxInt32.Int32_Double(boundBox.latitudeTop);
					double tileLatBot = stBoundBoxInt32.Int32_Double(boundBox.latitudeBottom);
					// Unlike x, rows are placed by Mercator-projected latitude, so y counts this
					// tile's projected heights between the map's top and the tile's top.
					topLat = TransformMercatorY(topLat);
					tileLatTop = TransformMercatorY(tileLatTop);
					tileLatBot = TransformMercatorY(tileLatBot);

					tileImage.y = (int)(tileImage.height * (topLat - tileLatTop) / (tileLatTop - tileLatBot));
					m_levels[levelIdx].tiles[tileIx] = tileImage;

					//calculate the resolution
					sumResolutions[tileIx] = ((boundBox.longitudeRight - boundBox.longitudeLeft) / tileImage.width + (boundBox.latitudeTop - boundBox.latitudeBottom) / tileImage.height) / 2;

					// The level's pixel extent is the union of all tile rectangles and becomes
					// bitmapBox.
					if (minX>tileImage.x) minX = tileImage.x;
					if (minY>tileImage.y) minY = tileImage.y;
					if (maxX<tileImage.x + tileImage.width) maxX = tileImage.x + tileImage.width;
					if (maxY<tileImage.y + tileImage.height) maxY = tileImage.y + tileImage.height;
				}
				m_levels[levelIdx].bitmapBox = new System.Drawing.Rectangle(minX, minY, maxX - minX, maxY - minY);

				double sum = 0;
				for (int i = 0; i<sumResolutions.Length; i++) {
					sum += sumResolutions[i];
				}
				// Each tile contributes the mean of its horizontal and vertical units per pixel,
				// truncated by integer division; the level value is their average divided by 128,
				// so tiles averaging 256 units per pixel give 2.0.
				m_levelResolution[levelIdx] = sum / sumResolutions.Length / 128;
			}
		}

		/// <summary>
		/// Mercator y for a latitude in degrees: ln((1+sin φ)/(1−sin φ))/2, scaled by 180/π. The
		/// equator maps to 0, and the value grows without bound toward ±90°.
		/// </summary>
		double TransformMercatorY(double latitude)
		{
			double t = Math.Sin(latitude * (Math.PI / 180.0));
			return (Math.Log((1 + t) / (1 - t)) / (2 * Math.PI)) * (180.0);
		}

		#region publicas

		/// <summary>
		/// Rectangles come in table order and use the x and y computed when the tables were read.
		/// </summary>
		public System.Drawing.Rectangle[] GetTilesGrid(int detailLevel)
		{
			System.Drawing.Rectangle[] arr = new Rectangle[m_fileHeader.levelTilesCount[detailLevel]];
			for (int i = 0; i<m_fileHeader.levelTilesCount[detailLevel]; i++) {
				stTileImage t = m_levels[detailLevel].tiles[i];
				arr[i] = new Rectangle(t.x, t.y, t.width, t.height);
			}
			return arr;
		}

		public Image ReadTile(int detailLevel, int tileIdx)
		{
			stTileImage t = m_levels[detailLevel].tiles[tileIdx];
			// The stored offset and size are checked against the stream length before anything is
			// allocated or read.
			if (t.byteSize < 0 || (long)t.byteOffset + t.byteSize > jnxStream.Length) {
				throw new InvalidDataException();
			}
			jnxStream.Seek(t.byteOffset, SeekOrigin.Begin);
			// The two bytes placed in front are the ones the writer drops from each encoded JPEG,
			// so the buffer holds a complete image again.
			byte[] b = new byte[t.byteSize + 2];
			b[0] = 0xff;
			b[1] = 0xd8;
			jnxStream.Read(b, 2, t.byteSize);
			System.IO.MemoryStream s = new System.IO.MemoryStream(b);
			// A bitmap read from a stream needs the stream as long as it lives, so a copy that
			// does not is returned.
			Bitmap res;
			using (Bitmap decoded = new Bitmap(s))
				res = new Bitmap(decoded);
			s.Close();
			return res;
		}

		/// <summary>
		/// The array itself is returned, so callers share it with this reader.
		/// </summary>
		public Double[] GetLevelResolutions()
		{
			return m_levelResolution;
		}

		public int GetTilesCount(int detailLevel)
		{
			return m_fileHeader.levelTilesCount[detailLevel];
		}

		/// <summary>
		/// Converts the level's merged tile bounds from stored integer units to degrees, and
		/// returns the level's pixel extent through pixBox.
		/// </summary>
		public stBoundBoxDouble GetBoundBox(int detailLevel, out System.Drawing.Rectangle pixBox)
		{
			stBoundBoxInt32 b32 = m_levels[detailLevel].boundBox;
			stBoundBoxDouble b64 = new stBoundBoxDouble(
				stBoundBoxInt32.Int32_Double(b32.longitudeLeft),
				stBoundBoxInt32.Int32_Double(b32.latitudeTop),
				stBoundBoxInt32.Int32_Double(b32.longitudeRight),
				stBoundBoxInt32.Int32_Double(b32.latitudeBottom));
			pixBox = m_levels[detailLevel].bitmapBox;
			return b64;
		}

		public string[] GetLevelNames(int detailLevel)
		{
			string[] res = new string[3];
			res[0] = m_levels[detailLevel].name;
			res[1] = m_levels[detailLevel].description;
			res[2] = m_levels[detailLevel].copyright;
			return res;
		}

		/// <summary>
		/// The reads depend on this order: each continues from the previous stream position, and
		/// the tile tables need the counts and offsets from the level table. Bad data surfaces as
		/// exceptions; this method only ever returns true.
		/// </summary>
		public bool Open(string filename)
		{
			jnxStream = new System.IO.FileStream(filename, FileMode.Open, FileAccess.Read);
			ReadFileHeader();
			ReadLevelDescriptionTable();
			ReadMapLoaderInfoBlock();
			ReadTileDescriptionTables();
			return true;
		}

		public void Close()
		{
			// A file that could not be opened has no stream.
			if (jnxStream != null)
				jnxStream.Close();
		}

		/// <summary>
		/// Linear search for the first tile whose half-open pixel rectangle contains the point;
		/// returns -1 when none does.
		/// </summary>
		public int GetTileIndex(int level, Point xy)
		{
			for (int i = 0; i<m_fileHeader.levelTilesCount[level]; i++) {
				Rectangle r = new Rectangle(m_levels[level].tiles[i].x, m_levels[level].tiles[i].y, m_levels[level].tiles[i].width, m_levels[level].tiles[i].height);
				if (xy.X >= r.X && xy.Y >= r.Y && xy.X<r.X + r.Width && xy.Y<r.Y + r.Height) {
					return i;
				}
			}
			return -1;
		}

		#endregion
	}

}
