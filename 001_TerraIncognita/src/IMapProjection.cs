using System;


namespace TerraIncognita
{
  /// <summary>
  /// Implements projection function for the map
  /// </summary>
  public interface IMapProjection
  {
    /// <summary>
    /// Convert the pixel coordinates to coordinates on the earth (lat/long)
    /// </summary>
    void Pixel2Earth(Double pixelX, Double pixelY, out Double longitude, out Double latitude);
    /// <summary>
    /// Converts the earth position to the pixel coordinates on the map.
    /// </summary>
    void Earth2Pixel(Double longitude, Double latitude, out Double pixelX, out Double pixelY);
    /// <summary>
    /// Set the size of the image map
    /// </summary>
    void SetImageSize(int width, int height);
    /// <summary>
    /// Initializes the projection parameters given the set of reference points.
    /// </summary>
    bool SetReferences(stReferencePoint[] refPoints);
    /// <summary>
    /// Tells if the position given by the longitude and latitude is in the range of the map.
    /// </summary>
    bool IsInProjectionRange(Double longitude, Double latitude);
    /// <summary>
    /// Gets the list of possible projections that the plug-in can use.
    /// </summary>
    string[] UsedProjections { get; }
  }
}
