/*
 * Detects a Garmin receiver on a serial port and moves waypoints and tracks between it and the
 * main window. Setting IsActive to true starts a background probe through FindSerialPort, which
 * raises ActiveChanged when the detected state flips. GetMenu builds the device menu, and its
 * import and export items each run a transfer on a thread-pool delegate. Imports turn the device's
 * semicircle integers into degrees and pass lists to FormMainUI, and exports do the reverse. The
 * shared m_garmin link is set by detection and used by every transfer and by Turn off.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Windows.Forms;
using TerraIncognita;
using System.ComponentModel;

namespace GarminOldDevice
{
	public class Device : IDevicePlugin
	{
		private string m_name;
		private bool m_isActive;
		private BackgroundWorker bg;

		/// <summary>
		/// True only when at least one serial port name exists and no probe is currently running.
		/// </summary>
		public bool IsEnabled { get { return SerialPort.GetPortNames().Length > 0 && (bg == null || !bg.IsBusy); } }
		public bool IsActive
		{
			get { return m_isActive; }
			// Setting true does not set m_isActive itself; the worker sets it after probing. The
			// worker is created and wired once, and a request made while it is busy is ignored.
			set { if(value) { if(bg == null) { bg = new BackgroundWorker(); bg.DoWork += FindSerialPort_DoWork; } if(!bg.IsBusy) bg.RunWorkerAsync(); }
				else { m_isActive = false; if(ActiveChanged != null) ActiveChanged(this, null); } }
		}
		/// <summary>
		/// Runs on the BackgroundWorker's pool thread, so ActiveChanged is raised from that thread
		/// rather than the UI thread.
		/// </summary>
		private void FindSerialPort_DoWork(object sender, DoWorkEventArgs e)
		{
			bool active = FindSerialPort();
			if(m_isActive != active)
			{
				m_isActive = active;
				if(ActiveChanged != null)
					ActiveChanged(this, null);
			}
		}
		public event EventHandler ActiveChanged;
		/// <summary>
		/// Before a device is found, or after a failed probe clears m_name, the fixed protocol name
		/// is shown.
		/// </summary>
		public string Name { get { return String.IsNullOrEmpty(m_name) ? "Garmin legacy serial protocol" : m_name; } }
		public ToolStripItem[] GetMenu()
		{
			// The click handlers below are attached by index, so this order matters: separators
			// sit at 2 and 5.
			ToolStripItem[] items = new ToolStripItem[7] { new ToolStripMenuItem("Import Waypoints"), new ToolStripMenuItem("Import Tracks"), new ToolStripSeparator(), new ToolStripMenuItem("Export Waypoints"),
				new ToolStripMenuItem("Export Tracks"), new ToolStripSeparator(), new ToolStripMenuItem("Turn off") };

			(items[0] as ToolStripMenuItem).Click += DeviceImportWpt_Click;
			(items[1] as ToolStripMenuItem).Click += DeviceImportTrk_Click;

			(items[3] as ToolStripMenuItem).Click += DeviceExportWpt_Click;
			(items[4] as ToolStripMenuItem).Click += DeviceExportTrk_Click;
			(items[6] as ToolStripMenuItem).Click += DeviceTurnOff_Click;
			// While the link reports a transfer in progress, every item is disabled, Turn off
			// included.
			if(m_garmin.IsBusy)
				foreach(ToolStripItem item in items)
					item.Enabled = false;
			return items;
		}
		private GarminSerialProtocol m_garmin;
		private bool checkingDevice;
		private bool FindSerialPort()
		{
			// Guards against overlapping probes: a second call during a check returns false at
			// once.
			if(checkingDevice)
				return false;
			checkingDevice = true;
			try
			{
				// Cleared first so a failed probe leaves no stale device name.
				m_name = null;
				if(m_garmin == null)
				{
					string[] ports = SerialPort.GetPortNames();
					if(ports.Length == 0)
						return false;
					// Ports are tried in the order returned, and the first that answers is kept;
					// for example a reply "X" gives the name "Garmin X".
					foreach(var port in ports)
					{
						m_garmin = new GarminSerialProtocol(port);
						if(m_garmin.PresenceCheck(out m_name))
						{
							m_name = "Garmin " + m_name;
							// High speed is enabled only on first discovery, not when an existing
							// link is re-checked.
							m_garmin.HighSpeedEnabled = true;
							return true;
						}
						m_garmin = null;
					}
				}
				else if(m_garmin.PresenceCheck(out m_name))
				{
					m_name = "Garmin " + m_name;
					return true;
				}
				// Dropping the link on failure makes the next probe scan all ports again.
				m_garmin = null;
				return false;
			}
			finally
			{
				checkingDevice = false;
			}
		}
		private void DeviceImportWpt_Click(object sender, EventArgs e)
		{
			MethodInvoker method = new MethodInvoker(ReceiveWaypoints);
			// Runs the transfer on a thread-pool thread so the menu click returns without waiting
			// for the serial link.
			method.BeginInvoke(null, null);
		}
		private void ReceiveWaypoints()
		{
			// receive from device
			var stwaypoints = m_garmin.GetWaypoints();
			// Null means nothing was received, so the map is left unchanged.
			if(stwaypoints == null)
				return;
			// creates TerraIncognita waypoints
			var waypoints = new List<Waypoint>();
			for(var i = 0; i < stwaypoints.Length; i++)
			{
				Waypoint wpt = new Waypoint();
				wpt.name = stwaypoints[i].ident;
				// Semicircles to degrees: value times 180 over 2^31, so 1073741824 becomes 90.0.
				wpt.latitude = stwaypoints[i].position.lat * 180.0 / 2147483648;
				wpt.longitude = stwaypoints[i].position.lon * 180.0 / 2147483648;
				wpt.description = stwaypoints[i].comment;
				wpt.symbol = stwaypoints[i].symbol;
				wpt.elevation = stwaypoints[i].alt;
				// Tags each imported item with the detected device name.
				wpt.originalFrom = m_name;
				wpt.visible = true;
				wpt.modified = false;
				waypoints.Add(wpt);
			}
			// loads waypoints
			FormMainUI.LoadWaypoints(waypoints);
		}
		private void DeviceImportTrk_Click(object sender, EventArgs e)
		{
			MethodInvoker method = new MethodInvoker(ReceiveTracks);
			method.BeginInvoke(null, null);
		}
		private void ReceiveTracks()
		{
			// receive tracks
			var sttracks = m_garmin.GetTracks();
			if(sttracks == null)
				return;
			// creates TerraIncognita tracks
			var tracks = new List<Track>();
			for(var i = 0; i < sttracks.Count; i++)
			{
				Track trk = new Track();
				trk.name = sttracks[i].ident;
				trk.color = sttracks[i].color;
				var segments = new List<List<TrackPoint>>();
				var points = new List<TrackPoint>();
				for(int pt = 0; pt < sttracks[i].points.Count; pt++)
				{
					// A new list is started at a segment-start flag, and at the first point, so
					// points before the first flag make a segment of their own.
					if(sttracks[i].points[pt].new_segment || pt == 0)
					{
						points = new List<TrackPoint>();
						segments.Add(points);
					}

					TrackPoint point = new TrackPoint();
					point.latitude = sttracks[i].points[pt].position.lat * 180.0 / 2147483648;
					point.longitude = sttracks[i].points[pt].position.lon * 180.0 / 2147483648;
					point.elevation = sttracks[i].points[pt].alt;
					point.timestamp = GarminSerialProtocol.ConvertTime(sttracks[i].points[pt].time);
					points.Add(point);
				}
				// Each collected point list becomes one TrackSegment, in the order the segments
				// started.
				trk.segments = new TrackSegment[segments.Count];
				for(var seg = 0; seg < segments.Count; seg++)
					trk.segments[seg] = new TrackSegment(segments[seg].ToArray());
				trk.originalFrom = m_name;
				trk.visible = true;
				trk.modified = false;
				tracks.Add(trk);
			}
			// loads tracks
			FormMainUI.LoadTracks(tracks);
		}
		private void DeviceTurnOff_Click(object sender, EventArgs e)
		{
			// The receiver is told to power down before the plugin marks itself inactive.
			m_garmin.TurnOff();
			// The receiver is off: the link ends, and the menu goes back to Device.
			IsActive = false;
		}
		private void DeviceExportWpt_Click(object sender, EventArgs e)
		{
			MethodInvoker method = new MethodInvoker(SendWaypoints);
			method.BeginInvoke(null, null);
		}
		private void SendWaypoints()
		{
			List<Waypoint> waypoints = FormMainUI.GetWaypoints();
			// A null or empty list sends nothing to the device.
			if(waypoints == null || waypoints.Count == 0)
				return;
			var stwaypoints = new GarminSerialProtocol.stWaypoint[waypoints.Count];
			for(int i = 0; i < waypoints.Count; i++)
			{
				GarminSerialProtocol.stWaypoint waypoint;
				waypoint = new GarminSerialProtocol.stWaypoint();
				waypoint.ident = waypoints[i].name;
				waypoint.position = new GarminSerialProtocol.Semicircle_Type();
				// Degrees to semicircles, truncated toward zero by the int cast: 45.0 becomes
				// 536870912.
				waypoint.position.lat = (int)((waypoints[i].latitude / 180.0) * 2147483648);
				waypoint.position.lon = (int)((waypoints[i].longitude / 180.0) * 2147483648);
				waypoint.comment = waypoints[i].description;
				waypoint.symbol = waypoints[i].symbol;
				waypoint.alt = (float)waypoints[i].elevation;
				stwaypoints[i] = waypoint;
			}
			m_garmin.SetWaypoints(stwaypoints);
		}
		private void DeviceExportTrk_Click(object sender, EventArgs e)
		{
			MethodInvoker method = new MethodInvoker(SendTracks);
			method.BeginInvoke(null, null);
		}
		private void SendTracks()
		{
			var tracks = FormMainUI.GetTracks();
			if(tracks == null || tracks.Count == 0)
				return;
			var sttracks = new List<GarminSerialProtocol.stTrack>();
			for(int i = 0; i < tracks.Count; i++)
			{
				GarminSerialProtocol.stTrack track;
				track = new GarminSerialProtocol.stTrack();
				sttracks.Add(track);
				track.visible = true;
				track.color = tracks[i].color;
				track.ident = tracks[i].name;
				track.points = new List<GarminSerialProtocol.stTrackPoint>();

				for(var seg = 0; seg < tracks[i].segments.Length; seg++)
					for(int pt = 0; pt < tracks[i].segments[seg].points.Length; pt++)
					{
						GarminSerialProtocol.stTrackPoint point = new GarminSerialProtocol.stTrackPoint();
						// Only the first point of each segment carries the flag, so segments of 3
						// and 2 points give true, false, false, true, false, which ReceiveTracks
						// splits back into the same two segments.
						point.new_segment = (pt == 0);
						point.position = new GarminSerialProtocol.Semicircle_Type();
						point.position.lat = (int)((tracks[i].segments[seg].points[pt].latitude / 180.0) * 2147483648);
						point.position.lon = (int)((tracks[i].segments[seg].points[pt].longitude / 180.0) * 2147483648);
						point.alt = (float)tracks[i].segments[seg].points[pt].elevation;
						point.time = GarminSerialProtocol.ConvertTime(tracks[i].segments[seg].points[pt].timestamp);
						track.points.Add(point);
					}
			}
			m_garmin.SetTracks(sttracks);
		}
	}
}
