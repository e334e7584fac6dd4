using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace TerraIncognita
{
	/// <summary>
	/// The map sources found by Plugins.ScanPlugins: every source is in WebPlugins, which fills
	/// the Map source menu; the ones that open a map file are also in FilePlugins, for File ▸ Open
	/// map.
	/// </summary>
	static class MapSource
	{
		public static List<IMapSourcePlugin> WebPlugins = new List<IMapSourcePlugin>();
		public static List<IMapFileSourcePlugin> FilePlugins = new List<IMapFileSourcePlugin>();

		/// <summary>
		/// Returns false for types that are no IMapSourcePlugin. A type with a public
		/// parameterless constructor gives one source. A type made from files instead, with a
		/// (folder, fileNumber, layerNumber) constructor, gives one source per layer of each file
		/// in the folder named after the type beside the plug-in; the constructor ends a file's or
		/// the folder's list with OperationCanceledException.
		/// </summary>
		internal static bool Assign(Type item, string path)
		{
			if (!typeof(IMapSourcePlugin).IsAssignableFrom(item))
				return false;

			if (item.GetConstructor(Type.EmptyTypes) != null)
			{
				Add((IMapSourcePlugin)Activator.CreateInstance(item));
				return true;
			}
			if (item.GetConstructor(new Type[] { typeof(string), typeof(int), typeof(int) }) == null)
				return true;

			string folder = Path.Combine(Path.GetDirectoryName(path), item.Name);
			if (!Directory.Exists(folder))
				return true;
			for (int file = 0; ; ++file)
			{
				for (int layer = 0; ; ++layer)
				{
					try
					{
						Add((IMapSourcePlugin)Activator.CreateInstance(item, folder, file, layer));
					}
					catch (TargetInvocationException ex)
					{
						if (ex.InnerException is OperationCanceledException)
						{
							if (layer == 0)
								return true;
						}
						else
						{
							Console.WriteLine("Map source " + item.Name + " " + folder + " #" + file + ": " + ex.InnerException.Message);
						}
						break;
					}
				}
			}
		}

		/// <summary>
		/// Keeps WebPlugins in MenuOrder; sources of the same order stay in the order found.
		/// </summary>
		private static void Add(IMapSourcePlugin plugin)
		{
			int index = WebPlugins.FindIndex(delegate(IMapSourcePlugin p) { return p.MenuOrder > plugin.MenuOrder; });
			WebPlugins.Insert(index < 0 ? WebPlugins.Count : index, plugin);
			if (plugin is IMapFileSourcePlugin)
				FilePlugins.Add((IMapFileSourcePlugin)plugin);
		}
	}
}
