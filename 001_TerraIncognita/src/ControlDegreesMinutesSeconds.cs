/*
 * Shows one angle three ways at once: decimal degrees, whole degrees with decimal minutes, and
 * degrees-minutes-seconds, with a pair of options for the sign. A change in any row's boxes is
 * parsed, clamped to Minimum..Maximum and turned into decimal degrees. FillValues then rewrites
 * every box except the one that raised the event, so the text being typed is kept. The shared
 * inEvent flag keeps those writes from starting the handlers again. Text that does not parse turns
 * every box red, and leaving any box rebuilds all rows from the decimal box.
 */
namespace TerraIncognita {
	using System;
	using System.Drawing;
	using System.Windows.Forms;

	/// <summary>
	/// control for editing degrees-minutes-seconds values
	/// </summary>
	internal class ControlDegreesMinutesSeconds : UserControl {

		/// <summary>
		/// Taken after InitializeComponent has created the boxes, and restored by MakeRed(false).
		/// </summary>
		private Color origColor;
		/// <summary>
		/// True while a handler or the Value setter is writing boxes. Each TextChanged handler
		/// returns at once while it is set, so FillValues' own writes do not start a second
		/// conversion.
		/// </summary>
		private bool inEvent;

		private System.ComponentModel.IContainer components;
		private TextBox TbDeg1;
		private TextBox TbDeg2;
		private TextBox TbMin2;
		private TextBox TbDeg3;
		private TextBox TbMin3;
		private TextBox TbSec3;
		private Label label1;
		private Label label2;
		private Label label3;
		private Label label4;
		private Label label5;
		private Label label6;
		private RadioButton RbPositive;
		private RadioButton RbNegative;

		public ControlDegreesMinutesSeconds() {

			this.InitializeComponent();

			this.origColor = this.TbDeg1.ForeColor;

			this.TbDeg1.TextChanged += this.TbDeg1_TextChanged;

			this.TbDeg2.TextChanged += this.TbDegMin2_TextChanged;
			this.TbMin2.TextChanged += this.TbDegMin2_TextChanged;

			this.TbDeg3.TextChanged += this.TbDegMinSec3_TextChanged;
			this.TbMin3.TextChanged += this.TbDegMinSec3_TextChanged;
			this.TbSec3.TextChanged += this.TbDegMinSec3_TextChanged;

			this.TbDeg1.Leave += this.Tb_Leave;
			this.TbDeg2.Leave += this.Tb_Leave;
			this.TbDeg3.Leave += this.Tb_Leave;
			this.TbMin2.Leave += this.Tb_Leave;
			this.TbMin3.Leave += this.Tb_Leave;
			this.TbSec3.Leave += this.Tb_Leave;
		}

		/// <summary>
		/// double value
		/// </summary>
		public double Value {
			// Reads only the decimal box. Text that does not parse gives 0; the negative option,
			// or a minus typed in the box, makes it negative.
			get {
				double value;
				double.TryParse(this.TbDeg1.Text, out value);
				if (this.RbNegative.Checked) {
					value = -Math.Abs(value);
				}

				return value;
			}

			// Puts the sign only in the options and fills the boxes with the absolute value,
			// without clamping. So -12.5 checks the negative option and shows 12.500000, 12 and
			// 30.000, and 12, 30 and 0.000.
			set {
				if (this.inEvent) {
					return;
				}

				try {
					this.inEvent = true;

					if (value < 0) {
						this.RbNegative.Checked = true;
						value = -value;
					}
					else {
						this.RbPositive.Checked = true;
					}

					this.FillValues(value, null);
				}
				finally {
					this.inEvent = false;
				}
			}
		}

		/// <summary>
		/// text to display near positive option (default "+")
		/// </summary>
		public string LabelPositive {
			set {
				this.RbPositive.Text = value;
			}
		}
		/// <summary>
		/// text to display near negative option (default "-")
		/// </summary>
		public string LabelNegative {
			set {
				this.RbNegative.Text = value;
			}
		}

