/*
 * Converts between image pixels and longitude/latitude in degrees for a Mercator map. Pixel x is
 * linear in longitude and pixel y is linear in Mercator northing. The crop fields hold the
 * longitudes and latitudes of the image edges. The latitude edges are also kept as northings in
 * degree scale, so both directions become linear interpolations. SetImageSize stores the size and
 * sets a full-world crop. It must run before SetReferences, which reads the size while fitting the
 * crop to reference points.
 */
using System;

namespace TerraIncognita
{
  // Mercator on sphere
  public class MercatorProjection : IMapProjection
  {
    private int m_width;
    private int m_height;
    private double m_cropLatitudeFrom, m_cropLatitudeTo, m_cropLongitudeFrom, m_cropLongitudeTo;
    private double m_cropLatitude2From, m_cropLatitude2To;

    public MercatorProjection()
    {
    }

    // IMapProjection
    public void Pixel2Earth(double pixelX, double pixelY, out double longitude, out double latitude)
    {
      // Linear in longitude: with width 360 and the default crop, pixel x 90 gives −90°.
      double easting = pixelX / m_width * (m_cropLongitudeTo - m_cropLongitudeFrom) + m_cropLongitudeFrom;
      // Interpolated in northing between the top and bottom edges and only then turned back into
      // latitude, so pixel rows are evenly spaced in northing, not in degrees.
      double northing = pixelY / m_height * (m_cropLatitude2To - m_cropLatitude2From) + m_cropLatitude2From;
      longitude = easting;
      latitude = TransformInverse(northing);
    }

    public void Earth2Pixel(double longitude, double latitude, out double pixelX, out double pixelY)
    {
      double easting = longitude - m_cropLongitudeFrom;
      double northing = Transform(latitude);

      pixelX = easting / (m_cropLongitudeTo - m_cropLongitudeFrom) * m_width;
      pixelY = (northing - m_cropLatitude2From) / (m_cropLatitude2To - m_cropLatitude2From) * m_height;
    }

    /// <summary>
    /// Degree wrapper around the virtual radian Transform; the northing comes back in degree scale,
    /// so latitude 0 gives 0.
    /// </summary>
    protected virtual double Transform(double latitude)
    {
      double easting, northing;

      Transform(0, latitude / 180 * Math.PI, out easting, out northing);

      return northing / Math.PI * 180;
    }

    protected virtual double TransformInverse(double latitude)
    {
      double easting, northing;

      TransformInverse(0, latitude / 180 * Math.PI, out easting, out northing);

      return northing / Math.PI * 180;
    }

    public virtual void Transform(double longitude, double latitude, out double easting, out double northing)
    {
      double sinPhi = Math.Sin(latitude);
      // Northing is atanh(sin φ), which becomes infinite at ±90°.
      northing = Math.Log((1.0 + sinPhi) / (1.0 - sinPhi)) / 2;
      easting = longitude;
    }

    public virtual void TransformInverse(double easting, double northing, out double longitude, out double latitude)
    {
      latitude = Math.Atan(Math.Sinh(northing));
      longitude = easting;
    }

    public void SetImageSize(int width, int height)
    {
      m_width = width;
      m_height = height;

      // From is the top (northern, positive) edge and To the bottom, because pixel y grows
      // downward.
      m_cropLatitudeFrom = +85.0511287798066;
      m_cropLatitudeTo = -85.0511287798066;
      m_cropLongitudeFrom = -180;
      m_cropLongitudeTo = 180;
      m_cropLatitude2From = Transform(m_cropLatitudeFrom);
      m_cropLatitude2To = Transform(m_cropLatitudeTo);
    }

    public bool SetReferences(stReferencePoint[] refPoints)
    {
      if (refPoints == null || refPoints.Length < 2)
      {
        return false;
      }

      int min = 0, max = 1;
      for (int i = 0; i < refPoints.Length; i++)
      {
        if (refPoints[i].x < refPoints[min].x)
        {
          min = i;
        }
        if (refPoints[i].x > refPoints[max].x)
        {
          max = i;
        }
      }
      // The leftmost and rightmost points give degrees per pixel, extrapolated to both image
      // edges. Lon 10 at x 100 and lon 30 at x 300 in a 400-wide image give 0.1°/px and a crop
      // from 0° to 40°. Points sharing one x make the division non-finite.
      int pixWidth = refPoints[max].x - refPoints[min].x;
      double longitudeWidth = refPoints[max].longitude - refPoints[min].longitude;

      m_cropLongitudeFrom = refPoints[min].longitude - longitudeWidth / pixWidth * refPoints[min].x;
      m_cropLongitudeTo = refPoints[min].longitude + longitudeWidth / pixWidth * (m_width - refPoints[min].x);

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
      pixWidth = refPoints[max].y - refPoints[min].y;
      longitudeWidth = refPoints[max].latitude - refPoints[min].latitude;

      // Latitude edges are extrapolated linearly in degrees from the topmost and bottommost
      // points, and only then converted to northings.
      m_cropLatitudeFrom = refPoints[min].latitude - longitudeWidth / pixWidth * refPoints[min].y;
      m_cropLatitudeTo = refPoints[min].latitude + longitudeWidth / pixWidth * (m_height - refPoints[min].y);
      m_cropLatitude2From = Transform(m_cropLatitudeFrom);
      m_cropLatitude2To = Transform(m_cropLatitudeTo);

      return true;
    }

    public bool IsInProjectionRange(double longitude, double latitude)
    {
      if (longitude < m_cropLongitudeFrom || longitude > m_cropLongitudeTo)
      {
        return false;
      }
      // The latitude test is reversed because From is the northern bound.
      if (latitude > m_cropLatitudeFrom || latitude < m_cropLatitudeTo)
      {
        return false;
      }
      return true;
    }

    public string[] UsedProjections
    {
      get
      {
        // Uses the runtime type, so a subclass reports its own name.
        return new string[] { this.GetType().Name };
      }
    }
  }
}
