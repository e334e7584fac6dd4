/*
 * Offers one entry per map-save plugin, a perimeter in metres and an icons option, all read by the
 * caller after the dialog closes.
 */
using System;
using System.Windows.Forms;

namespace TerraIncognita
{
	/// <summary>
	/// The waypoint window's "save maps": the save format, and the size of the map around each
	/// waypoint in metres.
	/// </summary>
	internal class FormSaveMapWaypoint : Form
	{
		private Label LblFormat;
		private Label LblPerimeter;
		private ComboBox CbFormat;
		private NumericUpDown NumPerimeter;
		private CheckBox ChkWithIcons;
		private Button BtnOk;
		private Button BtnCancel;

		public FormSaveMapWaypoint()
		{
			InitializeComponent();
			foreach (IMapSavePlugin plugin in MapSave.Plugins)
				CbFormat.Items.Add(plugin.Name);
			if (CbFormat.Items.Count > 0)
				CbFormat.SelectedIndex = 0;
			Languages.TranslateForm(this);
		}

		public IMapSavePlugin SelectedPlugin
		{
			// With no plugins nothing gets selected, the index stays -1 and this returns null.
			get { return CbFormat.SelectedIndex < 0 ? null : MapSave.Plugins[CbFormat.SelectedIndex]; }
		}

		public double Perimeter
		{
			get { return (double)NumPerimeter.Value; }
		}

		public bool WithIcons
		{
			get { return ChkWithIcons.Checked; }
		}

		private void InitializeComponent()
		{
			this.LblFormat = new System.Windows.Forms.Label();
			this.LblPerimeter = new System.Windows.Forms.Label();
			this.CbFormat = new System.Windows.Forms.ComboBox();
			this.NumPerimeter = new System.Windows.Forms.NumericUpDown();
			this.ChkWithIcons = new System.Windows.Forms.CheckBox();
			this.BtnOk = new System.Windows.Forms.Button();
			this.BtnCancel = new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize)(this.NumPerimeter)).BeginInit();
			this.SuspendLayout();
			// 
			// LblFormat
			// 
			this.LblFormat.AutoSize = true;
			this.LblFormat.Location = new System.Drawing.Point(12, 15);
			this.LblFormat.Name = "LblFormat";
			this.LblFormat.Text = "Map format";
			// 
			// CbFormat
			// 
			this.CbFormat.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.CbFormat.Location = new System.Drawing.Point(120, 12);
			this.CbFormat.Name = "CbFormat";
			this.CbFormat.Size = new System.Drawing.Size(160, 21);
			this.CbFormat.TabIndex = 0;
			// 
			// LblPerimeter
			// 
			this.LblPerimeter.AutoSize = true;
			this.LblPerimeter.Location = new System.Drawing.Point(12, 42);
			this.LblPerimeter.Name = "LblPerimeter";
			this.LblPerimeter.Text = "Perimeter (m)";
			// 
			// NumPerimeter
			// 
			this.NumPerimeter.Location = new System.Drawing.Point(120, 40);
			this.NumPerimeter.Maximum = new decimal(new int[] { 1000000, 0, 0, 0 });
			this.NumPerimeter.Minimum = new decimal(new int[] { 10, 0, 0, 0 });
			this.NumPerimeter.Name = "NumPerimeter";
			this.NumPerimeter.Size = new System.Drawing.Size(160, 20);
			this.NumPerimeter.TabIndex = 1;
			this.NumPerimeter.Value = new decimal(new int[] { 1000, 0, 0, 0 });
			// 
			// ChkWithIcons
			// 
			this.ChkWithIcons.AutoSize = true;
			this.ChkWithIcons.Location = new System.Drawing.Point(120, 68);
			this.ChkWithIcons.Name = "ChkWithIcons";
			this.ChkWithIcons.TabIndex = 2;
			this.ChkWithIcons.Text = "With waypoint icons";
			// 
			// BtnOk
			// 
			this.BtnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.BtnOk.Location = new System.Drawing.Point(124, 98);
			this.BtnOk.Name = "BtnOk";
			this.BtnOk.Size = new System.Drawing.Size(75, 23);
			this.BtnOk.TabIndex = 3;
			this.BtnOk.Text = "Ok";
			this.BtnOk.UseVisualStyleBackColor = true;
			// 
			// BtnCancel
			// 
			this.BtnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.BtnCancel.Location = new System.Drawing.Point(205, 98);
			this.BtnCancel.Name = "BtnCancel";
			this.BtnCancel.Size = new System.Drawing.Size(75, 23);
			this.BtnCancel.TabIndex = 4;
			this.BtnCancel.Text = "Cancel";
			this.BtnCancel.UseVisualStyleBackColor = true;
			// 
			// FormSaveMapWaypoint
			// 
			this.AcceptButton = this.BtnOk;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.BtnCancel;
			this.ClientSize = new System.Drawing.Size(292, 133);
			this.Controls.Add(this.LblFormat);
			this.Controls.Add(this.CbFormat);
			this.Controls.Add(this.LblPerimeter);
			this.Controls.Add(this.NumPerimeter);
			this.Controls.Add(this.ChkWithIcons);
			this.Controls.Add(this.BtnOk);
			this.Controls.Add(this.BtnCancel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Name = "FormSaveMapWaypoint";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Save maps";
			((System.ComponentModel.ISupportInitialize)(this.NumPerimeter)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
