/*
 * Converts between pixel positions in a map image and earth positions through a projection chosen
 * from a map source plugin. SetMapParameters must set the image size before InitializeProjection
 * runs. InitializeProjection builds the projection from the plugin's projection name, parameters
 * and reference points, then may wrap it in a rotation stage and after that a stretch stage. The
 * pixel, range and resolution queries all pass through that one projection object. The nested
 * types add pixel points convertible to System.Drawing.Point and position text in several formats.
 */
using System;

namespace TerraIncognita
{
    class Mapping
    {
        #region Public Data Structures

        #region class stPixelPosition

        /// <summary>
        /// A class, not a struct, so copies of a reference share the same x and y.
        /// </summary>
        internal class stPixelPosition
        {
            public int x;
            public int y;

            public stPixelPosition()
            {
            }
            public stPixelPosition(int x, int y)
            {
                this.x = x;
                this.y = y;
            }

            public static implicit operator System.Drawing.Point(stPixelPosition value)
            {
                return new System.Drawing.Point(value.x, value.y);
            }
        }
        #endregion

        #region class stEarthPosition
        
        internal class stEarthPosition :EarthPosition
        {
            public stEarthPosition(EarthPosition from) :base (from)
            {
            }

            /// <summary>
            /// Formats the absolute value, and the caller appends the hemisphere letter. Type 2
            /// gives degrees, minutes and seconds, type 1 gives degrees and decimal minutes, and
            /// any other value gives six decimals.
            /// </summary>
            static String FormatNumber(double number, int type)
            {
                if (number < 0.0) number = -number;

                switch (type)
                {
                    case 2:
                        {
                            int D = (int)number;
                            double M = (number - D) * 60;
                            int m = (int)M;
                            // 12.5125 gives 12, M 30.75, m 30, S 45.0, so "12°30'45.0\"". Seconds
                            // that round up to 60.0 are carried into the minutes, and those into
                            // the degrees.
                            double S = (M - m) * 60;
                            if (Math.Round(S, 1) >= 60) { S = 0; m++; }
                            if (m == 60) { m = 0; D++; }

                            return string.Format("{0}{1}{2:00}'{3:00.0}\"",D,
                                char.ConvertFromUtf32(176),m,S);
                        }
                    case 1:
                        {
                            // Example: 12.5125 gives 12 and 30.75 minutes, written "12°30.750'".
                            double M = Math.Truncate(number);
                            double m = (number - M) * 60;
                            return string.Format("{0:f0}{1}{2:f3}'", M, char.ConvertFromUtf32(176), m);
                        }
                    default:
                        return number.ToString("f6");
                }
            }
            
            /// <summary>
            /// D and any unknown type give decimal degrees, while D.M.S and D.M select the formats
            /// of FormatNumber. UTM returns the hemisphere, easting and northing on the given map
            /// datum, rounded to whole numbers, or "NaN" when either coordinate is NaN.
            /// </summary>
            public string ToString(string type, string mapDatum)
            {
                int t = 0;

                string hemi;
                double dEasting, dNorthing;

                switch (type)
                {
                    case "D":
                        break;
                    case "UTM":
                        if (double.IsNaN(longitude) || double.IsNaN(latitude))
                            return (double.NaN).ToString();

                        UTM utm = new UTM(MapDatumUtils.GetMapDatum(mapDatum));
                        // The longitude is passed first.
                        utm.LatLon2UTM(longitude, latitude, out hemi, out dEasting, out dNorthing);
                        return string.Format("{0} {1:f0} {2:f0}", hemi, dEasting, dNorthing);
                    case "D.M.S":
                        t = 2;
                        break;
                    case "D.M":
                        t = 1;
                        break;
                }

                return string.Format("{0}{1} {2}{3}",
                    FormatNumber(latitude, t), latitude < 0 ? "S" : "N",
                    FormatNumber(longitude, t), longitude < 0 ? "W" : "E");
            }
        }
        #endregion

        #endregion

        #region Private Instance
        int m_pixelWidth, m_pixelHeight;
        IMapProjection m_projection;
        #endregion


