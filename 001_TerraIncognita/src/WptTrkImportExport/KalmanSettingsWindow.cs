/*
 * Reads and writes Google Earth KML, either as a plain .kml file or zipped as .kmz, converting
 * between its Placemarks and the program's waypoints and tracks held in a changeset. KmlBase does
 * the shared work: LoadXmlDocument turns a parsed XmlDocument into a changeset, and
 * SaveXmlDocument writes a changeset through an XmlWriter. KmlKmz and KmlKmzZip differ only in the
 * container: one reads and writes the XML file directly, the other unzips or zips it. Icons pass
 * through a name-to-bytes dictionary: on load it holds the archive's files for icon lookup, and on
 * save it collects PNG icons that the caller stores beside the file or as zip entries.
 */
namespace TerraIncognita.WptTrkImportExport
{
	using System;
	using System.Collections.Generic;
	using System.Drawing;
	using System.Globalization;
	using System.Runtime.InteropServices;
	using System.Windows.Forms;

	using System.Xml;
	
	using System.IO;
	using ICSharpCode.SharpZipLib.Tar;
	using ICSharpCode.SharpZipLib.GZip;
	using ICSharpCode.SharpZipLib.Zip;

	
	
	internal class KmlBase
	{
		/// <summary>
		/// Color.Empty and a null icon mean that part is absent; on save, LabelStyle and LineStyle
		/// are written only for colors that are not empty.
		/// </summary>
		protected class stKmlStyle
		{
			public Color lineColor;
			public Color labelColor;
			public Bitmap icon;
			public stKmlStyle()
			{
				lineColor = Color.Empty;
				labelColor = Color.Empty;
				icon = null;
			}
		}

		/// <summary>
		/// Accepts a year, a year-month, a full date, or a UTC date-time ending in Z, all read with
		/// invariant culture; text in any other shape, such as one with fractional seconds or an
		/// offset, gives DateTime.MinValue.
		/// </summary>
		protected DateTime GetPointTimestamp(string timestr)
		{
			DateTime ret;
			if (DateTime.TryParseExact(timestr,
				new string[] { "yyyy", "yyyy'-'MM", "yyyy'-'MM'-'dd", DateTimeFormatInfo.InvariantInfo.SortableDateTimePattern + "'Z'" },
				DateTimeFormatInfo.InvariantInfo,
				DateTimeStyles.AssumeUniversal,
				out ret)
				)
				return ret;
			return DateTime.MinValue;
		}

		/// <summary>
		/// Both paths are made full and compared by case-insensitive prefix; the separator appended
		/// to the root stops a sibling folder such as maps2 from matching a root named maps.
		/// </summary>
		private static bool IsInsideFolder(string baseDir, string path)
		{
			string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
			if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
				root += Path.DirectorySeparatorChar;
			string full = Path.GetFullPath(path);
			return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
		}

		protected DateTime GetPointTimestamp(XmlElement xmlElem)
		{
			if (xmlElem == null)
				return DateTime.MinValue;
			return GetPointTimestamp(xmlElem.InnerText);
		}



		/// <summary>
		/// Shows a message and returns null when the root is not kml or any style icon cannot be
		/// read; otherwise each Placemark adds a waypoint, a track, or both. kmzFiles may be null
		/// for a plain file.
		/// </summary>
		public WptTrack.stChangeset LoadXmlDocument(string filename, XmlDocument xmldoc, Dictionary<string, byte[]> kmzFiles)
		{
			WptTrack.stChangeset chSet = new WptTrack.stChangeset();
			if (xmldoc == null || xmldoc.DocumentElement.Name != "kml")
			{
				FormMainUI.MessageBox("Invalid KML file: " + filename);
				return null;
			}
			string nsPre = string.Empty;
			string nsUrl = string.Empty;
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmldoc.NameTable);
			// XPath needs a prefix for a default namespace, so when the root has one it is bound
			// to ns and nsPre goes before every element name in the queries below; a file without
			// a namespace uses bare names.
			if (!string.IsNullOrEmpty(xmldoc.DocumentElement.NamespaceURI))
			{
				nsPre = "ns:";
				nsmgr.AddNamespace("ns", xmldoc.DocumentElement.NamespaceURI);
				if (xmldoc.DocumentElement.HasAttribute("xmlns:gx"))
					nsmgr.AddNamespace("gx", xmldoc.DocumentElement.GetAttribute("xmlns:gx"));
			}

