/*
 * Edits one or more waypoints in a single modeless window held in the static Instance. The list of
 * waypoints sits in a static field shared by every instance. Open closes any previous window,
 * stores the list, loads the first waypoint into the editors and keeps those values as a snapshot.
 * BtnOk_Click then writes to every listed waypoint only the fields whose editor differs from that
 * snapshot, asks WptTrack to recalculate their positions and raises ClosedOK. Whenever another
 * position must be shown, the position box is replaced rather than updated.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;

namespace TerraIncognita
{
	/// <summary>
	/// The waypoint editor; one is open at a time. It edits one waypoint, or several at once, when
	/// only the fields that were changed are written to each of them. A left click on the map
	/// while it is open moves the (single) waypoint there.
	/// </summary>
	internal class FormWptDetail : Form
	{
		private Label LblName;
		private Label LblDescription;
		private Label LblElevation;
		private Label LblTime;
		private Label LblSymbol;
		private TextBox TbName;
		private TextBox TbDescription;
		private UniversalCoordinateInputBox CtlPosition;
		private TextBox TbElevation;
		private DateTimePicker DtpTime;
		private ComboBoxSymbol CbSymbol;
		private Button BtnOk;
		private Button BtnCancel;

		public static FormWptDetail Instance;
		/// <summary>
		/// Because this is static, setting Waypoint or Waypoints changes the list even while no
		/// window is open.
		/// </summary>
		private static List<Waypoint> m_waypoints = new List<Waypoint>();

		/// <summary>
		/// The values as shown when the waypoint was loaded, to tell what the user changed.
		/// </summary>
		private string m_name, m_description, m_elevation, m_symbol;
		private DateTime m_time;
		private bool m_hasTime;
		private EarthPosition m_position;

		/// <summary>
		/// Raised when the changes were written to the waypoints with Ok.
		/// </summary>
		public event EventHandler ClosedOK;

		public FormWptDetail()
		{
			InitializeComponent();
			Languages.TranslateForm(this);
		}

		public static void Open(IWin32Window owner, Waypoint waypoint)
		{
			Open(owner, new List<Waypoint> { waypoint });
		}

		public static void Open(IWin32Window owner, List<Waypoint> waypoints)
		{
			if (Instance != null)
				Instance.Close();
			m_waypoints = waypoints;
			Instance = new FormWptDetail();
			// The values are loaded before Show, so the snapshot matches what the window first
			// displays.
			Instance.LoadValues();
			Instance.Show(owner);
		}

		/// <summary>
		/// The (first) waypoint edited; setting it shows that waypoint in the open editor.
		/// </summary>
		public static Waypoint Waypoint
		{
			// An empty list gives null, and LoadValues then leaves the editors unchanged.
			get { return m_waypoints.Count > 0 ? m_waypoints[0] : null; }
			set { Waypoints = new List<Waypoint> { value }; }
		}

		public static List<Waypoint> Waypoints
		{
			set
			{
				m_waypoints = value;
				if (Instance != null)
					Instance.LoadValues();
			}
		}

		public bool IsModified
		{
			get
			{
				// Fields are compared with the snapshot, not with the waypoint. The time counts
				// only if the box's check changed, or if a time was set and it differs.
				if (TbName.Text != m_name || TbDescription.Text != m_description || TbElevation.Text != m_elevation
					|| CbSymbol.Text != m_symbol || DtpTime.Checked != m_hasTime || (m_hasTime && DtpTime.Value != m_time))
					return true;
				EarthPosition position = EditedPosition();
				// A move of under 1e-6 degrees, about a tenth of a metre in latitude, does not
				// count.
				return Math.Abs(position.latitude - m_position.latitude) > 1e-6 || Math.Abs(position.longitude - m_position.longitude) > 1e-6;
			}
		}

		public bool OnMapClick(EarthPosition position, MouseButtons button)
		{
			// Only a left click with exactly one waypoint is taken; otherwise this returns false
			// and changes nothing.
			if (button != MouseButtons.Left || m_waypoints.Count != 1)
				return false;
			// The shown position changes but the snapshot does not, so the move counts as a change
			// and is written on Ok.
			ShowPosition(position);
			return true;
		}

		private void LoadValues()
		{
			Waypoint wpt = Waypoint;
			if (wpt == null)
				return;
			m_name = TbName.Text = wpt.name;
			m_description = TbDescription.Text = wpt.description;
			// A missing elevation (NaN) shows as empty. The invariant culture keeps '.' as the
			// separator, which matches the parse in BtnOk_Click.
			m_elevation = TbElevation.Text = double.IsNaN(wpt.elevation) ? string.Empty : wpt.elevation.ToString(CultureInfo.InvariantCulture);
			m_symbol = CbSymbol.Text = wpt.symbol;
			// A timestamp outside the picker's range, such as DateTime.MinValue, counts as no time
			// and leaves the check box clear.
			m_hasTime = DtpTime.Checked = wpt.timestamp >= DtpTime.MinDate && wpt.timestamp <= DtpTime.MaxDate;
			if (m_hasTime)
				DtpTime.Value = wpt.timestamp;
			// The value is read back from the picker, so it holds the picker's value even when the
			// waypoint has no time.
			m_time = DtpTime.Value;
			m_position = new EarthPosition(wpt);
			// The box is replaced first, so the Enabled setting that follows applies to the new
			// box.
			ShowPosition(m_position);
			// The name and the position belong to one waypoint only.
			TbName.Enabled = CtlPosition.Enabled = m_waypoints.Count == 1;
		}

		/// <summary>
		/// The input box reads its editors once, so a new one shows a new position.
		/// </summary>
		private void ShowPosition(EarthPosition position)
		{
			// The new box takes the format from the settings and the old box's location, enabled
			// state and tab order, so it works in its place.
			UniversalCoordinateInputBox box = new UniversalCoordinateInputBox();
			box.Format = MainClass.Instance.PositionFormatString;
			box.Location = CtlPosition.Location;
			box.Enabled = CtlPosition.Enabled;
			box.TabIndex = CtlPosition.TabIndex;
			box.Position = position;
			Controls.Remove(CtlPosition);
			CtlPosition.Dispose();
			CtlPosition = box;
			Controls.Add(CtlPosition);
		}

		private EarthPosition EditedPosition()
		{
			EarthPosition position = CtlPosition.Position;
			// Read again next time, for the edits made until then; before it loads, the box
			// still needs the position to show.
			if (CtlPosition.Created)
				CtlPosition.Position = null;
			return position;
		}

		private void BtnOk_Click(object sender, EventArgs e)
		{
			double elevation = double.NaN;
			// An elevation that is neither empty nor parseable keeps the window open with the
			// focus on that field. An empty field means NaN, no elevation.
			if (TbElevation.Text.Trim().Length > 0 && !double.TryParse(TbElevation.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out elevation))
			{
				TbElevation.Focus();
				return;
			}
			EarthPosition position = EditedPosition();
			// The position is read once, and when it has moved the same position is written to
			// every waypoint.
			bool moved = Math.Abs(position.latitude - m_position.latitude) > 1e-6 || Math.Abs(position.longitude - m_position.longitude) > 1e-6;
			foreach (Waypoint wpt in m_waypoints)
			{
				// Each field is compared with the snapshot of the first waypoint, so with several
				// waypoints an untouched field keeps each waypoint's own value.
				if (TbName.Text != m_name)
					wpt.name = TbName.Text;
				if (TbDescription.Text != m_description)
					wpt.description = TbDescription.Text;
				if (TbElevation.Text != m_elevation)
					wpt.elevation = elevation;
				if (DtpTime.Checked != m_hasTime || (m_hasTime && DtpTime.Value != m_time))
					wpt.timestamp = DtpTime.Checked ? DtpTime.Value : DateTime.MinValue;
				if (CbSymbol.Text != m_symbol)
				{
					wpt.symbol = CbSymbol.Text;
					// A new icon is taken for the symbol when the position is recalculated.
					wpt.icon = null;
				}
				if (moved)
				{
					wpt.latitude = position.latitude;
					wpt.longitude = position.longitude;
				}
				// Every listed waypoint is marked modified, even when no field differed.
				wpt.modified = true;
			}
			// Positions are recalculated before ClosedOK is raised.
			MainClass.WptTrack.RecalculateWptPositions(m_waypoints);
			if (ClosedOK != null)
				ClosedOK(this, EventArgs.Empty);
			Close();
		}

		private void BtnCancel_Click(object sender, EventArgs e)
		{
			Close();
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			base.OnFormClosed(e);
			// Only the window still held as Instance clears it, so a replaced window that closes
			// cannot clear the newer one.
			if (Instance == this)
				Instance = null;
		}

		private void InitializeComponent()
		{
			this.LblName = new System.Windows.Forms.Label();
			this.LblDescription = new System.Windows.Forms.Label();
			this.LblElevation = new System.Windows.Forms.Label();
			this.LblTime = new System.Windows.Forms.Label();
			this.LblSymbol = new System.Windows.Forms.Label();
			this.TbName = new System.Windows.Forms.TextBox();
			this.TbDescription = new System.Windows.Forms.TextBox();
			this.CtlPosition = new TerraIncognita.UniversalCoordinateInputBox();
			this.TbElevation = new System.Windows.Forms.TextBox();
			this.DtpTime = new System.Windows.Forms.DateTimePicker();
			this.CbSymbol = new TerraIncognita.ComboBoxSymbol();
			this.BtnOk = new System.Windows.Forms.Button();
			this.BtnCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// LblName
			// 
			this.LblName.AutoSize = true;
			this.LblName.Location = new System.Drawing.Point(12, 15);
			this.LblName.Name = "LblName";
			this.LblName.Text = "Name";
			// 
			// TbName
			// 
			this.TbName.Location = new System.Drawing.Point(100, 12);
			this.TbName.Name = "TbName";
			this.TbName.Size = new System.Drawing.Size(280, 20);
			this.TbName.TabIndex = 0;
			// 
			// LblDescription
			// 
			this.LblDescription.AutoSize = true;
			this.LblDescription.Location = new System.Drawing.Point(12, 41);
			this.LblDescription.Name = "LblDescription";
			this.LblDescription.Text = "Description";
			// 
			// TbDescription
			// 
			this.TbDescription.Location = new System.Drawing.Point(100, 38);
			this.TbDescription.Multiline = true;
			this.TbDescription.Name = "TbDescription";
			this.TbDescription.Size = new System.Drawing.Size(280, 46);
			this.TbDescription.TabIndex = 1;
			// 
			// CtlPosition
			// 
			this.CtlPosition.Location = new System.Drawing.Point(12, 90);
			this.CtlPosition.Name = "CtlPosition";
			this.CtlPosition.TabIndex = 2;
			// 
			// LblElevation
			// 
			this.LblElevation.AutoSize = true;
			this.LblElevation.Location = new System.Drawing.Point(12, 243);
			this.LblElevation.Name = "LblElevation";
			this.LblElevation.Text = "Elevation (m)";
			// 
			// TbElevation
			// 
			this.TbElevation.Location = new System.Drawing.Point(100, 240);
			this.TbElevation.Name = "TbElevation";
			this.TbElevation.Size = new System.Drawing.Size(100, 20);
			this.TbElevation.TabIndex = 3;
			// 
			// LblTime
			// 
			this.LblTime.AutoSize = true;
			this.LblTime.Location = new System.Drawing.Point(12, 269);
			this.LblTime.Name = "LblTime";
			this.LblTime.Text = "Time (UTC)";
			// 
			// DtpTime
			// 
			this.DtpTime.CustomFormat = "yyyy-MM-dd HH:mm:ss";
			this.DtpTime.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
			this.DtpTime.Location = new System.Drawing.Point(100, 266);
			this.DtpTime.Name = "DtpTime";
			this.DtpTime.ShowCheckBox = true;
			this.DtpTime.Size = new System.Drawing.Size(180, 20);
			this.DtpTime.TabIndex = 4;
			// 
			// LblSymbol
			// 
			this.LblSymbol.AutoSize = true;
			this.LblSymbol.Location = new System.Drawing.Point(12, 295);
			this.LblSymbol.Name = "LblSymbol";
			this.LblSymbol.Text = "Symbol";
			// 
			// CbSymbol
			// 
			this.CbSymbol.Location = new System.Drawing.Point(100, 292);
			this.CbSymbol.Name = "CbSymbol";
			this.CbSymbol.Size = new System.Drawing.Size(180, 22);
			this.CbSymbol.TabIndex = 5;
			// 
			// BtnOk
			// 
			this.BtnOk.Location = new System.Drawing.Point(224, 326);
			this.BtnOk.Name = "BtnOk";
			this.BtnOk.Size = new System.Drawing.Size(75, 23);
			this.BtnOk.TabIndex = 6;
			this.BtnOk.Text = "Ok";
			this.BtnOk.UseVisualStyleBackColor = true;
			this.BtnOk.Click += new System.EventHandler(this.BtnOk_Click);
			// 
			// BtnCancel
			// 
			this.BtnCancel.Location = new System.Drawing.Point(305, 326);
			this.BtnCancel.Name = "BtnCancel";
			this.BtnCancel.Size = new System.Drawing.Size(75, 23);
			this.BtnCancel.TabIndex = 7;
			this.BtnCancel.Text = "Cancel";
			this.BtnCancel.UseVisualStyleBackColor = true;
			this.BtnCancel.Click += new System.EventHandler(this.BtnCancel_Click);
			// 
			// FormWptDetail
			// 
			this.AcceptButton = this.BtnOk;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.BtnCancel;
			this.ClientSize = new System.Drawing.Size(392, 361);
			this.Controls.Add(this.LblName);
			this.Controls.Add(this.TbName);
			this.Controls.Add(this.LblDescription);
			this.Controls.Add(this.TbDescription);
			this.Controls.Add(this.CtlPosition);
			this.Controls.Add(this.LblElevation);
			this.Controls.Add(this.TbElevation);
			this.Controls.Add(this.LblTime);
			this.Controls.Add(this.DtpTime);
			this.Controls.Add(this.LblSymbol);
			this.Controls.Add(this.CbSymbol);
			this.Controls.Add(this.BtnOk);
			this.Controls.Add(this.BtnCancel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Name = "FormWptDetail";
			this.Text = "Waypoint";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
