/*
 * Works out positions on a reference ellipsoid. An instance holds two points in degrees plus one
 * datum. From these it finds the distance and initial bearing between the points, or writes into
 * the second point the place reached from the first. Static lookups turn datum or ellipsoid names
 * into parameter sets, and static converters move between latitude/longitude/height and
 * Earth-centred XYZ. GetDistance, GetBearing and GetDestinationPoint all read the shared latlon
 * array and m_MapDatum, so set the points and the datum (WGS 84 by default) before calling them.
 */
using System;

namespace TerraIncognita
{

	/// <summary>
	/// Provides methods to calcualte geometry on the surface of the earth.
	/// </summary>
	public class GPScalculate
	{
		#region DATA

		/// <summary>
		/// Default ellipsoid description.
		/// </summary>
		public static stMapDatum[] ReferenceEllipsoids = 
							{	new stMapDatum ("Airy 1830",6377563.396,299.3249646), 
								new stMapDatum ("Airy modified",6377340.189,299.3249646), 
								new stMapDatum ("Australian National",6378160.0,298.25),
								new stMapDatum ("Bessel 1841",6377397.155,299.1528128),
								new stMapDatum ("Bessel 1841 (Nambia)",6377483.865,299.1528128),
								new stMapDatum ("Clarke 1866",6378206.4,294.9786982), 
								new stMapDatum ("Clarke 1880",6378249.145,293.465), 
								new stMapDatum ("Everest (India 1830)",6377276.345,300.8017),
								new stMapDatum ("Everest (Sabah Sarawak)",6377298.556,300.8017),
								new stMapDatum ("Everest (India 1956)",6377301.243,300.8017),
								new stMapDatum ("Everest (Malaysia 1969)",6377295.664,300.8017),
								new stMapDatum ("Everest (Malay. & Sing)",6377304.063,300.8017),
								new stMapDatum ("Everest (Pakistan)",6377309.613,300.8017), 
								new stMapDatum ("Fischer 1960 (Mercury)",6378166.0,298.3), 
								new stMapDatum ("Fischer 1960 modified",6378155.0,298.3), 
								new stMapDatum ("Fischer 1968",6378150.0,298.3), 
								new stMapDatum ("GRS 1967",6378160.0,298.247167427), 
								new stMapDatum ("GRS 1980",6378137.000,298.257222101), 
								new stMapDatum ("Helmert 1906",6378200.0,298.3), 
								new stMapDatum ("Hough 1960",6378270.0,297.0), 
								new stMapDatum ("Indonesian 1974",6378160.0,298.247), 
								new stMapDatum ("International 1924",6378388.0,297.0), 
								new stMapDatum ("Krassovsky 1940",6378245.0,298.3), 
								new stMapDatum ("South American 1969",6378160.0,298.25), 
								new stMapDatum ("WGS 60",6378165.0,298.3), 
								new stMapDatum ("WGS 66",6378145.0,298.25), 
								new stMapDatum ("WGS 72",6378135.0,298.26), 
								new stMapDatum ("WGS 84",6378137.0,298.257223563), 
							};

		/// <summary>
		/// Datum tranformations.
		/// </summary>
		public static stMapDatum[] DatumTranformations = new stMapDatum[]
							{
								new stMapDatum ("NAD27 Canada","Clarke 1866",-10,158,187),
								new stMapDatum ("S-42","Krassovsky 1940",26,-121,-78),
								new stMapDatum ("S-JTSK","Bessel 1841",589,76,480)
							};

		/// <summary>
		/// "WGS84" is renamed to "WGS 84" inside GetEllipsoid, so new instances start on the WGS 84
		/// parameters.
		/// </summary>
		private stMapDatum	m_MapDatum	= GetEllipsoid("WGS84");
		/// <summary>
		/// Slot 0 is the start point and slot 1 the second or destination point; both begin at 0,0
		/// degrees.
		/// </summary>
		private	LatitudeLongitude[] latlon	= new LatitudeLongitude[2];

		#endregion DATA

		#region STRUCTURES

