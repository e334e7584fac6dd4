using System;
using System.Collections.Generic;
using TerraIncognita;
using System.Windows.Forms;
using System.Drawing;
using System.Net;
using System.IO;
using Size = TerraIncognita.Size;

namespace JnxMaps
{
	public class MapSource : MyPluginSettings, IMapFileSourcePlugin
	{
		/// <summary>
		/// Grid for one level, built from the distinct tile origins so that columns and rows can
		/// have different sizes.
		/// </summary>
		struct stGrid
		{
			public int[] columnWidth;
			public int[] rowHeight;
			public int[,] index;	//[x, y], -1 if empty
		};

		JnxFileReader m_jnxFile;
		stGrid[] m_grids;
		string[] m_levelCopyright;
		int m_zoomLevel;
		/// <summary>
		/// Per level, the tile width and height that occur most often, used as the grid's nominal
		/// tile size.
		/// </summary>
		Size[] m_TileSize;

		#region IMapSourcePlugin Members

		public string Name
		{
			get { return "Garmin JNX map"; }
		}

		public string Description
		{
			get { return "Garmin JNX map files source"; }
		}

		public string Group
		{
			get { return "Local filesystem"; }
		}

		public string Copyright
		{
			get 
			{
				if (m_levelCopyright == null) return null;
				// Guards against a level number beyond the array that LevelNames filled.
				if (m_levelCopyright.Length < (m_zoomLevel + 1)) return null;
				return m_levelCopyright[m_zoomLevel];
			}
		}

		public string[] IsLayerOnMaps
		{
			get { return null; }
		}

		public int MenuOrder
		{
			get { return 100; }
		}

		public string FileFilter
		{
			get { return "Garmin JNX files (*.jnx)|*.jnx"; }
		}

		public string FilenameFullPath { get; private set; }

		public bool IsMyFile(string filename)
		{
			return Path.GetExtension(filename).ToLower() == ".jnx";
		}

		public bool Start()
		{
			string filename;
			using (OpenFileDialog fd = new OpenFileDialog())
			{
				fd.DefaultExt = "*.jnx";
				fd.AddExtension = true;
				fd.CheckPathExists = true;
				fd.CheckFileExists = true;
				fd.Filter = "All files (*.*)|*.*|Garmin JNX files (*.jnx)|*.jnx";
				fd.FilterIndex = 2;
				if (fd.ShowDialog() != DialogResult.OK) return false;
				filename = fd.FileName;
			}
			return StartWithFile(filename);
		}

