/*
 * Keeps tables of reference ellipsoids and map datums and converts positions between WGS 84 and a
 * chosen datum; each datum is an ellipsoid plus a shift of the earth-centred axes. The static
 * tables start from built-in values and are replaced by entries from ellipsoid.csv and
 * map_datum.csv beside the entry assembly when those files can be read. An instance holds one
 * datum. ToMapDatum and FromMapDatum turn a latitude and longitude into earth-centred X, Y, Z on
 * one ellipsoid, apply the datum's shift, and read the point back as latitude and longitude on the
 * other.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace TerraIncognita
{
    public class MapDatumUtils
    {     
        #region Data Structures

        /// <summary>
        /// One record type serves both ellipsoid and datum entries; ellipsoid entries carry empty
        /// datum and region names and zero shifts.
        /// </summary>
        public struct stMapDatum
        {
            public string datumName;
            public string regionOfUse;

            public string referenceEllipsoidName;
            public double earthSemiMajorAxis;
            public double earthSemiMinorAxis;

            public double earthInverseFlattening;
            public double earthEccentricitySquared;

            public double dX;
            public double dY;
            public double dZ;

            /// <summary>
            /// The third argument is divided into 1, and the result is stored in
            /// earthInverseFlattening and used as the flattening. For 298.257223563 this gives
            /// about 0.0033528, a semi-minor axis of about 6356752.3 and an eccentricity squared of
            /// about 0.0066944.
            /// </summary>
            public stMapDatum(string ellipsoidName, double MajorAxisRadius, double Flattening)
            {
                datumName = string.Empty;
                regionOfUse = string.Empty;

                referenceEllipsoidName = ellipsoidName;         // e.g. WGS 1984
                earthSemiMajorAxis = MajorAxisRadius;          // a axis

                earthInverseFlattening = 1.0 / Flattening;          // 1/f

                earthSemiMinorAxis = MajorAxisRadius * (1.0 - earthInverseFlattening);
                earthEccentricitySquared = 1.0 - (earthSemiMinorAxis * earthSemiMinorAxis) / (MajorAxisRadius * MajorAxisRadius);
                dX = 0.0;
                dY = 0.0;
                dZ = 0.0;
            }

            /// <summary>
            /// Copies the axis values from the named ellipsoid, with WGS 84 used when the name is
            /// unknown, then sets the datum name, region and dX, dY, dZ shifts.
            /// </summary>
            public stMapDatum(string datumName, string region,
                string ellipsoidName, double dX, double dY, double dZ)
            {
                this = GetEllipsoid(ellipsoidName);
                this.datumName = datumName;
                regionOfUse = region;
                this.dX = dX;
                this.dY = dY;
                this.dZ = dZ;
            }
        }


        /// <summary>
        /// The built-in WGS 84, which GetEllipsoid falls back to when a table lacks it.
        /// </summary>
        private static readonly stMapDatum s_wgs84 = new stMapDatum("WGS 84", 6378137.0, 298.257223563);

        /// <summary>
        /// Static initializers run in the order written. So s_wgs84 is set before this table, and
        /// this table before DatumTransformations, whose constructor looks ellipsoids up here.
        /// </summary>
        public static stMapDatum[] ReferenceEllipsoids = new stMapDatum[]{
            s_wgs84,
            new stMapDatum("Clarke 1866",	6378206.4,	294.9786982),
            new stMapDatum("Krassovsky 1940",6378245.0,	298.3),
            new stMapDatum("Bessel 1841",	6377397.155,299.1528128),
        };

        public static stMapDatum[] DatumTransformations = new stMapDatum[]{
            new stMapDatum("NAD27","Canada","Clarke 1866",
                -10,158,187),
            new stMapDatum("S-42","Czechoslavakia","Krassovsky 1940",
                26,-121,-78),
            new stMapDatum("S-JTSK","Czechoslavakia","Bessel 1841",
                589,76,480),
        };
        #endregion


        #region Constructors

        /// <summary>
        /// Runs once, before the class is first used. If the entry assembly location cannot be
        /// read, both built-in tables are kept. If a file cannot be opened, the exception is caught
        /// and that file's table stays as it was.
        /// </summary>
        static MapDatumUtils()
        {
            // overide default list of ellipsoids and datum transforms
            string dllPath = string.Empty;
            try
            {
                dllPath = Assembly.GetEntryAssembly().Location;
                dllPath = System.IO.Path.GetDirectoryName(dllPath);
            }
            catch (Exception)
            {
                return;
            }

            #region read ellipsoids

            // See http://en.wikipedia.org/wiki/Earth_Ellipsoid

            try
            {
                List<stMapDatum> list = new List<stMapDatum>();

                System.IO.StreamReader sr = new System.IO.StreamReader(
                    System.IO.Path.Combine(dllPath, "ellipsoid.csv"));

                while (!sr.EndOfStream)
                {
                    string line = sr.ReadLine();
                    if (line.StartsWith("#"))
                        continue;

                    string[] words = line.Split(new char[] { ';' });
                    // A line of the form name;semi-major axis;inverse flattening, with numbers in
                    // invariant format, adds an ellipsoid; lines whose numbers fail to parse are
                    // dropped.
                    if (words.Length == 3)
                    {
                        double major, inverseFlattening;
                        if (double.TryParse(words[1], NumberStyles.Float, NumberFormatInfo.InvariantInfo, out major) &&
                            double.TryParse(words[2], NumberStyles.Float, NumberFormatInfo.InvariantInfo, out inverseFlattening))
                        {
                            list.Add(new stMapDatum(words[0].Trim(), major, inverseFlattening));
                        }
                    }
                    else // ELLIPSOID_NAME=usage
                    {
                        // Publishes the entries read so far, so an alias line can refer only to an
                        // ellipsoid listed above it in the file. An alias copies that entry under
                        // a new name, and an unknown target is ignored.
                        ReferenceEllipsoids = list.ToArray();

                        words = line.Split(new char[] { '=' });
                        if (words.Length == 2)
                        {
                            int index = GetEllipsoidIndex(words[1]);
                            if (index >= 0)
                            {
                                stMapDatum info = ReferenceEllipsoids[index];
                                info.referenceEllipsoidName = words[0].Trim();
                                list.Add(info);
                            }
                        }
                    }
                }

                sr.Close();

                // The file's entries replace the built-in table entirely, so a file without WGS 84
                // relies on the fallback in GetEllipsoid.
                ReferenceEllipsoids = list.ToArray();
            }
            catch (Exception)
            {
            }

            #endregion

           
            #region read datum transformations

            try
            {
                List<stMapDatum> list = new List<stMapDatum>();

                System.IO.StreamReader sr = new System.IO.StreamReader(
                    System.IO.Path.Combine(dllPath, "map_datum.csv"));

                while (!sr.EndOfStream)
                {
                    string line = sr.ReadLine();
                    if (line.StartsWith("#"))
                        continue;

                    string[] words = line.Split(new char[] { ';' });
                    // A line of the form name;region;ellipsoid;dX;dY;dZ adds a datum; an unknown
                    // ellipsoid name gives WGS 84 axes with the listed shifts.
                    if (words.Length == 6)
                    {
                        double dx, dy, dz;
                        if (double.TryParse(words[3], NumberStyles.Float, NumberFormatInfo.InvariantInfo, out dx) &&
                            double.TryParse(words[4], NumberStyles.Float, NumberFormatInfo.InvariantInfo, out dy) &&
                            double.TryParse(words[5], NumberStyles.Float, NumberFormatInfo.InvariantInfo, out dz))
                        {
                            list.Add(new stMapDatum(words[0].Trim(), words[1].Trim(), words[2].Trim(), dx, dy, dz));
                        }
                    }
                    else // NAME=ELLIPSOID_NAME;usage;
                    {
                        // As with ellipsoids, aliases see only the datums listed earlier. After
                        // the equals sign comes a datum name and optionally a region; when a
                        // region is given, both must match.
                        DatumTransformations = list.ToArray();

                        words = line.Split(new char[] { '=' });
                        if (words.Length == 2)
                        {
                            string[] parms = words[1].Split(new char[] { ';' });
                            int index = GetMapDatumIndex(parms);
                            if (index >= 0)
                            {
                                stMapDatum info = DatumTransformations[index];
                                info.datumName = words[0].Trim();
                                list.Add(info);
                            }
                        }
                    }
                }

                sr.Close();

                DatumTransformations = list.ToArray();
            }
            catch (Exception)
            {
            }
            #endregion
        }

        #endregion


        #region Private instance

        /// <summary>
        /// Exact, case-sensitive comparison against the trimmed name; returns -1 when the name is
        /// absent.
        /// </summary>
        private static int GetEllipsoidIndex(string ellipsoidName)
        {
            ellipsoidName = ellipsoidName.Trim();

            for (int i = 0; i < ReferenceEllipsoids.Length; i++)
            {
                if (ReferenceEllipsoids[i].referenceEllipsoidName == ellipsoidName)
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// For an absent name, the recursive call with "WGS 84" either finds a WGS 84 table entry
        /// or returns the built-in value. So the recursion goes at most one level deep.
        /// </summary>
        public static stMapDatum GetEllipsoid(string ellipsoidName)
        {
            int i = GetEllipsoidIndex(ellipsoidName);
            if (i>=0)
                return ReferenceEllipsoids[i];

            // Unknown names fall back to WGS 84, whose built-in values serve when a table read
            // from file lacks it.
            if (ellipsoidName.Trim() == "WGS 84")
                return s_wgs84;
            return GetEllipsoid("WGS 84");
        }

        /// <summary>
        /// With one argument, the first datum of that name is returned; a second argument also
        /// requires a matching region. Returns -1 when nothing matches.
        /// </summary>
        private static int GetMapDatumIndex(params string[] datumName)
        {
            string name = datumName[0].Trim();

            for (int i = 0; i < DatumTransformations.Length; i++)
            {
                if (DatumTransformations[i].datumName == name)
                {
                    if (datumName.Length == 1)
                        return i;

                    if (DatumTransformations[i].regionOfUse == datumName[1].Trim())
                        return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// A name that is not a datum is tried as an ellipsoid. The result is that ellipsoid, or
        /// WGS 84, with zero shifts under the requested datum name.
        /// </summary>
        public static stMapDatum GetMapDatum(string datumName)
        {
            int i = GetMapDatumIndex(new string[] { datumName });
            if (i >= 0)
                return DatumTransformations[i];

            stMapDatum info = GetEllipsoid(datumName);
            info.datumName = datumName;
            return info;
        }

        private stMapDatum m_MapDatum;
        /// <summary>
        /// Built for each instance from the name "WGS 1984". Unless a table holds that name,
        /// GetMapDatum resolves it through the ellipsoid fallback to WGS 84 axes with zero shifts,
        /// named "WGS 1984".
        /// </summary>
        private stMapDatum m_MapDatumWgs84 = GetMapDatum("WGS 1984");

        /// <summary>
        /// Defaults to that WGS 84 datum, for which the conversions below pass positions through
        /// unchanged.
        /// </summary>
        public MapDatumUtils()
        {
            m_MapDatum = m_MapDatumWgs84;
        }

        public MapDatumUtils(string datumName)
        {
            m_MapDatum = GetMapDatum(datumName);
        }

        public MapDatumUtils(stMapDatum datum)
        {
            m_MapDatum = datum;
        }

        public stMapDatum MapDatum
        {
            get { return m_MapDatum; }
            set { m_MapDatum = value; }
        }

        /// <summary>
        /// Return the latitude and longitude given the 3D cartesian coordinates (global coordinates: X, Y, Z) associated with an ellipsoid of revolution.
        /// </summary>
        /// <param name="X">X-axis coordinate (from the centre of the ellipsoid).</param>
        /// <param name="Y">Y-axis coordinate (from the centre of the ellipsoid).</param>
        /// <param name="Z">Z-axis coordinate (from the centre of the ellipsoid).</param>
        /// <param name="Latitude">Output: Geodetic latitude relative to the referring datum.</param>
        /// <param name="Longitude">Output: Longitude relative to the referring datum.</param>
        /// <param name="Height">Output: Ellipsoidal height (relative to the referring datum).</param>
        public void ECEF_XYZ_to_LatLonHeight(double X, double Y, double Z, out double Latitude, out double Longitude, out double Height)
        {
            double a = m_MapDatum.earthSemiMajorAxis;
            double b = m_MapDatum.earthSemiMinorAxis;
            double e2 = m_MapDatum.earthEccentricitySquared;

            // p is the distance from the polar axis and theta a parametric latitude. Latitude is
            // then found in one closed-form step from theta, without iteration.
            double p = Math.Sqrt(X * X + Y * Y);
            double theta = Math.Atan((Z * a) / (p * b));
            double eDashSquared = e2 / (1.0 - e2);
            double sinTheta = Math.Sin(theta);
            double cosTheta = Math.Cos(theta);
            Latitude = Math.Atan((Z + eDashSquared * b * sinTheta * sinTheta * sinTheta) / (p - e2 * a * cosTheta * cosTheta * cosTheta));
            Longitude = Math.Atan2(Y, X);

            double sinLatitude = Math.Sin(Latitude);
            // v is the radius of curvature in the prime vertical at the found latitude, and the
            // height is the remaining distance along the normal.
            double v = a / (Math.Sqrt(1.0 - e2 * sinLatitude * sinLatitude));
            Height = p / Math.Cos(Latitude) - v;

            // convert to degrees
            Latitude = Latitude / Math.PI * 180.0;
            Longitude = Longitude / Math.PI * 180.0;
        }

        /// <summary>
        /// Return the 3D coordinates (cartesian coordinates: X, Y, Z) given the latitude, longitude and ellipsoidal height plus the referring ellipsoid properties.
        /// </summary>
        /// <param name="Latitude">Geodetic latitude relative to the referring ellipsoid.</param>
        /// <param name="Longitude">Longitude relative to the referring ellipsoid.</param>
        /// <param name="Height">Ellipsoidal height (relative to the referring ellipsoid).</param>
        /// <param name="X">Output: X coordinate relative to the centre of the ellipsoid.</param>
        /// <param name="Y">Output: Y coordinate relative to the centre of the ellipsoid.</param>
        /// <param name="Z">Output: Z coordinate relative to the centre of the ellipsoid.</param>
        public void LatLonHeight_to_ECEF_XYZ(double Latitude, double Longitude,
            double Height, out double X, out double Y, out double Z)
        {
            // Converts degrees to radians. At latitude 0, longitude 0 and height 0, the result is
            // X equal to the semi-major axis (6378137 for WGS 84) and Y = Z = 0.
            Latitude = Latitude / 180.0 * Math.PI;
            Longitude = Longitude / 180.0 * Math.PI;

            double clat = Math.Cos(Latitude);
            double slat = Math.Sin(Latitude);
            double clon = Math.Cos(Longitude);
            double slon = Math.Sin(Longitude);

            double diff = m_MapDatum.earthSemiMajorAxis;
            double e2 = m_MapDatum.earthEccentricitySquared;
            double N = diff / Math.Sqrt(1.0 - e2 * slat * slat);

            X = (N + Height) * clat * clon;
            Y = (N + Height) * clat * slon;
            // Z uses N(1 - e2) instead of N because the ellipsoid is flattened toward the poles.
            Z = (N * (1.0 - e2) + Height) * slat;
        }

        public EarthPosition ToMapDatum(EarthPosition posWgs84)
        {
            EarthPosition val = new EarthPosition();
            ToMapDatum(posWgs84.latitude,posWgs84.longitude, out val.latitude, out val.longitude);
            return val;
        }
        public void ToMapDatum(double posWgs84_latitude, double posWgs84_longitude,
            out double posNew_latitude, out double posNew_longitude)
        {
            // Datums are compared by name only, so any datum whose name equals that of
            // m_MapDatumWgs84 passes positions through untouched.
            if (m_MapDatum.datumName == m_MapDatumWgs84.datumName)
            {
                posNew_latitude = posWgs84_latitude;
                posNew_longitude = posWgs84_longitude;
                return;
            }

            double x, y, z;
            // The WGS 84 position is placed on the WGS 84 ellipsoid at height 0 and converted to
            // X, Y, Z. The datum shifts are then subtracted, and the result is read back as
            // latitude and longitude on this datum's ellipsoid. The height output is written into
            // z and discarded.
            MapDatumUtils datumWgs84 = new MapDatumUtils(m_MapDatumWgs84);
            datumWgs84.LatLonHeight_to_ECEF_XYZ(posWgs84_latitude, posWgs84_longitude, 0, out x, out y, out z);

            x = x - m_MapDatum.dX;
            y = y - m_MapDatum.dY;
            z = z - m_MapDatum.dZ;

            ECEF_XYZ_to_LatLonHeight(x, y, z, out posNew_latitude, out posNew_longitude, out z);
        }

        public EarthPosition FromMapDatum(EarthPosition posOther)
        {
            EarthPosition val = new EarthPosition();
            FromMapDatum(posOther.latitude, posOther.longitude, out val.latitude, out val.longitude);
            return val;
        }
        public void FromMapDatum(double posOther_latitude, double posOther_longitude, 
            out double posWgs84_latitude, out double posWgs84_longitude)
        {
            if (m_MapDatum.datumName == m_MapDatumWgs84.datumName)
            {
                posWgs84_latitude = posOther_latitude;
                posWgs84_longitude = posOther_longitude;
                return;
            }

            double x, y, z;
            // Reverse of ToMapDatum: the position goes to X, Y, Z on this datum's ellipsoid, the
            // shifts are added, and the point is read back on the WGS 84 ellipsoid. For NAD27, dX
            // = -10 lowers X by 10 here.
            LatLonHeight_to_ECEF_XYZ(posOther_latitude,posOther_longitude, 0, out x, out y, out z);

            x = x + m_MapDatum.dX;
            y = y + m_MapDatum.dY;
            z = z + m_MapDatum.dZ;

            MapDatumUtils datumWgs84 = new MapDatumUtils(m_MapDatumWgs84);
            datumWgs84.ECEF_XYZ_to_LatLonHeight(x,y,z,out posWgs84_latitude,out posWgs84_longitude, out z);
        }
        #endregion
    }
}