		/// <summary>
		/// Structure to describe a geodetic datum.
		/// </summary>
		public struct stMapDatum
		{
			public string	datumName;
			public string	referenceEllipsoidName;
			public double	earthSemiMajorAxis;
			public double	earthSemiMinorAxis;
			/// <summary>
			/// Despite its name, this field holds the flattening f itself (1/inverse flattening),
			/// and every formula below uses it as f.
			/// </summary>
			public double	earthInverseFlattening;
			public double	earthEccentricitySquared;
			public	double	dX;
			public	double	dY;
			public	double	dZ;

			/// <summary>
			/// Method creates elliposid with the given parameters.
			/// </summary>
			public stMapDatum(string ellipsoidName, double MajorAxisRadius, double Flattening)
			{
				datumName					= ellipsoidName;
				referenceEllipsoidName		= ellipsoidName;
				earthSemiMajorAxis			= MajorAxisRadius;
				// The parameter is the inverse flattening from the table, e.g. 298.257223563 for
				// WGS 84, so this stores f ≈ 0.0033528.
				earthInverseFlattening		= 1/Flattening;
				earthSemiMinorAxis			= MajorAxisRadius * (1 - earthInverseFlattening);
				// For WGS 84, b = 6378137·(1−0.0033528) ≈ 6356752.3 m, giving e² ≈ 0.00669438.
				earthEccentricitySquared	= 1 - (earthSemiMinorAxis*earthSemiMinorAxis)/(MajorAxisRadius*MajorAxisRadius);
				dX = dY = dZ				= 0;
			}

			/// <summary>
			/// Method creates geodetic datum with the given ellipoid.
			/// </summary>
			public stMapDatum(string datumName,string ellipsoidName,double dX,double dY,double dZ)
			{
				// Copies every ellipsoid parameter first, then overrides the name and the three
				// shifts, so a datum carries a full ellipsoid.
				this = GetEllipsoid(ellipsoidName);
				this.datumName				= datumName;
				this.dX = dX;
				this.dY = dY;
				this.dZ = dZ;
			}
		}

		private struct LatitudeLongitude
		{
			public double latitude;
			public double longitude;
		}

		#endregion STRUCTURES


		/// <summary>
		/// Get ellipsoid structure by name.
		/// </summary>
		public static stMapDatum GetEllipsoid(string ellipsoidName)
		{
			// A null name goes to the default branch, where StartsWith throws a
			// NullReferenceException.
			switch (ellipsoidName)
			{
				// Name datum -> ellipsoid translations
				case "NAD83": 
				case "Australian Geocentric 1994":
				case "GDA94":
					ellipsoidName = "GRS 1980"; break;
				case "NAD27": 
					ellipsoidName = "Clarke 1866"; break;
				case "S-42": 
				case "S42":
					ellipsoidName = "Krassovsky 1940"; break;
				case "WGS84": 
					ellipsoidName = "WGS 84"; break;
				default:
					if (ellipsoidName.StartsWith("NAD27 ")) ellipsoidName = "Clarke 1866";
					break;
			}

			// Search Ellipsoid Array
			foreach (stMapDatum datum in ReferenceEllipsoids)
				if (datum.referenceEllipsoidName == ellipsoidName) return datum;

			// Any unknown name falls back to WGS 84; this ends because "WGS 84" is in
			// ReferenceEllipsoids.
			return GetEllipsoid("WGS 84");
		}

		/// <summary>
		/// Get datum structure by name.
		/// </summary>
		public static stMapDatum GetMapDatum (string datumName)
		{
			// Translations
			switch (datumName)
			{
				case "S42":
				case "Pulkovo 1942":
					datumName = "S-42"; break;
			}

			// Only the shifted datums are in this table; other names fall through to the ellipsoid
			// lookup with zero shifts.
			foreach (stMapDatum datum in DatumTranformations)
				if (datum.datumName == datumName) return datum;

			return GetEllipsoid(datumName);
		}

