using System;
using System.Windows.Forms;
using System.Drawing;

namespace TerraIncognita
{
	internal class FormWptColor : Form
	{
		private System.ComponentModel.IContainer components = null;
		private Button BtnOk;
		private Button BtnCancel;
		private Label label1;
		private Label label3;
		private Button BtnTextColor;
		private Button BtnBackground;
		private Button BtnFont;
		private Label LblIconSize;
		private TrackBar TrackIconSize;
		
		/// <summary>
		/// This must be set before the form is shown, because OnLoad reads it without a null check.
		/// </summary>
		internal Waypoint Waypoint = null; // real waypoint, only edited on success

		public FormWptColor()
		{
			InitializeComponent();
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);

			// Show the waypoint colors, but use defaults, if the waypoint uses defaults
			BtnTextColor.BackColor = (Waypoint.colorWaypoint.IsEmpty ? MainClass.WptTrack.DefaultColorWaypoint : Waypoint.colorWaypoint);
			// The tag keeps the default colour. BtnOk_Click compares against it to decide whether
			// to save "empty", and BtnColor_Click offers it as a custom colour.
			BtnTextColor.Tag = MainClass.WptTrack.DefaultColorWaypoint;

			BtnBackground.BackColor = (Waypoint.colorWaypointBackground.IsEmpty ? MainClass.WptTrack.DefaultColorWaypointBackground : Waypoint.colorWaypointBackground);
			BtnBackground.Tag = MainClass.WptTrack.DefaultColorWaypointBackground;

			// Same with the font
			BtnFont.Tag = (Waypoint.fontWaypointText == null ? MainClass.WptTrack.DefaultFontWaypointText : Waypoint.fontWaypointText);
			FontConverter fc = new FontConverter();
			Languages.TranslateForm(this);
			BtnFont.Text = fc.ConvertToInvariantString(BtnFont.Tag);

			// The trackbar shows the icon scale percentage on a logarithmic scale
			float s = (Waypoint.iconScale > 0 ? Waypoint.iconScale : MainClass.WptTrack.DefaultIconScale);
			// The trackbar value is ln(percent) * 20.846, so its range 48..144 covers about 10% to
			// 1000%, and 96 is about 100%. A scale outside that range makes the Value setter throw
			// ArgumentOutOfRangeException.
			TrackIconSize.Value = (int)Math.Round(Math.Log(s) * 20.846);
			// This fills LblIconSize.Tag and its text up front. BtnOk_Click casts that Tag to int
			// even if the slider was never moved.
			TrackIconSize_Scroll(null, null);
		}
		
		private void BtnOk_Click(object sender, EventArgs e)
		{
			// We ok'ed, save changes to waypoint

			// Text color defaults to empty, default colors change, if WPT defaults changed
			Color oldc = (Waypoint.colorWaypoint.IsEmpty ? MainClass.WptTrack.DefaultColorWaypoint : Waypoint.colorWaypoint);

			if (oldc != BtnTextColor.BackColor)
			{
				// The colors really changed. To preserve the operation, if the waypoint default
				// later changes, don't save the color offered, but if the dialog for button showed default
				// save empty
				if (BtnTextColor.BackColor == (Color)BtnTextColor.Tag)
					Waypoint.colorWaypoint = Color.Empty;
				else
					Waypoint.colorWaypoint = BtnTextColor.BackColor;
			}

			// Background color defaults to empty, default colors change, if WPT defaults changed
			oldc = (Waypoint.colorWaypointBackground.IsEmpty ? MainClass.WptTrack.DefaultColorWaypointBackground : Waypoint.colorWaypointBackground);

			// Alpha 0 (transparent) is left alone. Every other background colour gets alpha 192,
			// and this happens before the comparison with the old value.
			if (BtnBackground.BackColor.A > 0)
				BtnBackground.BackColor = Color.FromArgb(192, BtnBackground.BackColor); // limit maximum alpha

			if (oldc != BtnBackground.BackColor)
			{
				// The colors really changed. To preserve the operation, if the waypoint default
				// later changes, don't save the color offered, but if the dialog for button showed default
				// save empty
				if (BtnBackground.BackColor == (Color)BtnBackground.Tag)
					Waypoint.colorWaypointBackground = Color.Empty;
				else
					Waypoint.colorWaypointBackground = BtnBackground.BackColor;
			}

			// Font defaults to null
			Font f = MainClass.WptTrack.DefaultFontWaypointText;

			// This is a reference comparison. An untouched button still holds the very same Font
			// object in its tag. A font picked in the dialog is always a new object and is saved
			// explicitly, even if it matches the default.
			if (f != (Font)BtnFont.Tag)
				Waypoint.fontWaypointText = (Font)BtnFont.Tag; // we edit, if the font really changed

			// Icon scale defaults to 0 (WPT defaults applied later)
			if ((int)LblIconSize.Tag != MainClass.WptTrack.DefaultIconScale)
				Waypoint.iconScale = (int)LblIconSize.Tag;
			else
				Waypoint.iconScale = 0;

			// We ok'ed, the caller should redraw
			DialogResult = DialogResult.OK;
			Close();
		}

