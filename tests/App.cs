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
