/*
 * Shows the JNX save options in a dialog whose properties read the controls as they stand. The
 * zoom levels and detail level are kept as raw text, while Visibility converts between
 * semicolon-separated text and an int array.
 */
using System;
using System.Globalization;
using System.Windows.Forms;
using TerraIncognita;

namespace JnxMaps
{
	/// <summary>
	/// The JNX save options: the zoom levels to save ("1;3;5"), the visibility of each level in
	/// hundredths ("50;100;..."), the product id and name, the detail level text and the image
	/// contrast {value, mid level}.
	/// </summary>
	internal class FormConfigure : Form
	{
		private Label LblZoomLevels;
		private Label LblVisibility;
		private Label LblProductID;
		private Label LblProductName;
		private Label LblDetailLevel;
		private Label LblContrast;
		private TextBox TbZoomLevels;
		private TextBox TbVisibility;
		private NumericUpDown NumProductID;
		private TextBox TbProductName;
		private TextBox TbDetailLevel;
		private NumericUpDown NumContrast;
		private NumericUpDown NumMidLevel;
		private Button BtnOk;
		private Button BtnCancel;

		public FormConfigure()
		{
			InitializeComponent();
			// Runs after InitializeComponent, because the controls and their texts must exist
			// before they can be translated.
			Languages.TranslateForm(this);
		}

		public string ZoomLevels
		{
			get { return TbZoomLevels.Text; }
			set { TbZoomLevels.Text = value; }
		}

		public string DetailLevel
		{
			get { return TbDetailLevel.Text; }
			set { TbDetailLevel.Text = value; }
		}