			Dictionary<string, stKmlStyle> dcStyles = new Dictionary<string, stKmlStyle>();
			// All Styles are read before any Placemark so they can be found by id; for a repeated
			// id the first one is kept.
			foreach (XmlElement xmlStylee in xmldoc.DocumentElement.SelectNodes("//" + nsPre + "Style", nsmgr))
			{
				stKmlStyle style = new stKmlStyle();
				XmlElement xmlstylelc = (XmlElement) xmlStylee.SelectSingleNode(nsPre + "LineStyle/" + nsPre + "color", nsmgr);
				if (xmlstylelc != null)
				{
					uint color;
					// KML colors are hex aabbggrr, so the top byte is alpha and the low byte red:
					// ff0000ff gives A 255, R 255, G 0, B 0, opaque red.
					if (UInt32.TryParse(xmlstylelc.InnerText, NumberStyles.HexNumber, NumberFormatInfo.InvariantInfo, out color))
						style.lineColor = System.Drawing.Color.FromArgb((int)(color >> 24), (int)(color & 0xFF), (int)((color >> 8) & 0xFF), (int)((color >> 16) & 0xFF));
				}
				XmlElement xmlstylelxc = (XmlElement) xmlStylee.SelectSingleNode(nsPre + "LabelStyle/" + nsPre + "color", nsmgr);
				if (xmlstylelxc != null)
				{
					uint color;
					if (UInt32.TryParse(xmlstylelxc.InnerText, NumberStyles.HexNumber, NumberFormatInfo.InvariantInfo, out color))
						style.labelColor = System.Drawing.Color.FromArgb((int)(color >> 24), (int)(color & 0xFF), (int)((color >> 8) & 0xFF), (int)((color >> 16) & 0xFF));
				}
				XmlElement xmlstyleIcon = (XmlElement) xmlStylee.SelectSingleNode(nsPre + "IconStyle/" + nsPre + "Icon/" + nsPre + "href", nsmgr);
				if (xmlstyleIcon != null)
				{
					// The href is tried first as an exact archive entry name, then as a file in
					// the KML's folder, and otherwise downloaded; any failure aborts the whole
					// load.
					if (kmzFiles != null && kmzFiles.ContainsKey(xmlstyleIcon.InnerText))
					{
						try
						{
							MemoryStream mst = new MemoryStream(kmzFiles[xmlstyleIcon.InnerText], false);
							style.icon = (Bitmap)System.Drawing.Image.FromStream(mst);
						}
						catch (Exception ex)
						{
							FormMainUI.MessageBox("Wrong icon: " + xmlstyleIcon.InnerText + "\n" + ex.Message);
							return null;
						}
					}
					else
					{
						try
						{
							string baseDir = Path.GetDirectoryName(filename);
							string dna = Path.Combine(baseDir, xmlstyleIcon.InnerText);
							// A relative href that resolves outside the KML's folder is not opened
							// from disk and goes to the download branch instead.
							if (IsInsideFolder(baseDir, dna) && File.Exists(dna))
							{
								style.icon = (Bitmap)System.Drawing.Image.FromFile(dna);
							}
							else
							{
								byte[] buff = Network.Download(xmlstyleIcon.InnerText);
								MemoryStream mst = new MemoryStream(buff, false);
								style.icon = (Bitmap)System.Drawing.Image.FromStream(mst);
							}
						}
						catch (Exception ex)
						{
							FormMainUI.MessageBox("Wrong icon: " + xmlstyleIcon.InnerText + "\n" + ex.Message);
							return null;
						}
					}
				}

				string key = xmlStylee.GetAttribute("id");
				if (!dcStyles.ContainsKey(key))
					dcStyles.Add(key, style);
			}
			
			
			List<Waypoint> waypointsForAdd = new List<Waypoint>();
			// Each Placemark starts both a waypoint and a track; the waypoint is kept only if a
			// Point gives it a position, the track only if it gets segments.
			foreach (XmlElement xmlTrack in xmldoc.DocumentElement.SelectNodes("//" + nsPre + "Placemark", nsmgr))
			{
				Waypoint wp = new Waypoint();
				wp.originalFrom = Path.GetFileName(filename);
				Track trk = new Track();
				trk.originalFrom = Path.GetFileName(filename);
				
				XmlElement xmlItem;
				// Without a name element the full file path becomes the name, which the track also
				// takes later.
				xmlItem = (XmlElement) xmlTrack.SelectSingleNode(nsPre + "name", nsmgr);
				if (xmlItem != null)
					wp.name = xmlItem.InnerText;
				else
					wp.name = filename;
				xmlItem = (XmlElement) xmlTrack.SelectSingleNode(nsPre + "description", nsmgr);
				if (xmlItem != null)
					wp.description = xmlItem.InnerText;
				wp.timestamp = GetPointTimestamp((XmlElement) xmlTrack.SelectSingleNode(nsPre + "TimeStamp/" + nsPre + "when", nsmgr));
				
				foreach (XmlElement xmlCoordinates in xmlTrack.SelectNodes(".//" + nsPre + "coordinates", nsmgr))
				{
					// Tuples are split on whitespace and each tuple on commas into lon,lat,ele; j
					// grows by three only for a tuple whose fields all parse, so a bad tuple is
					// overwritten by the next. Example: "10.5,47.2,300 bad,1" leaves j at 3.
					string[] strCoordinates = xmlCoordinates.InnerText.Trim().Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
					double[] coordinates = new double[strCoordinates.Length*3];
					int j=0;
					for (int i=0; i<strCoordinates.Length; i++)
					{
						string[] prec = strCoordinates[i].Trim().Split(',');
						bool ok = true;
						for (int k=0; k<prec.Length; k++)
							if (!double.TryParse(prec[k].Trim(), NumberStyles.Float, NumberFormatInfo.InvariantInfo, out coordinates[j+k]))
								ok = false;
						if (ok) j+=3;
					}
					
					// A Point takes the first parsed position and ends the scan of this
					// Placemark's coordinates, so later geometry in it is not read.
					if (xmlCoordinates.ParentNode.Name == "Point")
					{
						// A point without a position that reads gives no waypoint.
						if (j < 3) break;
						wp.longitude = coordinates[0];
						wp.latitude = coordinates[1];
						wp.elevation = coordinates[2];
						wp.visible = true;
						wp.modified = false;
						waypointsForAdd.Add(wp);
						break;
					}
					else
					{
						// Any other parent, such as LineString or LinearRing, becomes one segment
						// per coordinates element, appended in document order; a ring is closed by
						// repeating its first point.
						List<TrackPoint> tpoints = new List<TrackPoint>();
						for (int i=0; i<j; i+=3)
						{
							TrackPoint t = new TrackPoint();
							t.longitude = coordinates[i];
							t.latitude = coordinates[i+1];
							t.elevation = coordinates[i+2];
							tpoints.Add(t);
						}
						if (xmlCoordinates.ParentNode.Name == "LinearRing")
							tpoints.Add(tpoints[0]);
						if (trk.segments == null)
							trk.segments = new TrackSegment[1];
						else
							Array.Resize<TrackSegment>(ref trk.segments, trk.segments.Length+1);
						trk.segments[trk.segments.Length-1] = new TrackSegment(tpoints.ToArray());
					}
				}
				
				// A styleUrl naming a StyleMap is followed to the first styleUrl inside that map,
				// whichever pair comes first; the resulting id is then looked up among the Styles
				// read above.
				xmlItem = (XmlElement) xmlTrack.SelectSingleNode(nsPre + "styleUrl", nsmgr);
				if (xmlItem != null)
				{
					string styleUrl = xmlItem.InnerText.TrimStart('#');
					// The id is compared as it is, not put into the path, where a quote in it
					// would break the expression.
					xmlItem = null;
					foreach (XmlElement styleMap in xmldoc.DocumentElement.SelectNodes("//" + nsPre + "StyleMap", nsmgr))
						if (styleMap.GetAttribute("id") == styleUrl) { xmlItem = styleMap; break; }
					if (xmlItem != null)
					{
						xmlItem = (XmlElement) xmlItem.SelectSingleNode(".//" + nsPre + "styleUrl", nsmgr);
						if (xmlItem != null)
							styleUrl = xmlItem.InnerText.TrimStart('#');
					}
					if (dcStyles.ContainsKey(styleUrl))
					{
						trk.color = dcStyles[styleUrl].lineColor;
						wp.colorWaypoint = dcStyles[styleUrl].labelColor;
						wp.icon = dcStyles[styleUrl].icon;
						// The style id becomes the waypoint's symbol only when the style had an
						// icon, and only waypoints with a symbol get a style on save.
						if (wp.icon != null)
							wp.symbol = styleUrl;
					}
				}
				
				if (trk.segments != null)
				{
					trk.name = wp.name;
					trk.description = wp.description;
					if (trk.color.IsEmpty) trk.color = WptTrack.colorTrack;
					trk.visible = true;
					trk.modified = false;
					chSet.AppendTrack(trk);
				}
				
			}
			
