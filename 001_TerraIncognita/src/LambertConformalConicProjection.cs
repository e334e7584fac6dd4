/*
 * Converts between geographic degrees and image pixels. It uses a spherical Lambert conformal
 * conic projection, then a rotation, a scale and a pixel offset. Parameters must be set before any
 * conversion, because both transforms read it on every call. SetReferences fits the rotation,
 * scale and offset from reference points, calling Earth2Pixel between steps. Pixel2Earth undoes
 * Earth2Pixel step by step.
 */
using System;
using System.Drawing;
using System.Globalization;

using TerraIncognita.Geometrics;
using Math = System.Math;

namespace TerraIncognita
{
	/// <summary>
	/// Конформная коническая проекция.
	/// </summary>
	public class LambertConformalConicProjection : IMapProjection
	{
		/// <summary>
		/// Параметры проекции.
		/// </summary>
		public class stParameters
		{
			/// <summary>
			/// Первая стандартная параллель.
			/// </summary>
			public double StandardParallel1;
			/// <summary>
			/// Вторая стандартная параллель.
			/// </summary>
			public double StandardParallel2;
			/// <summary>
			/// Долгота середины проекции.
			/// </summary>
			public double ReferenceLongitude;

			public stParameters()
			{
			}

			/// <summary>
			/// Разбор параметров из строки.
			/// </summary>
			/// <param name="fromString">Строка с параметром формата "параметр;параметр;..." и параметорм - "name=value".</param>
			public stParameters(string fromString)
			{
				// Keys match exactly and may come in any order, and unknown keys are skipped. An
				// empty string leaves every value at 0. Numbers are parsed with the invariant
				// culture, for example "StandardParallel1=52.5".
				string[] parameters = fromString.Split(';');
				// разбираем каждый параметр проекции и устанавливаем значения
				foreach (string keyValues in parameters)
				{
					string[] keyValue = keyValues.Split('=');
					switch (keyValue[0])
					{
						case "ReferenceLongitude": this.ReferenceLongitude = double.Parse(keyValue[1], System.Globalization.CultureInfo.InvariantCulture); break;
						case "StandardParallel1": this.StandardParallel1 = double.Parse(keyValue[1], System.Globalization.CultureInfo.InvariantCulture); break;
						case "StandardParallel2": this.StandardParallel2 = double.Parse(keyValue[1], System.Globalization.CultureInfo.InvariantCulture); break;
					}
				}
			}

			/// <summary>
			/// Значения параметров в формате "parameter=value;...".
			/// </summary>
			/// <returns>Строка в заданном формате с разделителями ";".</returns>
			public new string ToString()
			{
				// The parsing constructor reads this output back. Because it is declared with new
				// rather than override, it runs only through an stParameters-typed reference.
				return "ReferenceLongitude=" + this.ReferenceLongitude.ToString(System.Globalization.CultureInfo.InvariantCulture) +
					";StandardParallel1=" + this.StandardParallel1.ToString(System.Globalization.CultureInfo.InvariantCulture) +
					";StandardParallel2=" + this.StandardParallel2.ToString(System.Globalization.CultureInfo.InvariantCulture);
			}
		}

		private int m_width, m_height;
		/// <summary>
		/// m_x0 and m_y0 are the pixel position of the projection origin, and m_scale is pixels per
		/// projected unit. m_angle is a rotation in radians that Transform adds to the cone angle.
		/// </summary>
		private double m_x0, m_y0, m_scale, m_angle;

		private stParameters m_parameters; // параметры проекции

		#region Реализация интерфейса

		public void Pixel2Earth(double pixelX, double pixelY, out double longitude, out double latitude)
		{
			// Removes the offset and scale here. TransformInverse removes the rotation, and the
			// radian results are then turned into degrees.
			TransformInverse((pixelX - m_x0) / m_scale, (pixelY - m_y0) / m_scale,
				out longitude, out latitude);
			longitude = longitude / Math.PI * 180.0;
			latitude = latitude / Math.PI * 180.0;
		}

		public void Earth2Pixel(double longitude, double latitude, out double pixelX, out double pixelY)
		{
			double x, y;
			Transform(longitude / 180.0 * Math.PI, latitude / 180.0 * Math.PI, out x, out y);
			pixelX = x * m_scale + m_x0;
			pixelY = y * m_scale + m_y0;
		}

		public void SetImageSize(int width, int height)
		{
			this.m_width = width;
			this.m_height = height;
			m_x0 = width / 2;
			m_y0 = height / 2;
			m_scale = 1.0;
			m_angle = 0.0;
		}

