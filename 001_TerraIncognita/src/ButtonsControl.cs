/*
 * Adds a vertical column of icon buttons in the top-left corner, on top of the selection map. Four
 * parallel arrays (rectangle, pressed flag, icon, handler) are indexed by button. A press on a
 * button marks it pressed, and its handler runs only if the release lands on that same pressed
 * button. Presses elsewhere go to the base control, and moves and wheel turns are dropped while
 * any button is held.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TerraIncognita
{
	internal class ButtonsControl : AreaSelectionControl
	{
		private const int SIZE = 64;

		private Rectangle[] m_btnRectangle = new Rectangle[0];
		private bool[] m_btnPressed = new bool[0];
		private Bitmap[] m_btnIcon = new Bitmap[0];
		private EventHandler[] m_btnHandler = new EventHandler[0];

		// constructor
		public ButtonsControl() : base()
		{
		}

		// add a button, specify icon and handler
		internal void AddButton(Bitmap icon, EventHandler handler)
		{
			int index = m_btnRectangle.Length;

			Array.Resize<bool>(ref m_btnPressed, index + 1);
			Array.Resize<Bitmap>(ref m_btnIcon, index + 1);
			Array.Resize<Rectangle>(ref m_btnRectangle, index + 1);
			Array.Resize<EventHandler>(ref m_btnHandler, index + 1);

			m_btnPressed[index] = false;
			// Buttons are 64-pixel squares stacked with 2-pixel gaps, so index 2 sits at y = 2 +
			// 66*2 = 134.
			m_btnRectangle[index] = new Rectangle(2, 2 + (SIZE + 2) * index, SIZE, SIZE);
			m_btnIcon[index] = icon;
			m_btnHandler[index] = handler;
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			
			using(Brush back = new SolidBrush(Color.FromArgb(128, Color.White)))
			{
				for(int i = 0; i < m_btnRectangle.Length; i++)
				{
					if(m_btnPressed[i])
					{
						// A pressed button gets a half-transparent white backing, inset 4 pixels
						// on each side of its 64-pixel square.
						e.Graphics.FillRectangle(back, m_btnRectangle[i].X + 4, m_btnRectangle[i].Y + 4, 56, 56);
					}
					e.Graphics.DrawImage(m_btnIcon[i], m_btnRectangle[i]);
					e.Graphics.DrawImage(Properties.Resources.button_border, m_btnRectangle[i]);
				}
			}
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			int index = GetButtonIndex(e.Location);
			if(index >= 0)
			{
				m_btnPressed[index] = true;
				Invalidate(GetButtonRectangle(index));
			}
			else
			{
				base.OnMouseDown(e);
			}
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			int index = GetButtonIndex(e.Location);
			if(index >= 0 && m_btnPressed[index])
			{
				m_btnPressed[index] = false;
				Invalidate(GetButtonRectangle(index));
				// The handler receives null event arguments.
				m_btnHandler[index](this, null);
			}
			else
			{
				base.OnMouseUp(e);
			}
			// Every pressed flag is cleared after any release, so a press dragged off its button
			// is cancelled and that button is repainted.
			for(int i = 0; i < m_btnPressed.Length; i++)
			{
				if(m_btnPressed[i])
				{
					Invalidate(GetButtonRectangle(i));
				}
				m_btnPressed[i] = false;
			}
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			// While a button is held, moves are dropped so the map beneath does not react.
			for(int i = 0; i < m_btnPressed.Length; i++)
			{
				if(m_btnPressed[i])
				{
					return;
				}
			}
			base.OnMouseMove(e);
		}

		protected override void OnMouseWheel(MouseEventArgs e)
		{
			for(int i = 0; i < m_btnPressed.Length; i++)
			{
				if(m_btnPressed[i])
				{
					return;
				}
			}
			base.OnMouseWheel(e);
		}

		private int GetButtonIndex(Point location)
		{
			for(int i = 0; i < m_btnRectangle.Length; i++)
			{
				if(m_btnRectangle[i].Contains(location))
				{
					return i;
				}
			}
			return -1;
		}

		private Rectangle GetButtonRectangle(int index)
		{
			if(index < 0 || index >= m_btnRectangle.Length)
				return Rectangle.Empty;
			return m_btnRectangle[index];
		}
	}
}