		private void BtnCancel_Click(object sender, EventArgs e)
		{
			// Don't touch the waypoint and close
			DialogResult = DialogResult.Cancel;
			Close();	
		}

        /// <summary>
        /// Clicking a color button opens the selection dialog
        /// </summary>
        private void BtnColor_Click(object sender, EventArgs e)
		{
			ColorDialog cd = new ColorDialog();

			// cannot get the default color out of the color button, so it is stored in the tag
			Color c = Color.FromArgb(255, ((Control)sender).BackColor);
			Color d = (Color)((Control)sender).Tag;

			// Custom colours are 0x00BBGGRR values. The first entry is R=223, G=224, B=225, the
			// marker colour that is turned into Color.Transparent below.
			cd.CustomColors = new int[3] 
						{ 0xE1E0DF, c.R | c.G << 8 | c.B << 16, d.R | d.G << 8 | d.B << 16 };
			cd.Color = c;

			if (cd.ShowDialog() == DialogResult.OK)
			{
				// Check the magic color, which allows Color.Transparent explicitly
				if (cd.Color.ToArgb() == Color.FromArgb(223, 224, 225).ToArgb())
					cd.Color = Color.Transparent;

				((Control)sender).BackColor = cd.Color;
			}
		}

        /// <summary>
        /// Clicking a font button opens the selection dialog
        /// </summary>
        private void BtnFont_Click(object sender, EventArgs e)
		{
			FontDialog fd = new FontDialog();

			fd.Font = (Font)((Control)sender).Tag;

			if (fd.ShowDialog(this) == DialogResult.OK)
			{
				// Must store it than into both text and tag, so we retain value 
				// even, if the text field is changed by the user
				((Control)sender).Tag = fd.Font;
				FontConverter fc = new FontConverter();
				((Control)sender).Text = fc.ConvertToInvariantString(fd.Font);
			}		
		}

