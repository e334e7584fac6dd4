/*
 * Holds a latitude and longitude in decimal degrees, south and west negative, and converts them to
 * and from text. ToString writes six-decimal values with hemisphere letters, and Parse reads
 * either that lettered form or two bare numbers. Distance is handed to an Ellipsoid object loaded
 * with both positions, while IsValid and IsSamePosition check ranges and near-equality.
 */
using System;
using System.Globalization;

namespace TerraIncognita
{
    public class EarthPosition
    {
        public double latitude;
        public double longitude;

        public EarthPosition()
        {
        }

        public EarthPosition(EarthPosition from)
        {
            latitude = from.latitude;
            longitude = from.longitude;
        }

        public EarthPosition(double latitude, double longitude)
        {
            this.latitude = latitude;
            this.longitude = longitude;
        }

        /// <summary>
        /// Declared with new, so it hides object.ToString rather than overriding it, and a call
        /// through an object reference gets the default text instead. Example: latitude -33.5,
        /// longitude 151.25 gives "33.500000S 151.250000E".
        /// </summary>
        public new string ToString()
        {
            string lat, lon;

            if (latitude < 0.0)
                lat = (-latitude).ToString("f6", CultureInfo.InvariantCulture) + "S";
            else
                lat = latitude.ToString("f6", CultureInfo.InvariantCulture) + "N";

            if (longitude < 0.0)
                lon = (-longitude).ToString("f6", CultureInfo.InvariantCulture) + "W";
            else
                lon = longitude.ToString("f6", CultureInfo.InvariantCulture) + "E";

            return lat + " " + lon;
        }

        /// <summary>
        /// Returns null when the text has fewer than two space-separated words or when a number
        /// fails to parse.
        /// </summary>
        public static EarthPosition Parse(string latlonString)
        {
            EarthPosition pos = new EarthPosition();
            string[] words = latlonString.Split(new char[] { ' ' });
            if (words.Length < 2)
                return null;

            // A hemisphere letter after the first character selects the lettered form, so "33.5S
            // 151.25E" gives latitude -33.5 and longitude 151.25. Words without a letter are
            // ignored, and a later word for the same axis replaces an earlier one. A missing axis
            // leaves an empty string that fails to parse.
            if (latlonString.IndexOfAny(new char[] { 'N', 'S', 'E', 'W' }) > 0)
            {
                string lat = string.Empty;
                string lon = string.Empty;

                for (int i = 0; i < words.Length; i++)
                {
                    string word = words[i].Trim();
                    if (word.EndsWith("N"))
                        lat = word.Substring(0, word.Length - 1);
                    else if (word.EndsWith("S"))
                        lat = "-" + word.Substring(0, word.Length - 1);
                    else if (word.EndsWith("E"))
                        lon = word.Substring(0, word.Length - 1);
                    else if (word.EndsWith("W"))
                        lon = "-" + word.Substring(0, word.Length - 1);
                }

                if (!double.TryParse(lat, NumberStyles.Any, CultureInfo.InvariantCulture, out pos.latitude))
                    return null;

                if (!double.TryParse(lon, NumberStyles.Any, CultureInfo.InvariantCulture, out pos.longitude))
                    return null;

                return pos;
            }

            // plain numbers: longitude first, then latitude
            pos.longitude = double.NaN;
            // NaN marks that no number has been read yet. Words that are not numbers are skipped,
            // and with fewer than two numbers the method falls through to null. "151.25 -33.5"
            // gives longitude 151.25 and latitude -33.5.
            for (int i = 0; i < words.Length; i++)
            {
                double value;
                if (double.TryParse(words[i].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out value))
                {
                    if (double.IsNaN(pos.longitude))
                    {
                        pos.longitude = value;
                    }
                    else
                    {
                        pos.latitude = value;
                        return pos;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Adds the degree deltas with no wrapping or clamping, so results can leave the valid
        /// ranges.
        /// </summary>
        public void Offset(double latitude, double longitude)
        {
            this.latitude += latitude;
            this.longitude += longitude;
        }

        public double DistanceTo(EarthPosition pos)
        {
            Ellipsoid dist = new Ellipsoid();
            dist.position = this;
            dist.position2 = pos;
            return dist.GetDistance();
        }

        /// <summary>
        /// Bounds are inclusive: -90 to 90 for latitude and -180 to 180 for longitude.
        /// </summary>
        public static bool IsValid(double latitude, double longitude)
        {
            return latitude >= -90.0 && latitude <= 90.0 &&
                longitude >= -180.0 && longitude <= 180.0;
        }

        public bool IsSamePosition(EarthPosition pos)
        {
            if (pos == null)
                return false;

            // Each axis must differ by less than 1e-06 degrees, and a null position never matches.
            if (Math.Abs(latitude - pos.latitude) >= 1e-06)
                return false;

            if (Math.Abs(longitude - pos.longitude) >= 1e-06)
                return false;

            return true;
        }
    }
}