		/// <summary>
		/// stMapDatum is a struct, so the getter returns a copy; changing a field of the returned
		/// copy does not change this instance.
		/// </summary>
		public	stMapDatum	MapDatum
		{
			get { return m_MapDatum;}
			set { m_MapDatum = value;}
		}

		public double latitude
		{
			get {return latlon[0].latitude;}
			set {latlon[0].latitude = value;}
		}

		public double longitude
		{
			get {return latlon[0].longitude;}
			set {latlon[0].longitude = value;}
		}

		public double latitude2
		{
			get {return latlon[1].latitude;}
			set {latlon[1].latitude = value;}
		}

		public double longitude2
		{
			get {return latlon[1].longitude;}
			set {latlon[1].longitude = value;}
		}

		/// <summary>
		/// Calculate distance between two points on the earth.
		/// </summary>
		public	double GetDistance()
		{
			double lat1 = latlon[0].latitude / 180 * Math.PI;
			double lon1 = latlon[0].longitude / 180 * Math.PI;
			double lat2 = latlon[1].latitude / 180 * Math.PI;
			double lon2 = latlon[1].longitude / 180 * Math.PI;

			// The radius shrinks from a at the equator by a·f·sin of half the absolute latitude
			// sum, so the result is in the units of the semi-major axis (metres).
			double ew1	= m_MapDatum.earthSemiMajorAxis * (1 - m_MapDatum.earthInverseFlattening * 
				Math.Sin(Math.Abs(lat1 + lat2) / 2));

			// This is the haversine term. From (0,0) to (0,1): t1 = sin²(0.0087266) ≈ 7.615e-5,
			// the central angle is ≈ 0.017453 rad, and the distance is 6378137·0.017453 ≈ 111319
			// m.
			double t1	= sqr(Math.Sin((lat2 - lat1) / 2)) + Math.Cos(lat1) * Math.Cos(lat2) * sqr( Math.Sin((lon2 - lon1) / 2));

			return ew1 * 2 * Math.Asin(Math.Sqrt(t1));
		}

		/// <summary>
		/// Calculate initial bearing from original point to second point.
		/// </summary>
		public double GetBearing()
		{
			double lat1 = latlon[0].latitude / 180 * Math.PI;
			double lon1 = latlon[0].longitude / 180 * Math.PI;
			double lat2 = latlon[1].latitude / 180 * Math.PI;
			double lon2 = latlon[1].longitude / 180 * Math.PI;

			double ldlong = lon2 - lon1;

			double	p1 = Math.Atan2( Math.Sin(ldlong)*Math.Cos(lat2)
				,	Math.Cos(lat1)*Math.Sin(lat2) - Math.Sin(lat1)*Math.Cos(lat2)*Math.Cos(ldlong));

	
			// Atan2 gives −180..180 degrees with 0 north and 90 east; westward bearings stay
			// negative. From (0,0) to (0,1) the atan2 arguments are (0.01745, 0), which gives 90.
			return (p1 / Math.PI) * 180;
		}

		/// <summary>
		/// Get a new point having distance and bearing from point1 in decimal degrees.
		/// </summary>
		public void GetDestinationPoint(double distance, double bearing)
		{
			double lat1		= latlon[0].latitude / 180 * Math.PI;
			double lon1		= latlon[0].longitude / 180 * Math.PI;
			// The bearing is taken in degrees and the distance in the units of the semi-major
			// axis.
			bearing			= bearing / 180 * Math.PI;

			double lat2;
			double lon2;

			// The radius shrinks from the equator towards either pole, as in GetDistance.
			double	ew1	= m_MapDatum.earthSemiMajorAxis*(1-m_MapDatum.earthInverseFlattening*Math.Sin(Math.Abs(lat1)));

			// Despite its name, this is the angular distance in radians: the arc length divided by
			// the local radius.
			double	sintc2	= distance / ew1;

			lat2	= Math.Asin(Math.Sin(lat1) * Math.Cos(sintc2) + Math.Cos(lat1) * Math.Sin(sintc2) * Math.Cos(bearing));

			// The longitude is not wrapped back into ±180. From (0,0), a distance of 111319 m at
			// 90° gives atan2(0.017452, 0.99985) ≈ 1°, matching the GetDistance example.
			lon2	= lon1 + Math.Atan2(Math.Sin(bearing) * Math.Sin(sintc2) * Math.Cos(lat1), Math.Cos(sintc2) - 
												Math.Sin(lat1) * Math.Sin(lat2));

			latlon[1].latitude  = lat2 * 180 / Math.PI;
			latlon[1].longitude = lon2 * 180 / Math.PI;
		}



