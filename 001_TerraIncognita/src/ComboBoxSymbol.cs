/*
 * Combo box that owner-draws each symbol name next to its icon, and fills its list from the symbol
 * names when the control is created.
 */
using System;

namespace TerraIncognita
{
	public class ComboBoxSymbol : System.Windows.Forms.ComboBox
	{
		public ComboBoxSymbol()
		{
			DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
			DropDownWidth = 170;
			ItemHeight = 16;
		}

		protected override void OnCreateControl()
		{
			base.OnCreateControl ();
			// Any failure while loading the names is ignored, and the list is left without them.
			try
			{
				Items.AddRange(TerraIncognita.MainClass.WptTrack.GetSymbolNames());
			}
			catch
			{
			}
		}

		protected override void OnDrawItem(System.Windows.Forms.DrawItemEventArgs e)
		{
			e.DrawBackground();
			if(e.Index < 0)
				return;
			string name = (string)Items[e.Index];
			System.Drawing.Bitmap icon = MainClass.WptTrack.GetSymbolIcon(name);
			System.Drawing.Rectangle rectangle;
					
			rectangle = new System.Drawing.Rectangle(e.Bounds.X, e.Bounds.Y, this.ItemHeight, this.ItemHeight);
			// Non-square icons are fitted into the ItemHeight square with their aspect kept, then
			// centred: an 8x16 icon is drawn 8 wide and shifted right by 4.
			if(icon.Width != icon.Height)
			{
				if(icon.Width < icon.Height)
				{
					rectangle.Width = rectangle.Height * icon.Width / icon.Height;
					rectangle.X += (rectangle.Height - rectangle.Width) / 2;
				}
				else
				{
					rectangle.Height = rectangle.Width * icon.Height / icon.Width;
					rectangle.Y += (rectangle.Width - rectangle.Height) / 2;
				}
			}
			e.Graphics.DrawImage(icon, rectangle);

			// The name fills the rest of the row, to the right of the icon square.
			rectangle = new System.Drawing.Rectangle(e.Bounds.X + this.ItemHeight, e.Bounds.Y, e.Bounds.Width - this.ItemHeight, e.Bounds.Height);
			using(System.Drawing.Brush brush = new System.Drawing.SolidBrush(e.ForeColor))
				e.Graphics.DrawString(name, e.Font, brush, rectangle);
			
			e.DrawFocusRectangle();
		}
	}
}
