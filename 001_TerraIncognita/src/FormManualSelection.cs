/*
 * Collects a position, a width and height in metres and an alignment for the caller to read once
 * the dialog closes. The alignment is the combo box index cast back to the enum. OnLoad stacks the
 * size rows below the position box once that box has its final height, then fits the window around
 * them.
 */
using System;
using System.Windows.Forms;

namespace TerraIncognita
{
	/// <summary>
	/// Selection ▸ Enter values: a rectangle of the given size in metres, placed by one of its
	/// corners or its centre at the given position.
	/// </summary>
	internal class FormManualSelection : Form
	{
		public enum enRectangleAlign { TopLeft, TopRight, BottomLeft, BottomRight, Center }

		private UniversalCoordinateInputBox CtlPosition;
		private Label LblWidth;
		private Label LblHeight;
		private Label LblAlignment;
		private NumericUpDown NumWidth;
		private NumericUpDown NumHeight;
		private ComboBox CbAlignment;
		private Button BtnOk;
		private Button BtnCancel;

		public FormManualSelection()
		{
			InitializeComponent();
			CbAlignment.Items.AddRange(Enum.GetNames(typeof(enRectangleAlign)));
			CbAlignment.SelectedIndex = (int)enRectangleAlign.Center;
			Languages.TranslateForm(this);
		}

		public EarthPosition LatLon
		{
			get { return CtlPosition.Position; }
			set { CtlPosition.Position = value; }
		}

		public double Width_m
		{
			get { return (double)NumWidth.Value; }
		}

		public double Height_m
		{
			get { return (double)NumHeight.Value; }
		}

		public enRectangleAlign Alignment
		{
			// This cast works only because the items are the enum names added in declaration
			// order; a different item order breaks the mapping.
			get { return (enRectangleAlign)CbAlignment.SelectedIndex; }
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			// The input box takes its size from the format only when it loads.
			int top = CtlPosition.Bottom + 6;
			foreach (Control c in new Control[] { LblWidth, NumWidth, LblHeight, NumHeight, LblAlignment, CbAlignment })
			{
				// Labels sit 3 pixels lower so they line up with their input. Only inputs advance
				// the row, by 26 pixels, so each label shares the row of the input that follows
				// it.
				c.Top = top + (c is Label ? 3 : 0);
				if (!(c is Label))
					top += 26;
			}
			// The window is at least 250 pixels wide plus a 12-pixel margin. The 41 pixels below
			// the last row hold the buttons, which are anchored bottom-right and follow the new
			// size.
			ClientSize = new System.Drawing.Size(Math.Max(CtlPosition.Right, 250) + 12, top + 41);
		}

		private void InitializeComponent()
		{
			this.CtlPosition = new TerraIncognita.UniversalCoordinateInputBox();
			this.LblWidth = new System.Windows.Forms.Label();
			this.LblHeight = new System.Windows.Forms.Label();
			this.LblAlignment = new System.Windows.Forms.Label();
			this.NumWidth = new System.Windows.Forms.NumericUpDown();
			this.NumHeight = new System.Windows.Forms.NumericUpDown();
			this.CbAlignment = new System.Windows.Forms.ComboBox();
			this.BtnOk = new System.Windows.Forms.Button();
			this.BtnCancel = new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize)(this.NumWidth)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.NumHeight)).BeginInit();
			this.SuspendLayout();
			// 
			// CtlPosition
			// 
			this.CtlPosition.Format = MainClass.Instance.PositionFormatString;
			this.CtlPosition.Location = new System.Drawing.Point(12, 12);
			this.CtlPosition.Name = "CtlPosition";
			this.CtlPosition.TabIndex = 0;
			// 
			// LblWidth
			// 
			this.LblWidth.AutoSize = true;
			this.LblWidth.Location = new System.Drawing.Point(12, 0);
			this.LblWidth.Name = "LblWidth";
			this.LblWidth.Text = "Width (m)";
			// 
			// NumWidth
			// 
			this.NumWidth.Location = new System.Drawing.Point(120, 0);
			this.NumWidth.Maximum = new decimal(new int[] { 10000000, 0, 0, 0 });
			this.NumWidth.Name = "NumWidth";
			this.NumWidth.Size = new System.Drawing.Size(120, 20);
			this.NumWidth.TabIndex = 1;
			this.NumWidth.Value = new decimal(new int[] { 1000, 0, 0, 0 });
			// 
			// LblHeight
			// 
			this.LblHeight.AutoSize = true;
			this.LblHeight.Location = new System.Drawing.Point(12, 0);
			this.LblHeight.Name = "LblHeight";
			this.LblHeight.Text = "Height (m)";
			// 
			// NumHeight
			// 
			this.NumHeight.Location = new System.Drawing.Point(120, 0);
			this.NumHeight.Maximum = new decimal(new int[] { 10000000, 0, 0, 0 });
			this.NumHeight.Name = "NumHeight";
			this.NumHeight.Size = new System.Drawing.Size(120, 20);
			this.NumHeight.TabIndex = 2;
			this.NumHeight.Value = new decimal(new int[] { 1000, 0, 0, 0 });
			// 
			// LblAlignment
			// 
			this.LblAlignment.AutoSize = true;
			this.LblAlignment.Location = new System.Drawing.Point(12, 0);
			this.LblAlignment.Name = "LblAlignment";
			this.LblAlignment.Text = "Position is";
			// 
			// CbAlignment
			// 
			this.CbAlignment.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.CbAlignment.Location = new System.Drawing.Point(120, 0);
			this.CbAlignment.Name = "CbAlignment";
			this.CbAlignment.Size = new System.Drawing.Size(120, 21);
			this.CbAlignment.TabIndex = 3;
			// 
			// BtnOk
			// 
			this.BtnOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.BtnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.BtnOk.Location = new System.Drawing.Point(124, 250);
			this.BtnOk.Name = "BtnOk";
			this.BtnOk.Size = new System.Drawing.Size(75, 23);
			this.BtnOk.TabIndex = 4;
			this.BtnOk.Text = "Ok";
			this.BtnOk.UseVisualStyleBackColor = true;
			// 
			// BtnCancel
			// 
			this.BtnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.BtnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.BtnCancel.Location = new System.Drawing.Point(205, 250);
			this.BtnCancel.Name = "BtnCancel";
			this.BtnCancel.Size = new System.Drawing.Size(75, 23);
			this.BtnCancel.TabIndex = 5;
			this.BtnCancel.Text = "Cancel";
			this.BtnCancel.UseVisualStyleBackColor = true;
			// 
			// FormManualSelection
			// 
			this.AcceptButton = this.BtnOk;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.BtnCancel;
			this.ClientSize = new System.Drawing.Size(292, 285);
			this.Controls.Add(this.CtlPosition);
			this.Controls.Add(this.LblWidth);
			this.Controls.Add(this.NumWidth);
			this.Controls.Add(this.LblHeight);
			this.Controls.Add(this.NumHeight);
			this.Controls.Add(this.LblAlignment);
			this.Controls.Add(this.CbAlignment);
			this.Controls.Add(this.BtnOk);
			this.Controls.Add(this.BtnCancel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Name = "FormManualSelection";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Selection";
			((System.ComponentModel.ISupportInitialize)(this.NumWidth)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.NumHeight)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