		public bool SetReferences(stReferencePoint[] refPoints)
		{
			if (refPoints == null || refPoints.Length < 2)
			{
				return false;
			}

			// With a zero offset, a unit scale and no rotation, Earth2Pixel below yields raw
			// projected coordinates.
			this.m_x0 = 0;
			this.m_y0 = 0;
			this.m_scale = 1.0;
			this.m_angle = 0.0;

			PointF[] imagePoints = new PointF[refPoints.Length];
			for (int n = 0; n < refPoints.Length; n++)
			{
				double x, y;
				this.Earth2Pixel(refPoints[n].longitude, refPoints[n].latitude, out x, out y);
				imagePoints[n].X = (float)x;
				imagePoints[n].Y = (float)y;
			}

			double maxDist = 0.0, meanAngle = 0.0;
			int count = 0;
			for (int i1 = 0; i1 < refPoints.Length; i1++)
			{
				for (int i2 = i1 + 1; i2 < refPoints.Length; i2++)
				{
					// The scale comes from the pair farthest apart in the image. For example, 500
					// pixels against a projected distance of 0.25 gives 2000 pixels per unit.
					double d = TerraIncognita.Geometrics.Math.PointDistance(refPoints[i1].x, refPoints[i1].y, refPoints[i2].x, refPoints[i2].y);
					if (d > maxDist)
					{
						maxDist = d;
						d = TerraIncognita.Geometrics.Math.PointDistance(imagePoints[i1], imagePoints[i2]);
						this.m_scale = maxDist / d;
					}
					double a1 = Math.Atan2(refPoints[i1].y - refPoints[i2].y, refPoints[i1].x - refPoints[i2].x);
					double a2 = Math.Atan2(imagePoints[i1].Y - imagePoints[i2].Y, imagePoints[i1].X - imagePoints[i2].X);
					// Image direction minus projected direction, wrapped into [-π, π]. For
					// example, 3.5 becomes about -2.78 before averaging.
					a2 -= a1;
					if (a2 < -Math.PI)
					{
						a2 += 2.0 * Math.PI;
					}
					if (a2 > Math.PI)
					{
						a2 -= 2.0 * Math.PI;
					}
					meanAngle += a2;
					count++;
				}
			}
			this.m_angle = meanAngle / count;

			// Offsets are fitted last, because Earth2Pixel now applies the final scale and
			// rotation.
			double meanX0 = 0.0, meanY0 = 0.0;
			for (int i = 0; i < refPoints.Length; i++)
			{
				double x, y;
				this.Earth2Pixel(refPoints[i].longitude, refPoints[i].latitude, out x, out y);
				meanX0 += refPoints[i].x - x;
				meanY0 += refPoints[i].y - y;
			}
			this.m_x0 = meanX0 / refPoints.Length;
			this.m_y0 = meanY0 / refPoints.Length;

			return true;
		}

		public bool IsInProjectionRange(double longitude, double latitude)
		{
			return true;
		}

		public string[] UsedProjections
		{
			get
			{
				return new string[] { GetType().Name };
			}
		}

		public stParameters Parameters
		{
			set
			{
				this.m_parameters = value;
			}
		}

		#endregion

		private void Transform(double longitude, double latitude, out double x, out double y)
		{
			double sP1 = this.m_parameters.StandardParallel1 / 180.0 * Math.PI;
			double sP2 = this.m_parameters.StandardParallel2 / 180.0 * Math.PI;
			double refL = this.m_parameters.ReferenceLongitude / 180.0 * Math.PI;

			// For latitudes strictly between -90 and 90 degrees, π/4 + φ/2 lies in (0, π/2). There
			// tan is positive, so the fractional powers below are defined.
			double pt = Math.PI / 4.0 + latitude / 2.0;
			double sp1t = Math.PI / 4.0 + sP1 / 2.0;
			double sp2t = Math.PI / 4.0 + sP2 / 2.0;

			// Cone constant. Equal standard parallels make it 0/0, so every result is NaN.
			double n = Math.Log(Math.Cos(sP1) / Math.Cos(sP2)) / Math.Log(Math.Tan(sp2t) / Math.Tan(sp1t));
			double F = Math.Cos(sP1) * (TanN(sp1t, n)) / n;
			// The radius is measured from the cone apex, with no reference-latitude term. The
			// fitted offsets absorb that shift.
			double r = F * CotN(pt, n);
			double a = n * (longitude - refL) + this.m_angle;

			x = r * Math.Sin(a);
			y = r * Math.Cos(a);
		}

		private double TanN(double value, double n)
		{
			double tan = Math.Tan(value);
			return Math.Pow(tan, n);
		}

		private double CotN(double value, double n)
		{
			double cot = 1.0 / Math.Tan(value);
			return Math.Pow(cot, n);
		}

		private void TransformInverse(double x, double y, out double longitude, out double latitude)
		{
			double sP1 = this.m_parameters.StandardParallel1 / 180.0 * Math.PI;
			double sP2 = this.m_parameters.StandardParallel2 / 180.0 * Math.PI;
			double refL = this.m_parameters.ReferenceLongitude / 180.0 * Math.PI;

			double sp1t = Math.PI / 4.0 + sP1 / 2.0;
			double sp2t = Math.PI / 4.0 + sP2 / 2.0;

			double n = Math.Log(Math.Cos(sP1) / Math.Cos(sP2)) / Math.Log(Math.Tan(sp2t) / Math.Tan(sp1t));
			double F = Math.Cos(sP1) * (TanN(sp1t, n)) / n;

			// When n is negative, F is negative too, so the radius is negated to keep F / ro
			// positive.
			double ro = Math.Sign(n) * Math.Sqrt(x * x + y * y);
			// The angle keeps its quadrant: x and y carry the sign of r, which is that of n. Less
			// the rotation, it is brought back within half a turn of the reference meridian.
			double a = Math.Atan2(Math.Sign(n) * x, Math.Sign(n) * y) - this.m_angle;
			if (a < -Math.PI)
			{
				a += 2.0 * Math.PI;
			}
			if (a > Math.PI)
			{
				a -= 2.0 * Math.PI;
			}
			// From ro = F·cot^n(t), tan(t) = (F/ro)^(1/n), and the latitude is 2t - π/2.
			latitude = 2.0 * Math.Atan(Math.Pow(F / ro, 1.0 / n)) - Math.PI / 2.0;
			longitude = refL + a / n;
		}
	}
}
