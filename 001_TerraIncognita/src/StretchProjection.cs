/*
 * Wraps another projection and stretches and shifts only the horizontal pixel axis. Earth2Pixel
 * maps the wrapped x to x·m_ratio + m_offset, Pixel2Earth undoes that, and y passes through.
 * SetReferences fits ratio and offset from where the wrapped projection, in its current state,
 * places each reference. SetImageSize goes straight to the wrapped projection.
 */
using System;
using System.Collections.Generic;

namespace TerraIncognita
{
  class StretchProjection : IMapProjection
  {
    IMapProjection m_projection;
    double m_ratio, m_offset;

    public StretchProjection(IMapProjection baseProjection)
    {
      m_projection = baseProjection;
      m_ratio = 1;
      m_offset = 0;
    }

    public void Pixel2Earth(double pixelX, double pixelY, out double longitude, out double latitude)
    {
      pixelX -= m_offset;
      pixelX /= m_ratio;
      m_projection.Pixel2Earth(pixelX, pixelY, out longitude, out latitude);
    }

    public void Earth2Pixel(double longitude, double latitude, out double pixelX, out double pixelY)
    {
      m_projection.Earth2Pixel(longitude, latitude, out pixelX, out pixelY);
      pixelX = pixelX * m_ratio;
      pixelX = pixelX + m_offset;
    }

    public bool SetReferences(stReferencePoint[] refPoints)
    {
      double[] pixelsX = new double[refPoints.Length], pixelsY = new double[refPoints.Length];

      for (int index = 0; index < refPoints.Length; index++)
      {
        m_projection.Earth2Pixel(refPoints[index].longitude, refPoints[index].latitude, out pixelsX[index], out pixelsY[index]);
      }

      // n² slots hold the n(n−1)/2 pairs with room to spare; the arrays are trimmed after the
      // loop.
      int pairCount = refPoints.Length * refPoints.Length;
      {
        double[] ratiosX = new double[pairCount];
        double[] ratiosY = new double[pairCount];
        pairCount = 0;
        for (int index = 0; index < refPoints.Length; index++)
        {
          for (int innerIndex = index + 1; innerIndex < refPoints.Length; innerIndex++)
          {
            // Wrapped x change per image x change; two references sharing an x give an infinite or
            // NaN ratio.
            ratiosX[pairCount] = (pixelsX[index] - pixelsX[innerIndex]) / ((double)refPoints[index].x - refPoints[innerIndex].x);
            ratiosY[pairCount] = (pixelsY[index] - pixelsY[innerIndex]) / ((double)refPoints[index].y - refPoints[innerIndex].y);
            ++pairCount;
          }
        }
        Array.Resize(ref ratiosX, pairCount);
        Array.Resize(ref ratiosY, pairCount);

        Array.Sort(ratiosX);
        Array.Sort(ratiosY);
        // The middle of the sorted ratios resists outliers: 0.4, 0.5 and 0.6 give 0.5 and an
        // m_ratio of 2. A single reference leaves no pairs, and this index throws.
        m_ratio = 1 / ratiosX[ratiosX.Length / 2];
      }

      // Offset
      double offsetX = 0;
      // The offset is the mean gap between each reference x and its stretched projection.
      for (int index = 0; index < refPoints.Length; index++)
      {
        offsetX += refPoints[index].x - pixelsX[index] * m_ratio;
      }
      offsetX /= refPoints.Length;
      m_offset = offsetX;
      return true;
    }

    public void SetImageSize(int width, int height)
    {
      m_projection.SetImageSize(width, height);
    }

    public bool IsInProjectionRange(double longitude, double latitude)
    {
      return m_projection.IsInProjectionRange(longitude, latitude);
    }

    public double Ratio
    {
      get { return m_ratio; }
    }

    public string[] UsedProjections
    {
      get
      {
        return (new List<string>(m_projection.UsedProjections) { this.GetType().Name }).ToArray();
      }
    }
  }
}