		/// <summary>
		/// minimum allowed latitude value
		/// </summary>
		public double Minimum = -180;
		/// <summary>
		/// maximum allowed latitude value
		/// </summary>
		public double Maximum = 180;

		/// <summary>
		/// Colours all six boxes together, so bad text in one row marks every row.
		/// </summary>
		private void MakeRed(bool invalid) {

			var color = invalid ? Color.Red : this.origColor;

			this.TbDeg1.ForeColor = color;
			this.TbDeg2.ForeColor = color;
			this.TbDeg3.ForeColor = color;

			this.TbMin2.ForeColor = color;
			this.TbMin3.ForeColor = color;

			this.TbSec3.ForeColor = color;
		}

		/// <summary>
		/// skip is the one box left untouched, and null rewrites all six.
		/// </summary>
		private void FillValues(double value, Control skip) {

			if (this.TbDeg1 != skip) {
				this.TbDeg1.Text = value.ToString("f6");
			}

			// The cast truncates toward zero and Math.Abs keeps minutes positive, so -12.5 gives
			// -12 and 30.000, and -0.5 gives -0 and 30.000.
			var deg = (int) value;
			var degText = value < 0 && deg == 0 ? "-0" : deg.ToString();
			if (this.TbDeg2 != skip) {
				this.TbDeg2.Text = degText;
			}
			if (this.TbDeg3 != skip) {
				this.TbDeg3.Text = degText;
			}

			// Example: 12.5125 gives 0.5125 * 60 = 30.750 minutes, then 30 whole minutes and
			// 45.000 seconds.
			var min = Math.Abs(value - deg) * 60;
			if (this.TbMin2 != skip) {
				this.TbMin2.Text = min.ToString("f3");
			}

			// Seconds come from the fraction before min is truncated on the next line, so these
			// two steps must stay in this order.
			var sec = (min - (int) min) * 60;
			min = (int) min;
			if (this.TbMin3 != skip) {
				this.TbMin3.Text = min.ToString();
			}
			if (this.TbSec3 != skip) {
				this.TbSec3.Text = sec.ToString("f3");
			}
		}

		/// <summary>
		/// The clamped value reaches only the other rows, because TbDeg1 is the sender and is
		/// skipped. With Maximum 180, typing 200 shows 180 elsewhere while TbDeg1 keeps 200 until
		/// Tb_Leave rewrites it.
		/// </summary>
		private void TbDeg1_TextChanged(object sender, EventArgs e) {
			if (this.inEvent) {
				return;
			}

			try {
				this.inEvent = true;

				double value;
				// The early return leaves the other rows as they were, and finally still clears
				// inEvent.
				if (!double.TryParse(this.TbDeg1.Text, out value)) {
					this.MakeRed(true);
					return;
				}

				if (value < this.Minimum) {
					value = this.Minimum;
				}
				if (value > this.Maximum) {
					value = this.Maximum;
				}

				this.FillValues(value, (Control) sender);

				this.MakeRed(false);
			}
			finally {
				this.inEvent = false;
			}
		}

		private void TbDegMin2_TextChanged(object sender, EventArgs e) {
			if (this.inEvent) {
				return;
			}

			try {
				this.inEvent = true;

				int deg;
				// Degrees are parsed as an int, so text such as 12.5 in this box is marked
				// invalid.
				if (!int.TryParse(this.TbDeg2.Text, out deg)) {
					this.MakeRed(true);
					return;
				}

				double min;
				if (!double.TryParse(this.TbMin2.Text, out min)) {
					this.MakeRed(true);
					return;
				}

				if (deg < this.Minimum) {
					deg = (int) this.Minimum;
				}
				if (deg > this.Maximum) {
					deg = (int) this.Maximum;
				}

				if (min < 0) {
					min = 0;
				}

				// Minutes below 0 become 0 and minutes above 60 become 59.999.
				if (min > 60) {
					min = 59.999;
				}

				// The fraction must move away from zero, so -12 with 30 gives -12.5, not -11.5, and
				// -0 with 30 gives -0.5: the sign is the box's, which a whole -0 still shows.
				if (this.TbDeg2.Text.Trim().StartsWith("-")) {
					min = -min;
				}

				// Example: 45 and 30 give 45 + 30 / 60 = 45.5.
				var value = deg + min / 60;

				this.FillValues(value, (Control) sender);

				this.MakeRed(false);
			}
			finally {
				this.inEvent = false;
			}
		}

