/*
 * Converts between degrees and image pixels with the base transverse Mercator routines. The
 * central meridian follows the 6-degree zone of each point. SetReferences fits one scale, one Y
 * offset and one X offset per zone. If all points share a zone, it pins that zone's meridian and
 * drops the table. Otherwise it fills all 60 table entries, and each later conversion overwrites
 * m_Longitude0 and m_pixX0 before projecting.
 */
using System;
using System.Drawing;

using TerraIncognita.Geometrics;
using Math = System.Math;

namespace TerraIncognita
{
	/// <summary>
	/// Универсальная поперечно-меркаторская проекция.
	/// </summary>
	class UTMProjection : TransverseMercatorEllipsoidProjection
	{
		// наборы точек и зон для построения зонной функции SetRefs
		private int[] m_pixX0zone = null;

		public UTMProjection(MapDatumUtils.stMapDatum ellipsoid)
			: base(ellipsoid)
		{
		}

		#region Реализация интерфейса

		public override void Pixel2Earth(double pixelX, double pixelY, out double longitude, out double latitude)
		{
			// Rewrites shared fields, so results depend on the zone that pixelX falls in.
			if (m_pixX0zone != null) // инициированы зоны
			{
				int zone = this.Zone((int)pixelX);
				this.m_Longitude0 = Long0(zone);
				this.m_pixX0 = m_pixX0zone[zone];
			}
			double X = (pixelX + this.m_pixX0) / this.m_scale;
			// Image Y grows opposite to projected Y. This line inverts pixelY = -Y·scale - m_pixY0
			// from Earth2Pixel.
			double Y = (pixelY + this.m_pixY0) / (-1.0 * this.m_scale);
			double phi, omg;
			XY2PhiOmg(X, Y, out phi, out omg);
			latitude = omg / Math.PI * 180.0;
			longitude = phi / Math.PI * 180.0 + m_Longitude0;
		}

		public override void Earth2Pixel(double longitude, double latitude, out double pixelX, out double pixelY)
		{
			if (this.m_pixX0zone != null) // инициированы зоны
			{
				int zone = this.Zone(longitude);
				this.m_Longitude0 = Long0(zone);
				this.m_pixX0 = m_pixX0zone[zone];
			}
			double phi = (longitude - this.m_Longitude0) / 180.0 * Math.PI;
			double omg = latitude / 180.0 * Math.PI;
			double X, Y;
			PhiOmg2XY(phi, omg, out X, out Y);
			pixelX = X * this.m_scale - this.m_pixX0;
			pixelY = -Y * this.m_scale - this.m_pixY0;
		}

		private int Zone(double longitude)
		{
			// Zone 0 starts at -180 degrees. For example, 37.6 gives floor(217.6 / 6) = 36, and
			// Long0(36) is 39. Longitudes in [-180, 180) give the table indices 0 to 59.
			return (int)Math.Floor((longitude + 180.0) / 6.0);
		}

		/// <summary>
		/// Walks the zones while |pixelX + offset| keeps shrinking and returns the zone just before
		/// it first grows. If it shrinks through all 60 zones, the last one, 59, is nearest.
		/// </summary>
		private int Zone(int pixelX)
		{
			int minIntTangens = int.MaxValue;
			for (int zone = 0; zone < 60; zone++)
			{
				// Adding a zone's offset undoes Earth2Pixel's subtraction and leaves X·scale
				// measured from that zone's meridian. The smallest value therefore marks the
				// nearest meridian.
				int absTangens = Math.Abs(pixelX + m_pixX0zone[zone]);
				if (absTangens < minIntTangens)
				{
					minIntTangens = absTangens;
				}
				else
				{
					return (zone - 1);
				}
			}
			return 59;
		}

		private double Long0(int zone)
		{
			return (zone - 30) * 6 + 3;
		}

