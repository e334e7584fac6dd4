/*
 * Converts between a latitude/longitude pair and the UTM zone, easting and northing typed in three
 * text boxes. Setting either property stores it and refills all three boxes from both stored
 * values. Getting either one parses the boxes again, converts them to degrees and falls back to
 * the stored value only when they do not parse. So the boxes, not the fields, hold the current
 * position.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace TerraIncognita
{
	/// <summary>
	/// UTM entry for UniversalCoordinateInputBox: zone ("33U"), easting and northing in metres on
	/// WGS 84. A value that does not parse leaves the position last set.
	/// </summary>
	internal class ControlUTMcoordinates : UserControl
	{
		private Label LblZone;
		private Label LblEasting;
		private Label LblNorthing;
		private TextBox TbZone;
		private TextBox TbEasting;
		private TextBox TbNorthing;

		private double m_latitude;
		private double m_longitude;

		public ControlUTMcoordinates()
		{
			InitializeComponent();
			Languages.TranslateForm(this);
		}

		public double Latitude
		{
			get
			{
				double latitude, longitude;
				// Both coordinates are converted on every read, and only the one asked for is
				// returned.
				return ReadFields(out latitude, out longitude) ? latitude : m_latitude;
			}
			set
			{
				m_latitude = value;
				FillFields();
			}
		}

		public double Longitude
		{
			get
			{
				double latitude, longitude;
				return ReadFields(out latitude, out longitude) ? longitude : m_longitude;
			}
			set
			{
				m_longitude = value;
				FillFields();
			}
		}

		private static UTM NewUTM()
		{
			return new UTM(MapDatumUtils.GetMapDatum("WGS 84"));
		}

		private void FillFields()
		{
			string zone;
			double easting, northing;
			// The UTM call takes longitude before latitude. The results are rounded to whole
			// metres with '.' decimals, so reading back right after a set can differ slightly from
			// the value set.
			NewUTM().LatLon2UTM(m_longitude, m_latitude, out zone, out easting, out northing);
			TbZone.Text = zone;
			TbEasting.Text = easting.ToString("f0", CultureInfo.InvariantCulture);
			TbNorthing.Text = northing.ToString("f0", CultureInfo.InvariantCulture);
		}

		private bool ReadFields(out double latitude, out double longitude)
		{
			// The out values are NaN whenever false is returned, but both properties ignore them
			// in that case.
			latitude = longitude = double.NaN;
			string zone = TbZone.Text.Trim().ToUpperInvariant();
			double easting, northing;
			int zoneNumber;
			// The zone must be exactly two digits and a letter, as "33U", so a single-digit zone
			// needs a leading zero ("09U"); "9U" is rejected.
			if (zone.Length != 3 || !int.TryParse(zone.Substring(0, 2), out zoneNumber) || !char.IsLetter(zone[2])
				|| !double.TryParse(TbEasting.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out easting)
				|| !double.TryParse(TbNorthing.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out northing))
				return false;
			NewUTM().UTM2LatLon(zone, easting, northing, out longitude, out latitude);
			return true;
		}

		private void InitializeComponent()
		{
			this.LblZone = new System.Windows.Forms.Label();
			this.LblEasting = new System.Windows.Forms.Label();
			this.LblNorthing = new System.Windows.Forms.Label();
			this.TbZone = new System.Windows.Forms.TextBox();
			this.TbEasting = new System.Windows.Forms.TextBox();
			this.TbNorthing = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// LblZone
			// 
			this.LblZone.AutoSize = true;
			this.LblZone.Location = new System.Drawing.Point(0, 3);
			this.LblZone.Name = "LblZone";
			this.LblZone.Text = "Zone";
			// 
			// TbZone
			// 
			this.TbZone.Location = new System.Drawing.Point(0, 20);
			this.TbZone.Name = "TbZone";
			this.TbZone.Size = new System.Drawing.Size(40, 20);
			this.TbZone.TabIndex = 0;
			// 
			// LblEasting
			// 
			this.LblEasting.AutoSize = true;
			this.LblEasting.Location = new System.Drawing.Point(46, 3);
			this.LblEasting.Name = "LblEasting";
			this.LblEasting.Text = "Easting";
			// 
			// TbEasting
			// 
			this.TbEasting.Location = new System.Drawing.Point(46, 20);
			this.TbEasting.Name = "TbEasting";
			this.TbEasting.Size = new System.Drawing.Size(70, 20);
			this.TbEasting.TabIndex = 1;
			// 
			// LblNorthing
			// 
			this.LblNorthing.AutoSize = true;
			this.LblNorthing.Location = new System.Drawing.Point(122, 3);
			this.LblNorthing.Name = "LblNorthing";
			this.LblNorthing.Text = "Northing";
			// 
			// TbNorthing
			// 
			this.TbNorthing.Location = new System.Drawing.Point(122, 20);
			this.TbNorthing.Name = "TbNorthing";
			this.TbNorthing.Size = new System.Drawing.Size(80, 20);
			this.TbNorthing.TabIndex = 2;
			// 
			// ControlUTMcoordinates
			// 
			this.Controls.Add(this.LblZone);
			this.Controls.Add(this.TbZone);
			this.Controls.Add(this.LblEasting);
			this.Controls.Add(this.TbEasting);
			this.Controls.Add(this.LblNorthing);
			this.Controls.Add(this.TbNorthing);
			this.Name = "ControlUTMcoordinates";
			this.Size = new System.Drawing.Size(204, 44);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
