/*
 * Checks the Geometrics helpers on small hand-made figures whose answers can be worked out by
 * hand: point in polygon, segment crossing, insertion into a line, point-to-segment distance,
 * Douglas-Peucker simplification and bounding rectangles.
 */
using TerraIncognita.Geometrics;
using Xunit;

namespace TerraIncognita.Tests
{
	public class GeometricsTests
	{
		[Fact]
		public void PointInPolygonCountsCrossingsOfTheRay()
		{
			Point[] square = { new Point(0, 0), new Point(10, 0), new Point(10, 10), new Point(0, 10) };
			Assert.True(PolyMath.IsPointInPolygon(new Point(5, 5), square));
			Assert.False(PolyMath.IsPointInPolygon(new Point(15, 5), square));
			// A concave notch: the point in the notch is outside.
			Point[] u = { new Point(0, 0), new Point(9, 0), new Point(9, 9), new Point(6, 9), new Point(6, 3), new Point(3, 3), new Point(3, 9), new Point(0, 9) };
			// The notch spans x from 3 to 6 and y from 3 to 9, so (4.5, 6) lies between the two
			// arms of the U.
			Assert.False(PolyMath.IsPointInPolygon(new Point(4.5, 6), u));
			Assert.True(PolyMath.IsPointInPolygon(new Point(1, 6), u));
		}

		[Fact]
		public void SegmentsThatOnlyShareAnEndDoNotIntersect()
		{
			// The segments meet only at (10,0); a NaN X is the no-intersection result.
			Assert.True(float.IsNaN(Math.Intersect2Abscissa(new Point(0, 0), new Point(10, 0), new Point(10, 0), new Point(10, 10)).X));
			System.Drawing.PointF cross = Math.Intersect2Abscissa(new Point(0, 0), new Point(10, 10), new Point(0, 10), new Point(10, 0));
			Assert.Equal(5f, cross.X, 3);
			Assert.Equal(5f, cross.Y, 3);
			// Overlapping on one line, touching allowed, the first segment given from its far end
			System.Drawing.PointF overlap = Math.Intersect2Abscissa(new Point(10, 0), new Point(0, 0), new Point(2, 0), new Point(5, 0), true, 0f);
			Assert.Equal(2f, overlap.X);
		}

		[Fact]
		public void PointsInsertedAtTheStartOfAnOpenLineComeFirst()
		{
			Points line = new Points(new[] { new Point(1, 1), new Point(2, 2) }, false);
			// Inserting at index 0 places the new point ahead of the existing ones, giving X
			// values 0, 1, 2.
			line.InsertAt(0, new Points(new[] { new Point(0, 0) }, false));
			Point[] points = line;
			Assert.Equal(new double[] { 0, 1, 2 }, new[] { points[0].X, points[1].X, points[2].X });
		}

		[Fact]
		public void SegmentDistanceUsesTheNearerEndOffTheSegment()
		{
			Segment s = new Segment(new Point(0, 0), new Point(10, 0));
			int outOfSegment;
			Point foot = s.PointTangent(new Point(4, 3), out outOfSegment);
			Assert.Equal(0, outOfSegment);
			Assert.Equal(new Point(4, 0), foot);
			// (13,4) projects beyond the end at x 10, so the distance is to (10,0): the square
			// root of 9 + 16, which is 5.
			s.PointTangent(new Point(13, 4), out outOfSegment);
			Assert.NotEqual(0, outOfSegment);
			Assert.Equal(5, s.PointSegmentDistance(new Point(13, 4)), 9);
			// (4,3) projects inside the segment, so the distance is the perpendicular 3.
			Assert.Equal(3, s.PointSegmentDistance(new Point(4, 3)), 9);
		}

		[Fact]
		public void DouglasPeuckerKeepsOnlyTheCorner()
		{
			// (1, 0.001) lies within the tolerance 0.01 and is dropped; (2,1) lies on the line
			// from the corner (2,0) to the end.
			Point[] line = { new Point(0, 0), new Point(1, 0.001), new Point(2, 0), new Point(2, 1), new Point(2, 2) };
			bool[] keep = new bool[line.Length];
			// simplifyDP only marks interior points, so the caller marks both ends.
			keep[0] = keep[line.Length - 1] = true;
			PolyMath.simplifyDP(0.01, line, 0, line.Length - 1, keep);
			Assert.Equal(new[] { true, false, true, false, true }, keep);
		}

		[Fact]
		public void BoundingRectangleBecomesTheEnclosingPixelRectangle()
		{
			Rectangle r = PolyMath.BoundingRectangle(new[] { new Point(1.5, 2.2), new Point(7.1, -3), new Point(4, 9.9) });
			// Min and max are widened to whole pixels: X from 1.5 and 7.1 gives 1 to 8, Y from -3
			// and 9.9 gives -3 to 10.
			Assert.Equal(System.Drawing.Rectangle.FromLTRB(1, -3, 8, 10), (System.Drawing.Rectangle)r);
		}
	}
}
