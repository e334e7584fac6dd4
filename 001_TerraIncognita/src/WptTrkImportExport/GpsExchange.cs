/*
 * Imports and exports GPX files. Loading makes three passes over the file, each with a new
 * forward-only XmlReader. The first pass reads the gpx root's creator and every wpt, the second
 * reads every trk with its segments and display colour, and the third reads every rte and turns it
 * into a track with one segment. The creator string is stamped on every loaded item as its origin.
 * An exception in any pass shows a message and returns null, discarding what earlier passes
 * collected. Saving writes the waypoints and tracks as GPX 1.1, records the origins of loaded
 * items in a metadata extension, and clears each item's modified flag once the write succeeds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Xml;
using TerraIncognita;

namespace TerraIncognita.WptTrkImportExport
{
    class GpsExchange : IWaypointTrackImport, IWaypointTrackExport
    {
        public string FileExtension { get { return ".gpx"; } }
        public string Description { get { return "GPS eXchange Format"; } }
        public bool IsForWaypoint { get { return true; } }
        public bool IsForTrack { get { return true; } }


        public WptTrack.stChangeset LoadFile(string filename)
        {
            WptTrack.stChangeset chSet = new WptTrack.stChangeset();
            string creator = string.Empty;

            // first pass
            XmlReader gpxRd = null;
            XmlNameTable nt = new NameTable();
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(nt);
            // Predeclaring the gpxx prefix in the parser context lets files use that prefix
            // without their own declaration. The track pass matches gpxx:TrackExtension and
            // gpxx:DisplayColor by those literal names, so a file that uses another prefix for
            // that namespace yields no colour.
            nsmgr.AddNamespace("gpxx", "http://www.garmin.com/xmlschemas/GpxExtensions/v3");
            XmlParserContext ctx = new XmlParserContext(null, nsmgr, null, XmlSpace.None);
            try
            {
                gpxRd = XmlReader.Create(filename, null, ctx);
                // IsStartElement skips the declaration and other leading non-content nodes before
                // checking the name, so only a root named gpx is accepted.
                if (!gpxRd.IsStartElement("gpx"))
                {
                    gpxRd.Close();
                    FormMainUI.MessageBox("Invalid GPX file: " + filename);
                    return null;
                }
                // This is null when the root has no creator attribute, and that value then becomes
                // every item's origin.
                creator = gpxRd.GetAttribute("creator");
            }
            catch (Exception eX)
            {
                if (gpxRd != null) 
                    gpxRd.Close();
                FormMainUI.MessageBox("Wrong GPX file: " + filename + "\n" + eX.Message);
                return null;
            }

            try
            {
                List<Waypoint> waypoints = new List<Waypoint>();
                while (!gpxRd.EOF)
                {
                    // At first the reader sits on the gpx root, so it searches ahead for the next
                    // wpt. After ReadNode below, the reader may already be on the following wpt,
                    // in which case no search is done.
                    if (!((gpxRd.NodeType == XmlNodeType.Element) && (gpxRd.Name == "wpt")))
                        if (!gpxRd.ReadToFollowing("wpt")) 
                            break;

                    // A missing or non-numeric lat or lon makes Parse throw, which ends the whole
                    // load through the catch below.
                    string sLat = gpxRd.GetAttribute("lat");
                    string sLon = gpxRd.GetAttribute("lon");
                    Waypoint pt = new Waypoint();
                    pt.originalFrom = creator;
                    pt.latitude = double.Parse(sLat, NumberFormatInfo.InvariantInfo);
                    pt.longitude = double.Parse(sLon, NumberFormatInfo.InvariantInfo);
                    pt.visible = true;
                    pt.modified = false;

                    waypoints.Add(pt);

                    // read other waypoint data
                    XmlDocument xml = new XmlDocument();
                    // ReadNode copies the whole wpt element into a node and leaves the reader
                    // after its end tag, so child elements can be queried with XPath in any order.
                    XmlNode xmlWpNd = xml.ReadNode(gpxRd);
                    XmlNamespaceManager ns = new XmlNamespaceManager(gpxRd.NameTable);
                    // Binding n to the wpt element's own namespace lets the same queries find its
                    // children in that namespace.
                    ns.AddNamespace("n", xmlWpNd.NamespaceURI);

                    XmlElement xmlTmp = (XmlElement)xmlWpNd.SelectSingleNode("n:name", ns);
                    if (xmlTmp != null) pt.name = xmlTmp.InnerText;
                    xmlTmp = (XmlElement)xmlWpNd.SelectSingleNode("n:cmt", ns);
                    if (xmlTmp != null) pt.description = xmlTmp.InnerText;
                    // When both cmt and desc are present they are joined as cmt; desc. SaveFile
                    // writes only cmt, so after a save and reload the joined text comes back as a
                    // single cmt.
                    xmlTmp = (XmlElement)xmlWpNd.SelectSingleNode("n:desc", ns);
                    if (xmlTmp != null)
                    {
                        if (!string.IsNullOrEmpty(pt.description)) pt.description += "; ";
                        pt.description += xmlTmp.InnerText;
                    }
                    xmlTmp = (XmlElement)xmlWpNd.SelectSingleNode("n:ele", ns);
                    // A failed parse leaves the elevation at 0, which SaveFile treats as no
                    // elevation.
                    if (xmlTmp != null)
                        double.TryParse(xmlTmp.InnerText, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out pt.elevation);
                    xmlTmp = (XmlElement)xmlWpNd.SelectSingleNode("n:sym", ns);
                    if (xmlTmp != null) pt.symbol = xmlTmp.InnerText;
                    pt.timestamp = GetPointTimestamp((XmlElement)xmlWpNd.SelectSingleNode("n:time", ns));
                }
                gpxRd.Close();

                chSet.AppendWaypoints(waypoints);
            }
            catch (Exception eX)
            {
                gpxRd.Close();
                FormMainUI.MessageBox("GPX file parsing error: " + filename + "\n" + eX.Message);
                return null;
            }

            // lets read tracks
            try
            {
                // The track pass reopens the file from the start with the same context, because
                // the first pass has consumed its forward-only reader.
                gpxRd = XmlReader.Create(filename, null, ctx);

                while (!gpxRd.EOF)
                {
                    if (!gpxRd.IsStartElement("trk"))
                        if (!gpxRd.ReadToFollowing("trk")) 
                            break;

                    // ReadStartElement steps inside trk. The inner loop then handles one child per
                    // iteration until it reaches the closing trk tag.
                    gpxRd.ReadStartElement();
                    Track trk = new Track();
                    trk.originalFrom = creator;
                    while (!gpxRd.EOF)
                    {
                        if (gpxRd.IsStartElement("name"))
                            trk.name = gpxRd.ReadElementString("name");
                        else if (gpxRd.IsStartElement("cmt"))
                        {
                            // Each cmt or desc is appended after a separator, then both ends are
                            // trimmed of spaces and semicolons, so the first piece has no leading
                            // separator. For example, starting from null, adding A gives A, and
                            // adding B then gives A; B.
                            trk.description += "; " + gpxRd.ReadElementString("cmt");
                            trk.description = trk.description.Trim(new char[] { ' ', ';' });
                        }
                        else if (gpxRd.IsStartElement("desc"))
                        {
                            trk.description += "; " + gpxRd.ReadElementString("desc");
                            trk.description = trk.description.Trim(new char[] { ' ', ';' });
                        }
                        else if (gpxRd.IsStartElement("extensions"))
                        {
                            // Inside extensions the loop looks for a TrackExtension element, steps
                            // into it, then looks for its DisplayColor. The loop ends on the
                            // closing extensions tag.
                            gpxRd.ReadStartElement();
                            while (!gpxRd.EOF)
                            {
                                if ((gpxRd.IsStartElement("gpxx:TrackExtension") && gpxRd.Read()) ||
                                    (gpxRd.ReadToNextSibling("gpxx:TrackExtension")))
                                {
                                    if ((gpxRd.IsStartElement("gpxx:DisplayColor") && gpxRd.Read()) ||
                                        (gpxRd.ReadToNextSibling("gpxx:DisplayColor")))
                                    {
                                        // A colour name outside the listed cases leaves the track
                                        // colour unset, so the default track colour is applied
                                        // after the trk ends.
                                        string colorName = gpxRd.ReadString();
                                        switch (colorName.ToLower())
                                        {
                                            // There is no known colour named darkyellow, so this
                                            // name is mapped to Olive by hand.
                                            case "darkyellow":
                                                trk.color = Color.Olive;
                                                // This continue resumes the extensions loop, not the
                                                // switch, so reading goes on toward the closing
                                                // extensions tag.
                                                continue;
                                            case "black":
                                            case "darkred":
                                            case "darkgreen":
                                            case "darkblue":
                                            case "darkmagenta":
                                            case "darkcyan":
                                            case "lightgray":
                                            case "darkgray":
                                            case "red":
                                            case "green":
                                            case "yellow":
                                            case "blue":
                                            case "magenta":
                                            case "cyan":
                                            case "white":
                                            case "transparent":
                                                // The colour is used only when the name resolves to
                                                // a known colour; any other result is ignored.
                                                Color c = Color.FromName(colorName);
                                                if (!c.IsKnownColor) continue;
                                                trk.color = c;
                                                continue;
                                        }
                                    }
                                }
                                else if (gpxRd.NodeType == XmlNodeType.EndElement && gpxRd.Name == "extensions")
                                    break;
                            }
                        }
                        else if (gpxRd.IsStartElement("trkseg"))
                        {
                            // The points of one trkseg are collected here and become one
                            // TrackSegment appended to the track.
                            gpxRd.ReadStartElement();
                            List<TrackPoint> pts = new List<TrackPoint>();
                            while (!gpxRd.EOF)
                            {
                                // When the previous point ended on its closing tag, this moves to
                                // the next sibling trkpt. When there is none, the reader stops at
                                // the parent's end tag and the segment is finished.
                                if (!gpxRd.IsStartElement("trkpt"))
                                    if (!gpxRd.ReadToNextSibling("trkpt")) break;

                                string sLat = gpxRd.GetAttribute("lat");
                                string sLon = gpxRd.GetAttribute("lon");
                                TrackPoint pt = new TrackPoint();
                                pt.latitude = double.Parse(sLat, NumberFormatInfo.InvariantInfo);
                                pt.longitude = double.Parse(sLon, NumberFormatInfo.InvariantInfo);
                                // The inner loop reads only ele and time and steps over other
                                // children. It stops at the end of this trkpt, at the end of the
                                // segment, or at the start of the next trkpt.
                                gpxRd.ReadStartElement();
                                while (!gpxRd.EOF)
                                {
                                    if (gpxRd.IsStartElement("ele"))
                                        double.TryParse(gpxRd.ReadElementString("ele"), NumberStyles.Float, NumberFormatInfo.InvariantInfo, out pt.elevation);
                                    else if (gpxRd.IsStartElement("time"))
                                        pt.timestamp = GetPointTimestamp(gpxRd.ReadElementString("time"));
                                    else if (gpxRd.NodeType == XmlNodeType.EndElement && gpxRd.Name == "trkpt")
                                        break;
                                    else if (gpxRd.NodeType == XmlNodeType.EndElement && gpxRd.Name == "trkseg")
                                        break;
                                    else if (!gpxRd.IsStartElement("trkpt"))
                                    {
                                        if (!gpxRd.Read()) break;
                                    }
                                    else
                                        break;
                                }
                                pts.Add(pt);
                                // Leaving the reader on the closing trkseg lets ReadEndElement
                                // below consume it.
                                if (gpxRd.NodeType == XmlNodeType.EndElement && gpxRd.Name == "trkseg") break;
                            }
                            gpxRd.ReadEndElement();

                            // The segments array grows by one slot per trkseg. A trk with no
                            // trkseg keeps segments null.
                            if (trk.segments == null)
                                trk.segments = new TrackSegment[1];
                            else
                                Array.Resize<TrackSegment>(ref trk.segments, trk.segments.Length + 1);
                            trk.segments[trk.segments.Length - 1] = new TrackSegment(pts.ToArray());
                        }
                        else if (gpxRd.NodeType == XmlNodeType.Element)
                        {
                            // Any other child element is skipped together with its subtree.
                            gpxRd.Skip();
                        }
                        else if (gpxRd.NodeType == XmlNodeType.EndElement && gpxRd.Name == "trk")
                            break;
                        else if (!gpxRd.Read()) break;
                    }
                    gpxRd.ReadEndElement();

                    // A colour read from the extensions is kept; otherwise the default track
                    // colour applies.
                    if (trk.color.IsEmpty)
                        trk.color = WptTrack.colorTrack;
                    trk.visible = true;
                    trk.modified = false;

                    chSet.AppendTrack(trk);
                }
                gpxRd.Close();
            }
            catch (Exception eX)
            {
                gpxRd.Close();
                FormMainUI.MessageBox("GPX file parsing error: " + filename + "\n" + eX.Message);
                return null;
            }

            // lets check routes
            try
            {
                // Routes are read from a new reader as well. Each rte becomes a Track whose single
                // segment holds all its rtept points in file order.
                gpxRd = XmlReader.Create(filename, null, ctx);

                while (!gpxRd.EOF)
                {
                    if (!((gpxRd.NodeType == XmlNodeType.Element) && (gpxRd.Name == "rte")))
                        if (!gpxRd.ReadToFollowing("rte")) 
                            break;

                    gpxRd.ReadStartElement();
                    Track trk = new Track();
                    trk.originalFrom = creator;
                    List<TrackPoint> pts = new List<TrackPoint>();
                    while (!gpxRd.EOF)
                    {
                        if (gpxRd.IsStartElement("name"))
                            trk.name = gpxRd.ReadElementString("name");
                        else if (gpxRd.IsStartElement("cmt"))
                        {
                            trk.description += "; " + gpxRd.ReadElementString("cmt");
                            trk.description = trk.description.Trim(new char[] { ' ', ';' });
                        }
                        else if (gpxRd.IsStartElement("desc"))
                        {
                            trk.description += "; " + gpxRd.ReadElementString("desc");
                            trk.description = trk.description.Trim(new char[] { ' ', ';' });
                        }
                        else if (gpxRd.IsStartElement("rtept"))
                        {
                            string sLat = gpxRd.GetAttribute("lat");
                            string sLon = gpxRd.GetAttribute("lon");

                            TrackPoint pt = new TrackPoint();
                            pt.latitude = double.Parse(sLat, NumberFormatInfo.InvariantInfo);
                            pt.longitude = double.Parse(sLon, NumberFormatInfo.InvariantInfo);

                            // read other waypoint data
                            XmlDocument xml = new XmlDocument();
                            // As with waypoints, the whole rtept is read into a node. Only ele and
                            // time are kept, so route point names and symbols are dropped.
                            XmlNode xmlWpNd = xml.ReadNode(gpxRd);
                            XmlNamespaceManager ns = new XmlNamespaceManager(gpxRd.NameTable);
                            ns.AddNamespace("n", xmlWpNd.NamespaceURI);

                            XmlElement xmlTmp = (XmlElement)xmlWpNd.SelectSingleNode("n:ele", ns);
                            if (xmlTmp != null)
                                double.TryParse(xmlTmp.InnerText, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out pt.elevation);
                            pt.timestamp = GetPointTimestamp((XmlElement)xmlWpNd.SelectSingleNode("n:time", ns));

                            pts.Add(pt);
                        }
                        else if (gpxRd.NodeType == XmlNodeType.Element)
                        {
                            gpxRd.Skip();
                        }
                        else if (gpxRd.NodeType == XmlNodeType.EndElement && gpxRd.Name == "rte")
                            break;
                        else if (!gpxRd.Read()) break;
                    }
                    gpxRd.ReadEndElement();

                    trk.segments = new TrackSegment[1];
                    trk.segments[0] = new TrackSegment(pts.ToArray());
                    // Route colours are never read, because an extensions element under rte falls
                    // to the generic skip branch, so every route gets the default colour.
                    trk.color = WptTrack.colorTrack;
                    trk.visible = true;
                    trk.modified = false;

                    chSet.AppendTrack(trk);
                }
                gpxRd.Close();
            }
            catch (Exception eX)
            {
                gpxRd.Close();
                FormMainUI.MessageBox("GPX file parsing error: " + filename + "\n" + eX.Message);
                return null;
            }

            return chSet;
        }

        public void SaveFile(string filename, WptTrack.stChangeset chSet)
        {
            // A null changeset writes nothing and creates no file.
            if (chSet == null) return;

            // The writer is created outside the try, so a failure to open the file goes to the
            // caller. Once the file is open, the finally block closes the writer on every path.
            XmlWriter gpxWr = XmlWriter.Create(filename);
            try
            {
                gpxWr.WriteStartDocument();
                gpxWr.WriteStartElement("gpx", "http://www.topografix.com/GPX/1/1");
                // Items loaded from a file written here carry this creator string as their origin,
                // which is why origins starting with Terra Incognita are removed below.
                gpxWr.WriteAttributeString("creator", "Terra Incognita (TM) " + MainClass.Version);
                gpxWr.WriteAttributeString("version", "1.1");

                // This collects the distinct non-empty origins of waypoints and tracks, in order
                // of first appearance. The loop that follows runs in reverse so that removing an
                // entry does not skip the next one.
                List<string> origCreators = new List<string>();
                if (chSet.m_waypoints != null)
                    foreach (Waypoint pt in chSet.m_waypoints)
                        if (!string.IsNullOrEmpty(pt.originalFrom) && !origCreators.Contains(pt.originalFrom))
                            origCreators.Add(pt.originalFrom);
                if (chSet.m_tracks != null)
                    foreach (Track trk in chSet.m_tracks)
                        if (!string.IsNullOrEmpty(trk.originalFrom) && !origCreators.Contains(trk.originalFrom))
                            origCreators.Add(trk.originalFrom);
                for (int i = origCreators.Count - 1; i >= 0; i--)
                    if (origCreators[i].StartsWith("Terra Incognita")) origCreators.RemoveAt(i);
                // The ti prefix and the metadata block are written only when at least one other
                // origin remains, each origin as an original_creator element.
                if (origCreators.Count > 0)
                {
                    gpxWr.WriteAttributeString("xmlns", "ti", "", "http://www.gpx-extensions.example/TerraIncognita/GpxExtensions");

                    gpxWr.WriteStartElement("metadata");
                    gpxWr.WriteStartElement("extensions");
                    foreach (string s in origCreators)
                        gpxWr.WriteElementString("original_creator", "http://www.gpx-extensions.example/TerraIncognita/GpxExtensions", s);
                    gpxWr.WriteEndElement();
                    gpxWr.WriteEndElement();
                }


                if (chSet.m_waypoints != null)
                {
                    foreach (Waypoint pt in chSet.m_waypoints)
                    {
                        gpxWr.WriteStartElement("wpt");
                        gpxWr.WriteAttributeString("lat", pt.latitude.ToString("f6", NumberFormatInfo.InvariantInfo));
                        gpxWr.WriteAttributeString("lon", pt.longitude.ToString("f6", NumberFormatInfo.InvariantInfo));
                        // The children are written in the order the GPX schema requires for a wpt:
                        // ele, time, name, cmt, sym. A zero elevation and a MinValue time count as
                        // absent and are left out.
                        if (pt.elevation != 0)
                            gpxWr.WriteElementString("ele", pt.elevation.ToString(NumberFormatInfo.InvariantInfo));
                        if (pt.timestamp != DateTime.MinValue)
                            gpxWr.WriteElementString("time", pt.timestamp.ToUniversalTime().ToString("s", DateTimeFormatInfo.InvariantInfo) + "Z");
                        if (!string.IsNullOrEmpty(pt.name))
                            gpxWr.WriteElementString("name", pt.name);
                        // The description is written only as cmt; desc is never written.
                        if (!string.IsNullOrEmpty(pt.description))
                            gpxWr.WriteElementString("cmt", pt.description);
                        if (!string.IsNullOrEmpty(pt.symbol))
                            gpxWr.WriteElementString("sym", pt.symbol);
                        gpxWr.WriteEndElement(); //wpt
                    }
                }

                if (chSet.m_tracks != null)
                {
                    int i;
                    foreach (Track trk in chSet.m_tracks)
                    {
                        // The track colour is not written, so a reloaded track gets the default
                        // colour.
                        gpxWr.WriteStartElement("trk");
                        if (!string.IsNullOrEmpty(trk.name))
                            gpxWr.WriteElementString("name", trk.name);
                        if (!string.IsNullOrEmpty(trk.description))
                            gpxWr.WriteElementString("cmt", trk.description);

                        foreach (TrackSegment ts in trk.segments)
                        {
                            gpxWr.WriteStartElement("trkseg");

                            for (i = 0; i < ts.points.Length; i++)
                            {
                                gpxWr.WriteStartElement("trkpt");
                                gpxWr.WriteAttributeString("lat", ts.points[i].latitude.ToString("f6", NumberFormatInfo.InvariantInfo));
                                gpxWr.WriteAttributeString("lon", ts.points[i].longitude.ToString("f6", NumberFormatInfo.InvariantInfo));
                                if (ts.points[i].elevation != 0)
                                    gpxWr.WriteElementString("ele", ts.points[i].elevation.ToString(NumberFormatInfo.InvariantInfo));
                                if (ts.points[i].timestamp != DateTime.MinValue)
                                    gpxWr.WriteElementString("time", ts.points[i].timestamp.ToUniversalTime().ToString("s", DateTimeFormatInfo.InvariantInfo) + "Z");
                                gpxWr.WriteEndElement(); //trkpt
                            }

                            gpxWr.WriteEndElement(); //trkseg
                        }

                        gpxWr.WriteEndElement(); //trk
                    }
                }

                gpxWr.WriteEndElement(); //gpx
                gpxWr.WriteEndDocument();
            }
            catch (Exception eX)
            {
                // On failure the message is shown, and the method returns after finally has closed
                // the writer. This skips the flag reset below, so the items stay marked modified.
                FormMainUI.MessageBox("GPX file write error: " + filename + "\n" + eX.Message);
                return;
            }
            finally
            {
                gpxWr.Close();
            }

            // This is reached only after a complete write, and it marks every saved waypoint and
            // track as unmodified.
            if (chSet.m_waypoints != null)
                for (int i = 0; i < chSet.m_waypoints.Count; i++)
                    chSet.m_waypoints[i].modified = false;
            if (chSet.m_tracks != null)
                for (int i = 0; i < chSet.m_tracks.Count; i++)
                    chSet.m_tracks[i].modified = false;
        }

        /// <summary>
        /// Accepts a year, year-month, date, or full UTC timestamp ending in Z, with or without a
        /// fraction of a second; anything else gives MinValue, meaning no time.
        /// </summary>
        private DateTime GetPointTimestamp(string timestr)
        {
            // AssumeUniversal without AdjustToUniversal returns a matched time converted to local
            // time. SaveFile converts it back with ToUniversalTime.
            DateTime dtm;
            if (DateTime.TryParseExact(timestr,
            new string[] { "yyyy", "yyyy'-'MM", "yyyy'-'MM'-'dd", DateTimeFormatInfo.InvariantInfo.SortableDateTimePattern + "'Z'",
                DateTimeFormatInfo.InvariantInfo.SortableDateTimePattern + ".FFFFFFF'Z'" },
            DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AssumeUniversal, out dtm))
                return dtm;
            return DateTime.MinValue;
        }

        /// <summary>
        /// A null element, which SelectSingleNode returns when time is absent, gives MinValue, so
        /// callers can pass the query result directly.
        /// </summary>
        private DateTime GetPointTimestamp(XmlElement xmlElem)
        {
            if (xmlElem == null) return DateTime.MinValue;
            return GetPointTimestamp(xmlElem.InnerText);
        }
    }
}
