/*
 * Computes, from two positions held in degrees, the great-circle distance and initial bearing
 * between them, or the end point reached from the first position along a given distance and
 * bearing. The first position is set through latitude, longitude or position, and the second
 * through latitude2, longitude2 or position2. GetDistance and GetBearing read both positions,
 * while GetDestinationPoint reads only the first and overwrites the second, so positions must be
 * set before calling. Distances use a sphere whose radius is earthSemiMajorAxis shrunk by
 * latitude.
 */
using System;
using TerraIncognita;
using TerraIncognita.Geometrics;

namespace TerraIncognita
{
	public class Ellipsoid
	{
		public double earthSemiMajorAxis;
		public double earthSemiMinorAxis;
		public double earthInverseFlattening;
		public double earthEccentricitySquared;

		private double latitude0;
		private double longitude0;
		private double latitude1;
		private double longitude1;

		public Ellipsoid() : this(6378137, 298.257223563)
		{
		}
		public Ellipsoid(double MajorAxisRadius, double Flattening)
		{
			earthSemiMajorAxis = MajorAxisRadius;
			// The stored value is the reciprocal of the second argument; with the default
			// 298.257223563 it is about 0.0033528, which gives a minor axis of about 6356752.3.
			earthInverseFlattening = 1 / Flattening;
			earthSemiMinorAxis = MajorAxisRadius * (1 - earthInverseFlattening);
			earthEccentricitySquared = 1 -  
										(earthSemiMinorAxis * earthSemiMinorAxis)
										/ (MajorAxisRadius * MajorAxisRadius);
		}
		public double latitude
		{
			get
			{
				return latitude0;
			}
			set
			{
				latitude0 = value;
			}
		}
		public double longitude
		{
			get
			{
				return longitude0;
			}
			set
			{
				longitude0 = value;
			}
		}
		public EarthPosition position
		{
			get
			{
				return new EarthPosition(latitude0, longitude0);
			}
			set
			{
				this.latitude0 = value.latitude;
				this.longitude0 = value.longitude;
			}
		}
		public double latitude2
		{
			get
			{
				return latitude1;
			}
			set
			{
				latitude1 = value;
			}
		}
		public double longitude2
		{
			get
			{
				return longitude1;
			}
			set
			{
				longitude1 = value;
			}
		}
		public EarthPosition position2
		{
			get
			{
				return new EarthPosition(latitude1, longitude1);
			}
			set
			{
				this.latitude1 = value.latitude;
				this.longitude1 = value.longitude;
			}
		}
		public double GetDistance()
		{
			double lat0 = latitude0 / 180 * System.Math.PI;
			double lon0 = longitude0 / 180 * System.Math.PI;
			double lat1 = latitude1 / 180 * System.Math.PI;
			double lon1 = longitude1 / 180 * System.Math.PI;
			// The radius shrinks with latitude: it equals the major axis when both latitudes are 0
			// and moves toward the minor axis as the mean latitude grows. The result is in the
			// units of earthSemiMajorAxis; from (0, 0) to (0, 1) it is about 111319.5 with the
			// default constructor.
			double r = earthSemiMajorAxis * (1 - earthInverseFlattening * System.Math.Sin(System.Math.Abs(lat0 + lat1)/2));
			double a = sqr( System.Math.Sin( (lat1-lat0) / 2 ) )
				+ System.Math.Cos(lat0) * System.Math.Cos(lat1) * sqr( System.Math.Sin( (lon1-lon0) / 2 ) );
			return r * 2 * System.Math.Asin( System.Math.Sqrt( a ) );
		}
		public double GetBearing()
		{
			double lat0 = latitude0 / 180 * System.Math.PI;
			double lon0 = longitude0 / 180 * System.Math.PI;
			double lat1 = latitude1 / 180 * System.Math.PI;
			double lon1 = longitude1 / 180 * System.Math.PI;
			double dLon = lon1 - lon0;
			// The result is in degrees from -180 to 180, measured clockwise from north. From (0,
			// 0) to (0, 1), atan2 gets a positive first argument and 0 as its second, so it
			// returns 90.
			double bearing = System.Math.Atan2(System.Math.Sin(dLon) * System.Math.Cos(lat1),
				System.Math.Cos(lat0) * System.Math.Sin(lat1) - System.Math.Sin(lat0) * System.Math.Cos(lat1) * System.Math.Cos(dLon));
			return bearing / System.Math.PI * 180;
		}
		/// <summary>
		/// Writes its result into position2. Takes distance in semi-major-axis units and bearing in
		/// degrees. The radius uses sin of the start latitude's size, as GetDistance does, and the
		/// longitude is not wrapped into ±180.
		/// </summary>
		public void GetDestinationPoint(double distance, double bearing)
		{
			double lat1 = latitude0 / 180 * System.Math.PI;
			double lon1 = longitude0 / 180 * System.Math.PI;
			bearing = (bearing / 180 * System.Math.PI);

			double lat2, lon2;
			double r = earthSemiMajorAxis * (1 - earthInverseFlattening * System.Math.Sin(System.Math.Abs(lat1)));
			double angular = distance / r;
			lat2 = System.Math.Asin(System.Math.Sin(lat1)*System.Math.Cos(angular) + 
				System.Math.Cos(lat1)*System.Math.Sin(angular)*System.Math.Cos(bearing) );
			lon2 = lon1 + System.Math.Atan2(System.Math.Sin(bearing)*System.Math.Sin(angular)*System.Math.Cos(lat1), 
				System.Math.Cos(angular)-System.Math.Sin(lat1)*System.Math.Sin(lat2));
			latitude1 = lat2 * 180 / System.Math.PI;
			longitude1 = lon2 * 180 / System.Math.PI;
		}
		private double sqr(double x)
		{
			return x * x;
		}
	}
}
