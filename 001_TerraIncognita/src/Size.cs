namespace TerraIncognita
{
	/// <summary>
	/// Width and height in pixels, as the plug-ins hand them over for their tiles; it converts
	/// both ways with System.Drawing.Size.
	/// </summary>
	public struct Size
	{
		public int Width;
		public int Height;

		public Size(int width, int height)
		{
			Width = width;
			Height = height;
		}

		public static implicit operator System.Drawing.Size(Size size)
		{
			return new System.Drawing.Size(size.Width, size.Height);
		}

		public static implicit operator Size(System.Drawing.Size size)
		{
			return new Size(size.Width, size.Height);
		}
	}

	/// <summary>
	/// A box in degrees: X and Y are the longitude and latitude of its first corner, Width and
	/// Height the differences to the opposite corner.
	/// </summary>
	public struct RectangleD
	{
		public double X;
		public double Y;
		public double Width;
		public double Height;
	}
}
