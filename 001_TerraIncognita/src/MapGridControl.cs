/*
 * Draws a coordinate grid over the tiled map in degrees, in metres, or both, once a Mapping has
 * been set with SetMapping. The view's corners are turned into earth positions through the mapping
 * and converted to the display datum; for metres they are also projected to easting and northing.
 * The extent is then widened to whole grid steps. Each grid line is mapped back through the datum
 * and the mapping to pixels and drawn in control coordinates.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TerraIncognita
{
	internal class MapGridControl : ShowMapControl
	{
		/// <summary>
		/// Grid steps in metres and in degrees; a value of zero or less turns that grid off.
		/// </summary>
		public float gridSizeMeters = 0f;
		public float gridSizeDegrees = 0f;

		public Color gridColor = Color.LightCoral;

		private Mapping m_mapping = null;

		/// <summary>
		/// Datum the grid is laid out in; it stays WGS 84 until MapDatum is set.
		/// </summary>
		private MapDatumUtils mapDatumOther = new MapDatumUtils("WGS 84");

		// convert Earth position to Pixel position through the current Mapping
		public void SetMapping(Mapping value)
		{
			m_mapping = value;
		}

		// set the map datum used to display
		public string MapDatum
		{
			get
			{
				return mapDatumOther.MapDatum.datumName;
			}
			set
			{
				// Setting builds a new converter from the name, which the next repaint uses.
				mapDatumOther = new MapDatumUtils(value);
			}
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);

			if (m_mapping == null)
				return;
			if(gridSizeDegrees <= 0f && gridSizeMeters <= 0f)
				return;
			
			// Any exception from the conversions silently ends drawing, leaving whatever lines
			// were already drawn.
			try
			{
				// Absolute pixel of the control's centre on the tiled map.
				int pointerX = m_centerTileX * m_tileSize.Width + m_centerTileOffset.X;
				int pointerY = m_centerTileY * m_tileSize.Height + m_centerTileOffset.Y;

				EarthPosition centerWorldPosition = m_mapping.Pixel2Earth(pointerX, pointerY);

				// Metres per pixel at the view centre; above 1000, no grid is drawn.
				float pixelSizeMeters = (float)m_mapping.GetPixelResolution(centerWorldPosition);
				if(pixelSizeMeters > 1000f)
					return;

				EarthPosition leftTopWGS = m_mapping.Pixel2Earth(pointerX - this.Width / 2, pointerY - this.Height / 2);
				EarthPosition leftBottomWGS = m_mapping.Pixel2Earth(pointerX - this.Width / 2, pointerY + this.Height / 2);
				EarthPosition rightTopWGS = m_mapping.Pixel2Earth(pointerX + this.Width / 2, pointerY - this.Height / 2);
				EarthPosition rightBottomWGS = m_mapping.Pixel2Earth(pointerX + this.Width / 2, pointerY + this.Height / 2);

				using(Pen gridPen = new Pen(gridColor))
				{
					if(gridSizeDegrees > 0f)
					{
						if(Width / ((rightBottomWGS.longitude - leftTopWGS.longitude) / gridSizeDegrees) < 10d)
							return;

						leftTopWGS = mapDatumOther.ToMapDatum(leftTopWGS);
						leftBottomWGS = mapDatumOther.ToMapDatum(leftBottomWGS);
						rightTopWGS = mapDatumOther.ToMapDatum(rightTopWGS);
						rightBottomWGS = mapDatumOther.ToMapDatum(rightBottomWGS);

						// Bounds snap outward to whole steps, so lines run past every edge of the
						// view: a west edge of 12.34 with a 0.1 step becomes 12.3.
						double west = Math.Min(leftTopWGS.longitude, leftBottomWGS.longitude);
						west = Math.Floor(west / gridSizeDegrees) * gridSizeDegrees;
						double east = Math.Max(rightTopWGS.longitude, rightBottomWGS.longitude);
						east = Math.Ceiling(east / gridSizeDegrees) * gridSizeDegrees;
						double south = Math.Min(leftBottomWGS.latitude, rightBottomWGS.latitude);
						south = Math.Floor(south / gridSizeDegrees) * gridSizeDegrees;
						double north = Math.Max(leftTopWGS.latitude, rightTopWGS.latitude);
						north = Math.Ceiling(north / gridSizeDegrees) * gridSizeDegrees;

						for(double longitude = west; longitude <= east; longitude += gridSizeDegrees)
						{
							// Each meridian runs from the south bound to the north bound. Its
							// endpoints go back from the display datum, through the mapping to
							// absolute pixels, and then have the control's top-left corner
							// subtracted.
							EarthPosition posWGS8 = mapDatumOther.FromMapDatum(new EarthPosition(south, longitude));
							Mapping.stPixelPosition pos = m_mapping.Earth2Pixel(posWGS8);
							double pytX = pos.x - (pointerX - this.Width / 2.0);
							double pytY = pos.y - (pointerY - this.Height / 2.0);
							
							posWGS8 = mapDatumOther.FromMapDatum(new EarthPosition(north, longitude));
							pos = m_mapping.Earth2Pixel(posWGS8);
							double pysX = pos.x - (pointerX - this.Width / 2.0);
							double pysY = pos.y - (pointerY - this.Height / 2.0);

							e.Graphics.DrawLine(gridPen, (float)pytX, (float)pytY, (float)pysX, (float)pysY);
						}
						for(double latitude = south; latitude <= north; latitude += gridSizeDegrees)
						{
							EarthPosition posWGS8 = mapDatumOther.FromMapDatum(new EarthPosition(latitude, west));
							Mapping.stPixelPosition pos = m_mapping.Earth2Pixel(posWGS8);
							double repytX = pos.x - (pointerX - this.Width / 2.0);
							double repytY = pos.y - (pointerY - this.Height / 2.0);
							
							posWGS8 = mapDatumOther.FromMapDatum(new EarthPosition(latitude, east));
							pos = m_mapping.Earth2Pixel(posWGS8);
							double repysX = pos.x - (pointerX - this.Width / 2.0);
							double repysY = pos.y - (pointerY - this.Height / 2.0);
							
							e.Graphics.DrawLine(gridPen, (float)repytX, (float)repytY, (float)repysX, (float)repysY);
						}
					}

					if(gridSizeMeters > 0f)
					{
						// Grid step in pixels: 1000 m at 5 m per pixel gives 200 pixels. Under 10
						// pixels the grid is too dense to draw.
						float gridSizePixels = gridSizeMeters / pixelSizeMeters;
						if(gridSizePixels < 10f)
							return;

						TM projection = null;

						// An S-42 display datum gets an S-42 strip projection and any other datum
						// a UTM one. In both cases the central meridian comes from the zone of the
						// view centre.
						if(mapDatumOther.MapDatum.datumName == "S-42")
						{
							S42 s42 = new S42(mapDatumOther.MapDatum);
							double lonOrigin;
							S42.S42strip(centerWorldPosition.latitude, centerWorldPosition.longitude, out lonOrigin);
							s42.CentralMeridian = lonOrigin;
							projection = s42;
						}
						else
						{
							UTM utm = new UTM(mapDatumOther.MapDatum);
							double lonOrigin;
							UTM.UTMzone(centerWorldPosition.latitude, centerWorldPosition.longitude, out lonOrigin);
							utm.CentralMeridian = lonOrigin;
							projection = utm;
						}

						double leftTopEas, leftTopNor;
						// The four view corners in projected metres give the easting and northing
						// extent, which is then snapped outward to whole steps.
						projection.LatLon2EasNor(leftTopWGS.longitude, leftTopWGS.latitude, out leftTopEas, out leftTopNor);
						double leftBottomEas, leftBottomNor;
						projection.LatLon2EasNor(leftBottomWGS.longitude, leftBottomWGS.latitude, out leftBottomEas, out leftBottomNor);
						double rightTopEas, rightTopNor;
						projection.LatLon2EasNor(rightTopWGS.longitude, rightTopWGS.latitude, out rightTopEas, out rightTopNor);
						double rightBottomEas, rightBottomNor;
						projection.LatLon2EasNor(rightBottomWGS.longitude, rightBottomWGS.latitude, out rightBottomEas, out rightBottomNor);

						double west = Math.Min(leftTopEas, leftBottomEas);
						west = Math.Floor(west / gridSizeMeters) * gridSizeMeters;
						double east = Math.Max(rightTopEas, rightBottomEas);
						east = Math.Ceiling(east / gridSizeMeters) * gridSizeMeters;
						double south = Math.Min(leftBottomNor, rightBottomNor);
						south = Math.Floor(south / gridSizeMeters) * gridSizeMeters;
						double north = Math.Max(leftTopNor, rightTopNor);
						north = Math.Ceiling(north / gridSizeMeters) * gridSizeMeters;

						// Each easting line is unprojected at the south and north bounds, taken
						// back from the display datum and mapped to pixels, the same way as the
						// degree lines.
						for(double easting = west; easting <= east; easting += gridSizeMeters)
						{
							double lat, lon;
							projection.EasNor2LatLon(easting, south, out lat, out lon);
							EarthPosition posWGS8 = mapDatumOther.FromMapDatum(new EarthPosition(lon, lat));
							Mapping.stPixelPosition pos = m_mapping.Earth2Pixel(posWGS8);
							double pytX = pos.x - (pointerX - this.Width / 2.0);
							double pytY = pos.y - (pointerY - this.Height / 2.0);
							projection.EasNor2LatLon(easting, north, out lat, out lon);
							posWGS8 = mapDatumOther.FromMapDatum(new EarthPosition(lon, lat));
							pos = m_mapping.Earth2Pixel(posWGS8);
							double pysX = pos.x - (pointerX - this.Width / 2.0);
							double pysY = pos.y - (pointerY - this.Height / 2.0);

							e.Graphics.DrawLine(gridPen, (float)pytX, (float)pytY, (float)pysX, (float)pysY);
						}
						// Northing lines are drawn the same way, between the west and east bounds.
						for(double northing = south; northing <= north; northing += gridSizeMeters)
						{
							double lat, lon;
							projection.EasNor2LatLon(west, northing, out lat, out lon);
							EarthPosition posWGS8 = mapDatumOther.FromMapDatum(new EarthPosition(lon, lat));
							Mapping.stPixelPosition pos = m_mapping.Earth2Pixel(posWGS8);
							double repytX = pos.x - (pointerX - this.Width / 2.0);
							double repytY = pos.y - (pointerY - this.Height / 2.0);
							projection.EasNor2LatLon(east, northing, out lat, out lon);
							posWGS8 = mapDatumOther.FromMapDatum(new EarthPosition(lon, lat));
							pos = m_mapping.Earth2Pixel(posWGS8);
							double repysX = pos.x - (pointerX - this.Width / 2.0);
							double repysY = pos.y - (pointerY - this.Height / 2.0);
							
							e.Graphics.DrawLine(gridPen, (float)repytX, (float)repytY, (float)repysX, (float)repysY);
						}
					}
				}
			}
			catch
			{
			}
		}
	}
}
