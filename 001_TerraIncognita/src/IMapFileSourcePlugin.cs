namespace TerraIncognita
{
  /// <summary>
  /// A Map Source plug-in that imports the data from a file, selected by the user.
  /// </summary>
  public interface IMapFileSourcePlugin : IMapSourcePlugin // add capability to load Map file from the system
  {
    /// <summary>
    /// Determines if the plug-in can open the given file
    /// </summary>
    /// <param name="filename">Full file name</param>
    /// <returns>True if the plug-in can open this map</returns>
    bool IsMyFile(string filename);
    /// <summary>
    /// Opens the file and initializes the map source
    /// </summary>
    /// <param name="filename">Full file name</param>
    /// <returns>True if sucessful</returns>
    bool StartWithFile(string filename); // instead of Start() call this function if MapFile is opened by using command line parameter
    /// <summary>
    /// The file filter for the select file dialog
    /// </summary>
    string FileFilter { get; }
    /// <summary>
    /// Full name of the file
    /// </summary>
    string FilenameFullPath { get; }
  }
}
