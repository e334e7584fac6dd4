/*
 * Shows one shared "please wait" window for serial transfers, reached only through static members.
 * Create builds and shows it on the main window's UI thread, Message updates its label, and Close
 * closes and disposes it. Message and Close use the stored instance, so Create must run first. A
 * user close is cancelled and the window only hidden, which IsClosed reports as true.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Reflection;

namespace GarminOldDevice
{
	public class FormWait : Form
	{
		private static FormWait m_formWait;
		private Form m_parent;
		private bool m_closed;
		private System.ComponentModel.IContainer components;
		private Label label1;

		public static void Create()
		{
			Form parent = (Form)TerraIncognita.FormMainUI.Win32Window;
			if(parent.InvokeRequired)
			{
				// Re-enters on the UI thread so the form is created on the thread that owns the
				// main window.
				parent.Invoke(new MethodInvoker(Create));
				return;
			}
			m_formWait = new FormWait();
			m_formWait.m_parent = parent;
			m_formWait.Show();
		}
		public static new void Close()
		{
			if(m_formWait.InvokeRequired)
			{
				m_formWait.Invoke(new MethodInvoker(Close));
				return;
			}
			((Form)m_formWait).Close();
			m_formWait.Dispose();
			m_formWait = null;
		}
		public static string Message { set { m_formWait.SetMessage(value); } }
		public static bool IsClosed { get { return m_formWait == null || m_formWait.m_closed; } }

		private void SetMessage(string message)
		{
			if(this.InvokeRequired)
			{
				delegateSetMessage d = new delegateSetMessage(this.SetMessage);
				// BeginInvoke lets a worker thread post the text without waiting for the UI.
				this.BeginInvoke(d, message);
				return;
			}
			label1.Text = message;
		}

		private delegate void delegateSetMessage(string message);

		private FormWait()
		{
			InitializeComponent();
			label1.Text = String.Empty;
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			// Centres the window on the parent: a parent at (100,50) sized 800x600 has centre
			// (500,350), and half this form's size is subtracted from that.
			Point pt = new Point(m_parent.Location.X + m_parent.Width / 2, m_parent.Location.Y + m_parent.Height / 2);
			this.StartPosition = FormStartPosition.Manual;
			this.Location = new Point(pt.X - Width / 2, pt.Y - Height / 2);
		}

		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			m_closed = true;
			base.OnClosing(e);
			// Cancelling keeps the instance alive, so Close can still dispose it later.
			e.Cancel = true;
			this.Hide();
		}

		protected override void Dispose(bool disposing)
		{
			if(disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.label1 = new Label();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new Point(12, 9);
			this.label1.Name = "label1";
			this.label1.Size = new Size(35, 13);
			this.label1.TabIndex = 0;
			this.label1.Text = "label1";
			// 
			// FormWait
			// 
			this.AutoScaleDimensions = new SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new Size(216, 35);
			this.Controls.Add(this.label1);
			this.FormBorderStyle = FormBorderStyle.SizableToolWindow;
			this.Name = "FormWait";
			this.ShowInTaskbar = false;
			this.Text = "Garmin Serial Communication";
			this.TopMost = true;
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
