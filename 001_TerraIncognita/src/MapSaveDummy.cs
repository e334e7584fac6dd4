/*
 * Map save target that keeps nothing: Start, CheckAllowedProjections and PrepareValues always
 * return true, the property setters ignore their values, and AddMapTile discards each tile it is
 * given.
 */
using System.Drawing;
using System.Collections.Generic;

namespace TerraIncognita
{
	class MapSaveDummy : IMapSavePlugin
	{
		public string Name { get { return Languages.TranslateText("Dummy - without saving"); } }
		public string Description { get { return Languages.TranslateText("Download tiles to fill cache"); } }
		public string FileExtension { get { return null; } }

		public stReferencePoint[] ReferencePoints { set { } }

		public Size TileSize { set { } }

		public bool Start(string filename, int width, int height, string[] projection)
		{
			return true;
		}

		public void AddMapTile(Point position, Bitmap bmp, RectangleD llBoundingBox)
		{
		}

		public void Finish()
		{
		}

		/// <summary>
		/// Returning int.MaxValue for both limits puts no bound on map width or height from this
		/// plugin.
		/// </summary>
		public int	MaxWidth			{ get { return int.MaxValue; } }
		public int	MaxHeight			{ get { return int.MaxValue; } }

		public bool CheckAllowedProjections(string[] projectionNames)
		{
			return true;
		}

		public bool PrepareValues(Dictionary<string, string> values)
		{
			return true;
		}
	}
}
