/*
 * Serves a single map image as square tiles at three zoom levels, scaled by 4, 2 or 1. LoadMap
 * reads the image size, settles a tile size from settings or by a divider search, and starts a
 * thread-pool loop that cuts the image into large blocks. GetTileBitmap only queues requests, and
 * the loop answers them one at a time through each request's callback. The blocks, the queue, the
 * zoom level and the running flag are shared between the caller's thread and the loop under lock
 * (this). Finish stops the loop and frees the blocks, and a later LoadMap starts a new loop with a
 * new token.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using TerraIncognita;

namespace OziExplorerMaps
{
	/// <summary>
	///  Provides map source from oziexplorer map files
	/// </summary>
	public class BitmapMapsSource : MapSource, IMapFileSourcePlugin
	{
		/// <summary>
		/// Smallest edge the divider search accepts, and its fallback; a configured width or height
		/// under an eighth of it (16) sends LoadMap into the search.
		/// </summary>
		private const int MinTileSize = 128;
		/// <summary>
		/// Source pixels per output pixel at level 0; shifting it right by the level gives 4, 2 and
		/// 1 for levels 0, 1 and 2, and it is also the lowest block multiplier.
		/// </summary>
		private const int MaxZoomDivider = (1 << 2);
		/// <summary>
		/// A queued tile request: column, row, level, and the callback that receives the finished
		/// bitmap.
		/// </summary>
		private struct stTileDownload
		{
			public int X;
			public int Y;
			public int level;
			public delegateTileDownloaded callback;
		}
		/// <summary>
		/// The image cut into blocks, indexed [row, column]; null until the background loop has
		/// finished cutting, and again after Finish.
		/// </summary>
		private Bitmap[,] m_bitmapBlocks = null;
		private System.Drawing.Size m_bitmapSize;
		/// <summary>
		/// Output tile edge; 0 x 0 after Finish, which GetProjectionTilesCount reports as no tiles.
		/// </summary>
		private TerraIncognita.Size m_tileSize;
		/// <summary>
		/// Block edge measured in tiles, always a multiple of MaxZoomDivider so that a tile at any
		/// level fits inside one block.
		/// </summary>
		private int m_blockMultiplier;

		private int m_zoomLevel;
		/// <summary>
		/// Pending requests, oldest first; null rather than empty when nothing waits, which the
		/// loop uses to decide to sleep.
		/// </summary>
		private List<stTileDownload> m_downloadStack = null;
		private bool m_backgroundRunning = false;
		// The loop of the map loaded last, handed to it as its state: a loop of a map closed
		// before it is not that one.
		private object m_backgroundLoop = null;

		//*******************************************************************************
		public string Name
		{
			get
			{
				return "OziExplorer map";
			}
		}
		//*******************************************************************************
		public string Description
		{
			get
			{
				return "OziExplorer map files source";
			}
		}
		//*******************************************************************************
		public string Group
		{
			get
			{
				return "Local filesystem";
			}
		}
		//*******************************************************************************
		public string Copyright
		{
			get
			{
				return null;
			}
		}
		//*******************************************************************************
		public string[] IsLayerOnMaps
		{
			get
			{
				return null;
			}
		}
		//*******************************************************************************
		public string FileFilter
		{
			get
			{
				return "OziExplorer map files (*.map)|*.map";
			}
		}
		//*******************************************************************************
		public bool IsMyFile(string filename)
		{
			return IsMapWithImage(filename, false);
		}
		//*******************************************************************************
		protected override bool LoadMap()
		{
			// The returned state restores the previous status text in the finally block; DoEvents
			// lets the new text and wait state show before the image is decoded.
			int state = FormMainUI.StatusText("Loading map " + m_MapName);
			FormMainUI.WaitState = true;
			System.Windows.Forms.Application.DoEvents();

			try
			{
				// init free memory
				m_bitmapBlocks = null;

				using (Image backImage = Bitmap.FromFile(m_bitmapFile))
				{
					m_bitmapSize = backImage.Size;
					// Loading always starts at level 2, the full-size level.
					m_zoomLevel = 2;

					// Only index 0 of each settings array is read here.
					int tWidth = ((int[])((Dictionary<string, object>)m_settings)["Tile_Width"])[0];
					int tHeight = ((int[])((Dictionary<string, object>)m_settings)["Tile_Height"])[0];
					// When either edge is below 16 it is searched from the image size: the largest
					// common divider is used if above 128, else FindBiggestDivider's result if at
					// least 128; failing both, a size is raised by one and the search repeats. An
					// odd size is made even first, width before height, then both are raised in
					// turn, width first: 1001 x 750 becomes 1002 x 750, 1003 x 750, 1004 x 750,
					// 1004 x 751, 1004 x 752.
					if ((tWidth < MinTileSize / 8) || (tHeight < MinTileSize / 8))
					{
						int[] tileSize = { backImage.Width, backImage.Height };
						int smallMoveCount = 0;
						while (true)
						{
							// find biggest common divider
							int[] dividers = Primes.FindCommonDividers(tileSize);

							if (dividers.Length > 0)
							{
								// biggest divider
								if (dividers[dividers.Length - 1] > MinTileSize)
								{
									m_tileSize = new TerraIncognita.Size(dividers[dividers.Length - 1], dividers[dividers.Length - 1]);
									break;
								}

								// small one, slowly increase it to find biggest one
								int i = Primes.FindBiggestDivider(tileSize, dividers);

								if (i >= MinTileSize)
								{
									m_tileSize = new TerraIncognita.Size(i, i);
									break;
								}
							}

							if (tileSize[0] % 2 != 0)
							{
								tileSize[0]++;
							}
							else if (tileSize[1] % 2 != 0)
							{
								tileSize[1]++;
							}
							else
							{
								tileSize[smallMoveCount % 2]++;
								smallMoveCount++;
							}

							// Once a size runs more than 128 past the image, the search gives up
							// and the tile is 128 x 128.
							if (tileSize[0] > backImage.Width + MinTileSize || tileSize[1] > backImage.Height + MinTileSize)
							{
								// don't find any common divider for image
								m_tileSize = new TerraIncognita.Size(MinTileSize, MinTileSize);
								break;
							}
						}
					}
					else
					{
						// Configured edges are used as they are, and width and height may differ.
						m_tileSize = new TerraIncognita.Size(tWidth, tHeight);
					}
				}

				// The blocks are still null when LoadMap returns, so tile requests throw until the
				// loop has built them.
				m_backgroundRunning = true;
				m_backgroundLoop = new object();
				System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(BackgroundLoop), m_backgroundLoop);
			}
			catch
			{
				// Any failure, such as an unreadable image or a missing setting, reports the map
				// as not loaded.
				return false;
			}
			finally
			{
				FormMainUI.StatusText(state);

				FormMainUI.WaitState = false;
			}

			return true;
		}
		//*******************************************************************************
		public void Finish()
		{
			// Under the lock the background loop holds while it serves a tile, so no block is in
			// use when it goes; the tiles still queued go with them.
			lock (this)
			{
				// free images
				if (m_bitmapBlocks != null)
				{
					for (int y = 0; y < m_bitmapBlocks.GetLength(0); y++)
					{
						for (int x = 0; x < m_bitmapBlocks.GetLength(1); x++)
						{
							m_bitmapBlocks[y, x].Dispose();
						}
					}
					m_bitmapBlocks = null;
				}

				// reset back global map size
				m_tileSize = new TerraIncognita.Size(0, 0);
				m_backgroundRunning = false;
				m_downloadStack = null;
			}
		}
		//*******************************************************************************
		public string MapProjection
		{
			get
			{
				return m_mapProjection;
			}
		}
		public string MapDatum
		{
			get
			{
				return m_mapDatum;
			}
		}
		public string ProjectionParameters
		{
			get
			{
				return m_projectionParameters;
			}
		}
		public stReferencePoint[] ReferencePoints
		{
			get
			{
				if (m_referencePoints == null)
				{
					return null;
				}

				stReferencePoint[] result = m_referencePoints.ToArray();
				for (int i = 0; i < result.Length; i++)
				{
					// Stored points are in full-size pixels and are divided by 4, 2 or 1 for
					// levels 0, 1 and 2, so x 1000 becomes 250 on level 0.
					result[i].x /= MaxZoomDivider >> m_zoomLevel;
					result[i].y /= MaxZoomDivider >> m_zoomLevel;
				}

				return result;
			}
		}
		//*******************************************************************************
		public string[] LevelNames
		{
			get
			{
				// The index matches the level: 0 is the quarter-size image, 2 the full one.
				return new string[] {
					m_MapName + " (/4x)",
					m_MapName + " (/2x)",
					m_MapName,
				};
			}
		}
		//*******************************************************************************
		public float[] LevelResolutions
		{
			get
			{
				// Each quarter-size pixel covers four full-size pixels, hence m_resolution * 4 at
				// level 0.
				return new float[] {
					m_resolution * 4,
					m_resolution * 2,
					m_resolution
				};
			}
		}
		//*******************************************************************************
		public int CurrentLevel
		{
			get
			{
				return m_zoomLevel;
			}
			set
			{
				lock (this)
				{
					if (value == m_zoomLevel)
					{
						// same map
						return;
					}

					// new level map
					m_zoomLevel = value;

					// kill any currect request
					if (m_downloadStack != null)
					{
						// Queued requests are discarded; callers must ask again at the new level.
						m_downloadStack.Clear();
					}
					m_downloadStack = null;
				}
			}
		}
		//*******************************************************************************
		public TerraIncognita.Size TileSize
		{
			get
			{
				return m_tileSize;
			}
		}
		//*******************************************************************************
		public void GetProjectionTilesCount(out int width, out int height, out bool fullGlobe)
		{
			if ((m_tileSize.Width == 0) || (m_tileSize.Height == 0))
			{
				width = 0;
				height = 0;
			}
			else
			{
				// A tile at a level covers its edge times 4, 2 or 1 full-size pixels, and the
				// count rounds up: 5000 pixels with 256 tiles at level 1 gives (5000 + 511) / 512
				// = 10 columns, the last partly empty.
				int divider = m_tileSize.Width * (MaxZoomDivider >> m_zoomLevel);
				width = (m_bitmapSize.Width + divider - 1) / divider;

				divider = m_tileSize.Height * (MaxZoomDivider >> m_zoomLevel);
				height = (m_bitmapSize.Height + divider - 1) / divider;
			}
			fullGlobe = false;
		}
		//*******************************************************************************
		public void GetTilesCropFrame(out int left, out int top, out int right, out int bottom)
		{
			left = 0;
			top = 0;
			right = 0;
			bottom = 0;
		}
		//*******************************************************************************
		public Bitmap GetTileBitmap(int x, int y, int level, delegateTileDownloaded callback)
		{
			if (m_bitmapBlocks == null)
			{
				// background loader didn't start yet or something wrong
				throw new NullReferenceException();
			}

			// The bitmap never comes back from this call: null is always returned and the tile
			// arrives later through the callback. A request already queued for the same column,
			// row and level is dropped, keeping the first callback.
			lock (this)
			{
				if (m_downloadStack != null)
				{
					foreach (stTileDownload item in m_downloadStack)
					{
						if ((item.X == x) && (item.Y == y) && (item.level == level))
						{
							// this tile allready queued in
							return null;
						}
					}
				}

				if (m_downloadStack == null)
				{
					m_downloadStack = new List<stTileDownload>();
				}

				stTileDownload requestedTile = new stTileDownload();
				requestedTile.X = x;
				requestedTile.Y = y;
				requestedTile.level = level;
				requestedTile.callback = callback;
				m_downloadStack.Add(requestedTile);
			}

			return null;
		}
		//*******************************************************************************
		private void BackgroundLoop(object state)
		{
			// The tile size is taken under the lock Finish takes, which sets it to 0 x 0: a map
			// closed before the loop begins is left, one closed while its blocks are built keeps
			// the size they are cut to, and neither they nor their multiplier reach the next map.
			TerraIncognita.Size tileSize;
			lock (this)
			{
				if (!m_backgroundRunning || state != m_backgroundLoop)
					return;
				tileSize = m_tileSize;
			}

			int stateText = FormMainUI.StatusText("Preparing and rescalling map " + m_MapName);
			FormMainUI.WaitState = true;

			using (Image backImage = Bitmap.FromFile(m_bitmapFile))
			{
				// Blocks hold whole 4 x 4 tile groups, growing with the image: a 20000-pixel side
				// with 256 tiles gives 20000 / 4096 = 4, its root 2, times 4 = 8 tiles, so
				// 2048-pixel blocks and (20000 + 2047) / 2048 = 10 along that side.
				int blockMultiplier = (int)Math.Sqrt(Math.Max(backImage.Width, backImage.Height) / (Math.Max(tileSize.Width, tileSize.Height) * MaxZoomDivider * MaxZoomDivider));
				if (blockMultiplier < 1)
				{
					blockMultiplier = 1;
				}
				blockMultiplier *= MaxZoomDivider;
				int xBlocks = (backImage.Width + (tileSize.Width * blockMultiplier) - 1) / (tileSize.Width * blockMultiplier);
				int yBlocks = (backImage.Height + (tileSize.Height * blockMultiplier) - 1) / (tileSize.Height * blockMultiplier);
				// The blocks are built aside and handed over whole, so Finish never meets a half
				// built set.
				Bitmap[,] bitmapBlocks = new Bitmap[yBlocks, xBlocks];
				for (int y = 0; y < yBlocks; y++)
				{
					for (int x = 0; x < xBlocks; x++)
					{
						// Blocks on the right and bottom edge reach past the image, and that part
						// of them is not drawn.
						Bitmap block = new Bitmap(tileSize.Width * blockMultiplier, tileSize.Height * blockMultiplier, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
						Graphics gBlock = Graphics.FromImage(block);
						System.Drawing.Rectangle srcCopyRect = new Rectangle(0, 0, tileSize.Width * blockMultiplier, tileSize.Height * blockMultiplier);
						try
						{
							gBlock.DrawImage(backImage,
								srcCopyRect,
								x * tileSize.Width * blockMultiplier, y * tileSize.Height * blockMultiplier,
								tileSize.Width * blockMultiplier, tileSize.Height * blockMultiplier,
								GraphicsUnit.Pixel);
						}
						catch (OutOfMemoryException)
						{
							// *NO MEMORY* :)
							Font fontOut = new Font(FontFamily.GenericMonospace, 16);
							// When GDI+ runs out of memory copying the area, the block is kept
							// with this warning in place of image content, so loading still
							// completes.
							gBlock.DrawString("Out of memory!", fontOut, Brushes.White, srcCopyRect.X + 30, srcCopyRect.Y + 30);
							gBlock.DrawString("Bitmap file is too large!", fontOut, Brushes.White, srcCopyRect.X + 30, srcCopyRect.Y + 60);
							fontOut.Dispose();
						}
						gBlock.Dispose();

						bitmapBlocks[y, x] = block;
					}
				}
				lock (this)
				{
					// A map closed meanwhile, or the next one loaded, does not get them.
					if (m_backgroundRunning && state == m_backgroundLoop)
					{
						m_bitmapBlocks = bitmapBlocks;
						m_blockMultiplier = blockMultiplier;
					}
					else
						foreach (Bitmap block in bitmapBlocks)
							block.Dispose();
				}
			}

			FormMainUI.StatusText(stateText);
			FormMainUI.WaitState = false;

			FormMainUI.InvalidateMapControl();

			// Runs until Finish clears the flag or a newer load replaces the token.
			while (m_backgroundRunning && state == m_backgroundLoop)
			{
				// This check outside the lock only decides whether to wait 100 ms; the queue is
				// checked again under the lock before use.
				if (m_downloadStack == null)
				{
					Thread.Sleep(100);
				}

				lock (this)
				{
					if (m_downloadStack != null)
					{
						// Requests are served oldest first, and rendering and the callback run
						// under the lock, so GetTileBitmap and CurrentLevel wait meanwhile.
						stTileDownload current = m_downloadStack[0];
						GetTileBitmapBackground(current);
						m_downloadStack.RemoveAt(0);

						if (m_downloadStack.Count == 0)
						{
							// An emptied queue goes back to null so the loop sleeps again.
							m_downloadStack = null;
						}
					}
				}
			}
		}
		//*******************************************************************************
		private void GetTileBitmapBackground(stTileDownload item)
		{
			// Without a callback nothing is rendered and the request is dropped.
			if (item.callback == null)
			{
				return;
			}

			Bitmap bitmapTile = new Bitmap(m_tileSize.Width, m_tileSize.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
			Graphics graphTile = Graphics.FromImage(bitmapTile);
			// Bicubic filtering is used only when the tile is scaled down, at levels 0 and 1.
			if ((MaxZoomDivider >> item.level) != 1)
			{
				graphTile.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
			}

			RectangleF copyRectDest = new RectangleF(0, 0, m_tileSize.Width, m_tileSize.Height);
			RectangleF copyRect;

			// The multiplier is source pixels per tile pixel, and copyLeft and copyTop locate the
			// tile in full-size tile units: the quotient picks the block, the remainder times the
			// tile edge the offset. With 8-tile blocks, level 1 and column 5, copyLeft is 10,
			// block column 1, offset 2 * 256 + 1 = 513, width 511. As 4, 2 and 1 divide the block
			// multiplier, a tile never straddles two blocks.
			int multiplier = (MaxZoomDivider >> item.level);

			int copyWidth = m_tileSize.Width * multiplier;
			int copyHeight = m_tileSize.Height * multiplier;
			int copyLeft = item.X * multiplier;
			int copyTop = item.Y * multiplier;

			copyRect = new RectangleF(copyLeft % m_blockMultiplier * m_tileSize.Width + 0.5f * multiplier,
				copyTop % m_blockMultiplier * m_tileSize.Height + 0.5f * multiplier,
				copyWidth - 1, copyHeight - 1);

			Bitmap srcBlock = null;
			// Tiles beyond the block grid, or at negative positions, get no source block.
			if ((copyTop >= 0) && ((copyTop / m_blockMultiplier) < m_bitmapBlocks.GetLength(0)) &&
				(copyLeft >= 0) && ((copyLeft / m_blockMultiplier) < m_bitmapBlocks.GetLength(1)))
			{
				srcBlock = m_bitmapBlocks[copyTop / m_blockMultiplier, copyLeft / m_blockMultiplier];
			}

			if (srcBlock != null)
			{
				graphTile.DrawImage(srcBlock,
					 copyRectDest,
					 copyRect,
					 GraphicsUnit.Pixel);
			}

			graphTile.Dispose();

			if (srcBlock == null)
			{
				// for not exist tiles
				bitmapTile.Dispose();
				bitmapTile = null;
			}

			// The callback gets the column, row and level asked for, with null for a tile outside
			// the map.
			item.callback(item.X, item.Y, item.level, bitmapTile);
		}

		#region Settings
		//*******************************************************************************
		public override Dictionary<string, object> GetDefaultSettings()
		{
			// LoadMap reads only the first entry of each array, so with these defaults (0) the
			// tile edge is searched from the image.
			Dictionary<string, object> result = new Dictionary<string, object>();
			result.Add(
				"Tile_Width", new int[] { 0, 0, 256 * MaxZoomDivider * MaxZoomDivider }
			);
			result.Add(
				"Tile_Height", new int[] { 0, 0, 256 * MaxZoomDivider * MaxZoomDivider }
			);
			return result;
		}
		#endregion
		//*******************************************************************************
		public string CacheFolder
		{
			get
			{
				return null;
			}
		}
		//*******************************************************************************
		public bool SolveWebException(System.Net.WebException wex)
		{
			return false;
		}
	}
}
