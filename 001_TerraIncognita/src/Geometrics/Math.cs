using System.Drawing;

namespace TerraIncognita.Geometrics
{
	internal static class Math
	{
		/// <summary>
		/// Sentinel for no intersection. NaN never equals itself, so test it with float.IsNaN
		/// rather than ==.
		/// </summary>
		public static readonly PointF NULLPOINT = new PointF(float.NaN, float.NaN);
		/// <summary>
		/// NULL_EPSILON is used for numeric degeneracy such as parallel or vertical segments;
		/// ZERO_EPSILON is a coarser coordinate tolerance used for point equality.
		/// </summary>
		public const double NULL_EPSILON = 0.0000001;
		public const double ZERO_EPSILON = 0.001;

		#region Logic functions
		public static bool IsNull(double x)
		{
			if(x >= 0)
				return x <= NULL_EPSILON;
			else
				return (-x <= NULL_EPSILON);
		}
		public static bool IsZero(double x)
		{
			if (x >= 0)
				return x <= ZERO_EPSILON;
			else
				return (-x <= ZERO_EPSILON);
		}
		public static bool IsEqual(PointF a, PointF b)
		{
			return IsZero(a.X - b.X) && IsZero(a.Y - b.Y);
		}
		#endregion
		#region Algebraic functions
		public static double Sqr(double x)
		{
			return x * x;
		}
		/// <summary>
		/// Correct angle to be in range of 0 .. 2PI
		/// </summary>
		/// <param name="angle">input angle in radians</param>
		/// <returns></returns>
		public static double CorrectAngle(double angle)
		{
			// % keeps the sign, so -PI/2 becomes -PI/2 and then 3PI/2.
			angle = angle % (2*System.Math.PI);
			if(angle < 0)
			{
				angle += 2*System.Math.PI;
			}
			return angle;
		}
		/// <summary>
		/// Correct angle to be in range of -PI .. PI
		/// </summary>
		/// <param name="angle"></param>
		/// <returns></returns>
		public static double CorrectAngle0(double angle)
		{
			// After %, the value lies in (-2PI, 2PI), so a single shift in either direction is
			// enough to bring it into [-PI, PI].
			angle = angle % (2*System.Math.PI);
			if(angle < -System.Math.PI)
			{
				angle += 2*System.Math.PI;
			}
			if(angle > System.Math.PI)
			{
				angle -= 2*System.Math.PI;
			}
			return angle;
		}
		#endregion
		#region Geometry
		/// <summary>
		/// Shoelace formula; the closing edge from last to first is added explicitly, so the input
		/// must not repeat its first point or that edge counts twice. For example, the unit square
		/// gives 1. Abs makes the result independent of winding order.
		/// </summary>
		public static double CalculateSurfaceArea(PointF[] points)
		{
			if(points == null || points.Length < 3) return 0;
			double sum = 0;
			for (int i=0; i < points.Length - 1; ++i)
			{
				sum += points[i].X * points[i+1].Y - points[i].Y * points[i+1].X;
			}
			sum += points[points.Length - 1].X * points[0].Y
				- points[points.Length - 1].Y * points[0].X;
			return System.Math.Abs(sum / 2);
		}
		/// <summary>
		/// Always adds the closing edge back to the first point.
		/// </summary>
		public static double CalculateCircumference(PointF[] points)
		{
			if(points == null || points.Length < 2) return 0;
			double circumfenece = 0;
			for(int i = 0; i < points.Length - 1; ++i)
			{
				circumfenece += Point.Distance((Point)points[i], (Point)points[i + 1]);
			}
			circumfenece += Point.Distance((Point)points[points.Length - 1], (Point)points[0]);
			return circumfenece;
		}
		/// <summary>
		/// Counter-clockwise sweep from the from ray to the to ray around center, in [0, 2PI).
		/// </summary>
		public static double GetAngle(PointF from, PointF center, PointF to)
		{
			double fromAngle	= System.Math.Atan2(from.Y - center.Y, from.X - center.X);
			double toAngle		= System.Math.Atan2(to.Y - center.Y, to.X - center.X);
			if(fromAngle < 0)
			{
				fromAngle += 2*System.Math.PI;
			}
			if(toAngle < 0)
			{
				toAngle += 2*System.Math.PI;
			}
			double angle = toAngle - fromAngle;
			if(angle < 0)
			{
				angle += 2*System.Math.PI;
			}
			return angle;
		}
		/// <summary>
		/// Only a crossing counts: segments that meet at an end point do not intersect.
		/// </summary>
		public static PointF Intersect2Abscissa(PointF p0, PointF p1, PointF pA, PointF pB)
		{
			return Intersect2Abscissa(p0, p1, pA, pB, false, 0);
		}
		public static PointF Intersect2Abscissa(PointF p0, PointF p1,
										PointF pA, PointF pB,
										bool touching, float epsilon)
		{
			int touchBits;
			return Intersect2Abscissa(p0, p1, pA, pB, touching, epsilon, out touchBits);
		}
		/// <summary>
		/// Compute the intersection of two segments. If they don't intersect, return
		/// NULLPOINT
		/// </summary>
		/// <param name="p0">first segment P0</param>
		/// <param name="p1">first segment P1</param>
		/// <param name="pA">second segment P0</param>
		/// <param name="pB">second segment P1</param>
		/// <param name="touching">true if touching at the end points counts as intersection, false if only a crossing does</param>
		/// <param name="epsilon">a maximum distance from the found intersection point to segments
		/// (independent of the <i>touching</i> parameter)
		/// to be considered as intersection as well</param>
		/// <param name="touchBits">Resulting touch bits</param>
		/// <returns>
		/// NULLPOINT if either it is known that the segments are parallel,
		///	or touching is false and one of the resulting relations is less than 0 or more than 1.0.
		///	This relation means that intersection point lays outside the overlapping part of segments
		///
		///	If the result is NULLPOINT, touching is false and the segments meet within their ends,
		///	the touchBits are set to contain the following flags:
		///	0x0001 - near the first end of the first segment
		///	0x0002 - near the second end of the first segment
		///	0x0004 - near the first end of the second segment
		///	0x0008 - near the second end of the second segment
		///
		/// If there are values less than 0 or more than 1.0, these mean for example, that the lines intersect
		///	somewhere on the left from the p0 point.
		/// </returns>
		public static PointF Intersect2Abscissa(PointF p0, PointF p1,
										PointF pA, PointF pB,
										bool touching, float epsilon,
										out int touchBits)
		{
			touchBits = 0;
			double ax1	= p0.X, ax2	= p1.X, ax3	= pA.X, ax4	= pB.X;
			double ay1	= p0.Y, ay2	= p1.Y, ay3	= pA.Y, ay4	= pB.Y;
			// Widens the bounding-box rejection so that touches within epsilon are not thrown out
			// early.
			double flatEps = (NULL_EPSILON + epsilon);
			if( System.Math.Max(ax1, ax2) + flatEps < System.Math.Min(ax3, ax4)
				|| System.Math.Max(ax3, ax4) + flatEps < System.Math.Min(ax1, ax2)
				|| System.Math.Max(ay1, ay2) + flatEps < System.Math.Min(ay3, ay4)
				|| System.Math.Max(ay3, ay4) + flatEps < System.Math.Min(ay1, ay2) )
			{	// trivial outside:
				return Math.NULLPOINT;
			}
			double dx1x2 = ax2 - ax1;
			double dy1y2 = ay2 - ay1;
			double dx3x4 = ax4 - ax3;
			double dy3y4 = ay4 - ay3;

			double relation, relation2, temp;
			PointF result = NULLPOINT;			
			// Cross product of the two directions; near zero means parallel or a degenerate
			// zero-length segment.
			temp = dx1x2 * dy3y4 - dx3x4 * dy1y2;
			if (!IsNull(temp))
			{ // Not parallel
				double flowLower;
				double flowUpper;
				// Without touching, the parameter range is shrunk inward so that meeting exactly
				// at an endpoint is rejected; with touching it is widened slightly.
				if(touching != true)
				{
					flowLower = NULL_EPSILON;
					flowUpper = 1.0 - NULL_EPSILON;
				}
				else
				{
					flowLower = -NULL_EPSILON;
					flowUpper = 1.0 + NULL_EPSILON;
				}
				double lowerA = flowLower;
				double upperA = flowUpper;
				if(epsilon > 0.0)
				{
					float cosAngle = (float) System.Math.Abs(temp / System.Math.Sqrt(
						(dx1x2 * dx1x2 + dy1y2 * dy1y2) *
						(dx3x4 * dx3x4 + dy3y4 * dy3y4)));
					// Dividing by the sine of the crossing angle stretches epsilon along the
					// segment, so shallow crossings get a wider tolerance.
					epsilon /= cosAngle;
					// epsilon / [distance from (ax1, ay1) to (ax2, ay2)] = percentage of the line
					// that an epsilon degrades
					double lineAdd = epsilon / System.Math.Sqrt(dx1x2 * dx1x2 + dy1y2 * dy1y2);
					double lineAdd2 = epsilon / System.Math.Sqrt(dx3x4 * dx3x4 + dy3y4 * dy3y4);
					// Capped at half a segment, so that in the not-touching case the lower bound
					// never passes the upper one.
					if(lineAdd > 0.5)
					{
						lineAdd = 0.5;
					}
					if(lineAdd2 > 0.5)
					{
						lineAdd2 = 0.5;
					}
					if(touching == true)
					{
						flowLower -= lineAdd;
						flowUpper += lineAdd;
						lowerA -= lineAdd2;
						upperA += lineAdd2;
					}
					else
					{
						flowLower += lineAdd;
						flowUpper -= lineAdd;
						lowerA += lineAdd2;
						upperA -= lineAdd2;
					}
				}
				// Parameter along the first segment: 0 at p0 and 1 at p1. relation2 is the same
				// for the second segment.
				relation = (dx3x4*(ay1-ay3) - dy3y4*(ax1-ax3)) / temp;
				// A vertical second segment has dx near zero, so its parameter is solved from y
				// instead.
				if(!IsNull(dx3x4))
				{
					relation2 = (dx1x2*relation + ax1 - ax3) / dx3x4;
				}
				else
				{
					relation2 = (dy1y2*relation + ay1 - ay3) / dy3y4;
				}
				if(relation >= flowLower && relation <= flowUpper
					&& relation2 >= lowerA && relation2 <= upperA)
				{
					result.X = (float) (dx1x2 * relation + ax1);
					result.Y = (float) (dy1y2 * relation + ay1);
				}
				else if(touching != true
					&& relation >= 0.0 && relation <= 1.0
					&& relation2 >= 0.0 && relation2 <= 1.0)
				{
					// if there are some intersecting bits of lines ON
					// arguments of this func
					if(relation >= 0.0 && relation < flowLower)
					{
						touchBits |= 0x0001;
					}
					if(relation <= 1.0 && relation > flowUpper)
					{
						touchBits |= 0x0002;
					}
					if(relation2 >= 0.0 && relation2 < lowerA)
					{
						touchBits |= 0x0004;
					}
					if(relation2 <= 1.0 && relation2 > upperA)
					{
						touchBits |= 0x0008;
					}
				}
			}
			else
			{	// parallel
				// Parallel lines with touching return the first endpoint of the second segment
				// found within the first one's range, not an overlap segment.
				if(touching != true) return NULLPOINT;
				double bax3 = ax3 - ax1;
				double bay3 = ay3 - ay1;
				// The range of the first segment holds whichever way round it is given.
				if(IsNull(bay3) && IsNull(dy1y2))
				{
					if(ax3 >= System.Math.Min(ax1, ax2) && ax3 <= System.Math.Max(ax1, ax2))
						result = pA;
					else if(ax4 >= System.Math.Min(ax1, ax2) && ax4 <= System.Math.Max(ax1, ax2))
						result = pB;
				}
				else if(IsNull(bay3) || IsNull(dy1y2))
					return NULLPOINT;
				else
					if((bax3/bay3 == dx1x2/dy1y2))
					{
						if(ay3 >= System.Math.Min(ay1, ay2) && ay3 <= System.Math.Max(ay1, ay2))
							result = pA;
						else if(ay4 >= System.Math.Min(ay1, ay2) && ay4 <= System.Math.Max(ay1, ay2))
							result = pB;
					}
					else
						return NULLPOINT;
			}
			return result;
		}
		public static bool PointInsideTriangle(PointF A, PointF B, PointF C, PointF pt)
		{
			// get the three point x/y's
			double x1 = A.X;
			double y1 = A.Y;
			double x2 = B.X;
			double y2 = B.Y;
			double x3 = C.X;
			double y3 = C.Y;
			double px = pt.X;
			double py = pt.Y;

			// the point has to lay on the same side of all three edges
			double side2 = (py - y2) * (x3 - x2) - (px - x2) * (y3 - y2);
			double side1 = (py - y1) * (x2 - x1) - (px - x1) * (y2 - y1);
			// Zero counts as outside, so points on an edge or vertex are excluded; the test works
			// for both windings because it only compares signs.
			if (side1 * side2 <= 0) return false;
			double side3 = (py - y3) * (x1 - x3) - (px - x3) * (y1 - y3);
			return side2 * side3 > 0;
		}
		#endregion

		#region Statistics
		public static double PointDistance(double x1, double y1,
										   double x2, double y2)
		{
			return System.Math.Sqrt((x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 - y2));            
		}
		public static double PointDistance(PointF p1, PointF p2)
		{
			return System.Math.Sqrt((p1.X - p2.X) * (p1.X - p2.X) +
				(p1.Y - p2.Y) * (p1.Y - p2.Y));            
		}
		#endregion
	}
}
