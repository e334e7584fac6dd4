/*
 * Talks to older Garmin GPS receivers over a serial port, downloading and uploading waypoints and
 * tracks as packed binary records. Underneath, WriteP000 and ReadP000 frame packets between DLE
 * and DLE ETX with doubled DLE bytes, WriteL and ReadL add the size byte and checksum, and each
 * packet is answered with an ACK or NAK packet. GetProductData, reached through PresenceCheck,
 * reads the device's protocol array and sets the packet IDs, command numbers and record-format
 * numbers that later transfers switch on; before that they are 0 and the format switches match
 * nothing. The track and waypoint methods hold isBusy while they run, open the port at 9600 baud,
 * treat a closed FormWait as a cancel, and close any port still open in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Drawing;
using System.IO;
using System.Threading;

namespace GarminOldDevice
{
    /// <summary>
    /// Holds the state of one serial link between calls: the port name, the open port, the receive
    /// buffer, the busy flag and the negotiated protocol tables, all shared by the methods below.
    /// </summary>
    class GarminSerialProtocol
    {
        #region Public Constructors
        /// <summary>
        /// Only stores the port name; nothing is opened until a transfer runs. High speed starts
        /// off, so every transfer stays at 9600 baud unless a caller sets HighSpeedEnabled.
        /// </summary>
        public GarminSerialProtocol(string name)
        {
            m_portName = name;
            isHighSpeed = false;
            HighSpeedEnabled=false;
        }
        #endregion
        #region Public Methods

        /// <summary>
        /// True while a transfer holds the port; the track and waypoint methods return early, with
        /// null or nothing, when it is set.
        /// </summary>
        public bool IsBusy { get { return isBusy; } }
        /// <summary>
        /// Device times count seconds from 00:00 UTC on 31 Dec 1989. A tick is 100 ns, so seconds
        /// times 10,000,000 gives ticks counted from 1 Jan of year 1, and adding 726466 days moves
        /// that origin to the device's. Example: 86400 gives 1 Jan 1990 00:00 UTC. The two sentinel
        /// values stand for no time and give DateTime.MinValue.
        /// </summary>
        public static DateTime ConvertTime(UInt32 value)
        {
            if (value == uint.MaxValue || value == 0x7FFFFFFF) return DateTime.MinValue;
            DateTime res = new DateTime((long)value * 10 * 1000 * 1000, DateTimeKind.Utc);
            res = res.AddDays(726466); // from 31 Dec 1989
            return res;
        }
        /// <summary>
        /// Inverse of the other overload: converts to UTC, moves the origin back by the same 726466
        /// days and divides the ticks down to whole seconds, dropping any fraction. Example: 1 Jan
        /// 1990 00:00 UTC gives 86400. Dates before 1990, DateTime.MinValue among them, give
        /// 0x7FFFFFFF, which the other overload reads back as MinValue.
        /// </summary>
        public static UInt32 ConvertTime(DateTime value)
        {
            if (value.Year < 1990) return 0x7FFFFFFFU;
            value = value.ToUniversalTime();
            value = value.AddDays(-726466); // from 31 Dec 1989
            return (UInt32)(value.Ticks / (10 * 1000 * 1000));
        }
        /// <summary>
        /// Queries the product data and protocol array, keeps the product data in PrData and
        /// returns its first description as name. Returns false only when the port cannot be opened
        /// or the first reply is not product data. While another transfer runs it skips the query
        /// and answers from product data read earlier, returning true with a null name if none was
        /// ever read.
        /// </summary>
        public bool PresenceCheck(out string name)
        {
            name = null;
            if (!isBusy)
            {
                isBusy = true;
                try
                {
                    Protocol_Data_Type[] prot;
                    // GetProductData also applies the protocol array through SetProtocols; the
                    // returned array itself is not kept, but every later transfer depends on the
                    // fields it set.
                    if (!GetProductData(out PrData, out prot)) return false;
                }
                finally
                {
                    isBusy = false;
                    // A transfer that broke off lets the port go too.
                    if (m_port != null) CloseP000();
                }
            }
            // descriptions comes from a split on NUL, so it has at least one entry, which may be
            // empty.
            if (PrData!=null) name = PrData.descriptions[0];
            return true;
        }
        /// <summary>
        /// Returns the downloaded tracks, or null when busy, when the port cannot be opened, on a
        /// bad reply or when the completion packet does not arrive. The finally block clears
        /// isBusy, closes FormWait and closes the port if the inner call left it open, for example
        /// after an exception.
        /// </summary>
        public List<stTrack> GetTracks()
        {
            if (isBusy) return null;
            isBusy = true;
            try
            {
                // The inner transfer reads FormWait.IsClosed as its cancel flag and writes
                // progress into FormWait.Message, so the form is created before the transfer
                // starts.
                FormWait.Create();
                List<stTrack> tracks;
                if (GetTracks(out tracks)) return tracks;
            }
            finally 
            { 
                isBusy = false; 
                FormWait.Close(); 
                if (m_port != null) CloseP000();
            }
            return null;
        }
        /// <summary>
        /// Returns the downloaded waypoints, or null when busy or when the transfer fails; cleanup
        /// in finally matches GetTracks.
        /// </summary>
        public stWaypoint[] GetWaypoints()
        {
            if (isBusy) return null;
            isBusy = true;
            try
            {
                
                stWaypoint[] wpt;
                FormWait.Create();
                // Records that DecodeWaypoint cannot read are left out of the array rather than
                // failing the whole download.
                if (GetWaypoints(out wpt)) return wpt;
            }
            finally
            {
                isBusy = false;
                FormWait.Close();
                if (m_port != null) CloseP000();
            }
            return null;
        }
        /// <summary>
        /// Uploads the given waypoints in the format the device announced. Returns nothing: the
        /// result of WriteWaypoints is not passed on, and a busy instance simply returns.
        /// </summary>
        public void SetWaypoints(stWaypoint[] waypoints)
        {
            if (isBusy) return;
            isBusy = true;
            try
            {

                FormWait.Create();
                WriteWaypoints(waypoints);
            }
            finally
            {
                isBusy = false;
                FormWait.Close();
                if (m_port != null) CloseP000();
            }
        }
        /// <summary>
        /// Uploads the given tracks in the announced header and point formats; like SetWaypoints it
        /// reports no result and returns at once when busy.
        /// </summary>
        public void SetTracks(List<stTrack> tracks)
        {
            if (isBusy) return;
            isBusy = true;
            try
            {

                FormWait.Create();
                WriteTracks(tracks);
            }
            finally
            {
                isBusy = false;
                FormWait.Close();
                if (m_port != null) CloseP000();
            }
        }
        

        #endregion
        #region Public Enums
        /// <summary>
        /// Latitude and longitude as the device's signed 32-bit integers; the code copies them
        /// between records as they are, with no unit conversion anywhere in this class.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class Semicircle_Type
        {
            public Int32 lat;
            public Int32 lon;
        }
        /// <summary>
        /// Position as two doubles, used only by the position and PVT record layouts below.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private class Radian_Type
        {
            public double lat;
            public double lon;
        }
        /// <summary>
        /// Format-neutral waypoint that DecodeWaypoint fills and EncodeWaypoint reads. Each record
        /// format uses only some of these fields; the rest keep their defaults, null strings, zero
        /// numbers and Color.Empty.
        /// </summary>
        public struct stWaypoint
        {
            public string ident;
            public Semicircle_Type position;
            public string comment;
            /// <summary>
            /// Symbol name as spelled in the Symbol or Symbol103 enum, or null after decoding when
            /// the code has no name. EncodeWaypoint calls ToLower on it, so it must be non-null
            /// when uploading.
            /// </summary>
            public string symbol;
            public Byte dspl;
            public Byte wpt_class;
            public string subclass;
            /// <summary>
            /// Set from the record's colour code through Byte2Color; only formats 107 to 110 carry
            /// a colour.
            /// </summary>
            public Color color;
            public byte attr;
            public float alt;
            public float dpth;
            public float dist;
            public string state;
            public string cc;
            public string addr;
            public string cross_road;
            public string city;
            public string facility;
        }
        /// <summary>
        /// One track as GetTracks returns it and SetTracks takes it; visible, color and ident come
        /// from the header record when the format has one.
        /// </summary>
        public class stTrack
        {
            public bool visible;
            public Color color;
            public string ident;
            /// <summary>
            /// Must be non-null for uploads, since WriteTracks counts and walks it for every track.
            /// </summary>
            public List<stTrackPoint> points ;
        }
        /// <summary>
        /// One track point in format-neutral form; formats that lack altitude, depth or a segment
        /// flag leave those fields at their defaults.
        /// </summary>
        public class  stTrackPoint
        {
            public Semicircle_Type position ;
            /// <summary>
            /// Raw device seconds; ConvertTime turns this into a DateTime.
            /// </summary>
            public uint time ;
            public float alt;
            public float depth ;
            /// <summary>
            /// Marks the first point of a segment. Only point formats 300 to 302 have a flag for it
            /// on the wire; for 303 and 304 GetTracks sets it on a track's first point only.
            /// </summary>
            public bool new_segment ;

        }

        #endregion

        #region Private Constants

        #region L000 Physical Layer Packet Pids
        /* Pids related to Layer 0 protocol */
	    private enum L000 : int {
		    /// <summary>
		    /// These physical-layer IDs do not depend on the link protocol. GetProductData sends
		    /// Pid_Product_Rqst and reads Pid_Product_Data and Pid_Protocol_Array, and
		    /// ChangeBaudrate checks its reply against 0xFC, the same value as Pid_Baud_Rates.
		    /// </summary>
		    Pid_Baud_Rates = 252,		/* Tx */
		    Pid_Protocol_Array = 253,	/* Tx, Physical Layer */
            Pid_Product_Rqst = 254,		/* Rx */
		    Pid_Product_Data = 255,		/* Tx, Physical Layer */
		    Pid_Ext_Product_Data = 248	/* Tx, Physical Layer */
	    }
        #endregion
        #region Product IDs
        /// <summary>
        /// Several names share one value, for example GPS_12 and GPS_12_XL are both 77, so an ID
        /// alone does not single out a model and Enum.GetName can return only one of the names.
        /// </summary>
        private enum DeviceProductID : int
        {
            GNC_250 = 52,
            GNC_250_XL = 64,
            GNC_300 = 33,
            GNC_300_XL = 98,
            GPS_12 = 77,
            GPS_12_ = 87,
            GPS_12__ = 96,
            GPS_12_XL = 77,
            GPS_12_XL_ = 96,
            GPS_12_XL_Chinese = 106,
            GPS_12_XL_Japanese = 105,
            GPS_120 = 47,
            GPS_120_Chinese = 55,
            GPS_120_XL = 74,
            GPS_125_Sounder = 61,
            GPS_126 = 95,
            GPS_126_Chinese = 100,
            GPS_128 = 95,
            GPS_128_Chinese = 100,
            GPS_150 = 20,
            GPS_150_XL = 64,
            GPS_155 = 34,
            GPS_155_XL = 98,
            GPS_165 = 34,
            GPS_38 = 41,
            GPS_38_Chinese = 56,
            GPS_38_Japanese = 62,
            GPS_40 = 31,
            GPS_40_ = 41,
            GPS_40_Chinese = 56,
            GPS_40_Japanese = 62,
            GPS_45 = 31,
            GPS_45_ = 41,
            GPS_45_Chinese = 56,
            GPS_45_XL = 41,
            GPS_48 = 96,
            GPS_50 = 7,
            GPS_55 = 14,
            GPS_55_AVD = 15,
            GPS_65 = 18,
            GPS_75 = 13,
            GPS_75_ = 23,
            GPS_75__ = 42,
            GPS_85 = 25,
            GPS_89 = 39,
            GPS_90 = 45,
            GPS_92 = 112,
            GPS_95 = 24,
            GPS_95_ = 35,
            GPS_95_AVD = 22,
            GPS_95_AVD_ = 36,
            GPS_95_XL = 36,
            GPS_II = 59,
            GPS_II_Plus = 73,
            GPS_II_Plus_ = 97,
            GPS_III = 72,
            GPS_III_Pilot = 71,
            GPSCOM_170 = 50,
            GPSCOM_190 = 53,
            GPSMAP_130 = 49,
            GPSMAP_130_Chinese = 76,
            GPSMAP_135_Sounder = 49,
            GPSMAP_175 = 49,
            GPSMAP_195 = 48,
            GPSMAP_205 = 29,
            GPSMAP_205_ = 44,
            GPSMAP_210 = 29,
            GPSMAP_215 = 88,
            GPSMAP_220 = 29,
            GPSMAP_225 = 88,
            GPSMAP_230 = 49,
            GPSMAP_230_Chinese = 76,
            GPSMAP_235_Sounder = 49
        }
        #endregion
        #region Ack and Nak packet
        /// <summary>
        /// DLE and ETX delimit frames in WriteP000 and ReadP000; ACK and NAK are the packet IDs
        /// that sendAckNak sends and waitAckNak expects.
        /// </summary>
        private enum P000 : int
        {
            DLE = 0x10,
            ETX = 0x03,
            ACK = 0x06,
            NAK = 0x15
        }
        #endregion
        #region Link Protocol
        /// <summary>
        /// Tag byte of each 3-byte entry in the protocol array, which SetProtocols switches on. The
        /// physical tag is present in the array but SetProtocols takes no action for it.
        /// </summary>
        private enum ProtocolTag
        {
            Tag_Phys_Prot_Id = 0x50,
            Tag_Link_Prot_Id = 0x4C,
            Tag_Appl_Prot_Id = 0x41,
            Tag_Data_Type_Id = 0x44
        }
        #endregion
        #region Waypoint

        /// <summary>
        /// The record classes mirror the device's bytes field for field: Pack = 1 removes padding
        /// and sequential layout keeps declaration order, so field order, types and SizeConst
        /// values must not change. Fixed-width text fields hold ASCII padded with zeros by
        /// String2Bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private class D100_Wpt_Type
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] ident;
            public Semicircle_Type posn;
            public UInt32 unused;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40)]
            public byte[] cmnt;
        }
        /// <summary>
        /// A class derived from a sequential class is laid out with the base fields first, so this
        /// is the D100 layout with dst and smbl appended; the other derived record types below
        /// extend their bases the same way.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private class D101_Wpt_Type : D100_Wpt_Type
        {
            public Single dst;
            public Byte smbl;
        }
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private class D102_Wpt_Type : D100_Wpt_Type
        {
            public Single dst;
            public UInt16 smbl;
        }
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private class D103_Wpt_Type : D100_Wpt_Type
        {
            public Byte smbl;
            public Byte dspl;
        }
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private class D104_Wpt_Type : D100_Wpt_Type
        {
            public Single dst;
            public UInt16 smbl;
            public Byte dspl;
        }
        /// <summary>
        /// ident is a 256-byte maximum for a trailer of NUL-terminated strings. Real records are
        /// shorter: ByteArrayToStructure zero-pads them on decode, and EncodeWaypoint cuts the
        /// unused tail from the packet on encode.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private class D105_Wpt_Type
        {
            public Semicircle_Type posn;
            public UInt16 smbl;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public byte[] ident;
        }
        /// <summary>
        /// subclass starts as 13 zero bytes; EncodeWaypoint assigns a fresh 13-byte array as well.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private class D106_Wpt_Type
        {
            public Byte wpt_class;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
            public byte[] subclass = new byte[13];
            public Semicircle_Type posn;
            public UInt16 smbl;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public byte[] ident;
        }
        /// <summary>
        /// D103 fields first, then distance and a colour code read through WptColor107.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private class D107_Wpt_Type : D103_Wpt_Type
        {
            public Single dst;
            public Byte color;
        }
        /// <summary>
        /// Variable-length record: fixed fields up to cc, then ident holds up to six NUL-terminated
        /// strings that DecodeWaypoint splits into ident, comment, facility, city, addr and
        /// cross_road.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private class D108_Wpt_Type
        {
            public Byte wpt_class;
            public Byte color;
            public Byte dspl;
            public Byte attr;
            public UInt16 smbl;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 18)]
            public byte[] subclass;
            public Semicircle_Type posn;
            public Single alt;
            public Single dpth;
            public Single dist;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] state;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] cc;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public byte[] ident;
        }
        /// <summary>
        /// Same trailer as D108, with a leading dtyp byte, colour and display flags packed into
        /// dspl_color, and an ete field before the strings.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private class D109_Wpt_Type
        {
            public Byte dtyp;
            public Byte wpt_class;
            public Byte dspl_color;
            public Byte attr;
            public UInt16 smbl;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 18)]
            public byte[] subclass;
            public Semicircle_Type posn;
            public Single alt;
            public Single dpth;
            public Single dist;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] state;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] cc;
            public UInt32 ete;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public byte[] ident;
        }
        /// <summary>
        /// D109 plus temperature, time and a category field before the string trailer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private class D110_Wpt_Type
        {
            public Byte dtyp;
            public Byte wpt_class;
            public Byte dspl_color;
            public Byte attr;
            public UInt16 smbl;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 18)]
            public byte[] subclass;
            public Semicircle_Type posn;
            public Single alt;
            public Single dpth;
            public Single dist;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] state;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] cc;
            public UInt32 ete;
            public Single temp;
            public UInt32 time;
            public UInt16 wpt_cat;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public byte[] ident;
        }
        /// <summary>
        /// Waypoint category: only a 17-byte name, decoded into stWaypoint.ident.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private class D120_Wpt_Cat_Type
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
            public byte[] name;
        }
        /// <summary>
        /// Fully fixed-size record: every text field has a set width and altitude is a 16-bit
        /// integer, so uploads truncate longer strings and fractional altitudes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private class D150_Wpt_Type
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] ident;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] cc;
            public Byte wpt_class;
            public Semicircle_Type posn;
            public Int16 alt;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 24)]
            public byte[] city;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] state;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30)]
            public byte[] name;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40)]
            public byte[] cmnt;
        }
        /// <summary>
        /// Fully fixed-size record; D152 adds nothing to it, D154 appends smbl, and D155 appends
        /// dspl after that.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private class D151_Wpt_Type
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] ident;
            public Semicircle_Type posn;
            public UInt32 unused;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40)]
            public byte[] cmnt;
            public Single dst;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30)]
            public byte[] name;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 24)]
            public byte[] city;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] state;
            public Int16 alt;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] cc;
            public Byte unused2;
            public Byte wpt_class;
        }
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private class D152_Wpt_Type : D151_Wpt_Type
        {}
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private class D154_Wpt_Type : D151_Wpt_Type
        {
            public UInt16 smbl;
        }
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private class D155_Wpt_Type : D154_Wpt_Type
        {
            public Byte dspl;
        }

        /// <summary>
        /// Values of the wpt_class byte for formats 108 and later. Uploads write 0, USER_WPT;
        /// downloads copy the raw byte without looking it up.
        /// </summary>
        private enum WptClass108
        {
            USER_WPT = 0,
            AVTN_APT_WPT = 64,
            AVTN_INT_WPT = 65,
            AVTN_NDB_WPT = 66,
            AVTN_VOR_WPT = 67,
            AVTN_ARWY_WPT = 68,
            AVTN_AINT_WPT = 69,
            AVTN_ANDB_WPT = 70,
            MAP_PNT_WPT = 128,
            MAP_AREA_WPT = 129,
            MAP_INT_WPT = 130,
            MAP_ADRS_WPT = 131,
            MAP_LABEL_WPT = 132,
            MAP_LINE_WPT = 133
        }
        private enum WptClass110
        {
            user_wpt = 0,
            avtn_apt_wpt = 64,
            avtn_int_wpt = 65,
            avtn_ndb_wpt = 66,
            avtn_vor_wpt = 67,
            avtn_arwy_wpt = 68,
            avtn_aint_wpt = 69,
            avtn_andb_wpt = 70,
            map_pnt_wpt = 128,
            map_area_wpt = 129,
            map_int_wpt = 130,
            map_adrs_wpt = 131,
            map_line_wpt = 132,
        }
        /// <summary>
        /// Each format numbers its classes differently; EncodeWaypoint writes the user class from
        /// the matching table, 4 for 150, 2 for 151, and 4 for 152, 154 and 155.
        /// </summary>
        private enum WptClass150
        {
            apt_wpt_class = 0,
            int_wpt_class = 1,
            ndb_wpt_class = 2,
            vor_wpt_class = 3,
            usr_wpt_class = 4,
            rwy_wpt_class = 5,
            aint_wpt_class = 6,
            locked_wpt_class = 7
        }
        private enum WptClass151
        {
            apt_wpt_class = 0,
            vor_wpt_class = 1,
            usr_wpt_class = 2,
            locked_wpt_class = 3
        }

        private enum WptClass152
        {
            apt_wpt_class = 0,
            int_wpt_class = 1,
            ndb_wpt_class = 2,
            vor_wpt_class = 3,
            usr_wpt_class = 4,
            locked_wpt_class = 5
        }
        private enum WptClass154
        {
            apt_wpt_class = 0,
            int_wpt_class = 1,
            ndb_wpt_class = 2,
            vor_wpt_class = 3,
            usr_wpt_class = 4,
            rwy_wpt_class = 5,
            aint_wpt_class = 6,
            andb_wpt_class = 7,
            sym_wpt_class = 8,
            locked_wpt_class = 9,
        }
        private enum WptClass155
        {
            apt_wpt_class = 0,
            int_wpt_class = 1,
            ndb_wpt_class = 2,
            vor_wpt_class = 3,
            usr_wpt_class = 4,
            locked_wpt_class = 5,
        }

    /// <summary>
    /// Symbol codes of formats 103 and 107. Names are matched by text in both directions, so
    /// renaming a member changes what is sent and read; dot is the fallback on upload.
    /// </summary>
    private enum Symbol103
    {
        dot = 0,
        house = 1,
        gas = 2,
        car = 3,
        fish = 4,
        boat = 5,
        anchor = 6,
        wreck = 7,
        exit = 8,
        skull = 9,
        flag = 10,
        camp = 11,
        circle_x = 12,
        deer = 13,
        first_aid = 14,
        back_track = 15
    }

    /// <summary>
    /// Uploads in 103 and 107 set dspl to 0, which here is dspl_name.
    /// </summary>
    private enum DisplaySymbol103 
    {
        dspl_name = 0,
        dspl_none = 1,
        dspl_cmnt = 2,
    }

    /// <summary>
    /// Symbol codes of the other formats, looked up by name as with Symbol103: decoding gives null
    /// for a code not listed, and encoding falls back to 0x12, which is wpt_dot (18) here. The
    /// numbering has gaps.
    /// </summary>
    private  enum Symbol
    {
        anchor = 0,
        bell = 1,
        diamond_grn = 2,
        diamond_red = 3,
        dive1 = 4,
        dive2 = 5,
        dollar = 6,
        fish = 7,
        fuel = 8,
        horn = 9,
        house = 10,
        knife = 11,
        light = 12,
        mug = 13,
        skull = 14,
        square_grn = 15,
        square_red = 16,
        wbuoy = 17,
        wpt_dot = 18,
        wreck = 19,
        symbol_null = 20,
        mob = 21,
        buoy_ambr = 22,
        buoy_blck = 23,
        buoy_blue = 24,
        buoy_grn = 25,
        buoy_grn_red = 26,
        buoy_grn_wht = 27,
        buoy_orng = 28,
        buoy_red = 29,
        buoy_red_grn = 30,
        buoy_red_wht = 31,
        buoy_violet = 32,
        buoy_wht = 33,
        buoy_wht_grn = 34,
        buoy_wht_red = 35,
        dot = 36,
        rbcn = 37,
        boat_ramp = 150,
        camp = 151,
        restrooms = 152,
        showers = 153,
        drinking_wtr = 154,
        phone = 155,
        first_aid = 156,
        info = 157,
        parking = 158,
        park = 159,
        picnic = 160,
        scenic = 161,
        skiing = 162,
        swimming = 163,
        dam = 164,
        controlled = 165,
        danger = 166,
        restricted = 167,
        null_2 = 168,
        ball = 169,
        car = 170,
        deer = 171,
        shpng_cart = 172,
        lodging = 173,
        mine = 174,
        trail_head = 175,
        truck_stop = 176,
        user_exit = 177,
        flag = 178,
        circle_x = 179,
        open_24hr = 180,
        fhs_facility = 181,
        bot_cond = 182,
        tide_pred_stn = 183,
        anchor_prohib = 184,
        beacon = 185,
        coast_guard = 186,
        reef = 187,
        weedbed = 188,
        dropoff = 189,
        dock = 190,
        marina = 191,
        bait_tackle = 192,
        stump = 193,
        /// <summary>
        /// Only the two ends of the custom range have names, so a code between them decodes to a
        /// null symbol.
        /// </summary>
        sym_begin_custom = 7680,
        sym_end_custom = 8191,
        is_hwy = 8192,
        us_hwy = 8193,
        st_hwy = 8194,
        mi_mrkr = 8195,
        trcbck = 8196,
        golf = 8197,
        sml_cty = 8198,
        med_cty = 8199,
        lrg_cty = 8200,
        freeway = 8201,
        ntl_hwy = 8202,
        cap_cty = 8203,
        amuse_pk = 8204,
        bowling = 8205,
        car_rental = 8206,
        car_repair = 8207,
        fastfood = 8208,
        fitness = 8209,
        movie = 8210,
        museum = 8211,
        pharmacy = 8212,
        pizza = 8213,
        post_ofc = 8214,
        rv_park = 8215,
        school = 8216,
        stadium = 8217,
        store = 8218,
        zoo = 8219,
        gas_plus = 8220,
        faces = 8221,
        ramp_int = 8222,
        st_int = 8223,
        weigh_sttn = 8226,
        toll_booth = 8227,
        elev_pt = 8228,
        ex_no_srvc = 8229,
        geo_place_mm = 8230,
        geo_place_wtr = 8231,
        geo_place_lnd = 8232,
        bridge = 8233,
        building = 8234,
        cemetery = 8235,
        church = 8236,
        civil = 8237,
        crossing = 8238,
        hist_town = 8239,
        levee = 8240,
        military = 8241,
        oil_field = 8242,
        tunnel = 8243,
        beach = 8244,
        forest = 8245,
        summit = 8246,
        lrg_ramp_int = 8247,
        lrg_ex_no_srvc = 8248,
        badge = 8249,
        cards = 8250,
        snowski = 8251,
        iceskate = 8252,
        wrecker = 8253,
        border = 8254,
        geocache = 8255,
        geocache_fnd = 8256,
        cntct_smiley = 8257,
        cntct_ball_cap= 8258,
        cntct_big_ears = 8259,
        cntct_spike= 8260,
        cntct_goatee = 8261,
        cntct_afro = 8262,
        cntct_dreads = 8263,
        cntct_female1 = 8264,
        cntct_female2 = 8265,
        cntct_female3= 8266,
        cntct_ranger = 8267,
        cntct_kung_fu = 8268,
        cntct_sumo = 8269,
        cntct_pirate = 8270,
        cntct_biker = 8271,
        cntct_alien = 8272,
        cntct_bug = 8273,
        cntct_cat= 8274,
        cntct_dog = 8275,
        cntct_pig = 8276,
        hydrant = 8282,
        flag_blue = 8284,
        flag_green= 8285,
        flag_red = 8286,
        pin_blue = 8287,
        pin_green = 8288,
        pin_red = 8289,
        block_blue= 8290,
        block_green = 8291,
        block_red = 8292,
        bike_trail = 8293,
        circle_red = 8294,
        circle_green= 8295,
        circle_blue = 8296,
        diamond_blue= 8299,
        oval_red = 8300,
        oval_green = 8301,
        oval_blue = 8302,
        rect_red = 8303,
        rect_green = 8304,
        rect_blue = 8305,
        square_blue = 8308,
        letter_a_red = 8309,
        letter_b_red = 8310,
        letter_c_red = 8311,
        letter_d_red = 8312,
        letter_a_green = 8313,
        letter_c_green = 8314,
        letter_b_green = 8315,
        letter_d_green = 8316,
        letter_a_blue = 8317,
        letter_b_blue= 8318,
        letter_c_blue = 8319,
        letter_d_blue = 8320,
        number_0_red = 8321,
        number_1_red = 8322,
        number_2_red = 8323,
        number_3_red = 8324,
        number_4_red = 8325,
        number_5_red = 8326,
        number_6_red = 8327,
        number_7_red = 8328,
        number_8_red= 8329,
        number_9_red = 8330,
        number_0_green= 8331,
        number_1_green= 8332,
        number_2_green = 8333,
        number_3_green = 8334,
        number_4_green = 8335,
        number_5_green = 8336,
        number_6_green = 8337,
        number_7_green = 8338,
        number_8_green = 8339,
        number_9_green = 8340,
        number_0_blue= 8341,
        number_1_blue = 8342,
        number_2_blue = 8343,
        number_3_blue = 8344,
        number_4_blue= 8345,
        number_5_blue = 8346,
        number_6_blue = 8347,
        number_7_blue = 8348,
        number_8_blue = 8349,
        number_9_blue = 8350,
        triangle_blue = 8351,
        triangle_green = 8352,
        triangle_red = 8353,
        food_asian =8359,
        food_deli = 8360,
        food_italian =8361,
        food_seafood = 8362,
        food_steak = 8363,
        airport = 16384,
        intersection= 16385,
        ndb = 16386,
        vor= 16387,
        heliport= 16388,
        private_field = 16389,
        soft_fld = 16390,
        tall_tower = 16391,
        short_tower = 16392,
        glider = 16393,
        ultralight = 16394,
        parachute = 16395,
        vortac= 16396,
        vordme = 16397,
        faf= 16398,
        lom = 16399,
        map = 16400,
        tacan = 16401,
        seaplane = 16402
    
    }
    /// <summary>
    /// Member names double as System.Drawing colour names for Byte2Color and Color2Byte: Red, Green
    /// and Blue match known colours, Default does not, and any colour without a matching name is
    /// uploaded as 0xFF.
    /// </summary>
    private enum WptColor107
    {
        Default = 0,
        Red = 1,
        Green = 2,
        Blue = 3
    }
    /// <summary>
    /// Used for formats 108 and 109 and for 310 track headers. Color2Byte returns 0xFF for an
    /// unmatched colour, the same value as DefaultColor here.
    /// </summary>
    private enum WptColor108
    {
        Black = 0,
        DarkRed = 1,
        DarkGreen = 2,
        Olive = 3,
        DarkBlue = 4,
        DarkMagenta = 5,
        DarkCyan = 6,
        LightGray = 7,
        DarkGray = 8,
        Red = 9,
        Green = 10,
        Yellow = 11,
        Blue = 12,
        Magenta = 13,
        Cyan = 14,
        White = 15,
        DefaultColor = 255
    }
    /// <summary>
    /// Used to decode 109 and 110 and to encode 110; values 0 to 16 fit the 5-bit colour field
    /// those formats use, Transparent included.
    /// </summary>
    private enum WptColor110
    {
        Black = 0,
        DarkRed = 1,
        DarkGreen = 2,
        Olive = 3,
        DarkBlue = 4,
        DarkMagenta = 5,
        DarkCyan = 6,
        LightGray = 7,
        DarkGray = 8,
        Red = 9,
        Green = 10,
        Yellow = 11,
        Blue = 12,
        Magenta = 13,
        Cyan = 14,
        White = 15,
        Transparent = 16
    }

    /// <summary>
    /// Uploads in format 104 write 3, dspl_smbl_name.
    /// </summary>
    private enum DisplaySymbol104
    {
        dspl_smbl_none = 0,
        dspl_smbl_only = 1,
        dspl_smbl_name = 3,
        dspl_smbl_cmnt = 5
    }
    private enum DisplaySymbol110
    {
        dspl_Smbl_Name = 0,
        dspl_Smbl_Only = 1,
        dspl_Smbl_Comment = 2
    }
    /// <summary>
    /// Uploads in format 155 write 3, which is dspl_smbl_name in this table too.
    /// </summary>
    private enum DisplaySymbol155
    {
        dspl_smbl_only = 1,
        dspl_smbl_name = 3,
        dspl_smbl_cmnt = 5
    }
    #endregion

        #region Route
    /// <summary>
    /// Route header with just a one-byte route number; D201 appends a 20-byte comment after it, and
    /// D202 instead names the route with a string of up to 256 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private class D200_Rte_Hdr_Type
    {
        public byte nmbr;
    }
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private class D201_Rte_Hdr_Type : D200_Rte_Hdr_Type
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        public byte[] cmnt;
    }
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private class D202_Rte_Hdr_Type
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public byte[] ident;
    }
    /// <summary>
    /// Route link with a 16-bit class from LinkClass202, an 18-byte subclass preset to zeros, and a
    /// name of up to 256 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private class D210_Rte_Link_Type
    {
        public ushort lclass;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 18)]
        public byte[] subclass = new byte[18];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public byte[] ident;
    }
    private enum LinkClass202
    {
        line = 0,
        link = 1,
        net = 2,
        direct = 3,
        snap = 255
    }
    #endregion
        #region Track
    /// <summary>
    /// A bool field marshals as a 4-byte value by default; UnmanagedType.U1 makes new_trk the
    /// single byte the record format has. The same attribute is used on every bool in these
    /// layouts.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private class D300_Trk_Point_Type
    {
        public Semicircle_Type posn;
        public UInt32 time;
        [MarshalAs(UnmanagedType.U1)]
        public bool new_trk;
    }
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private class D301_Trk_Point_Type
    {
        public Semicircle_Type posn;
        public UInt32 time;
        public Single alt;
        public Single dpth;
        [MarshalAs(UnmanagedType.U1)]
        public bool new_trk;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private class D302_Trk_Point_Type
    {
        public Semicircle_Type posn;
        public UInt32 time;
        public Single alt;
        public Single dpth;
        public Single temp;
        [MarshalAs(UnmanagedType.U1)]
        public bool new_trk;
    }
    /// <summary>
    /// Has no segment flag, so GetTracks marks only a track's first point as a segment start and
    /// WriteTracks sends no segment breaks in this format.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private class D303_Trk_Point_Type
    {
        public Semicircle_Type posn;
        public UInt32 time;
        public Single alt;
        public Byte heart_rate;

    }
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private class D304_Trk_Point_Type
    {
        public Semicircle_Type posn;
        public UInt32 time;
        public Single alt;
        public Single distance;
        public Byte heart_rate;
        public Byte cadence;
        [MarshalAs(UnmanagedType.U1)]
        public bool sensor;
    }

    /// <summary>
    /// Track header: display flag, colour code and a name of up to 50 characters plus its NUL in
    /// the 51-byte field; WriteTracks cuts the packet right after the NUL.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private class D310_Trk_Hdr_Type
    {
        [MarshalAs(UnmanagedType.U1)]
        public bool dspl;
        public byte color;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 51)]
        public byte[] ident;
    }
    /// <summary>
    /// Carries only a 16-bit index: GetTracks turns it into the track name, WriteTracks sends the
    /// track's position in the list.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private class D311_Trk_Hdr_Type
    {
        public UInt16 index;
    }
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private class D312_Trk_Hdr_Type : D310_Trk_Hdr_Type
    {}
    /// <summary>
    /// Colour codes for 312 headers; 0 to 16 match System.Drawing names, and 0xFF from Color2Byte
    /// equals DefaultColor.
    /// </summary>
    private enum TrkColor312
    {
        Black = 0,
        DarkRed = 1,
        DarkGreen = 2,
        Olive = 3,
        DarkBlue = 4,
        DarkMagenta = 5,
        DarkCyan = 6,
        LightGray = 7,
        DarkGray = 8,
        Red = 9,
        Green = 10,
        Yellow = 11,
        Blue = 12,
        Magenta = 13,
        Cyan = 14,
        White = 15,
        Transparent = 16,
        DefaultColor = 255
    }
        #endregion
        #region Proximity Waypoint
        /// <summary>
        /// Proximity waypoint: a D100 waypoint record followed by the alarm distance.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private class D400_Prx_Wpt_Type
        {
            public D100_Wpt_Type wpt;
            public Single dst;
        }
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private class D403_Prx_Wpt_Type
        {
            public D103_Wpt_Type wpt;
            public Single dst;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private class D450_Prx_Wpt_Type
        {
            public Int16 idx;
            public D150_Wpt_Type wpt;
            public Single dst;
        }
        #endregion
        #region Almanac
        /// <summary>
        /// Satellite almanac layouts; D501 and D551 append a health byte after their base fields,
        /// and D550 starts with a satellite ID.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private class D500_Almanac_Type
        {
            public Int16 wn;
            public Single toa;
            public Single af0;
            public Single af1;
            public Single e;
            public Single sqrta;
            public Single m0;
            public Single w;
            public Single omg0;
            public Single odot;
            public Single i;
        }
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private class D501_Almanac_Type : D500_Almanac_Type
        {
            public byte hlth;
        }
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private class D550_Almanac_Type
        {
            public Char svid;
            public Int16 wn;
            public Single toa;
            public Single af0;
            public Single af1;
            public Single e;
            public Single sqrta;
            public Single m0;
            public Single w;
            public Single omg0;
            public Single odot;
            public Single i;
        }
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private class D551_Almanac_Type : D550_Almanac_Type
        {
            public Byte hlth;
        }
        #endregion
        #region Date time
        /// <summary>
        /// Date and time layout with a 16-bit year and hour and one byte each for the rest.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private class D600_Date_Time_Type
        {
            public byte month;
            public byte day;
            public UInt16 year;
            public Int16 hour;
            public byte minute;
            public byte second;
            
        }
        #endregion
        #region Flight Book
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private class D650_Flight_Book_Record_Type
        {
            public UInt32 takeoff_time;
            public UInt32 landing_time;
            public Semicircle_Type takeoff_posn ;
            public Semicircle_Type landing_posn ;
            public UInt32 night_time;
            public UInt32 num_landings;
            public Single max_speed;
            public Single max_alt;
            public Single distance;
            [MarshalAs(UnmanagedType.U1)]
            public bool cross_country_flag;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public byte[] ident;
        }
        #endregion
        #region Position
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private class D700_Position_Type : Radian_Type
        {
        }
        #endregion
        #region PVT
        /// <summary>
        /// Position, velocity and time record; posn uses the double-based Radian_Type, unlike the
        /// integer positions elsewhere.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private class D800_Pvt_Data_Type
        {
            public Single alt;
            public Single epe;
            public Single eph;
            public Single epv;
            public Int16 fix;
            public double tow;
            public Radian_Type posn;
            public Single east;
            public Single north;
            public Single up;
            public Single msl_hght;
            public Int16 leap_scnds;
            public Int32 wn_days;
        }
        /// <summary>
        /// Values of the fix field in D800.
        /// </summary>
        private enum PositionFix
        {
            unusable = 0,
            invalid = 1,
            _2D = 2,
            _3D = 3,
            _2D_diff = 4,
            _3D_diff = 5
        }
        #endregion

        #region Packet ID and Command ID

        /// <summary>
        /// Packet IDs for the negotiated link protocol, filled by SetLinkProtocol. IDs above 255
        /// need the UInt16 fields here, while WriteL and ReadL carry a one-byte ID.
        /// </summary>
        private struct stPacketID
        {
            public byte Pid_Command_Data;
            public byte Pid_Xfer_Cmplt;
            public byte Pid_Date_Time_Data;
            public byte Pid_Position_Data;
            public byte Pid_Prx_Wpt_Data;
            public byte Pid_Records;
            public byte Pid_Rte_Hdr;
            public byte Pid_Rte_Wpt_Data;
            public byte Pid_Almanac_Data;
            public byte Pid_Trk_Data;
            public byte Pid_Wpt_Data;
            public byte Pid_Pvt_Data;
            public byte Pid_Rte_Link_Data;
            public byte Pid_Trk_Hdr;
            public byte Pid_FlightBook_Record;
            public byte Pid_Lap;
            public byte Pid_Wpt_Cat;
            public UInt16 Pid_Run;
            public UInt16 Pid_Workout;
            public UInt16 Pid_Workout_Occurrence;
            public UInt16 Pid_Fitness_User_Profile;
            public UInt16 Pid_Workout_Limits;
            public UInt16 Pid_Course;
            public UInt16 Pid_Course_Lap;
            public UInt16 Pid_Course_Point;
            public UInt16 Pid_Course_Trk_Hdr;
            public UInt16 Pid_Course_Trk_Data;
            public UInt16 Pid_Course_Limits;
            public byte Pid_Magic_Set;
            public byte Pid_Serial_Number;
            public byte Pid_Change_Baudrate;
            public byte Pid_Baudrate_Changed;
        }

        /// <summary>
        /// Command numbers for the negotiated application protocol, filled by SetCommandProtocol;
        /// WriteL_Command sends each as two bytes. A command the protocol does not list stays 0.
        /// </summary>
        private struct stCommandID
        {
            public UInt16 Cmnd_Abort_Transfer;
            public UInt16 Cmnd_Transfer_Alm;
            public UInt16 Cmnd_Transfer_Posn;
            public UInt16 Cmnd_Transfer_Prx;
            public UInt16 Cmnd_Transfer_Rte;
            public UInt16 Cmnd_Transfer_Time;
            public UInt16 Cmnd_Transfer_Trk;
            public UInt16 Cmnd_Transfer_Wpt;
            public UInt16 Cmnd_Turn_Off_Pwr;
            public UInt16 Cmnd_Start_Pvt_Data;
            public UInt16 Cmnd_Stop_Pvt_Data;
            public UInt16 Cmnd_FlightBook_Transfer;
            public UInt16 Cmnd_Transfer_Laps;
            public UInt16 Cmnd_Transfer_Wpt_Cats;
            public UInt16 Cmnd_Transfer_Runs;
            public UInt16 Cmnd_Transfer_Workouts;
            public UInt16 Cmnd_Transfer_Workout_Occurrences;
            public UInt16 Cmnd_Transfer_Fitness_User_Profile;
            public UInt16 Cmnd_Transfer_Workout_Limits;
            public UInt16 Cmnd_Transfer_Courses;
            public UInt16 Cmnd_Transfer_Course_Laps;
            public UInt16 Cmnd_Transfer_Course_Points;
            public UInt16 Cmnd_Transfer_Course_Tracks;
            public UInt16 Cmnd_Transfer_Course_Limits;
            public UInt16 Cmnd_Get_Serial_Number;
            public UInt16 Cmnd_Get_Available_Baudrates;
            public UInt16 Cmnd_Test_Transfer;
        }
        #endregion
        #endregion

        #region Private Variables
        /// <summary>
        /// Written into float fields that have no data, such as depth, distance and temperature on
        /// upload.
        /// </summary>
        private const float floatNotUsed = 1e25f;
        private string m_portName;
        /// <summary>
        /// Non-null only between OpenP000 and CloseP000. OpenP000 refuses to open while it is set,
        /// and the public finally blocks close it if a transfer left it open.
        /// </summary>
        private SerialPort m_port;
        /// <summary>
        /// True after ChangeBaudrate moved the link off 9600; CloseP000 reads it to switch the
        /// device back before closing.
        /// </summary>
        private Boolean isHighSpeed;
        /// <summary>
        /// Set by the caller; when true, track downloads and uploads ask the device for 115200 baud
        /// after the abort command. Waypoint transfers do not read it.
        /// </summary>
        public Boolean HighSpeedEnabled;
        /// <summary>
        /// Guard flag only, not a lock: it is a plain field checked and set without
        /// synchronization.
        /// </summary>
        private Boolean isBusy;

        /// <summary>
        /// Filled by hand in GetProductData from the reply bytes rather than marshaled, so it has
        /// no layout attribute.
        /// </summary>
        private class Product_Data_Type
        {
            public UInt16 product_ID;
            public Int16 software_version;
            public String[] descriptions;
        }
        /// <summary>
        /// Set by PresenceCheck and kept across calls; PresenceCheck reads its first description
        /// when asked during a busy period.
        /// </summary>
        private Product_Data_Type PrData;

        /// <summary>
        /// One entry of the protocol array: Pack = 1 makes it exactly 3 bytes, a tag then a 16-bit
        /// number, which GetProductData relies on when stepping through the array 3 bytes at a
        /// time.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private class Protocol_Data_Type
        {
            public byte tag;
            public UInt16 data;
        }
        

        /// <summary>
        /// Receive buffer kept across ReadP000 calls: bytes that arrive after the end of one packet
        /// stay here, moved to the front, for the next call. readLength is the number of valid
        /// bytes.
        /// </summary>
        private byte[] readBuffer = new byte[2048];
        private int readLength;

        // protocol variables
        private stPacketID PacketID;
        /// <summary>
        /// Together with PacketID, rebuilt by SetLinkProtocol and SetCommandProtocol; before
        /// GetProductData has run, every ID and command number is 0.
        /// </summary>
        private stCommandID CommandID;
        /// <summary>
        /// Record-format numbers chosen by SetProtocols. 0 means none was announced, which makes
        /// the format switches in DecodeWaypoint, EncodeWaypoint, GetTracks and WriteTracks match
        /// no case. SetProtocols only overwrites these, so values from an earlier device remain
        /// until replaced.
        /// </summary>
        private int TrackPointProtocol ;
        private int TrackHeaderProtocol;
        private int RouteWaypointProtocol ;
        private int RouteLinkProtocol ;
        private int RouteHeaderProtocol ;
        private int TrackProtocol;
        private int RouteProtocol ;
        private int WaypointProtocol ;
        /// <summary>
        /// The waypoint format that DecodeWaypoint and EncodeWaypoint switch on; an application
        /// entry 100 followed by data entry 108 sets it to 108.
        /// </summary>
        private int WaypointDataProtocol  ;
        private int AlmanacProtocol ;
        private int AlmanacDataProtocol ;
        #endregion

        #region Private Methods
        #region Structure delegation
        /// <summary>
        /// Copies a packed record out of bytes into a new T by pinning the array and letting the
        /// marshaler read T's layout from offset. Input shorter than the layout is zero-padded
        /// first, so missing trailing fields read as zero. Example: a 5-byte category record gets
        /// 12 zeros appended before D120_Wpt_Cat_Type, 17 bytes, is read.
        /// </summary>
        private T ByteArrayToStructure<T>(byte[] bytes, int offset)
        {
            if (bytes == null) throw new ArgumentNullException("bytes");
            if (offset < 0 || offset > bytes.Length) throw new ArgumentOutOfRangeException("offset");
            int size = Marshal.SizeOf(typeof(T));
            if (bytes.Length - offset < size)
            {
                // variable length records are shorter than the structure; pad with zeros
                byte[] padded = new byte[offset + size];
                Array.Copy(bytes, padded, bytes.Length);
                bytes = padded;
            }
            // Pinning keeps the garbage collector from moving the array while the marshaler reads
            // it through a raw address; the handle is freed in finally even if marshaling throws.
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                T stuff = (T)Marshal.PtrToStructure(Marshal.UnsafeAddrOfPinnedArrayElement(bytes, offset), typeof(T));
                return stuff;
            }
            finally
            {
                handle.Free();
            }
        }
        /// <summary>
        /// Produces exactly Marshal.SizeOf(T) bytes. Array fields are written at their declared
        /// SizeConst length, which is why callers stretch variable-length ident fields to that
        /// length before calling and cut the unused tail from the result afterwards.
        /// </summary>
        private byte[] StructureToByteArray<T>(T data)
        {
            int size = Marshal.SizeOf(typeof(T));
            byte[] arr = new byte[size];
            GCHandle handle = GCHandle.Alloc(arr, GCHandleType.Pinned);
            Marshal.StructureToPtr(data, handle.AddrOfPinnedObject(), true);
            handle.Free();
            return arr;
        }


        #endregion
        #region String delegation
        /// <summary>
        /// Takes the first NUL-terminated string of a trailer; the rest of the bytes are ignored.
        /// </summary>
        private void SplitStrings0(byte[] data, out String val1)
        {
            string[] vals = SplitStrings0(data, 1);
            val1 = vals[0];
        }
        /// <summary>
        /// A trailer holding only one string gives null for the second instead of an exception.
        /// </summary>
        private void SplitStrings0(byte[] data, out String val1, out String val2)
        {
            string[] vals = SplitStrings0(data, 2);
            val1 = vals[0];
            val2 = vals.Length > 1 ? vals[1] : null;
        }
        /// <summary>
        /// Used for formats 108 to 110; a trailer with fewer strings leaves the later outputs null.
        /// </summary>
        private void SplitStrings0(byte[] data, out String val1, out String val2, out String val3, out String val4, out String val5, out String val6)
        {
            string[] vals = SplitStrings0(data, 6);
            val1 = vals[0];
            val2 = vals.Length > 1 ? vals[1] : null;
            val3 = vals.Length > 2 ? vals[2] : null;
            val4 = vals.Length > 3 ? vals[3] : null;
            val5 = vals.Length > 4 ? vals[4] : null;
            val6 = vals.Length > 5 ? vals[5] : null;
        }
        /// <summary>
        /// The split limit of count+1 puts all the NUL padding after the last wanted string into
        /// one extra element instead of many empty ones. Example: the text "AB\0x\0\0\0" with count
        /// 2 gives "AB", "x" and "\0\0", and the caller ignores the third.
        /// </summary>
        private string[] SplitStrings0(byte[] data, int count)
        {
            string text = System.Text.Encoding.ASCII.GetString(data);
            return text.Split(new char[] { '\0' }, count+1);
        }
        /// <summary>
        /// Builds a NUL-separated trailer: each non-empty string is written as ASCII followed by a
        /// 0 byte, and a null or empty string takes one 0 byte of its own, since the array starts
        /// zeroed. Example: ("AB", "c", null) gives 41 42 00 63 00 00, six bytes. The result is cut
        /// to the bytes used; the 1024-byte work area bounds the total.
        /// </summary>
        private byte[] MergeStrings(params String[] text)
        {
            byte[] data = new byte[1024];
            int p = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (String.IsNullOrEmpty(text[i])) { p++; continue; }
                byte[] data1 = System.Text.Encoding.ASCII.GetBytes(text[i]);
                Array.Copy(data1, 0, data, p, data1.Length);
                p += data1.Length + 1;
                data[p - 1] = 0;
            }
            Array.Resize(ref data, p); 
            return data;
        }
        /// <summary>
        /// Fills a fixed-width text field: ASCII bytes cut to size, then zeros up to size; null or
        /// empty gives all zeros. Example: ("HOME", 6) gives the four ASCII bytes and two zeros,
        /// while a 10-character name in a 6-byte field keeps its first 6 bytes and gets no
        /// terminator.
        /// </summary>
        private byte[] String2Bytes(String text, int size)
        {
            byte[] data;
            int len = 0;
            if (String.IsNullOrEmpty(text)) { data = new byte[size]; }
            else
            {
                data = System.Text.Encoding.ASCII.GetBytes(text);
                len = data.Length;
                if (len > size) len = size;
                Array.Resize(ref data, size);
            }
            Array.Clear(data, len, size - len);
            return data;

        }
        #endregion
        #region Color delegation
        /// <summary>
        /// Maps a device color code to a System.Drawing color by the enum member name. The
        /// Color.FromName result depends on whether that name matches a known color name; a code
        /// the enum does not name, such as the default 0x1F of types 109 and 110, gives no color.
        /// </summary>
        private Color Byte2Color(Type enumColor, Byte value)
        {
            // Example: 9 in WptColor108 is named Red, so the result is Color.Red.
            string name = Enum.GetName(enumColor, value);
            if (name == null) return Color.Empty;
            Color color = Color.FromName(name);
            return color;
        }
        /// <summary>
        /// Goes through the known-colour name: Color.Red gives "Red", which WptColor108 defines as
        /// 9. A colour that is not a known colour, Color.Empty included, gives a name no enum here
        /// defines, and the result is 0xFF. Names are matched case-sensitively.
        /// </summary>
        private Byte Color2Byte(Type enumColor, Color color)
        {
            string name = color.ToKnownColor().ToString();
            if (!Enum.IsDefined(enumColor, name)) return 0xFF;
            int num = (int)Enum.Parse(enumColor, name);
            return (Byte)num;
        }
        #endregion
        #region Low level operation
        /// <summary>
        /// Opens the port at 9600 baud, no parity, one stop bit, no handshake, with DTR and RTS
        /// low. Returns false if a port is already held, so opens cannot nest. The 30 ms
        /// ReadTimeout makes each read in ReadP000 wait briefly, and ReadP000 counts those timeouts
        /// to decide when to give up.
        /// </summary>
        private bool OpenP000()
        {
            if (m_port != null) return false;
            try 
            {
                m_port = new SerialPort(m_portName);
                m_port.BaudRate = 9600;
                m_port.Parity = Parity.None;
                m_port.StopBits = StopBits.One;
                m_port.RtsEnable = false;
                m_port.DtrEnable = false;
                m_port.Handshake = Handshake.None;
                m_port.ReadTimeout = 30;
                if (!m_port.IsOpen) m_port.Open();
            }
            catch (Exception)
            {
                // A port that did not open is let go, so the next call tries it again.
                if (m_port != null) m_port.Dispose();
                m_port = null;
                return false;
            }
            return true;
        }
        private void CloseP000()
        {
            // Drops the device back to 9600 baud before closing, so the next OpenP000, which
            // always uses 9600, can still talk to it. The port is let go even if that fails.
            try
            {
                if (isHighSpeed) ChangeBaudrate(9600);
            }
            finally
            {
                m_port.Close();
                m_port.Dispose();
                m_port = null;
            }
        }
        /// <summary>
        /// Frames one link packet: DLE, the packet ID as it is, every later byte with any DLE
        /// doubled, then DLE ETX. 2n+3 bytes fit the worst case where every byte after the ID is
        /// DLE. Example: {0A, 02, 10, 00, cs} goes out as 10 0A 02 10 10 00 cs 10 03. data must
        /// hold at least the ID byte.
        /// </summary>
        private void WriteP000(byte[] data)
        {
            byte[] arr = new byte[data.Length * 2 + 3];
            arr[0] = (byte)P000.DLE;
            arr[1] = data[0];
            int p = 2;
            for (int i = 1; i < data.Length; i++)
            {
                arr[p++] = data[i];
                if (data[i] == (byte)P000.DLE) arr[p++] = data[i];
            }
            arr[p++] = (byte)P000.DLE;
            arr[p++] = (byte)P000.ETX;
            m_port.Write(arr, 0, p);
        }
        /// <summary>
        /// Returns the next packet from the receive buffer, unstuffed, as ID, size, data and
        /// checksum, or null after a run of empty reads: 3 in a row normally, 33 when waiting for
        /// an acknowledgement. Each timed-out read waits up to the 30 ms port timeout, and any
        /// received data resets the count.
        /// </summary>
        private byte[] ReadP000(bool longerTimeout)
        {
            int tries = longerTimeout ? 33 : 3;
            int capacity = 1024;
            int count = 0;
            while (count < tries)
            {
                // scan for packet
                int Start = -1;
                // A doubled DLE inside a packet is skipped as a pair, so only a lone DLE can open
                // a packet, and once one is open a DLE followed by ETX closes it. The loop stops
                // one short of readLength because each test reads the next byte.
                for (int i = 0; i < readLength - 1; i++)
                {
                    if (readBuffer[i] == (byte)P000.DLE)
                    {
                        if (readBuffer[i + 1] == (byte)P000.DLE) { i++; continue; }
                        if (Start == -1) // if start of packet was not finded yet 
                        {
                            // A DLE directly after another DLE is never taken as a packet start.
                            if (i != 0 && readBuffer[i - 1] == (byte)P000.DLE) continue;
                            Start = i; continue;
                        }
                        else // if start was already found
                            if (readBuffer[i + 1] == (byte)P000.ETX)
                            {   // packet is complete
                                // Unstuffing: arr[0] is the ID, then the bytes up to the closing
                                // DLE are copied with each DLE pair written once. Example: buffer
                                // 10 0A 02 10 10 00 cs 10 03 gives {0A, 02, 10, 00, cs}. 258 bytes
                                // fit an ID, a size byte, up to 255 data bytes and the checksum.
                                byte[] arr = new byte[258];
                                arr[0] = readBuffer[Start + 1];
                                int ind = 1;
                                for (int j = Start + 2; j < i && ind < arr.Length; j++)
                                {
                                    arr[ind++] = readBuffer[j];
                                    if (readBuffer[j] == (byte)P000.DLE && readBuffer[j + 1] == (byte)P000.DLE) j++;
                                }

                                // Bytes after the ETX belong to the next packet, so they move to
                                // the front and readLength becomes their count; bytes before Start
                                // are dropped.
                                int len = readLength - 1 - (i + 1);
                                if (len > 0) Array.Copy(readBuffer, readLength - len, readBuffer, 0, len);
                                readLength = len;
                                Array.Resize(ref arr, ind);
                                return arr;
                            }
                    }
                }
                try 
                { 
                    // No complete packet yet: read whatever the port holds, up to the smaller of
                    // its buffer and ours.
                    byte[] buf = new byte[Math.Min(m_port.ReadBufferSize, readBuffer.Length)];
                    int len = m_port.Read(buf, 0, buf.Length);
                    if (len > 0)
                    {
                        // If the new bytes would not fit, the oldest bytes are dropped to make
                        // room, and capacity limits the total dropped in one call to 1024 bytes,
                        // after which the method returns null. Example: readLength 2000 plus 100
                        // new bytes drops the first 52.
                        if (readLength + len > readBuffer.Length) // if buffer (2048 byte) will be overflowed
                        {
                            int delta = (readLength + len) - readBuffer.Length;
                            capacity = capacity - delta;
                            if (capacity <= 0)
                                break; // exit data collecting
                            Array.Copy(readBuffer, delta, readBuffer, 0, readLength - delta);
                            readLength -= delta;
                        }
                        Array.Copy(buf, 0, readBuffer, readLength, len);
                        readLength += len;
                        count=0;
                    }
                    else count++;   // a port whose other end has gone returns nothing at once
                }
                catch (TimeoutException ex) { ex.ToString(); count++; };
            }
            return null;
        }
        /// <summary>
        /// Reads and validates one packet: the sum of all its bytes, checksum included, must be 0
        /// mod 256, and the size byte must not exceed the bytes present. A valid packet is
        /// acknowledged and its data returned; a bad one gets a NAK. No packet leaves PacketID at
        /// 0, which callers' ID checks treat as a mismatch. Example: {0A, 02, 05, 00, EF} sums to
        /// 0x100 and yields ID 0x0A with data {05, 00}.
        /// </summary>
        private bool ReadL(out byte PacketID, out byte[] data)
        {
            
            PacketID = 0;
            data = null;
            byte[] rdata = ReadP000(false);
            if (rdata == null || rdata.Length < 3) return false;

            int chksum = 0;
            for (int i = 0; i < rdata.Length; i++) chksum += (int)rdata[i];
            if ((chksum & 0x00FF) == 0 && rdata[1] <= rdata.Length - 3)
            {

                sendAckNak(true, rdata[0]);
                PacketID = rdata[0];
                data = new byte[rdata[1]];
                Array.Copy(rdata, 2, data, 0, rdata[1]);
                return true;
            }
            sendAckNak(false, rdata[0]);
            return false;
        }
        /// <summary>
        /// Builds ID, one-byte size, data and a checksum chosen so all bytes sum to 0 mod 256, then
        /// frames it. Example: command 7 under ID 10 is {0A, 02, 07, 00}, which sums to 0x13, so
        /// the checksum is 0xED. Null data sends a packet of size 0.
        /// </summary>
        private void WriteL(byte PacketID, byte[] data)
        {
            int dataSize = (data != null) ? data.Length : 0;
            byte[] buf = new byte[dataSize + 3];
            buf[0] = PacketID;
            buf[1] = (byte)(dataSize);
            if (data != null)  Array.Copy(data, 0, buf, 2, dataSize);
            int chksum = 0;
            for (int i = 0; i < buf.Length - 1; i++) chksum += (int)buf[i];
            buf[buf.Length - 1] = ((byte)-(chksum & 0xFF));
            WriteP000(buf);
        }
        /// <summary>
        /// Waits with the longer timeout and returns true only for a packet with a valid checksum
        /// whose ID is ACK and whose first data byte is the ID just sent. A NAK, an ACK for another
        /// ID or silence all give false; nothing is resent here, and the caller decides what
        /// follows.
        /// </summary>
        private bool waitAckNak(byte checkPid)
        {
            byte[] data = ReadP000(true);
            if (data == null || data.Length < 3) return false;

            int chksum = 0;
            for (int i = 0; i < data.Length; i++) chksum += data[i];
            if ((chksum & 0x00FF) != 0) return false;

            if (data[0] == (byte)P000.ACK && checkPid == data[2]) return true;
            return false;
        }
        /// <summary>
        /// Replies under ID ACK or NAK with the received ID as the first of two data bytes; the
        /// second byte stays 0.
        /// </summary>
        private void sendAckNak(bool acknak, byte pid)
        {
            byte b = (byte)(acknak?P000.ACK: P000.NAK);
            byte[] data = new byte[2];
            data[0] = pid;
            WriteL(b, data);
        }
        /// <summary>
        /// Sends a 16-bit command in BitConverter byte order, which is little-endian on common
        /// hardware, under the link's command ID, and reports whether it was acknowledged.
        /// </summary>
        private bool WriteL_Command(UInt16 command)
        {
            WriteL(PacketID.Pid_Command_Data, BitConverter.GetBytes(command));
            return waitAckNak(PacketID.Pid_Command_Data);
        }

        /// <summary>
        /// Loads the packet ID table for link protocol 1 or 2; any other number leaves those IDs at
        /// 0. The four IDs set after the switch are the same for every link protocol.
        /// GetProductData calls this with 1 before the protocol array arrives, and a link entry in
        /// the array may replace it.
        /// </summary>
        private void SetLinkProtocol(int protId)
        {
            PacketID = new stPacketID();
            switch (protId)
            {
                case 1:
                    PacketID.Pid_Command_Data = 10;
                    PacketID.Pid_Xfer_Cmplt = 12;
                    PacketID.Pid_Date_Time_Data = 14;
                    PacketID.Pid_Position_Data = 17;
                    PacketID.Pid_Prx_Wpt_Data = 19;
                    PacketID.Pid_Records = 27;
                    PacketID.Pid_Rte_Hdr = 29;
                    PacketID.Pid_Rte_Wpt_Data = 30;
                    PacketID.Pid_Almanac_Data = 31;
                    PacketID.Pid_Trk_Data = 34;
                    PacketID.Pid_Wpt_Data = 35;
                    PacketID.Pid_Pvt_Data = 51;
                    PacketID.Pid_Rte_Link_Data = 98;
                    PacketID.Pid_Trk_Hdr = 99;
                    PacketID.Pid_FlightBook_Record = 134;
                    PacketID.Pid_Lap = 149;
                    PacketID.Pid_Wpt_Cat = 152;
                    PacketID.Pid_Run = 990;
                    PacketID.Pid_Workout = 991;
                    PacketID.Pid_Workout_Occurrence = 992;
                    PacketID.Pid_Fitness_User_Profile = 993;
                    PacketID.Pid_Workout_Limits = 994;
                    PacketID.Pid_Course = 1061;
                    PacketID.Pid_Course_Lap = 1062;
                    PacketID.Pid_Course_Point = 1063;
                    PacketID.Pid_Course_Trk_Hdr = 1064;
                    PacketID.Pid_Course_Trk_Data = 1065;
                    PacketID.Pid_Course_Limits = 1066;
                    break;
                case 2:
                    PacketID.Pid_Almanac_Data = 4;
                    PacketID.Pid_Command_Data = 11;
                    PacketID.Pid_Xfer_Cmplt = 12;
                    PacketID.Pid_Date_Time_Data = 20;
                    PacketID.Pid_Position_Data = 24;
                    PacketID.Pid_Prx_Wpt_Data = 27;
                    PacketID.Pid_Records = 35;
                    PacketID.Pid_Rte_Hdr = 37;
                    PacketID.Pid_Rte_Wpt_Data = 39;
                    PacketID.Pid_Wpt_Data = 43;
                    break;
                default:
                    break;
            }
            PacketID.Pid_Magic_Set = 28;
            PacketID.Pid_Serial_Number = 38;
            PacketID.Pid_Change_Baudrate = 48;
            PacketID.Pid_Baudrate_Changed = 49;
        }

        /// <summary>
        /// Loads command numbers for application protocol 10 or 11; the serial number, baud rate
        /// list and test commands set after the switch are the same for both.
        /// </summary>
        private void SetCommandProtocol(int protId)
        {
            CommandID = new stCommandID();
            switch (protId)
            {
                case 10:
                    CommandID.Cmnd_Abort_Transfer = 0;
                    CommandID.Cmnd_Transfer_Alm = 1;
                    CommandID.Cmnd_Transfer_Posn = 2;
                    CommandID.Cmnd_Transfer_Prx = 3;
                    CommandID.Cmnd_Transfer_Rte = 4;
                    CommandID.Cmnd_Transfer_Time = 5;
                    CommandID.Cmnd_Transfer_Trk = 6;
                    CommandID.Cmnd_Transfer_Wpt = 7;
                    CommandID.Cmnd_Turn_Off_Pwr = 8;
                    CommandID.Cmnd_Start_Pvt_Data = 49;
                    CommandID.Cmnd_Stop_Pvt_Data = 50;
                    CommandID.Cmnd_FlightBook_Transfer = 92;
                    CommandID.Cmnd_Transfer_Laps = 117;
                    CommandID.Cmnd_Transfer_Wpt_Cats = 121;
                    CommandID.Cmnd_Transfer_Runs = 450;
                    CommandID.Cmnd_Transfer_Workouts = 451;
                    CommandID.Cmnd_Transfer_Workout_Occurrences = 452;
                    CommandID.Cmnd_Transfer_Fitness_User_Profile = 453;
                    CommandID.Cmnd_Transfer_Workout_Limits = 454;
                    CommandID.Cmnd_Transfer_Courses = 561;
                    CommandID.Cmnd_Transfer_Course_Laps = 562;
                    CommandID.Cmnd_Transfer_Course_Points = 563;
                    CommandID.Cmnd_Transfer_Course_Tracks = 564;
                    CommandID.Cmnd_Transfer_Course_Limits = 565;
                    break;
                case 11:
                    CommandID.Cmnd_Abort_Transfer = 0;
                    CommandID.Cmnd_Transfer_Alm = 4;
                    CommandID.Cmnd_Transfer_Rte = 8;
                    CommandID.Cmnd_Transfer_Prx = 17;
                    CommandID.Cmnd_Transfer_Time = 20;
                    CommandID.Cmnd_Transfer_Wpt = 21;
                    CommandID.Cmnd_Turn_Off_Pwr = 26;
                    break;
                default:
                    break;

            }
            CommandID.Cmnd_Get_Serial_Number = 14;
            CommandID.Cmnd_Get_Available_Baudrates = 57;
            CommandID.Cmnd_Test_Transfer = 58;
        }

        /// <summary>
        /// Walks the protocol array in order. A link entry sets packet IDs; an application entry
        /// below 100 sets command numbers, and one from 100 up records its index and sets the
        /// matching family by hundreds. Each data entry is read against the last such application
        /// entry. Example: application 301 then data 310 and 301 set TrackProtocol 301,
        /// TrackHeaderProtocol 310 and TrackPointProtocol 301.
        /// </summary>
        private void SetProtocols(Protocol_Data_Type[] prot)
        {
            int appTag = 0;
            for (int i = 0; i < prot.Length; i++)
            {
                if (prot[i].tag == (int)ProtocolTag.Tag_Link_Prot_Id)
                    SetLinkProtocol(prot[i].data);
                else
                    if (prot[i].tag == (int)ProtocolTag.Tag_Appl_Prot_Id)
                    {
                        if (prot[i].data < 100)
                            SetCommandProtocol(prot[i].data);
                        else
                        {
                            // appTag starts at 0, so data entries that come before any application
                            // entry of 100 or more are judged by the array's first entry.
                            appTag = i;
                            if (prot[i].data >= 100 && prot[i].data < 200)
                                WaypointProtocol = prot[i].data;
                            if (prot[i].data >= 200 && prot[i].data < 300)
                                RouteProtocol = prot[i].data;
                            if (prot[i].data >= 300 && prot[i].data < 400)
                                TrackProtocol = prot[i].data;
                            if (prot[i].data >= 500 && prot[i].data < 600)
                                AlmanacProtocol = prot[i].data;
                        }
                    }
                    else
                        if (prot[i].tag == (int)ProtocolTag.Tag_Data_Type_Id)
                        {
                            if (prot[appTag].data >= 100 && prot[appTag].data < 200)
                                WaypointDataProtocol = prot[i].data;
                            if (prot[appTag].data >= 200 && prot[appTag].data < 300)
                            {
                                // Within a route family the data entries are told apart by range:
                                // 200 to 209 header, 210 to 299 link, 100 to 199 waypoint.
                                // Example: application 200 followed by data 201 and 108 sets
                                // RouteHeaderProtocol 201 and RouteWaypointProtocol 108.
                                if (prot[i].data >= 200 && prot[i].data < 210)
                                    RouteHeaderProtocol = prot[i].data;
                                if (prot[i].data >= 210 && prot[i].data < 300)
                                    RouteLinkProtocol = prot[i].data;
                                if (prot[i].data >= 100 && prot[i].data < 200)
                                    RouteWaypointProtocol = prot[i].data;
                            }
                            if (prot[appTag].data >= 300 && prot[appTag].data < 400)
                            {
                                // Within the track family, 300 to 309 is the point format and 310
                                // to 399 the header format.
                                if (prot[i].data >= 300 && prot[i].data < 310)
                                    TrackPointProtocol = prot[i].data;
                                if (prot[i].data >= 310 && prot[i].data < 400)
                                    TrackHeaderProtocol = prot[i].data;
                            }
                            if (prot[appTag].data >= 500 && prot[appTag].data < 600)
                                AlmanacDataProtocol = prot[i].data;
                        }
            }
        }
        /// <summary>
        /// Negotiates a new link speed. Aborts any transfer, asks for the device's list of rates,
        /// which must come back under ID 0xFC, and picks the first listed rate within baudrate/64
        /// of the request; with no match it returns false and the port stays at its current rate.
        /// </summary>
        private bool ChangeBaudrate(uint baudrate)	// returns true if success, otherwise false
        {
            WriteL_Command(CommandID.Cmnd_Abort_Transfer);
            if(!FormWait.IsClosed)
                FormWait.Message = String.Format("changing link speed to {0}", baudrate);

            WriteL_Command(CommandID.Cmnd_Get_Available_Baudrates);

            byte pid;
            byte[] page;
            ReadL(out pid, out page);
            if (pid != 0xFC) return false;

            uint dev_baud = 0;
            // The list is a run of 4-byte rates. The unsigned difference wraps and the cast to int
            // turns it back into a signed gap. Example for 115200: the tolerance is 1800, and a
            // listed 115000 gives a gap of -200, inside it, so 115000 is chosen.
            for (int i = 0; i < page.Length / 4; i++)
            {
                uint rate = BitConverter.ToUInt32(page, i * 4);
                if ((Math.Abs((int)(rate - baudrate))) < (int)(baudrate / 64))
                { dev_baud = rate; break; }
            }
            if (dev_baud == 0) return false;

            // The device is sent its own listed rate and must confirm with Pid_Baudrate_Changed
            // before the port is touched.
            WriteL(PacketID.Pid_Change_Baudrate, BitConverter.GetBytes(dev_baud));
            waitAckNak(PacketID.Pid_Change_Baudrate);
            ReadL(out pid, out page);
            if (pid != PacketID.Pid_Baudrate_Changed) return false;

            // Flushing and pausing 100 ms before the switch lets pending bytes go out at the old
            // rate. The port then takes the requested rate, not the device's figure, and two test
            // commands follow at the new speed; their replies are not checked, so the method
            // returns true once the device confirmed.
            m_port.BaseStream.Flush();
            Thread.Sleep(100);
            m_port.BaudRate = (int)baudrate;
            isHighSpeed = baudrate != 9600;
            for (int i = 0; i < 2; i++) WriteL_Command(CommandID.Cmnd_Test_Transfer);
            return true;
        }

        /// <summary>
        /// Opens the port, asks for product data, collects every protocol array the device sends
        /// before falling silent, then closes the port. Returns false only when the port does not
        /// open or the first reply is not product data.
        /// </summary>
        private bool GetProductData(out Product_Data_Type productData, out Protocol_Data_Type[] protocolData)
        {
            productData = null;
            protocolData = null;
            
            if (!OpenP000()) return false;
            #region Command processing
            // The abort command needs a command packet ID, which exists only after an earlier
            // product query; on the first call PacketID is all zeros and the abort is skipped.
            if (PacketID.Pid_Command_Data != 0) WriteL_Command(CommandID.Cmnd_Abort_Transfer);
            WriteL((byte)L000.Pid_Product_Rqst, null);
            waitAckNak((byte)L000.Pid_Product_Rqst);
            #endregion
            #region Product data processing
            byte pID;
            byte[] page;
            ReadL(out pID, out page);
            if (pID != (byte)L000.Pid_Product_Data) { CloseP000(); return false; }
            productData = new Product_Data_Type();
            // Product page layout: 2-byte ID, 2-byte software version, then NUL-separated
            // description strings. If the text ends in NUL, the split leaves an empty last
            // element.
            productData.product_ID = BitConverter.ToUInt16(page, 0);
            productData.software_version = BitConverter.ToInt16(page, 2);
            String descriptions = System.Text.Encoding.ASCII.GetString(page, 4, page.Length - 4);
            productData.descriptions = descriptions.Split('\0');
            // Link protocol 1 is assumed until a protocol array says otherwise, so later transfers
            // have packet IDs even for a device that sends no array.
            SetLinkProtocol(1);
            #endregion
            #region Protocol data processing
            // Reads until ReadL fails, which is how the end of the device's burst is found;
            // packets with other IDs, such as extended product data, are still acknowledged by
            // ReadL and then ignored here.
            while (ReadL(out pID, out page))
                if (pID == (byte)L000.Pid_Protocol_Array)
                { 	// latest data is important, not just first
                    int rsize = 3;
                    int srcSize = page.Length;
                    // Entries are 3 bytes each: a 12-byte page yields 4 entries.
                    protocolData = new Protocol_Data_Type[srcSize / rsize];
                    int srcPos = 0;
                    int dstPos = 0;
                    while (srcPos < srcSize)
                    {
                        protocolData[dstPos++] = ByteArrayToStructure<Protocol_Data_Type>(page, srcPos);
                        srcPos += rsize;
                    }
                    SetProtocols(protocolData);
                }
            #endregion
            CloseP000();
            return true;
        }

        /// <summary>
        /// Opens its own port session, sends the serial number command and reads one 4-byte reply;
        /// 0 means the port did not open or the reply carried another ID.
        /// </summary>
        private UInt32 GetSerialNumber()  // returns 0 if error
        {
            uint result = 0;
            if (!OpenP000()) return 0;
            WriteL_Command(CommandID.Cmnd_Get_Serial_Number);
            byte[] data;
            byte pid;
            ReadL(out pid, out data);
            CloseP000();
            if (pid == PacketID.Pid_Serial_Number) result = BitConverter.ToUInt32(data, 0);
            return result;
        }
        #endregion
        #endregion
        #region Public Methods
        /// <summary>
        /// Sends the power-off command in its own port session. It sets and clears isBusy without
        /// checking it first.
        /// </summary>
        public void TurnOff()
        {
            isBusy = true;
            try
            {
                if (OpenP000())
                {
                    WriteL_Command(CommandID.Cmnd_Turn_Off_Pwr);
                    CloseP000();
                }
            }
            finally
            {
                isBusy = false;
            }
        }
        /// <summary>
        /// Returns the raw data bytes of the date and time packet without decoding them; false when
        /// the port does not open or the reply carries another ID.
        /// </summary>
        private bool GetDateTime(out byte[] data)
        {
            // Packet tag:	[Pid_Date_Time_Data] (Receive)
            // Command tag:[Cmnd_Transfer_Time]   (Transmit)
            data = null;
            if (!OpenP000()) return false;
            WriteL_Command(CommandID.Cmnd_Transfer_Time);

            byte pID;
            ReadL(out pID, out data);
            CloseP000();
            if (pID != PacketID.Pid_Date_Time_Data) return false;
            return true;
        }
        /// <summary>
        /// Returns the raw data bytes of the position packet without decoding them; false when the
        /// port does not open or the reply carries another ID.
        /// </summary>
        private bool GetPosition(out byte[] data)
        {
            // Packet tag:	[Pid_Position_Data] (Receive)
            // Command tag:[Cmnd_Transfer_Posn]	(Transmit)
            data = null;
            if (!OpenP000()) return false;
            WriteL_Command(CommandID.Cmnd_Transfer_Posn);

            byte pID;
            ReadL(out pID, out data);
            CloseP000();
            if (pID != PacketID.Pid_Position_Data) return false;
            return true;
        }

        /// <summary>
        /// Turns one waypoint data page into stWaypoint according to WaypointDataProtocol.
        /// Fixed-width text is decoded as ASCII and trimmed of surrounding white space; formats
        /// 105, 106 and 108 to 110 keep their text in the NUL-separated ident trailer, split by
        /// SplitStrings0. Symbol codes become enum names, or null when unnamed. An unknown format
        /// returns false, which makes GetWaypoints leave that record out.
        /// </summary>
        private bool DecodeWaypoint(out stWaypoint wpt, byte[] data)
        {
            wpt = new stWaypoint();
            switch (WaypointDataProtocol)
            {
                case 100:
                    // Packet tag:	Pid_Wpt_Data
                    // Command tag:	Cmnd_Transfer_Wpt
                        {
                            D100_Wpt_Type w = ByteArrayToStructure<D100_Wpt_Type>(data, 0);
                            wpt.ident = System.Text.Encoding.ASCII.GetString(w.ident).Trim();
                            wpt.position = w.posn;
                            wpt.comment = System.Text.Encoding.ASCII.GetString(w.cmnt).Trim();
                        }
                        break;

                case 101:
                    // Packet tag:	Pid_Wpt_Data
                    // Command tag:	Cmnd_Transfer_Wpt
                        {
                            D101_Wpt_Type wp101 = ByteArrayToStructure<D101_Wpt_Type>(data, 0);
                            wpt.ident = System.Text.Encoding.ASCII.GetString(wp101.ident).Trim();
                            wpt.position = wp101.posn;
                            wpt.comment = System.Text.Encoding.ASCII.GetString(wp101.cmnt).Trim();
                            wpt.dist = wp101.dst;
                            wpt.symbol = Enum.GetName(typeof(Symbol),(int)wp101.smbl);
                        }
                        break;
                case 102:
                    // Packet tag:	Pid_Wpt_Data
                    // Command tag:	Cmnd_Transfer_Wpt
                        {
                            D102_Wpt_Type wp102 = ByteArrayToStructure<D102_Wpt_Type>(data, 0);
                            wpt.ident = System.Text.Encoding.ASCII.GetString(wp102.ident).Trim();
                            wpt.position = wp102.posn;
                            wpt.comment = System.Text.Encoding.ASCII.GetString(wp102.cmnt).Trim();
                            wpt.dist = wp102.dst;
                            wpt.symbol = Enum.GetName(typeof(Symbol),(int)wp102.smbl);
                        }
                        break;
                case 103:
                    // Packet tag:	Pid_Wpt_Data
                    // Command tag:	Cmnd_Transfer_Wpt
                       {
                           D103_Wpt_Type wp103 = ByteArrayToStructure<D103_Wpt_Type>(data, 0);
                           wpt.ident = System.Text.Encoding.ASCII.GetString(wp103.ident).Trim();
                           wpt.position = wp103.posn;
                           wpt.comment = System.Text.Encoding.ASCII.GetString(wp103.cmnt).Trim();
                           wpt.symbol = Enum.GetName(typeof(Symbol103),(int)wp103.smbl);
                           wpt.dspl = wp103.dspl;
                       }
                        break;
                case 104:
                    // Packet tag:	Pid_Wpt_Data
                    // Command tag:	Cmnd_Transfer_Wpt
                       {
                           D104_Wpt_Type wp104 = ByteArrayToStructure<D104_Wpt_Type>(data, 0);
                           wpt.ident = System.Text.Encoding.ASCII.GetString(wp104.ident).Trim();
                           wpt.position = wp104.posn;
                           wpt.comment = System.Text.Encoding.ASCII.GetString(wp104.cmnt).Trim();
                           wpt.dist = wp104.dst;
                           wpt.symbol = Enum.GetName(typeof(Symbol),(int)wp104.smbl);
                           wpt.dspl = wp104.dspl;
                       }
                        break;
                case 105:
                    // Packet tag:	Pid_Wpt_Data
                    // Command tag:	Cmnd_Transfer_Wpt
                        {
                            D105_Wpt_Type wp105 = ByteArrayToStructure<D105_Wpt_Type>(data, 0);
                            wpt.position = wp105.posn;
                            wpt.symbol = Enum.GetName(typeof(Symbol),(int)wp105.smbl);
                            SplitStrings0(wp105.ident,out wpt.ident);
                        }
                        break;
                case 106:
                        {
                            D106_Wpt_Type wp106 = ByteArrayToStructure<D106_Wpt_Type>(data, 0);
                            wpt.wpt_class = wp106.wpt_class;
                            wpt.subclass = System.Text.Encoding.ASCII.GetString(wp106.subclass).Trim();
                            wpt.position = wp106.posn;
                            wpt.symbol = Enum.GetName(typeof(Symbol),(int)wp106.smbl);
                            // The 106 trailer holds the ident and then the comment.
                            SplitStrings0(wp106.ident, out wpt.ident, out wpt.comment);
                        }
                        break;
                case 107:
                        // Packet tag:	Pid_Wpt_Data
                        // Command tag:	Cmnd_Transfer_Wpt
                       {
                           D107_Wpt_Type wp107 = ByteArrayToStructure<D107_Wpt_Type>(data, 0);
                           wpt.ident = System.Text.Encoding.ASCII.GetString(wp107.ident).Trim();
                           wpt.position = wp107.posn;
                           wpt.comment = System.Text.Encoding.ASCII.GetString(wp107.cmnt).Trim();
                           wpt.symbol = Enum.GetName(typeof(Symbol103),(int)wp107.smbl);
                           wpt.dspl = wp107.dspl;
                           wpt.dist = wp107.dst;
                           wpt.color = Byte2Color(typeof(WptColor107), wp107.color);
                       }
                        break;
                case 108:
                    // Packet tag:	Pid_Wpt_Data
                    // Command tag:	Cmnd_Transfer_Wpt
                        {
                            D108_Wpt_Type wp108 = ByteArrayToStructure<D108_Wpt_Type>(data, 0);
                            wpt.wpt_class  = wp108.wpt_class;
                            wpt.color = Byte2Color(typeof(WptColor108), wp108.color);
                            wpt.dspl = wp108.dspl;
                            wpt.attr = wp108.attr;
                            wpt.symbol = Enum.GetName(typeof(Symbol),(int)wp108.smbl);
                            wpt.subclass = System.Text.Encoding.ASCII.GetString(wp108.subclass).Trim();
                            wpt.position = wp108.posn;
                            wpt.alt = wp108.alt;
                            wpt.dpth = wp108.dpth;
                            wpt.dist = wp108.dist;
                            wpt.state = System.Text.Encoding.ASCII.GetString(wp108.state).Trim();
                            wpt.cc = System.Text.Encoding.ASCII.GetString(wp108.cc).Trim();
                            // The trailer's strings are, in order, ident, comment, facility, city,
                            // addr and cross_road; any that are missing stay null.
                            SplitStrings0(wp108.ident, out wpt.ident, out wpt.comment, out wpt.facility, out wpt.city, out wpt.addr, out wpt.cross_road);
                        }
                        break;
                case 109:
                    // Packet tag:	Pid_Wpt_Data
                    // Command tag:	Cmnd_Transfer_Wpt
                       {
                           D109_Wpt_Type wp109 = ByteArrayToStructure<D109_Wpt_Type>(data, 0);
                           wpt.wpt_class = wp109.wpt_class;
                           // The low 5 bits are the colour; the bits above them are display flags.
                           wpt.color = Byte2Color(typeof(WptColor110), (byte)(wp109.dspl_color & 0x1F));
                           wpt.attr = wp109.attr;
                           wpt.symbol = Enum.GetName(typeof(Symbol),(int)wp109.smbl);
                           wpt.subclass = System.Text.Encoding.ASCII.GetString(wp109.subclass).Trim();
                           wpt.position = wp109.posn;
                           wpt.alt = wp109.alt;
                           wpt.dpth = wp109.dpth;
                           wpt.dist = wp109.dist;
                           wpt.state = System.Text.Encoding.ASCII.GetString(wp109.state).Trim();
                           wpt.cc = System.Text.Encoding.ASCII.GetString(wp109.cc).Trim();
                           SplitStrings0(wp109.ident, out wpt.ident, out wpt.comment, out wpt.facility, out wpt.city, out wpt.addr, out wpt.cross_road);
                      }
                        break;
                case 110:
                    // Packet tag:	Pid_Wpt_Data
                    // Command tag:	Cmnd_Transfer_Wpt
                        {
                            D110_Wpt_Type wp110 = ByteArrayToStructure<D110_Wpt_Type>(data, 0);
                            wpt.wpt_class = wp110.wpt_class;
                            wpt.color = Byte2Color(typeof(WptColor110), (byte)(wp110.dspl_color & 0x1F));
                            wpt.attr = wp110.attr;
                            wpt.symbol = Enum.GetName(typeof(Symbol),(int)wp110.smbl);
                            wpt.subclass = System.Text.Encoding.ASCII.GetString(wp110.subclass).Trim();
                            wpt.position = wp110.posn;
                            wpt.alt = wp110.alt;
                            wpt.dpth = wp110.dpth;
                            wpt.dist = wp110.dist;
                            wpt.state = System.Text.Encoding.ASCII.GetString(wp110.state).Trim();
                            wpt.cc = System.Text.Encoding.ASCII.GetString(wp110.cc).Trim();
                            SplitStrings0(wp110.ident, out wpt.ident, out wpt.comment, out wpt.facility, out wpt.city, out wpt.addr, out wpt.cross_road);
                        }
                        break;
                case 120:
                        // Packed size:	17
                        // Packet tag:	Pid_Wpt_Cat
                        // Command tag:	Cmnd_Transfer_Wpt_Cats
                       {
                           // A category record carries only a name, which is stored in ident.
                           D120_Wpt_Cat_Type wpCat120 = ByteArrayToStructure<D120_Wpt_Cat_Type>(data, 0);
                           wpt.ident = System.Text.Encoding.ASCII.GetString(wpCat120.name).Trim();
                       }
                        break;
                case 150:
                        // Packet tag:	Pid_Wpt_Data
                        // Command tag:	Cmnd_Transfer_Wpt
                        {
                            D150_Wpt_Type wp150 = ByteArrayToStructure<D150_Wpt_Type>(data, 0);
                            wpt.ident = System.Text.Encoding.ASCII.GetString(wp150.ident).Trim();
                            wpt.cc = System.Text.Encoding.ASCII.GetString(wp150.cc).Trim();
                            wpt.wpt_class = wp150.wpt_class;
                            wpt.position = wp150.posn;
                            wpt.alt = wp150.alt;
                            wpt.city = System.Text.Encoding.ASCII.GetString(wp150.city).Trim();
                            wpt.state = System.Text.Encoding.ASCII.GetString(wp150.state).Trim();
                            wpt.facility = System.Text.Encoding.ASCII.GetString(wp150.name).Trim();
                            wpt.comment = System.Text.Encoding.ASCII.GetString(wp150.cmnt).Trim();
                        }
                        break;
                // 151 and 152 share one layout, so one decoder serves both.
                case 151:
                case 152:
                        // Packet tag:	Pid_Wpt_Data
                        // Command tag:	Cmnd_Transfer_Wpt
                        {
                            D151_Wpt_Type wp151 = ByteArrayToStructure<D151_Wpt_Type>(data, 0);
                            wpt.ident = System.Text.Encoding.ASCII.GetString(wp151.ident).Trim();
                            wpt.position = wp151.posn;
                            wpt.comment = System.Text.Encoding.ASCII.GetString(wp151.cmnt).Trim();
                            wpt.dist = wp151.dst;
                            wpt.facility = System.Text.Encoding.ASCII.GetString(wp151.name).Trim();
                            wpt.city = System.Text.Encoding.ASCII.GetString(wp151.city).Trim();
                            wpt.state = System.Text.Encoding.ASCII.GetString(wp151.state).Trim();
                            wpt.alt = wp151.alt;
                            wpt.cc = System.Text.Encoding.ASCII.GetString(wp151.cc).Trim();
                            wpt.wpt_class = wp151.wpt_class;
                        }
                        break;
                case 154:
                        // Packet tag:	Pid_Wpt_Data
                        // Command tag:	Cmnd_Transfer_Wpt
                        {
                            D154_Wpt_Type wp154 = ByteArrayToStructure<D154_Wpt_Type>(data, 0);
                            wpt.ident = System.Text.Encoding.ASCII.GetString(wp154.ident).Trim();
                            wpt.position = wp154.posn;
                            wpt.comment = System.Text.Encoding.ASCII.GetString(wp154.cmnt).Trim();
                            wpt.dist = wp154.dst;
                            wpt.facility = System.Text.Encoding.ASCII.GetString(wp154.name).Trim();
                            wpt.city = System.Text.Encoding.ASCII.GetString(wp154.city).Trim();
                            wpt.state = System.Text.Encoding.ASCII.GetString(wp154.state).Trim();
                            wpt.alt = wp154.alt;
                            wpt.cc = System.Text.Encoding.ASCII.GetString(wp154.cc).Trim();
                            wpt.wpt_class = wp154.wpt_class;
                            wpt.symbol = Enum.GetName(typeof(Symbol),(int)wp154.smbl);
                        }
                        break;
                case 155:
                        // Packet tag:	Pid_Wpt_Data
                        // Command tag:	Cmnd_Transfer_Wpt
                        {
                            D155_Wpt_Type wp155 = ByteArrayToStructure<D155_Wpt_Type>(data, 0);
                            wpt.ident = System.Text.Encoding.ASCII.GetString(wp155.ident).Trim();
                            wpt.position = wp155.posn;
                            wpt.comment = System.Text.Encoding.ASCII.GetString(wp155.cmnt).Trim();
                            wpt.dist = wp155.dst;
                            wpt.facility = System.Text.Encoding.ASCII.GetString(wp155.name).Trim();
                            wpt.city = System.Text.Encoding.ASCII.GetString(wp155.city).Trim();
                            wpt.state = System.Text.Encoding.ASCII.GetString(wp155.state).Trim();
                            wpt.alt = wp155.alt;
                            wpt.cc = System.Text.Encoding.ASCII.GetString(wp155.cc).Trim();
                            wpt.wpt_class = wp155.wpt_class;
                            wpt.symbol = Enum.GetName(typeof(Symbol),(int)wp155.smbl);
                            wpt.dspl = wp155.dspl;
                        }
                        break;
                // Covers 153 and any other unlisted format, and also the 0 left when no protocol
                // array was read.
                default:
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Builds one waypoint data page in the announced format, filling what stWaypoint does not
        /// carry with fixed values: floatNotUsed for distances and depths, the user class, and a
        /// default symbol. Symbol names are checked in lower case against the enum and parsed
        /// case-insensitively; an unknown name falls back to 0x12 (wpt_dot), or dot for 103 and
        /// 107. Returns null for a format with no case.
        /// </summary>
        private byte[] EncodeWaypoint(stWaypoint wpt)
        {
            byte[] data=null;

            switch (WaypointDataProtocol)
            {
                case 100:
                    {
                        D100_Wpt_Type dData = new D100_Wpt_Type();
                        // ident is cut to 6 bytes and comment to 40, with no terminator when a
                        // string fills its field.
                        dData.ident = String2Bytes(wpt.ident, 6);
                        dData.posn = wpt.position;
                        dData.unused = 0;
                        dData.cmnt = String2Bytes(wpt.comment, 40);
                        data = StructureToByteArray(dData);
                    }
                    break;
                case 101:
                    {
                        D101_Wpt_Type dData = new D101_Wpt_Type();
                        dData.ident = String2Bytes(wpt.ident, 6);
                        dData.posn = wpt.position;
                        dData.unused = 0;
                        dData.cmnt = String2Bytes(wpt.comment, 40);
                        dData.dst = floatNotUsed;
                        if (Enum.IsDefined(typeof(Symbol), wpt.symbol.ToLower()))
                            dData.smbl = (byte)(int)Enum.Parse(typeof(Symbol), wpt.symbol, true);
                        else
                            dData.smbl = 0x12;
                       
                        data = StructureToByteArray(dData);
                    }
                    break;
                case 102:
                    {
                        D102_Wpt_Type dData = new D102_Wpt_Type();
                        dData.ident = String2Bytes(wpt.ident, 6);
                        dData.posn = wpt.position;
                        dData.unused = 0;
                        dData.cmnt = String2Bytes(wpt.comment, 40);
                        dData.dst = floatNotUsed;
                        if (Enum.IsDefined(typeof(Symbol), wpt.symbol.ToLower()))
                            dData.smbl = (UInt16)(int)Enum.Parse(typeof(Symbol), wpt.symbol, true);
                        else
                            dData.smbl = 0x12;
                        data = StructureToByteArray(dData);
                    }
                    break;
                      
                case 103:
                    {
                        D103_Wpt_Type dData = new D103_Wpt_Type();
                        dData.ident = String2Bytes(wpt.ident, 6);
                        dData.posn = wpt.position;
                        dData.unused = 0;
                        dData.cmnt = String2Bytes(wpt.comment, 40);

                        if (Enum.IsDefined(typeof(Symbol103), wpt.symbol.ToLower()))
                            dData.smbl = (byte)(int)Enum.Parse(typeof(Symbol103), wpt.symbol, true);
                        else
                            dData.smbl = (byte)Symbol103.dot;
                        
                        dData.dspl = 0;
                        data = StructureToByteArray(dData);
                    }
                    break;
                case 104:
                    // Packet tag:	Pid_Wpt_Data
                    // Command tag:	Cmnd_Transfer_Wpt
                    {
                        D104_Wpt_Type dData = new D104_Wpt_Type();

                        dData.ident = String2Bytes(wpt.ident, 6);
                        dData.posn = wpt.position;
                        dData.unused = 0;
                        dData.cmnt = String2Bytes(wpt.comment, 40);
                        dData.dst = floatNotUsed;
                        if (Enum.IsDefined(typeof(Symbol), wpt.symbol.ToLower()))
                            dData.smbl = (UInt16)(int)Enum.Parse(typeof(Symbol), wpt.symbol, true);
                        else
                            dData.smbl = 0x12;
                       
                        dData.dspl = 3;
                        data = StructureToByteArray(dData);
                    }
                    break;
                case 105:
                    // Packet tag:	Pid_Wpt_Data
                    // Command tag:	Cmnd_Transfer_Wpt
                    {
                        D105_Wpt_Type dData = new D105_Wpt_Type();
                        dData.posn = wpt.position;
                        if (Enum.IsDefined(typeof(Symbol), wpt.symbol.ToLower()))
                            dData.smbl = (UInt16)(int)Enum.Parse(typeof(Symbol), wpt.symbol, true);
                        else
                            dData.smbl = 0x12;
                        // Variable-length formats: the trailer is built, stretched to the declared
                        // 256 bytes for marshaling, then the packet is shortened by the unused
                        // part. Example: ident "AB" gives a 3-byte trailer, so 253 bytes come off
                        // the end.
                        dData.ident = MergeStrings(wpt.ident);
                        int count = dData.ident.Length;
                        Array.Resize(ref dData.ident, 256);
                        data = StructureToByteArray(dData);
                        Array.Resize(ref data, data.Length - (256 - count));
                    }
                    break;
                case 106:
                    {
                        D106_Wpt_Type dData = new D106_Wpt_Type();
                        dData.wpt_class = 0;
                        dData.subclass = new byte[13];
                        dData.posn = wpt.position;
                        if (Enum.IsDefined(typeof(Symbol), wpt.symbol.ToLower()))
                            dData.smbl = (UInt16)(int)Enum.Parse(typeof(Symbol), wpt.symbol, true);
                        else
                            dData.smbl = 0x12;
                        // Format 106 sends the ident and an empty comment: ident "AB" gives 41 42
                        // 00 00.
                        dData.ident = MergeStrings(wpt.ident, null);
                        int count = dData.ident.Length;
                        Array.Resize(ref dData.ident, 256);
                        data = StructureToByteArray(dData);
                        Array.Resize(ref data, data.Length - (256 - count));
                    }
                    break;
                case 107:
                    // Packet tag:	Pid_Wpt_Data
                    // Command tag:	Cmnd_Transfer_Wpt
                    {
                        D107_Wpt_Type dData = new D107_Wpt_Type();
                        dData.ident = String2Bytes(wpt.ident, 6);
                        dData.posn = wpt.position;
                        dData.unused = 0;
                        dData.cmnt = String2Bytes(wpt.comment, 40);
                        if (Enum.IsDefined(typeof(Symbol103), wpt.symbol.ToLower()))
                            dData.smbl = (byte)(int)Enum.Parse(typeof(Symbol103), wpt.symbol, true);
                        else
                            dData.smbl = (byte)Symbol103.dot;
                        dData.dspl = 0;
                        dData.dst = floatNotUsed;
                        dData.color = Color2Byte(typeof(WptColor107), wpt.color);
                        data = StructureToByteArray(dData);
                    }
                    break;
                case 108:
                    // Packet tag:	Pid_Wpt_Data
                    // Command tag:	Cmnd_Transfer_Wpt
                    {
                        D108_Wpt_Type dData = new D108_Wpt_Type();
                        dData.wpt_class = 0;
                        dData.color = Color2Byte(typeof(WptColor108), wpt.color);
                        dData.dspl = 0;
                        dData.attr = 0x60;
                        if (Enum.IsDefined(typeof(Symbol), wpt.symbol.ToLower()))
                            dData.smbl = (UInt16)(int)Enum.Parse(typeof(Symbol), wpt.symbol, true);
                        else
                            dData.smbl = 0x12;
                        // The same fixed 18-byte subclass is sent for every waypoint in formats
                        // 108, 109 and 110.
                        dData.subclass = new byte[] 
                            {0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                             0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF};
                        dData.posn = wpt.position;
                        dData.alt = wpt.alt;
                        dData.dpth = floatNotUsed;
                        dData.dist = floatNotUsed;
                        dData.state = String2Bytes(wpt.state, 2);
                        dData.cc = String2Bytes(wpt.cc, 2);
                        // Only ident and comment are sent; the four nulls add one 0 byte each for
                        // facility, city, addr and cross_road. Example: "AB" and "c" give 8 bytes,
                        // so 248 are cut.
                        dData.ident = MergeStrings(wpt.ident, wpt.comment, null, null, null, null);
                        int count = dData.ident.Length;
                        Array.Resize(ref dData.ident, 256);
                        data = StructureToByteArray(dData);
                        Array.Resize(ref data, data.Length - (256 - count));
                    }
                    break;
                case 109:
                    // Packet tag:	Pid_Wpt_Data
                    // Command tag:	Cmnd_Transfer_Wpt
                    {
                        D109_Wpt_Type dData = new D109_Wpt_Type();
                        dData.dtyp = 1;
                        dData.wpt_class = 0;
                        // The colour is looked up in the 108 table, and 0xFF for no match becomes
                        // 0x1F, the same value the 110 encoder produces by masking.
                        dData.dspl_color = (byte)(Color2Byte(typeof(WptColor108), wpt.color));
                        if (dData.dspl_color==0xFF) dData.dspl_color=0x1F;
                        dData.attr = 0x70;
                        if (Enum.IsDefined(typeof(Symbol), wpt.symbol.ToLower()))
                            dData.smbl = (UInt16)(int)Enum.Parse(typeof(Symbol), wpt.symbol, true);
                        else
                            dData.smbl = 0x12;
                        dData.subclass = new byte[] 
                            {0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                             0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF};
                        dData.posn = wpt.position;
                        dData.alt = wpt.alt;
                        dData.dpth = floatNotUsed;
                        dData.dist = floatNotUsed;
                        dData.state = String2Bytes(wpt.state, 2);
                        dData.cc = String2Bytes(wpt.cc, 2);
                        // ete, and in format 110 time as well, are set to UInt32.MaxValue; for
                        // time that is one of the values ConvertTime reads as no time.
                        dData.ete = UInt32.MaxValue;
                        dData.ident = MergeStrings(wpt.ident, wpt.comment, null, null, null, null);
                        int count = dData.ident.Length;
                        Array.Resize(ref dData.ident, 256);
                        data = StructureToByteArray(dData);
                        Array.Resize(ref data, data.Length - (256 - count));
                    }
                    break;
                case 110:
                    // Packet tag:	Pid_Wpt_Data
                    // Command tag:	Cmnd_Transfer_Wpt
                    {
                        D110_Wpt_Type dData = new D110_Wpt_Type();
                        dData.dtyp = 1;
                        dData.wpt_class = 0;
                        // Keeping the low 5 bits turns the 0xFF "no match" result into 0x1F, the
                        // default colour, and keeps Transparent (16).
                        dData.dspl_color = (byte)(Color2Byte(typeof(WptColor110), wpt.color) & 0x1F);
                        dData.attr = 0x80;
                        if (Enum.IsDefined(typeof(Symbol), wpt.symbol.ToLower()))
                            dData.smbl = (UInt16)(int)Enum.Parse(typeof(Symbol), wpt.symbol, true);
                        else
                            dData.smbl = 0x12;
                        dData.subclass = new byte[] 
                            {0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                             0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF};
                        dData.posn = wpt.position;
                        dData.alt = wpt.alt;
                        dData.dpth = floatNotUsed;
                        dData.dist = floatNotUsed;
                        dData.state = String2Bytes(wpt.state, 2);
                        dData.cc = String2Bytes(wpt.cc, 2);
                        dData.ete = UInt32.MaxValue;
                        dData.temp = floatNotUsed;
                        dData.time = UInt32.MaxValue;
                        dData.wpt_cat = 0;
                        dData.ident = MergeStrings(wpt.ident, wpt.comment, null, null, null, null);
                        int count = dData.ident.Length;
                        Array.Resize(ref dData.ident, 256);
                        data = StructureToByteArray(dData);
                        Array.Resize(ref data, data.Length - (256 - count));
                    }
                    break;
                case 120:
                    {
                        // Packed size:	17
                        // Packet tag:	Pid_Wpt_Cat
                        // Command tag:	Cmnd_Transfer_Wpt_Cats
                        D120_Wpt_Cat_Type dData = new D120_Wpt_Cat_Type();
                        // Category records take their name from ident, cut to 17 bytes.
                        dData.name = String2Bytes(wpt.ident, 17);
                        data = StructureToByteArray(dData);
                    }
                    break;
                
                    case 150:
                        {
                            // Packet tag:	Pid_Wpt_Data
                            // Command tag:	Cmnd_Transfer_Wpt
                            D150_Wpt_Type dData = new D150_Wpt_Type();
                            dData.ident = String2Bytes(wpt.ident, 6);
                            dData.cc = String2Bytes(wpt.cc, 2);
                            // wpt_class 4 is usr_wpt_class in WptClass150; 151 below uses 2, the
                            // user class of its own table.
                            dData.wpt_class = 4;
                            dData.posn = wpt.position;
                            // The float altitude is cast to a 16-bit integer, dropping the
                            // fraction: 123.7 becomes 123.
                            dData.alt = (short)wpt.alt;
                            dData.city = String2Bytes(wpt.city, 24);
                            dData.state = String2Bytes(wpt.state, 2);
                            dData.name = String2Bytes(wpt.facility, 30);
                            dData.cmnt = String2Bytes(wpt.comment, 40);
                            data = StructureToByteArray(dData);
                        }
                        break;
                    
                    case 151:
                        {
                            // Packet tag:	Pid_Wpt_Data
                            // Command tag:	Cmnd_Transfer_Wpt
                            D151_Wpt_Type dData = new D151_Wpt_Type();
                            dData.ident = String2Bytes(wpt.ident, 6);
                            dData.posn = wpt.position;
                            dData.unused = 0;
                            dData.cmnt = String2Bytes(wpt.comment, 40);
                            dData.dst = floatNotUsed;
                            dData.name = String2Bytes(wpt.facility, 30);
                            dData.city = String2Bytes(wpt.city, 24);
                            dData.state = String2Bytes(wpt.state, 2);
                            dData.alt = (short)wpt.alt;
                            dData.cc = String2Bytes(wpt.cc, 2);
                            dData.unused2 = 0;
                            dData.wpt_class = 2;
                            data = StructureToByteArray(dData);
                        }
                        break;
                    
                case 152:
                        {
                            // Packet tag:	Pid_Wpt_Data
                            // Command tag:	Cmnd_Transfer_Wpt
                            D152_Wpt_Type dData = new D152_Wpt_Type();
                            dData.ident = String2Bytes(wpt.ident, 6);
                            dData.posn = wpt.position;
                            dData.unused = 0;
                            dData.cmnt = String2Bytes(wpt.comment, 40);
                            dData.dst = floatNotUsed;
                            dData.name = String2Bytes(wpt.facility, 30);
                            dData.city = String2Bytes(wpt.city, 24);
                            dData.state = String2Bytes(wpt.state, 2);
                            dData.alt = (short)wpt.alt;
                            dData.cc = String2Bytes(wpt.cc, 2);
                            dData.unused2 = 0;
                            dData.wpt_class = 4;
                            data = StructureToByteArray(dData);
                        }
                        break;
                    
                
                case 154:
                    {
                            // Packet tag:	Pid_Wpt_Data
                            // Command tag:	Cmnd_Transfer_Wpt
                            D154_Wpt_Type dData = new D154_Wpt_Type();
                            dData.ident = String2Bytes(wpt.ident, 6);
                            dData.posn = wpt.position;
                            dData.unused = 0;
                            dData.cmnt = String2Bytes(wpt.comment, 40);
                            dData.dst = floatNotUsed;
                            dData.name = String2Bytes(wpt.facility, 30);
                            dData.city = String2Bytes(wpt.city, 24);
                            dData.state = String2Bytes(wpt.state, 2);
                            dData.alt = (short)wpt.alt;
                            dData.cc = String2Bytes(wpt.cc, 2);
                            dData.unused2 = 0;
                            dData.wpt_class = 4;
                            if (Enum.IsDefined(typeof(Symbol), wpt.symbol.ToLower()))
                                dData.smbl = (UInt16)(int)Enum.Parse(typeof(Symbol), wpt.symbol, true);
                            else
                                dData.smbl = 0x12;
                            data = StructureToByteArray(dData);
                        }
                        break;
                    
                case 155:
                        {
                            // Packet tag:	Pid_Wpt_Data
                            // Command tag:	Cmnd_Transfer_Wpt
                            D155_Wpt_Type dData = new D155_Wpt_Type();
                            dData.ident = String2Bytes(wpt.ident, 6);
                            dData.posn = wpt.position;
                            dData.unused = 0;
                            dData.cmnt = String2Bytes(wpt.comment, 40);
                            dData.dst = floatNotUsed;
                            dData.name = String2Bytes(wpt.facility, 30);
                            dData.city = String2Bytes(wpt.city, 24);
                            dData.state = String2Bytes(wpt.state, 2);
                            dData.alt = (short)wpt.alt;
                            dData.cc = String2Bytes(wpt.cc, 2);
                            dData.unused2 = 0;
                            dData.wpt_class = 4;
                            if (Enum.IsDefined(typeof(Symbol), wpt.symbol.ToLower()))
                                dData.smbl = (UInt16)(int)Enum.Parse(typeof(Symbol), wpt.symbol, true);
                            else
                                dData.smbl = 0x12;
                            dData.dspl = 3;
                            data = StructureToByteArray(dData);
                        }
                        break;
                    
            }
            return data;
        }

        /// <summary>
        /// Download sequence: abort, transfer command, a records packet with a 16-bit count, that
        /// many data packets, then the completion packet. The array is sized from the count and
        /// shrunk to the waypoints decoded, so a count of 0 gives an empty array. Returns false if
        /// the first reply is not a records packet or the last is not the completion.
        /// </summary>
        private bool GetWaypoints(out stWaypoint[] wpt)
        {
            wpt = null;
            if (!OpenP000()) return false;
            WriteL_Command(CommandID.Cmnd_Abort_Transfer);
            // Setup to transfer waypoint data
            WriteL_Command(CommandID.Cmnd_Transfer_Wpt);

            byte pID;
            byte[] data;
            int n, j;
            ReadL(out pID, out data);
            if (pID != PacketID.Pid_Records) { CloseP000(); return false; }
            // Get number of waypoints and create array buffer
            UInt16 cnt = BitConverter.ToUInt16(data, 0);
            wpt = new stWaypoint[cnt];
            // Read waypoints
            n = j = 0;
            for (; j < cnt; j++)
            {
                // A closed FormWait cancels: an abort command goes out and the loop stops, while
                // the completion read below still runs.
                if (!FormWait.IsClosed) FormWait.Message = String.Format("reading waypoint {0} of {1}", j + 1, cnt);
                else { WriteL_Command(CommandID.Cmnd_Abort_Transfer); break; }
                

                ReadL(out pID, out data);
                // Packets with other IDs and records DecodeWaypoint rejects use up a slot of the
                // count without adding a waypoint.
                if (pID == PacketID.Pid_Wpt_Data)
                    if (DecodeWaypoint(out wpt[n], data))
                        n++;
            }
            Array.Resize(ref wpt, n);
            // Finish the transaction
            ReadL(out pID, out data);
            CloseP000();
            if (pID != PacketID.Pid_Xfer_Cmplt) return false;
            return true;
        }

        /// <summary>
        /// Upload mirrors the download: a records packet with the count, one data packet per
        /// waypoint, and a completion packet carrying the waypoint transfer command. The count is
        /// the array length even when some waypoints encode to null and are skipped. A missing
        /// acknowledgement on a waypoint ends the loop but the completion is still sent. Returns
        /// true whenever the port opened.
        /// </summary>
        private bool WriteWaypoints(stWaypoint[] waypoints)
        {
            if (!OpenP000()) return false;
            WriteL_Command(CommandID.Cmnd_Abort_Transfer);
            // Setup to write waypoint data
            WriteL(PacketID.Pid_Records, BitConverter.GetBytes((UInt16)waypoints.Length));
            // The count went out as a 16-bit value; its acknowledgement is awaited but the result
            // is not checked.
            waitAckNak(PacketID.Pid_Records);

            

            // Write waypoints
            for (int i = 0; i < waypoints.Length; i++)
            {
                if (!FormWait.IsClosed)
                    FormWait.Message = String.Format("writing waypoint {0} of {1}", i + 1, waypoints.Length);
                else
                {
                    WriteL_Command(CommandID.Cmnd_Abort_Transfer); break;
                }
                byte[] data = EncodeWaypoint(waypoints[i]);
                if (data != null && data.Length > 0)
                {
                    WriteL(PacketID.Pid_Wpt_Data, data);
                    if (!waitAckNak(PacketID.Pid_Wpt_Data)) break;
                }
            }
            // Finish the transaction
            WriteL(PacketID.Pid_Xfer_Cmplt, BitConverter.GetBytes(CommandID.Cmnd_Transfer_Wpt));
            waitAckNak(PacketID.Pid_Xfer_Cmplt);
            CloseP000();
            return true;
        }

        /// <summary>
        /// Download: optional speed change, transfer command, a records packet whose count covers
        /// headers and points, the records, then completion. A header packet starts a new stTrack;
        /// under track protocol 300, which has no headers, the first record starts the only track
        /// and is also read as its first point. Points go to the latest track, and a failed ReadL
        /// ends the transfer with false.
        /// </summary>
        private bool GetTracks(out List<stTrack> tracks)
        {
            tracks = null;
            if (!OpenP000()) return false;
            bool isOk = WriteL_Command(CommandID.Cmnd_Abort_Transfer);
            // The result of ChangeBaudrate is not checked; the transfer goes on at whatever rate
            // the port is left at.
            if (HighSpeedEnabled)
                ChangeBaudrate(0x00001C200);	// 115200
            isOk = WriteL_Command(CommandID.Cmnd_Transfer_Trk);

            byte pID;
            byte[] data;
            isOk = ReadL(out pID, out data);
            if (pID != PacketID.Pid_Records) { CloseP000(); return false; }
            int cnt = BitConverter.ToUInt16(data, 0);
            tracks = new List<stTrack>();
            stTrack track = new stTrack();
            for (int i = 0; i < cnt; i++)
            {
                // giving feedback to the user
                if (!FormWait.IsClosed)
                    FormWait.Message = String.Format("reading track point {0} of {1}", i + 1, cnt);
                else
                {
                    isOk = WriteL_Command(CommandID.Cmnd_Abort_Transfer);
                    break;
                }
                isOk = ReadL(out pID, out data);
                if (!isOk) { CloseP000(); return false; }
                // When TrackHeaderProtocol matches none of the cases below, as under protocol 300,
                // the new track keeps its default visible, colour and ident.
                if (pID == PacketID.Pid_Trk_Hdr || (i == 0 && TrackProtocol == 300))
                {
                    track = new stTrack();
                    track.points = new List<stTrackPoint>();
                    tracks.Add(track);
                    switch (TrackHeaderProtocol)
                    {
                        case 310:
                            {
                                D310_Trk_Hdr_Type trkHdr = ByteArrayToStructure<D310_Trk_Hdr_Type>(data, 0);
                                track.visible = trkHdr.dspl;
                                track.color = Byte2Color(typeof(WptColor108), trkHdr.color);
                                // The track name is the first NUL-terminated string of the 51-byte
                                // field.
                                SplitStrings0(trkHdr.ident, out track.ident);
                            }
                            break;
                        case 311:
                            {
                                D311_Trk_Hdr_Type trkHdr = ByteArrayToStructure<D311_Trk_Hdr_Type>(data, 0);
                                track.visible = true;
                                track.color = Color.Black;
                                // D311 headers carry only an index, which becomes the name;
                                // visible is set to true and the colour to black.
                                track.ident = trkHdr.index.ToString();
                            }
                            break;
                        case 312:
                            {
                                D312_Trk_Hdr_Type trkHdr = ByteArrayToStructure<D312_Trk_Hdr_Type>(data, 0);
                                track.visible = trkHdr.dspl;
                                track.color = Byte2Color(typeof(TrkColor312), trkHdr.color);
                                SplitStrings0(trkHdr.ident, out track.ident);
                            }
                            break;
                    }
                }

                // Each point is added to the track most recently started; an unknown point format
                // adds nothing but still uses up a slot of the count.
                if (pID == PacketID.Pid_Trk_Data)	// Track point data
                    switch (TrackPointProtocol)
                    {
                        case 300:
                            {
                                D300_Trk_Point_Type pData = ByteArrayToStructure<D300_Trk_Point_Type>(data, 0);
                                stTrackPoint p = new stTrackPoint();
                                p.position = pData.posn;
                                p.time = pData.time;
                                p.new_segment = pData.new_trk;
                                track.points.Add(p);

                            }
                            break;
                        case 301:
                            {
                                D301_Trk_Point_Type pData = ByteArrayToStructure<D301_Trk_Point_Type>(data, 0);
                                stTrackPoint p = new stTrackPoint();
                                p.position = pData.posn;
                                p.time = pData.time;
                                p.alt = pData.alt;
                                p.depth = pData.dpth;
                                p.new_segment = pData.new_trk;
                                track.points.Add(p);
                            }
                            break;
                        case 302:
                            {
                                D302_Trk_Point_Type pData = ByteArrayToStructure<D302_Trk_Point_Type>(data, 0);
                                stTrackPoint p = new stTrackPoint();
                                p.position = pData.posn;
                                p.time = pData.time;
                                p.alt = pData.alt;
                                p.depth = pData.dpth;
                                p.new_segment = pData.new_trk;
                                track.points.Add(p);
                            }
                            break;
                        case 303:
                            {
                                D303_Trk_Point_Type pData = ByteArrayToStructure<D303_Trk_Point_Type>(data, 0);
                                stTrackPoint p = new stTrackPoint();
                                p.position = pData.posn;
                                p.time = pData.time;
                                p.alt = pData.alt;
                                // These points carry no segment flag: the track's first point
                                // starts its one segment.
                                p.new_segment = track.points.Count == 0;
                                track.points.Add(p);
                            }
                            break;
                        case 304:
                            {	// ignoring heart rate, cadence and speed sensor data
                                D304_Trk_Point_Type pData = ByteArrayToStructure<D304_Trk_Point_Type>(data, 0);
                                stTrackPoint p = new stTrackPoint();
                                p.position = pData.posn;
                                p.time = pData.time;
                                p.alt = pData.alt;
                                // These points carry no segment flag: the track's first point
                                // starts its one segment.
                                p.new_segment = track.points.Count == 0;
                                track.points.Add(p);
                            }
                            break;

                        default:
                            break;

                    }
            }
            // The completion packet must follow the counted records; anything else makes the
            // result false, and the public method then returns null even though tracks were read.
            isOk = ReadL(out pID, out data);
            CloseP000();
            if (pID != PacketID.Pid_Xfer_Cmplt) return false;
            return true;
        }
        /// <summary>
        /// Upload: optional speed change, a records packet counting all points plus one header per
        /// track when the header format is 310 or above, then each track's header and points, then
        /// completion with the track transfer command. Acknowledgements are awaited but their
        /// results are not checked. Returns true whenever the port opened.
        /// </summary>
        private bool WriteTracks(List<stTrack> tracks)
        {

            if (!OpenP000()) return false;
            WriteL_Command(CommandID.Cmnd_Abort_Transfer);
            if (HighSpeedEnabled)
                ChangeBaudrate(0x00001C200);	// 115200

            // Example: two tracks with 5 and 3 points give 10 records with headers, or 8 when the
            // header format is below 310.
            int cnt = TrackHeaderProtocol<310 ? 0:  tracks.Count;
            foreach (stTrack t in tracks) cnt += t.points.Count;
            WriteL(PacketID.Pid_Records, BitConverter.GetBytes((UInt16)cnt));
            waitAckNak(PacketID.Pid_Records);

            // Write track
            int i = 0;
            for (int j = 0; j < tracks.Count; j++)
            {
                // Cancel check before each track. The inner loop's own check sends an abort and
                // ends only that track's points; this check then ends the outer loop on the next
                // pass.
                if (FormWait.IsClosed) break;
                FormWait.Message = String.Format("writing track {0}, point {1} of {2}", j + 1, i + 1, cnt);
                switch (TrackHeaderProtocol)
                {
                    case 310:
                        {	// Track header
                            D310_Trk_Hdr_Type hdr=new D310_Trk_Hdr_Type();
                            hdr.dspl=tracks[j].visible ;
                            hdr.color= Color2Byte(typeof(WptColor108), tracks[j].color);
                            // The name is written as ASCII with a 0 after it inside the 51-byte
                            // field, then the packet is cut right after that 0. Example: "Trip"
                            // leaves 5 name bytes, so 46 are cut. The name must be non-null and at
                            // most 50 bytes so the terminator fits.
                            hdr.ident = System.Text.Encoding.ASCII.GetBytes(tracks[j].ident);
                            int count = hdr.ident.Length;
                            Array.Resize(ref hdr.ident, 51);
                            hdr.ident[count] = 0;
                            byte[] data = StructureToByteArray(hdr);
                            Array.Resize(ref data, data.Length - (51 -(count+1)));
                            WriteL(PacketID.Pid_Trk_Hdr, data);
                            waitAckNak(PacketID.Pid_Trk_Hdr);
                            i++;
                        }
                        break;
                    case 311:
                        {	// Track header
                            D311_Trk_Hdr_Type hdr=new D311_Trk_Hdr_Type();
                            // The index sent is the track's position in the list.
                            hdr.index =(UInt16) j;
                            WriteL(PacketID.Pid_Trk_Hdr, StructureToByteArray(hdr));
                            waitAckNak(PacketID.Pid_Trk_Hdr);
                            i++;
                        }
                        break;
                    case 312:
                        {	// Track header
                            D312_Trk_Hdr_Type hdr = new D312_Trk_Hdr_Type();
                            hdr.dspl = tracks[j].visible;
                            hdr.color = Color2Byte(typeof(TrkColor312), tracks[j].color);
                            hdr.ident = System.Text.Encoding.ASCII.GetBytes(tracks[j].ident);
                            int count = hdr.ident.Length;
                            Array.Resize(ref hdr.ident, 51);
                            hdr.ident[count] = 0;
                            byte[] data = StructureToByteArray(hdr);
                            Array.Resize(ref data, data.Length - (51 - (count+ 1)));
                            WriteL(PacketID.Pid_Trk_Hdr, data);
                            waitAckNak(PacketID.Pid_Trk_Hdr);
                            i++;
                        }
                        break;
                }
                foreach (stTrackPoint p in tracks[j].points)
                {
                    // giving feedback to the user
                    i++;
                    // i counts records sent so far, headers included, for the progress text.
                    if (!FormWait.IsClosed)
                        FormWait.Message = String.Format("writing track {0}, point {1} of {2}", j + 1, i, cnt);
                    else
                    {
                        WriteL_Command(CommandID.Cmnd_Abort_Transfer);
                        break;
                    }

                    // Track point
                    switch (TrackPointProtocol)
                    {
                        case 300:
                            {
                                D300_Trk_Point_Type TrkPt = new D300_Trk_Point_Type();
                                TrkPt.posn = p.position;
                                TrkPt.time = p.time;
                                TrkPt.new_trk = p.new_segment;
                                WriteL(PacketID.Pid_Trk_Data, StructureToByteArray(TrkPt));
                                waitAckNak(PacketID.Pid_Trk_Data);
                            }
                            break;
                        case 301:
                            {
                                D301_Trk_Point_Type TrkPt = new D301_Trk_Point_Type();
                                TrkPt.posn = p.position;
                                TrkPt.time = p.time;
                                TrkPt.alt = p.alt;
                                // stTrackPoint keeps no depth or temperature, so those go out as
                                // floatNotUsed.
                                TrkPt.dpth = floatNotUsed;
                                TrkPt.new_trk = p.new_segment;
                                WriteL(PacketID.Pid_Trk_Data, StructureToByteArray(TrkPt));
                                waitAckNak(PacketID.Pid_Trk_Data);
                            }
                            break;
                        case 302:
                            {
                                D302_Trk_Point_Type TrkPt = new D302_Trk_Point_Type();
                                TrkPt.posn = p.position;
                                TrkPt.time = p.time;
                                TrkPt.alt = p.alt;
                                TrkPt.dpth = floatNotUsed;
                                TrkPt.temp = floatNotUsed;
                                TrkPt.new_trk = p.new_segment;
                                WriteL(PacketID.Pid_Trk_Data, StructureToByteArray(TrkPt));
                                waitAckNak(PacketID.Pid_Trk_Data);
                            }
                            break;
                        case 303:
                            {
                                D303_Trk_Point_Type TrkPt = new D303_Trk_Point_Type();
                                TrkPt.posn = p.position;
                                TrkPt.time = p.time;
                                TrkPt.alt = p.alt;
                                // Heart rate goes out as 0; this format has no segment flag, so
                                // new_segment is not sent.
                                TrkPt.heart_rate = 0;
                                WriteL(PacketID.Pid_Trk_Data, StructureToByteArray(TrkPt));
                                waitAckNak(PacketID.Pid_Trk_Data);
                            }
                            break;
                        case 304:
                            {
                                D304_Trk_Point_Type TrkPt = new D304_Trk_Point_Type();
                                TrkPt.posn = p.position;
                                TrkPt.time = p.time;
                                TrkPt.alt = p.alt;
                                TrkPt.distance = floatNotUsed;
                                // Distance as floatNotUsed, heart rate 0, cadence 0xFF and sensor
                                // false fill the fitness fields that stTrackPoint does not carry.
                                TrkPt.heart_rate = 0;
                                TrkPt.cadence = 0xFF;
                                TrkPt.sensor = false;
                                WriteL(PacketID.Pid_Trk_Data, StructureToByteArray(TrkPt));
                                waitAckNak(PacketID.Pid_Trk_Data);
                            }
                            break;

                        default:
                            break;
                    }
                }
            }

            // Finish the transaction
            WriteL(PacketID.Pid_Xfer_Cmplt, BitConverter.GetBytes(CommandID.Cmnd_Transfer_Trk));
            // The completion packet carried the track transfer command number as its data; the
            // port is closed whether or not it was acknowledged.
            waitAckNak(PacketID.Pid_Xfer_Cmplt);
            CloseP000();
            return true;
        }
        #endregion
    }
}
