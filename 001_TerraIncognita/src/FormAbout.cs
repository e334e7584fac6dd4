/*
 * Dialog that appends MainClass.Version to the version label, runs the form through
 * Languages.TranslateForm, closes on Ok, and passes the link label's text to Process.Start.
 */
namespace TerraIncognita {
	using System;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.Drawing;
	using System.Windows.Forms;

	/// <summary>
	/// about form
	/// </summary>
	internal class FormAbout : Form {
		private IContainer components;
		private Button BtnOk;
		private Label LblVersion;
		private Label LblAbout;
		private Label LblCopyright;
		private LinkLabel LblWeb;
		private PictureBox pictureBox1;
		private Label LblRegistered;
		private Panel panel1;
		private PictureBox pictureBox2;

		public FormAbout() {
			this.InitializeComponent();

			// Appends with a space to the designer text "Version".
			this.LblVersion.Text += " " + MainClass.Version;

			Languages.TranslateForm(this);
		}

		void BtnOk_Click(object sender, EventArgs e) {
			this.Close();
		}

		void LblWeb_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e) {
			// Passes the label's own text rather than a link target, so changing LblWeb.Text
			// changes what is opened.
			Process.Start(((LinkLabel) sender).Text);
		}

		protected override void Dispose(bool disposing) {
			if (disposing && this.components != null) {
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent() {
			var resources = new ComponentResourceManager(typeof(FormAbout));
			this.BtnOk = new Button();
			this.LblVersion = new Label();
			this.LblAbout = new Label();
			this.LblCopyright = new Label();
			this.LblWeb = new LinkLabel();
			this.pictureBox1 = new PictureBox();
			this.LblRegistered = new Label();
			this.panel1 = new Panel();
			this.pictureBox2 = new PictureBox();
			((ISupportInitialize) this.pictureBox1).BeginInit();
			this.panel1.SuspendLayout();
			((ISupportInitialize) this.pictureBox2).BeginInit();
			this.SuspendLayout();
			//
			// BtnOk
			//
			this.BtnOk.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			this.BtnOk.Location = new Point(195, 3);
			this.BtnOk.Name = "BtnOk";
			this.BtnOk.Size = new Size(75, 23);
			this.BtnOk.TabIndex = 0;
			this.BtnOk.Text = "Ok";
			this.BtnOk.UseVisualStyleBackColor = true;
			this.BtnOk.Click += this.BtnOk_Click;
			//
			// LblVersion
			//
			this.LblVersion.AutoSize = true;
			this.LblVersion.Location = new Point(12, 273);
			this.LblVersion.Name = "LblVersion";
			this.LblVersion.Size = new Size(42, 13);
			this.LblVersion.TabIndex = 1;
			this.LblVersion.Text = "Version";
			//
			// LblAbout
			//
			this.LblAbout.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.LblAbout.Location = new Point(12, 9);
			this.LblAbout.Name = "LblAbout";
			this.LblAbout.Size = new Size(258, 85);
			this.LblAbout.TabIndex = 2;
			this.LblAbout.Text = resources.GetString("LblAbout.Text");
			//
			// LblCopyright
			//
			this.LblCopyright.AutoSize = true;
			this.LblCopyright.Location = new Point(12, 292);
			this.LblCopyright.Name = "LblCopyright";
			this.LblCopyright.Size = new Size(203, 13);
			this.LblCopyright.TabIndex = 3;
			this.LblCopyright.Text = "Copyright (c) 2010-2015 by Jan Novak";
			//
			// LblWeb
			//
			this.LblWeb.AutoSize = true;
			this.LblWeb.Location = new Point(12, 311);
			this.LblWeb.Name = "LblWeb";
			this.LblWeb.Size = new Size(229, 13);
			this.LblWeb.TabIndex = 4;
			this.LblWeb.TabStop = true;
			this.LblWeb.Text = "http://project.example/";
			this.LblWeb.LinkClicked += this.LblWeb_LinkClicked;
			//
			// pictureBox1
			//
			this.pictureBox1.Image = (Image) resources.GetObject("pictureBox1.Image");
			this.pictureBox1.Location = new Point(12, 97);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new Size(256, 170);
			this.pictureBox1.SizeMode = PictureBoxSizeMode.CenterImage;
			this.pictureBox1.TabIndex = 5;
			this.pictureBox1.TabStop = false;
			//
			// LblRegistered
			//
			this.LblRegistered.Location = new Point(12, 336);
			this.LblRegistered.Name = "LblRegistered";
			this.LblRegistered.Size = new Size(258, 49);
			this.LblRegistered.TabIndex = 6;
			this.LblRegistered.Text = "program is distributed under the terms of the GNU General Public License";
			//
			// panel1
			//
			this.panel1.Controls.Add(this.BtnOk);
			this.panel1.Dock = DockStyle.Bottom;
			this.panel1.Location = new Point(0, 388);
			this.panel1.Name = "panel1";
			this.panel1.Size = new Size(282, 32);
			this.panel1.TabIndex = 7;
			//
			// pictureBox2
			//
			this.pictureBox2.Image = TerraIncognita.Properties.Resources.icon;
			this.pictureBox2.Location = new Point(15, 187);
			this.pictureBox2.Name = "pictureBox2";
			this.pictureBox2.Size = new Size(64, 64);
			this.pictureBox2.TabIndex = 8;
			this.pictureBox2.TabStop = false;
			//
			// FormAbout
			//
			this.AutoScaleDimensions = new SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new Size(282, 420);
			this.ControlBox = false;
			this.Controls.Add(this.pictureBox2);
			this.Controls.Add(this.panel1);
			this.Controls.Add(this.LblRegistered);
			this.Controls.Add(this.pictureBox1);
			this.Controls.Add(this.LblWeb);
			this.Controls.Add(this.LblCopyright);
			this.Controls.Add(this.LblAbout);
			this.Controls.Add(this.LblVersion);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.Name = "FormAbout";
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "About Terra Incognita";
			((ISupportInitialize) this.pictureBox1).EndInit();
			this.panel1.ResumeLayout(false);
			((ISupportInitialize) this.pictureBox2).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
