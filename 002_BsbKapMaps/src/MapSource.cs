/*
 * Opens a BSB/KAP chart: the ASCII header gives the image size, name, reference points,
 * resolution, datum, projection and a 128-entry palette, and the last four bytes of the file point
 * to a table of row offsets. GetTileBitmap only queues a request. A thread-pool loop started by
 * ReadChart takes requests oldest first under lock(this). It decodes the 256-row band holding each
 * tile from run-length rows into a 24bpp bitmap, keeps recent bands, crops the tile and passes it
 * to the request's callback. Finish stops that loop, closes the file and disposes the bands;
 * ReadChart also calls it on failure.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using TerraIncognita;

namespace BsbKapMaps
{
    public class MapSource : IMapFileSourcePlugin
    {
        /// <summary>
        /// Edge of every square tile and height of each decoded band; the tile counts and TileSize
        /// both derive from it.
        /// </summary>
        const int cTileSize = 256;
        string m_MapName = null;
        System.Drawing.Size m_bitmapSize;
        float m_resolution;
        string m_mapProjection;
        string m_mapDatum;
        string m_projectionParameters;
        /// <summary>
        /// Null until a REF/ line is read, and ReferencePoints then returns null.
        /// </summary>
        List<stReferencePoint> m_referencePoints = null;
        /// <summary>
        /// File offset of each image row, indexed from 0, read from the table whose start the last
        /// four bytes of the file give.
        /// </summary>
        uint[] m_rowIndex = null;
        /// <summary>
        /// Open for as long as a chart is shown; GetTileBitmap throws while it is null, and Finish
        /// closes it.
        /// </summary>
        FileStream m_fileStream = null;
        /// <summary>
        /// Pending requests, appended by GetTileBitmap and taken from index 0 by BackgroundLoop;
        /// null rather than empty when nothing waits, which is what makes the loop sleep.
        /// </summary>
        List<stTileDownload> m_downloadStack = null;

        /// <summary>
        /// Indexed by the 7-bit pixel value as red, green, blue; entries no RGB/ line names keep
        /// their earlier value.
        /// </summary>
        byte[,] palette = new byte[128, 3];

        /// <summary>
        /// Keeps BackgroundLoop running; set just before the loop is queued and cleared by Finish.
        /// </summary>
        bool m_backgroundRunning = false;
        private struct stTileDownload
        {
            internal int X, Y;
            internal int level;
            internal delegateTileDownloaded callback;
        }

        public string Name { get { return "BSB.KAP map"; } }
        public string Description { get { return "BSB.KAP map files source"; } }
        public string Group { get { return "Local filesystem"; } }
        public string Copyright { get { return null; } }
        public string[] IsLayerOnMaps { get { return null; } }
        public int MenuOrder { get { return 100; } }
        public string FileFilter { get { return "bsb.kap map files (*.kap)|*.kap"; } }
        public string FilenameFullPath { get; private set; }

        public bool IsMyFile(string filename)
        {
            // The comparison ignores case through ToLower, so "Chart.KAP" matches.
            return Path.GetExtension(filename).ToLower() == ".kap";
        }

        public bool Start()
        {
            string path;
            using (OpenFileDialog f = new OpenFileDialog())
            {
                f.DefaultExt = "*.kap";
                f.AddExtension = true;
                f.CheckPathExists = true;
                f.CheckFileExists = true;
                f.Filter = "All files (*.*)|*.*|bsb.kap map files (*.kap)|*.kap";
                f.FilterIndex = 2;
                // A cancelled dialog returns false and leaves the current chart as it is.
                if (f.ShowDialog() != DialogResult.OK)
                    return false;
                path = f.FileName;
            }
            return StartWithFile(path);
        }

        public bool StartWithFile(string path)
        {
            FilenameFullPath = path;
            // The handle is kept so the same status text can be cleared in the finally block.
            int status = FormMainUI.StatusText("Loading map " + Path.GetFileName(path));
            FormMainUI.WaitState = true;
            // Lets the status text and wait state show before the blocking read.
            Application.DoEvents();
            // Every way out, a refused file too, ends the status text and the wait state.
            try
            {
                return ReadChart(path);
            }
            finally
            {
                FormMainUI.StatusText(status, null);
                FormMainUI.WaitState = false;
            }
        }

        bool ReadChart(string path)
        {
            m_rowIndex = null;
            // A chart opened before leaves neither its calibration nor its decoded rows.
            m_referencePoints = null;
            lock (this)
                m_bitmapBlocks.Clear();
            using (var reader = new StreamReader(path, System.Text.Encoding.ASCII))
            {
                var lines = new List<string>();
                while (!reader.EndOfStream)
                {
                    // Peek stops at the 0x1A byte without consuming it, so the two Read calls
                    // below get that byte and the one after it.
                    if (reader.Peek() == 0x1A)    // ctrl-z
                        break;
                    lines.Add(reader.ReadLine());
                }
                // read the 2-byte integer that follows the text part
                int size = (reader.Read() | (reader.Read() << 8));
                reader.Close();

                // Passes only when 0x1A is followed by 0x00: bytes 1A 00 give 0x1A; 1A 01 give
                // 0x11A; a header that ran to end of file gives -1.
                if (size != 0x1A)
                    return false;

                string key = string.Empty;
                // the kap file is a text file
                foreach (string l in lines)
                {
                    string line = l;
                    // Four leading spaces mark a continuation of the previous tag, e.g. "
                    // 2,10,20,..." after a REF/ line becomes "REF/2,10,20,...".
                    if (line.StartsWith("    "))
                    {
                        line = key + line.Substring(4);
                    }
                    else
                    {
                        // A line shorter than a tag, an empty one too, is its own key.
                        key = line.Length < 4 ? line : line.Substring(0, 4);
                    }

                    int i;
                    // Text from '!' on is dropped, and only then is the rest trimmed.
                    if (line.IndexOf('!') >= 0)
                        line = line.Substring(0, line.IndexOf('!')).Trim();
                    // Fields are found anywhere in the line and cut at the next comma, e.g.
                    // "RA=1000,800" gives 1000 by 800. A malformed number throws out of
                    // StartWithFile, whose finally still clears the wait state.
                    if (line.StartsWith("BSB/"))
                    {
                        i = line.IndexOf("RA=");
                        if (i >= 0)
                        {
                            string[] v = line.Substring(i + 3).Split(',');
                            m_bitmapSize = new System.Drawing.Size(int.Parse(v[0]), int.Parse(v[1]));
                        }

                        i = line.IndexOf("NA=");
                        if (i >= 0)
                        {
                            string[] v = line.Substring(i + 3).Split(',');
                            m_MapName = v[0];
                        }
                        i = line.IndexOf("NU=");
                        if (i >= 0)
                        {
                            string[] v = line.Substring(i + 3).Split(',');
                            // "NA=Harbor,NU=12" yields the name "Harbor / 12"; an empty NU= adds
                            // nothing.
                            if (!string.IsNullOrEmpty(v[0]))
                                m_MapName += " / " + v[0];
                        }
                    }

                    // Fields after the tag are index, pixel x, pixel y, latitude, longitude; the
                    // index is ignored and points keep file order. Coordinates need '.' as decimal
                    // separator.
                    if (line.StartsWith("REF/"))
                    {
                        string[] v = line.Substring(4).Split(',');
                        if (m_referencePoints == null)
                            m_referencePoints = new List<stReferencePoint>();
                        stReferencePoint p = new stReferencePoint();
                        p.x = int.Parse(v[1]);
                        p.y = int.Parse(v[2]);
                        p.latitude = float.Parse(v[3], CultureInfo.InvariantCulture);
                        p.longitude = float.Parse(v[4], CultureInfo.InvariantCulture);
                        m_referencePoints.Add(p);
                    }

                    // DX= becomes the resolution of the single level; GD= and PR= are kept as
                    // text.
                    if (line.StartsWith("KNP/"))
                    {
                        i = line.IndexOf("DX=");
                        if (i >= 0)
                        {
                            string[] v = line.Substring(i + 3).Split(',');
                            m_resolution = float.Parse(v[0], CultureInfo.InvariantCulture);
                        }
                        i = line.IndexOf("GD=");
                        if (i >= 0)
                        {
                            string[] v = line.Substring(i + 3).Split(',');
                            m_mapDatum = v[0];
                        }
                        i = line.IndexOf("PR=");
                        if (i >= 0)
                        {
                            string[] v = line.Substring(i + 3).Split(',');
                            m_mapProjection = v[0];
                        }
                    }

                    // Indexes outside 0..127 are skipped; the casts keep the low 8 bits, so a
                    // value of 256 becomes 0.
                    if (line.StartsWith("RGB/"))
                    {
                        string[] v = line.Substring(4).Split(',');
                        int index = int.Parse(v[0]);
                        if (index < 0 || index >= palette.GetLength(0))
                            continue;
                        palette[index, 0] = (byte)int.Parse(v[1]);
                        palette[index, 1] = (byte)int.Parse(v[2]);
                        palette[index, 2] = (byte)int.Parse(v[3]);
                    }
                }

                // Without an RA= line the size stays empty and the chart is refused before any
                // binary data is read.
                if (m_bitmapSize.IsEmpty)
                    return false;
                if (m_bitmapSize.Width <= 0 || m_bitmapSize.Height <= 0)
                    return false;
                // one block of tile rows is decoded into a single 24bpp buffer
                if ((long)m_bitmapSize.Width * cTileSize * 3 > int.MaxValue)
                    return false;

                m_projectionParameters = null;
                // A raw second stream reaches the binary part; it stays open in m_fileStream for
                // decoding tiles.
                m_fileStream = new FileStream(path, FileMode.Open, FileAccess.Read);
                try
                {
                    //skip the text part
                    while (m_fileStream.ReadByte() != 0x1A) ;
                    m_fileStream.ReadByte();    // skip next 2 bytes (as per standard)
                    m_fileStream.ReadByte();

                    // read the file index
                    m_fileStream.Seek(-4, SeekOrigin.End);
                    uint indexOffset = ReadIndexNumber(m_fileStream);
                    // The table needs four bytes per row, e.g. 3,200 bytes for height 800; long
                    // arithmetic keeps the sum from overflowing.
                    if ((long)indexOffset + 4L * m_bitmapSize.Height > m_fileStream.Length)
                    {
                        Finish();
                        return false;
                    }
                    m_fileStream.Seek(indexOffset, SeekOrigin.Begin);
                    m_rowIndex = new uint[m_bitmapSize.Height];
                    // Entries are not checked here; GetTileBitmapBackground checks the row number
                    // stored at each offset.
                    for (int r = 0; r < m_bitmapSize.Height; r++)
                        m_rowIndex[r] = ReadIndexNumber(m_fileStream);

                    // Set before queueing so the loop does not exit on its first test.
                    m_backgroundRunning = true;
                    ThreadPool.QueueUserWorkItem(BackgroundLoop);

                    return true;
                }
                catch
                {
                    // Any I/O error after the open closes the stream and the chart is refused.
                    Finish();
                    return false;
                }
            }
        }

        /// <summary>
        /// A byte with the high bit clear is one pixel of that value, and 0 ends the row with true;
        /// with the high bit set, the low 7 bits are a color repeated count+1 times, the count
        /// following as a ReadRLEnumber number. E.g. 05 83 02 00 gives pixels 5,3,3,3. End of file
        /// or a run past the row end returns false; unwritten pixels stay 0.
        /// </summary>
        bool ReadRLErow(FileStream fs, byte[] row)
        {
            int rowIndex = 0;
            while (rowIndex <= row.Length)
            {
                int b = fs.ReadByte();
                if (b == -1)
                    return false;
                if (b == 0)
                    return true;
                if (rowIndex >= row.Length)
                    return false;
                if ((b & 0x80) == 0)
                    row[rowIndex++] = (byte)(b & 0x7F);
                else
                {
                    int c = ReadRLEnumber(fs);
                    if (c == -1)
                        return false;
                    // The run writes rowIndex..rowIndex+c: with width 10 and rowIndex 7, c=2 fills
                    // 7,8,9, c=3 is refused.
                    if (rowIndex + c >= row.Length)
                        return false;
                    while (c >= 0)
                    {
                        row[rowIndex++] = (byte)(b & 0x7F);
                        c--;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Big-endian base 128: each byte adds its low 7 bits and a set high bit means another byte
        /// follows, e.g. 81 05 gives (1&lt;&lt;7)|5 = 133. Returns -1 at end of file.
        /// </summary>
        int ReadRLEnumber(FileStream fs)
        {
            int result = 0;
            int b;
            do
            {
                b = fs.ReadByte();
                if (b == -1)
                    return -1;
                result = (result << 7) | (b & 0x7F);
            }
            while ((b & 0x80) != 0);
            return result;
        }

        /// <summary>
        /// Big-endian, e.g. 00 00 12 34 gives 0x1234; fewer than four bytes give 0.
        /// </summary>
        uint ReadIndexNumber(FileStream fs)
        {
            byte[] b = new byte[4];
            if (fs.Read(b, 0, 4) != 4)
                return 0;
            return (((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | (uint)b[3]);
        }

        public void Finish()
        {
            // Under the lock the background loop holds while it decodes, so no tile is being
            // read from the file when it closes; the tiles still queued and the decoded rows go
            // with it.
            lock (this)
            {
                if (m_fileStream != null)
                {
                    m_fileStream.Close();
                    m_fileStream = null;
                }
                // With the size empty, GetProjectionTilesCount reports 0 by 0 tiles.
                m_bitmapSize = System.Drawing.Size.Empty;

                m_backgroundRunning = false;
                m_downloadStack = null;
                foreach (var block in m_bitmapBlocks)
                    block.Value.Dispose();
                m_bitmapBlocks.Clear();
            }
        }

        // IMapSource member functions and properties
        public string MapProjection { get { return m_mapProjection; } }
        public string MapDatum { get { return m_mapDatum; } }
        public string ProjectionParameters { get { return m_projectionParameters; } }
        /// <summary>
        /// Each call returns a new array copy of the list.
        /// </summary>
        public stReferencePoint[] ReferencePoints
        {
            get
            {
                if (m_referencePoints == null)
                    return null;
                stReferencePoint[] result = m_referencePoints.ToArray();
                return result;
            }
        }

        /// <summary>
        /// One level only, named from NA= and NU=.
        /// </summary>
        public string[] LevelNames { get { return new string[] { m_MapName }; } }
        public float[] LevelResolutions { get { return new float[] { m_resolution }; } }
        /// <summary>
        /// Level 0 is the only level; assignments are ignored.
        /// </summary>
        public int CurrentLevel { get { return 0; } set { } }
        public TerraIncognita.Size TileSize { get { return new TerraIncognita.Size(cTileSize, cTileSize); } }

        public void GetProjectionTilesCount(out int width, out int height, out bool fullGlobe)
        {
            // Ceiling division: width 1000 gives (1000+255)/256 = 4 tiles, the last covering 232
            // pixels.
            width = (m_bitmapSize.Width + cTileSize - 1) / cTileSize;
            height = (m_bitmapSize.Height + cTileSize - 1) / cTileSize;
            fullGlobe = false;
        }

        public void GetTilesCropFrame(out int left, out int top, out int right, out int bottom)
        {
            // No cropping: all four edges are zero.
            left = 0;
            top = 0;
            right = 0;
            bottom = 0;
        }

        /// <summary>
        /// Decoded bands keyed by tile row Y, most recently used first; read and changed only under
        /// lock(this).
        /// </summary>
        List<KeyValuePair<int, Bitmap>> m_bitmapBlocks = new List<KeyValuePair<int, Bitmap>>();
        /// <summary>
        /// Always returns null or throws: the tile comes later through the callback on the pool
        /// thread. A request equal in x, y and level to one still queued is dropped, so only the
        /// first callback runs. The null check runs outside the lock.
        /// </summary>
        public Bitmap GetTileBitmap(int x, int y, int level, delegateTileDownloaded callback)
        {
            if (m_fileStream == null)
                throw new NullReferenceException();

            lock (this)
            {
                if (m_downloadStack != null)
                {
                    // find if tile is already requested
                    foreach (stTileDownload tile in m_downloadStack)
                        if (tile.X == x && tile.Y == y && tile.level == level)
                            return null;
                }

                // queue this tile
                if (m_downloadStack == null)
                    m_downloadStack = new List<stTileDownload>();

                stTileDownload item = new stTileDownload();
                item.X = x;
                item.Y = y;
                item.level = level;
                item.callback = callback;
                m_downloadStack.Add(item);
            }
            return null;
        }

        public string CacheFolder
        {
            get { return null; }
        }

        public bool SolveWebException(WebException wex)
        {
            return false;
        }

        int m_maxCachedRowBlocks;

        void BackgroundLoop(object state)
        {
            const int c_cacheSize = 300 << 20;
            // 300 MiB / 4 divided by one band's pixels, e.g. width 10,000 gives 78,643,200 /
            // 2,560,000 = 30 bands.
            m_maxCachedRowBlocks = (c_cacheSize/4) / (m_bitmapSize.Width * cTileSize);
            while (m_backgroundRunning)
            {
                // Sleeps outside the lock so GetTileBitmap can queue meanwhile; a whole decode
                // then runs inside the lock, one request per hold, blocking GetTileBitmap and
                // Finish until it ends.
                if (m_downloadStack == null)
                    Thread.Sleep(100);

                lock (this)
                {
                    if (m_downloadStack != null)
                    {
                        stTileDownload item = m_downloadStack[0];
                        GetTileBitmapBackground(item);
                        m_downloadStack.RemoveAt(0);
                        if (m_downloadStack.Count == 0)
                            m_downloadStack = null;
                    }
                }
            }
        }

        /// <summary>
        /// Requests without a callback are skipped. A cached band is taken out of the list;
        /// otherwise the last, least recently used, band is dropped when the cache is full and a
        /// new band is decoded. The band goes back to the front and the 256x256 crop at column X is
        /// handed to the callback, which runs on the pool thread while lock(this) is held.
        /// </summary>
        private void GetTileBitmapBackground(stTileDownload item)
        {
            if (item.callback == null)
                return;

            Bitmap bitmap = null;

            // find row that contains this tile in the ram cache
            foreach (var t in m_bitmapBlocks)
                if (t.Key == item.Y)
                {
                    bitmap = t.Value;
                    m_bitmapBlocks.Remove(t);
                    break;
                }

            // otherwise, read the RLE image from disk
            if (bitmap == null)
            {
                if (m_bitmapBlocks.Count >= m_maxCachedRowBlocks)
                {
                    Bitmap b = m_bitmapBlocks[m_bitmapBlocks.Count - 1].Value;
                    if (b != null)
                        b.Dispose();
                    m_bitmapBlocks.RemoveAt(m_bitmapBlocks.Count - 1);
                    GC.Collect();
                }
                bitmap = new Bitmap(m_bitmapSize.Width, cTileSize, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                System.Drawing.Imaging.BitmapData bitmapData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                    System.Drawing.Imaging.ImageLockMode.WriteOnly, bitmap.PixelFormat);

                byte[] data = new byte[bitmap.Width * bitmap.Height * 3];

                byte[] row;
                for (int r = 0; r < bitmap.Height; r++)
                {
                    int dataIndex = r * bitmap.Width * 3;
                    // Band 2, row 10 is image row 2*256+10 = 522; rows past the image end stop
                    // decoding and the rest of the band stays black.
                    int bitmapVerticalIndex = item.Y * cTileSize + r;
                    if (bitmapVerticalIndex >= m_rowIndex.Length)
                        break;
                    m_fileStream.Seek(m_rowIndex[bitmapVerticalIndex], SeekOrigin.Begin);
                    // Each stored row starts with its 1-based row number, so row 522 must read
                    // 523; a mismatch or end of file stops the band there.
                    int l = ReadRLEnumber(m_fileStream);
                    if (l == -1 || bitmapVerticalIndex != l - 1)
                        break;
                    row = new byte[m_bitmapSize.Width];
                    if (!ReadRLErow(m_fileStream, row))
                        break;
                    if (row != null)
                        for (int w = 0; w < bitmap.Width; w++)
                        {
                            int pixel = row[w];
                            // The palette holds red, green, blue, while a 24bpp GDI+ pixel is laid
                            // out blue, green, red in memory, hence the reversed order; pixel
                            // values are at most 127, so they stay within the palette.
                            data[dataIndex] = palette[pixel, 2];
                            data[dataIndex + 1] = palette[pixel, 1];
                            data[dataIndex + 2] = palette[pixel, 0];
                            dataIndex += 3;
                        }
                }
                Marshal.Copy(data, 0, bitmapData.Scan0, data.Length);
                bitmap.UnlockBits(bitmapData);
            }

            // create the target bitmap and copy pixels from the tile position in the source bitmap
            Bitmap tiledBitmap = new Bitmap(cTileSize, cTileSize, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            var trg = new RectangleF(0, 0, 256, 256);
            // The tile's column in the band starts at X*256; every band starts at the tile's top
            // row, so the source y is 0.
            var source = new RectangleF(item.X * cTileSize, 0, 256, 256);

            // cache the 256px height block for future use
            if (bitmap != null)
            {
                // Put at the front as the most recent band, whether it was just decoded or taken
                // from the cache.
                m_bitmapBlocks.Insert(0, new KeyValuePair<int, Bitmap>(item.Y, bitmap));
                using (Graphics gr = Graphics.FromImage(tiledBitmap))
                    gr.DrawImage(bitmap, trg, source, GraphicsUnit.Pixel);
            }
            else
            {
                tiledBitmap.Dispose();
                tiledBitmap = null;
            }

            // notify the downloaded tile to the main program
            item.callback(item.X, item.Y, item.level, tiledBitmap);
        }
    }
}
