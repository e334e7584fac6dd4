// STAND-IN for the web map services, which these machines cannot reach. An HTTP proxy on
// 127.0.0.1 only: the program is pointed at it by its own setting Proxy_server = 127.0.0.1:PORT.
// Every GET is answered with a 256x256 PNG tile on which the requested host, path and query are
// written, so a tile on screen shows the URL its source built. A maps.google directions URL with
// saddr=lat,lon and daddr=lat,lon gets a page holding the straight line between them as an
// encoded polyline, and a site's home page ("/") a plain page. A CONNECT to HOST:443 is answered
// as HOST would over https when the certificate folder holds HOST.p12 (made by certificate.sh),
// and refused otherwise.
//   mono stubs/bin/TileProxy.exe PORT [CERTIFICATE FOLDER]
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace TileProxy
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			int port = args.Length > 0 ? int.Parse(args[0]) : 8123;
			TcpListener listener = Start(port, args.Length > 1 ? args[1] : null);
			Console.WriteLine("Tile proxy on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
			Thread.Sleep(Timeout.Infinite);
		}

		/// <summary>
		/// Starts serving on a thread of its own; port 0 takes a free port. The certificate folder
		/// may be null: then https is refused.
		/// </summary>
		public static TcpListener Start(int port, string certificates)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Thread accept = new Thread(delegate()
			{
				while (true)
				{
					TcpClient client = listener.AcceptTcpClient();
					Thread serve = new Thread(delegate() { Serve(client, certificates); });
					serve.IsBackground = true;
					serve.Start();
				}
			});
			accept.IsBackground = true;
			accept.Start();
			return listener;
		}

		private static void Serve(TcpClient client, string certificates)
		{
			using (client)
			{
				Stream stream = client.GetStream();
				string[] parts = ReadRequest(stream);
				string host = parts.Length > 1 && parts[0] == "CONNECT" && parts[1].EndsWith(":443") ? parts[1].Substring(0, parts[1].Length - 4) : null;
				string certificate = host != null && certificates != null ? Path.Combine(certificates, host + ".p12") : null;
				if (certificate != null && File.Exists(certificate))
				{
					// The tunnel's far end is this stand-in, speaking TLS as the host asked for.
					byte[] established = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
					stream.Write(established, 0, established.Length);
					SslStream tls = new SslStream(stream);
					tls.AuthenticateAsServer(new X509Certificate2(certificate, string.Empty), false, SslProtocols.Tls12, false);
					stream = tls;
					parts = ReadRequest(stream);
				}
				if (parts.Length < 2 || parts[0] != "GET")
				{
					Answer(stream, "405 Method Not Allowed", "text/plain", Encoding.ASCII.GetBytes("only GET"));
					return;
				}
				// Inside the tunnel the request names only the path.
				Uri url = new Uri(host != null ? "https://" + host + parts[1] : parts[1]);
				string query = url.Query.TrimStart('?');
				if (url.Host.StartsWith("maps.google.") && query.Contains("saddr=") && query.Contains("daddr="))
					Answer(stream, "200 OK", "text/html", Encoding.ASCII.GetBytes(DirectionsPage(query)));
				else if (url.AbsolutePath == "/")
					Answer(stream, "200 OK", "text/html", Encoding.ASCII.GetBytes("<html><body>" + url.Host + "</body></html>"));
				else
					Answer(stream, "200 OK", "image/png", Tile(url));
			}
		}

		/// <summary>
		/// The request line's words; the header lines are read past.
		/// </summary>
		private static string[] ReadRequest(Stream stream)
		{
			string requestLine = ReadLine(stream);
			while (ReadLine(stream).Length > 0) { }
			return requestLine.Split(' ');
		}

		private static string ReadLine(Stream stream)
		{
			StringBuilder line = new StringBuilder();
			int c;
			while ((c = stream.ReadByte()) >= 0 && c != '\n')
			{
				if (c != '\r')
					line.Append((char)c);
			}
			return line.ToString();
		}

		private static void Answer(Stream stream, string status, string contentType, byte[] body)
		{
			byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: " + contentType
				+ "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
			stream.Write(head, 0, head.Length);
			stream.Write(body, 0, body.Length);
		}

		private static byte[] Tile(Uri url)
		{
			using (Bitmap bmp = new Bitmap(256, 256))
			using (Graphics g = Graphics.FromImage(bmp))
			using (Font font = new Font(FontFamily.GenericSansSerif, 10))
			{
				g.Clear(Color.Beige);
				g.DrawRectangle(Pens.SteelBlue, 0, 0, 255, 255);
				g.DrawString(url.Host + "\n" + Uri.UnescapeDataString(url.PathAndQuery), font, Brushes.Black, new RectangleF(4, 4, 248, 248));
				MemoryStream png = new MemoryStream();
				bmp.Save(png, ImageFormat.Png);
				return png.ToArray();
			}
		}

		/// <summary>
		/// A page in the shape the program reads a maps.google track from: after
		/// "window.gHomeVPage=", the polylines with their points and the title.
		/// </summary>
		private static string DirectionsPage(string query)
		{
			double[] from = LatLon(query, "saddr=");
			double[] to = LatLon(query, "daddr=");
			StringBuilder points = new StringBuilder();
			Encode(points, from[0]);
			Encode(points, from[1]);
			Encode(points, to[0] - from[0]);
			Encode(points, to[1] - from[1]);
			return "<html><script>window.gHomeVPage={overlays:{polylines:[{id:'route',points:'"
				+ points.ToString().Replace("\\", "\\\\") + "',levels:'BB'}]},title:'"
				+ string.Join(",", Array.ConvertAll(from, Invariant)) + " to " + string.Join(",", Array.ConvertAll(to, Invariant))
				+ "'};</script></html>";
		}

		private static string Invariant(double value)
		{
			return value.ToString(CultureInfo.InvariantCulture);
		}

		private static double[] LatLon(string query, string key)
		{
			int start = query.IndexOf(key) + key.Length;
			int end = query.IndexOf('&', start);
			string[] values = Uri.UnescapeDataString(end < 0 ? query.Substring(start) : query.Substring(start, end - start)).Split(',');
			return new double[] { double.Parse(values[0], CultureInfo.InvariantCulture), double.Parse(values[1], CultureInfo.InvariantCulture) };
		}

		/// <summary>
		/// One value of the encoded polyline: in 1e-5 degrees, the sign folded into the lowest
		/// bit, then 5 bits a character from the lowest, 0x20 marking that more follow, plus 63.
		/// </summary>
		private static void Encode(StringBuilder text, double value)
		{
			int e5 = (int)Math.Round(value * 1e5);
			uint folded = (uint)(e5 < 0 ? ~(e5 << 1) : (e5 << 1));
			while (folded >= 0x20)
			{
				text.Append((char)((0x20 | (folded & 0x1f)) + 63));
				folded >>= 5;
			}
			text.Append((char)(folded + 63));
		}
	}
}
