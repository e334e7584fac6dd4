using System.Drawing;

namespace TerraIncognita.Geometrics
{
	/// <summary>
	/// A point in double precision; X and Y are the only fields, so a local Point can be filled
	/// field by field.
	/// </summary>
	internal struct Point
	{
		public double X;
		public double Y;

		public static readonly Point Empty = new Point(0, 0);

		public Point(double x, double y)
		{
			X = x;
			Y = y;
		}
		public static double Distance(Point a, Point b)
		{
			return System.Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
		}
		public static Vector operator -(Point to, Point from)
		{
			return new Vector(from, to);
		}
		public static Point operator +(Point p, Vector v)
		{
			return new Point(p.X + v.X, p.Y + v.Y);
		}
		public static bool operator ==(Point a, Point b)
		{
			return a.X == b.X && a.Y == b.Y;
		}
		public static bool operator !=(Point a, Point b)
		{
			return !(a == b);
		}
		public override bool Equals(object obj)
		{
			return obj is Point && this == (Point)obj;
		}
		public override int GetHashCode()
		{
			return X.GetHashCode() ^ (Y.GetHashCode() * 31);
		}
		public static implicit operator Point(PointF p)
		{
			return new Point(p.X, p.Y);
		}
		public static implicit operator PointF(Point p)
		{
			return new PointF((float)p.X, (float)p.Y);
		}
		public static explicit operator Point(System.Drawing.Point p)
		{
			return new Point(p.X, p.Y);
		}
	}

	internal struct Vector
	{
		public double X;
		public double Y;

		public Vector(double x, double y)
		{
			X = x;
			Y = y;
		}
		public Vector(Point from, Point to)
		{
			X = to.X - from.X;
			Y = to.Y - from.Y;
		}
		/// <summary>
		/// Dot product
		/// </summary>
		public static double operator *(Vector a, Vector b)
		{
			return a.X * b.X + a.Y * b.Y;
		}
		public static Vector operator *(double k, Vector v)
		{
			return new Vector(k * v.X, k * v.Y);
		}
		public static Vector operator -(Vector a, Vector b)
		{
			return new Vector(a.X - b.X, a.Y - b.Y);
		}
	}

	internal class Segment
	{
		public Point P0;
		public Point P1;

		public Segment(Point p0, Point p1)
		{
			P0 = p0;
			P1 = p1;
		}
		/// <summary>
		/// Foot of the perpendicular from pt to the line of the segment. outOfSegment is -1 when
		/// the foot lies before P0, 1 when past P1, and 0 on the segment.
		/// </summary>
		public Point PointTangent(Point pt, out int outOfSegment)
		{
			Vector u = P1 - P0;
			double cu = u * u;
			double b = cu == 0 ? 0 : ((pt - P0) * u) / cu;
			outOfSegment = b < 0 ? -1 : (b > 1 ? 1 : 0);
			return P0 + b * u;
		}
		/// <summary>
		/// Distance from pt to the nearest point of the segment, its ends included.
		/// </summary>
		public double PointSegmentDistance(Point pt)
		{
			int outOfSegment;
			Point foot = PointTangent(pt, out outOfSegment);
			if(outOfSegment < 0)
				return Point.Distance(pt, P0);
			if(outOfSegment > 0)
				return Point.Distance(pt, P1);
			return Point.Distance(pt, foot);
		}
	}

	internal struct Rectangle
	{
		public Point TopLeft;
		public Point BottomRight;

		public Rectangle(Point topLeft, Point bottomRight)
		{
			TopLeft = topLeft;
			BottomRight = bottomRight;
		}
		/// <summary>
		/// The smallest integer rectangle that holds this one.
		/// </summary>
		public static explicit operator System.Drawing.Rectangle(Rectangle r)
		{
			int left = (int)System.Math.Floor(r.TopLeft.X);
			int top = (int)System.Math.Floor(r.TopLeft.Y);
			return new System.Drawing.Rectangle(left, top,
				(int)System.Math.Ceiling(r.BottomRight.X) - left,
				(int)System.Math.Ceiling(r.BottomRight.Y) - top);
		}
	}
}
