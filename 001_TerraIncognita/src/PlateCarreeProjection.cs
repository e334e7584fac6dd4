/*
 * Maps pixels to degrees linearly on each axis, between the longitudes at the left and right image
 * edges and the latitudes at the top and bottom edges. SetImageSize resets those edges to the
 * whole world. SetReferences needs the width and height already set and replaces the edges by
 * extrapolating from the outermost reference points.
 */
namespace TerraIncognita
{
    #region PlateCarreeProjection

    public class PlateCarreeProjection : IMapProjection
    {
        int m_width, m_height;
        /// <summary>
        /// From is the top or left edge and To the bottom or right edge. The defaults have latitude
        /// falling from 90 at the top to -90 at the bottom.
        /// </summary>
        double m_cropLatitudeFrom, m_cropLatitudeTo;
        double m_cropLongitudeFrom, m_cropLongitudeTo;

        #region IMapProjection Members

        public void Pixel2Earth(double pixelX, double pixelY, 
            out double longitude, out double latitude)
        {
            longitude = pixelX / m_width * (m_cropLongitudeTo - m_cropLongitudeFrom) + m_cropLongitudeFrom;
            latitude = pixelY / m_height * (m_cropLatitudeTo - m_cropLatitudeFrom) + m_cropLatitudeFrom;
        }

        public void Earth2Pixel(double longitude, double latitude, 
            out double pixelX, out double pixelY)
        {
            // Inverse of Pixel2Earth. For example, with width 1000 and the whole-world default,
            // longitude 0 gives pixel x 500.
            pixelX = (longitude - m_cropLongitudeFrom) / (m_cropLongitudeTo - m_cropLongitudeFrom) * m_width;
            pixelY = (latitude - m_cropLatitudeFrom) / (m_cropLatitudeTo - m_cropLatitudeFrom) * m_height;
        }

        public void SetImageSize(int width, int height)
        {
            m_width = width;
            m_height = height;

            m_cropLatitudeFrom = 90.0;
            m_cropLatitudeTo = -90.0;

            m_cropLongitudeFrom = -180.0;
            m_cropLongitudeTo = 180.0;
        }

        /// <summary>
        /// With fewer than two points, returns false and keeps the current edges. Example: width
        /// 1000, with points at x 100 (longitude 10) and x 600 (longitude 20), gives 0.02 degrees
        /// per pixel, so the left edge is 8 and the right edge 28. Latitude is handled the same way
        /// with the topmost and bottommost points.
        /// </summary>
        public bool SetReferences(stReferencePoint[] refPoints)
        {
            if (refPoints == null || refPoints.Length < 2 )
                return false;
            
            int fromIndex = 0, toIndex = 1;

            // Check the far-west and far-east ref points
            for (int i = 0; i < refPoints.Length; i ++)
            {
                if (refPoints[i].x < refPoints[fromIndex].x)
                    fromIndex = i;

                if (refPoints[i].x > refPoints[toIndex].x)
                    toIndex = i;
            }

            int deltaPix = refPoints[toIndex].x - refPoints[fromIndex].x;
            double deltaPos = refPoints[toIndex].longitude - refPoints[fromIndex].longitude;

            m_cropLongitudeFrom = refPoints[fromIndex].longitude - deltaPos / deltaPix * (refPoints[fromIndex].x);
            m_cropLongitudeTo = refPoints[fromIndex].longitude + deltaPos / deltaPix * (m_width - refPoints[fromIndex].x);

            // Check the far-north and far-south ref points
            for (int i = 0; i < refPoints.Length; i++)
            {
                // The indices start from the longitude search's results, but every point is
                // compared again, so they still end at the smallest and largest y.
                if (refPoints[i].y < refPoints[fromIndex].y)
                    fromIndex = i;

                if (refPoints[i].y > refPoints[toIndex].y)
                    toIndex = i;
            }

            deltaPix = refPoints[toIndex].y - refPoints[fromIndex].y;
            deltaPos = refPoints[toIndex].latitude - refPoints[fromIndex].latitude;

            m_cropLatitudeFrom = refPoints[fromIndex].latitude - deltaPos / deltaPix * (refPoints[fromIndex].y);
            m_cropLatitudeTo = refPoints[fromIndex].latitude + deltaPos / deltaPix * (m_height - refPoints[fromIndex].y);

            return true;
        }

        public bool IsInProjectionRange(double longitude, double latitude)
        {
            if (longitude < m_cropLongitudeFrom || longitude > m_cropLongitudeTo)
                return false;

            // Latitude bounds are reversed because From is the top edge and normally the larger
            // value.
            if (latitude > m_cropLatitudeFrom || latitude < m_cropLatitudeTo)
                return false;

            return true;
        }

        public string[] UsedProjections
        {
            get
            {
                return new string[] { GetType().Name };
            }
        }
        #endregion
    }

    #endregion

}
