/*
 * Converts between image pixels and longitude/latitude on an ellipsoid using transverse Mercator
 * series. PhiOmg2XY turns a longitude difference from the central meridian and a latitude, both in
 * radians, into ground x and y. XY2PhiOmg goes back through a footpoint latitude. Earth2Pixel
 * multiplies by m_scale, negates y so north is up, and subtracts the pixel offset; Pixel2Earth
 * undoes each step. SetImageSize resets scale and offset, and SetReferences then picks the central
 * meridian and fits scale and offset to reference points.
 */
using System;

namespace TerraIncognita
{
  // Transverse on non-sphere
  class TransverseMercatorEllipsoidProjection : IMapProjection
  {
    /// <summary>
    /// Parses ';'-separated key=value pairs with invariant-culture numbers, such as
    /// "CentralMeridian=15". Unknown keys are ignored, and CentralMeridian with no '=' makes
    /// keyVal[1] throw. ToString is declared with new, so it only runs through a stParameters-typed
    /// reference.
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

    protected MapDatumUtils.stMapDatum m_ellipsoid;

    private int m_width;
    private int m_height;
    protected double m_pixX0;
    protected double m_pixY0;
    protected double m_scale;
    protected double m_Longitude0;

    private stParameters m_parameters;

    public TransverseMercatorEllipsoidProjection(MapDatumUtils.stMapDatum ellipsoid)
    {
      m_ellipsoid = ellipsoid;
    }

    public void SetImageSize(int width, int height)
    {
      m_width = width;
      m_height = height;
      m_scale = 1;
      m_pixX0 = 0;
      m_pixY0 = 0;
    }

    protected void PhiOmg2XY(double omega, double phi, out double x, out double y)
    {
      // e here is the datum's squared eccentricity, so e2 and e3 are its square and cube. b is the
      // second eccentricity squared, and N is the prime-vertical radius of curvature.
      double e = m_ellipsoid.earthEccentricitySquared;
      double e2 = e * e;
      double e3 = e2 * e;
      double b = e / (1 - e);
      double sinPhi = Math.Sin(phi);
      double cosPhi = Math.Cos(phi);
      double tanPhi = Math.Tan(phi);
      double s2p = sinPhi * sinPhi;
      double c2p = cosPhi * cosPhi;
      double t2p = tanPhi * tanPhi;
      double N = m_ellipsoid.earthSemiMajorAxis / Math.Sqrt(1 - e * s2p);

      double phiTerm1 = (1 - e / 4.0 - 3.0 * e2 / 64.0 - 5.0 * e3 / 256.0) * phi;
      double phiTerm2 = (3.0 * e / 8.0 + 3.0 * e2 / 32.0 + 45.0 * e3 / 1024.0) * Math.Sin(2 * phi);
      double phiTerm3 = (15.0 * e2 / 256.0 + 45.0 * e3 / 1024.0) * Math.Sin(4 * phi);
      double phiTerm4 = (35.0 * e3 / 3072.0) * Math.Sin(6 * phi);
      // Meridian arc length from the equator to phi, as a series in e.
      double phi1 = m_ellipsoid.earthSemiMajorAxis * (phiTerm1 - phiTerm2 + phiTerm3 - phiTerm4);

      double omgTerm1 = N * sinPhi * cosPhi / 2.0;
      double omgTerm2 = N * sinPhi * c2p * cosPhi / 24.0 * (5.0 - t2p + 9.0 * b * c2p + 4.0 * b * b * c2p * c2p);
      double cteTerm1 = N * cosPhi;
      double cteTerm2 = N * c2p * cosPhi / 6.0 * (1.0 - t2p + b * c2p);

      double omg2 = omega * omega;
      // The series stop at omega⁴ for y and omega³ for x, so accuracy falls with distance from the
      // central meridian.
      y = phi1 + omgTerm1 * omg2 + omgTerm2 * omg2 * omg2;
      x = cteTerm1 * omega + cteTerm2 * omg2 * omega;
    }

