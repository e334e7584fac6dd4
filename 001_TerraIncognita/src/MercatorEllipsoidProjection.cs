/*
 * Swaps the base class's spherical forward Mercator formula for one corrected by the ellipsoid's
 * eccentricity. Earth2Pixel and the crop northings computed in the base class reach it through the
 * virtual Transform.
 */
using System;

namespace TerraIncognita
{
  // Mercator on non-sphere
  public class MercatorEllipsoidProjection : MercatorProjection
  {
    protected MapDatumUtils.stMapDatum m_ellipsoid;

    public MercatorEllipsoidProjection(MapDatumUtils.stMapDatum ellipsoid)
    {
      m_ellipsoid = ellipsoid;
    }

    public override void Transform(double longitude, double latitude, out double easting, out double northing)
    {
      double sinPhi = Math.Sin(latitude);
      double eccent = Math.Sqrt(m_ellipsoid.earthEccentricitySquared);
      // With zero eccentricity this factor is 1, and the result equals the base formula.
      double ts = Math.Pow((1.0 - eccent * sinPhi) / (1.0 + eccent * sinPhi), eccent / 2);
      northing = Math.Log(Math.Tan(Math.PI / 4 + latitude / 2) * ts);
      easting = longitude;
    }
  }
}
