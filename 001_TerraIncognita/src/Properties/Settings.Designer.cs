using System;

namespace TerraIncognita.Properties {


	[global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "8.0.0.0")]
	internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {

		private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

		public static Settings Default {
			get {
				return defaultInstance;
			}
		}

		[global::System.Configuration.UserScopedSettingAttribute()]
		[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[global::System.Configuration.DefaultSettingValueAttribute("0")]
		public double latitude {
			get {
				return ((double)(this["latitude"]));
			}
			set {
				this["latitude"] = value;
			}
		}

		[global::System.Configuration.UserScopedSettingAttribute()]
		[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[global::System.Configuration.DefaultSettingValueAttribute("0")]
		public double longitude {
			get {
				return ((double)(this["longitude"]));
			}
			set {
				this["longitude"] = value;
			}
		}

		[global::System.Configuration.UserScopedSettingAttribute()]
		[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[global::System.Configuration.DefaultSettingValueAttribute("")]
		public string mapsource {
			get {
				return ((string)(this["mapsource"]));
			}
			set {
				this["mapsource"] = value;
			}
		}

		[global::System.Configuration.UserScopedSettingAttribute()]
		[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[global::System.Configuration.DefaultSettingValueAttribute("0")]
		public int zoomlevel {
			get {
				return ((int)(this["zoomlevel"]));
			}
			set {
				this["zoomlevel"] = value;
			}
		}

		[global::System.Configuration.UserScopedSettingAttribute()]
		[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		public global::System.Drawing.Point windowlocation {
			get {
				return ((global::System.Drawing.Point)(this["windowlocation"]));
			}
			set {
				this["windowlocation"] = value;
			}
		}

		[global::System.Configuration.UserScopedSettingAttribute()]
		[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[global::System.Configuration.DefaultSettingValueAttribute("640, 340")]
		public global::System.Drawing.Size windowsize {
			get {
				return ((global::System.Drawing.Size)(this["windowsize"]));
			}
			set {
				this["windowsize"] = value;
			}
		}

		[global::System.Configuration.UserScopedSettingAttribute()]
		[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[global::System.Configuration.DefaultSettingValueAttribute("True")]
		public bool upgrade {
			get {
				return ((bool)(this["upgrade"]));
			}
			set {
				this["upgrade"] = value;
			}
		}

		[global::System.Configuration.UserScopedSettingAttribute()]
		[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[global::System.Configuration.DefaultSettingValueAttribute("1000")]
		public int areaperimeter {
			get {
				return ((int)(this["areaperimeter"]));
			}
			set {
				this["areaperimeter"] = value;
			}
		}

		[global::System.Configuration.UserScopedSettingAttribute()]
		[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		public global::System.Collections.Specialized.StringCollection maplayers {
			get {
				return ((global::System.Collections.Specialized.StringCollection)(this["maplayers"]));
			}
			set {
				this["maplayers"] = value;
			}
		}

		public Settings() {
			if(this.upgrade) {
				try {
					this.Upgrade();
					this.upgrade = false;
					this.Save();
				} catch(Exception) {
				}
			}
		}

		private void SettingChangingEventHandler(object sender, global::System.Configuration.SettingChangingEventArgs e) {
		}

		private void SettingsSavingEventHandler(object sender, global::System.ComponentModel.CancelEventArgs e) {
		}
	}
}
