/*
 * Starts the Windows Forms application by running the main form with the command-line arguments.
 */
using System;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Reflection;

namespace TerraIncognita {
	[Obfuscation(Exclude = true, ApplyToMembers = false)]
	static class Program {
		/// <summary>
		/// Der Haupteinstiegspunkt für die Anwendung.
		/// </summary>
		[STAThread]
		static void Main(string[] args) {
			Application.EnableVisualStyles();
			// Must run before any window is created, so it comes ahead of `Application.Run`.
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new FormMainUI(args));
		}

	}
}
