/*
 * Wraps another projection for maps whose image is turned against the wrapped projection's pixel
 * grid. Pixel2Earth rotates an image pixel by m_rotationAngle about the centre before passing it
 * on, and Earth2Pixel rotates the wrapped result back. SetReferences first estimates the angle,
 * only while it is zero, by comparing each reference pixel with where the wrapped projection
 * currently puts its coordinates. It then rotates the reference pixels about the image middle and
 * lets the wrapped projection fit to them. SetImageSize does not pass the size on, so the wrapped
 * projection needs sizing on its own.
 */
using System;
using System.Collections.Generic;

namespace TerraIncognita
{
  class RotatedProjection : IMapProjection
  {
    IMapProjection m_projection;
    double m_rotationAngle, m_width, m_height, m_centerX, m_centerY;

    public RotatedProjection(IMapProjection baseProjection)
    {
      m_projection = baseProjection;
      m_rotationAngle = 0;
    }

    public void Pixel2Earth(double pixelX, double pixelY, out double longitude, out double latitude)
    {
      // A zero angle passes pixels through untouched. Otherwise the offset from the centre is
      // turned by the angle: centre (50,50), pixel (60,50) and angle π/2 give (50,60).
      if (m_rotationAngle != 0)
      {
        double dx = pixelX - m_centerX, dy = pixelY - m_centerY;
        double lenght = Math.Sqrt(dx * dx + dy * dy);
        double angle = Math.Atan2(dy, dx);
        pixelX = Math.Cos(angle + m_rotationAngle) * lenght + m_centerX;
        pixelY = Math.Sin(angle + m_rotationAngle) * lenght + m_centerY;
      }
      m_projection.Pixel2Earth(pixelX, pixelY, out longitude, out latitude);
    }

    public void Earth2Pixel(double longitude, double latitude, out double pixelX, out double pixelY)
    {
      m_projection.Earth2Pixel(longitude, latitude, out pixelX, out pixelY);
      // Rotates by the negative angle about the same centre, undoing the step in Pixel2Earth.
      if (m_rotationAngle != 0)
      {
        double dx = pixelX - m_centerX, dy = pixelY - m_centerY;
        double lenght = Math.Sqrt(dx * dx + dy * dy);
        double angle = Math.Atan2(dy, dx);
        pixelX = Math.Cos(angle - m_rotationAngle) * lenght + m_centerX;
        pixelY = Math.Sin(angle - m_rotationAngle) * lenght + m_centerY;
      }
    }

    public void SetImageSize(int width, int height)
    {
      m_width = width;
      m_height = height;
      // Integer division happens before the conversion, so a width of 101 gives a centre x of 50.
      m_centerX = width / 2;
      m_centerY = height / 2;
    }

    public bool SetReferences(stReferencePoint[] refPoints)
    {
      // The angle is estimated once; while the estimate stays nonzero, later calls reuse it.
      if (m_rotationAngle == 0)
      {
        CaclulateRotationAngle(refPoints);
      }

      stReferencePoint[] newRefPoints = refPoints;
      if (m_rotationAngle != 0)
      {
        // The centre found while estimating is replaced by the image middle, the same centre that
        // Pixel2Earth and Earth2Pixel rotate about.
        m_centerX = m_width / 2;
        m_centerY = m_height / 2;

        // Rotates a copy, so the caller's array keeps its pixels; rotated positions are rounded to
        // whole pixels.
        newRefPoints = new stReferencePoint[refPoints.Length];
        refPoints.CopyTo(newRefPoints, 0);

        for (int index = 0; index < refPoints.Length; index++)
        {
          double dx = refPoints[index].x - m_centerX, dy = refPoints[index].y - m_centerY;
          double lenght = Math.Sqrt(dx * dx + dy * dy);
          double angle = Math.Atan2(dy, dx);
          dx = Math.Cos(angle + m_rotationAngle) * lenght + m_centerX;
          dy = Math.Sin(angle + m_rotationAngle) * lenght + m_centerY;          
          newRefPoints[index].x = (int)Math.Round(dx);
          newRefPoints[index].y = (int)Math.Round(dy);
        }
      }

      return m_projection.SetReferences(newRefPoints);
    }

