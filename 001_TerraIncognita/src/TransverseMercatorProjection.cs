/*
 * Spherical transverse Mercator between image pixels and longitude/latitude. Earth2Pixel turns the
 * longitude difference from the central meridian and the latitude into x = atanh(cos φ sin λ) and
 * y = atan(tan φ / cos λ). It scales both, in degree units, by m_scale with y negated, then
 * subtracts the pixel offset; Pixel2Earth inverts this. SetReferences picks the central meridian,
 * from Parameters if set, and fits scale and offset to reference points. It relies on SetImageSize
 * having set the width.
 */
using System;

namespace TerraIncognita
{
  // Transverse on sphere
  public class TransverseMercatorProjection : IMapProjection
  {
    /// <summary>
    /// Read from ';'-separated key=value text; CentralMeridian is the only key recognised.
    /// </summary>
    public class stParameters
    {
      public double CentralMeridian;

      public stParameters()
      {
      }

      public stParameters(string fromString)
      {
        foreach (string pair in fromString.Split(';'))
        {
          string[] keyVal = pair.Split('=');
          switch (keyVal[0])
          {
            case "CentralMeridian": CentralMeridian = Double.Parse(keyVal[1], System.Globalization.CultureInfo.InvariantCulture); break;
          }
        }
      }

      public new string ToString()
      {
        return "CentralMeridian=" + CentralMeridian.ToString(System.Globalization.CultureInfo.InvariantCulture);
      }
    }

    private int m_width;
    private int m_height;
    protected double m_pixX0;
    protected double m_pixY0;
    protected double m_scale;
    protected double m_Longitude0;

    private stParameters m_parameters;

    public TransverseMercatorProjection()
    {
    }

    // IMapProjection
    public void Pixel2Earth(double pixelX, double pixelY, out double longitude, out double latitude)
    {
      // Undoes offset and scale and converts to radians before the inverse formulas.
      double x = (pixelX + m_pixX0) / m_scale / 180 * Math.PI;
      double y = (pixelY + m_pixY0) / -m_scale / 180 * Math.PI;

      latitude = Math.Asin(Math.Sin(y) / Math.Cosh(x));
      // Atan keeps the longitude difference strictly within ±90° of the central meridian.
      longitude = Math.Atan(Math.Sinh(x) / Math.Cos(y));

      latitude = latitude / Math.PI * 180;
      longitude = longitude / Math.PI * 180 + m_Longitude0;
    }

    public void Earth2Pixel(double longitude, double latitude, out double pixelX, out double pixelY)
    {
      latitude = latitude / 180 * Math.PI;
      longitude = (longitude - m_Longitude0) / 180 * Math.PI;

      double mX = Math.Cos(latitude) * Math.Sin(longitude);
      // atanh of mX, which is infinite where mX is ±1: on the equator, 90° from the central
      // meridian.
      double x = Math.Log((1 + mX) / (1 - mX)) / 2;
      double y = Math.Atan(Math.Tan(latitude) / Math.Cos(longitude));

      pixelX = x / Math.PI * 180 * m_scale - m_pixX0;
      pixelY = y / Math.PI * 180 * (-m_scale) - m_pixY0;
    }

    public void SetImageSize(int width, int height)
    {
      m_width = width;
      m_height = height;
      m_scale = 1;
      m_pixX0 = 0;
      m_pixY0 = 0;
    }

    public bool SetReferences(stReferencePoint[] refPoints)
    {
      if (refPoints == null || refPoints.Length < 2)
      {
        return false;
      }

      // Determine central meridian (longitude of grid origin) using references
      int min = 0, max = 0;
      for (int i = 0; i < refPoints.Length; i++)
      {
        if (refPoints[i].longitude < refPoints[min].longitude)
        {
          min = i;
        }
        if (refPoints[i].longitude > refPoints[max].longitude)
        {
          max = i;
        }
      }

      if (m_parameters != null)
      {
        m_Longitude0 = m_parameters.CentralMeridian;
      }
      else
      {
        // Degrees per pixel come from the references with least and greatest longitude,
        // extrapolated to x=0 and x=width; the midpoint becomes the central meridian. References
        // sharing an x make it non-finite.
        double longFrom = refPoints[min].longitude - (refPoints[max].longitude - refPoints[min].longitude) / (refPoints[max].x - refPoints[min].x) * refPoints[min].x;
        double longTo = longFrom + (refPoints[max].longitude - refPoints[min].longitude) / (refPoints[max].x - refPoints[min].x) * m_width;

        m_Longitude0 = (longTo + longFrom) / 2.0;
      }

      // scale and shift
      m_scale = 1000000;
      // The starting scale cancels in the ratio below, since projected pixels scale linearly with
      // m_scale while the offset is zero.
      m_pixX0 = 0;
      m_pixY0 = 0;

      System.Drawing.PointF[] newRefPoints = new System.Drawing.PointF[refPoints.Length];
      for (int i = 0; i < refPoints.Length; i++)
      {
        double px, py;
        Earth2Pixel(refPoints[i].longitude, refPoints[i].latitude, out px, out py);
        newRefPoints[i] = new System.Drawing.PointF((float)px, (float)py);
      }

      min = 0;
      max = 0;
      for (int i = 0; i < refPoints.Length; i++)
      {
        if (refPoints[i].y < refPoints[min].y)
        {
          min = i;
        }
        if (refPoints[i].y > refPoints[max].y)
        {
          max = i;
        }
      }
      // Scale comes from vertical spacing only: image rows between the topmost and bottommost
      // references, divided by their projected rows. If all references share a row, the numerator
      // is zero and the scale comes out zero or NaN.
      m_scale = m_scale * (refPoints[max].y - refPoints[min].y) / (newRefPoints[max].Y - newRefPoints[min].Y);

      for (int i = 0; i < refPoints.Length; i++)
      {
        double px, py;
        Earth2Pixel(refPoints[i].longitude, refPoints[i].latitude, out px, out py);
        newRefPoints[i] = new System.Drawing.PointF((float)px, (float)py);
      }

      // The offset is the mean gap between projected and image pixels. It is summed after all
      // projections, so Earth2Pixel never sees partial sums.
      for (int i = 0; i < refPoints.Length; i++)
      {
        m_pixX0 += (newRefPoints[i].X - refPoints[i].x);
        m_pixY0 += (newRefPoints[i].Y - refPoints[i].y);
      }
      m_pixX0 /= refPoints.Length;
      m_pixY0 /= refPoints.Length;

      return true;
    }

    /// <summary>
    /// Takes effect at the next SetReferences.
    /// </summary>
    public stParameters Parameters
    {
      set { m_parameters = value; }
    }

    public bool IsInProjectionRange(double longitude, double latitude)
    {
      return true;
    }

    public string[] UsedProjections
    {
      get
      {
        return new string[] { this.GetType().Name };
      }
    }
  }
}
