/*
 * Overlays an editable polygon on the map grid: everything outside it is dimmed and its outline is
 * drawn in red. In selection mode (the SelectionMode flag, or Ctrl held alone) it also draws
 * corner handles and highlights the hovered corner or edge. Mouse input in selection mode is kept
 * from the base control. Moves work out which corner, edge or interior is under the pointer and
 * set the cursor to match, drags raise SelectionDragDrop as previews, and the release raises
 * either SelectionClick or a final SelectionDragDrop. SetSelectionArea supplies the polygon in the
 * same space as mouse locations, and OnPaint shifts it into control coordinates.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TerraIncognita
{
	internal class AreaSelectionControl : MapGridControl
	{
		public delegate void delegateSelectionClick(Point location, MouseButtons button);
		private delegateSelectionClick m_selectionClick = null;

		public delegate void delegateSelectionDragDrop(Point from, Point to, MouseButtons button, bool preview);
		private delegateSelectionDragDrop m_selectionDragDrop = null;
	
		public event delegateSelectionClick SelectionClick
		{
			add
			{
				m_selectionClick += value;
			}
			remove
			{
				m_selectionClick -= value;
			}
		}

		public event delegateSelectionDragDrop SelectionDragDrop
		{
			add
			{
				m_selectionDragDrop += value;
			}	
			remove
			{
				m_selectionDragDrop -= value;
			}
		}

		public bool SelectionMode = false;

		/// <summary>
		/// Index of the corner under the pointer, or -1; OnPaint draws that corner's handle in
		/// yellow.
		/// </summary>
		private int m_overPoint = -1; 
		/// <summary>
		/// Index i of the edge from corner i to corner i+1 (wrapping to corner 0) that is under the
		/// pointer, or -1.
		/// </summary>
		private int m_overLine = -1; 

		private Point[] m_selectionArea = null;

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);

			// Fewer than three corners make no polygon, so nothing is overlaid.
			if(m_selectionArea == null || m_selectionArea.Length < 3)
				return;
			
			// Absolute pixel of the control's top-left corner: centre tile times tile size, plus
			// the offset, minus half the control size. Subtracting it moves the stored corners
			// into control coordinates.
			int x = m_centerTileX * m_tileSize.Width + m_centerTileOffset.X - this.Width / 2;
			int y = m_centerTileY * m_tileSize.Height + m_centerTileOffset.Y - this.Height / 2;

			Point[] track = new Point[m_selectionArea.Length];
			for(int i = 0; i < m_selectionArea.Length; i++)
			{
				track[i] = m_selectionArea[i];
				track[i].Offset(-x, -y);
			}
			// The fog path is the outline closed back to its first corner, then a run out to the
			// control's border and around its rectangle. With FillPolygon's default alternate
			// fill, the inside of the polygon stays clear and the rest is dimmed.
			Point[] fog = new Point[m_selectionArea.Length + 7];
			System.Array.Copy(track, fog, track.Length);
			int n = m_selectionArea.Length;
			fog[n++] = fog[0];
			fog[n++] = new Point(0,100);
			fog[n++] = new Point(0,Height);
			fog[n++] = new Point(Width,Height);
			fog[n++] = new Point(Width,0);
			fog[n++] = new Point(0,0);
			fog[n++] = new Point(0,100);

			using(Brush b = new SolidBrush(Color.FromArgb(128, Color.Black)))
			{
				e.Graphics.FillPolygon(b, fog);
				e.Graphics.DrawPolygon(Pens.Red, track);
			}

			// Ctrl must be the only modifier held; Ctrl+Shift does not enter selection mode.
			if(SelectionMode || ModifierKeys == Keys.Control)
			{
				// A ClickAreaSize box centred on the origin, moved onto each corner to draw its
				// handle.
				Rectangle rc = new Rectangle(new Point(-ClickAreaSize.Width / 2, -ClickAreaSize.Height / 2), ClickAreaSize);
				for(int i = 0; i < track.Length; i++)
				{
					Rectangle r = rc;
					r.Offset(track[i]);
					e.Graphics.DrawRectangle(m_overPoint == i ? Pens.Yellow : Pens.Red, r); 
				}
				// An edge pointed at before a selection with fewer corners came is not drawn.
				if(m_overLine != -1 && m_overLine < track.Length)
				{
					e.Graphics.DrawLine(Pens.Yellow, track[m_overLine], track[(m_overLine + 1) % track.Length]);
				}
			}
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
			// Repaint when Ctrl goes down or up so the handles appear or vanish without waiting
			// for a mouse move.
			if(e.KeyCode == Keys.ControlKey)
			{
				Invalidate();
			}
		}

		protected override void OnKeyUp(KeyEventArgs e)
		{
			base.OnKeyUp(e);
			if(e.KeyCode == Keys.ControlKey)
			{
				Invalidate();
			}
		}

		protected override void OnMouseDown(Point location, MouseButtons button)
		{
			// In selection mode the press is not passed on, so the base handling of the press is
			// skipped.
			if(!SelectionMode && ModifierKeys != Keys.Control)
			{
				base.OnMouseDown(location, button);
			}
		}
	
		protected override void OnMouseUp(Point location, MouseButtons button)
		{
			if(!SelectionMode && ModifierKeys != Keys.Control)
			{
				base.OnMouseUp(location, button);
				return;
			}

			// m_longMove is inherited state. When it is false the release counts as a click;
			// otherwise the drag from the absolute press point ends with preview set to false.
			if(!m_longMove)
			{
				if(m_selectionClick != null)
					m_selectionClick(location, button);
			}
			else
			{
				if(m_selectionDragDrop != null)
					m_selectionDragDrop(m_buttonDownPointAbsolute, location, button, false);
			}
		}

		protected override void OnMouseMove(Point location, MouseButtons button)
		{
			if(!SelectionMode && ModifierKeys != Keys.Control)
			{
				base.OnMouseMove(location, button);
				if(Cursor != Cursors.Default)
					Cursor = Cursors.Default;
				return;
			}
			// A recorded press point with non-negative coordinates means a drag is under way, so
			// each move sends a preview drag.
			if(!m_buttonDownPoint.IsEmpty && m_buttonDownPoint.X >= 0 && m_buttonDownPoint.Y >= 0 && m_selectionDragDrop != null)
			{
				m_selectionDragDrop(m_buttonDownPointAbsolute, location, button, true);
			}
			else
			{
				// Hit testing is skipped only while a button is held and nothing is highlighted.
				if(m_overPoint != -1 || m_overLine != -1 || button == MouseButtons.None)
				{
					int overPoint = -1; 
					int overLine = -1; 
					bool overArea = false;

					if(m_selectionArea != null)
					{
						for(int i = 0; i < m_selectionArea.Length; i++)
						{
							Point p = m_selectionArea[i];
							// A corner is hit when the pointer is within ClickAreaSize on both
							// axes, a zone twice the drawn handle: with an 8x8 size, a corner at
							// (100,100) is hit from (107,93). The first matching corner wins.
							if(Math.Abs(location.X - p.X) < ClickAreaSize.Width && Math.Abs(location.Y - p.Y) < ClickAreaSize.Height)
							{
								overPoint = i;
								break;
							}
						}
						// Edges are tested only when no corner is hit, and the interior only when
						// neither is, so corners take priority over edges and edges over the area.
						if(overPoint == -1)
						{
							for(int i = 0; i < m_selectionArea.Length; i++)
							{
								Point p1 = m_selectionArea[i];
								Point p2 = m_selectionArea[(i + 1) % m_selectionArea.Length];

								Geometrics.Segment s = new TerraIncognita.Geometrics.Segment((Geometrics.Point)p1, (Geometrics.Point)p2);
								if(s.PointSegmentDistance((Geometrics.Point)location) < ClickAreaSize.Width)
								{
									overLine = i;
									break;
								}
							}
						}
						if(overPoint == -1 && overLine == -1)
						{
							Geometrics.Point[] gps = new Geometrics.Point[m_selectionArea.Length];
							for(int i = 0; i < m_selectionArea.Length; i++)
								gps[i] = new Geometrics.Point(m_selectionArea[i].X, m_selectionArea[i].Y);
							overArea = TerraIncognita.Geometrics.PolyMath.IsPointInPolygon(new Geometrics.Point(location.X, location.Y), gps);
						}
					}

					// Only a change of highlight triggers a repaint, so ordinary moves do not
					// repaint every time.
					if(overPoint != m_overPoint)
					{
						m_overPoint = overPoint;
						Invalidate();
						if(Cursor != Cursors.Hand) 
							Cursor = Cursors.Hand;
					}
					if(overLine != m_overLine)
					{
						m_overLine = overLine;
						Invalidate();
						if(Cursor != Cursors.Hand) 
							Cursor = Cursors.Hand;
					}
					if(overArea && Cursor != Cursors.SizeAll)
					{
						Cursor = Cursors.SizeAll;
					}
					// Away from every part of the polygon, the cursor goes back to the default.
					if(overPoint == -1 && overLine == -1 && !overArea && Cursor != Cursors.Default)
					{
						Cursor = Cursors.Default;
					}
				}
			}
		}
		
		public int overPoint
		{
			get
			{
				return m_overPoint;
			}
		}

		public int overLine
		{
			get
			{
				return m_overLine;
			}
		}

		/// <summary>
		/// Read from the cursor, so it reflects the last hover test rather than a stored flag.
		/// </summary>
		public bool overArea
		{
			get
			{
				return Cursor == Cursors.SizeAll;
			}
		}

		public void SetSelectionArea(Point[] boundary)
		{
			// The array is kept, not copied, so later changes the caller makes to it show at the
			// next repaint; null clears the overlay.
			m_selectionArea = boundary;
			Invalidate();
		}
	}
}