    /// <summary>
    /// Estimates the angle in radians. It projects each reference with the wrapped projection and
    /// scales those pixels by the mean ratio of pairwise distances. It then collects candidate
    /// rotation centres from pairs of displacements, drops outliers and averages the rest. Finally
    /// it takes a weighted mean of each point's angle change about that centre. Early exits leave
    /// the angle at zero.
    /// </summary>
    public void CaclulateRotationAngle(stReferencePoint[] refPoints)
    {
      m_rotationAngle = 0;

      if (refPoints == null || refPoints.Length < 2)
      {
        return;
      }

      System.Drawing.PointF[] newRefPoints = new System.Drawing.PointF[refPoints.Length];
      double[] distances = new double[refPoints.Length], angles = new double[refPoints.Length];

      for (int index = 0; index < refPoints.Length; index++)
      {
        double px, py;
        m_projection.Earth2Pixel(refPoints[index].longitude, refPoints[index].latitude, out px, out py);
        newRefPoints[index] = new System.Drawing.PointF((float)px, (float)py);
      }

      {
        // Uniform scaling
        double scaleRatio = 0;
        int count = 0;
        for (int index = 0; index < refPoints.Length; index++)
        {
          for (int innerIndex = index + 1; innerIndex < refPoints.Length; innerIndex++)
          {
            // Averaged over all n(n−1)/2 pairs: references 200 px apart whose projections lie 100
            // px apart add 2. Coinciding projections give an infinite ratio.
            double dist1 = Math.Sqrt((double)(refPoints[index].x - refPoints[innerIndex].x) * (double)(refPoints[index].x - refPoints[innerIndex].x) + (double)(refPoints[index].y - refPoints[innerIndex].y) * (double)(refPoints[index].y - refPoints[innerIndex].y));
            double dist2 = Math.Sqrt((double)(newRefPoints[index].X - newRefPoints[innerIndex].X) * (double)(newRefPoints[index].X - newRefPoints[innerIndex].X) + (double)(newRefPoints[index].Y - newRefPoints[innerIndex].Y) * (double)(newRefPoints[index].Y - newRefPoints[innerIndex].Y));
            scaleRatio += dist1 / dist2;
            ++count;
          }
        }
        scaleRatio /= count;
        for (int index = 0; index < refPoints.Length; index++)
        {
          // Scaling is about the pixel origin. What separates each reference from its scaled
          // projection is kept as a displacement length and direction.
          newRefPoints[index] = new System.Drawing.PointF((float)(newRefPoints[index].X * scaleRatio), (float)(newRefPoints[index].Y * scaleRatio));
          double dx = (refPoints[index].x - newRefPoints[index].X), dy = (refPoints[index].y - newRefPoints[index].Y);
          distances[index] = Math.Sqrt(dx * dx + dy * dy);
          angles[index] = Math.Atan2(dy, dx);
        }
      }

      // Centre rotation
      List<System.Drawing.PointF> centers = new List<System.Drawing.PointF>();
      for (int index1 = 0; index1 < refPoints.Length; index1++)
      {
        // Displacements under one pixel are skipped, having no usable direction.
        if (distances[index1] < 1)
        {
          continue;
        }
        for (int index2 = index1 + 1; index2 < refPoints.Length; index2++)
        {
          if (distances[index2] < 1)
          {
            continue;
          }
          // Folded into [0, π) so that opposite directions count as parallel. Pairs at least 0.2
          // rad from parallel intersect the perpendicular bisectors of their displacements. Each
          // bisector holds every centre that could rotate its point onto its projection.
          double deltaAngle = (angles[index1] - angles[index2]) % Math.PI;
          if (deltaAngle < 0)
          {
            deltaAngle += Math.PI;
          }
          if (deltaAngle > 0.2 && Math.PI - deltaAngle > 0.2)
          {
            centers.Add(LinesIntersection(VectorCenterTranspose(refPoints[index1].x, refPoints[index1].y, newRefPoints[index1].X, newRefPoints[index1].Y), VectorCenterTranspose(refPoints[index2].x, refPoints[index2].y, newRefPoints[index2].X, newRefPoints[index2].Y)));
          }
          else
          {
            // For nearly parallel displacements, intersects the line through the original pair
            // with the line through the moved pair instead. A pair only shifted gives parallel
            // lines, which meet nowhere, and no centre.
            System.Drawing.PointF center = LinesIntersection(new System.Drawing.PointF[] { new System.Drawing.PointF((float)refPoints[index1].x, (float)refPoints[index1].y), new System.Drawing.PointF((float)refPoints[index2].x, (float)refPoints[index2].y) }, new System.Drawing.PointF[] { newRefPoints[index1], newRefPoints[index2] });
            if (!float.IsNaN(center.X) && !float.IsInfinity(center.X) && !float.IsNaN(center.Y) && !float.IsInfinity(center.Y))
              centers.Add(center);
          }
        }
      }
      // With more than three candidates, those farther from their mean than the average distance
      // are dropped: distances 1, 1, 1 and 9 average 3, so only the 9 goes. Removal runs backwards
      // so distances2 stays aligned with the list.
      if (centers.Count > 3)
      {
        m_centerX = 0;
        m_centerY = 0;
        for (int i = 0; i < centers.Count; i++)
        {
          m_centerX += centers[i].X;
          m_centerY += centers[i].Y;
        }
        m_centerX /= centers.Count;
        m_centerY /= centers.Count;
        double[] distances2 = new double[centers.Count];
        double distSum = 0;
        for (int i = centers.Count - 1; i >= 0; i--)
        {
          distances2[i] = Math.Sqrt((centers[i].X - m_centerX) * (centers[i].X - m_centerX) + (centers[i].Y - m_centerY) * (centers[i].Y - m_centerY));
          distSum += distances2[i];
        }
        distSum /= centers.Count;
        for (int i = centers.Count - 1; i >= 0; i--)
        {
          if (distances2[i] > distSum)
          {
            centers.RemoveAt(i);
          }
        }
      }
      // No usable centre leaves the angle at zero.
      if (centers.Count == 0)
      {
        return;
      }
      if (centers.Count > 1)
      {
        m_centerX = 0;
        m_centerY = 0;
        for (int i = 0; i < centers.Count; i++)
        {
          m_centerX += centers[i].X;
          m_centerY += centers[i].Y;
        }
        m_centerX /= centers.Count;
        m_centerY /= centers.Count;
      }
      else
      {
        m_centerX = centers[0].X;
        m_centerY = centers[0].Y;
      }

      // The angle measures the turn from image pixel to projected pixel, the direction Pixel2Earth
      // applies. A 350° change comes out as −10°. Each change is weighted by the product of the
      // point's two distances from the centre, so points near the centre count little. If every
      // point sits on the centre, the weights sum to zero and the result is NaN.
      m_rotationAngle = 0;
      double totalWeight = 0;
      for (int index = 0; index < refPoints.Length; index++)
      {
        double dxRef = refPoints[index].x - m_centerX;
        double dyRef = refPoints[index].y - m_centerY;
        double dxTrans = newRefPoints[index].X - m_centerX;
        double dyTrans = newRefPoints[index].Y - m_centerY;

        double angleRef = Math.Atan2(dyRef, dxRef);
        double dAngle = Math.Atan2(dyTrans, dxTrans) - angleRef;
        // Limit angle to -PI..PI
        dAngle %= 2 * Math.PI;
        if (dAngle > Math.PI)
        {
          dAngle -= 2 * Math.PI;
        }
        if (dAngle < -Math.PI)
        {
          dAngle += 2 * Math.PI;
        }

        double weight = Math.Sqrt(dxRef * dxRef + dyRef * dyRef);
        double weight2 = Math.Sqrt(dxTrans * dxTrans + dyTrans * dyTrans);

        m_rotationAngle += dAngle * weight * weight2;
        totalWeight += weight * weight2;
      }
      m_rotationAngle /= totalWeight;
    }

