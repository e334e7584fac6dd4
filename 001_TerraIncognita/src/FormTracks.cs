/*
 * Shows tracks as owner-drawn rows with an icon, a color swatch, the name and description, and the
 * length. It lets the user act on the selected tracks: locate, recolor, delete, edit, save, build
 * a selection area, replay over time, reorder and merge. SetData fills the list box from the
 * caller's List<Track> and keeps that same list, so reordering and merging change it in place.
 * Changes to selection, color or visibility are written to the Track objects, and then
 * InvalidateParent is raised so the owner can repaint. At most one FormTrackDetail is open at a
 * time; it follows the selection while it is unmodified.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.Collections.Generic;
using TerraIncognita.Geometrics;
using Math = System.Math;
using Rectangle = System.Drawing.Rectangle;

namespace TerraIncognita
{
	class FormTracks : Form
	{
		private ListBox m_listbox;
		private Panel panel1;
        private Button BtnGoto;
        private Button BtnColor;
        private ToolTip m_toolTip;
        private Button BtnDelete;
        private Button BtnEdit;
        private Button BtnSaveSelected;
        private Button BtnCreateSelection;
        private Button BtnTimeReplay;
        private Button BtnOrderDown;
        private Button BtnOrderUp;
        private Button BtnMerge;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;
        /// <summary>
        /// Raised with a null EventArgs whenever track flags, colors or visibility change, so the
        /// owner can redraw the map.
        /// </summary>
        public event EventHandler InvalidateParent;
		/// <summary>
		/// Pixel widths of the five row columns: icon, color swatch, name, description and length.
		/// These are computed on the first DrawItem call and reused for drawing and for hit-testing
		/// clicks.
		/// </summary>
		private int[] colWidth;
		/// <summary>
		/// Nesting depth of batch selection changes. While it is above zero,
		/// m_listbox_SelectedIndexChanged returns at once.
		/// </summary>
		private int isSelectingCount;
        /// <summary>
        /// The list passed to SetData, held by reference. ZorderMove and BtnMerge_Click reorder or
        /// extend it directly.
        /// </summary>
        private List<Track> sourceData;
        /// <summary>
        /// The single open detail window, or null. BtnEdit_Click refuses to open a second one, and
        /// frmDetail_FormClosed resets it to null.
        /// </summary>
        private FormTrackDetail frmDetail;
        /// <summary>
        /// Normal-state bounds of the last closed detail window, reused when the next one opens. It
        /// stays empty until a detail window has closed.
        /// </summary>
        Rectangle frmDetailPosition;
        /// <summary>
        /// The last time-replay window opened. It is closed before a new one replaces it.
        /// </summary>
        private FormTimeReplay m_FormReplay;

		/// <summary>
		/// Calls may nest; each call must be paired with EndSelecting.
		/// </summary>
		private void BeginSelecting()
		{
			isSelectingCount++;
		}

		private void EndSelecting()
		{
			isSelectingCount--;
			// Only the outermost EndSelecting runs the selection handler. It runs once for the
			// whole batch rather than once per SetSelected call.
			if (isSelectingCount <= 0)
			{
				m_listbox_SelectedIndexChanged(null, null);
			}
		}

		public FormTracks()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// KeyUp is wired in InitializeComponent. These handlers are added here instead, and
			// OwnerDrawFixed makes m_listbox_DrawItem paint every row.
			m_listbox.DrawItem += m_listbox_DrawItem;
			m_listbox.Click += m_listbox_Click;
			m_listbox.DoubleClick += m_listbox_DoubleClick;
			m_listbox.SelectedIndexChanged += m_listbox_SelectedIndexChanged;
			m_listbox.DrawMode = DrawMode.OwnerDrawFixed;
			m_listbox.HorizontalScrollbar = false;

            m_toolTip.SetToolTip(BtnGoto, Languages.TranslateText("locate on map"));
            m_toolTip.SetToolTip(BtnDelete, Languages.TranslateText("delete"));
            m_toolTip.SetToolTip(BtnColor, Languages.TranslateText("change color"));
            m_toolTip.SetToolTip(BtnEdit, Languages.TranslateText("edit"));
            m_toolTip.SetToolTip(BtnSaveSelected, Languages.TranslateText("save selected"));
            m_toolTip.SetToolTip(BtnCreateSelection, Languages.TranslateText("create selection"));
            m_toolTip.SetToolTip(BtnTimeReplay, Languages.TranslateText("time replay"));
            m_toolTip.SetToolTip(BtnOrderUp, Languages.TranslateText("move selected up"));
            m_toolTip.SetToolTip(BtnOrderDown, Languages.TranslateText("move selected down"));
            m_toolTip.SetToolTip(BtnMerge, Languages.TranslateText("merge selected"));
            Languages.TranslateForm(this);
		}

        /// <summary>
        /// The list box holds the Track objects themselves, so later edits to a Track show up on
        /// the next repaint.
        /// </summary>
        public void SetData(List<Track> data)
        {
            this.sourceData = data;
			m_listbox.BeginUpdate();
			m_listbox.Items.Clear();
			for (int i = 0; i < data.Count; ++i)
			{
				m_listbox.Items.Add(data[i]);
			}
			m_listbox.EndUpdate();
        }

		private void m_listbox_Click(object sender, EventArgs e)
		{
			// Mono raises Click with plain EventArgs, so the point is taken from the mouse.
			System.Drawing.Point pt = m_listbox.PointToClient(Control.MousePosition);
			int index = m_listbox.IndexFromPoint(pt);
			if (index < 0 || index >= m_listbox.Items.Count)
			{
				return;
			}
			Track track = (Track)m_listbox.Items[index];
			// Hit-testing uses the column widths from DrawItem. A click in the icon column toggles
			// visibility, a click on the swatch opens the color dialog, and clicks further right
			// only change the selection.
			if (pt.X < colWidth[0])
			{
				track.visible = !track.visible;
				m_listbox.Invalidate();
                if (InvalidateParent != null)
                {
                    InvalidateParent(this, null);
                }
			}
			else if (pt.X < colWidth[0] + colWidth[1])
			{
				BtnColor_Click(sender, e);
			}
		}

		private void m_listbox_DoubleClick(object sender, EventArgs e)
		{
			BtnGoto_Click(sender, e);
		}

		/// <summary>
		/// Return opens the editor, Ctrl+A selects every row, and Delete removes the selection.
		/// </summary>
		private void m_listbox_KeyUp(object sender, KeyEventArgs e)
		{
			switch (e.KeyData)
			{
				case Keys.Return:
					BtnEdit_Click(sender, e);
					e.Handled = true;
					break;

				case Keys.Control | Keys.A:
					// Wrapped in Begin/EndSelecting so that selecting N rows triggers one
					// selection update instead of N.
					BeginSelecting();
					for (int i = 0; i < m_listbox.Items.Count; ++i)
					{
						m_listbox.SetSelected(i, true);
					}
					EndSelecting();
					e.Handled = true;
					break;

				case Keys.Delete:
					BtnDelete_Click(null, null);
					e.Handled = true;
					break;
			}
		}

		/// <summary>
		/// Copies the list box selection into each Track.selected flag: all flags are cleared
		/// first, then the selected ones are set. The owner is then notified.
		/// </summary>
		private void m_listbox_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (isSelectingCount > 0)
			{
				return;
			}

			EnableDisableButtons();

			foreach (Track track in m_listbox.Items)
			{
				track.selected = false;
			}
			foreach (Track track in m_listbox.SelectedItems)
			{
				track.selected = true;
			}
            if (InvalidateParent != null)
            {
                InvalidateParent(this, null);
            }

            // An open, unmodified detail window switches to the newly focused track, and its point
            // range is reset to 0..-1. A detail window with unsaved edits keeps its current track.
            if (m_listbox.SelectedItem != null && frmDetail != null && !frmDetail.IsModified)
            {
                frmDetail.Track = (Track)m_listbox.SelectedItem;
                frmDetail.Track.selectionFrom = 0;
                frmDetail.Track.selectionTo = -1;
                frmDetail.Reload();
            }
		}

        private void EnableDisableButtons()
        {
            bool enabled = (m_listbox.SelectedItems.Count > 0);
            BtnGoto.Enabled = enabled;
            BtnColor.Enabled = enabled;
            BtnDelete.Enabled = enabled;
            BtnEdit.Enabled = enabled;
            BtnSaveSelected.Enabled = enabled;
            BtnCreateSelection.Enabled = enabled;
            BtnTimeReplay.Enabled = enabled;
            BtnOrderUp.Enabled = enabled;
            BtnOrderDown.Enabled = enabled;
            // Merging needs at least two tracks, so BtnMerge is enabled only when two or more rows
            // are selected; every other button needs just one.
            BtnMerge.Enabled = (m_listbox.SelectedItems.Count > 1);
        }

        protected override void OnActivated(EventArgs e)
        {
 	        base.OnActivated(e);

            EnableDisableButtons();
    
            if (m_listbox.SelectedItems == null || m_listbox.SelectedItems.Count == 0)
			{
				return;
			}

			// Reapplies the selection flags that OnDeactivate cleared, so the map again highlights
			// every selected track.
			m_listbox_SelectedIndexChanged(null, null);
		}

		protected override void OnDeactivate(EventArgs e)
		{
			base.OnDeactivate(e);
			if (m_listbox.SelectedItems == null || m_listbox.SelectedItems.Count == 0)
			{
				return;
			}
			// While another window has focus, only the track shown in the detail window (if one is
			// open) stays highlighted on the map.
			foreach (Track track in m_listbox.Items)
			{
				track.selected = false;
			}
            if (frmDetail != null)
            {
                frmDetail.Track.selected = true;
            }
            if (InvalidateParent != null)
            {
                InvalidateParent(this, null);
            }
		}

		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);
			if (m_listbox.SelectedItems == null || m_listbox.SelectedItems.Count == 0)
			{
				return;
			}
			// After closing, no track in the list stays marked as selected.
			foreach (Track track in m_listbox.Items)
			{
				track.selected = false;
			}
            if (InvalidateParent != null)
            {
                InvalidateParent(this, null);
            }
		}

		private void m_listbox_DrawItem(object sender, DrawItemEventArgs e)
		{
			StringFormat tFormat = new StringFormat(StringFormat.GenericDefault);
			tFormat.Alignment = StringAlignment.Far;
			tFormat.Trimming = StringTrimming.EllipsisCharacter;
            StringFormat sFormat = new StringFormat(StringFormat.GenericDefault);
			sFormat.Trimming = StringTrimming.EllipsisCharacter;

            // Widths derive from the row height and the font size. With an 8.25-point font and
            // 13-pixel rows, mult is 6.6, which gives widths 13, 15, 79, 198 and 59, for a total
            // of 364. The form's maximum width becomes the wider of that total and the button
            // panel, plus the window frame and 16 pixels.
            if (colWidth == null)
			{
				float mult = e.Font.SizeInPoints * 0.8f;
				colWidth = new int[5];
				colWidth[0] = e.Bounds.Height;
				colWidth[1] = e.Bounds.Height + 2;
				colWidth[2] = (int)(12 * mult);
				colWidth[3] = (int)(30 * mult);
				colWidth[4] = (int)(9 * mult);
				int totalWidth = 0;
				for (int i = 0; i < colWidth.Length; ++i)
				{
					totalWidth += colWidth[i];
				}
				m_listbox.HorizontalExtent = totalWidth;
                int panelWidth = 0;
                foreach (Control ctrl in panel1.Controls)
                {
                    if (ctrl.Right > panelWidth)
                    {
                        panelWidth = ctrl.Right;
                    }
                }
                this.MaximumSize
                    = new Size(Math.Max(totalWidth, panelWidth) + Width - m_listbox.ClientSize.Width + 16,
                               Screen.PrimaryScreen.WorkingArea.Height);
                // The form opens at the MaximumSize just computed, at full width (Mono does not
                // clamp a wider request to it).
                this.Width = this.MaximumSize.Width;
                this.AutoScroll = true;
                this.AutoScrollMinSize = new Size(Math.Max(totalWidth + 2, panelWidth), 70);
			}

			e.DrawBackground();
			// Index -1 is drawn for an empty list: only the background is painted.
			if (e.Index == -1)
			{
				tFormat.Dispose();
				sFormat.Dispose();
				return;
			}
			Track track = (Track)m_listbox.Items[e.Index];
            using (SolidBrush brush = new SolidBrush(e.ForeColor))
            using (SolidBrush disabledBrush = new SolidBrush(Color.FromArgb(192, e.BackColor)))
            {
	    		int offset = 0;
		    	Bitmap icon = Properties.Resources.track;
			    Rectangle r = new Rectangle(e.Bounds.X + offset, e.Bounds.Y, e.Bounds.Height, e.Bounds.Height);
			    e.Graphics.DrawImage(icon, r);
			    // Each read of the resource makes a new bitmap.
			    icon.Dispose();
    			offset += colWidth[0];
                r = new Rectangle(e.Bounds.X + offset + 1, e.Bounds.Y, colWidth[1] - 1, e.Bounds.Height - 1);
                using (SolidBrush trackColor = new SolidBrush(track.color))
                {
                    e.Graphics.FillRectangle(trackColor, r);
                }
                offset += colWidth[1];
                // Without a description, the name gets both the name and description columns.
                if (String.IsNullOrEmpty(track.description))
                {
                    DrawColumn(track.name, offset, colWidth[2] + colWidth[3],
                               sFormat, e, brush, false);
                }
                else
                {
                    DrawColumn(track.name, offset, colWidth[2],
                               sFormat, e, brush, false);
    			    DrawColumn(track.description, offset + colWidth[2], colWidth[3],
                               sFormat, e, brush, true);
                }
                offset += colWidth[2] + colWidth[3];
			    string length = MainClass.Instance.ToDistance(track.length);
			    DrawColumn(length, offset, colWidth[4], tFormat, e, brush, true);
			    offset += colWidth[4];
			    // Hidden tracks get a translucent wash in the background color over the whole row,
			    // so they look dimmed.
			    if (!track.visible)
			    {
				    e.Graphics.FillRectangle(disabledBrush, e.Bounds);
			    }
            }
			tFormat.Dispose();
			sFormat.Dispose();
			e.DrawFocusRectangle();
		}

		/// <summary>
		/// Draws one cell of a row. Cells that start past the row's right edge are skipped. With
		/// separator set, a gray line is drawn at x+1 and the text starts 3 pixels further right.
		/// </summary>
		private void DrawColumn(string text, int x, int width, StringFormat tFormat,
		                        DrawItemEventArgs e, Brush br, bool separator)
		{
			if (x > e.Bounds.Width)
			{
				return;
			}
			if (separator)
			{
				e.Graphics.DrawLine(Pens.Gray, x + 1, e.Bounds.Top, x + 1, e.Bounds.Bottom);
			}
			int leftMargin = separator ? 3 : 0;

			Rectangle r = new Rectangle(e.Bounds.X + x + leftMargin, e.Bounds.Y, width - leftMargin, e.Bounds.Height);
			e.Graphics.DrawString(text, e.Font, br, r, tFormat);
		}

		/// <summary>
		/// Centers the map on the first point of the first segment of the focused row, which is not
		/// necessarily every selected row.
		/// </summary>
		private void BtnGoto_Click(object sender, EventArgs e)
		{
			if (m_listbox.SelectedIndex == -1)
			{
				return;
			}
			Track track = (Track)m_listbox.Items[m_listbox.SelectedIndex];
			MainClass.Instance.PositionCenter = track.segments[0].points[0];
		}

		private void BtnColor_Click(object sender, EventArgs e)
		{
			if (m_listbox.SelectedItems == null || m_listbox.SelectedItems.Count == 0)
			{
				return;
			}
			ColorDialog dlg = new ColorDialog();
			if (dlg.ShowDialog() != DialogResult.OK)
			{
				return;
			}
			// One color applies to every selected track.
			foreach (Track track in m_listbox.SelectedItems)
			{
				track.color = dlg.Color;
			}
			m_listbox.Invalidate();
            if (InvalidateParent != null)
            {
                InvalidateParent(this, null);
            }
		}

		private void BtnDelete_Click(object sender, EventArgs e)
		{
			if (m_listbox.SelectedItems == null || m_listbox.SelectedItems.Count == 0)
			{
				return;
			}
			// The selected tracks are copied first because removing items from the list box
			// changes SelectedItems, and a collection cannot change while it is being enumerated.
			List<Track> tracks = new List<Track>();
			foreach (Track track in m_listbox.SelectedItems)
			{
				tracks.Add(track);
			}
			foreach (Track track in tracks)
			{
				m_listbox.Items.Remove(track);
			}
			MainClass.Instance.RemoveWaypointsTracks(tracks.ToArray());
			// Once the last track is deleted, the form closes itself.
			if (m_listbox.Items.Count == 0)
			{
				Close();
			}
			m_listbox.Invalidate();
		}

		private void BtnEdit_Click(object sender, EventArgs e)
		{
			if (m_listbox.SelectedItem == null)
			{
				return;
			}
            // While a detail window is open, this returns without doing anything; the open window
            // follows the selection through m_listbox_SelectedIndexChanged instead.
            if (frmDetail != null)
            {
                return;
            }
            frmDetail = new FormTrackDetail();
            frmDetail.Track = (Track)m_listbox.SelectedItem;
            frmDetail.Track.selectionFrom = 0;
            frmDetail.Track.selectionTo = -1;
            // Manual start position is used only when a saved position exists, so the first detail
            // window opens at its default place.
            if (!frmDetailPosition.IsEmpty)
            {
                frmDetail.Bounds = frmDetailPosition;
                frmDetail.StartPosition = FormStartPosition.Manual;
            }
            frmDetail.FormClosed += frmDetail_FormClosed;
            frmDetail.InvalidateParent += frmDetail_InvalidateParent;
            frmDetail.Show(this);
		}

        void frmDetail_InvalidateParent(object sender, EventArgs e)
        {
            m_listbox.Invalidate();
            if (InvalidateParent != null)
            {
                InvalidateParent(this, null);
            }
        }

        /// <summary>
        /// Clears the closed window's point range and highlight, remembers where it was, and
        /// detaches both handlers. Then it drops the reference so BtnEdit_Click can open a new
        /// window.
        /// </summary>
        private void frmDetail_FormClosed(object sender, FormClosedEventArgs e)
        {
            frmDetail.Track.selectionFrom = 0;
            frmDetail.Track.selectionTo = -1;
            frmDetail.Track.selected = false;
            m_listbox.Invalidate();
            if (InvalidateParent != null)
            {
                InvalidateParent(this, null);
            }

            // RestoreBounds is used for a minimized or maximized window, so the next window opens
            // at the normal size rather than the maximized one.
            if (frmDetail.WindowState == FormWindowState.Normal)
            {
                frmDetailPosition = frmDetail.Bounds;
            }
            else
            {
                frmDetailPosition = frmDetail.RestoreBounds;
            }
            frmDetail.FormClosed -= frmDetail_FormClosed;
            frmDetail.InvalidateParent -= frmDetail_InvalidateParent;

            frmDetail = null;
        }

		/// <summary>
		/// Picks the visible track that has a point nearest to screen position (x, y). Only points
		/// within 16 pixels on both axes count, and they are ranked by squared distance. For
		/// example, offsets (3, 4) give 25, which beats (5, 5) at 50. On a tie the earlier track
		/// wins. It returns true only when a left click chose a track, which then becomes the sole
		/// selection.
		/// </summary>
		public bool OnMapClick(int x, int y, MouseButtons button)
		{
			if (button != MouseButtons.Left)
			{
				return false;
			}
			int distance = Int32.MaxValue;
			int index = -1;
			for (int item = 0; item < m_listbox.Items.Count; ++item)
			{
				Track track = (Track)m_listbox.Items[item];
				if (!track.visible)
				{
					continue;
				}
				foreach (TrackSegment trkseg in track.segments)
				{
					for (int i = 0; i < trkseg.points.Length; ++i)
					{
						int dx = Math.Abs(trkseg.points[i].XY.X - x);
						int dy = Math.Abs(trkseg.points[i].XY.Y - y);
						if (dx <= 16 && dy <= 16)
						{
							int r2 = dx*dx + dy*dy;
							if (r2 < distance)
							{
								distance = r2;
								index = item;
							}
						}
					}
				}
			}
			if (index != -1)
			{
				BeginSelecting();
				m_listbox.ClearSelected();
				m_listbox.SetSelected(index, true);
				EndSelecting();
				m_listbox.Focus();
				return true;
			}
			return false;
		}

		private void BtnSaveSelected_Click(object sender, EventArgs e)
		{
			// Every selected track goes into one changeset, which is written to the chosen file
			// only if the dialog is confirmed.
			WptTrack.stChangeset chset = new WptTrack.stChangeset();
			foreach (Track track in m_listbox.SelectedItems)
			{
				chset.AppendTrack(track);
			}
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.AddExtension = true;
                dlg.CheckPathExists = true;
                dlg.Filter = MainClass.WptTrack.SaveTracksFilter;
                if (dlg.ShowDialog() != DialogResult.OK)
                {
                    return;
                }
                MainClass.WptTrack.SaveWaypointsTracks(dlg.FileName, chset);
            }
		}

		private void BtnCreateSelection_Click(object sender, EventArgs e)
		{
			// Only the first selected track is used; the break at the end of the loop body stops
			// after it.
			foreach (Track track in m_listbox.SelectedItems)
			{
				List<Geometrics.Point> pts = new List<Geometrics.Point>();
				foreach (TrackSegment ts in track.segments)
				{
					for (int i = 0; i < ts.points.Length; ++i)
					{
						// Points are stored as (longitude, latitude) in X and Y. The conversion
						// back to EarthPosition below passes Y, then X.
						pts.Add(new Geometrics.Point(ts.points[i].longitude, ts.points[i].latitude));
					}
				}
				bool[] marked = new bool[pts.Count];
				for (int i = 0; i < marked.Length; ++i)
				{
					marked[i] = false;
				}
				// The first and last points are set to kept before PolyMath.simplifyDP runs with
				// tolerance 0.0001. Afterward, only the points still marked become the vertices of
				// the new selection area.
				marked[0] = true;
				marked[marked.Length - 1] = true;
				PolyMath.simplifyDP(0.0001, pts.ToArray(), 0, pts.Count - 1, marked);

				List<EarthPosition> coords = new List<EarthPosition>();
				for (int i = 0; i < marked.Length; ++i)
				{
					if (marked[i])
					{
						coords.Add(new EarthPosition(pts[i].Y, pts[i].X));
					}
				}

				// The previous selection is pushed to history before it is replaced.
				MainClass.Selection.AddSelectionHistory();
				MainClass.Selection.SelectionArea = coords.ToArray();
				break;
			}
		}

        private void BtnTimeReplay_Click(object sender, EventArgs e)
        {
            DateTime minTime = DateTime.MaxValue;
            DateTime maxTime = DateTime.MinValue;
            Track[] tracks = new Track[m_listbox.SelectedItems.Count];
            int trknum = 0;
            foreach (Track track in m_listbox.SelectedItems)
            {
                tracks[trknum++] = track;
                foreach (TrackSegment segment in track.segments)
                {
                    for (int wptnum = 0; wptnum < segment.points.Length; wptnum++)
                    {
                        // Points dated 1990 or earlier are ignored, so a timestamp left at
                        // DateTime's default (year 1) does not stretch the range.
                        if (segment.points[wptnum].timestamp.Date.Year > 1990)
                        {
                            if (segment.points[wptnum].timestamp < minTime)
                            {
                                minTime = segment.points[wptnum].timestamp;
                            }
                            if (segment.points[wptnum].timestamp > maxTime)
                            {
                                maxTime = segment.points[wptnum].timestamp;
                            }
                        }
                    }
                }
            }
            // The replay opens only when at least two distinct valid timestamps exist; otherwise
            // nothing happens.
            if (minTime < maxTime)
            {
                if (m_FormReplay != null)
                {
                    m_FormReplay.Close();
                }
                m_FormReplay = new FormTimeReplay(minTime, maxTime, tracks);
                m_FormReplay.Show();
            }
        }

        private void BtnOrderUp_Click(object sender, EventArgs e)
        {
            ZorderMove(true);
        }

        private void BtnOrderDown_Click(object sender, EventArgs e)
        {
            ZorderMove(false);
        }

        /// <summary>
        /// Moves the selected tracks as one block, one step up or down in sourceData, and then
        /// rebuilds the list. Example: [A,B,C,D,E] with B and C selected. Moving up, idx is 1,
        /// removal leaves [A,D,E], idx becomes 0, and the result is [B,C,A,D,E]. Moving down, idx
        /// is 2, then 1 after subtracting, then 2 after incrementing, giving [A,D,B,C,E].
        /// </summary>
        private void ZorderMove(bool moveUpward)
        {
            List<Track> removed = new List<Track>();
            foreach (Track trk in m_listbox.SelectedItems)
            {
                removed.Add(trk);
            }

            int idx;
            if (moveUpward)
            {
                idx = sourceData.Count;
                foreach (Track trk in removed)
                {
                    // Finds the first position held by any selected track; moving down uses the
                    // last position instead.
                    idx = Math.Min(idx, sourceData.FindIndex(delegate(Track t) { return t == trk; }));
                }
            }
            else
            {
                idx = -1;
                foreach (Track trk in removed)
                {
                    idx = Math.Max(idx, sourceData.FindIndex(delegate(Track t) { return t == trk; }));
                }
            }

            foreach (Track trk in removed)
            {
                sourceData.Remove(trk);
            }

            if (moveUpward)
            {
                if (idx > 0)
                {
                    idx--;
                }
                sourceData.InsertRange(idx, removed);
            }
            else
            {
                // Shifts the last selected position to account for the tracks removed above it. If
                // the block would land at or past the end, it is appended instead. For example,
                // with D and E selected from five tracks, they stay at positions 3 and 4.
                idx -= removed.Count - 1;
                if (idx < sourceData.Count - 1)
                {
                    idx++;
                    sourceData.InsertRange(idx, removed);
                }
                else
                {
                    idx = sourceData.Count;
                    sourceData.AddRange(removed);
                }
            }

            m_listbox.BeginUpdate();
            m_listbox.Items.Clear();
            for (int i = 0; i < sourceData.Count; ++i)
            {
                m_listbox.Items.Add(sourceData[i]);
            }
            // Reselects the moved block at its new positions. Each SetSelected call runs the
            // selection handler, which keeps the Track.selected flags in step.
            for (int i = 0; i < removed.Count; ++i)
            {
                m_listbox.SetSelected(idx + i, true);
            }
            m_listbox.EndUpdate();
        }

        /// <summary>
        /// Builds a new track from a copy of the first selected track, with copies of the other
        /// selected tracks' segments appended in list order. The source tracks stay in the list
        /// unchanged.
        /// </summary>
        private void BtnMerge_Click(object sender, EventArgs e)
        {
            List<Track> selTracks = new List<Track>();
            foreach (Track trk in m_listbox.SelectedItems)
            {
                selTracks.Add(trk);
            }
            Track mtrk = selTracks[0].Copy();
            for (int i = 1; i < selTracks.Count; i++)
            {
                int idx = mtrk.segments.Length;
                Array.Resize(ref mtrk.segments, mtrk.segments.Length + selTracks[i].segments.Length);
                for (int j = 0; j < selTracks[i].segments.Length; j++)
                {
                    mtrk.segments[idx + j] = selTracks[i].segments[j].Copy();
                }
            }
            mtrk.selected = true;
            mtrk.selectionFrom = 0;
            mtrk.selectionTo = -1;
            // invalidateXY is set on the merged track because its segments were replaced after
            // copying.
            mtrk.invalidateXY = true;

            // The merged track is added to the shared list and to the list box, so both keep the
            // same order.
            sourceData.Add(mtrk);

            m_listbox.Items.Add(mtrk);
            BeginSelecting();
            m_listbox.ClearSelected();
            m_listbox.SetSelected(m_listbox.Items.Count - 1, true);
            EndSelecting();

            // The merged track opens in the editor at once, unless a detail window is already
            // open.
            BtnEdit_Click(null, null);
        }

		#region Windows Form Designer generated code
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Disposing the container also disposes the tooltip created with it in
			// InitializeComponent.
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
			this.components = new System.ComponentModel.Container();
			this.m_listbox = new System.Windows.Forms.ListBox();
			this.panel1 = new System.Windows.Forms.Panel();
            this.BtnMerge = new System.Windows.Forms.Button();
            this.BtnOrderDown = new System.Windows.Forms.Button();
            this.BtnOrderUp = new System.Windows.Forms.Button();
            this.BtnTimeReplay = new System.Windows.Forms.Button();
            this.BtnCreateSelection = new System.Windows.Forms.Button();
            this.BtnSaveSelected = new System.Windows.Forms.Button();
            this.BtnEdit = new System.Windows.Forms.Button();
            this.BtnColor = new System.Windows.Forms.Button();
            this.BtnDelete = new System.Windows.Forms.Button();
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
			this.m_listbox.Size = new System.Drawing.Size(444, 225);
			this.m_listbox.TabIndex = 0;
			this.m_listbox.KeyUp += new System.Windows.Forms.KeyEventHandler(this.m_listbox_KeyUp);
			// 
			// panel1
			// 
            this.panel1.Controls.Add(this.BtnMerge);
            this.panel1.Controls.Add(this.BtnOrderDown);
            this.panel1.Controls.Add(this.BtnOrderUp);
            this.panel1.Controls.Add(this.BtnTimeReplay);
			this.panel1.Controls.Add(this.BtnCreateSelection);
			this.panel1.Controls.Add(this.BtnSaveSelected);
			this.panel1.Controls.Add(this.BtnEdit);
			this.panel1.Controls.Add(this.BtnColor);
			this.panel1.Controls.Add(this.BtnDelete);
            this.panel1.Controls.Add(this.BtnGoto);
			this.panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.panel1.Location = new System.Drawing.Point(0, 225);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(444, 37);
			this.panel1.TabIndex = 1;
			// 
			// BtnGoto
			// 
			this.BtnGoto.BackgroundImage = Properties.Resources.compass;
			this.BtnGoto.BackgroundImageLayout = ImageLayout.Zoom;
			this.BtnGoto.Location = new System.Drawing.Point(7, 6);
			this.BtnGoto.Name = "BtnGoto";
			this.BtnGoto.Size = new System.Drawing.Size(36, 24);
			this.BtnGoto.TabIndex = 3;
			this.BtnGoto.UseVisualStyleBackColor = true;
			this.BtnGoto.Click += new System.EventHandler(this.BtnGoto_Click);
			// 
			// BtnColor
			// 
			this.BtnColor.BackgroundImage = Properties.Resources.colors;
			this.BtnColor.BackgroundImageLayout = ImageLayout.Zoom;
			this.BtnColor.Location = new System.Drawing.Point(91, 6);
			this.BtnColor.Name = "BtnColor";
			this.BtnColor.Size = new System.Drawing.Size(36, 24);
			this.BtnColor.TabIndex = 5;
			this.BtnColor.UseVisualStyleBackColor = true;
			this.BtnColor.Click += new System.EventHandler(this.BtnColor_Click);
			// 
			// BtnDelete
			// 
			this.BtnDelete.BackgroundImage = Properties.Resources.track_delete;
			this.BtnDelete.BackgroundImageLayout = ImageLayout.Zoom;
			this.BtnDelete.Location = new System.Drawing.Point(49, 6);
			this.BtnDelete.Name = "BtnDelete";
			this.BtnDelete.Size = new System.Drawing.Size(36, 24);
			this.BtnDelete.TabIndex = 4;
			this.BtnDelete.UseVisualStyleBackColor = true;
			this.BtnDelete.Click += new System.EventHandler(this.BtnDelete_Click);
			// 
			// BtnEdit
			// 
			this.BtnEdit.BackgroundImage = Properties.Resources.edit;
			this.BtnEdit.BackgroundImageLayout = ImageLayout.Zoom;
			this.BtnEdit.Location = new System.Drawing.Point(133, 6);
			this.BtnEdit.Name = "BtnEdit";
			this.BtnEdit.Size = new System.Drawing.Size(36, 24);
			this.BtnEdit.TabIndex = 6;
			this.BtnEdit.UseVisualStyleBackColor = true;
			this.BtnEdit.Click += new System.EventHandler(this.BtnEdit_Click);
			// 
            // BtnSaveSelected
            // 
            this.BtnSaveSelected.BackgroundImage = Properties.Resources.save;
            this.BtnSaveSelected.BackgroundImageLayout = ImageLayout.Zoom;
            this.BtnSaveSelected.Location = new System.Drawing.Point(175, 6);
            this.BtnSaveSelected.Name = "BtnSaveSelected";
            this.BtnSaveSelected.Size = new System.Drawing.Size(36, 24);
            this.BtnSaveSelected.TabIndex = 7;
            this.BtnSaveSelected.UseVisualStyleBackColor = true;
            this.BtnSaveSelected.Click += new System.EventHandler(this.BtnSaveSelected_Click);
            // 
            // BtnCreateSelection
            // 
            this.BtnCreateSelection.BackgroundImage = Properties.Resources.selection;
            this.BtnCreateSelection.BackgroundImageLayout = ImageLayout.Zoom;
            this.BtnCreateSelection.Location = new System.Drawing.Point(217, 6);
            this.BtnCreateSelection.Name = "BtnCreateSelection";
            this.BtnCreateSelection.Size = new System.Drawing.Size(36, 24);
            this.BtnCreateSelection.TabIndex = 8;
            this.BtnCreateSelection.UseVisualStyleBackColor = true;
            this.BtnCreateSelection.Click += new System.EventHandler(this.BtnCreateSelection_Click);
            // 
            // BtnTimeReplay
            // 
            this.BtnTimeReplay.BackgroundImage = Properties.Resources.time_replay;
            this.BtnTimeReplay.BackgroundImageLayout = ImageLayout.Zoom;
            this.BtnTimeReplay.Location = new System.Drawing.Point(259, 6);
            this.BtnTimeReplay.Name = "BtnTimeReplay";
            this.BtnTimeReplay.Size = new System.Drawing.Size(36, 24);
            this.BtnTimeReplay.TabIndex = 9;
            this.BtnTimeReplay.UseVisualStyleBackColor = true;
            this.BtnTimeReplay.Click += new System.EventHandler(this.BtnTimeReplay_Click);
            // 
            // BtnOrderUp
            // 
            this.BtnOrderUp.BackgroundImage = Properties.Resources.arrow_up;
            this.BtnOrderUp.BackgroundImageLayout = ImageLayout.Zoom;
            this.BtnOrderUp.Location = new System.Drawing.Point(301, 6);
            this.BtnOrderUp.Name = "BtnOrderUp";
            this.BtnOrderUp.Size = new System.Drawing.Size(36, 24);
            this.BtnOrderUp.TabIndex = 10;
            this.BtnOrderUp.UseVisualStyleBackColor = true;
            this.BtnOrderUp.Click += new System.EventHandler(this.BtnOrderUp_Click);
            // 
            // BtnOrderDown
            // 
            this.BtnOrderDown.BackgroundImage = Properties.Resources.arrow_down;
            this.BtnOrderDown.BackgroundImageLayout = ImageLayout.Zoom;
            this.BtnOrderDown.Location = new System.Drawing.Point(343, 6);
            this.BtnOrderDown.Name = "BtnOrderDown";
            this.BtnOrderDown.Size = new System.Drawing.Size(36, 24);
            this.BtnOrderDown.TabIndex = 11;
            this.BtnOrderDown.UseVisualStyleBackColor = true;
            this.BtnOrderDown.Click += new System.EventHandler(this.BtnOrderDown_Click);
            // 
            // BtnMerge
            // 
            this.BtnMerge.BackgroundImage = Properties.Resources.merge;
            this.BtnMerge.BackgroundImageLayout = ImageLayout.Zoom;
            this.BtnMerge.Location = new System.Drawing.Point(386, 6);
            this.BtnMerge.Name = "BtnMerge";
            this.BtnMerge.Size = new System.Drawing.Size(36, 24);
            this.BtnMerge.TabIndex = 12;
            this.BtnMerge.UseVisualStyleBackColor = true;
            this.BtnMerge.Click += new System.EventHandler(this.BtnMerge_Click);
            // 
			// FormTracks
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(444, 262);
			this.Controls.Add(this.m_listbox);
			this.Controls.Add(this.panel1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
			this.Name = "FormTracks";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Tracks";
            this.panel1.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion
	}
}
