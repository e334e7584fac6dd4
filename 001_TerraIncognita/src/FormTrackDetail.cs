/*
 * Shows a track's elevation and speed profile against distance, lets the user edit its name and
 * description, and applies range edits to the track when Ok is clicked. Reload walks every segment
 * once to build per-point cumulative distance and speed arrays plus axis limits, and PaintGraph
 * renders those arrays into a bitmap that RefreshGraph swaps into the picture box. Points are
 * addressed by one flat index running across all segments, and segmentStarts maps a segment number
 * to its first flat index. Mouse handlers turn pixel x into flat indices through GetPositionMark,
 * which needs grWidth from a prior PaintGraph. Track must be set before the form loads, because
 * OnLoad calls Reload.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TerraIncognita
{
	partial class FormTrackDetail : Form
	{
		/// <summary>
		/// Backing delegate for InvalidateParent; the selection handlers invoke it so the owner can
		/// redraw when the selection changes.
		/// </summary>
		private EventHandler invalidateParent;
		public event EventHandler InvalidateParent
		{
			// Lock-free add: read the delegate, build the combined one, and store it only if the
			// field still holds what was read; otherwise retry with the newer value, so a
			// concurrent add or remove is never lost.
			add
			{
				EventHandler obj;
				EventHandler target = this.invalidateParent;
				do
				{
					obj = target;
					target = System.Threading.Interlocked.CompareExchange<EventHandler>(ref this.invalidateParent, (EventHandler)Delegate.Combine(obj, value), target);
				}
				while (target != obj);
			}
			// Same compare-and-retry loop as add, using Delegate.Remove.
			remove
			{
				EventHandler obj;
				EventHandler target = this.invalidateParent;
				do
				{
					obj = target;
					target = System.Threading.Interlocked.CompareExchange<EventHandler>(ref this.invalidateParent, (EventHandler)Delegate.Remove(obj, value), target);
				}
				while (target != obj);
			}
		}
		/// <summary>
		/// Edited in place by BtnOk_Click; the selection handlers also write its selectionFrom and
		/// selectionTo.
		/// </summary>
		internal Track Track;
		/// <summary>
		/// Cumulative distance at each flat point index; the gap between the last point of one
		/// segment and the first of the next is included, and the last entry is the total.
		/// </summary>
		double[] distance;
		/// <summary>
		/// Speed in m/s per flat index; multiplied by 3.6 wherever it is shown in km/h.
		/// </summary>
		double[] speed;
		/// <summary>
		/// Elevation range used for vertical scaling, padded in Reload to span at least 46 m.
		/// </summary>
		double minElev, maxElev;
		double maxSpeed;
		int[] segmentStarts;
		/// <summary>
		/// Plot area in pixels, recomputed by each PaintGraph call and reused by the mouse mapping.
		/// </summary>
		int grWidth, grHeight;
		/// <summary>
		/// Left margin for elevation labels; grOfsX2 is the right margin for the speed axis and
		/// grOfsY2 the bottom margin for the distance axis.
		/// </summary>
		int grOfsX = 20;
		int grOfsX2 = 30;
		int grOfsY2 = 25;

		public FormTrackDetail()
		{
			InitializeComponent();
		}

		protected override void OnClosed(EventArgs e)
		{
			// Disposes the last bitmap produced by RefreshGraph.
			if (pictureBox1.Image != null)
				pictureBox1.Image.Dispose();
			base.OnClosed(e);
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);

			Languages.TranslateForm(this);
			Reload();
		}

		/// <summary>
		/// First sizes the flat arrays from the segment lengths, then computes distances, speeds
		/// and limits, then resets the selection controls, whose ValueChanged handlers redraw the
		/// graph.
		/// </summary>
		internal void Reload()
		{
			DateTime nextTime;
			DateTime prevTime;
			segmentStarts = new int[Track.segments.Length];
			int len = 0;

			for (int i = 0; i < Track.segments.Length; i++)
			{
				segmentStarts[i] = len;
				len += Track.segments[i].points.Length;
			}

			distance = new double[len];
			speed = new double[len];
			int distanceCount = 0;
			double totalDistance = 0;
			minElev = double.MaxValue;
			maxElev = double.MinValue;
			maxSpeed = 0;
			// Seeded with the first point so the first measured step starts from it; it keeps the
			// previous point across segments.
			Ellipsoid ellipse = new Ellipsoid();
			ellipse.position = Track.segments[0].points[0];

			foreach (TrackSegment segment in Track.segments)
			{
				nextTime = segment.points[0].timestamp;
				prevTime = segment.points[0].timestamp;
				double lastDistance = 0;

				foreach (TrackPoint p in segment.points)
				{
					// Saves the previous coordinates before moving to p, so GetDistance measures
					// the step from the previous point to p.
					ellipse.latitude2 = ellipse.latitude;
					ellipse.longitude2 = ellipse.longitude;
					ellipse.position = p;
					double d = ellipse.GetDistance();
					totalDistance += d;
					distance[distanceCount] = totalDistance;

					if (p.elevation < minElev)
						minElev = p.elevation;
					if (p.elevation > maxElev)
						maxElev = p.elevation;

					// prevTime lags two points and nextTime one, so the speed of the previous
					// point uses the span from two points back to p. Example: steps of 10 and 14 m
					// at times 0, 5 and 10 s give speed[1] = 24 / 10 = 2.4 m/s.
					if (prevTime != p.timestamp)
					{
						// calculate speed in m/sec
						double sec = (p.timestamp - prevTime).TotalSeconds;
						speed[distanceCount - 1] = sec == 0 ? 0 : (d + lastDistance) / sec;
						if (maxSpeed < speed[distanceCount - 1])
							maxSpeed = speed[distanceCount - 1];
						lastDistance = d;
					}

					prevTime = nextTime;
					nextTime = p.timestamp;
					distanceCount++;
				}
			}
			
			// The endpoints copy their neighbours' speed.
			speed[0] = speed[1];
			speed[speed.Length - 1] = speed[speed.Length - 2];

			// Clamps give a usable scale: elevation 100..120 becomes r = 23 - 10 = 13, so 87..133
			// spans 46 m; the speed axis spans at least 3.3 m/s (about 12 km/h) and at most 447
			// m/s.
			if (maxElev > 18288)
				maxElev = 18288;
			if (maxElev - minElev < 46)
			{
				double r = 23 - (maxElev - minElev) / 2;
				maxElev += r;
				minElev -= r;
			}
			if (maxSpeed < 3.3)
				maxSpeed = 3.3;
			if (maxSpeed > 447) // 447 m/s = 1000 mi/h approx 1600 km/h
				maxSpeed = 447;

			// Setting Maximum before Value keeps Value inside the allowed range; these assignments
			// fire the ValueChanged handlers.
			NumSelectFrom.Minimum = 0;
			NumSelectFrom.Maximum = len - 1;
			NumSelectTo.Minimum = 0;
			NumSelectTo.Maximum = len - 1;
			NumSelectFrom.Value = 0;
			NumSelectTo.Value = len - 1;
			RbTrimSelection.Checked = true;
			ChkReducePoints.Checked = false;
			NumTolerance.Enabled = false;
			// -1 hides the click marker drawn in pictureBox1_Paint.
			positionMark = -1;

			RefreshGraph();

			LblElevation.ForeColor = Color.DarkGreen;
			LblSpeed.ForeColor = Color.Tomato;
			LblTime.ForeColor = Color.Blue;

			TbName.Text = Track.name;
			TbDescription.Text = Track.description;
			LblMinElev.Text = minElev.ToString("f0") + " m";
			LblMaxElev.Text = maxElev.ToString("f0") + " m";
			LblMaxSpeed.Text = (maxSpeed * 3.6).ToString("f0") + " km/h";
		}

		private void FormTrackDetail_SizeChanged(object sender, EventArgs e)
		{
			// No image means Reload has not yet filled the arrays PaintGraph reads.
			if (pictureBox1.Image == null)
				return;
			RefreshGraph();
		}

		private void RefreshGraph()
		{
			if (pictureBox1.Image != null)
				pictureBox1.Image.Dispose();
			pictureBox1.Image = PaintGraph();
		}

		/// <summary>
		/// Draws the three axes, then one elevation and one speed polyline per segment, then greys
		/// out the part of the plot that Ok would remove.
		/// </summary>
		private Bitmap PaintGraph()
		{
			grWidth = pictureBox1.Width - grOfsX - grOfsX2;
			grHeight = pictureBox1.Height - grOfsY2;
			Bitmap bmp = new Bitmap(pictureBox1.Width, pictureBox1.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);

			using (Graphics g = Graphics.FromImage(bmp))
			using (Pen penDark = new Pen(Color.DarkGreen))
			using (Pen penRed = new Pen(Color.Tomato))
			{
				double totalDistance = distance[distance.Length - 1];
				using (Brush backBrush = new SolidBrush(BackColor))
					g.FillRectangle(backBrush, 0, 0, bmp.Width, bmp.Height);

				/////////////////////////////////////////////////////////////
				// ... X axis...
				SizeF sz = g.MeasureString("km/h", Font);
				// coef is the distance per major tick; minor ticks fall every coef / 10. Both grow
				// tenfold until minor ticks are at least 2 px apart. Example: DistanceUnitCoef
				// 1000 and a 5000 m track on 472 px start at coef 10 and step 0.094 px, ending at
				// coef 1000 and step 9.4 px.
				float coef = MainClass.Instance.DistanceUnitCoef / 100;
				float step = (float)(grWidth / (totalDistance / coef * 10));
				while (step < 2)
				{
					step *= 10;
					coef *= 10;
				}
				// lead ticks
				for (int i = 0; i < totalDistance / coef * 10; i++)
				{
					float x = grOfsX + i * step;
					g.DrawLine(Pens.Black, x, grHeight + 1, x, grHeight + 5);
				}

				int coefInt = (int)(totalDistance / coef);
				for (int i = 0; i <= coefInt; i++)
				{
					// long ticks
					float x = grOfsX + i * step * 10;
					g.DrawLine(Pens.Black, x, grHeight + 1, x, grHeight + 15);
					// display
					string s = (i * coef / MainClass.Instance.DistanceUnitCoef).ToString("0.##");
					g.DrawString(s, Font, Brushes.Black, x, grHeight + 10);
				}
				g.DrawString(MainClass.Instance.DistanceUnit, Font, Brushes.Black, bmp.Width - sz.Width, grHeight + 10);

				/////////////////////////////////////////////////////////////
				// ... Y2 axix - speed...
				step = (float)(grHeight / (maxSpeed * 3.6));
				// lead ticks
				if (step > 2)
				{
					for (int i = 0; i < maxSpeed * 3.6; i++)
					{
						float y = grHeight - i * step;
						if (y >= sz.Height)
							g.DrawLine(penRed, grWidth + grOfsX + 1, y, grWidth + grOfsX + 5, y);
					}
				}

				using (Brush penRedBrush = new SolidBrush(penRed.Color))
				{
					coefInt = (int)(maxSpeed * 3.6 / 10);
					for (int i = 0; i <= coefInt; i++)
					{
						// long ticks
						float y = grHeight - i * step * 10;
						// Major speed ticks every 10 km/h, skipped near the top so they stay clear
						// of the km/h caption.
						if (y >= 20) // letters height
						{
							g.DrawLine(penRed, grWidth + grOfsX + 1, y, grWidth + grOfsX + 15, y);
							// display
							string s = (i * 10).ToString();
							g.DrawString(s, Font, penRedBrush, grWidth + grOfsX + 5, y);
						}
					}
					g.DrawString("km/h", Font, penRedBrush, grWidth + grOfsX, 0);
				}

				/////////////////////////////////////////////////////////////
				// ... Y axix - elevation...
				using (Brush penGreenBrush = new SolidBrush(penDark.Color))
				{
					// Pixels per 10 m. The loop starts at a fractional index so ticks land just
					// above multiples of 10 m; those within 10 m above a multiple of 100 get a
					// long tick and label. Example: minElev 87 starts at i 0.3001 (90 m) and
					// labels i 1.3001 as 100.
					step = (float)(grHeight / ((maxElev - minElev) / 10));
					// long ticks
					for (float i = (float)((10.001 - minElev % 10) / 10); i < (maxElev - minElev) / 10; i++)
					{
						float y = grHeight - i * step;
						if (y >= sz.Height)
						{
							if (((i * 10) + minElev) % 100 > 10)
							{
								// lead ticks
								if (step > 2)
									g.DrawLine(penDark, grOfsX - 6, y, grOfsX - 2, y);
							}
							else
							{
								// long ticks
								g.DrawLine(penDark, grOfsX - 11, y, grOfsX - 2, y);
								// display
								string s = Math.Truncate(i * 10 + minElev).ToString();
								g.DrawString(s, Font, penGreenBrush, 0, y);
							}
						}
					}
					g.DrawString("m", Font, penGreenBrush, 0, 0);
				}

				// ... graph...
				g.TranslateTransform(grOfsX, grHeight);
				g.ScaleTransform(1, -1);
				g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
				TrackPoint[] lastPoints = new TrackPoint[100];
				int pointIndex = 0;
				lastPoints[0] = Track.segments[0].points[0];

				foreach (TrackSegment segment in Track.segments)
				{
					PointF[] points = new PointF[segment.points.Length];
					PointF[] speedPoints = new PointF[segment.points.Length];
					int tempIndex = 0;

					foreach (TrackPoint p in segment.points)
					{
						// Stops if the track has more points than the distance array.
						if (distance.Length <= pointIndex)
							break;

						// x is the point's share of the total distance; y is its elevation within
						// minElev..maxElev.
						float scaleX = (float)(distance[pointIndex] / totalDistance);
						float scaleY = (float)((p.elevation - minElev) / (maxElev - minElev));
						points[tempIndex] = new PointF(scaleX * grWidth, scaleY * grHeight);

						// speed:
						scaleY = (float)(speed[pointIndex] / maxSpeed);
						if (scaleY < 0) scaleY = 0;
						if (scaleY > 10) scaleY = 10;
						speedPoints[tempIndex] = new PointF(scaleX * grWidth, scaleY * grHeight);

						// keep the last 100 points:
						for (int i = lastPoints.Length - 1; i > 0; i--)
							lastPoints[i] = lastPoints[i - 1];
						lastPoints[0] = p;

						// iterate indexes:
						tempIndex++;
						pointIndex++;
					}

					// elevation graph:
					if (points.Length > 1)
						g.DrawLines(penDark, points);
					// speed graph:
					if (speedPoints.Length > 1)
						g.DrawLines(penRed, speedPoints);
				}

				g.ResetTransform();

				// draw selection:
				using (Brush greyBrush = new SolidBrush(Color.FromArgb(192, BackColor)))
				{
					int selFromX = (int)(grWidth * distance[(int)NumSelectFrom.Value] / totalDistance);
					int selToX = (int)(grWidth * distance[(int)NumSelectTo.Value] / totalDistance);
					if (RbTrimSelection.Checked)
					{
						g.FillRectangle(greyBrush, grOfsX, 0, selFromX, grHeight);
						g.FillRectangle(greyBrush, selToX + grOfsX, 0, grWidth - selToX, grHeight);
					}
					if (RbDeleteSelection.Checked)
						g.FillRectangle(greyBrush, selFromX + grOfsX, 0, selToX - selFromX, grHeight);
				}
			}

			return bmp;
		}

		/// <summary>
		/// True when name or description differ from the track, the selection is narrower than the
		/// whole track, or point reduction is on.
		/// </summary>
		internal bool IsModified
		{
			get
			{
				bool modified = false;
				if (Track.name != TbName.Text)
					modified = true;
				if (Track.description != TbDescription.Text)
					modified = true;
				if (NumSelectFrom.Value > 0 || NumSelectTo.Value < distance.Length - 1)
					modified = true;
				if (ChkReducePoints.Checked)
					modified = true;

				return modified;
			}
		}

		/// <summary>
		/// A blank name or reversed range returns without closing. Otherwise the edits run in
		/// order: name and description, range edit, point reduction, each on the track as the
		/// previous step left it.
		/// </summary>
		private void BtnOk_Click(object sender, EventArgs e)
		{
			// check if track is valid:
			if (string.IsNullOrEmpty(TbName.Text.Trim()))
				return;

			if (NumSelectFrom.Value > NumSelectTo.Value)
				return;

			if (IsModified)
			{
				Track.name = TbName.Text;
				Track.description = TbDescription.Text;
				if (RbTrimSelection.Checked)
					TrimSelection((int)NumSelectFrom.Value, (int)NumSelectTo.Value);
				if (RbDeleteSelection.Checked)
					DeleteSelection((int)NumSelectFrom.Value, (int)NumSelectTo.Value);
				if (ChkReducePoints.Checked)
					Track.ReducePoints((double)NumTolerance.Value);

				Track.modified = true;
			}

			DialogResult = DialogResult.OK;
			Close();
		}

		private void BtnCancel_Click(object sender, EventArgs e)
		{
			DialogResult = DialogResult.Cancel;
			Close();
		}

		/// <summary>
		/// Trims the whole track from "from point" to "to point"
		/// </summary>
		/// <param name="from">trimming start point</param>
		/// <param name="to">trimming end point</param>
		private void TrimSelection(int from, int to)
		{
			// The loop maps flat indices to (segment, point) by subtracting segment lengths until
			// the index fits. Example: lengths 5, 4, 6 and from 7 give segFrom 1, ptFrom 2.
			int segFrom = 0;
			int segTo = 0;
			int ptFrom = -1;
			int ptTo = -1;

			// just find indexes ...
			for (int i = 0; i < Track.segments.Length; i++)
			{
				int segCount = Track.segments[i].points.Length;
				if (ptFrom == -1)
					if (from < segCount)
						ptFrom = from;
					else
					{
						from -= segCount;
						segFrom++;
					}
				if (ptTo == -1)
					if (to < segCount)
						ptTo = to;
					else
					{
						to -= segCount;
						segTo++;
					}
			}
			// move indexes lying on segment boundaries into the selection:
			if (ptFrom == Track.segments[segFrom].points.Length - 1)
			{
				segFrom++;
				ptFrom = 0;
			}
			if (ptTo == 0)
			{
				segTo--;
				ptTo = Track.segments[segTo].points.Length - 1;
			}

			if (segFrom > segTo)
				return;

			// remove segments
			Array.Copy(Track.segments, segFrom, Track.segments, 0, segTo - segFrom + 1);
			Array.Resize(ref Track.segments, segTo - segFrom + 1);
			segTo -= segFrom;

			if (segTo == 0)
			{
				// remove points:
				Array.Copy(Track.segments[0].points, ptFrom, Track.segments[0].points, 0, ptTo - ptFrom + 1);
				Array.Resize(ref Track.segments[0].points, ptTo - ptFrom + 1);
				Track.segments[0].SetPoints(Track.segments[0].points);
			}
			else
			{
				// remove points:
				Array.Copy(Track.segments[0].points, ptFrom, Track.segments[0].points, 0, Track.segments[0].points.Length - ptFrom);
				Array.Resize(ref Track.segments[0].points, Track.segments[0].points.Length - ptFrom);
				Array.Resize(ref Track.segments[segTo].points, ptTo + 1);
				Track.segments[0].SetPoints(Track.segments[0].points);
				Track.segments[segTo].SetPoints(Track.segments[segTo].points);
			}
		}


		/// <summary>
		/// Deletes everything between "from point" and "to point" from the track
		/// </summary>
		/// <param name="from">deleting start point</param>
		/// <param name="to">deleting end point</param>
		private void DeleteSelection(int from, int to)
		{
			// Uses the same flat-index mapping as TrimSelection.
			int segFrom = 0;
			int segTo = 0;
			int ptFrom = -1;
			int ptTo = -1;
			int segCount;

			// just find indexes ...
			for (int i = 0; i < Track.segments.Length; i++)
			{
				segCount = Track.segments[i].points.Length;
				if (ptFrom == -1)
					if (from < segCount)
						ptFrom = from;
					else
					{
						from -= segCount;
						segFrom++;
					}
				if (ptTo == -1)
					if (to < segCount)
						ptTo = to;
					else
					{
						to -= segCount;
						segTo++;
					}
			}

			if (segFrom > segTo)
				return;
			if (segFrom == segTo && ptFrom > ptTo)
				return;

			// check if points are close to each other
			double distance = Track.segments[segFrom].points[ptFrom].DistanceTo(Track.segments[segTo].points[ptTo]);
			// When both ends lie in one segment, are under 12 apart and do not span the whole
			// segment, the points are removed in place and the ends joined. Example: 10 points,
			// deleting 3..5 moves 6..9 down to 3..6 and resizes to 7.
			if (distance < 12 && segFrom == segTo && (ptTo - ptFrom + 1) < Track.segments[segTo].points.Length)
			{
				// and unite them if they are close:
				if (ptTo + 1 < Track.segments[segTo].points.Length)
					Array.Copy(Track.segments[segTo].points, ptTo + 1,
						Track.segments[segFrom].points, ptFrom, Track.segments[segTo].points.Length - (ptTo + 1));
				Array.Resize(ref Track.segments[segFrom].points, Track.segments[segTo].points.Length - (ptTo - ptFrom + 1));
				Track.segments[segFrom].SetPoints(Track.segments[segFrom].points);
				return;
			}

			// check wether first or last point has been deleted:
			if (ptFrom == 0)
				segFrom--;
			if (ptTo + 1 == Track.segments[segTo].points.Length)
			{
				segTo++;
				ptTo = -1;
			}

			// delete all segments in between:
			if (segFrom + 1 < segTo)
			{
				Array.Copy(Track.segments, segTo, Track.segments, segFrom + 1, Track.segments.Length - segTo);
				Array.Resize(ref Track.segments, Track.segments.Length - segTo + segFrom + 1);
				segTo = segFrom + 1;
			}

			// if ending and starting segment are the same - add new and move ending there:
			if (segFrom == segTo)
			{
				Array.Resize(ref Track.segments, Track.segments.Length + 1);
				Array.Copy(Track.segments, segTo, Track.segments, segTo + 1, Track.segments.Length - 1 - segTo);
				Track.segments[segTo + 1] = Track.segments[segTo].Copy();
				segTo++;
			}

			// delete segment beginning:
			if (ptFrom > 0)
			{
				Array.Resize(ref Track.segments[segFrom].points, ptFrom);
				Track.segments[segFrom].SetPoints(Track.segments[segFrom].points);
			}

			// delete segment ending:
			if (ptTo != -1)
			{
				Array.Copy(Track.segments[segTo].points, ptTo + 1, Track.segments[segTo].points, 0, Track.segments[segTo].points.Length - (ptTo + 1));
				Array.Resize(ref Track.segments[segTo].points, Track.segments[segTo].points.Length - (ptTo + 1));
				Track.segments[segTo].SetPoints(Track.segments[segTo].points);
			}
		}

		/// <summary>
		/// Pixel x becomes a distance (truncated), then the index whose distance is nearest.
		/// Example: distances 0, 10, 25 map 18 to index 2 (7 &lt; 8) and 16 to index 1 (6 &lt; 9).
		/// </summary>
		private int GetPositionMark(Point mouseLocation)
		{
			double totalDstance = distance[distance.Length - 1];
			double position = (int)(totalDstance * (mouseLocation.X - grOfsX) / grWidth);
			int selected = 0;
			for (; selected < distance.Length; selected++)
				if (position < distance[selected])
					break;
			if (selected >= distance.Length)
				selected = distance.Length - 1;
			if (selected > 0 && position - distance[selected - 1] < distance[selected] - position)
				selected--;

			return selected;
		}

		Point mouseDownPoint;
		/// <summary>
		/// Set once a left drag moves more than 8 px; decides whether MouseUp ends a selection or
		/// places a marker.
		/// </summary>
		bool isSelecting;
		int positionMark = -1;
		/// <summary>
		/// Last cursor position, used for the cursor line and drag direction; Point.Empty hides the
		/// line.
		/// </summary>
		Point mouseLocation = Point.Empty;

		private void pictureBox1_MouseDown(object sender, MouseEventArgs e)
		{
			Point p = e.Location;
			mouseDownPoint = p;
			positionMark = -1;
		}

		private void pictureBox1_MouseUp(object sender, MouseEventArgs e)
		{
			if (isSelecting)
			{
				// end of selection
				isSelecting = false;

				int old = GetPositionMark(mouseDownPoint);
				int pos = GetPositionMark(e.Location);
				// Dragging leftwards means the down point is the selection's end, so the indices
				// swap.
				if (mouseDownPoint.X > mouseLocation.X)
				{
					int temp = old;
					old = pos;
					pos = temp;
				}

				SetSelectionFrom(old);
				SetSelectionTo(pos);
			}
			else
				// single position mark:
				switch (e.Button)
				{
					case MouseButtons.Left:
						positionMark = GetPositionMark(mouseDownPoint);
						// Converts the flat marker index to a segment and point by subtracting
						// segment lengths.
						int trSegment = 0;
						int trPosition = positionMark;
						while (trPosition >= Track.segments[trSegment].points.Length)
						{
							trPosition -= Track.segments[trSegment].points.Length;
							trSegment++;
						}

						TrackPoint p = Track.segments[trSegment].points[trPosition];
						MainClass.Instance.PositionCenter = p;

						LblElevation.Text = p.elevation.ToString("f0") + " m";
						LblSpeed.Text = (speed[positionMark] * 3.6).ToString("f0") + " km/h";
						LblTime.Text = p.timestamp.ToString();
						break;

					// Right click restores the full-track selection.
					case MouseButtons.Right: // reset selection:
						NumSelectFrom.Value = 0;
						NumSelectTo.Value = NumSelectTo.Maximum;
						break;
				}
		}

		private void pictureBox1_MouseMove(object sender, MouseEventArgs e)
		{
			mouseLocation = e.Location;

			if (e.Button == MouseButtons.Left)
			{
				// Movement under 9 px keeps it a click.
				if (Math.Abs(mouseDownPoint.X - mouseLocation.X) > 8)
				{
					// selection
					if (!isSelecting)
					{
						isSelecting = true;
						int pos = GetPositionMark(mouseDownPoint);
						SetSelectionFrom(pos);
						SetSelectionTo(pos);
					}
					else
					{
						// modify position and calculate FROM and TO:
						int newMark = GetPositionMark(mouseLocation);
						bool left = (mouseDownPoint.X > mouseLocation.X);

						// When the drag crosses back over its start, the down point becomes the
						// other end so the range stays ordered before the moving end is updated.
						if (left && NumSelectFrom.Value <= NumSelectTo.Value)
						{
							int tmpPos = GetPositionMark(mouseDownPoint);
							SetSelectionTo(tmpPos);
							SetSelectionFrom(newMark);
						}
						if (!left && NumSelectFrom.Value > NumSelectTo.Value)
						{
							int tmpPos = GetPositionMark(mouseDownPoint);
							SetSelectionTo(newMark);
							SetSelectionFrom(tmpPos);
						}

						if (left)
							SetSelectionFrom(newMark);
						else
							SetSelectionTo(newMark);
					}
				}
			}

			// redraw:
			pictureBox1.Invalidate();
		}

		private void pictureBox1_MouseLeave(object sender, EventArgs e)
		{
			mouseLocation = Point.Empty;
			pictureBox1.Invalidate();
		}

		/// <summary>
		/// Draws over the cached bitmap, so marker and cursor line move without repainting the
		/// graph.
		/// </summary>
		private void pictureBox1_Paint(object sender, PaintEventArgs e)
		{
			if (positionMark != -1)
			{
				int marker = (int)(grWidth * distance[positionMark] / distance[distance.Length - 1] + grOfsX);
				e.Graphics.DrawLine(Pens.Blue, marker, 0, marker, pictureBox1.Height);
			}
			// Only inside the plot; Point.Empty has x 0 and is hidden.
			if (mouseLocation.X > grOfsX && mouseLocation.X < grWidth + grOfsX)
				e.Graphics.DrawLine(Pens.Gray, mouseLocation.X, 0, mouseLocation.X, pictureBox1.Height);
		}

		private void NumSelectFrom_ValueChanged(object sender, EventArgs e)
		{
			// Every selection change is pushed to the track, announced to the owner and redrawn,
			// including each step of a drag.
			Track.selectionFrom = (int)NumSelectFrom.Value;
			if (invalidateParent != null)
				invalidateParent(this, null);
			RefreshGraph();
		}

		private void NumSelectTo_ValueChanged(object sender, EventArgs e)
		{
			Track.selectionTo = (int)NumSelectTo.Value;
			if (invalidateParent != null)
				invalidateParent(this, null);
			RefreshGraph();
		}

		private void SetSelectionFrom(int positionMark)
		{
			// snap to nearby segment start:
			int startMark = GetNearestSegmentStart(positionMark);
			double leadDistance = Math.Abs(distance[startMark] - distance[positionMark]);
			// Snaps when the segment start is within 8 pixels worth of distance. Example: 4720 m
			// over 472 px snaps within 80 m.
			if (leadDistance < distance[distance.Length - 1] / grWidth * 8)
			{
				NumSelectFrom.Value = startMark;
				return;
			}

			NumSelectFrom.Value = positionMark;
		}

		private void SetSelectionTo(int positionMark)
		{
			// snap to nearby segment end:
			int startMark = GetNearestSegmentEnd(positionMark);
			double leadDistance = Math.Abs(distance[startMark] - distance[positionMark]);
			// Same 8-pixel snap as SetSelectionFrom, toward the nearest segment end.
			if (leadDistance < distance[distance.Length - 1] / grWidth * 8)
			{
				NumSelectTo.Value = startMark;
				return;
			}

			NumSelectTo.Value = positionMark;
		}

		/// <summary>
		/// Linear scan over segment starts; on equal distance the earlier segment wins because the
		/// test is strict.
		/// </summary>
		private int GetNearestSegmentStart(int position)
		{
			double nearDist = double.MaxValue;
			int nearestMark = 0;
			for (int i = 0; i < segmentStarts.Length; i++)
			{
				double tempDist = Math.Abs(distance[position] - distance[segmentStarts[i]]);
				if (tempDist < nearDist)
				{
					nearDist = tempDist;
					nearestMark = segmentStarts[i];
				}
			}

			return nearestMark;
		}

		private int GetNearestSegmentEnd(int position)
		{
			double nearDist = double.MaxValue;
			int nearestMark = 0;
			for (int i = 0; i < segmentStarts.Length; i++)
			{
				// A segment's end is its start index plus its length minus one.
				int tempMark = segmentStarts[i] + Track.segments[i].points.Length - 1;
				double tempDist = Math.Abs(distance[position] - distance[tempMark]);

				if (tempDist < nearDist)
				{
					nearDist = tempDist;
					nearestMark = tempMark;
				}
			}

			return nearestMark;
		}

		private void RbTrimSelection_CheckedChanged(object sender, EventArgs e)
		{
			RefreshGraph();
		}

		private void RbDeleteSelection_CheckedChanged(object sender, EventArgs e)
		{
			RefreshGraph();
		}

		private void ChkReducePoints_CheckedChanged(object sender, EventArgs e)
		{
			// The tolerance is only read by BtnOk_Click when reduction is checked.
			NumTolerance.Enabled = ChkReducePoints.Checked;
		}
	}
}
