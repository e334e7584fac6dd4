/*
 * Replays tracks over time: the slider value counts seconds after the first time. On every slider
 * move, each track's interpolated position at that time goes to FormMainUI.GpsReplayPosition under
 * the key "replay" plus the track index. Closing the window sends a null position and symbol for
 * each of those keys.
 */
using System;
using System.Windows.Forms;

namespace TerraIncognita
{
	/// <summary>
	/// The track window's time replay: the slider runs from the first to the last time of the
	/// tracks, and each track shows on the map where it was at that time.
	/// </summary>
	internal class FormTimeReplay : Form
	{
		private TrackBar TrackTime;
		private Label LblTime;

		private DateTime m_minTime;
		private Track[] m_tracks;

		public FormTimeReplay(DateTime minTime, DateTime maxTime, Track[] tracks)
		{
			InitializeComponent();
			m_minTime = minTime;
			m_tracks = tracks;
			// The span is capped at int.MaxValue seconds, about 68 years, to fit the slider's int
			// range.
			TrackTime.Maximum = (int)Math.Min(int.MaxValue, (maxTime - minTime).TotalSeconds);
			// Page steps and ticks are a twentieth of the span and at least one second, so a 3,600
			// s span steps by 180 s.
			TrackTime.LargeChange = Math.Max(1, TrackTime.Maximum / 20);
			TrackTime.TickFrequency = Math.Max(1, TrackTime.Maximum / 20);
			Languages.TranslateForm(this);
			// Called once directly so the label and the positions show the first time before the
			// slider is moved.
			TrackTime_Scroll(null, null);
		}

		/// <summary>
		/// Where the track was at the given time, between the two points around it; null outside
		/// the track's time.
		/// </summary>
		internal static EarthPosition PositionAt(Track track, DateTime time)
		{
			TrackPoint previous = null;
			foreach (TrackSegment segment in track.segments)
			{
				foreach (TrackPoint point in segment.points)
				{
					// Points dated 1990 or earlier are skipped and never become the previous
					// point, so the interpolation bridges over them.
					if (point.timestamp.Year <= 1990)
						continue;
					// The search stops at the first point at or after the time, across all
					// segments, so it relies on the points being in time order.
					if (point.timestamp >= time)
					{
						if (previous == null)
							return point.timestamp == time ? new EarthPosition(point) : null;
						// The interpolation is linear in degrees. With points at 10:00:00 and
						// 10:10:00 and a time of 10:02:30, part is 150/600 = 0.25, a quarter of
						// the way. It also bridges the gap between segments.
						double part = (time - previous.timestamp).TotalSeconds / (point.timestamp - previous.timestamp).TotalSeconds;
						return new EarthPosition(previous.latitude + (point.latitude - previous.latitude) * part,
							previous.longitude + (point.longitude - previous.longitude) * part);
					}
					previous = point;
				}
			}
			return null;
		}

		private void TrackTime_Scroll(object sender, EventArgs e)
		{
			DateTime time = m_minTime.AddSeconds(TrackTime.Value);
			// ToLocalTime treats an Unspecified time as UTC.
			LblTime.Text = time.ToLocalTime().ToString();
			for (int i = 0; i < m_tracks.Length; i++)
			{
				FormMainUI.GpsReplayPosition("replay" + i, m_tracks[i].name, PositionAt(m_tracks[i], time), "Waypoint");
			}
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			base.OnFormClosed(e);
			for (int i = 0; i < m_tracks.Length; i++)
			{
				FormMainUI.GpsReplayPosition("replay" + i, m_tracks[i].name, null, null);
			}
		}

		private void InitializeComponent()
		{
			this.TrackTime = new System.Windows.Forms.TrackBar();
			this.LblTime = new System.Windows.Forms.Label();
			((System.ComponentModel.ISupportInitialize)(this.TrackTime)).BeginInit();
			this.SuspendLayout();
			// 
			// TrackTime
			// 
			this.TrackTime.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
				| System.Windows.Forms.AnchorStyles.Right)));
			this.TrackTime.Location = new System.Drawing.Point(12, 12);
			this.TrackTime.Name = "TrackTime";
			this.TrackTime.Size = new System.Drawing.Size(360, 45);
			this.TrackTime.TabIndex = 0;
			this.TrackTime.Scroll += new System.EventHandler(this.TrackTime_Scroll);
			// 
			// LblTime
			// 
			this.LblTime.AutoSize = true;
			this.LblTime.Location = new System.Drawing.Point(12, 60);
			this.LblTime.Name = "LblTime";
			this.LblTime.Text = "time";
			// 
			// FormTimeReplay
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(384, 84);
			this.Controls.Add(this.TrackTime);
			this.Controls.Add(this.LblTime);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
			this.Name = "FormTimeReplay";
			this.Text = "Time replay";
			((System.ComponentModel.ISupportInitialize)(this.TrackTime)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
