/*
 * Reads and writes OziExplorer track point (.plt) text files, mapping between their
 * comma-separated point lines and Track objects made of TrackSegments. LoadFile checks the six
 * header lines, parses each following point line, splits segments at points whose break flag is
 * not "0", and takes the track name and color from the fifth header line. SaveFile writes one file
 * per track through SaveOziTrackFileSingle, which emits the same header layout and flags the first
 * point of each segment, so a saved file reads back with the same segmentation. Elevations are
 * held in meters and stored in the file in feet.
 */
using System;
using System.Collections.Generic;

using System.Windows.Forms;
using System.Resources;
using System.Drawing;
using System.IO;
using System.Xml.Serialization;
using System.Globalization;
using System.Xml.Schema;


namespace TerraIncognita.WptTrkImportExport
{
  internal class OziExplorerPlt : OziExplorerBase, IWaypointTrackImport, IWaypointTrackExport
  {
    #region ImportExportInterface Members

    public string FileExtension
    {
      get { return ".plt"; }
    }

    public string Description
    {
      get { return "OziExplorer track"; }
    }

    public bool IsForWaypoint
    {
      get { return false; }
    }

    public bool IsForTrack
    {
      get { return true; }
    }
    #endregion

    #region IWaypointImport Members

    public WptTrack.stChangeset LoadFile(string filename)
    {
      WptTrack.stChangeset chSet = new WptTrack.stChangeset();
      StreamReader fin;
      // The first six lines are the header; index 4 later supplies the name and color fields.
      string[] fileHeader = new string[6];

      fin = new StreamReader(filename);
      for(int i=0; i<6; i++) fileHeader[i] = fin.ReadLine();
      // Accepts only files whose first line starts with the track marker, case-insensitively, and
      // whose datum line is exactly WGS 84; otherwise the reader is closed and null is returned.
      if ( fileHeader[0].ToLower().StartsWith("oziexplorer track point file") &&
           fileHeader[1].ToLower() == "wgs 84")
      {
        List<TrackSegment> segments = new List<TrackSegment>();
        List<TrackPoint> currentSegment = new List<TrackPoint>();

        while (!fin.EndOfStream)
        {
          // Any exception on a line discards just that line, and reading continues with the next
          // one.
          try
          {
            string strLine = fin.ReadLine(); string[] strVals = strLine.Split(',');
            // Lines with fewer than two fields, unparsable coordinates or an invalid position are
            // skipped without ending the current segment.
            if (strVals.Length < 2) continue;

            TrackPoint pt = new TrackPoint();
            if (!double.TryParse(strVals[0], System.Globalization.NumberStyles.Float, NumberFormatInfo.InvariantInfo, out pt.latitude)) continue;
            if (!double.TryParse(strVals[1], System.Globalization.NumberStyles.Float, NumberFormatInfo.InvariantInfo, out pt.longitude)) continue;
            if (!EarthPosition.IsValid(pt.latitude, pt.longitude)) continue;
            if (strVals.Length > 3)
            {
              // Field 3 is in feet; dividing by feet per meter gives meters, e.g. 1000 ft becomes
              // about 304.8 m.
              if (double.TryParse(strVals[3], System.Globalization.NumberStyles.Float, NumberFormatInfo.InvariantInfo, out pt.elevation))
                pt.elevation /= 3.2808399; // export units in feet
            }
            if (strVals.Length > 4)
            {
              double oziTime;
              if (double.TryParse(strVals[4].Trim(), System.Globalization.NumberStyles.Float, NumberFormatInfo.InvariantInfo, out oziTime))
                pt.timestamp = FromDelphyTime(oziTime);
            }
            // A field 2 other than "0" starts a new segment, and the points gathered so far are
            // first closed into a TrackSegment. On the first point the list is still empty, so
            // nothing is added.
            if (strVals.Length > 2 && strVals[2].Trim() != "0")
            {
              if (currentSegment != null && currentSegment.Count > 0)
                segments.Add(new TrackSegment(currentSegment.ToArray()));
              currentSegment = new List<TrackPoint>();
            }
            currentSegment.Add(pt);
          }
          catch (Exception) { }
        }
        fin.Close();

        // The last open segment is added after the loop, since no break flag follows it.
        if (currentSegment != null)
          segments.Add(new TrackSegment(currentSegment.ToArray()));

        Track tr = new Track();
        tr.originalFrom = fileHeader[0];
        tr.segments = segments.ToArray();
        string[] lastLine = fileHeader[4].Split(',');
        // Header field 3 is the track name; the file name without extension becomes the
        // description.
        tr.name = lastLine[3].Trim();
        tr.description = Path.GetFileNameWithoutExtension(filename);
        
        // The color is stored with red in the low byte, then green, then blue; e.g. 255 gives pure
        // red and 16711680 gives pure blue. A missing or unparsable field falls back to
        // WptTrack.colorTrack.
        try { int color = int.Parse(lastLine[2]); tr.color = Color.FromArgb(color & 0xFF, (color >> 8) & 0xFF, (color >> 16) & 0xFF); }
        catch { tr.color = WptTrack.colorTrack; }

        tr.visible = true;
        tr.modified = false;

        chSet.AppendTrack(tr);
        return chSet;
      }
      else
      {
        fin.Close();
        return null;
      }
    }
    #endregion

