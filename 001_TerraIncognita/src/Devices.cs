/*
 * Holds a shared list of device plugins. Assign creates an instance of a type only if it
 * implements IDevicePlugin, adds it, and returns whether it did.
 */
namespace TerraIncognita {
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// discover GPS devices
	/// </summary>
	internal static class Devices {
		public static List<IDevicePlugin> Plugins = new List<IDevicePlugin>();

		internal static bool Assign(Type item, string path) {
			if (!typeof(IDevicePlugin).IsAssignableFrom(item)) {
				return false;
			}

			var plugin = (IDevicePlugin) Activator.CreateInstance(item);
			Plugins.Add(plugin);
			return true;
		}
	}
}
