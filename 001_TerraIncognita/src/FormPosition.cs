/*
 * Edits one latitude/longitude pair through a position input box that uses the position format
 * from the settings, and sizes the window to that box when it loads.
 */
using System;
using System.Windows.Forms;

namespace TerraIncognita
{
	/// <summary>
	/// Go to ▸ GPS position: the position is entered in the position format of the settings.
	/// </summary>
	internal class FormPosition : Form
	{
		private UniversalCoordinateInputBox CtlPosition;
		private Button BtnOk;
		private Button BtnCancel;

		public FormPosition()
		{
			InitializeComponent();
			Languages.TranslateForm(this);
		}

		public double Latitude
		{
			get { return CtlPosition.Position.latitude; }
			// Each setter rebuilds the whole position, taking the other coordinate from what the
			// box currently reports.
			set { CtlPosition.Position = new EarthPosition(value, Longitude); }
		}

		public double Longitude
		{
			get { return CtlPosition.Position.longitude; }
			set { CtlPosition.Position = new EarthPosition(Latitude, value); }
		}

		protected override void OnLoad(EventArgs e)
		{
			// After the base load the window is made at least 180 pixels wide plus a 12-pixel
			// margin, with 41 pixels below the box for the bottom-anchored buttons.
			base.OnLoad(e);
			// The input box takes its size from the format only when it loads.
			ClientSize = new System.Drawing.Size(Math.Max(CtlPosition.Right, 180) + 12, CtlPosition.Bottom + 41);
		}

		private void InitializeComponent()
		{
			this.CtlPosition = new TerraIncognita.UniversalCoordinateInputBox();
			this.BtnOk = new System.Windows.Forms.Button();
			this.BtnCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// CtlPosition
			// 
			this.CtlPosition.Format = MainClass.Instance.PositionFormatString;
			this.CtlPosition.Location = new System.Drawing.Point(12, 12);
			this.CtlPosition.Name = "CtlPosition";
			this.CtlPosition.TabIndex = 0;
			// 
			// BtnOk
			// 
			this.BtnOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.BtnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.BtnOk.Location = new System.Drawing.Point(124, 168);
			this.BtnOk.Name = "BtnOk";
			this.BtnOk.Size = new System.Drawing.Size(75, 23);
			this.BtnOk.TabIndex = 1;
			this.BtnOk.Text = "Ok";
			this.BtnOk.UseVisualStyleBackColor = true;
			// 
			// BtnCancel
			// 
			this.BtnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.BtnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.BtnCancel.Location = new System.Drawing.Point(205, 168);
			this.BtnCancel.Name = "BtnCancel";
			this.BtnCancel.Size = new System.Drawing.Size(75, 23);
			this.BtnCancel.TabIndex = 2;
			this.BtnCancel.Text = "Cancel";
			this.BtnCancel.UseVisualStyleBackColor = true;
			// 
			// FormPosition
			// 
			this.AcceptButton = this.BtnOk;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.BtnCancel;
			this.ClientSize = new System.Drawing.Size(292, 203);
			this.Controls.Add(this.CtlPosition);
			this.Controls.Add(this.BtnOk);
			this.Controls.Add(this.BtnCancel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Name = "FormPosition";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "GPS position";
			this.ResumeLayout(false);
		}
	}
}
