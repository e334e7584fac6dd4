using System;
using TerraIncognita.Properties;

namespace TerraIncognita
{
partial class FormWaypoints
{
	private System.ComponentModel.IContainer components;
	private System.Windows.Forms.ListBox m_listbox;

	#region Windows Form Designer generated code

	/// <summary>
	/// Clean up any resources being used.
	/// </summary>
	protected override void Dispose( bool disposing )
	{
		if( disposing && ( components != null ) )
		{
			components.Dispose();
		}
		base.Dispose( disposing );
	}
	
	private System.Windows.Forms.Panel panel1;
	private System.Windows.Forms.Button BtnGoto;
	private System.Windows.Forms.Button BtnSortName;
	private System.Windows.Forms.Button BtnSortDistance;
	private System.Windows.Forms.ToolTip m_toolTip;
	private System.Windows.Forms.Button BtnDelete;
	private System.Windows.Forms.Button BtnEdit;
	private System.Windows.Forms.Button BtnFileCompare;
	private System.Windows.Forms.Button BtnSaveSelected;
	private System.Windows.Forms.Button BtnSaveMaps;
	private System.Windows.Forms.Button BtnColor;
	private System.Windows.Forms.Button BtnSortTime;

	private void InitializeComponent()
	{
		this.components = new System.ComponentModel.Container();
		this.m_listbox = new System.Windows.Forms.ListBox();
		this.panel1 = new System.Windows.Forms.Panel();
		this.BtnSortTime = new System.Windows.Forms.Button();
		this.BtnColor = new System.Windows.Forms.Button();
		this.BtnSaveMaps = new System.Windows.Forms.Button();
		this.BtnSaveSelected = new System.Windows.Forms.Button();
		this.BtnFileCompare = new System.Windows.Forms.Button();
		this.BtnEdit = new System.Windows.Forms.Button();
		this.BtnDelete = new System.Windows.Forms.Button();
		this.BtnSortName = new System.Windows.Forms.Button();
		this.BtnSortDistance = new System.Windows.Forms.Button();
		this.BtnGoto = new System.Windows.Forms.Button();
		this.m_toolTip = new System.Windows.Forms.ToolTip(this.components);
		this.panel1.SuspendLayout();
		this.SuspendLayout();
		// 
		// m_listbox
		// 
		this.m_listbox.Dock = System.Windows.Forms.DockStyle.Fill;
		this.m_listbox.Location = new System.Drawing.Point(0, 0);
		this.m_listbox.Name = "m_listbox";
		this.m_listbox.SelectionMode = System.Windows.Forms.SelectionMode.MultiExtended;
		this.m_listbox.Size = new System.Drawing.Size(430, 212);
		this.m_listbox.TabIndex = 0;
		this.m_listbox.KeyUp += new System.Windows.Forms.KeyEventHandler(this.m_listbox_KeyUp);
		// 
		// panel1
		// 
		this.panel1.Controls.Add(this.BtnSortTime);
		this.panel1.Controls.Add(this.BtnColor);
		this.panel1.Controls.Add(this.BtnSaveMaps);
		this.panel1.Controls.Add(this.BtnSaveSelected);
		this.panel1.Controls.Add(this.BtnFileCompare);
		this.panel1.Controls.Add(this.BtnEdit);
		this.panel1.Controls.Add(this.BtnDelete);
		this.panel1.Controls.Add(this.BtnSortName);
		this.panel1.Controls.Add(this.BtnSortDistance);
		this.panel1.Controls.Add(this.BtnGoto);
		this.panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
		this.panel1.Location = new System.Drawing.Point(0, 212);
		this.panel1.Name = "panel1";
		this.panel1.Size = new System.Drawing.Size(430, 37);
		this.panel1.TabIndex = 1;
		// 
		// BtnSortTime
		// 
		this.BtnSortTime.BackgroundImage = Resources.sort_time;
		this.BtnSortTime.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
		this.BtnSortTime.Location = new System.Drawing.Point(133, 6);
		this.BtnSortTime.Name = "BtnSortTime";
		this.BtnSortTime.Size = new System.Drawing.Size(36, 24);
		this.BtnSortTime.TabIndex = 11;
		this.BtnSortTime.UseVisualStyleBackColor = true;
		this.BtnSortTime.Click += new System.EventHandler(this.BtnSortTime_Click);
		// 
		// BtnColor
		// 
		this.BtnColor.BackgroundImage = Resources.colors;
		this.BtnColor.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
		this.BtnColor.Location = new System.Drawing.Point(217, 6);
		this.BtnColor.Name = "BtnColor";
		this.BtnColor.Size = new System.Drawing.Size(36, 24);
		this.BtnColor.TabIndex = 6;
		this.BtnColor.UseVisualStyleBackColor = true;
		this.BtnColor.Click += new System.EventHandler(this.BtnColor_Click);
		// 
		// BtnSaveMaps
		// 
		this.BtnSaveMaps.BackgroundImage = Resources.save_all;
		this.BtnSaveMaps.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
		this.BtnSaveMaps.Location = new System.Drawing.Point(385, 6);
		this.BtnSaveMaps.Name = "BtnSaveMaps";
		this.BtnSaveMaps.Size = new System.Drawing.Size(36, 24);
		this.BtnSaveMaps.TabIndex = 10;
		this.BtnSaveMaps.UseVisualStyleBackColor = true;
		this.BtnSaveMaps.Click += new System.EventHandler(this.BtnSaveMaps_Click);
		// 
		// BtnSaveSelected
		// 
		this.BtnSaveSelected.BackgroundImage = Resources.save;
		this.BtnSaveSelected.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
		this.BtnSaveSelected.Location = new System.Drawing.Point(343, 6);
		this.BtnSaveSelected.Name = "BtnSaveSelected";
		this.BtnSaveSelected.Size = new System.Drawing.Size(36, 24);
		this.BtnSaveSelected.TabIndex = 9;
		this.BtnSaveSelected.UseVisualStyleBackColor = true;
		this.BtnSaveSelected.Click += new System.EventHandler(this.BtnSaveSelected_Click);
		// 
		// BtnFileCompare
		// 
		this.BtnFileCompare.BackgroundImage = Resources.compare;
		this.BtnFileCompare.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
		this.BtnFileCompare.Location = new System.Drawing.Point(301, 6);
		this.BtnFileCompare.Name = "BtnFileCompare";
		this.BtnFileCompare.Size = new System.Drawing.Size(36, 24);
		this.BtnFileCompare.TabIndex = 8;
		this.BtnFileCompare.UseVisualStyleBackColor = true;
		this.BtnFileCompare.Click += new System.EventHandler(this.BtnFileCompare_Click);
		// 
		// BtnEdit
		// 
		this.BtnEdit.BackgroundImage = Resources.edit;
		this.BtnEdit.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
		this.BtnEdit.Location = new System.Drawing.Point(259, 6);
		this.BtnEdit.Name = "BtnEdit";
		this.BtnEdit.Size = new System.Drawing.Size(36, 24);
		this.BtnEdit.TabIndex = 7;
		this.BtnEdit.UseVisualStyleBackColor = true;
		this.BtnEdit.Click += new System.EventHandler(this.BtnEdit_Click);
		// 
		// BtnDelete
		// 
		this.BtnDelete.BackgroundImage = Resources.waypoint_delete;
		this.BtnDelete.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
		this.BtnDelete.Location = new System.Drawing.Point(175, 6);
		this.BtnDelete.Name = "BtnDelete";
		this.BtnDelete.Size = new System.Drawing.Size(36, 24);
		this.BtnDelete.TabIndex = 5;
		this.BtnDelete.UseVisualStyleBackColor = true;
		this.BtnDelete.Click += new System.EventHandler(this.BtnDelete_Click);
		// 
		// BtnSortName
		// 
		this.BtnSortName.BackgroundImage = Resources.sort_name;
		this.BtnSortName.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
		this.BtnSortName.Location = new System.Drawing.Point(49, 6);
		this.BtnSortName.Name = "BtnSortName";
		this.BtnSortName.Size = new System.Drawing.Size(36, 24);
		this.BtnSortName.TabIndex = 3;
		this.BtnSortName.UseVisualStyleBackColor = true;
		this.BtnSortName.Click += new System.EventHandler(this.BtnSortName_Click);
		// 
		// BtnSortDistance
		// 
		this.BtnSortDistance.BackgroundImage = Resources.sort_distance;
		this.BtnSortDistance.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
		this.BtnSortDistance.Location = new System.Drawing.Point(91, 6);
		this.BtnSortDistance.Name = "BtnSortDistance";
		this.BtnSortDistance.Size = new System.Drawing.Size(36, 24);
		this.BtnSortDistance.TabIndex = 4;
		this.BtnSortDistance.UseVisualStyleBackColor = true;
		this.BtnSortDistance.Click += new System.EventHandler(this.BtnSortDistance_Click);
		// 
		// BtnGoto
		// 
		this.BtnGoto.BackgroundImage = Resources.compass;
		this.BtnGoto.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
		this.BtnGoto.Location = new System.Drawing.Point(7, 6);
		this.BtnGoto.Name = "BtnGoto";
		this.BtnGoto.Size = new System.Drawing.Size(36, 24);
		this.BtnGoto.TabIndex = 2;
		this.BtnGoto.UseVisualStyleBackColor = true;
		this.BtnGoto.Click += new System.EventHandler(this.BtnGoto_Click);
		// 
		// FormWaypoints
		// 
		this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
		this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		this.ClientSize = new System.Drawing.Size(430, 249);
		this.Controls.Add(this.m_listbox);
		this.Controls.Add(this.panel1);
		this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
		this.Name = "FormWaypoints";
		this.ShowInTaskbar = false;
		this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
		this.Text = "Waypoints";
		this.panel1.ResumeLayout(false);
		this.ResumeLayout(false);
	}
	#endregion
}
}