		private void TbDegMinSec3_TextChanged(object sender, EventArgs e) {
			if (this.inEvent) {
				return;
			}

			try {
				this.inEvent = true;

				int deg;
				if (!int.TryParse(this.TbDeg3.Text, out deg)) {
					this.MakeRed(true);
					return;
				}

				int min;
				// Whole minutes only, so 30.5 here is marked invalid.
				if (!int.TryParse(this.TbMin3.Text, out min)) {
					this.MakeRed(true);
					return;
				}

				double sec;
				if (!double.TryParse(this.TbSec3.Text, out sec)) {
					this.MakeRed(true);
					return;
				}

				if (deg < this.Minimum) {
					deg = (int) this.Minimum;
				}
				if (deg > this.Maximum) {
					deg = (int) this.Maximum;
				}

				if (min < 0) {
					min = 0;
				}

				if (min > 60) {
					min = 59;
				}

				if (sec < 0) {
					sec = 0;
				}

				if (sec > 60) {
					sec = 59.999;
				}

				if (this.TbDeg3.Text.Trim().StartsWith("-")) {
					min = -min;
					sec = -sec;
				}

				// min is an int, so 60.0 is needed to avoid integer division. Example: -12, 30 and
				// 36 become -12 - 0.5 - 0.01 = -12.51.
				var value = deg + min / 60.0 + sec / 3600;

				this.FillValues(value, (Control) sender);

				this.MakeRed(false);
			}
			finally {
				this.inEvent = false;
			}
		}

		/// <summary>
		/// if something is wrong on field leave then replace latitude with good value
		/// </summary>
		private void Tb_Leave(object sender, EventArgs e) {

			// Reads only TbDeg1, which keeps the last value that parsed, so bad text in another
			// row is replaced by that value and the red is cleared. TbDeg1 itself is rewritten
			// here too, so a clamped number now shows in it.
			double value;
			if (!double.TryParse(this.TbDeg1.Text, out value)) {
				this.MakeRed(true);
				return;
			}

			if (value < this.Minimum) {
				value = this.Minimum;
			}
			if (value > this.Maximum) {
				value = this.Maximum;
			}

			this.FillValues(value, null);

			this.MakeRed(false);
		}

