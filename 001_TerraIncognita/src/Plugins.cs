/*
 * Loads each .dll in a folder and offers every public, non-abstract class to `MapSource.Assign`,
 * then to `MapSave.Assign`; if neither returns true, the class goes to `Devices.Assign`. An
 * exception in one assembly is written to the console, and the scan moves on to the next file.
 */
using System;
using System.Reflection;
using System.IO;

namespace TerraIncognita {
	internal static class Plugins {


		public static void ScanPlugins(string path) {
			if(!Directory.Exists(path)) return;
			var files = Directory.GetFiles(path, "*.dll");
			for(int i = 0; i < files.Length; ++i) {
				var filePath = Path.Combine(path, files[i]);
				try {
					Assembly a = Assembly.LoadFile(filePath);
					Type[] types = a.GetTypes();
					foreach(Type t in types) {
						if(
							   !t.IsPublic
							|| !t.IsClass
							|| t.IsAbstract
							|| MapSource.Assign(t, filePath)
							|| MapSave.Assign(t, filePath)
						) continue;
						Devices.Assign(t, filePath);
					}
				} catch(ReflectionTypeLoadException ex) {
					Console.WriteLine("Exception in plugin: " + filePath);
					Console.WriteLine(ex.ToString());
					foreach(Exception e in ex.LoaderExceptions) {
						Console.WriteLine(e.ToString());
					}
				} catch(Exception ex) {
					Console.WriteLine("Exception in plugin: " + filePath);
					Console.WriteLine(ex.ToString());
				}
			}
		}
	}
}
