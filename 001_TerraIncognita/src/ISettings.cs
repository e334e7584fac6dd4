using System.Collections.Generic;


namespace TerraIncognita
{
  /// <summary>
  /// An interface that defines a part of the application that stores application properties on the disk, and loads them upon startup.
  /// </summary>
  public interface ISettings // load\unload settings
  {
    /// <summary>
    /// The human readable name of the part
    /// </summary>
    string HumanName { get; }
    /// <summary>
    /// The full path of the file used to store thia part of the program.
    /// </summary>
    string FileName { get; }
    /// <summary>
    /// The set of default element values
    /// </summary>
    Dictionary<string, object> GetDefaultSettings();
    /// <summary>
    /// The current value of the elements for this program, is a list of key-value pairs, where the element is a string.
    /// The validation of the value is the responsibility of the class.
    /// </summary>
    Dictionary<string, object> Settings { get; set; }
  }
}