    protected void XY2PhiOmg(double x, double y, out double omega, out double phi)
    {
      double e = m_ellipsoid.earthEccentricitySquared;

      double A0 = 1 - e / 4.0 - 3.0 * e * e / 64.0 - 5.0 * e * e * e / 256.0;
      // First footpoint latitude from y alone, refined into Bf0b with a series in (a−b)/(a+b).
      double Bf0 = y / (m_ellipsoid.earthSemiMajorAxis * A0);
      double flattening = (m_ellipsoid.earthSemiMajorAxis - m_ellipsoid.earthSemiMinorAxis) / (m_ellipsoid.earthSemiMajorAxis + m_ellipsoid.earthSemiMinorAxis);
      double flat2 = flattening * flattening;

      double BfCoef1 = 3.0 * flattening / 2.0 - 27.0 * flat2 * flattening / 32.0;
      double BfCoef1b = 21.0 * flat2 / 16.0 - 55.0 * flat2 * flat2 / 32.0;
      double BfCoef2 = 151.0 * flat2 * flattening / 96.0;
      double BfCoef3 = 1097.0 * flat2 * flat2 / 512.0;
      double Bf0b = Bf0 + BfCoef1 * Math.Sin(2 * Bf0) + BfCoef1b * Math.Sin(4 * Bf0) + BfCoef2 * Math.Sin(6 * Bf0) + BfCoef3 * Math.Sin(8 * Bf0);

      double cosBf0b = Math.Cos(Bf0b);
      double sinBf0b = Math.Sin(Bf0b);
      double tanBf0b = Math.Tan(Bf0b);
      double sin2Bf0b = sinBf0b * sinBf0b;
      double cos2Bf0b = cosBf0b * cosBf0b;
      double tan2Bf0b = tanBf0b * tanBf0b;
      double slat2 = e / (1 - e);
      double n2 = slat2 * cos2Bf0b;

      // rho and nu are the meridian and prime-vertical radii at the footpoint; phi and omega then
      // come from series in x/nu.
      double rho = m_ellipsoid.earthSemiMajorAxis * (1 - e) / Math.Pow((1 - e * sin2Bf0b), 1.5);
      double nu = m_ellipsoid.earthSemiMajorAxis / Math.Sqrt(1 - e * sin2Bf0b);

      double xa = x / nu;
      double xa2 = xa * xa;
      double xa4 = xa2 * xa2;

      double tanTerm = nu * tanBf0b / rho;

      double phiTerm1 = xa2 / 2.0 * 1;
      double phiTerm2 = (5.0 + 3.0 * tan2Bf0b + 10.0 * n2 - 4.0 * n2 * n2 - 9.0 * slat2) * xa4 / 24.0;
      double phiTerm3 = (61.0 + 90.0 * tan2Bf0b + 298.0 * n2 + 45.0 * tan2Bf0b * tan2Bf0b - 3.0 * n2 * n2 - 252.0 * slat2) * xa4 * xa2 / 720.0;
      phi = Bf0b - tanTerm * (phiTerm1 - phiTerm2 + phiTerm3);

      double omgTerm1 = xa;
      double omgTerm2 = (1.0 + 2.0 * tan2Bf0b + n2) * xa2 * xa / 6.0;
      double omgTerm3 = (5.0 - 2.0 * n2 + 28.0 * tan2Bf0b - 3.0 * n2 * n2 + 8.0 * slat2 + 24.0 * tan2Bf0b * tan2Bf0b) * xa4 * xa / 120.0;
      omega = (omgTerm1 - omgTerm2 + omgTerm3) / cosBf0b;
    }

    public virtual void Pixel2Earth(double pixelX, double pixelY, out double longitude, out double latitude)
    {
      double x = (pixelX + m_pixX0) / m_scale;
      // y is negated to match Earth2Pixel, where pixel rows grow southward.
      double y = (pixelY + m_pixY0) / -m_scale;

      double omg, phi;
      XY2PhiOmg(x, y, out omg, out phi);
      latitude = phi / Math.PI * 180;
      longitude = omg / Math.PI * 180 + m_Longitude0;
    }

    public virtual void Earth2Pixel(double longitude, double latitude, out double pixelX, out double pixelY)
    {
      double lat = latitude / 180 * Math.PI;
      double lon = (longitude - m_Longitude0) / 180 * Math.PI;

      double x, y;
      PhiOmg2XY(lon, lat, out x, out y);

      pixelX = x * m_scale - m_pixX0;
      pixelY = -y * m_scale - m_pixY0;
    }

    public virtual bool SetReferences(stReferencePoint[] refPoints)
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

      // A central meridian set through Parameters takes precedence. Otherwise, the references with
      // least and greatest longitude give degrees per pixel, extrapolated to x=0 and x=width, and
      // the midpoint is used. Lon 10 at x 100 and lon 20 at x 300 in a 400-wide image give 5° to
      // 25° and a meridian of 15°. References sharing an x make it non-finite.
      if (m_parameters != null)
      {
        m_Longitude0 = m_parameters.CentralMeridian;
      }
      else
      {
        double longFrom = refPoints[min].longitude - (refPoints[max].longitude - refPoints[min].longitude) / (refPoints[max].x - refPoints[min].x) * refPoints[min].x;
        double longTo = longFrom + (refPoints[max].longitude - refPoints[min].longitude) / (refPoints[max].x - refPoints[min].x) * m_width;

        m_Longitude0 = (longTo + longFrom) / 2.0;
      }

      // scale and shift
      m_scale = 1;
      // With scale 1 and no offset, the next projection yields plain ground coordinates with y
      // negated.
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
      // Scale is image distance over ground distance between the topmost and bottommost
      // references: 500 px against 250000 ground units gives 0.002. Coinciding projections give an
      // infinite scale.
      m_scale = m_scale * TerraIncognita.Geometrics.Math.PointDistance(refPoints[max].x, refPoints[max].y, refPoints[min].x, refPoints[min].y) / TerraIncognita.Geometrics.Math.PointDistance(newRefPoints[max].X, newRefPoints[max].Y, newRefPoints[min].X, newRefPoints[min].Y);

      for (int i = 0; i < refPoints.Length; i++)
      {
        double px, py;
        Earth2Pixel(refPoints[i].longitude, refPoints[i].latitude, out px, out py);
        newRefPoints[i] = new System.Drawing.PointF((float)px, (float)py);
      }

      // The offset is the mean gap between projected and image pixels. It is summed only after all
      // projections, since Earth2Pixel subtracts m_pixX0 and m_pixY0 and would otherwise see
      // partial sums.
      for (int i = 0; i < refPoints.Length; i++)
      {
        m_pixX0 += (newRefPoints[i].X - refPoints[i].x);
        m_pixY0 += (newRefPoints[i].Y - refPoints[i].y);
      }
      m_pixX0 /= refPoints.Length;
      m_pixY0 /= refPoints.Length;

      return true;
    }

    public bool IsInProjectionRange(double longitude, double latitude)
    {
      return true;
    }

    /// <summary>
    /// Takes effect at the next SetReferences.
    /// </summary>
    public stParameters Parameters
    {
      set { m_parameters = value; }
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
