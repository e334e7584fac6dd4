using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;

namespace TerraIncognita
{
	/// <summary>
	/// The common part of the map sources whose tiles come from a web server: a tile is taken
	/// from the cache at once, else built from the cached tiles of the next level, else queued for
	/// download on a worker thread, which stores it in the cache and hands it to the callback.
	/// </summary>
	public abstract class MapSourcePluginWebBase
	{
		/// <summary>
		/// One tile to fetch: where it is downloaded from, where it is cached, and whom to tell.
		/// </summary>
		public class stTileDownload
		{
			public int X;
			public int Y;
			public int level;
			public string downloadUrl;
			public string cacheFilename;
			public delegateTileDownloaded callback;
		}

		protected CookieCollection m_cookies;

		private readonly List<stTileDownload> m_downloadStack = new List<stTileDownload>();
		private Thread m_downloadThread;

		public virtual int MenuOrder
		{
			get { return 0; }
		}

		protected abstract stTileDownload GenerateTileStructure(int x, int y, int level);

		/// <summary>
		/// The four tiles of the next level that together make this one, or null when the source
		/// can't build a tile from them.
		/// </summary>
		protected virtual stTileDownload[] GetDownsampleTileStructures(int x, int y, int level)
		{
			return null;
		}

		public virtual Bitmap GetTileBitmap(int x, int y, int level, delegateTileDownloaded callback)
		{
			stTileDownload item = GenerateTileStructure(x, y, level);
			if (CachedFiles.IsCachedFile(item.cacheFilename))
			{
				Image img = CachedImage(item.cacheFilename);
				if (img != null)
					return (Bitmap)img;
			}

			Bitmap downsampled = GetDownsampledBitmap(x, y, level);
			if (downsampled != null)
				return downsampled;

			if (Network.Offline)
				return null;
			item.callback = callback;
			AddDownloadStack(item);
			return null;
		}

		/// <summary>
		/// Draws the four cached tiles of the next level at half size into one tile; null unless
		/// all four are in the cache.
		/// </summary>
		private Bitmap GetDownsampledBitmap(int x, int y, int level)
		{
			stTileDownload[] parts = GetDownsampleTileStructures(x, y, level);
			if (parts == null)
				return null;
			Image[] images = new Image[parts.Length];
			try
			{
				for (int i = 0; i < parts.Length; i++)
				{
					if (!CachedFiles.IsCachedFile(parts[i].cacheFilename))
						return null;
					images[i] = CachedImage(parts[i].cacheFilename);
					if (images[i] == null)
						return null;
				}
				int w = images[0].Width;
				int h = images[0].Height;
				Bitmap bmp = new Bitmap(w, h);
				using (Graphics g = Graphics.FromImage(bmp))
				{
					for (int i = 0; i < images.Length; i++)
					{
						int dx = (parts[i].X - x * 2) * w / 2;
						int dy = (parts[i].Y - y * 2) * h / 2;
						g.DrawImage(images[i], dx, dy, w / 2, h / 2);
					}
				}
				return bmp;
			}
			finally
			{
				foreach (Image img in images)
				{
					if (img != null)
						img.Dispose();
				}
			}
		}

		/// <summary>
		/// Runs on the download thread: the tile is downloaded, saved to the cache and handed to
		/// the callback, which gets null when the download failed.
		/// </summary>
		protected virtual void GetTileBitmapBackground(stTileDownload item)
		{
			Bitmap bmp = null;
			if (CachedFiles.IsCachedFile(item.cacheFilename))
			{
				bmp = (Bitmap)CachedImage(item.cacheFilename);
			}
			else
			{
				byte[] data;
				bmp = DownloadImage(item.downloadUrl, out data);
				if (bmp != null)
					CachedFiles.SaveCacheFile(item.cacheFilename, data);
			}
			if (item.callback != null)
				item.callback(item.X, item.Y, item.level, bmp);
		}

		/// <summary>
		/// Queues a tile; the newest request is served first.
		/// </summary>
		protected void AddDownloadStack(stTileDownload item)
		{
			lock (m_downloadStack)
			{
				m_downloadStack.Add(item);
				if (m_downloadThread == null)
				{
					m_downloadThread = new Thread(DownloadLoop);
					m_downloadThread.IsBackground = true;
					m_downloadThread.Start();
				}
				Monitor.Pulse(m_downloadStack);
			}
		}

		private void DownloadLoop()
		{
			while (true)
			{
				stTileDownload item;
				lock (m_downloadStack)
				{
					while (m_downloadStack.Count == 0)
						Monitor.Wait(m_downloadStack);
					item = m_downloadStack[m_downloadStack.Count - 1];
					m_downloadStack.RemoveAt(m_downloadStack.Count - 1);
				}
				try
				{
					GetTileBitmapBackground(item);
				}
				catch (Exception ex)
				{
					Console.WriteLine("Tile " + item.downloadUrl + ": " + ex.Message);
				}
			}
		}

		/// <summary>
		/// Drops the tiles still waiting for download.
		/// </summary>
		public void CleanBackgroundLoop()
		{
			lock (m_downloadStack)
			{
				m_downloadStack.Clear();
			}
		}

		/// <summary>
		/// Downloads an image; data gets the bytes as received, for the cache. Null when nothing
		/// or no image came.
		/// </summary>
		protected Bitmap DownloadImage(string url, out byte[] data)
		{
			data = Network.Download(url, m_cookies, null, SolveWebException);
			if (data == null || data.Length == 0)
				return null;
			try
			{
				return new Bitmap(new MemoryStream(data));
			}
			catch (ArgumentException)
			{
				return null;
			}
		}

		/// <summary>
		/// The cached tile as a new bitmap that can be drawn on, or null.
		/// </summary>
		protected Image CachedImage(string cacheFilename)
		{
			using (Bitmap cached = CachedFiles.GetCachedBitmap(cacheFilename))
			{
				return cached == null ? null : new Bitmap(cached);
			}
		}

		public virtual bool SolveWebException(WebException wex)
		{
			return false;
		}
	}
}