    #region IWaypointExport Members

    public void SaveFile(string filename, WptTrack.stChangeset chSet)
    {
      if (chSet == null || chSet.m_tracks == null) return;

      // A single track goes to the chosen name; several tracks get a numbered suffix, e.g.
      // trip.plt with two tracks yields trip(1).plt and trip(2).plt. With no tracks, no file is
      // written.
      if (chSet.m_tracks.Count == 1)
        SaveOziTrackFileSingle(filename, chSet.m_tracks[0]);
      else
      {
        string filenameRoot = Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename))
          + '(';
        for (int i = 0; i < chSet.m_tracks.Count; i++ )
          SaveOziTrackFileSingle(filenameRoot + (i + 1) + ").plt", chSet.m_tracks[i]);
      }

      // Tracks are marked unmodified only after all their files have been written.
      for (int i = 0; i < chSet.m_tracks.Count; i++)
        chSet.m_tracks[i].modified = false;
    }

    private void SaveOziTrackFileSingle(string filename, Track track)
    {
      StreamWriter fout = new StreamWriter(filename);
      fout.WriteLine("OziExplorer Track Point File Version 2.1");
      fout.WriteLine("WGS 84");
      fout.WriteLine("Altitude is in Feet");
      fout.WriteLine("Reserved 3");
      // Packs the color in the same byte order LoadFile reads, and commas in the name become
      // spaces so they cannot split the field.
      fout.WriteLine("0,2,{0},{1},0,0,2,8421376", track.color.R | (track.color.G << 8) | (track.color.B << 16), track.name.Replace(',',' '));
      
      int totalPoints = 0;
      // The point count line sums the points across all segments.
      for (int i = 0; i < track.segments.Length; i++) totalPoints += track.segments[i].points.Length;
      fout.WriteLine(totalPoints.ToString());

      foreach (TrackSegment segment in track.segments)
        for (int i = 0; i < segment.points.Length; i++)
        {
          var pt = segment.points[i];
          // The third field is 1 on each segment's first point, which LoadFile uses to split
          // segments. Elevation goes back to feet and is rounded, e.g. 100 m becomes 328.
          fout.WriteLine("{0}, {1}, " + (i == 0 ? "1" : "0") + ", {2}, {3}, {4}, {5}",
            pt.latitude.ToString("f6", NumberFormatInfo.InvariantInfo),
            pt.longitude.ToString("f6", NumberFormatInfo.InvariantInfo),
            Math.Round(pt.elevation * 3.2808399),
            ToDelphyTime(pt.timestamp).ToString("f7", NumberFormatInfo.InvariantInfo),
            pt.timestamp.Date.ToShortDateString(),
            pt.timestamp.TimeOfDay
            );
        }
      fout.Close();
    }

    #endregion
  }
}
