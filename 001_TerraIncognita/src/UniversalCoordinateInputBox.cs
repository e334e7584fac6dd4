/*
 * Edits one position in a user control, either as UTM or as signed latitude and longitude, and
 * converts between degrees and easting/northing on a datum's ellipsoid with a transverse Mercator
 * class. The control builds its child editors only in OnLoad, chosen by Format, so Format must be
 * set before loading. A Position assigned earlier is copied into the editors there and then
 * cleared. The first read of Position afterwards builds an EarthPosition from the editors and
 * keeps returning that object until Position is set again. TM takes the ellipsoid from its
 * constructor, but central meridian, false offsets and scale factor start at zero and must be set
 * before converting.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TerraIncognita
{
    internal class UniversalCoordinateInputBox : UserControl
    {
        private ControlUTMcoordinates CtlUTM;
        private ControlDegreesMinutesSeconds CtlPosLatitude;
        private ControlDegreesMinutesSeconds CtlPosLongitude;
        /// <summary>
        /// is a EarthPosition. For UTM this is not visible, but the result is also a EarthPosition
        /// </summary>
        private EarthPosition m_position = null;
        private System.ComponentModel.IContainer components;
        private GroupBox groupBox1;
        /// <summary>
        /// Only "UTM" selects the UTM editor; any other value gives latitude/longitude editors. The
        /// Position getter reads it again, so changing it after load makes a first read find no
        /// matching editor and return an EarthPosition with its coordinates left as constructed.
        /// </summary>
        public string Format = "D";

        public UniversalCoordinateInputBox()
        {
            InitializeComponent();
        }
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            switch (Format)
            {
                case "UTM":
                    CtlUTM = new ControlUTMcoordinates();
                    CtlUTM.Location = new Point(6, 19);
                    CtlUTM.Name = "CtlUTM";

                    this.groupBox1.Controls.Add(CtlUTM);
                    this.groupBox1.Text = "UTM";
                    // The group box is sized to its child plus a 6-pixel margin, and the control
                    // then takes the group box's size.
                    this.groupBox1.ClientSize = new Size(CtlUTM.Right + 6, CtlUTM.Bottom + 6);
                    break;
                default:
                    CtlPosLatitude = new ControlDegreesMinutesSeconds();
                    CtlPosLongitude = new ControlDegreesMinutesSeconds();
                    CtlPosLatitude.Location = new System.Drawing.Point(6, 19);
                    CtlPosLatitude.Name = "CtlPosLatitude";
                    CtlPosLatitude.TabIndex = 0;
                    // Longitude sits 6 pixels to the right of latitude, on the same row.
                    CtlPosLongitude.Location = new System.Drawing.Point(CtlPosLatitude.Right + 6, CtlPosLatitude.Top);
                    CtlPosLongitude.Name = "CtlPosLongitude";
                    CtlPosLongitude.TabIndex = 1;

                    this.groupBox1.Controls.Add(CtlPosLatitude);
                    this.groupBox1.Controls.Add(CtlPosLongitude);
                    this.groupBox1.Text = "Latitude / Longitude";
                    this.groupBox1.ClientSize = new Size(CtlPosLongitude.Right + 6, CtlPosLongitude.Bottom + 6);

                    // Longitude is limited to ±180 and latitude to ±90. Positive values are
                    // labelled N and E, negative values S and W.
                    this.CtlPosLongitude.Minimum = -180;
                    this.CtlPosLongitude.Maximum = 180;
                    this.CtlPosLatitude.Minimum = -90;
                    this.CtlPosLatitude.Maximum = 90;
                    this.CtlPosLatitude.LabelPositive = "N";
                    this.CtlPosLatitude.LabelNegative = "S";
                    this.CtlPosLongitude.LabelPositive = "E";
                    this.CtlPosLongitude.LabelNegative = "W";
                    break;
            }
            this.Size = this.groupBox1.Size;

            // A position assigned before load is pushed into the editors, then cleared so the
            // getter reads the editors instead.
            if (m_position != null)
                switch (Format)
                {
                    case "UTM":
                        CtlUTM.Latitude = m_position.latitude;
                        CtlUTM.Longitude = m_position.longitude;
                        break;
                    default:
                        CtlPosLatitude.Value = m_position.latitude;
                        CtlPosLongitude.Value = m_position.longitude;
                        break;
                }
            m_position = null;
        }

        public EarthPosition Position
        {
            get
            {
                // Read once from the editors and then reused. A value assigned after load is
                // returned as it is and is not shown in the editors.
                if (m_position == null)
                {
                    m_position = new EarthPosition();
                    switch (Format)
                    {
                        case "UTM":
                            if (CtlUTM != null)
                                {
                                    m_position.latitude = CtlUTM.Latitude;
                                    m_position.longitude = CtlUTM.Longitude;
                                }
                            break;
                        default:
                            if (CtlPosLatitude != null && CtlPosLongitude != null)
                            {
                                m_position.latitude = CtlPosLatitude.Value;
                                m_position.longitude = CtlPosLongitude.Value;
                            }
                            break;
                    }
                }
                return m_position;
            }
            set
            {
                this.m_position = value;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Location = new System.Drawing.Point(0, 0);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(216, 118);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "name";
            // 
            // UniversalCoordinateInputBox
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.groupBox1);
            this.Name = "UniversalCoordinateInputBox";
            this.Size = new System.Drawing.Size(243, 141);
            this.ResumeLayout(false);
        }
    }

    public class TM
    {
        protected double sm_a;
        protected double sm_b;
        protected double sm_EccSquared;
        private double ei2;

        protected double m_CentralMeridian;
        protected double m_FalseEasting;
        protected double m_FalseNorthing;
        protected double m_ScaleFactor;

        public TM(MapDatumUtils.stMapDatum MapDatum)
        {
            sm_a = MapDatum.earthSemiMajorAxis;
            sm_b = MapDatum.earthSemiMinorAxis;
            sm_EccSquared = MapDatum.earthEccentricitySquared;
            //  Second Eccentricity Squared
            ei2 = sm_EccSquared / (1 - sm_EccSquared);
        }

        /// <summary>
        /// Meridian arc length from the equator to latitude phi in radians, as a series in n = (a −
        /// b)/(a + b) with terms up to n^5. The result is in the units of the semi-axes, and phi =
        /// 0 gives 0 because every sine vanishes.
        /// </summary>
        protected double ArcLengthOfMeridian(double phi)
        {
            double n = (sm_a - sm_b) / (sm_a + sm_b);
            double n2 = n * n;
            double n4 = n2 * n2;

            double alpha = (sm_a + sm_b) / 2.0 * (1.0 + n2 / 4.0 + n4 / 64.0);
            double beta = -3.0 * n / 2.0 + 9.0 * n2 * n / 16.0 + -3.0 * n4 * n / 32.0;
            double gamma = 15.0 * n2 / 16.0 + -15.0 * n4 / 32.0;
            double delta = -35.0 * n2 * n / 48.0 + 105.0 * n4 * n / 256.0;
            double epsilon = 315.0 * n4 / 512.0;
            double arclengthOfMeridian = alpha * (phi + beta * Math.Sin(2.0 * phi)
                + gamma * Math.Sin(4.0 * phi)
                + delta * Math.Sin(6.0 * phi)
                + epsilon * Math.Sin(8.0 * phi));
            return arclengthOfMeridian;
        }

        /// <summary>
        /// Inverts ArcLengthOfMeridian. Dividing y by the same alpha gives an approximate latitude,
        /// and the sine series corrects it to the latitude, in radians, whose meridian arc is y. y
        /// = 0 gives 0.
        /// </summary>
        protected double FootpointLatitude(double y)
        {
            double n = (sm_a - sm_b) / (sm_a + sm_b);
            double alpha_ = (sm_a + sm_b) / 2.0
            * (1 + Math.Pow(n, 2) / 4 + Math.Pow(n, 4) / 64);
            double y_ = y / alpha_;
            double beta_ = 3.0 * n / 2.0 + -27.0 * Math.Pow(n, 3) / 32.0
                + 269.0 * Math.Pow(n, 5) / 512.0;
            double gamma_ = 21.0 * Math.Pow(n, 2) / 16.0
                + -55.0 * Math.Pow(n, 4) / 32.0;
            double delta_ = 151.0 * Math.Pow(n, 3) / 96.0
                + -417.0 * Math.Pow(n, 5) / 128.0;
            double epsilon_ = 1097.0 * Math.Pow(n, 4) / 512.0;
            double footpointLatitude = y_ + beta_ * Math.Sin(2.0 * y_)
                    + gamma_ * Math.Sin(4.0 * y_)
                    + delta_ * Math.Sin(6.0 * y_)
                    + epsilon_ * Math.Sin(8.0 * y_);
            return footpointLatitude;
        }

        /// <summary>
        /// Angles are in radians. Returns x and y in ellipsoid units before scale factor and false
        /// offsets, with x east of the central meridian lambda0 and y from the equator. N is the
        /// prime-vertical radius of curvature, written as a²/(b·√(1 + η²)) with η² = nu2. On the
        /// central meridian l = 0, so x = 0 and y is the meridian arc.
        /// </summary>
        protected void MapLatLonToXY(double phi, double lambda, double lambda0, out double x, out double y)
        {
            double nu2 = ei2 * Math.Pow((Math.Cos(phi)), 2.0);
            double N = Math.Pow(sm_a, 2.0) / (sm_b * Math.Sqrt(1 + nu2));
            //	Precalculate t
            double t = Math.Tan(phi);
            double t2 = t * t;
            //	Precalculate l
            double l = lambda - lambda0;
            //	Precalculate coefficients for l**n in the equations
            double l3Coef = 1.0 - t2 + nu2;
            double l4Coef = 5.0 - t2 + 9 * nu2 + 4.0 * (nu2 * nu2);
            double l5Coef = 5.0 - 18.0 * t2 + (t2 * t2) + 14.0 * nu2
                     - 58.0 * t2 * nu2;
            double l6Coef = 61.0 - 58.0 * t2 + (t2 * t2) + 270.0 * nu2
                       - 330.0 * t2 * nu2;
            double l7Coef = 61.0 - 479.0 * t2 + 179.0 * (t2 * t2) - t2 * t2 * t2;
            double l8Coef = 1385.0 - 3111.0 * t2 + 543.0 * (t2 * t2) - t2 * t2 * t2;
            //	Calculate easting (x)
            x = N * Math.Cos(phi) * l
                      + N / 6.0 * Math.Pow(Math.Cos(phi), 3.0) * l3Coef * Math.Pow(l, 3.0)
                      + N / 120.0 * Math.Pow(Math.Cos(phi), 5.0) * l5Coef * Math.Pow(l, 5.0)
                      + N / 5040.0 * Math.Pow(Math.Cos(phi), 7.0) * l7Coef * Math.Pow(l, 7.0);
            //	Then northing (y)
            y = ArcLengthOfMeridian(phi)
                      + t / 2.0 * N * Math.Pow(Math.Cos(phi), 2.0) * Math.Pow(l, 2.0)
                      + t / 24.0 * N * Math.Pow(Math.Cos(phi), 4.0) * l4Coef * Math.Pow(l, 4.0)
                      + t / 720.0 * N * Math.Pow(Math.Cos(phi), 6.0) * l6Coef * Math.Pow(l, 6.0)
                      + t / 40320.0 * N * Math.Pow(Math.Cos(phi), 8.0) * l8Coef * Math.Pow(l, 8.0);
        }
        /// <summary>
        /// Inverse of MapLatLonToXY for unscaled, offset-free x and y. Latitude starts at the
        /// footpoint latitude and takes even powers of x; longitude takes odd powers and is
        /// relative to the central meridian; both are in radians. The outputs come longitude first.
        /// At x = 0 the result is the footpoint latitude and longitude 0.
        /// </summary>
        protected void MapXYToLatLon(double x, double y, out double longitude, out double latitude)
        {
            // Get the value of phif, the footpoint latitude.
            double phif = FootpointLatitude(y);

            //  Precalculate cos
            double cosphif = Math.Cos(phif);

            //  Precalculate Nf
            double Nf = Math.Pow(sm_a, 2.0) / (sm_b * Math.Sqrt(1 + ei2 * Math.Pow(cosphif, 2.0)));

            // Precalculate tf
            double tf = Math.Tan(phif);
            double t2f = tf * tf;
            double t4f = t2f * t2f;

            // Precalculate fractional coefficients for x**n in the equations
            // below to simplify the expressions for latitude and longitude.
            double Nfpow = Nf;
            // Nfpow is multiplied by Nf once per step, so each fraction divides by the matching
            // power of Nf without a Pow call.
            double x1frac = 1.0 / (Nfpow * cosphif);

            Nfpow *= Nf;   //now equals Nf**2)
            double x2frac = tf / (2.0 * Nfpow);

            Nfpow *= Nf;   //now equals Nf**3)
            double x3frac = 1.0 / (6.0 * Nfpow * cosphif);

            Nfpow *= Nf;   //now equals Nf**4)
            double x4frac = tf / (24.0 * Nfpow);

            Nfpow *= Nf;   //now equals Nf**5)
            double x5frac = 1.0 / (120.0 * Nfpow * cosphif);

            Nfpow *= Nf;   //now equals Nf**6)
            double x6frac = tf / (720.0 * Nfpow);

            Nfpow *= Nf;   //now equals Nf**7)
            double x7frac = 1.0 / (5040.0 * Nfpow * cosphif);

            Nfpow *= Nf;   //now equals Nf**8)
            double x8frac = tf / (40320.0 * Nfpow);

            // Precalculate polynomial coefficients for x**n.
            // -- x**1 does not have a polynomial coefficient.
            double te2 = ei2 * Math.Pow(cosphif, 2.0);
            double x2poly = -1.0 - te2;
            double x3poly = -1.0 - 2 * t2f - te2;
            double x4poly = 5.0 + 3.0 * t2f + 6.0 * te2 - 6.0 * t2f * te2
                - 3.0 * (te2 * te2) - 9.0 * t2f * (te2 * te2);
            double x5poly = 5.0 + 28.0 * t2f + 24.0 * t4f + 6.0 * te2 + 8.0 * t2f * te2;
            double x6poly = -61.0 - 90.0 * t2f - 45.0 * t4f - 107.0 * te2
                + 162.0 * t2f * te2;
            double x7poly = -61.0 - 662.0 * t2f - 1320.0 * t4f - 720.0 * (t4f * t2f);
            double x8poly = 1385.0 + 3633.0 * t2f + 4095.0 * t4f + 1575 * (t4f * t2f);

            // Calculate latitude
            latitude = phif + x2frac * x2poly * (x * x)
                + x4frac * x4poly * Math.Pow(x, 4.0)
                + x6frac * x6poly * Math.Pow(x, 6.0)
                + x8frac * x8poly * Math.Pow(x, 8.0);

            // Calculate longitude
            longitude = x1frac * x + x3frac * x3poly * Math.Pow(x, 3.0)
                + x5frac * x5poly * Math.Pow(x, 5.0)
                + x7frac * x7poly * Math.Pow(x, 7.0);
        }

        /// <summary>
        /// In degrees; converted to radians on each call.
        /// </summary>
        public double CentralMeridian
        {
            get { return m_CentralMeridian; }
            set { m_CentralMeridian = value; }
        }
        public double FalseEasting
        {
            get { return m_FalseEasting; }
            set { m_FalseEasting = value; }
        }
        public double FalseNorthing
        {
            get { return m_FalseNorthing; }
            set { m_FalseNorthing = value; }
        }
        /// <summary>
        /// Multiplies projected distances. At its default of zero, LatLon2EasNor gives only the
        /// false offsets and EasNor2LatLon divides by zero.
        /// </summary>
        public double ScaleFactor
        {
            get { return m_ScaleFactor; }
            set { m_ScaleFactor = value; }
        }

        public void LatLon2EasNor(double longitude, double latitude, out double easting, out double northing)
        {
            // Takes longitude first but passes latitude first to MapLatLonToXY, after converting
            // degrees to radians; the unscaled result is then scaled and offset. Example: a point
            // on the equator at the central meridian gives easting = FalseEasting and northing =
            // FalseNorthing.
            MapLatLonToXY(latitude / 180 * Math.PI, longitude / 180 * Math.PI, m_CentralMeridian / 180 * Math.PI, out easting, out northing);
            easting = easting * m_ScaleFactor + m_FalseEasting;
            northing = northing * m_ScaleFactor + m_FalseNorthing;
        }
        public void EasNor2LatLon(double easting, double northing, out double longitude, out double latitude)
        {
            // Undoes LatLon2EasNor in reverse order, removing the offsets before dividing out the
            // scale.
            easting -= m_FalseEasting;
            easting /= m_ScaleFactor;
            northing -= m_FalseNorthing;
            northing /= m_ScaleFactor;
            MapXYToLatLon(easting, northing, out longitude, out latitude);
            // Converts radians back to degrees, then adds the central meridian, already in
            // degrees, to the relative longitude.
            longitude = longitude / Math.PI * 180 + m_CentralMeridian;
            latitude = latitude / Math.PI * 180;
        }
    }
}