		protected override void Dispose(bool disposing) {
			if (disposing && this.components != null) {
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// RbPositive starts checked, so the Value getter gives a positive number until the
		/// negative option is chosen or a minus is typed in the decimal box.
		/// </summary>
		private void InitializeComponent() {
			this.TbDeg1 = new TextBox();
			this.TbDeg2 = new TextBox();
			this.TbMin2 = new TextBox();
			this.TbDeg3 = new TextBox();
			this.TbMin3 = new TextBox();
			this.TbSec3 = new TextBox();
			this.label1 = new Label();
			this.label2 = new Label();
			this.label3 = new Label();
			this.label4 = new Label();
			this.label5 = new Label();
			this.label6 = new Label();
			this.RbPositive = new RadioButton();
			this.RbNegative = new RadioButton();
			this.SuspendLayout();
			//
			// TbDeg1
			//
			this.TbDeg1.Location = new Point(0, 16);
			this.TbDeg1.Name = "TbDeg1";
			this.TbDeg1.Size = new Size(111, 20);
			this.TbDeg1.TabIndex = 0;
			//
			// TbDeg2
			//
			this.TbDeg2.Location = new Point(0, 55);
			this.TbDeg2.Name = "TbDeg2";
			this.TbDeg2.Size = new Size(48, 20);
			this.TbDeg2.TabIndex = 1;
			//
			// TbMin2
			//
			this.TbMin2.Location = new Point(55, 55);
			this.TbMin2.Name = "TbMin2";
			this.TbMin2.Size = new Size(48, 20);
			this.TbMin2.TabIndex = 2;
			//
			// TbDeg3
			//
			this.TbDeg3.Location = new Point(0, 94);
			this.TbDeg3.Name = "TbDeg3";
			this.TbDeg3.Size = new Size(48, 20);
			this.TbDeg3.TabIndex = 3;
			//
			// TbMin3
			//
			this.TbMin3.Location = new Point(55, 94);
			this.TbMin3.Name = "TbMin3";
			this.TbMin3.Size = new Size(48, 20);
			this.TbMin3.TabIndex = 4;
			//
			// TbSec3
			//
			this.TbSec3.Location = new Point(109, 94);
			this.TbSec3.Name = "TbSec3";
			this.TbSec3.Size = new Size(48, 20);
			this.TbSec3.TabIndex = 5;
			//
			// label1
			//
			this.label1.AutoSize = true;
			this.label1.Location = new Point(3, 0);
			this.label1.Name = "label1";
			this.label1.Size = new Size(45, 13);
			this.label1.TabIndex = 6;
			this.label1.Text = "degrees";
			//
			// label2
			//
			this.label2.AutoSize = true;
			this.label2.Location = new Point(3, 39);
			this.label2.Name = "label2";
			this.label2.Size = new Size(45, 13);
			this.label2.TabIndex = 7;
			this.label2.Text = "degrees";
			//
			// label3
			//
			this.label3.AutoSize = true;
			this.label3.Location = new Point(58, 39);
			this.label3.Name = "label3";
			this.label3.Size = new Size(43, 13);
			this.label3.TabIndex = 8;
			this.label3.Text = "minutes";
			//
			// label4
			//
			this.label4.AutoSize = true;
			this.label4.Location = new Point(58, 78);
			this.label4.Name = "label4";
			this.label4.Size = new Size(43, 13);
			this.label4.TabIndex = 10;
			this.label4.Text = "minutes";
			//
			// label5
			//
			this.label5.AutoSize = true;
			this.label5.Location = new Point(3, 78);
			this.label5.Name = "label5";
			this.label5.Size = new Size(45, 13);
			this.label5.TabIndex = 9;
			this.label5.Text = "degrees";
			//
			// label6
			//
			this.label6.AutoSize = true;
			this.label6.Location = new Point(110, 78);
			this.label6.Name = "label6";
			this.label6.Size = new Size(47, 13);
			this.label6.TabIndex = 11;
			this.label6.Text = "seconds";
			//
			// RbPositive
			//
			this.RbPositive.AutoSize = true;
			this.RbPositive.Checked = true;
			this.RbPositive.Location = new Point(125, 3);
			this.RbPositive.Name = "RbPositive";
			this.RbPositive.Size = new Size(31, 17);
			this.RbPositive.TabIndex = 12;
			this.RbPositive.TabStop = true;
			this.RbPositive.Text = "+";
			this.RbPositive.UseVisualStyleBackColor = true;
			//
			// RbNegative
			//
			this.RbNegative.AutoSize = true;
			this.RbNegative.Location = new Point(125, 26);
			this.RbNegative.Name = "RbNegative";
			this.RbNegative.Size = new Size(28, 17);
			this.RbNegative.TabIndex = 13;
			this.RbNegative.Text = "-";
			this.RbNegative.UseVisualStyleBackColor = true;
			//
			// ControlDegreesMinutesSeconds
			//
			this.AutoScaleMode = AutoScaleMode.Inherit;
			this.Controls.Add(this.RbNegative);
			this.Controls.Add(this.RbPositive);
			this.Controls.Add(this.label6);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.label5);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.TbSec3);
			this.Controls.Add(this.TbMin3);
			this.Controls.Add(this.TbDeg3);
			this.Controls.Add(this.TbMin2);
			this.Controls.Add(this.TbDeg2);
			this.Controls.Add(this.TbDeg1);
			this.Name = "ControlDegreesMinutesSeconds";
			this.Size = new Size(159, 116);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
