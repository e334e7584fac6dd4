using System.Collections.Generic;

using System.Drawing;
using System.ComponentModel;

namespace TerraIncognita
{
  /// <summary>
  /// Exports a map to another file format: Start is called first, tiles are added one at a time
  /// with AddMapTile, then Finish releases resources. Tiles must fit within MaxWidth and MaxHeight,
  /// and CheckAllowedProjections and PrepareValues let the caller reject projections or parameters
  /// before any file is written. ReferencePoints and TileSize are write-only and are expected to be
  /// set before tiles are added.
  /// </summary>
  public interface IMapSavePlugin // save as other format
  {
    /// <summary>
    /// Name of the plug-in
    /// </summary>
    string Name { get; }
    /// <summary>
    /// Description of the plug-in file format
    /// </summary>
    string Description { get; }
    /// <summary>
    /// File extension without the defining point.
    /// </summary>
    string FileExtension { get; }
    /// <summary>
    /// The set of reference points for the map.
    /// </summary>
    stReferencePoint[] ReferencePoints { set; }
    /// <summary>
    /// The size of the tile
    /// </summary>
    Size TileSize { set; }

    /// <summary>
    /// Start the map with width, height and projection.
    /// </summary>
    /// <param name="filename">Fullpath name of the map to be saved. Used by the plug-in to create other support files if needed.</param>
    bool Start(string filename, int width, int height, string[] projection);

    /// <summary>
    /// Add a map tile to the file in the position given by the x,y position, use the bounding box for the tile
    /// latitude and longitude information.
    /// </summary>
    void AddMapTile(Point position, Bitmap bmp, RectangleD llBoundingBox);

    /// <summary>
    /// Finish the map import and clean up all resources used by the plug-in.
    /// </summary>
    void Finish();

    /// <summary>
    /// Maximum width possible to save
    /// </summary>
    int MaxWidth { get; }
    /// <summary>
    /// Maximum height possible to save
    /// </summary>
    int MaxHeight { get; }

    /// <summary>
    /// Check if the projection is string given can be used by the export plug-in
    /// </summary>
    bool CheckAllowedProjections(string[] projectionNames);

    /// <summary>
    /// Given the list of key-value pairs given by the user, this function iterates the dictionary and finds the keys for the
    /// values needed for this map plug-in. The definition of the keys are checked with the PrepareValues function. Return
    /// false if the parameters are wrong or not available.
    /// </summary>
    bool PrepareValues(Dictionary<string, string> values);

  }

  /// <summary>
  /// Multi-level export: StartMultiLevel takes the resolutions from lowest to highest
  /// magnification, SelectedZoomLevel is set before each level's tiles are added, and
  /// FinishMultiLevel runs before Finish.
  /// </summary>
  public interface IMapSaveMultiLevelPlugin: IMapSavePlugin
  {
    /// <summary>
    /// Start the plug-in with resolutions given from the lowest to the highest magnification level.
    /// The value of [0] being the NASA continent level, the value of [1] being the NASA ocean level and so on.
    /// </summary>
    bool StartMultiLevel(string filename, float[] zoomLevelsResolution);

    /// <summary>
    /// Add a bounding rectangle / clone some tiles
    /// </summary>
    void SetBoundingRectangle(double longitude_left, double latitude_top, double longitude_right, double latitude_bottom);

    /// <summary>
    /// Set up the index equal to the selected zoom level, will be called before each level change (to create a new layer etc.)
    /// </summary>
    int SelectedZoomLevel { set; }

    /// <summary>
    /// Cleaning up work before call Finish
    /// </summary>
    void FinishMultiLevel();
  }
}
