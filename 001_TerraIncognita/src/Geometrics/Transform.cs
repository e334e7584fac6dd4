/*
 * Maps points between a local frame and an outer frame using an optional mirror across the X axis,
 * a rotation by angle radians, and a move. It can also render the same mapping as an SVG transform
 * attribute. The forward and inverse methods apply these steps in opposite orders, so each one
 * undoes the other.
 */
using System;
using System.Globalization;

namespace TerraIncognita.Geometrics
{
	internal class Transform
	{
		public Transform()
		{
			move	= new Vector(0, 0);
			angle	= 0;
			mirror	= false;
		}
		public Transform(Vector move, double angle, bool mirror)
		{
			this.move	= move;
			this.angle	= angle;
			this.mirror	= mirror;
		}
		public Point TransformPoint(Point ptIn)
		{
			Point newPt;
			if(mirror)
			{
				ptIn.Y = -ptIn.Y;
			}
			double S = System.Math.Sin(angle);
			double C = System.Math.Cos(angle);
			// The steps run mirror first, then a counterclockwise rotation, then the move. With
			// angle π/2 and move (10, 0), point (1, 0) becomes (0, 1) and then (10, 1).
			newPt.X = C*ptIn.X - S*ptIn.Y;
			newPt.Y = S*ptIn.X + C*ptIn.Y;
			newPt.X += move.X;
			newPt.Y += move.Y;
			return newPt;
		}
		public Point TransformInversePoint(Point ptIn)
		{
			Point newPt;
			ptIn.X = ptIn.X - move.X;
			ptIn.Y = ptIn.Y - move.Y;
			double S = System.Math.Sin(-angle);
			double C = System.Math.Cos(-angle);
			newPt.X = C*ptIn.X - S*ptIn.Y;
			newPt.Y = S*ptIn.X + C*ptIn.Y;
			if(mirror)
			{
				newPt.Y = -newPt.Y;
			}
			return newPt;
		}
		public Point[] TransformPoints(Point[] ptsIn)
		{
			double S = System.Math.Sin(angle);
			double C = System.Math.Cos(angle);
			Point ptIn;
			Point[] newPtsOut = new Point[ptsIn.Length];
			for(int i=0; i<ptsIn.Length; ++i)
			{
				ptIn = ptsIn[i];
				if(mirror)
				{
					ptIn.Y = -ptIn.Y;
				}
				Point newPt;
				newPt.X = C*ptIn.X - S*ptIn.Y;
				newPt.Y = S*ptIn.X + C*ptIn.Y;
				newPt.X += move.X;
				newPt.Y += move.Y;
				newPtsOut[i] = newPt;
			}
			return newPtsOut;
		}
		public Point[] TransformInversePoints(Point[] ptsIn)
		{
			double S = System.Math.Sin(-angle);
			double C = System.Math.Cos(-angle);
			Point[] newPtsOut = new Point[ptsIn.Length];
			for(int i=0; i<ptsIn.Length; ++i)
			{
				Point ptIn = ptsIn[i];
				ptIn.X -= move.X;
				ptIn.Y -= move.Y;
				Point newPt;
				newPt.X = C*ptIn.X - S*ptIn.Y;
				newPt.Y = S*ptIn.X + C*ptIn.Y;
				if(mirror)
				{
					newPt.Y = -newPt.Y;
				}
				newPtsOut[i] = newPt;
			}
			return newPtsOut;
		}
		public void Rotate(Point center, double angle)
		{
			// The center is taken back into local coordinates while the old move still applies.
			// The before and after positions are then computed without the move, and the move is
			// offset by the vector between them so the center keeps its place.
			Point invRelativeCenter	= this.TransformInversePoint(center);
			Vector originalMove		= this.move;
			this.move				= new Vector(0, 0);
			Point oldPos			= this.TransformPoint(invRelativeCenter);

			this.angle				= Math.CorrectAngle(this.angle + angle);
			Point newPos			= this.TransformPoint(invRelativeCenter);
			move					= originalMove - new Vector(oldPos, newPos);
		}
		public string SvgTransform
		{
			get
			{
				string trans = String.Format(CultureInfo.InvariantCulture,
					"translate({0},{1})",
					(float)move.X, (float)-move.Y);
				if(angle != 0)
				{
					trans += String.Format(CultureInfo.InvariantCulture,
						" rotate({0:f2})",
						-angle/System.Math.PI*180);
				}
				if(!mirror)
				{
					trans += " scale(1,-1)";
				}
				return trans;
			}
		}
		public Vector move;
		public double angle;
		public bool mirror;
	}
}
