/*
 * Serves SmartComGPS maps by reading tiles straight from the file through an Ogf2Lib reader.
 * LoadMap opens the reader and sets MaxZoomLevel to the count of used levels less one. From then
 * on a viewer level i is passed to the reader as MaxZoomLevel - i, so level 0 is the coarsest and
 * MaxZoomLevel the full-size one. Reference points, level names and resolutions use the same
 * inversion, each level halving the one above it. Finish closes and releases the reader and leaves
 * it null, which GetProjectionTilesCount reports as zero tiles.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Net;
using System.Drawing;
using System.Windows.Forms;
using TerraIncognita;

namespace OziExplorerMaps
{
	// SmartComGPS map source files
	public class Ogf2MapsSource : MapSource, IMapFileSourcePlugin
	{
		/// <summary>
		/// Highest level index; 7 until LoadMap replaces it with the file's used-level count less
		/// one.
		/// </summary>
		private int MaxZoomLevel = 7;
		private Ogf2Lib m_ogf2;
		private int m_zoomLevel;
		//*******************************************************************************
		public string Name
		{
			get
			{
				return "SmartComGPS map";
			}
		}
		//*******************************************************************************
		public string Description
		{
			get
			{
				return "SmartComGPS map files source";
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
				return "SmartComGPS map files (*.map)|*.map";
			}
		}
		//*******************************************************************************
		public bool IsMyFile(string filename)
		{
			return IsMapWithImage(filename, true);
		}
		//*******************************************************************************
		protected override bool LoadMap()
		{
			int state = FormMainUI.StatusText("Loading map " + m_MapName);
			FormMainUI.WaitState = true;
			// DoEvents lets the status text and wait state show before the file is opened.
			Application.DoEvents();

			try
			{
				m_ogf2 = new Ogf2Lib();
				if (!m_ogf2.OpenFile(m_bitmapFile))
				{
					// A file the reader can't open is released at once and the map is reported as
					// not loaded.
					Finish();
					return false;
				}

				// With four used levels this is 3, giving viewer levels 0 to 3.
				MaxZoomLevel = m_ogf2.GetUsedLevels().Length - 1;

				return true;
			}
			catch
			{
				// The reader is let go, since a map that failed to start gets no Finish.
				if (m_ogf2 != null)
					Finish();
				return false;
			}
			finally
			{
				FormMainUI.StatusText(state);

				FormMainUI.WaitState = false;
			}
		}
		//*******************************************************************************
		public void Finish()
		{
			// Needs an open reader: it is used without a null check and is null afterwards.
			m_ogf2.CloseFile();
			m_ogf2.Dispose();
			m_ogf2 = null;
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
					// Each level below the top halves the coordinates: with MaxZoomLevel 3, at
					// level 1 points are divided by 1 << 2 = 4.
					result[i].x /= 1 << (MaxZoomLevel - m_zoomLevel);
					result[i].y /= 1 << (MaxZoomLevel - m_zoomLevel);
				}

				return result;
			}
		}
		//*******************************************************************************
		public string[] LevelNames
		{
			get
			{
				string[] result = new string[MaxZoomLevel + 1];
				for (int i = 0; i <= MaxZoomLevel; i++)
				{
					// Names carry the reader's level number, so index 0 is named with
					// MaxZoomLevel.
					result[i] = m_MapName + " " + (MaxZoomLevel - i).ToString();
				}
				return result;
			}
		}
		//*******************************************************************************
		public float[] LevelResolutions
		{
			get
			{
				float[] result = new float[MaxZoomLevel + 1];
				for (int i = 0; i <= MaxZoomLevel; i++)
				{
					// Resolution doubles per level downwards: with MaxZoomLevel 3, level 0 is
					// m_resolution * 8.
					result[i] = (float)(m_resolution * (1 << (MaxZoomLevel - i)));
				}
				return result;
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
					// Only the level number changes; no queued requests exist here to cancel.
					if (value == m_zoomLevel)
					{
						// same map
						return;
					}

					// new level map
					m_zoomLevel = value;
				}
			}
		}
		//*******************************************************************************
		public TerraIncognita.Size TileSize
		{
			get
			{
				// Reads the open reader's size, so it needs a loaded map.
				return m_ogf2.TileSize;
			}
		}
		//*******************************************************************************
		public void GetProjectionTilesCount(out int width, out int height, out bool fullGlobe)
		{
			if (m_ogf2 == null)
			{
				width = 0;
				height = 0;
			}
			else
			{
				// The count comes from the reader at the inverted level.
				TerraIncognita.Size wh = m_ogf2.GetTileCount(MaxZoomLevel - m_zoomLevel);
				width = wh.Width;
				height = wh.Height;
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
			// The tile is read synchronously, so the callback is never used.
			return m_ogf2.GetTile(MaxZoomLevel - level, x, y);
		}
		//*******************************************************************************
		public Dictionary<string, object> Settings
		{
			get
			{
				// No settings are kept; the setter ignores what it is given.
				return null;
			}
			set
			{

			}
		}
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
