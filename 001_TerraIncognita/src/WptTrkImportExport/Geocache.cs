/*
 * Reads a .loc XML file into a changeset holding one waypoint per /loc/waypoint element, and it
 * reads no tracks. The whole file is loaded into an XmlDocument first. A load failure shows a
 * message and returns null. A failure on any waypoint does the same, so one bad entry discards
 * every waypoint in the file.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml;
using TerraIncognita;

namespace TerraIncognita.WptTrkImportExport
{
    class Geocache : IWaypointTrackImport
    {
        public string FileExtension { get { return ".loc"; } }
        public string Description { get { return "Geocaching"; } }
        public bool IsForWaypoint { get { return true; } }
        public bool IsForTrack { get { return false; } }


        public WptTrack.stChangeset LoadFile(string filename)
        {
            WptTrack.stChangeset chSet = new WptTrack.stChangeset();

            XmlDocument xml;
            try
            {
                xml = new XmlDocument();
                // With no resolver, external DTDs and entities that the file refers to are not
                // fetched.
                xml.XmlResolver = null;
                xml.Load(filename);
            }
            catch (Exception eX)
            {
                FormMainUI.MessageBox("Wrong Loc file: " + filename + "\n" + eX.Message);
                return null;
            }

            try
            {
                foreach (XmlElement xmlElem in xml.SelectNodes("/loc/waypoint"))
                {
                    Waypoint pt = new Waypoint();

                    XmlElement xmlTmp = (XmlElement)xmlElem.SelectSingleNode("name");
                    // The id attribute of the name element becomes the waypoint name and its text
                    // becomes the description. A missing name, coord or type element makes the
                    // cast give null, and the next access throws into the parsing-error branch.
                    pt.name = xmlTmp.GetAttribute("id");
                    pt.description = xmlTmp.InnerText;

                    xmlTmp = (XmlElement)xmlElem.SelectSingleNode("coord");
                    // Invariant culture means a dot is the decimal separator whatever the user's
                    // locale.
                    pt.latitude = double.Parse(xmlTmp.GetAttribute("lat"), NumberFormatInfo.InvariantInfo);
                    pt.longitude = double.Parse(xmlTmp.GetAttribute("lon"), NumberFormatInfo.InvariantInfo);

                    xmlTmp = (XmlElement)xmlElem.SelectSingleNode("type");
                    pt.symbol = xmlTmp.InnerText;

                    pt.visible = true;
                    pt.modified = false;
                    // Only the file name, without its folder, is kept as the origin.
                    pt.originalFrom = Path.GetFileName(filename);

                    chSet.AppendWaypoint(pt);
                }
            }
            catch (Exception eX)
            {
                FormMainUI.MessageBox("Loc file parsing error: " + filename + "\n" + eX.Message);
                return null;
            }

            return chSet;
        }
    }
}
