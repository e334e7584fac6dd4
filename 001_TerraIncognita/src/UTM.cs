/*
 * Computes UTM zone labels (a zone number plus a latitude band letter), including the Norway and
 * Svalbard exceptions, and converts between longitude/latitude and zone-relative easting/northing.
 * Each direction first resolves the zone's central meridian into the inherited m_CentralMeridian
 * field, then calls the inherited TM conversion, and shifts northing by 10,000,000 m for southern
 * bands.
 */
using System;
using System.Linq;

namespace TerraIncognita
{
    public class UTM : TM
    {
        public static string UTMzone(double latitude, double longitude, out double centralMeridian)
        {
            //identify 20-band lettering
            string LongLetter = "CDEFGHJKLMNPQRSTUVWX";
            char Letter;
            // Bands are 8 degrees wide starting at -80; for example, latitude 50 gives (130/8)=16,
            // which is 'U'. Math.Min folds 72..84 into band X, and outside the band range the
            // letter depends on the sign of longitude.
            if (latitude < -80)
                Letter = longitude < 0 ? 'A' : 'B';
            else if (latitude > 84)
                Letter = longitude < 0 ? 'Y' : 'Z';
            else
                Letter = LongLetter[Math.Min((int)((latitude + 80) / 8), LongLetter.Length - 1)];

            // Norway exception: band V east of 3E belongs to zone 32, so zone 31V only spans
            // 0..3E. The zones keep their own central meridians, 3E and 9E.
            if (Letter == 'V' && longitude >= 0 && longitude < 3)
            {
                centralMeridian = 3;
                return "31V";
            }
            if (Letter == 'V' && longitude >= 3 && longitude < 12)
            {
                centralMeridian = 9;
                return "32V";
            }
            // Svalbard uses only odd zones 31..37 with widened widths, each on its own central
            // meridian; e.g. 25E gives (28/12)=2, 2*2+31=35X.
            if (Letter == 'X' && longitude >= 0 && longitude < 42)
            {
                // The boundaries 9, 21 and 33 match where the zone number below steps from 31 to
                // 33, 35 and 37.
                if (longitude < 9) centralMeridian = 3;
                else if (longitude < 21) centralMeridian = 15;
                else if (longitude < 33) centralMeridian = 27;
                else centralMeridian = 39;
                int i = (int)((longitude + 3) / 12) * 2 + 31;
                return i.ToString("00") + Letter;
            }
            // These are standard 6-degree zones counted from 180W. For example, longitude 10.5
            // outside bands V and X gives Floor(190.5/6)=31, central meridian 9 and zone "32".
            int utmz = (int)Math.Floor((longitude + 180) / 6);
            centralMeridian = utmz * 6 - 180 + 3;
            return (utmz + 1).ToString("00") + Letter;
        }

        /// <summary>
        /// Reverses the string form by looking up the six special zones and parsing the first two
        /// characters of any other zone as its number. The zone must have at least three characters
        /// with two leading digits, or Substring/int.Parse throws. It returns true for band N and
        /// later, which means the northern hemisphere.
        /// </summary>
        public static bool UTMzone(string zone, out double centralMeridian)
        {
            switch (zone)
            {
                case "31V":
                    centralMeridian = 3;
                    return true;
                case "32V":
                    centralMeridian = 9;
                    return true;
                case "31X":
                    centralMeridian = 3;
                    return true;
                case "33X":
                    centralMeridian = 15;
                    return true;
                case "35X":
                    centralMeridian = 27;
                    return true;
                case "37X":
                    centralMeridian = 39;
                    return true;
                default:
                    int i = int.Parse(zone.Substring(0, 2));
                    centralMeridian = (i - 1) * 6 - 180 + 3;
                    return "NPQRSTUVWXYZ".Contains(zone.Substring(2, 1));
            }
        }

        public UTM(MapDatumUtils.stMapDatum MapDatum)
            : base(MapDatum)
        {
            m_ScaleFactor = 0.9996;
            m_FalseEasting = 500000;
            m_FalseNorthing = 0;
        }

        public void LatLon2UTM(double longitude, double latitude, out string zone, out double easting, out double northing)
        {
            zone = UTMzone(latitude, longitude, out m_CentralMeridian);
            LatLon2EasNor(longitude, latitude, out easting, out northing);
            // Southern points project to a negative northing; the 10,000,000 m offset keeps it
            // positive, and UTM2LatLon removes it again.
            if (northing < 0)
                northing += 10000000;
        }

        public void UTM2LatLon(string zone, double easting, double northing, out double longitude, out double latitude)
        {
            if (!UTMzone(zone, out m_CentralMeridian))
                northing -= 10000000;
            EasNor2LatLon(easting, northing, out longitude, out latitude);
        }
    }
}
