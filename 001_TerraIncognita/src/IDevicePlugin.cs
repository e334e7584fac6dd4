using System;

using System.Windows.Forms;

namespace TerraIncognita
{
  /// <summary>
  /// Plug-in that adds new features to the application, specific to the external device, like new menu items.
  /// </summary>
  public interface IDevicePlugin // provides support to extra device features
  {
    /// <summary>
    /// The device is enabled and connected
    /// </summary>
    bool IsEnabled { get; }
    /// <summary>
    /// There is a dependency on the device. The application is using the device.
    /// </summary>
    bool IsActive { get; set;}
    /// <summary>
    /// Event indicating if the IsActive changed
    /// </summary>
    event EventHandler ActiveChanged;

    /// <summary>
    /// Unique name of the plug-in
    /// </summary>
    string Name { get; }
    /// <summary>
    /// The GUI elements provided by the plug-in
    /// </summary>
    /// <returns>An array of GUI elements</returns>
    ToolStripItem[] GetMenu();
  }
}
