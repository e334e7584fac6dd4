/*
 * Writes a tiled map file in two passes over one stream. Open, SetParameters, SetNames,
 * SetLevelNames and SetDetailLevel fill the header state. WriteHeaderTables writes the header,
 * level table and info block and leaves a gap for the tile tables, and each WriteTile appends a
 * JPEG after that gap, recording the tile's offset, size and bounds. Close rewrites the headers if
 * the number of tiles written differs from the announced count, fills the gap with the tile tables
 * and appends a closing byte sequence.
 */
using System;
using System.Drawing;
using System.IO;
using TerraIncognita;

namespace JnxMaps
{
	class jnxFileWriter
	{
		System.IO.Stream jnxStream;

		stFileHeader m_fileHeader;
		stLevel[] m_levels;
		/// <summary>
		/// Per-level count of tiles written so far, which is also the slot the next WriteTile
		/// fills.
		/// </summary>
		private int[] m_tileIdx;

		internal class TilesCountExceeded: Exception
		{
			public TilesCountExceeded() { }
		}

		/// <summary>
		/// Mirrors the layout the reader expects; the zero writes fill the fields the reader skips,
		/// and version 4 adds one more value.
		/// </summary>
		void WriteFileHeader()
		{
			BinaryWriter bw = new BinaryWriter(jnxStream);
			bw.Write(m_fileHeader.formatVersion);
			bw.Write(m_fileHeader.deviceID);
			for (int i = 0; i<4; i++) {
				bw.Write(m_fileHeader.boundBox.all[i]);
			}
			bw.Write(m_fileHeader.detailLevels);
			bw.Write(0);
			bw.Write(m_fileHeader.productId);
			bw.Write(0);
			bw.Write(0);
			bw.Write((UInt32)0);
			if (m_fileHeader.formatVersion == 4) {
				bw.Write((Int32)30);
			}
		}

		void WriteLevelDescriptionTable()
		{
			// Tile tables follow this table and the info block, so the first offset is the current
			// position plus both sizes. Example: at position 48, with 2 levels in version 3 and a
			// 200-byte info block, level 0's table starts at 48+24+200 = 272, and level 1's starts
			// 28 bytes per level-0 tile later.
			int offs = (int)jnxStream.Position + CalculateMapLoaderInfoBlockLenght();
			for (int i = 0; i<m_fileHeader.detailLevels; i++) {
				offs += 12;
				if (m_fileHeader.formatVersion == 4) {
					offs += 4 + GetCStringLength(m_fileHeader.copyright);
				}
			}
			BinaryWriter bw = new BinaryWriter(jnxStream);
			for (int i = 0; i<m_fileHeader.detailLevels; i++) {
				m_levels[i].tileDescriptionTablesOffset = (UInt32)offs;
				offs += 28 * m_fileHeader.levelTilesCount[i];
				bw.Write(m_fileHeader.levelTilesCount[i]);
				bw.Write(m_levels[i].tileDescriptionTablesOffset);
				bw.Write(m_levels[i].scaleValue);
				if (m_fileHeader.formatVersion == 4) {
					bw.Write(0);
					bw.Write(GetCString(m_fileHeader.copyright));
				}
			}
		}

		/// <summary>
		/// Must stay byte for byte in step with CalculateMapLoaderInfoBlockLenght, because the
		/// level table's offsets were computed from that length before this block is written.
		/// </summary>
		void WriteMapLoaderInfoBlock()
		{
			BinaryWriter bw = new BinaryWriter(jnxStream);
			//InfoBlockVersion
			bw.Write((int)3);

			//GUID
			bw.Write(GetCString(m_fileHeader.guid));

			//ProductName
			bw.Write(GetCString(m_fileHeader.productName));

			//ProductDescription
			bw.Write(GetCString(m_fileHeader.productDescription));

			//Unknown
			bw.Write(new byte[2]);

			//DetailLevelDescription
			bw.Write(GetCString(m_fileHeader.detailLevel));

			//DetailLevelsNumber
			bw.Write(m_fileHeader.detailLevels);

			//Detaillevels blocks
			for (int i = 0; i<m_fileHeader.detailLevels; i++) {
				bw.Write(GetCString(m_levels[i].name));
				bw.Write(GetCString(m_levels[i].description));
				bw.Write(GetCString(m_levels[i].copyright));
				bw.Write(i);
			}

			//MapInformation
			jnxStream.Seek(128, SeekOrigin.Current);
		}