			chSet.AppendWaypoints(waypointsForAdd);

			return chSet;
		}

		/// <summary>
		/// Writes one kml root holding a single Folder named after the file, then all styles, then
		/// a Placemark per waypoint and per track. Returns false after a message on any error; the
		/// writer is left for the caller to close.
		/// </summary>
		protected bool SaveXmlDocument(string filename, WptTrack.stChangeset chSet, XmlWriter xwr, Dictionary<string, byte[]> kmzFiles)
		{
			try
			{
				xwr.WriteStartDocument();
				xwr.WriteStartElement("kml", "http://www.opengis.net/kml/2.2");
				xwr.WriteStartElement("Folder");
				xwr.WriteElementString("name", Path.GetFileNameWithoutExtension(filename));
				xwr.WriteElementString("open", "1");
				xwr.WriteElementString("description", "Created by Terra Incognita (TM) " + MainClass.Version);

				// Items share styles: waypoints with equal color and symbol share one "w" key and
				// tracks with equal color one "t" key, built from the ARGB integer, so each style
				// and icon is written once.
				Dictionary<string, stKmlStyle> styles = new Dictionary<string,stKmlStyle>();
				if (chSet.m_waypoints != null)
					foreach (Waypoint wp in chSet.m_waypoints)
						if (!string.IsNullOrEmpty(wp.symbol))
						{
							string wkey = "w" + wp.colorWaypoint.ToArgb().ToString() + "_" + wp.symbol;
							if (!styles.ContainsKey(wkey))
							{
								stKmlStyle sst = new stKmlStyle();
								sst.labelColor = wp.colorWaypoint;
								sst.icon = wp.icon;
								styles.Add(wkey, sst);
							}
						}
				if (chSet.m_tracks != null)
					foreach (Track trk in chSet.m_tracks)
					{
						string tkey = "t" + trk.color.ToArgb().ToString();
						if (!styles.ContainsKey(tkey))
						{
							stKmlStyle sst = new stKmlStyle();
							sst.lineColor = trk.color;
							styles.Add(tkey, sst);
						}
					}
				
				foreach (KeyValuePair<string, stKmlStyle> kvp in styles)
				{
					xwr.WriteStartElement("Style");
					xwr.WriteAttributeString("id", kvp.Key);
					if (kvp.Value.icon != null)
					{
						xwr.WriteStartElement("IconStyle");
						xwr.WriteStartElement("Icon");
						// The path is relative, under files/, and built from the style key, which
						// is unique, so each path enters kmzFiles once.
						string iname = "files/" + kvp.Key + ".png";
						xwr.WriteElementString("href", iname);
						xwr.WriteEndElement();
						xwr.WriteEndElement();
						
						MemoryStream mSt = new MemoryStream();
						kvp.Value.icon.Save(mSt, System.Drawing.Imaging.ImageFormat.Png);
						kmzFiles.Add(iname, mSt.ToArray());
					}
					if (!kvp.Value.labelColor.IsEmpty)
					{
						xwr.WriteStartElement("LabelStyle");
						Color labelColor = kvp.Value.labelColor;
						// Written in the aabbggrr order the loader reads, so colors survive a
						// round trip.
						string colorstr = labelColor.A.ToString("x2") + labelColor.B.ToString("x2") + labelColor.G.ToString("x2") + labelColor.R.ToString("x2");
						xwr.WriteElementString("color", colorstr);
						xwr.WriteEndElement();
					}
					if (!kvp.Value.lineColor.IsEmpty)
					{
						xwr.WriteStartElement("LineStyle");
						Color lineColor = kvp.Value.lineColor;
						string colorstr = lineColor.A.ToString("x2") + lineColor.B.ToString("x2") + lineColor.G.ToString("x2") + lineColor.R.ToString("x2");
						xwr.WriteElementString("color", colorstr);
						xwr.WriteElementString("width", "3");
						xwr.WriteEndElement();
					}
					xwr.WriteEndElement();
				}

				if (chSet.m_waypoints != null)
					foreach (Waypoint wp in chSet.m_waypoints)
					{
						xwr.WriteStartElement("Placemark");
						xwr.WriteElementString("name", wp.name);
						xwr.WriteElementString("description", wp.description);
						// A waypoint without a symbol gets no styleUrl, so its label color is not
						// written.
						if (!string.IsNullOrEmpty(wp.symbol))
						{
							string wkey = "w" + wp.colorWaypoint.ToArgb().ToString() + "_" + wp.symbol;
							xwr.WriteElementString("styleUrl", "#" + wkey);
						}
						xwr.WriteStartElement("Point");
						xwr.WriteStartElement("coordinates");
						// Invariant culture keeps a decimal point whatever the system locale,
						// since commas separate the values.
						xwr.WriteString(wp.longitude.ToString(NumberFormatInfo.InvariantInfo) + "," +
						                wp.latitude.ToString(NumberFormatInfo.InvariantInfo) + ","+
						                wp.elevation.ToString(NumberFormatInfo.InvariantInfo) + " ");
						xwr.WriteEndElement();
						xwr.WriteEndElement();
						xwr.WriteEndElement();
					}
				
				if (chSet.m_tracks != null)
					foreach (Track trk in chSet.m_tracks)
					{
						xwr.WriteStartElement("Placemark");
						xwr.WriteElementString("name", trk.name);
						xwr.WriteElementString("description", trk.description);
						string tkey = "t" + trk.color.ToArgb().ToString();
						xwr.WriteElementString("styleUrl", "#" + tkey);
						if (trk.segments.Length > 1)
							xwr.WriteStartElement("MultiGeometry");
						foreach (TrackSegment ts in trk.segments)
						{
							xwr.WriteStartElement("LineString");
							xwr.WriteStartElement("coordinates");
							foreach (TrackPoint tp in ts.points)
								xwr.WriteString(tp.longitude.ToString(NumberFormatInfo.InvariantInfo) + "," +
												tp.latitude.ToString(NumberFormatInfo.InvariantInfo) + "," +
												tp.elevation.ToString(NumberFormatInfo.InvariantInfo) + " ");
							xwr.WriteEndElement();
							xwr.WriteEndElement();
						}
						if (trk.segments.Length > 1)
							xwr.WriteEndElement();
						xwr.WriteEndElement();
					}

				xwr.WriteEndElement(); // </Folder>
				xwr.WriteEndElement(); // </kml>
				xwr.WriteEndDocument();
			}
			catch (Exception ex)
			{
				FormMainUI.MessageBox("KML file write error: " + filename + "\n" + ex.Message);
				return false;
			}
			return true;
		}
	}

	
	
	/// <summary>
	/// Plain .kml form: the XML is the file itself, and icons live in a files folder beside it.
	/// </summary>
	internal class KmlKmz : KmlBase, IWaypointTrackImport, IWaypointTrackExport
	{
		public string FileExtension { get {return ".kml";} }
		public string Description { get {return "Google Earth";} }
		public bool IsForWaypoint { get {return true;} }
		public bool IsForTrack { get {return true;} }
		
		
		public WptTrack.stChangeset LoadFile(string filename)
		{
			XmlDocument xmldoc = null;
			try
			{
				xmldoc = new XmlDocument();
				// With no resolver, DTDs and external entities named by the file are not fetched
				// while loading.
				xmldoc.XmlResolver = null;
				xmldoc.Load(filename);
			}
			catch (Exception ex)
			{
				FormMainUI.MessageBox("Wrong KML file: " + filename + "\n" + ex.Message);
				return null;
			}

			return LoadXmlDocument(filename, xmldoc, null);
		}

		public void SaveFile(string filename, WptTrack.stChangeset chSet)
		{
			if (chSet == null) return;
			
			XmlWriter xwr = XmlWriter.Create(filename);
			Dictionary<string, byte[]> kmzFiles = new Dictionary<string, byte[]>();
			try
			{
				// On a failed write this returns early; the finally still closes the writer, and
				// the modified flags stay set.
				if (!SaveXmlDocument(filename, chSet, xwr, kmzFiles)) return;

				if (kmzFiles.Count > 0)
				{
					foreach (KeyValuePair<string, byte[]> kvp in kmzFiles)
					{
						// Each key is a relative path such as files/<key>.png, so the icon lands
						// under the KML's folder, which is created when missing.
						string fpath = Path.GetDirectoryName(filename);
						fpath = Path.Combine(fpath, kvp.Key);
						if (!Directory.Exists(Path.GetDirectoryName(fpath)))
							Directory.CreateDirectory(Path.GetDirectoryName(fpath));
						File.WriteAllBytes(fpath, kvp.Value);
					}
				}
				
			}
			finally
			{
				xwr.Close();
			}
			
			// Modification done!
			if (chSet.m_waypoints != null)
				for (int i=0; i<chSet.m_waypoints.Count; i++)
					chSet.m_waypoints[i].modified = false;
			if (chSet.m_tracks != null)
				for (int i=0; i<chSet.m_tracks.Count; i++)
					chSet.m_tracks[i].modified = false;
		}
	}
	
	
	/// <summary>
	/// Listing the interfaces again maps them to the new members below, so calls through
	/// IWaypointTrackImport or IWaypointTrackExport reach the .kmz versions, while a reference
	/// typed KmlKmz still reaches the .kml ones.
	/// </summary>
	internal class KmlKmzZip : KmlKmz, IWaypointTrackImport, IWaypointTrackExport
	{
		public new string FileExtension { get {return ".kmz";} }
		
		public new WptTrack.stChangeset LoadFile(string filename)
		{
			XmlDocument xmldoc = null;
			Dictionary<string, byte[]> kmzFiles = new Dictionary<string,byte[]>();

			// Entries not ending in .kml, in any case, are kept by name for icon lookup; the first
			// .kml is parsed, a later doc.kml replaces it, and other extra .kml entries are
			// skipped.
			using (ZipInputStream zIn = new ZipInputStream(File.OpenRead(filename)))
			{
				ZipEntry entry;
				while ((entry = zIn.GetNextEntry()) != null)
				{
					if (entry.IsFile)
					{
						// Read to the entry's end, in as many reads as that takes: a zip written on the
						// fly gives the size only after the data.
						MemoryStream entryData = new MemoryStream();
						zIn.CopyTo(entryData);
						byte[] buffer = entryData.ToArray();
						if (!entry.Name.ToLower().EndsWith(".kml"))
						{
							kmzFiles.Add(entry.Name, buffer);
						}
						else if (xmldoc == null || entry.Name.ToLower() == "doc.kml")
						{
							MemoryStream mst = new MemoryStream(buffer, false);
							try
							{
								xmldoc = new XmlDocument();
								xmldoc.XmlResolver = null;
								xmldoc.Load(mst);
							}
							catch (Exception ex)
							{
								FormMainUI.MessageBox("Wrong KMZ file: " + filename + "\n" + ex.Message);
								return null;
							}
						}
					}
				}
				zIn.Close();
			}
			
			// With no .kml entry xmldoc is still null, and LoadXmlDocument reports an invalid file
			// and returns null.
			return LoadXmlDocument(filename, xmldoc, kmzFiles);
		}

		public new void SaveFile(string filename, WptTrack.stChangeset chSet)
		{
			if (chSet == null) return;
			ZipOutputStream zOut = null;
			Dictionary<string, byte[]> kmzFiles = new Dictionary<string, byte[]>();
			zOut = new ZipOutputStream(File.Create(filename));
			zOut.UseZip64 = UseZip64.Off;
			zOut.SetLevel(9);   // 9 = maximum compression
			// The KML goes in first as doc.kml, the name this class's loader prefers over other
			// .kml entries.
			ZipEntry entry = new ZipEntry("doc.kml");
			entry.DateTime = DateTime.Now;
			zOut.PutNextEntry(entry);
			XmlWriter xwr = XmlWriter.Create(zOut);
			try
			{
				if (!SaveXmlDocument(filename, chSet, xwr, kmzFiles)) return;

				if (kmzFiles.Count > 0)
				{
					// The XML has to be flushed before the zip moves to the next entry; closing
					// the writer does that and, with default writer settings, leaves zOut open for
					// the icon entries.
					xwr.Close();

					foreach (KeyValuePair<string, byte[]> kvp in kmzFiles)
					{
						entry = new ZipEntry(kvp.Key);
						entry.DateTime = DateTime.Now;
						zOut.PutNextEntry(entry);
						zOut.Write(kvp.Value, 0, kvp.Value.Length);
					}
				}
			}
			finally
			{
				xwr.Close();
				// Finish completes the archive before the stream closes, on the early-return path
				// as well.
				zOut.Finish();
				zOut.Close();
				zOut.Dispose();
			}
			
			// Modification done!
			if (chSet.m_waypoints != null)
				for (int i=0; i<chSet.m_waypoints.Count; i++)
					chSet.m_waypoints[i].modified = false;
			if (chSet.m_tracks != null)
				for (int i=0; i<chSet.m_tracks.Count; i++)
					chSet.m_tracks[i].modified = false;
		}
	}
}
