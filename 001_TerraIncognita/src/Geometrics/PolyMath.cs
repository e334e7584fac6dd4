using TerraIncognita.Geometrics;

namespace TerraIncognita.Geometrics
{
	static class PolyMath
	{
		public static Rectangle BoundingRectangle(Point[] V)
		{
			Point tL = new Point(double.PositiveInfinity, double.PositiveInfinity);
			Point bR = new Point(double.NegativeInfinity, double.NegativeInfinity);
			foreach(Point pt in V)
			{
				if(pt.X < tL.X) tL.X = pt.X;
				if(pt.Y < tL.Y) tL.Y = pt.Y;
				if(pt.X > bR.X) bR.X = pt.X;
				if(pt.Y > bR.Y) bR.Y = pt.Y;
			}
			return new Rectangle(tL, bR);
		}
		/// <summary>
		/// Even-odd ray cast towards -X. The half-open Y test counts a vertex on the ray only once,
		/// and it also keeps horizontal edges, which would divide by zero, out of the intercept.
		/// </summary>
		public static bool IsPointInPolygon(Point P, Point[] V)
		{
			int C = 0, i, j, cnt = V.Length;
			//Loop through each side of the polygon
			for (i = 0, j = 1; i < cnt; ++i, ++j) {
				//Wrap around
				if (j >= cnt) { j = 0; }

				//If this side of the polygon crosses the height of P
				if ( (V[i].Y <= P.Y && V[j].Y > P.Y) || (V[i].Y > P.Y && V[j].Y <= P.Y) )
				{
					//Pretend these points are in a cartestian plane (where X is mouseX and Y is mouseY)
					//Then, if the mouseX is less than the x intercept of this side of the polygon
					//  (imaginary line from A to B, intersected at mouseY) --> we cross an edge
					double intercept = (P.Y - V[i].Y) / (V[j].Y - V[i].Y);
					if (P.X < V[i].X + intercept * (V[j].X - V[i].X)) { ++C; } //Crossed an edge
				}
			}
			//An odd number means in the polygon, an even number means outside
			return (C & 1) != 0;
		}
		#region simplify code
		/// <summary>
		/// Squared distance of two points
		/// </summary>
		/// <param name="u"></param>
		/// <param name="v"></param>
		/// <returns></returns>
		static double dist2(Point u, Point v) 
		{
			return (u - v) * (u - v);
		}
		/// <summary>
		/// Douglas-Peucker over v[j..k]: marks in mk the vertices to keep between j and k. The
		/// caller must mark the two endpoints, because only interior splits are marked here.
		/// Recursion depth can reach k - j on bad input.
		/// </summary>
		public static void simplifyDP(double tol, Point[] v, int j, int k, bool[] mk)
		{
			// check for adjacent vertices n0 and n1
			if(k <= j + 1)
				return;
			int		maxIndx = j;			// index of vertex farthest from S
			double	maxDist2 = 0;			// distance squared of farthest vertex
			// squared tolerance to avoid a call to sqrt
			double sqrTol = tol * tol;		// tolerance squared
			
			Segment seg = new Segment(v[j], v[k]);
			
			Vector u = seg.P1 - seg.P0;			
			double cu = u * u;			// segment length squared
		
			for(int i = j + 1; i < k; ++i)	// check for vertices farthest from segment
			{
				// compute distance squared
				Vector w = v[i] - seg.P0;
				double cw = w * u;			// projection of w onto the segment
				
				double dv2;
				// Projection before the start of the segment, so the distance is to P0; past the
				// end it is to P1; otherwise it is to the perpendicular foot.
				if(cw <= 0)
				{
					dv2 = dist2(v[i], seg.P0);
				}
				else if(cu <= cw)
				{
					dv2 = dist2(v[i], seg.P1);
				}
				else
				{
					double b = cw / cu;
					Point interPt = seg.P0 + b * u;
					dv2 = dist2(v[i], interPt);
				}
				// test with current max distance squared
				if(dv2 <= maxDist2)
					continue;
				
				// v[i] is a new max vertex
				maxIndx = i;
				maxDist2 = dv2;
			} // for(int i = j + 1; i < k; ++i)
			
			// Squared values are compared, e.g. tol 2 means a squared distance above 4.
			if(maxDist2 > sqrTol)		// error is worse than the tolerance
			{
				// split the polyline at the farthest vertex from S
				mk[maxIndx] = true;		// mark v[maxIndx] for the simplified polyline
				// recursively simplify the two subpolylines at v[maxIndx]
				simplifyDP(tol, v, j, maxIndx, mk);	// polyline v[j] to v[maxIndx]
				simplifyDP(tol, v, maxIndx, k, mk);	// polyline v[maxIndx] to v[k]
			} // if(maxDist > tol)
		}
		#endregion
	}
}