		/// <summary>
		/// Null when the field is empty; an entry that does not parse is 0.
		/// </summary>
		public int[] Visibility
		{
			get
			{
				if (TbVisibility.Text.Trim().Length == 0)
					return null;
				// Each part gives one entry, and one that fails to parse stays 0; "50;100;" yields
				// {50, 100, 0}.
				string[] parts = TbVisibility.Text.Split(';');
				int[] visibility = new int[parts.Length];
				for (int i = 0; i < parts.Length; i++)
					int.TryParse(parts[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out visibility[i]);
				return visibility;
			}
			set
			{
				// Invariant culture matches the getter's parsing, so the text reads back as the
				// same array.
				TbVisibility.Text = value == null ? string.Empty
					: string.Join(";", Array.ConvertAll(value, delegate(int v) { return v.ToString(CultureInfo.InvariantCulture); }));
			}
		}

		public int ProductID
		{
			// The control's range is 0 to 100000, with 101 as the default, so the cast cannot
			// overflow.
			get { return (int)NumProductID.Value; }
		}

		public string ProductName
		{
			get { return TbProductName.Text; }
		}

		public float[] ImageContrast
		{
			// Returns {contrast, mid level}: contrast runs from 0 to 5 and mid level from 0 to 1,
			// both in steps of 0.1, with defaults {1, 0.5}.
			get { return new float[] { (float)NumContrast.Value, (float)NumMidLevel.Value }; }
		}

		private void InitializeComponent()
		{
			this.LblZoomLevels = new System.Windows.Forms.Label();
			this.LblVisibility = new System.Windows.Forms.Label();
			this.LblProductID = new System.Windows.Forms.Label();
			this.LblProductName = new System.Windows.Forms.Label();
			this.LblDetailLevel = new System.Windows.Forms.Label();
			this.LblContrast = new System.Windows.Forms.Label();
			this.TbZoomLevels = new System.Windows.Forms.TextBox();
			this.TbVisibility = new System.Windows.Forms.TextBox();
			this.NumProductID = new System.Windows.Forms.NumericUpDown();
			this.TbProductName = new System.Windows.Forms.TextBox();
			this.TbDetailLevel = new System.Windows.Forms.TextBox();
			this.NumContrast = new System.Windows.Forms.NumericUpDown();
			this.NumMidLevel = new System.Windows.Forms.NumericUpDown();
			this.BtnOk = new System.Windows.Forms.Button();
			this.BtnCancel = new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize)(this.NumProductID)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.NumContrast)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.NumMidLevel)).BeginInit();
			this.SuspendLayout();
			// 
			// LblZoomLevels
			// 
			this.LblZoomLevels.AutoSize = true;
			this.LblZoomLevels.Location = new System.Drawing.Point(12, 15);
			this.LblZoomLevels.Name = "LblZoomLevels";
			this.LblZoomLevels.Text = "Zoom levels";
			// 
			// TbZoomLevels
			// 
			this.TbZoomLevels.Location = new System.Drawing.Point(130, 12);
			this.TbZoomLevels.Name = "TbZoomLevels";
			this.TbZoomLevels.Size = new System.Drawing.Size(180, 20);
			this.TbZoomLevels.TabIndex = 0;
			// 
			// LblVisibility
			// 
			this.LblVisibility.AutoSize = true;
			this.LblVisibility.Location = new System.Drawing.Point(12, 41);
			this.LblVisibility.Name = "LblVisibility";
			this.LblVisibility.Text = "Visibility";
			// 
			// TbVisibility
			// 
			this.TbVisibility.Location = new System.Drawing.Point(130, 38);
			this.TbVisibility.Name = "TbVisibility";
			this.TbVisibility.Size = new System.Drawing.Size(180, 20);
			this.TbVisibility.TabIndex = 1;
			// 
			// LblProductID
			// 
			this.LblProductID.AutoSize = true;
			this.LblProductID.Location = new System.Drawing.Point(12, 67);
			this.LblProductID.Name = "LblProductID";
			this.LblProductID.Text = "Product ID";
			// 
			// NumProductID
			// 
			this.NumProductID.Location = new System.Drawing.Point(130, 64);
			this.NumProductID.Maximum = new decimal(new int[] { 100000, 0, 0, 0 });
			this.NumProductID.Name = "NumProductID";
			this.NumProductID.Size = new System.Drawing.Size(80, 20);
			this.NumProductID.TabIndex = 2;
			this.NumProductID.Value = new decimal(new int[] { 101, 0, 0, 0 });
			// 
			// LblProductName
			// 
			this.LblProductName.AutoSize = true;
			this.LblProductName.Location = new System.Drawing.Point(12, 93);
			this.LblProductName.Name = "LblProductName";
			this.LblProductName.Text = "Product name";
			// 
			// TbProductName
			// 
			this.TbProductName.Location = new System.Drawing.Point(130, 90);
			this.TbProductName.Name = "TbProductName";
			this.TbProductName.Size = new System.Drawing.Size(180, 20);
			this.TbProductName.TabIndex = 3;
			this.TbProductName.Text = "Terra Incognita";
			// 
			// LblDetailLevel
			// 
			this.LblDetailLevel.AutoSize = true;
			this.LblDetailLevel.Location = new System.Drawing.Point(12, 119);
			this.LblDetailLevel.Name = "LblDetailLevel";
			this.LblDetailLevel.Text = "Detail level";
			// 
			// TbDetailLevel
			// 
			this.TbDetailLevel.Location = new System.Drawing.Point(130, 116);
			this.TbDetailLevel.Name = "TbDetailLevel";
			this.TbDetailLevel.Size = new System.Drawing.Size(180, 20);
			this.TbDetailLevel.TabIndex = 4;
			// 
			// LblContrast
			// 
			this.LblContrast.AutoSize = true;
			this.LblContrast.Location = new System.Drawing.Point(12, 145);
			this.LblContrast.Name = "LblContrast";
			this.LblContrast.Text = "Contrast, mid level";
			// 
			// NumContrast
			// 
			this.NumContrast.DecimalPlaces = 2;
			this.NumContrast.Increment = new decimal(new int[] { 1, 0, 0, 65536 });
			this.NumContrast.Location = new System.Drawing.Point(130, 142);
			this.NumContrast.Maximum = new decimal(new int[] { 5, 0, 0, 0 });
			this.NumContrast.Name = "NumContrast";
			this.NumContrast.Size = new System.Drawing.Size(80, 20);
			this.NumContrast.TabIndex = 5;
			this.NumContrast.Value = new decimal(new int[] { 1, 0, 0, 0 });
			// 
			// NumMidLevel
			// 
			this.NumMidLevel.DecimalPlaces = 2;
			this.NumMidLevel.Increment = new decimal(new int[] { 1, 0, 0, 65536 });
			this.NumMidLevel.Location = new System.Drawing.Point(230, 142);
			this.NumMidLevel.Maximum = new decimal(new int[] { 1, 0, 0, 0 });
			this.NumMidLevel.Name = "NumMidLevel";
			this.NumMidLevel.Size = new System.Drawing.Size(80, 20);
			this.NumMidLevel.TabIndex = 6;
			this.NumMidLevel.Value = new decimal(new int[] { 5, 0, 0, 65536 });
			// 
			// BtnOk
			// 
			this.BtnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.BtnOk.Location = new System.Drawing.Point(154, 176);
			this.BtnOk.Name = "BtnOk";
			this.BtnOk.Size = new System.Drawing.Size(75, 23);
			this.BtnOk.TabIndex = 7;
			this.BtnOk.Text = "Ok";
			this.BtnOk.UseVisualStyleBackColor = true;
			// 
			// BtnCancel
			// 
			this.BtnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.BtnCancel.Location = new System.Drawing.Point(235, 176);
			this.BtnCancel.Name = "BtnCancel";
			this.BtnCancel.Size = new System.Drawing.Size(75, 23);
			this.BtnCancel.TabIndex = 8;
			this.BtnCancel.Text = "Cancel";
			this.BtnCancel.UseVisualStyleBackColor = true;
			// 
			// FormConfigure
			// 
			this.AcceptButton = this.BtnOk;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.BtnCancel;
			this.ClientSize = new System.Drawing.Size(322, 211);
			this.Controls.Add(this.LblZoomLevels);
			this.Controls.Add(this.TbZoomLevels);
			this.Controls.Add(this.LblVisibility);
			this.Controls.Add(this.TbVisibility);
			this.Controls.Add(this.LblProductID);
			this.Controls.Add(this.NumProductID);
			this.Controls.Add(this.LblProductName);
			this.Controls.Add(this.TbProductName);
			this.Controls.Add(this.LblDetailLevel);
			this.Controls.Add(this.TbDetailLevel);
			this.Controls.Add(this.LblContrast);
			this.Controls.Add(this.NumContrast);
			this.Controls.Add(this.NumMidLevel);
			this.Controls.Add(this.BtnOk);
			this.Controls.Add(this.BtnCancel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Name = "FormConfigure";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Garmin JNX map";
			((System.ComponentModel.ISupportInitialize)(this.NumProductID)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.NumContrast)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.NumMidLevel)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
