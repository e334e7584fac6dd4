/*
 * Checks how plugin settings combine with a plugin's defaults: assigned entries overwrite matching
 * defaults and keep the rest, and a plugin without defaults keeps no settings.
 */
using System.Collections.Generic;
using Xunit;

namespace TerraIncognita.Tests
{
	public class SettingsTests
	{
		class Part : MyPluginSettings
		{
			public override Dictionary<string, object> GetDefaultSettings()
			{
				return new Dictionary<string, object> { { "A", 1 }, { "B", "x" } };
			}
		}

		[Fact]
		public void ChangedEntriesMergeIntoTheDefaults()
		{
			Part part = new Part();
			Assert.Equal(1, part.Settings["A"]);
			// Only B is given here, so A keeps its default 1 and B changes from "x" to "y".
			part.Settings = new Dictionary<string, object> { { "B", "y" } };
			Assert.Equal(1, part.Settings["A"]);
			Assert.Equal("y", part.Settings["B"]);
			// The part's own dictionary handed back, as LoadPluginSettings does, changes nothing.
			part.Settings = part.Settings;
			Assert.Equal(2, part.Settings.Count);
		}

		[Fact]
		public void APartWithoutDefaultsHasNoSettings()
		{
			MyPluginSettings none = new MyPluginSettings();
			none.Settings = new Dictionary<string, object> { { "A", 1 } };
			// An assignment does not make settings appear where there are no defaults.
			Assert.Null(none.Settings);
			Assert.False(string.IsNullOrEmpty(none.FileName));
		}
	}
}
