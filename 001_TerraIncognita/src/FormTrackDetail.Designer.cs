namespace TerraIncognita
{
	partial class FormTrackDetail
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.BtnOk = new System.Windows.Forms.Button();
			this.BtnCancel = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.TbName = new System.Windows.Forms.TextBox();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.label2 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.NumSelectFrom = new System.Windows.Forms.NumericUpDown();
			this.NumSelectTo = new System.Windows.Forms.NumericUpDown();
			this.label4 = new System.Windows.Forms.Label();
			this.label5 = new System.Windows.Forms.Label();
			this.RbTrimSelection = new System.Windows.Forms.RadioButton();
			this.RbDeleteSelection = new System.Windows.Forms.RadioButton();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.label8 = new System.Windows.Forms.Label();
			this.NumTolerance = new System.Windows.Forms.NumericUpDown();
			this.ChkReducePoints = new System.Windows.Forms.CheckBox();
			this.label6 = new System.Windows.Forms.Label();
			this.TbDescription = new System.Windows.Forms.TextBox();
			this.label7 = new System.Windows.Forms.Label();
			this.LblElevation = new System.Windows.Forms.Label();
			this.LblSpeed = new System.Windows.Forms.Label();
			this.LblMinElev = new System.Windows.Forms.Label();
			this.LblMaxElev = new System.Windows.Forms.Label();
			this.LblMaxSpeed = new System.Windows.Forms.Label();
			this.LblTime = new System.Windows.Forms.Label();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.NumSelectFrom)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.NumSelectTo)).BeginInit();
			this.groupBox1.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.NumTolerance)).BeginInit();
			this.SuspendLayout();
			// 
			// BtnOk
			// 
			this.BtnOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.BtnOk.Location = new System.Drawing.Point(441, 318);
			this.BtnOk.Name = "BtnOk";
			this.BtnOk.Size = new System.Drawing.Size(75, 23);
			this.BtnOk.TabIndex = 24;
			this.BtnOk.Text = "Ok";
			this.BtnOk.UseVisualStyleBackColor = true;
			this.BtnOk.Click += new System.EventHandler(this.BtnOk_Click);
			// 
			// BtnCancel
			// 
			this.BtnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.BtnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.BtnCancel.Location = new System.Drawing.Point(360, 318);
			this.BtnCancel.Name = "BtnCancel";
			this.BtnCancel.Size = new System.Drawing.Size(75, 23);
			this.BtnCancel.TabIndex = 23;
			this.BtnCancel.Text = "Cancel";
			this.BtnCancel.UseVisualStyleBackColor = true;
			this.BtnCancel.Click += new System.EventHandler(this.BtnCancel_Click);
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(12, 15);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(38, 13);
			this.label1.TabIndex = 1;
			this.label1.Text = "Name:";
			// 
			// TbName
			// 
			this.TbName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.TbName.Location = new System.Drawing.Point(81, 12);
			this.TbName.Name = "TbName";
			this.TbName.Size = new System.Drawing.Size(435, 20);
			this.TbName.TabIndex = 2;
			// 
			// pictureBox1
			// 
			this.pictureBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
						| System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.pictureBox1.Location = new System.Drawing.Point(3, 167);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(522, 145);
			this.pictureBox1.TabIndex = 21;
			this.pictureBox1.TabStop = false;
			this.pictureBox1.MouseLeave += new System.EventHandler(this.pictureBox1_MouseLeave);
			this.pictureBox1.MouseMove += new System.Windows.Forms.MouseEventHandler(this.pictureBox1_MouseMove);
			this.pictureBox1.MouseDown += new System.Windows.Forms.MouseEventHandler(this.pictureBox1_MouseDown);
			this.pictureBox1.Paint += new System.Windows.Forms.PaintEventHandler(this.pictureBox1_Paint);
			this.pictureBox1.MouseUp += new System.Windows.Forms.MouseEventHandler(this.pictureBox1_MouseUp);
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(12, 67);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(77, 13);
			this.label2.TabIndex = 5;
			this.label2.Text = "Min. Elevation:";
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(12, 85);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(80, 13);
			this.label3.TabIndex = 7;
			this.label3.Text = "Max. Elevation:";
			// 
			// NumSelectFrom
			// 
			this.NumSelectFrom.Location = new System.Drawing.Point(92, 19);
			this.NumSelectFrom.Name = "NumSelectFrom";
			this.NumSelectFrom.Size = new System.Drawing.Size(120, 20);
			this.NumSelectFrom.TabIndex = 15;
			this.NumSelectFrom.ValueChanged += new System.EventHandler(this.NumSelectFrom_ValueChanged);
			// 
			// NumSelectTo
			// 
			this.NumSelectTo.Location = new System.Drawing.Point(92, 45);
			this.NumSelectTo.Name = "NumSelectTo";
			this.NumSelectTo.Size = new System.Drawing.Size(120, 20);
			this.NumSelectTo.TabIndex = 17;
			this.NumSelectTo.ValueChanged += new System.EventHandler(this.NumSelectTo_ValueChanged);
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(6, 21);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(80, 13);
			this.label4.TabIndex = 14;
			this.label4.Text = "Selection From:";
			this.label4.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(6, 47);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(80, 13);
			this.label5.TabIndex = 16;
			this.label5.Text = "To:";
			this.label5.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// RbTrimSelection
			// 
			this.RbTrimSelection.AutoSize = true;
			this.RbTrimSelection.Location = new System.Drawing.Point(225, 19);
			this.RbTrimSelection.Name = "RbTrimSelection";
			this.RbTrimSelection.Size = new System.Drawing.Size(120, 17);
			this.RbTrimSelection.TabIndex = 18;
			this.RbTrimSelection.TabStop = true;
			this.RbTrimSelection.Text = "Trim (delete outside)";
			this.RbTrimSelection.UseVisualStyleBackColor = true;
			this.RbTrimSelection.CheckedChanged += new System.EventHandler(this.RbTrimSelection_CheckedChanged);
			// 
			// RbDeleteSelection
			// 
			this.RbDeleteSelection.AutoSize = true;
			this.RbDeleteSelection.Location = new System.Drawing.Point(225, 46);
			this.RbDeleteSelection.Name = "RbDeleteSelection";
			this.RbDeleteSelection.Size = new System.Drawing.Size(92, 17);
			this.RbDeleteSelection.TabIndex = 19;
			this.RbDeleteSelection.Text = "Delete (inside)";
			this.RbDeleteSelection.UseVisualStyleBackColor = true;
			this.RbDeleteSelection.CheckedChanged += new System.EventHandler(this.RbDeleteSelection_CheckedChanged);
			// 
			// groupBox1
			// 
			this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.groupBox1.Controls.Add(this.label8);
			this.groupBox1.Controls.Add(this.NumTolerance);
			this.groupBox1.Controls.Add(this.ChkReducePoints);
			this.groupBox1.Controls.Add(this.NumSelectFrom);
			this.groupBox1.Controls.Add(this.RbDeleteSelection);
			this.groupBox1.Controls.Add(this.NumSelectTo);
			this.groupBox1.Controls.Add(this.RbTrimSelection);
			this.groupBox1.Controls.Add(this.label4);
			this.groupBox1.Controls.Add(this.label5);
			this.groupBox1.Location = new System.Drawing.Point(156, 64);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(360, 97);
			this.groupBox1.TabIndex = 13;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Remove part of track (on Ok button click)";
			// 
			// label8
			// 
			this.label8.Location = new System.Drawing.Point(112, 73);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(86, 13);
			this.label8.TabIndex = 21;
			this.label8.Text = "Tolerance [m]:";
			this.label8.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// NumTolerance
			// 
			this.NumTolerance.Location = new System.Drawing.Point(204, 71);
			this.NumTolerance.Maximum = new decimal(new int[] {
            1000,
            0,
            0,
            0});
			this.NumTolerance.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
			this.NumTolerance.Name = "NumTolerance";
			this.NumTolerance.Size = new System.Drawing.Size(71, 20);
			this.NumTolerance.TabIndex = 22;
			this.NumTolerance.Value = new decimal(new int[] {
            3,
            0,
            0,
            0});
			// 
			// ChkReducePoints
			// 
			this.ChkReducePoints.AutoSize = true;
			this.ChkReducePoints.Location = new System.Drawing.Point(10, 72);
			this.ChkReducePoints.Name = "ChkReducePoints";
			this.ChkReducePoints.Size = new System.Drawing.Size(96, 17);
			this.ChkReducePoints.TabIndex = 20;
			this.ChkReducePoints.Text = "Reduce Points";
			this.ChkReducePoints.UseVisualStyleBackColor = true;
			this.ChkReducePoints.CheckedChanged += new System.EventHandler(this.ChkReducePoints_CheckedChanged);
			// 
			// label6
			// 
			this.label6.AutoSize = true;
			this.label6.Location = new System.Drawing.Point(12, 103);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(67, 13);
			this.label6.TabIndex = 9;
			this.label6.Text = "Max. Speed:";
			// 
			// TbDescription
			// 
			this.TbDescription.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.TbDescription.Location = new System.Drawing.Point(81, 38);
			this.TbDescription.Name = "TbDescription";
			this.TbDescription.Size = new System.Drawing.Size(435, 20);
			this.TbDescription.TabIndex = 4;
			// 
			// label7
			// 
			this.label7.AutoSize = true;
			this.label7.Location = new System.Drawing.Point(12, 41);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(63, 13);
			this.label7.TabIndex = 3;
			this.label7.Text = "Description:";
			// 
			// LblElevation
			// 
			this.LblElevation.AutoSize = true;
			this.LblElevation.Location = new System.Drawing.Point(12, 145);
			this.LblElevation.Name = "LblElevation";
			this.LblElevation.Size = new System.Drawing.Size(24, 13);
			this.LblElevation.TabIndex = 11;
			this.LblElevation.Text = "0 m";
			// 
			// LblSpeed
			// 
			this.LblSpeed.AutoSize = true;
			this.LblSpeed.Location = new System.Drawing.Point(89, 145);
			this.LblSpeed.Name = "LblSpeed";
			this.LblSpeed.Size = new System.Drawing.Size(41, 13);
			this.LblSpeed.TabIndex = 12;
			this.LblSpeed.Text = "0 km/h";
			// 
			// LblMinElev
			// 
			this.LblMinElev.AutoSize = true;
			this.LblMinElev.Location = new System.Drawing.Point(95, 67);
			this.LblMinElev.Name = "LblMinElev";
			this.LblMinElev.Size = new System.Drawing.Size(23, 13);
			this.LblMinElev.TabIndex = 25;
			this.LblMinElev.Text = "min";
			// 
			// LblMaxElev
			// 
			this.LblMaxElev.AutoSize = true;
			this.LblMaxElev.Location = new System.Drawing.Point(95, 85);
			this.LblMaxElev.Name = "LblMaxElev";
			this.LblMaxElev.Size = new System.Drawing.Size(26, 13);
			this.LblMaxElev.TabIndex = 26;
			this.LblMaxElev.Text = "max";
			// 
			// LblMaxSpeed
			// 
			this.LblMaxSpeed.AutoSize = true;
			this.LblMaxSpeed.Location = new System.Drawing.Point(95, 103);
			this.LblMaxSpeed.Name = "LblMaxSpeed";
			this.LblMaxSpeed.Size = new System.Drawing.Size(26, 13);
			this.LblMaxSpeed.TabIndex = 27;
			this.LblMaxSpeed.Text = "max";
			// 
			// LblTime
			// 
			this.LblTime.AutoSize = true;
			this.LblTime.Location = new System.Drawing.Point(12, 127);
			this.LblTime.Name = "LblTime";
			this.LblTime.Size = new System.Drawing.Size(34, 13);
			this.LblTime.TabIndex = 28;
			this.LblTime.Text = "00:00";
			// 
			// FormTrackDetail
			// 
			this.AcceptButton = this.BtnOk;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.BtnCancel;
			this.ClientSize = new System.Drawing.Size(528, 350);
			this.Controls.Add(this.LblTime);
			this.Controls.Add(this.LblMaxSpeed);
			this.Controls.Add(this.LblMaxElev);
			this.Controls.Add(this.LblMinElev);
			this.Controls.Add(this.LblSpeed);
			this.Controls.Add(this.LblElevation);
			this.Controls.Add(this.TbDescription);
			this.Controls.Add(this.label7);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.pictureBox1);
			this.Controls.Add(this.label6);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.TbName);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.BtnCancel);
			this.Controls.Add(this.BtnOk);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
			this.MinimumSize = new System.Drawing.Size(536, 300);
			this.Name = "FormTrackDetail";
			this.Text = "Track Detail";
			this.SizeChanged += new System.EventHandler(this.FormTrackDetail_SizeChanged);
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.NumSelectFrom)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.NumSelectTo)).EndInit();
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.NumTolerance)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion

		private System.Windows.Forms.Button BtnOk;
		private System.Windows.Forms.Button BtnCancel;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox TbName;
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.NumericUpDown NumSelectFrom;
		private System.Windows.Forms.NumericUpDown NumSelectTo;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.RadioButton RbTrimSelection;
		private System.Windows.Forms.RadioButton RbDeleteSelection;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.TextBox TbDescription;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.Label label8;
		private System.Windows.Forms.NumericUpDown NumTolerance;
		private System.Windows.Forms.CheckBox ChkReducePoints;
		private System.Windows.Forms.Label LblElevation;
		private System.Windows.Forms.Label LblSpeed;
		private System.Windows.Forms.Label LblMinElev;
		private System.Windows.Forms.Label LblMaxElev;
		private System.Windows.Forms.Label LblMaxSpeed;
		private System.Windows.Forms.Label LblTime;
	}
}
