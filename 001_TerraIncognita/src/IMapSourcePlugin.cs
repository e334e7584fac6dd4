using System.Drawing;
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Net;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace TerraIncognita
{
  /// <summary>
  /// Callback signature for a tile that finished downloading, passing its x, y, level and bitmap.
  /// </summary>
  public delegate void delegateTileDownloaded(int x, int y, int level, Bitmap bmp);

  /// <summary>
  /// Defines a reference point from a map. This structure is used to bind the map to the earth position for the map.
  /// </summary>
  public struct stReferencePoint // structure used to keep record reference points tables
  {
    /// <summary>
    /// The earth position in decimal degrees of the mouse click
    /// </summary>
    public double latitude, longitude;
    /// <summary>
    /// The position in pixels of the mouse
    /// </summary>
    public int x, y;
  }

  /// <summary>
  /// A plug-in that interfaces a map source application or format
  /// </summary>
  public interface IMapSourcePlugin // plug-ins
  {
    /// <summary>
    /// The map source name
    /// </summary>
    string Name { get; }
    /// <summary>
    /// The map description
    /// </summary>
    string Description { get; }
    /// <summary>
    /// Group name of the map shown in the menu
    /// </summary>
    string Group { get; }
    /// <summary>
    /// The copyright or credits for the map, to show to the user
    /// </summary>
    string Copyright { get; }
    /// <summary>
    /// This parameter shows which layers are shown on this map, like routes, points of interest, topografy contours,
    /// wind directions, and so on.
    /// </summary>
    string[] IsLayerOnMaps { get; }
    /// <summary>
    /// The order number of the map shown in the menu
    /// </summary>
    int MenuOrder { get; }
    /// <summary>
    /// Opens the map source plug-in and initializes all its attributes
    /// </summary>
    /// <returns>True if successful</returns>
    bool Start();
    /// <summary>
    /// Close the map source and cleans up
    /// </summary>
    void Finish();
    /// <summary>
    /// Map Projection of the tiles
    /// </summary>
    string MapProjection { get; }
    /// <summary>
    /// The map datum
    /// </summary>
    string MapDatum { get; } // map datum of the map source tiles
    /// <summary>
    /// An array with parameters specific to the map projection, like center longitude, or elloipsis
    /// </summary>
    string ProjectionParameters { get; } // per projection parameters
    /// <summary>
    /// Gets the array of reference points
    /// </summary>
    stReferencePoint[] ReferencePoints { get; }
    /// <summary>
    /// Gets the number of tiles in this map in terms of horizontal and verticla number of tiles.
    /// If the projection covers the full globe (in global cordinates), which means that the first coordinate
    /// will touch the map border for the edge of the map, then set this flag to true and the function will get
    /// a new width if the size is between Earth dimension in a projection and the existing width.
    /// </summary>
    void GetProjectionTilesCount(out int width, out int height, out bool fullGlobe);
    /// <summary>
    /// Get the list of names of the levels contained in the map
    /// </summary>
    string[] LevelNames { get; }
    /// <summary>
    /// Get the map resolution for each level
    /// </summary>
    float[] LevelResolutions { get; }
    /// <summary>
    /// Get or set the current level
    /// </summary>
    int CurrentLevel { get; set; }

    /// <summary>
    /// Get the tile size of the map
    /// </summary>
    Size TileSize { get; }
    /// <summary>
    /// Get the tile range that contains the information of the map
    /// </summary>
    void GetTilesCropFrame(out int left, out int top, out int right, out int bottom);

    /// <summary>
    /// Make a map tile asynchronously.
    /// </summary>
    /// <remarks>
    /// Once the tile is downloaded, the map program will call the Downloaded function defined by the caller method with x, y, level and the bitmap
    /// Note that you can override the values of X and Y.
    /// </remarks>
    Bitmap GetTileBitmap(int x, int y, int level, delegateTileDownloaded callback);
    /// <summary>
    /// Get the cache folder in which the tiles are stored.
    /// </summary>
    string CacheFolder { get; }
    /// <summary>
    /// Handle a wed exception that was possibly thrown when the tiles are downloading.
    /// Each map source will check if the exception is unique and proceed with some extra messages if it's the case.
    /// </summary>
    bool SolveWebException(WebException wex);

  }
}
