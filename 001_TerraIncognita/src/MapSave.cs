using System;
using System.Collections.Generic;

namespace TerraIncognita
{
	static class MapSave
	{
		/// <summary>
		/// The dummy is always the first entry, so the list is never empty.
		/// </summary>
		static MapSave()
		{
			Plugins = new List<IMapSavePlugin>();
			Plugins.Clear();

			Plugins.Add(new MapSaveDummy());
		}

		/// <summary>
		/// Список доступных плагинов для сохранения.
		/// </summary>
		public static List<IMapSavePlugin> Plugins;

		/// <summary>
		/// Регистрация плагина.
		/// </summary>
		/// <param name="item">Класс плагина.</param>
		/// <param name="path">Дополнительный папрамент работы плагина. На данный момент не используется.</param>
		internal static bool Assign(Type item, string path)
		{
			// Types that do not implement IMapSavePlugin are refused with false, and nothing is
			// created.
			if (!typeof(IMapSavePlugin).IsAssignableFrom(item))
			{
				return false;
			}
			// Needs a public parameterless constructor; otherwise CreateInstance throws and
			// nothing is added.
			IMapSavePlugin plugin = (IMapSavePlugin)Activator.CreateInstance(item);
			Plugins.Add(plugin);
			return true;
		}
	}
}
