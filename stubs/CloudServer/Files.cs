// Stand-in for the fire cloud's binary content (avatars, camera snapshots, plant maps, reports, documents):
// small files made in code from the store, so that nothing binary is shipped.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace CloudServer
{
	public static class Files
	{
		static readonly uint[] crcTable = Enumerable.Range(0, 256).Select(n => {
			uint c = (uint)n;
			for (int k = 0; k < 8; k++)
				c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
			return c;
		}).ToArray();

		// An RGB PNG whose pixels come from rgb(x, y) = 0xRRGGBB
		public static byte[] Png(int w, int h, Func<int, int, int> rgb)
		{
			var raw = new MemoryStream();
			using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
				for (int y = 0; y < h; y++) {
					z.WriteByte(0);
					for (int x = 0; x < w; x++) {
						int c = rgb(x, y);
						z.WriteByte((byte)(c >> 16)); z.WriteByte((byte)(c >> 8)); z.WriteByte((byte)c);
					}
				}
			var png = new MemoryStream();
			png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
			Chunk(png, "IHDR", BE(w).Concat(BE(h)).Concat(new byte[] { 8, 2, 0, 0, 0 }).ToArray());
			Chunk(png, "IDAT", raw.ToArray());
			Chunk(png, "IEND", new byte[0]);
			return png.ToArray();
		}

		static byte[] BE(int v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

		static void Chunk(Stream s, string type, byte[] data)
		{
			byte[] td = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
			uint crc = 0xFFFFFFFF;
			foreach (byte b in td)
				crc = crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
			s.Write(BE(data.Length)); s.Write(td); s.Write(BE((int)~crc));
		}

		public static byte[] Zip(IEnumerable<(string Name, byte[] Data)> entries)
		{
			var ms = new MemoryStream();
			using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
				foreach (var (name, data) in entries)
					using (var e = zip.CreateEntry(name).Open())
						e.Write(data);
			return ms.ToArray();
		}

		// A one-page PDF listing the given lines
		public static byte[] Pdf(IEnumerable<string> lines)
		{
			string text = "BT /F1 10 Tf 40 800 Td 14 TL " + string.Concat(lines.Take(55).Select(l =>
				"(" + new string(l.Select(c => c < 32 || c > 126 ? '?' : c).ToArray()).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") ' ")) + "ET";
			string[] objs = {
				"<</Type/Catalog/Pages 2 0 R>>",
				"<</Type/Pages/Kids[3 0 R]/Count 1>>",
				"<</Type/Page/Parent 2 0 R/MediaBox[0 0 595 842]/Resources<</Font<</F1 4 0 R>>>>/Contents 5 0 R>>",
				"<</Type/Font/Subtype/Type1/BaseFont/Helvetica>>",
				"<</Length " + text.Length + ">>\nstream\n" + text + "\nendstream" };
			var sb = new StringBuilder("%PDF-1.4\n");
			var offsets = new List<int>();
			for (int i = 0; i < objs.Length; i++) {
				offsets.Add(sb.Length);
				sb.Append(i + 1).Append(" 0 obj\n").Append(objs[i]).Append("\nendobj\n");
			}
			int xref = sb.Length;
			sb.Append("xref\n0 ").Append(objs.Length + 1).Append("\n0000000000 65535 f \n");
			foreach (int o in offsets)
				sb.Append(o.ToString("D10")).Append(" 00000 n \n");
			sb.Append("trailer\n<</Size ").Append(objs.Length + 1).Append("/Root 1 0 R>>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
			return Encoding.ASCII.GetBytes(sb.ToString());
		}
	}
}