		/// <summary>
		/// Sums the 4-byte version, the four header strings with their terminators, 2 padding bytes
		/// and the 4-byte level count; then, per level, three strings and a 4-byte index; and
		/// finally the 128 skipped bytes.
		/// </summary>
		int CalculateMapLoaderInfoBlockLenght()
		{
			int sum = 4 + GetCStringLength(m_fileHeader.guid) + GetCStringLength(m_fileHeader.productName) +
			   GetCStringLength(m_fileHeader.productDescription) + 2 + GetCStringLength(m_fileHeader.detailLevel) + 4;
			for (int i = 0; i<m_fileHeader.detailLevels; i++) {
				sum += GetCStringLength(m_levels[i].name) + GetCStringLength(m_levels[i].description) + GetCStringLength(m_levels[i].copyright) + 4;
			}
			return sum + 128;
		}

		void WriteTileDescriptionTables()
		{
			BinaryWriter bw = new BinaryWriter(jnxStream);
			for (int l = 0; l<m_fileHeader.detailLevels; l++) {
				// Each level's table goes to the offset fixed in the level table; each tile takes
				// 28 bytes: four 32-bit bounds, 16-bit width and height, and 32-bit size and
				// offset.
				jnxStream.Seek(m_levels[l].tileDescriptionTablesOffset, SeekOrigin.Begin);
				for (int t = 0; t<m_fileHeader.levelTilesCount[l]; t++) {
					stTileImage tile = m_levels[l].tiles[t];
					for (int i = 0; i<4; i++) {
						bw.Write(tile.boundBox.all[i]);
					}
					bw.Write((Int16)tile.width);
					bw.Write((Int16)tile.height);
					bw.Write(tile.byteSize);
					bw.Write(tile.byteOffset);
				}
			}
		}

		/// <summary>
		/// Returns UTF-8 bytes plus a zero terminator; its length always equals GetCStringLength,
		/// which the offset arithmetic relies on.
		/// </summary>
		private byte[] GetCString(string textUtf8)
		{
			System.Text.UTF8Encoding enc = new System.Text.UTF8Encoding();
			byte[] b = enc.GetBytes(textUtf8);
			Array.Resize<byte>(ref b, b.Length + 1);
			b[b.Length - 1] = 0;
			return b;
		}

		private int GetCStringLength(string textUtf8)
		{
			System.Text.UTF8Encoding enc = new System.Text.UTF8Encoding();
			return enc.GetByteCount(textUtf8) + 1;
		}

		#region Public methods

		/// <summary>
		/// Creates or truncates the file and sets the defaults: version 3, device 0 and a fresh
		/// GUID string; returns false instead of throwing if the file cannot be created.
		/// </summary>
		public bool Open(string filename)
		{
			try {
				jnxStream = new System.IO.FileStream(filename, FileMode.Create, FileAccess.Write);
				m_fileHeader = new stFileHeader();
				m_fileHeader.formatVersion = 3;
				m_fileHeader.deviceID = 0;
				m_fileHeader.guid = System.Guid.NewGuid().ToString(); ;
				return true;
			} catch {
				return false;
			}
		}

		public void WriteHeaderTables()
		{
			WriteFileHeader();
			WriteLevelDescriptionTable();
			WriteMapLoaderInfoBlock();
			//skip the offsets (TileDescriptionTables)
			int sz = 0;
			for (int i = 0; i<m_fileHeader.detailLevels; i++) {
				sz += 28 * m_fileHeader.levelTilesCount[i];
			}
			// Close writes the tile tables later, so here the stream only moves past their space;
			// the first tile's data starts right after it.
			jnxStream.Seek(sz, SeekOrigin.Current);
		}

		public void Close()
		{
			bool needHeaderUpdate = false;
			//update level tiles count
			for (int i = 0; i<m_fileHeader.detailLevels; i++) {
				// A different count shifts the table offsets, so the header tables are rewritten
				// from position 0 with the actual counts before the tile tables are placed.
				if (m_fileHeader.levelTilesCount[i] != m_tileIdx[i]) {
					m_fileHeader.levelTilesCount[i] = m_tileIdx[i];
					needHeaderUpdate = true;
				}
			}
			if (needHeaderUpdate) {
				jnxStream.Seek(0, SeekOrigin.Begin);
				WriteHeaderTables();
			}
			WriteTileDescriptionTables();

			//add EOF mark
			jnxStream.Seek(0, System.IO.SeekOrigin.End);
			System.IO.BinaryWriter bw = new BinaryWriter(jnxStream);
			bw.Write(new byte[] { 0x42, 0x69, 0x72, 0x64, 0x73, 0x45, 0x79, 0x65 });
			jnxStream.Close();
		}