		public override bool SetReferences(stReferencePoint[] refPoints)
		{
			if (refPoints == null || refPoints.Length < 2)
			{
				return false;
			}

			int i1 = 0;
			int i2 = 0;
			this.m_scale = 1.0;
			this.m_pixX0 = 0;
			this.m_pixY0 = 0;

			// инициируем массивы расчета зон
			m_pixX0zone = new int[60];
			int[] zoneCount = new int[60];
			for (int i = 0; i < 60; i++)
			{
				zoneCount[i] = 0;
				m_pixX0zone[i] = 0;
			}

			// определеяем зоны 
			PointF[] imagePoints = new PointF[refPoints.Length];
			int[] points2zone = new int[refPoints.Length];
			for (int n = 0; n < refPoints.Length; n++)
			{
				// The zone table now exists, so Earth2Pixel projects each point about its own
				// zone's meridian with a zero X offset.
				int zone = this.Zone(refPoints[n].longitude);
				points2zone[n] = zone;
				zoneCount[zone]++;

				this.m_Longitude0 = this.Long0(zone); // приводим к выбросу зоны
				double pixelX;
				double pixelY;
				this.Earth2Pixel(refPoints[n].longitude, refPoints[n].latitude, out pixelX, out pixelY);
				imagePoints[n] = new PointF((float)pixelX, (float)pixelY);
			}

			// нцйдем зону с максимальным набором точек
			// это базовая зона для привязки сдвигов
			int maxPoints = 0;
			int maxPointZone = -1;
			for (int i = 0; i < 60; i++)
			{
				if (zoneCount[i] == refPoints.Length)
				{
					maxPointZone = i;
				}
				if (zoneCount[i] > zoneCount[maxPoints])
				{
					maxPoints = i;
				}
			}
			
			// пределитесь с Y-betta
			i1 = 0; i2 = 0; // i1 нижняя точка, i2 верхняя
			for (int i = 0; i < refPoints.Length; i++)
			{
				if (refPoints[i].y < refPoints[i1].y)
				{
					i1 = i;
				}
				if (refPoints[i].y > refPoints[i2].y)
				{
					i2 = i;
				}
			}
			// Pixel y span over projected Y span. For example, 800 pixels against 0.4 units gives
			// a scale of 2000.
			this.m_scale = this.m_scale * (refPoints[i2].y - refPoints[i1].y) / (imagePoints[i2].Y - imagePoints[i1].Y);

			// пересчитаем под новый масштаб
			for (int n = 0; n < refPoints.Length; n++)
			{
				this.m_Longitude0 = this.Long0(this.Zone(refPoints[n].longitude));
				double pixelX;
				double pixelY;
				this.Earth2Pixel(refPoints[n].longitude, refPoints[n].latitude, out pixelX, out pixelY);
				imagePoints[n] = new PointF((float)pixelX, (float)pixelY);
			}

			// расчитаем сдвиги
			for (int n = 0; n < refPoints.Length; n++)
			{
				int zone = this.Zone(refPoints[n].longitude);
				this.m_pixX0zone[zone] += (int)Math.Round(imagePoints[n].X - refPoints[n].x);
				this.m_pixY0 += imagePoints[n].Y - refPoints[n].y;
			}
			this.m_pixY0 /= refPoints.Length;
			for (int i = 0; i < 60; i++)
			{
				// Integer division truncates, so offsets of 101 and 104 give 102.
				if (zoneCount[i] > 1)
				{
					this.m_pixX0zone[i] = this.m_pixX0zone[i] / zoneCount[i];
				}
			}
			
			// если все точки в одной зоне, то выключаем зоны 
			if (maxPointZone != -1)
			{
				// With the table null, conversions skip the zone branch and use this meridian and
				// offset across the whole image.
				this.m_pixX0 = m_pixX0zone[maxPointZone];
				this.m_Longitude0 = Long0(maxPointZone);
				this.m_pixX0zone = null;
				return true;
			}
			
			// иначе проводим построение кусочно-линейной функции для расчета м-X0
			// по всему изображению
			int start = 60;
			int end = 0;
			for (int i = 0; i < 60; i++)
			{
				if (zoneCount[i] == 0)
				{
					int index = 0;
					for (int j = (i + 1); j < 60; j++)
					{
						if (zoneCount[j] > 0)
						{
							index = j;
							break;
						}
					}
					if (index == 0)
					{
						break;
					}
					// Each gap zone steps from the zone before it toward the next populated zone,
					// and a count of 1 lets the next gap continue from it. For example, with zone
					// 35 at 100 and zone 38 at 400, zone 36 gets 200 and zone 37 gets 300.
					if (i != 0 && zoneCount[i - 1] != 0)
					{
						this.m_pixX0zone[i] = (this.m_pixX0zone[index] - this.m_pixX0zone[i - 1]) / (index - (i - 1)) + this.m_pixX0zone[i - 1];
						zoneCount[i] = 1;
					}
				}
				else
				{
					if (start > i)
					{
						start = i;
					}
					if (end < i)
					{
						end = i;
					}
				}
			}
			
			// All zones between the first and last populated ones are filled by now. Outer zones
			// are set here along the line through those two zones, with the integer division done
			// first.
			if (start < end)
			{
				for (int i = 0; i < 60; i++)
				{
					if (zoneCount[i] == 0)
					{
						this.m_pixX0zone[i] = (this.m_pixX0zone[end] - this.m_pixX0zone[start]) / (end - start) * (i - start) + this.m_pixX0zone[start];
					}
				}
			}

			return true;
		}

		#endregion
	}
}