		// Helper function
		private	double sqr(double x)
		{
			return x*x;
		}


		#region GRID2GEOGRAPHIC


		/// <summary>
		/// Convert ECEF coordinates to latitude, longitude and height.
		/// </summary>
		public static void ECEF_XYZ2LatLonHeight(stMapDatum mapDatum, double X, double Y, double Z,
			out double Latitude, out double Longitude, out double Height)
		{
			double	EarthRadius	= mapDatum.earthSemiMajorAxis;
			double	EarthMinorRadius	= mapDatum.earthSemiMinorAxis;
			double	e2	= mapDatum.earthEccentricitySquared;

			// p is the distance from the polar axis. At a pole p is 0 and the division below gives
			// ±infinity, so Atan returns ±90°.
			double	p = Math.Sqrt(X*X+Y*Y);

			double	Theta = Math.Atan(Z*EarthRadius/(p*EarthMinorRadius));
			// This is the second eccentricity squared, e²/(1−e²), used to scale the b·sin³
			// correction.
			double	e22	= e2/(1-e2);

			double sin_t	= Math.Sin(Theta);
			double cos_t	= Math.Cos(Theta);

			// A single closed-form step using the parametric angle Theta instead of iterating.
			// Atan keeps the latitude within ±90°.
			Latitude	= Math.Atan((Z+e22*EarthMinorRadius*sin_t*sin_t*sin_t) / (p-e2 * EarthRadius * cos_t * cos_t * cos_t));
			
			Longitude	= Math.Atan2(Y, X);
			
			double sinLat	= Math.Sin(Latitude);
			double V		= EarthRadius/Math.Sqrt(1-e2*sinLat*sinLat);

			// p/cos(latitude) is the distance to the polar axis along the normal, and subtracting
			// V, the prime-vertical radius, leaves the height above the ellipsoid.
			Height		= (p / Math.Cos(Latitude)) - V;

			Latitude	= Latitude / Math.PI * 180;
			Longitude	= Longitude / Math.PI * 180;
		}

		

		/// <summary>
		/// Convert latitude, longitude and height to ECEF coordinates.
		/// </summary>
		public static void LatLonHeight2ECEF_XYZ(stMapDatum mapDatum, double Latitude, double Longitude, double Height,
					out double X, out double Y, out double Z)
		{
			Latitude	= Latitude / 180 * Math.PI;
			Longitude	= Longitude / 180 * Math.PI;

			// By value, sinLat holds cos(latitude) and cosLat holds sin(latitude). The formulas
			// below use them with those values.
			double sinLat = Math.Cos(Latitude);
			double cosLat = Math.Sin(Latitude);
			double cosLon = Math.Cos(Longitude);
			double sinLon = Math.Sin(Longitude);

			double earthRadius		= mapDatum.earthSemiMajorAxis;
			double earthEccentSqrd	= mapDatum.earthEccentricitySquared;

			// Transverse radius of curvature.
			double t	= earthRadius / Math.Sqrt(1 - earthEccentSqrd * cosLat * cosLat);

			X	= (t+Height) * sinLat * cosLon; 
			Y	= (t+Height) * sinLat * sinLon;
			// Z uses N(1−e²) instead of N. At latitude 0, longitude 0 and height 0 on WGS 84 this
			// gives X = 6378137, Y = 0, Z = 0.
			Z	= (t * (1 - earthEccentSqrd) + Height) * cosLat;
		}
		#endregion GRID2GEOGRAPHIC

	}
}
