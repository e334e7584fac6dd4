/*
 * Assigns each longitude to a 6-degree strip. Each conversion writes that strip's central meridian
 * into the inherited m_CentralMeridian field, then runs the inherited TM conversion.
 */
using System;
using TerraIncognita;

namespace TerraIncognita
{
    public class S42 : TM
    {
        public static int S42strip(double latitude, double longitude, out double centralMeridian)
        {
            // Strips count eastward from longitude 0. For example, longitude 37.5 gives
            // Floor(6.25)=6, central meridian 39 and strip 7.
            int strip = (int)Math.Floor(longitude / 6);
            centralMeridian = strip * 6 + 3;
            return strip + 1;
        }

        public S42(MapDatumUtils.stMapDatum MapDatum)
            : base(MapDatum)
        {
            m_ScaleFactor = 1;
            m_FalseEasting = 500000;
            m_FalseNorthing = 0;
        }

        public void LatLon2UTM(double longitude, double latitude, out int zone, out double easting, out double northing)
        {
            zone = S42strip(latitude, longitude, out m_CentralMeridian);
            LatLon2EasNor(longitude, latitude, out easting, out northing);
        }

        public void UTM2LatLon(int zone, double easting, double northing, bool southhemi, out double longitude, out double latitude)
        {
            // This inverts S42strip: strip 7 gives 6*6+3=39.
            m_CentralMeridian = (zone - 1) * 6 + 3;
            EasNor2LatLon(easting, northing, out longitude, out latitude);
        }
    }
}
