using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace TerraIncognita
{
    public class TrackPoint : EarthPosition
    {
        /// <summary>
        /// in meters, NaN if elevation is not set
        /// </summary>
        public double elevation;
        /// <summary>
        /// UTC time for track point
        /// </summary>
        public DateTime timestamp = DateTime.MinValue;
        /// <summary>
        /// convert position (pixel position of map), is set by ShowMapControl
        /// </summary>
        public Point XY;

        public TrackPoint()
        {
        }
        public TrackPoint(EarthPosition from) : base(from)
        {
        }
    }

    /// <summary>
    /// one waypoint without history
    /// </summary>
    public class Waypoint : TrackPoint
    {
        public string name = string.Empty;
        public string description = string.Empty;
        public string symbol = string.Empty;
        /// <summary>
        /// in pixel
        /// </summary>
        public float pixResolution;
        /// <summary>
        /// show waypoint icon or not
        /// </summary>
        public bool visible;
        /// <summary>
        /// selected in map display - or not 
        /// </summary>
        public bool selected;
        /// <summary>
        /// is waypoint modified?
        /// </summary>
        public bool modified;
        /// <summary>
        /// the bitmap is always owned by this track point
        /// </summary>
        public Bitmap icon;
        public Font fontWaypointText;
        public string originalFrom = string.Empty;
        public Color colorWaypoint = Color.Empty;
        public Color colorWaypointBackground = Color.Empty;
        /// <summary>
        /// 0,1,2 scale waypoint
        /// </summary>
        public int iconScale;

        public Waypoint()
        {
        }

        public Waypoint(EarthPosition from)
            : base(from)
        {
        }

        public static bool operator ==(Waypoint wpt1, Waypoint wpt2)
        {
            // Compares name, description, symbol, elevation and position only; a NaN elevation
            // never equals, so two waypoints without elevation are unequal unless they are one
            // object.
            if (Object.ReferenceEquals(wpt1, wpt2)) return true;
            if ((object)wpt1 == null || (object)wpt2 == null) return false;
            if (wpt1.name != wpt2.name) return false;
            if (wpt1.description != wpt2.description) return false;
            if (wpt1.symbol != wpt2.symbol) return false;
            if (wpt1.elevation != wpt2.elevation) return false;
            if (wpt1.latitude != wpt2.latitude) return false;
            if (wpt1.longitude != wpt2.longitude) return false;
            return true;
        }
        public static bool operator !=(Waypoint wpt1, Waypoint wpt2)
        {
            return !(wpt1 == wpt2);
        }

        /// <summary>
        /// Equals and GetHashCode stay reference based, so == and Equals can disagree.
        /// </summary>
        public override bool Equals(object obj)
        {
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    /// <summary>
    /// one part of a track
    /// </summary>
    public class TrackSegment
    {
        public TrackPoint[] points;

        /// <summary>
        /// mean width of a pixel in meter at current position of mouse
        /// </summary>
        public float pixResolution;
        /// <summary>
        /// in meter, computed value
        /// </summary>
        private double m_length;

        /// <summary>
        /// see gpx-specification, horizontal dilution of precision of gps, default is "1" - valid GPS fix always begin a track!
        /// </summary>
        public float horizDOP = 1;

        /// <summary>
        /// The array is kept, not copied; changing it needs SetPoints to reset the cached length.
        /// </summary>
        public TrackSegment(TrackPoint[] points)
        {
            this.points = points;
        }

        public TrackSegment(TrackPoint[] points, float precision) 
            : this(points)
        {
            this.horizDOP = precision;
        }

        /// <summary>
        /// Must be used if you alter points!
        /// Segment will be modified.
        /// </summary>
        public void SetPoints(TrackPoint[] points)
        {
            this.points = points;
            this.m_length = 0;
        }

        public TrackSegment Copy()
        {
            return new TrackSegment((TrackPoint[])this.points.Clone())
                {
                    horizDOP = this.horizDOP,
                    pixResolution = this.pixResolution
                };
        }

        public double length
        {
            get
            {
                // Length 0 means not yet computed; a one point segment is recomputed on every
                // read.
                if (this.m_length == 0)
                {
                    Ellipsoid ell = new Ellipsoid();
                    ell.position = this.points[0];
                    for (int i = 1; i < this.points.Length; i++)
                    {
                        // Alternating slots keep one endpoint as the previous point, so each step
                        // measures the distance between neighbours i-1 and i.
                        if (i % 2 == 0)
                            ell.position = this.points[i];
                        else
                            ell.position2 = this.points[i];
                        m_length += ell.GetDistance();
                    }
                }
                return this.m_length;
            }
        }
    }

    /// <summary>
    /// OSM: Route, gpx: Track
    /// </summary>
    public class Track
    {
        public TrackSegment[] segments;
        public string name = string.Empty;
        public string description = string.Empty;
        public string originalFrom = string.Empty;
        /// <summary>
        /// show the track or not
        /// </summary>
        public bool visible;
        /// <summary>
        /// Color representing this track.
        /// </summary>
        public System.Drawing.Color color;
        /// <summary>
        /// is this track selected?
        /// </summary>
        public bool selected;
        /// <summary>
        /// does this track differ from the file on harddisc?
        /// </summary>
        public bool modified;

        /// <summary>
        /// if valid (-1): from where to where is this track selected in map view
        /// </summary>
        public int selectionFrom, selectionTo;

        public bool invalidateXY;

        public float length
        {
            get
            {
                double dist = 0;
                for (int i = 0; i < segments.Length; i++)
                    dist += segments[i].length;
                return (float)dist;
            }
        }

        public Track Copy()
        {
            Track t = new Track();
            t.name = this.name;
            t.description = this.description;
            t.originalFrom = this.originalFrom;
            t.segments = new TrackSegment[this.segments.Length];
            for (int i = 0; i < this.segments.Length; i++)
                t.segments[i] = this.segments[i].Copy();
            t.visible = this.visible;
            t.color = this.color;
            t.selected = this.selected;
            t.modified = this.modified;
            t.selectionFrom = this.selectionFrom;
            t.selectionTo = this.selectionTo;
            t.invalidateXY = this.invalidateXY;

            return t;
        }

        public void ReducePoints(double tolerance)
        {
            foreach (TrackSegment seg in this.segments)
            {
                // a map with same extend as map in map view
                Ellipsoid map = new Ellipsoid();
                map.position = seg.points[seg.points.Length / 2];
                // calc the destination of 1º latitude [m]
                map.GetDestinationPoint(1, 0);
                double p = map.latitude2 - map.latitude;
                // calc the destination of 1º longitude [m]
                map.GetDestinationPoint(1, 90);
                double q = map.longitude2 - map.longitude;

                // compute points in segment coordinate scale
                Geometrics.Point[] pts = new TerraIncognita.Geometrics.Point[seg.points.Length];
                for (int i = 0; i < seg.points.Length; i++)
                    pts[i] = new TerraIncognita.Geometrics.Point(seg.points[i].longitude / q, seg.points[i].latitude / p);

                bool[] destflag = new bool[pts.Length];
                for (int i = 0; i < destflag.Length; i++)
                    destflag[i] = false;
                // The endpoints are always kept; simplifyDP marks the others to keep.
                destflag[0] = true;
                destflag[destflag.Length - 1] = true;
                Geometrics.PolyMath.simplifyDP(tolerance, pts, 0, pts.Length - 1, destflag);

                // count retained points
                int nrRetained = 0;
                for (int i = 0; i < destflag.Length; i++)
                    if (destflag[i])
                        nrRetained++;

                // retain the points
                TrackPoint[] ptAry = new TrackPoint[nrRetained];
                nrRetained = 0;
                for (int i = 0; i < destflag.Length; i++)
                    if (destflag[i])
                        ptAry[nrRetained++] = seg.points[i];
                // SetPoints resets the cached length for the thinned segment.
                seg.SetPoints(ptAry);
            }
            this.modified = true;
        }

    }
}
