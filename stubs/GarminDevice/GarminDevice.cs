// STAND-IN for a Garmin receiver on a serial port, which these machines don't have. It opens a
// pseudo-terminal and links its other end under a serial port name (/dev/ttyUSB9 unless given),
// and answers there the packets of the legacy serial protocol as GarminSerialProtocol.cs frames
// them (DLE framing, size, checksum, ACK/NAK): product data and protocol array (link L001,
// commands A010, waypoints A100/D108, tracks A302/D312/D304), the transfer of the waypoints and
// tracks it holds, the receipt of those sent to it (kept for a later transfer), the baud rate
// change and power off. Mono's SerialPort needs ptymodem.c preloaded to open a pseudo-terminal:
//   mono stubs/bin/GarminDevice.exe [/dev/ttyUSB9]
//   LD_PRELOAD=$PWD/stubs/bin/libptymodem.so xvfb-run -a mono bin/TerraIncognita.exe
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace GarminDevice
{
	public class Receiver : IDisposable
	{
		public const string ProductName = "Receiver stand-in";

		const byte DLE = 0x10, ETX = 0x03, ACK = 6, NAK = 21;
		const byte Pid_Command_Data = 10, Pid_Xfer_Cmplt = 12, Pid_Records = 27, Pid_Trk_Data = 34, Pid_Wpt_Data = 35,
			Pid_Serial_Number = 38, Pid_Change_Baudrate = 48, Pid_Baudrate_Changed = 49, Pid_Trk_Hdr = 99,
			Pid_Baud_Rates = 252, Pid_Protocol_Array = 253, Pid_Product_Rqst = 254, Pid_Product_Data = 255;
		const ushort Cmnd_Transfer_Trk = 6, Cmnd_Transfer_Wpt = 7, Cmnd_Turn_Off_Pwr = 8, Cmnd_Get_Serial_Number = 14, Cmnd_Get_Baudrates = 57;

		/// <summary>
		/// The records held: each waypoint a D108 record, each track its D312 header and D304
		/// points.
		/// </summary>
		public readonly List<byte[]> Waypoints = new List<byte[]>();
		public readonly List<List<byte[]>> Tracks = new List<List<byte[]>>();
		public bool PoweredOff { get; private set; }

		private readonly string m_link;
		private readonly int m_master, m_slave;
		private readonly Queue<byte[]> m_packets = new Queue<byte[]>();
		private volatile bool m_disposed;
		private List<byte[]> m_incomingWaypoints;
		private List<List<byte[]>> m_incomingTracks;

		public static void Main(string[] args)
		{
			using (Receiver receiver = new Receiver(args.Length > 0 ? args[0] : "/dev/ttyUSB9"))
			{
				receiver.Waypoints.Add(Waypoint("HOME", "start here", 50.0833, 14.4167, 250));
				receiver.Waypoints.Add(Waypoint("PEAK", "summit", 50.7358, 15.7397, 1603));
				receiver.Tracks.Add(Track("WALK", new double[,] { { 50.08, 14.42 }, { 50.09, 14.43 }, { 50.10, 14.45 } }, new DateTime(2020, 5, 1, 10, 0, 0, DateTimeKind.Utc)));
				Console.WriteLine(ProductName + " on " + (args.Length > 0 ? args[0] : "/dev/ttyUSB9"));
				Thread.Sleep(Timeout.Infinite);
			}
		}

		public Receiver(string link)
		{
			m_link = link;
			m_master = posix_openpt(2 /* O_RDWR */ | 0x100 /* O_NOCTTY */);
			if (m_master < 0 || grantpt(m_master) != 0 || unlockpt(m_master) != 0)
				throw new IOException("no pseudo-terminal");
			string slave = Marshal.PtrToStringAnsi(ptsname(m_master));
			// The other end stays open here too, raw, so its settings last between the
			// program's connections.
			m_slave = open(slave, 2 | 0x100);
			byte[] termios = new byte[128];
			tcgetattr(m_slave, termios);
			cfmakeraw(termios);
			tcsetattr(m_slave, 0, termios);
			unlink(link);
			if (symlink(slave, link) != 0)
				throw new IOException("cannot link " + link);
			new Thread(ReadLoop) { IsBackground = true }.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		public void Dispose()
		{
			if (m_disposed)
				return;
			m_disposed = true;
			unlink(m_link);
			close(m_slave);
			close(m_master);
		}

		/// <summary>
		/// A D108 waypoint: class, colour, display, attributes, symbol, subclass, position in
		/// semicircles, altitude, depth and distance, state and country, then ident and comment.
		/// </summary>
		public static byte[] Waypoint(string ident, string comment, double latitude, double longitude, float altitude)
		{
			MemoryStream m = new MemoryStream();
			BinaryWriter w = new BinaryWriter(m);
			w.Write(new byte[] { 0, 0xFF, 0, 0x60 });
			w.Write((ushort)18);
			w.Write(new byte[] { 0, 0, 0, 0, 0, 0, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF });
			w.Write(Semicircles(latitude));
			w.Write(Semicircles(longitude));
			w.Write(altitude);
			w.Write(1e25f);
			w.Write(1e25f);
			w.Write(Encoding.ASCII.GetBytes("    "));
			w.Write(Encoding.ASCII.GetBytes(ident + "\0" + comment + "\0\0\0\0\0"));
			return m.ToArray();
		}

		/// <summary>
		/// A D312 header, then a D304 point a minute apart for each position.
		/// </summary>
		public static List<byte[]> Track(string ident, double[,] points, DateTime start)
		{
			List<byte[]> track = new List<byte[]>();
			track.Add(Encoding.ASCII.GetBytes("\u0001\u0009" + ident + "\0"));
			for (int i = 0; i < points.GetLength(0); i++)
			{
				MemoryStream m = new MemoryStream();
				BinaryWriter w = new BinaryWriter(m);
				w.Write(Semicircles(points[i, 0]));
				w.Write(Semicircles(points[i, 1]));
				w.Write((uint)((start.AddMinutes(i) - new DateTime(1989, 12, 31, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds));
				w.Write((float)(100 + i));
				w.Write(1e25f);
				w.Write(new byte[] { 0, 0xFF, 0 });
				track.Add(m.ToArray());
			}
			return track;
		}

		static int Semicircles(double degrees)
		{
			return (int)(degrees / 180.0 * 2147483648.0);
		}

		/// <summary>
		/// The waypoint's ident: the text from byte 48 to the first zero.
		/// </summary>
		public static string Ident(byte[] waypoint)
		{
			int end = Array.IndexOf(waypoint, (byte)0, 48);
			return Encoding.ASCII.GetString(waypoint, 48, (end < 0 ? waypoint.Length : end) - 48);
		}

		#region Link
		private void ReadLoop()
		{
			byte[] buffer = new byte[1024];
			List<byte> frame = new List<byte>();
			bool inFrame = false, gotPid = false, afterDle = false;
			while (!m_disposed)
			{
				int n = read(m_master, buffer, (IntPtr)buffer.Length);
				if (n <= 0)
				{
					Thread.Sleep(20);
					continue;
				}
				for (int i = 0; i < n; i++)
				{
					byte b = buffer[i];
					if (!inFrame)
					{
						inFrame = b == DLE;
						gotPid = afterDle = false;
						frame.Clear();
					}
					else if (!gotPid)
					{
						// The packet id follows the opening DLE undoubled.
						frame.Add(b);
						gotPid = true;
					}
					else if (afterDle)
					{
						afterDle = false;
						if (b == ETX)
						{
							Received(frame.ToArray());
							inFrame = false;
						}
						else
						{
							frame.Add(DLE);
						}
					}
					else if (b == DLE)
					{
						afterDle = true;
					}
					else
					{
						frame.Add(b);
					}
				}
			}
		}

		/// <summary>
		/// id, size, data, checksum: all bytes add up to 0 mod 256.
		/// </summary>
		private void Received(byte[] frame)
		{
			int sum = 0;
			foreach (byte b in frame)
				sum += b;
			if (frame.Length < 3 || (sum & 0xFF) != 0 || frame[1] != frame.Length - 3)
			{
				if (frame.Length > 0 && !PoweredOff)
					Send(NAK, new byte[] { frame[0], 0 });
				return;
			}
			byte[] packet = new byte[frame.Length - 2];
			packet[0] = frame[0];
			Array.Copy(frame, 2, packet, 1, frame.Length - 3);
			lock (m_packets)
			{
				m_packets.Enqueue(packet);
				Monitor.Pulse(m_packets);
			}
		}

		private byte[] Take(int milliseconds)
		{
			lock (m_packets)
			{
				if (m_packets.Count == 0)
					Monitor.Wait(m_packets, milliseconds);
				return m_packets.Count > 0 ? m_packets.Dequeue() : null;
			}
		}

		private void Send(byte pid, byte[] data)
		{
			// Once unplugged, nothing more goes out (its descriptor may belong to another).
			if (m_disposed)
				return;
			List<byte> frame = new List<byte> { DLE, pid };
			int sum = pid + data.Length;
			List<byte> body = new List<byte> { (byte)data.Length };
			body.AddRange(data);
			foreach (byte b in data)
				sum += b;
			body.Add((byte)(-sum & 0xFF));
			foreach (byte b in body)
			{
				frame.Add(b);
				if (b == DLE)
					frame.Add(DLE);
			}
			frame.Add(DLE);
			frame.Add(ETX);
			byte[] bytes = frame.ToArray();
			write(m_master, bytes, (IntPtr)bytes.Length);
		}

		/// <summary>
		/// Sends a packet and waits for the program's ACK of it.
		/// </summary>
		private bool SendAndWait(byte pid, byte[] data)
		{
			Send(pid, data);
			for (byte[] answer; !m_disposed && (answer = Take(2000)) != null; )
			{
				if (answer[0] == ACK && answer.Length > 1 && answer[1] == pid)
					return true;
			}
			return false;
		}
		#endregion

		#region Protocol
		private void Serve()
		{
			while (!m_disposed)
			{
				byte[] packet = Take(200);
				if (packet == null || PoweredOff || packet[0] == ACK || packet[0] == NAK)
					continue;
				byte pid = packet[0];
				byte[] data = new byte[packet.Length - 1];
				Array.Copy(packet, 1, data, 0, data.Length);
				Send(ACK, new byte[] { pid, 0 });
				Handle(pid, data);
			}
		}

		private void Handle(byte pid, byte[] data)
		{
			switch (pid)
			{
				case Pid_Product_Rqst:
					MemoryStream product = new MemoryStream();
					product.Write(BitConverter.GetBytes((ushort)1), 0, 2);
					product.Write(BitConverter.GetBytes((short)100), 0, 2);
					byte[] name = Encoding.ASCII.GetBytes(ProductName + "\0");
					product.Write(name, 0, name.Length);
					SendAndWait(Pid_Product_Data, product.ToArray());
					MemoryStream protocols = new MemoryStream();
					foreach (string p in new string[] { "P000", "L001", "A010", "A100", "D108", "A302", "D312", "D304" })
					{
						protocols.WriteByte((byte)p[0]);
						protocols.Write(BitConverter.GetBytes(ushort.Parse(p.Substring(1))), 0, 2);
					}
					SendAndWait(Pid_Protocol_Array, protocols.ToArray());
					break;
				case Pid_Command_Data:
					Command(BitConverter.ToUInt16(data, 0));
					break;
				case Pid_Change_Baudrate:
					SendAndWait(Pid_Baudrate_Changed, data);
					break;
				case Pid_Records:
					m_incomingWaypoints = new List<byte[]>();
					m_incomingTracks = new List<List<byte[]>>();
					break;
				case Pid_Wpt_Data:
					if (m_incomingWaypoints != null)
						m_incomingWaypoints.Add(data);
					break;
				case Pid_Trk_Hdr:
					if (m_incomingTracks != null)
						m_incomingTracks.Add(new List<byte[]> { data });
					break;
				case Pid_Trk_Data:
					if (m_incomingTracks != null && m_incomingTracks.Count > 0)
						m_incomingTracks[m_incomingTracks.Count - 1].Add(data);
					break;
				case Pid_Xfer_Cmplt:
					Keep(BitConverter.ToUInt16(data, 0));
					break;
			}
		}

		private void Command(ushort command)
		{
			switch (command)
			{
				case Cmnd_Transfer_Wpt:
					SendAndWait(Pid_Records, BitConverter.GetBytes((ushort)Waypoints.Count));
					foreach (byte[] waypoint in Waypoints.ToArray())
						SendAndWait(Pid_Wpt_Data, waypoint);
					SendAndWait(Pid_Xfer_Cmplt, BitConverter.GetBytes(command));
					break;
				case Cmnd_Transfer_Trk:
					int count = 0;
					foreach (List<byte[]> track in Tracks)
						count += track.Count;
					SendAndWait(Pid_Records, BitConverter.GetBytes((ushort)count));
					foreach (List<byte[]> track in Tracks.ToArray())
					{
						SendAndWait(Pid_Trk_Hdr, track[0]);
						for (int i = 1; i < track.Count; i++)
							SendAndWait(Pid_Trk_Data, track[i]);
					}
					SendAndWait(Pid_Xfer_Cmplt, BitConverter.GetBytes(command));
					break;
				case Cmnd_Get_Baudrates:
					MemoryStream rates = new MemoryStream();
					foreach (uint rate in new uint[] { 9600, 19200, 38400, 57600, 115200 })
						rates.Write(BitConverter.GetBytes(rate), 0, 4);
					SendAndWait(Pid_Baud_Rates, rates.ToArray());
					break;
				case Cmnd_Get_Serial_Number:
					SendAndWait(Pid_Serial_Number, BitConverter.GetBytes(12345678u));
					break;
				case Cmnd_Turn_Off_Pwr:
					PoweredOff = true;
					break;
			}
		}

		/// <summary>
		/// What was sent is kept: a waypoint replaces the one of the same ident, tracks are
		/// added.
		/// </summary>
		private void Keep(ushort command)
		{
			if (command == Cmnd_Transfer_Wpt && m_incomingWaypoints != null)
			{
				foreach (byte[] waypoint in m_incomingWaypoints)
				{
					Waypoints.RemoveAll(w => Ident(w) == Ident(waypoint));
					Waypoints.Add(waypoint);
				}
			}
			if (command == Cmnd_Transfer_Trk && m_incomingTracks != null)
				Tracks.AddRange(m_incomingTracks);
			m_incomingWaypoints = null;
			m_incomingTracks = null;
		}
		#endregion

		#region libc
		[DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
		[DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
		[DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
		[DllImport("libc")] static extern IntPtr ptsname(int fd);
		[DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
		[DllImport("libc")] static extern int close(int fd);
		[DllImport("libc", SetLastError = true)] static extern int read(int fd, byte[] buffer, IntPtr count);
		[DllImport("libc", SetLastError = true)] static extern int write(int fd, byte[] buffer, IntPtr count);
		[DllImport("libc")] static extern int tcgetattr(int fd, byte[] termios);
		[DllImport("libc")] static extern int tcsetattr(int fd, int action, byte[] termios);
		[DllImport("libc")] static extern void cfmakeraw(byte[] termios);
		[DllImport("libc", SetLastError = true)] static extern int symlink(string target, string link);
		[DllImport("libc")] static extern int unlink(string path);
		#endregion
	}
}
