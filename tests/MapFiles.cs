using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

namespace TerraIncognita.Tests
{
	/// <summary>
	/// Map files made for the tests.
	/// </summary>
	internal static class MapFiles
	{
		internal static string NewFolder()
		{
			string dir = Path.Combine(Path.GetTempPath(), "ti-maps-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		/// <summary>
		/// A BSB/KAP chart, 512 x 300 unless given, Mercator on WGS 84, from 50.5N 14E (top left)
		/// to 50N 15E (bottom right): its left half in colour 1 (red), its right half in colour 2
		/// (blue), written as runs.
		/// </summary>
		internal static string Kap(string dir, int width = 512, int height = 300)
		{
			MemoryStream file = new MemoryStream();
			byte[] header = Encoding.ASCII.GetBytes(
				"! test chart, then an empty line\r\n\r\n" +
				"BSB/NA=Test chart,NU=7,RA=" + width + "," + height + ",DU=254\r\n" +
				"KNP/SC=50000,GD=WGS 84,PR=MERCATOR,PP=50,DX=100.0,DY=100.0\r\n" +
				"REF/1,0,0,50.5,14.0\r\n" +
				"REF/2," + width + "," + height + ",50.0,15.0\r\n" +
				"RGB/1,255,0,0\r\n" +
				"RGB/2,0,0,255\r\n");
			file.Write(header, 0, header.Length);
			file.Write(new byte[] { 0x1A, 0x00, 7 }, 0, 3);
			long[] rows = new long[height];
			for (int r = 0; r < height; r++)
			{
				rows[r] = file.Position;
				WriteNumber(file, r + 1);
				WriteRun(file, 1, width / 2);
				WriteRun(file, 2, width / 2);
				file.WriteByte(0);
			}
			long index = file.Position;
			foreach (long row in rows)
				WriteBigEndian(file, (uint)row);
			WriteBigEndian(file, (uint)index);
			string path = Path.Combine(dir, "chart.kap");
			File.WriteAllBytes(path, file.ToArray());
			return path;
		}

		/// <summary>
		/// A run: the colour with the high bit, then count - 1.
		/// </summary>
		static void WriteRun(Stream s, int colour, int count)
		{
			s.WriteByte((byte)(0x80 | colour));
			WriteNumber(s, count - 1);
		}

		/// <summary>
		/// 7-bit groups, most significant first, the high bit marking that more follow.
		/// </summary>
		static void WriteNumber(Stream s, int c)
		{
			List<byte> groups = new List<byte>();
			do { groups.Insert(0, (byte)(c & 0x7F)); c >>= 7; } while (c > 0);
			for (int i = 0; i < groups.Count; i++)
				s.WriteByte((byte)(groups[i] | (i < groups.Count - 1 ? 0x80 : 0)));
		}

		static void WriteBigEndian(Stream s, uint value)
		{
			s.Write(new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value }, 0, 4);
		}

		/// <summary>
		/// A 600 x 400 image unless given, left half green and right half yellow, with its
		/// OziExplorer .map: Latitude/Longitude from 49N 16E (top left) to 48N 18E (bottom right).
		/// </summary>
		internal static string OziMap(string dir, string imageName, int width = 600, int height = 400)
		{
			using (Bitmap bmp = new Bitmap(width, height))
			using (Graphics g = Graphics.FromImage(bmp))
			{
				g.FillRectangle(Brushes.Lime, 0, 0, width / 2, height);
				g.FillRectangle(Brushes.Yellow, width / 2, 0, width / 2, height);
				bmp.Save(Path.Combine(dir, imageName), ImageFormat.Png);
			}
			string map = Path.Combine(dir, Path.GetFileNameWithoutExtension(imageName) + ".map");
			File.WriteAllText(map,
				"OziExplorer Map Data File Version 2.2\r\n" +
				"Test map\r\n" +
				"C:\\maps\\" + imageName + "\r\n" +
				"1 ,Map Code,\r\n" +
				"WGS 84,WGS 84,   0.0000,   0.0000,WGS 84\r\n" +
				"Reserved 1\r\nReserved 2\r\n" +
				"Magnetic Variation,,,E\r\n" +
				"Map Projection,Latitude/Longitude,PolyCal,No,AutoCalOnly,No,BSBUseWPX,No\r\n" +
				"Point01,xy,    0,    0,in, deg,  49,  0.0000,N,  16,  0.0000,E, grid,   ,           ,           ,N\r\n" +
				"Point02,xy,  " + width + ",  " + height + ",in, deg,  48,  0.0000,N,  18,  0.0000,E, grid,   ,           ,           ,N\r\n" +
				"Point03,xy,     ,     ,in, deg,    ,        ,N,    ,        ,E, grid,   ,           ,           ,N\r\n" +
				"Projection Setup,,,,,,,,,,\r\n" +
				"MM1B,250.0\r\n" +
				"IWH,Map Image Width/Height," + width + "," + height + "\r\n");
			return map;
		}
	}
}