		public bool StartWithFile(string filename)
		{
			FilenameFullPath = filename;
			// The returned token is passed back in the finally block to clear this same status
			// message.
			int ms = FormMainUI.StatusText("Loading map " + Path.GetFileName(filename));
			FormMainUI.WaitState = true;
			// Lets the status text and wait state repaint before the load blocks the UI thread.
			Application.DoEvents();
			try
			{
				m_jnxFile = new JnxFileReader();
				m_jnxFile.Open(filename);

				m_grids = new stGrid[m_jnxFile.GetLevelResolutions().Length];
				m_TileSize = new Size[m_jnxFile.GetLevelResolutions().Length];
				for (int u = 0; u < m_jnxFile.GetLevelResolutions().Length; u++)
				{
					Rectangle[] rects = m_jnxFile.GetTilesGrid(u);
					List<int> width = new List<int>();
					List<int> height = new List<int>();
					// Counts how many tiles have each width and height; the sorted order matters
					// for breaking ties further down.
					SortedDictionary<int, int> tw = new SortedDictionary<int,int>();
					SortedDictionary<int, int> th = new SortedDictionary<int, int>();
					int bw = 0, bh = 0;

					for (int i = 0; i < rects.Length; i++)
					{
						int x = rects[i].X;
						int y = rects[i].Y;
						int w = rects[i].Width;
						int h = rects[i].Height;

						if (tw.ContainsKey(w)) tw[w] = tw[w] + 1;
						else tw.Add(w, 1);

						if (th.ContainsKey(h)) th[h] = th[h] + 1;
						else th.Add(h, 1);

						// Each distinct left edge starts a column, and bw keeps the farthest right
						// edge so the last column gets a width.
						if (!width.Contains(x)) width.Add(x);
						if (bw < (x + w)) bw = x + w;
						if (!height.Contains(y)) height.Add(y);
						if (bh < (y + h)) bh = y + h;
					}

					width.Sort();
					height.Sort();

					m_grids[u].columnWidth = new int[width.Count];
					// Example: origins 0, 200 and 456 with a right edge of 712 give column widths
					// 200, 256 and 256.
					for (int i = 0; i < width.Count - 1; i++) m_grids[u].columnWidth[i] = width[i + 1] - width[i];
					if (width.Count > 0) m_grids[u].columnWidth[width.Count - 1] = bw - width[width.Count - 1];
					m_grids[u].rowHeight = new int[height.Count];
					for (int i = 0; i < height.Count - 1; i++) m_grids[u].rowHeight[i] = height[i + 1] - height[i];
					if (height.Count > 0) m_grids[u].rowHeight[height.Count - 1] = bh - height[height.Count - 1];

					m_grids[u].index = new int[width.Count, height.Count];
					for (int i = 0; i < width.Count; i++)
					{
						for (int j = 0; j < height.Count; j++)
						{
							m_grids[u].index[i, j] = -1;
						}
					}
					for (int i = 0; i < rects.Length; i++)
					{
						int x = 0;
						// Every tile's X is in the list, so the scan stops at that column's
						// position; a tile sharing an origin with an earlier one replaces it in
						// the cell.
						for (; width[x] < rects[i].X; x++);
						int y = 0;
						for (; height[y] < rects[i].Y; y++);
						m_grids[u].index[x, y] = i;
					}

					int max = 0;
					bw = 0;
					foreach (KeyValuePair<int, int> p in tw)
					{
						// Because of >= and the ascending keys, a tie goes to the larger size, so
						// 200 and 256 each seen twice give 256.
						if (p.Value >= max)
						{
							bw = p.Key;
							max = p.Value;
						}
					}
					max = 0;
					bh = 0;
					foreach (KeyValuePair<int, int> p in th)
					{
						if (p.Value >= max)
						{
							bh = p.Key;
							max = p.Value;
						}
					}

					m_TileSize[u] = new Size(bw, bh);
				}
			}
			catch
			{
				// A file that cannot be read is closed again.
				Finish();
				return false;
			}
			finally
			{
				FormMainUI.StatusText(ms, null);
				FormMainUI.WaitState = false;
			}

			return true;
		}

		public void Finish()
		{
			m_jnxFile.Close();
			m_jnxFile = null;
		}

		public string MapProjection
		{
			get { return "Mercator"; }
		}

		public string MapDatum
		{
			get { return "WGS84"; }
		}

		public string ProjectionParameters
		{
			get { return null; }
		}

		public stReferencePoint[] ReferencePoints
		{
			get 
			{
				// A level with no tiles keeps a zero tile size, and then no reference points are
				// given.
				if ((m_TileSize[m_zoomLevel].Width == 0) ||
					(m_TileSize[m_zoomLevel].Height == 0)) return null;
				Rectangle size;
				stBoundBoxDouble bounds_d = m_jnxFile.GetBoundBox(m_zoomLevel, out size);
				stReferencePoint[] points = new stReferencePoint[2];
				points[0].longitude = bounds_d.Left;
				points[0].latitude = bounds_d.Top;
				// The first column can be narrower than the nominal size, and GetTileBitmap
				// right-aligns it, so the map edge moves by the difference: a nominal width of 256
				// and a first column of 200 give x = 56.
				points[0].x = m_TileSize[m_zoomLevel].Width - m_grids[m_zoomLevel].columnWidth[0];
				points[0].y = m_TileSize[m_zoomLevel].Height - m_grids[m_zoomLevel].rowHeight[0];
				// With only one column the tile is centred instead, as in GetTileBitmap, so the
				// offset is halved.
				if (m_grids[m_zoomLevel].columnWidth.Length == 1) points[0].x /= 2;
				if (m_grids[m_zoomLevel].rowHeight.Length == 1) points[0].y /= 2;
				points[1].longitude = bounds_d.Right;
				points[1].latitude = bounds_d.Bottom;
				// The second point lies the level's pixel size beyond the first, on the opposite
				// corner of the box.
				points[1].x = size.Width + points[0].x;
				points[1].y = size.Height + points[0].y;
				return points;
			}
		}

