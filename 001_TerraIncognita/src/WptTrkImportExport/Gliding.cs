/*
 * Reads an IGC flight log line by line into one track with a single segment built from its B
 * fixes, plus waypoints built from its C records. Header lines supply three things: the flight
 * date, which is combined with each fix's time of day, and the pilot name and competition ID,
 * which become the track's description and name. An LCU:: prefix is stripped from a line before it
 * is examined. The method returns null when fewer than two fixes were read, even if waypoints were
 * found.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using TerraIncognita;

namespace TerraIncognita.WptTrkImportExport
{
    class Gliding : IWaypointTrackImport
    {
        public string FileExtension { get { return ".igc"; } }
        public string Description { get { return "Flight log"; } }
        public bool IsForWaypoint { get { return true; } }
        public bool IsForTrack { get { return true; } }


        public WptTrack.stChangeset LoadFile(string filename)
        {
            WptTrack.stChangeset chSet = new WptTrack.stChangeset();
            List<TrackPoint> track = new List<TrackPoint>();
            List<Waypoint> waypoints = new List<Waypoint>();
            // This stays the default date until an HFDTE line is read, so any fix before that line
            // is dated on the default.
            DateTime dtFlight = new DateTime();
            string competitionId = null;
            string pilotName = null;
            // The reader is opened outside the try, so a file that cannot be opened throws to the
            // caller instead of showing a message.
            StreamReader rder = new StreamReader(filename);

            // The reader is closed whatever happens in the loop.
            try
            {
                while (!rder.EndOfStream)
                {
                    string line = rder.ReadLine();
                    if (line.StartsWith("LCU::")) line = line.Substring(5);
                    if (string.IsNullOrEmpty(line)) continue;
                    if (line.StartsWith("HFDTE"))
                    {
                        // The date is taken as UTC; an unparsable date stops reading, but the points
                        // already read are still used. The newer form has a label and the flight's
                        // number: HFDTEDATE:010520,01.
                        string date = line.Substring(5);
                        if (date.StartsWith("DATE:")) date = date.Substring(5).Split(',')[0];
                        if (!DateTime.TryParseExact(date, "ddMMyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out dtFlight))
                        {
                            break;
                        }
                    }
                    // The HF form of the pilot and competition ID overwrites any earlier value.
                    // The HP form is used only while nothing has been set.
                    if (line.StartsWith("HFPLTPILOT:")) 
                        pilotName = line.Substring(11);
                    if ((line.StartsWith("HPPLTPILOT:")) && (string.IsNullOrEmpty(pilotName)))
                        pilotName = line.Substring(11);
                    if (line.StartsWith("HFCIDCOMPETITIONID:")) 
                        competitionId = line.Substring(19);
                    if ((line.StartsWith("HPCIDCOMPETITIONID:")) && (string.IsNullOrEmpty(competitionId)))
                        competitionId = line.Substring(19);


                    // A B fix holds the time HHMMSS at index 1, a 17-character position at 7, a
                    // validity flag at 24 and pressure altitude at 25 to 29. The length check
                    // keeps the altitude substring in range, and a fix with any unparsable field
                    // is skipped.
                    if (line[0] == 'B')
                    {
                        if (line.Length < 30) continue;
                        string timestampText = line.Substring(1, 6);
                        string altitudeText = line.Substring(25, 5);

                        TrackPoint tPt = new TrackPoint();
                        DateTime dtPt;
                        if (!DateTime.TryParseExact(timestampText, "HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out dtPt)) continue;
                        // Only the time of day of the parsed fix is used. For example, time 102030
                        // adds 10:20:30 to the flight date's UTC midnight, and the sum is then
                        // converted to local time.
                        tPt.timestamp = (dtFlight + dtPt.TimeOfDay).ToLocalTime();
                        EarthPosition epos = ParsePosition(line.Substring(7, 17));
                        if (epos == null) continue;
                        tPt.latitude = epos.latitude;
                        tPt.longitude = epos.longitude;
                        if (!double.TryParse(altitudeText, out tPt.elevation)) continue;

                        track.Add(tPt);
                    }

                    if (line[0] == 'C')
                    {
                        // Records too short for a position and a name are dropped, as fixes are.
                        if (line.Length < 18) continue;
                        // The position starts right after the C, so it occupies characters 1 to 17
                        // and the name begins at 18; a line of exactly 18 characters gives an
                        // empty name.
                        EarthPosition epos = ParsePosition(line.Substring(1));
                        if (epos == null) continue;
                        Waypoint pt = new Waypoint(epos);
                        pt.name = line.Substring(18);
                        pt.colorWaypoint = WptTrack.colorWaypoint;
                        pt.colorWaypointBackground = WptTrack.colorWaypointBackground;
                        // Here the full path, not just the file name, is recorded as the origin.
                        pt.originalFrom = filename;
                        pt.visible = true;
                        waypoints.Add(pt);
                    }
                }
            }
            finally
            {
                rder.Close();
            }

            if (track.Count < 2) return null;

            Track trk = new Track();
            trk.name = string.IsNullOrEmpty(competitionId) ? Path.GetFileNameWithoutExtension(filename) : competitionId;
            trk.description = pilotName;
            trk.segments = new TrackSegment[] { new TrackSegment(track.ToArray()) };
            trk.color = WptTrack.colorTrack;
            trk.originalFrom = filename;
            trk.visible = true;

            chSet.AppendTrack(trk);
            if (waypoints.Count > 0) chSet.AppendWaypoints(waypoints);

            return chSet;
        }


        /// <summary>
        /// Parses DDMMmmm followed by N or S, then DDDMMmmm followed by E or W, where the five
        /// minute digits are thousandths of a minute, hence the division by 60000. For example,
        /// 4730123N gives 47 + 30123/60000 = 47.50205, and S or W negates the value. The input must
        /// be at least 17 characters long, and the method returns null when any numeric part fails
        /// to parse.
        /// </summary>
        private EarthPosition ParsePosition(string value)
        {
            EarthPosition epos = new EarthPosition();

            if (!double.TryParse(value.Substring(0, 2), out epos.latitude)) return null;
            double x;
            if (!double.TryParse(value.Substring(2, 5), out x)) return null;

            epos.latitude += x / 60000;
            if (value[7] == 'S') epos.latitude = -epos.latitude;

            value = value.Substring(8);

            if (!double.TryParse(value.Substring(0, 3), out epos.longitude)) return null;

            if (!double.TryParse(value.Substring(3, 5), out x)) return null;

            epos.longitude += x / 60000;
            if (value[8] == 'W') epos.longitude = -epos.longitude;

            return epos;
        }
    }
}
