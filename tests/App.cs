using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace TerraIncognita.Tests
{
	/// <summary>
	/// The program's main window, started once on a UI thread of its own as Program.Main starts
	/// it, with its settings in a folder of the tests' own. Calls go to that thread.
	/// </summary>
	internal static class App
	{
		private static FormMainUI s_form;
		private static readonly object s_lock = new object();

		internal static readonly string DataHome = Path.Combine(Path.GetTempPath(), "ti-home-" + Guid.NewGuid().ToString("N"));

		public static FormMainUI Form
		{
			get
			{
				lock (s_lock)
				{
					if (s_form == null)
						Start();
				}
				return s_form;
			}
		}

		private static void Start()
		{
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
			Console.WriteLine("entry: " + Assembly.GetEntryAssembly().Location);
			// The plug-ins, as Plugins.ScanPlugins hands them on, before the window shows.
			foreach (Type plugin in new Type[] { typeof(BsbKapMaps.MapSource), typeof(GMapsApiMaps.UserDefined), typeof(GoogleMaps.MapSourceSatellite), typeof(JnxMaps.MapSave), typeof(OziExplorerMaps.Ogf2MapsSource), typeof(GarminOldDevice.Device) })
			{
				foreach (Type t in plugin.Assembly.GetTypes())
				{
					if (t.IsPublic && t.IsClass && !t.IsAbstract && !MapSource.Assign(t, t.Assembly.Location) && !MapSave.Assign(t, t.Assembly.Location))
						Devices.Assign(t, t.Assembly.Location);
				}
			}
			ManualResetEvent shown = new ManualResetEvent(false);
			Thread ui = new Thread(delegate()
			{
				Application.EnableVisualStyles();
				FormMainUI form = new FormMainUI(new string[0]);
				form.Shown += delegate { shown.Set(); };
				s_form = form;
				Application.Run(form);
			});
			ui.SetApartmentState(ApartmentState.STA);
			ui.IsBackground = true;
			ui.Start();
			if (!shown.WaitOne(60000))
				throw new TimeoutException("the main window did not show");
			// Shown is raised as OnShown begins; what it does after (plug-ins, settings) is
			// done when the window's thread takes the next call.
			s_form.Invoke(new MethodInvoker(delegate { }));
		}

		public static void Run(Action action)
		{
			Form.Invoke(action);
		}

		public static T Run<T>(Func<T> function)
		{
			return (T)Form.Invoke(function);
		}

		/// <summary>
		/// A private method of the main window, run on its thread, as its menu or event would.
		/// </summary>
		public static object Call(string method, params object[] args)
		{
			return Run(delegate()
			{
				foreach (MethodInfo m in typeof(FormMainUI).GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public))
				{
					if (m.Name == method && m.GetParameters().Length == args.Length)
					{
						ParameterInfo[] ps = m.GetParameters();
						bool fits = true;
						for (int i = 0; i < ps.Length; i++)
							fits &= args[i] == null || ps[i].ParameterType.IsInstanceOfType(args[i]);
						if (fits)
							return m.Invoke(m.IsStatic ? null : s_form, args);
					}
				}
				throw new MissingMethodException(method);
			});
		}

		/// <summary>
		/// A control or field of the main window.
		/// </summary>
		public static T Field<T>(string name)
		{
			return (T)typeof(FormMainUI).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Form);
		}

		/// <summary>
		/// While the action runs on the window's thread, a dialog of the named type that opens is
		/// handed to answer, which sets its fields and closes it.
		/// </summary>
		public static void RunAnswering(string dialogType, Action<Form> answer, Action action)
		{
			Run(delegate()
			{
				System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
				timer.Interval = 100;
				timer.Tick += delegate
				{
					foreach (Form open in Application.OpenForms)
					{
						if (open.GetType().Name == dialogType && open.Visible)
						{
							timer.Stop();
							answer(open);
							return;
						}
					}
				};
				timer.Start();
				try
				{
					action();
				}
				finally
				{
					timer.Stop();
					timer.Dispose();
				}
			});
		}

		/// <summary>
		/// Waits, letting the window work, until the condition holds.
		/// </summary>
		public static bool WaitFor(Func<bool> condition, int milliseconds = 20000)
		{
			DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
			while (DateTime.Now < end)
			{
				if (Run(condition))
					return true;
				Thread.Sleep(50);
			}
			return false;
		}
	}
}