        #region Public Instance
        /// <summary>
        /// Reads the image size stored by SetMapParameters, so that call must come first. Plugin
        /// parameters are set before the image size and reference points are applied.
        /// </summary>
        public bool InitializeProjection(IMapSourcePlugin plugin)
        {
            m_projection = null;

            stReferencePoint[] refPoints = plugin.ReferencePoints;

            // The name is matched in lower case. Plate carree names and unsupported names both
            // leave m_projection null and get the PlateCarreeProjection below; unsupported names
            // also show a message.
            switch (plugin.MapProjection.ToLower())
            {
                case "mercator":
                    m_projection = new MercatorProjection();
                    m_projection.SetImageSize(m_pixelWidth, m_pixelHeight);
                    m_projection.SetReferences(refPoints);
                    break;

                case "transverse mercator":
                    m_projection = new TransverseMercatorProjection();
                    if (plugin.ProjectionParameters != null)
                        ((TransverseMercatorProjection)m_projection).Parameters =
                            new TransverseMercatorProjection.stParameters(plugin.ProjectionParameters);
                    m_projection.SetImageSize(m_pixelWidth, m_pixelHeight);
                    m_projection.SetReferences(refPoints);
                    break;

                case "transverse mercator ellipsoid":
                    m_projection = new TransverseMercatorEllipsoidProjection(MapDatumUtils.GetMapDatum(plugin.MapDatum));
                    if (plugin.ProjectionParameters != null)
                        ((TransverseMercatorEllipsoidProjection)m_projection).Parameters =
                            new TransverseMercatorEllipsoidProjection.stParameters(plugin.ProjectionParameters);
                    m_projection.SetImageSize(m_pixelWidth, m_pixelHeight);
                    m_projection.SetReferences(refPoints);
                    break;

                case "universal transverse mercator": case "(utm) universal transverse mercator": case "utm":
                    m_projection = new UTMProjection(MapDatumUtils.GetMapDatum(plugin.MapDatum));
                    m_projection.SetImageSize(m_pixelWidth, m_pixelHeight);
                    m_projection.SetReferences(refPoints);
                    break;

                case "lambert conformal conic":
                    m_projection = new LambertConformalConicProjection();
                    if (plugin.ProjectionParameters != null)
                        ((LambertConformalConicProjection)m_projection).Parameters =
                            new LambertConformalConicProjection.stParameters(plugin.ProjectionParameters);

                    m_projection.SetImageSize(m_pixelWidth, m_pixelHeight);
                    m_projection.SetReferences(refPoints);
                    break;

                case "latitude/longitude":
                case "longlat":
                case "equidistant cylindrical":
                case "plate carree":

                    break;

                default:
                    FormMainUI.MessageBox("Map uses projection "+plugin.MapProjection+" which is not supported yet");
                    break;
            }

            // if not yet initialized, his is a plate carree
            if (m_projection == null)
            {
                m_projection = new PlateCarreeProjection();
                m_projection.SetImageSize(m_pixelWidth, m_pixelHeight);
                m_projection.SetReferences(refPoints);
            }

            #region Detect a rotation
            if (refPoints != null && refPoints.Length >= 2)
            {
                // A trial RotatedProjection wrapping the base projection measures the angle. Only
                // when the angle exceeds 0.01 in magnitude does it replace the projection, after
                // which the references and angle are set again on it.
                RotatedProjection rotated = new RotatedProjection(m_projection);
                rotated.SetImageSize(m_pixelWidth, m_pixelHeight);
                rotated.CaclulateRotationAngle(refPoints);
         
                if (Math.Abs(rotated.Angle) > 0.01)
                {
                    m_projection = rotated;
                    rotated.SetReferences(refPoints);
                    rotated.CaclulateRotationAngle(refPoints);
                    rotated.SetReferences(refPoints);
                }
            }
            #endregion

            #region Detect a non-linear ratio between X and Y
            if (refPoints != null && refPoints.Length >= 2)
            {
                // The stretch stage wraps whatever projection is current, rotated or not, and is
                // kept only if its X/Y ratio differs from 1 by more than 0.002.
                StretchProjection stretch = new StretchProjection(m_projection);
                stretch.SetReferences(refPoints);

                if (Math.Abs(stretch.Ratio - 1) > 0.002)
                    m_projection = stretch;
            }
            #endregion

            // Returns true even when the plugin's projection is unsupported.
            return true;
             
        }

        public void SetMapParameters(int pixelWidth, int pixelHeight)
        {
            m_pixelWidth = pixelWidth;
            m_pixelHeight = pixelHeight;
        }

        public EarthPosition Pixel2Earth(stPixelPosition posIn)
        {
            return Pixel2Earth(posIn.x, posIn.y);
        }

        /// <summary>
        /// Returns null while no projection exists. The projection takes longitude before latitude.
        /// </summary>
        public EarthPosition Pixel2Earth(int x, int y)
        {
            EarthPosition position = new EarthPosition();
            if (m_projection == null)
                return null;

            m_projection.Pixel2Earth(x, y, 
                out position.longitude, out position.latitude);
            return position;
        }

        public stPixelPosition Earth2Pixel(EarthPosition posIn)
        {
            return Earth2Pixel(posIn.longitude, posIn.latitude);
        }

        public stPixelPosition Earth2Pixel(double longitude, double latitude)
        {
            stPixelPosition position = new stPixelPosition();
            double x, y; 
            m_projection.Earth2Pixel(longitude, latitude, out x, out y);
            // Math.Round rounds halves to even by default, so 2.5 becomes 2 and 3.5 becomes 4.
            position.x = (int) Math.Round(x);
            position.y = (int) Math.Round(y);
            return position;
        }

        public bool IsInMapRange(EarthPosition pos)
        {
            return m_projection.IsInProjectionRange(pos.longitude, pos.latitude);
        }

        /// <summary>
        /// Steps one pixel right and one pixel down from the position's pixel and measures the
        /// distance to that point. Dividing this diagonal by the square root of 2 gives one pixel
        /// side, so 141.42 gives 100, treating a pixel as covering equal distance in x and y.
        /// </summary>
        public double GetPixelResolution(EarthPosition posIn)
        {
            double x, y, longitude, latitude;
            Ellipsoid dist = new Ellipsoid();

            m_projection.Earth2Pixel(posIn.longitude, posIn.latitude, out x, out y);
            m_projection.Pixel2Earth(x + 1, y + 1, out longitude, out latitude);

            dist.position = posIn;
            dist.longitude2 = longitude;
            dist.latitude2 = latitude;

            double distance = dist.GetDistance()/1.414213562373;

            return distance;
        }

        public string[] UsedProjections
        {
            get
            {
                // Names the projection classes in use, as reported by the possibly wrapped
                // projection.
                return m_projection.UsedProjections;
            }
        }
        #endregion
    }
}