    public double Angle
    {
      get { return m_rotationAngle; }
    }

    /// <summary>
    /// Returns two points on the perpendicular bisector of a→b: a, and a plus the segment turned
    /// 90°, both shifted by half the segment. For a=(0,0) and b=(2,0) this gives (1,0) and (1,2),
    /// the line x=1.
    /// </summary>
    private System.Drawing.PointF[] VectorCenterTranspose(double ax0, double ay0, double bx0, double by0)
    {
      System.Drawing.PointF[] transposedVector = new System.Drawing.PointF[2];
      
      transposedVector[0] = new System.Drawing.PointF((float)ax0, (float)ay0);
      transposedVector[1] = new System.Drawing.PointF((float)(ax0 - (by0 - ay0)), (float)(ay0 + (bx0 - ax0)));
      for (int i = 0; i < 2; i++)
      {
        transposedVector[i] = new System.Drawing.PointF((float)(transposedVector[i].X + (bx0 - ax0) / 2), (float)(transposedVector[i].Y + (by0 - ay0) / 2));
      }
      return transposedVector;
    }
    /// <summary>
    /// Solves for the parameter t along v1. Line x=1 through (1,0),(1,2) and line y=1 through
    /// (0,1),(2,1) give denom −4, t 0.5 and the point (1,1). Parallel lines give a zero denominator
    /// and a non-finite point.
    /// </summary>
    private System.Drawing.PointF LinesIntersection(System.Drawing.PointF[] v1, System.Drawing.PointF[] v2)
    {
      double a = v1[1].X - v1[0].X, b = v1[1].Y - v1[0].Y, c = v2[1].X - v2[0].X, d = v2[1].Y - v2[0].Y, t;

      double denom = a * d - c * b;
      t = (c * (v1[0].Y - v2[0].Y) - d * (v1[0].X - v2[0].X)) / denom;

      return new System.Drawing.PointF((float)(a * t + v1[0].X), (float)(b * t + v1[0].Y));
    }

    public bool IsInProjectionRange(double longitude, double latitude)
    {
      return m_projection.IsInProjectionRange(longitude, latitude);
    }

    public string[] UsedProjections
    {
      get
      {
        // Lists the wrapped projection's names, then this wrapper's.
        return (new List<string>(m_projection.UsedProjections) { this.GetType().Name }).ToArray();
      }
    }
  }
}