		/// <summary>
		/// Must run before the level setters and WriteTile, which index the arrays allocated here;
		/// calling it again discards the level data already set.
		/// </summary>
		public void SetParameters(int detailLevels, stBoundBoxDouble areaBoundingBox)
		{
			m_fileHeader.detailLevels = detailLevels;
			m_fileHeader.boundBox = BoundBoxInt32(areaBoundingBox);
			m_levels = new stLevel[detailLevels];
			m_fileHeader.levelTilesCount = new int[detailLevels];
			m_tileIdx = new int[detailLevels];
			for (int i = 0; i<detailLevels; i++) {
				m_tileIdx[i] = 0;
			}
		}

		public void SetNames(int productId, string productName, string productDescription, string detailLevel, string copyright)
		{
			m_fileHeader.productId = productId;
			m_fileHeader.copyright = copyright;
			m_fileHeader.productName = productName;
			m_fileHeader.productDescription = productDescription;
			m_fileHeader.detailLevel = detailLevel;
		}

		public void SetLevelNames(int detailLevel, string name, string description, string copyright)
		{
			m_levels[detailLevel].copyright = copyright;
			m_levels[detailLevel].name = name;
			m_levels[detailLevel].description = description;
		}

		public void SetDetailLevel(int detailLevel, int tilesCount, float pixelResolution)
		{
			m_fileHeader.levelTilesCount[detailLevel] = tilesCount;
			m_levels[detailLevel].tiles = new stTileImage[tilesCount];
			// The resolution is stored times 1000, truncated to an unsigned integer: 2.5 becomes
			// 2500.
			m_levels[detailLevel].scaleValue = (uint)(pixelResolution * 1000);
		}

		/// <summary>
		/// Returns null when no installed encoder has the given MIME type.
		/// </summary>
		private static System.Drawing.Imaging.ImageCodecInfo GetEncoderInfo(string mimeType)
		{
			System.Drawing.Imaging.ImageCodecInfo[] encoders;
			encoders = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders();
			foreach (System.Drawing.Imaging.ImageCodecInfo info in encoders) {
				if (info.MimeType == mimeType)
					return info;
			}
			return null;
		}

		public void WriteTile(int detailLevel, Image tileBitmap, stBoundBoxDouble latLonBoundBox)
		{
			// A level accepts at most 50000 tiles.
			if (m_tileIdx[detailLevel]>=50000) throw new TilesCountExceeded();
			System.Drawing.Imaging.ImageCodecInfo codec = GetEncoderInfo("image/jpeg");
			System.Drawing.Imaging.EncoderParameters ep = new System.Drawing.Imaging.EncoderParameters(1);
			// The tile is JPEG-encoded at quality 60.
			ep.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 60L);

			System.IO.MemoryStream mems = new System.IO.MemoryStream();
			tileBitmap.Save(mems, codec, ep);
			mems.Position = 0;
			byte[] b = mems.ToArray();
			mems.Close();
			m_levels[detailLevel].tiles[m_tileIdx[detailLevel]].width = tileBitmap.Width;
			m_levels[detailLevel].tiles[m_tileIdx[detailLevel]].height = tileBitmap.Height;
			// The tile's data starts at the current position, which is after the tile-table gap or
			// after the previous tile.
			m_levels[detailLevel].tiles[m_tileIdx[detailLevel]].byteOffset = (UInt32)jnxStream.Position;
			// The first two bytes of the encoding are not stored, and byteSize counts only the
			// stored bytes; the reader restores the two bytes before decoding.
			m_levels[detailLevel].tiles[m_tileIdx[detailLevel]].byteSize = b.Length - 2;
			m_levels[detailLevel].tiles[m_tileIdx[detailLevel]].boundBox = BoundBoxInt32(latLonBoundBox);

			BinaryWriter bw = new BinaryWriter(jnxStream);
			bw.Write(b, 2, b.Length - 2);

			m_tileIdx[detailLevel]++;
		}

		private stBoundBoxInt32 BoundBoxInt32(stBoundBoxDouble boundBox)
		{
			// Degrees are converted in left, top, right, bottom order with the same routine the
			// reader reverses.
			stBoundBoxInt32 res = new stBoundBoxInt32(
				stBoundBoxInt32.Double_Int32(boundBox.longitudeLeft),
				stBoundBoxInt32.Double_Int32(boundBox.latitudeTop),
				stBoundBoxInt32.Double_Int32(boundBox.longitudeRight),
				stBoundBoxInt32.Double_Int32(boundBox.latitudeBottom)
				);
			return res;
		}
		#endregion
	}

}
