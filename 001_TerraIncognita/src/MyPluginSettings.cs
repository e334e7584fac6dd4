using System.Collections.Generic;

namespace TerraIncognita
{
	/// <summary>
	/// The usual ISettings: the values start as the defaults, and what is handed to Settings is
	/// merged into them, so a part may be given only the entries that changed.
	/// </summary>
	public class MyPluginSettings : ISettings
	{
		protected Dictionary<string, object> m_settings;

		public virtual string HumanName
		{
			get { return GetType().Name; }
		}

		public virtual string FileName
		{
			get { return GetType().FullName; }
		}

		/// <summary>
		/// Null when the part has no settings.
		/// </summary>
		public virtual Dictionary<string, object> GetDefaultSettings()
		{
			return null;
		}

		public virtual Dictionary<string, object> Settings
		{
			get
			{
				if (m_settings == null)
					m_settings = GetDefaultSettings();
				return m_settings;
			}
			set
			{
				Dictionary<string, object> current = Settings;
				if (value == null || current == null || value == current)
					return;
				foreach (KeyValuePair<string, object> pair in value)
					current[pair.Key] = pair.Value;
			}
		}
	}
}
