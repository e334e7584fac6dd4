namespace TerraIncognita.Properties {


	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0")]
	[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
	[global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
	internal class Resources {

		private static global::System.Resources.ResourceManager resourceMan;

		private static global::System.Globalization.CultureInfo resourceCulture;

		[global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
		internal Resources() {
		}

		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static global::System.Resources.ResourceManager ResourceManager {
			get {
				if(object.ReferenceEquals(resourceMan, null)) {
					global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("TerraIncognita.Properties.Resources", typeof(Resources).Assembly);
					resourceMan = temp;
				}
				return resourceMan;
			}
		}

		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static global::System.Globalization.CultureInfo Culture {
			get {
				return resourceCulture;
			}
			set {
				resourceCulture = value;
			}
		}

		internal static global::System.Drawing.Bitmap arrow_down {
			get {
				object obj = ResourceManager.GetObject("arrow_down", resourceCulture);
				return ((global::System.Drawing.Bitmap)(obj));
			}
		}

		internal static global::System.Drawing.Bitmap arrow_up {
			get {
				object obj = ResourceManager.GetObject("arrow_up", resourceCulture);
				return ((global::System.Drawing.Bitmap)(obj));
			}
		}

		internal static global::System.Drawing.Bitmap button_border {
			get {
				object obj = ResourceManager.GetObject("button_border", resourceCulture);
				return ((global::System.Drawing.Bitmap)(obj));
			}
		}

		internal static global::System.Drawing.Bitmap colors {
			get {
				object obj = ResourceManager.GetObject("colors", resourceCulture);
				return ((global::System.Drawing.Bitmap)(obj));
			}
		}

		internal static global::System.Drawing.Bitmap compare {
			get {
				object obj = ResourceManager.GetObject("compare", resourceCulture);
				return ((global::System.Drawing.Bitmap)(obj));
			}
		}

		internal static global::System.Drawing.Bitmap compass {
			get {
				object obj = ResourceManager.GetObject("compass", resourceCulture);
				return ((global::System.Drawing.Bitmap)(obj));
			}
		}

		internal static global::System.Drawing.Bitmap edit {
			get {
				object obj = ResourceManager.GetObject("edit", resourceCulture);
				return ((global::System.Drawing.Bitmap)(obj));
			}
		}

		internal static global::System.Drawing.Bitmap icon {
			get {
				object obj = ResourceManager.GetObject("icon", resourceCulture);
				return ((global::System.Drawing.Bitmap)(obj));
			}
		}

		internal static global::System.Drawing.Bitmap leones {
			get {
				object obj = ResourceManager.GetObject("leones", resourceCulture);
				return ((global::System.Drawing.Bitmap)(obj));
			}
		}

		internal static global::System.Drawing.Bitmap merge {
			get {
				object obj = ResourceManager.GetObject("merge", resourceCulture);
				return ((global::System.Drawing.Bitmap)(obj));
			}
		}

		internal static global::System.Drawing.Bitmap save {
			get {
				object obj = ResourceManager.GetObject("save", resourceCulture);
				return ((global::System.Drawing.Bitmap)(obj));
			}
		}

		internal static global::System.Drawing.Bitmap save_all {
			get {
				object obj = ResourceManager.GetObject("save_all", resourceCulture);
				return ((global::System.Drawing.Bitmap)(obj));
			}
		}

		internal static global::System.Drawing.Bitmap selection {
			get {
				object obj = ResourceManager.GetObject("selection", resourceCulture);
				return ((global::System.Drawing.Bitmap)(obj));
			}
		}

		internal static global::System.Drawing.Bitmap sort_distance {
			get {
				object obj = ResourceManager.GetObject("sort_distance", resourceCulture);
				return ((global::System.Drawing.Bitmap)(obj));
			}
		}

		internal static global::System.Drawing.Bitmap sort_name {
			get {
				object obj = ResourceManager.GetObject("sort_name", resourceCulture);
				return ((global::System.Drawing.Bitmap)(obj));
			}
		}

		internal static global::System.Drawing.Bitmap sort_time {
			get {
				object obj = ResourceManager.GetObject("sort_time", resourceCulture);
				return ((global::System.Drawing.Bitmap)(obj));
			}
		}

		internal static global::System.Drawing.Bitmap time_replay {
			get {
				object obj = ResourceManager.GetObject("time_replay", resourceCulture);
				return ((global::System.Drawing.Bitmap)(obj));
			}
		}

		internal static global::System.Drawing.Bitmap track {
			get {
				object obj = ResourceManager.GetObject("track", resourceCulture);
				return ((global::System.Drawing.Bitmap)(obj));
			}
		}

		internal static global::System.Drawing.Bitmap track_delete {
			get {
				object obj = ResourceManager.GetObject("track_delete", resourceCulture);
				return ((global::System.Drawing.Bitmap)(obj));
			}
		}

		internal static global::System.Drawing.Bitmap watermark {
			get {
				object obj = ResourceManager.GetObject("watermark", resourceCulture);
				return ((global::System.Drawing.Bitmap)(obj));
			}
		}

		internal static global::System.Drawing.Bitmap waypoint {
			get {
				object obj = ResourceManager.GetObject("waypoint", resourceCulture);
				return ((global::System.Drawing.Bitmap)(obj));
			}
		}

		internal static global::System.Drawing.Bitmap waypoint_delete {
			get {
				object obj = ResourceManager.GetObject("waypoint_delete", resourceCulture);
				return ((global::System.Drawing.Bitmap)(obj));
			}
		}

		internal static global::System.Drawing.Bitmap zoom_in {
			get {
				object obj = ResourceManager.GetObject("zoom_in", resourceCulture);
				return ((global::System.Drawing.Bitmap)(obj));
			}
		}

		internal static global::System.Drawing.Bitmap zoom_out {
			get {
				object obj = ResourceManager.GetObject("zoom_out", resourceCulture);
				return ((global::System.Drawing.Bitmap)(obj));
			}
		}
	}
}