        /// <summary>
        /// Changing the trackbar changes icon scale in tag
        /// </summary>
        private void TrackIconSize_Scroll(object sender, EventArgs e)
		{
			// The trackbar value is the natural logarithm of the percentage, scaled by 20.846
			int s = (int)Math.Round(Math.Exp(TrackIconSize.Value / 20.846));
			// The tag keeps the integer percent for BtnOk_Click, independent of the translated
			// label text.
			LblIconSize.Tag = s;
			LblIconSize.Text = string.Format(Languages.TranslateText("Icon size") + "\n{0}%", s);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.BtnOk = new System.Windows.Forms.Button();
            this.BtnCancel = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.BtnTextColor = new System.Windows.Forms.Button();
            this.BtnBackground = new System.Windows.Forms.Button();
            this.BtnFont = new System.Windows.Forms.Button();
            this.LblIconSize = new System.Windows.Forms.Label();
            this.TrackIconSize = new System.Windows.Forms.TrackBar();
            ((System.ComponentModel.ISupportInitialize)(this.TrackIconSize)).BeginInit();
            this.SuspendLayout();
            // 
            // BtnOk
            // 
            this.BtnOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.BtnOk.Location = new System.Drawing.Point(185, 118);
            this.BtnOk.Name = "BtnOk";
            this.BtnOk.Size = new System.Drawing.Size(75, 23);
            this.BtnOk.TabIndex = 16;
            this.BtnOk.Text = "Ok";
            this.BtnOk.UseVisualStyleBackColor = true;
            this.BtnOk.Click += new System.EventHandler(this.BtnOk_Click);
            // 
            // BtnCancel
            // 
            this.BtnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.BtnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.BtnCancel.Location = new System.Drawing.Point(104, 118);
            this.BtnCancel.Name = "BtnCancel";
            this.BtnCancel.Size = new System.Drawing.Size(75, 23);
            this.BtnCancel.TabIndex = 15;
            this.BtnCancel.Text = "Cancel";
            this.BtnCancel.UseVisualStyleBackColor = true;
            this.BtnCancel.Click += new System.EventHandler(this.BtnCancel_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 17);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(54, 13);
            this.label1.TabIndex = 17;
            this.label1.Text = "Text color";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(12, 46);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(49, 13);
            this.label3.TabIndex = 19;
            this.label3.Text = "Text font";
            // 
            // BtnTextColor
            // 
            this.BtnTextColor.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.BtnTextColor.Location = new System.Drawing.Point(95, 12);
            this.BtnTextColor.Name = "BtnTextColor";
            this.BtnTextColor.Size = new System.Drawing.Size(75, 23);
            this.BtnTextColor.TabIndex = 20;
            this.BtnTextColor.Text = "text color";
            this.BtnTextColor.UseVisualStyleBackColor = false;
            this.BtnTextColor.Click += new System.EventHandler(this.BtnColor_Click);
            // 
            // BtnBackground
            // 
            this.BtnBackground.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.BtnBackground.Location = new System.Drawing.Point(176, 12);
            this.BtnBackground.Name = "BtnBackground";
            this.BtnBackground.Size = new System.Drawing.Size(75, 23);
            this.BtnBackground.TabIndex = 21;
            this.BtnBackground.Text = "background";
            this.BtnBackground.UseVisualStyleBackColor = true;
            this.BtnBackground.Click += new System.EventHandler(this.BtnColor_Click);
            // 
            // BtnFont
            // 
            this.BtnFont.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.BtnFont.Location = new System.Drawing.Point(95, 41);
            this.BtnFont.Name = "BtnFont";
            this.BtnFont.Size = new System.Drawing.Size(156, 23);
            this.BtnFont.TabIndex = 22;
            this.BtnFont.Text = "font";
            this.BtnFont.UseVisualStyleBackColor = true;
            this.BtnFont.Click += new System.EventHandler(this.BtnFont_Click);
            // 
            // LblIconSize
            // 
            this.LblIconSize.AutoSize = true;
            this.LblIconSize.Location = new System.Drawing.Point(12, 81);
            this.LblIconSize.Name = "LblIconSize";
            this.LblIconSize.Size = new System.Drawing.Size(49, 13);
            this.LblIconSize.TabIndex = 23;
            this.LblIconSize.Text = "Icon size";
            // 
            // TrackIconSize
            // 
            this.TrackIconSize.LargeChange = 10;
            this.TrackIconSize.Location = new System.Drawing.Point(95, 70);
            this.TrackIconSize.Maximum = 144;
            this.TrackIconSize.Minimum = 48;
            this.TrackIconSize.Name = "TrackIconSize";
            this.TrackIconSize.Size = new System.Drawing.Size(156, 45);
            this.TrackIconSize.TabIndex = 24;
            this.TrackIconSize.TickStyle = System.Windows.Forms.TickStyle.None;
            this.TrackIconSize.Value = 92;
            this.TrackIconSize.Scroll += new System.EventHandler(this.TrackIconSize_Scroll);
            // 
            // FormWptColor
            // 
            this.AcceptButton = this.BtnOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.BtnCancel;
            this.ClientSize = new System.Drawing.Size(272, 150);
            this.Controls.Add(this.TrackIconSize);
            this.Controls.Add(this.LblIconSize);
            this.Controls.Add(this.BtnFont);
            this.Controls.Add(this.BtnBackground);
            this.Controls.Add(this.BtnTextColor);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.BtnCancel);
            this.Controls.Add(this.BtnOk);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "FormWptColor";
            this.Text = "Waypoint Color";
            ((System.ComponentModel.ISupportInitialize)(this.TrackIconSize)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

		}
		#endregion Windows Form Designer generated code
    }
}