		public void GetProjectionTilesCount(out int width, out int height, out bool fullGlobe)
		{
			if (m_jnxFile == null) width = height = 0;
			else
			{
				width = m_grids[m_zoomLevel].columnWidth.Length;
				height = m_grids[m_zoomLevel].rowHeight.Length;
			}
			fullGlobe = false;
		}

		public string[] LevelNames
		{
			get
			{
				if (m_jnxFile == null) return new string[] { "" };
				double[] resolutions = m_jnxFile.GetLevelResolutions();
				string[] n = new string[resolutions.Length];
				m_levelCopyright = new string[resolutions.Length];
				for (int i = 0; i < resolutions.Length; i++)
				{
					string[] strings = m_jnxFile.GetLevelNames(i);
					n[i] = strings[0];
					m_levelCopyright[i] = strings[2];
				}
				return n;
			}
		}

		public float[] LevelResolutions
		{
			get 
			{
				if (m_jnxFile == null) return new float[] { 0 };
				double[] resolutions = m_jnxFile.GetLevelResolutions();
				float[] n = new float[resolutions.Length];
				for (int i = 0; i < resolutions.Length; i++) n[i] = (float)resolutions[i];
				return n;
			}
		}

		public int CurrentLevel
		{
			get
			{
				return m_zoomLevel;
			}
			set
			{
				m_zoomLevel = value;
			}
		}

		public Size TileSize
		{
			get { return m_TileSize[m_zoomLevel]; }
		}

		public void GetTilesCropFrame(out int left, out int top, out int right, out int bottom)
		{
			left = 0;
			top = 0;
			right = 0;
			bottom = 0;
		}

		public Bitmap GetTileBitmap(int x, int y, int level, delegateTileDownloaded callback)
		{
			// A missing file, a cell outside the grid, and a cell that no tile covers are all
			// reported with this exception type.
			if (m_jnxFile == null) throw new NullReferenceException();
			if (x >= m_grids[level].columnWidth.Length) throw new NullReferenceException();
			if (y >= m_grids[level].rowHeight.Length) throw new NullReferenceException();
			int index = m_grids[level].index[x, y];
			// An empty cell is looked up by the pixel at its centre in level coordinates: with
			// rect.X = 0, x = 2 and width 256 that is 0 + 512 + 128 = 640.
			if (index < 0)
			{
				Rectangle rect;
				stBoundBoxDouble bounds_d = m_jnxFile.GetBoundBox(level, out rect);
				index = m_jnxFile.GetTileIndex(level, new Point(
					rect.X + x * m_TileSize[level].Width + m_TileSize[level].Width / 2,
					rect.Y + y * m_TileSize[level].Height + m_TileSize[level].Height / 2));
				if (index < 0) throw new NullReferenceException();
			}
			Bitmap bm = (Bitmap)m_jnxFile.ReadTile(level, index);
			// A tile of the nominal size is returned as read, without a copy.
			if ((bm.Width == m_TileSize[level].Width) && (bm.Height == m_TileSize[level].Height)) return bm;
			Bitmap bc = new Bitmap(bm, new System.Drawing.Size(m_TileSize[level].Width, m_TileSize[level].Height));
			Graphics g = Graphics.FromImage(bc);
			// The copy made from the tile is painted over in black here, so only the tile drawn
			// below shows.
			g.FillRectangle(Brushes.Black, 0, 0, m_TileSize[level].Width, m_TileSize[level].Height);
			int left = 0;
			// A short first column or row is pushed to the right or bottom so it meets the next
			// tile; other tiles are drawn at the top-left.
			if (x == 0) left = m_TileSize[level].Width - bm.Width;
			if (m_grids[level].columnWidth.Length == 1) left /= 2;
			int top = 0;
			if (y == 0) top = m_TileSize[level].Height - bm.Height;
			if (m_grids[level].rowHeight.Length == 1) top /= 2;
			g.DrawImage(bm, left, top, bm.Width, bm.Height);
			g.Dispose();
			bm.Dispose();
			return bc;
		}

		#endregion

		#region Settings

		public override System.Collections.Generic.Dictionary<string, object> Settings
		{
			get { return null; }
			set { }
		}

		#endregion


		#region IMapSource Members

		public string CacheFolder
		{
			get { return null; }
		}

		public bool SolveWebException(WebException wex)
		{
			return false;
		}

		#endregion
	}
}
