/*
 * Tests build small grey TIFFs with LibTiff, merge them through TiffFile's two ways of opening a
 * target, and read the result back with LibTiff to check each page's width, pixel value,
 * XResolution and page number. Some inputs are patched byte by byte (strip offset type, IFD
 * pointers) so that TiffFile must refuse them with a given exception and message. The byte patches
 * read with BitConverter, which uses the host's byte order.
 */
using System;
using System.IO;
using System.Linq;
using BitMiracle.LibTiff.Classic;
using Xunit;

namespace MergeTiffLib.Tests
{
	public class TiffFileTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so each test writes into its own directory,
		/// and Dispose removes it with everything inside.
		/// </summary>
		private string m_dir = Directory.CreateTempSubdirectory("mergetiff").FullName;

		public void Dispose()
		{
			Directory.Delete(m_dir, true);
		}

		// Writes an 8-bit grey TIFF of width x 3 pixels, all of one value, numbered page 0 of 1;
		// mode "wb" writes it big-endian.
		private string Write(string name, int width, byte value, double xres, int rowsPerStrip = 3, string mode = "w")
		{
			string path = Path.Combine(m_dir, name);
			using (Tiff tif = Tiff.Open(path, mode))
			{
				tif.SetField(TiffTag.IMAGEWIDTH, width);
				tif.SetField(TiffTag.IMAGELENGTH, 3);
				tif.SetField(TiffTag.BITSPERSAMPLE, 8);
				tif.SetField(TiffTag.SAMPLESPERPIXEL, 1);
				tif.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
				tif.SetField(TiffTag.ROWSPERSTRIP, rowsPerStrip);
				tif.SetField(TiffTag.XRESOLUTION, xres);
				tif.SetField(TiffTag.PAGENUMBER, 0, 1);
				for (int row = 0; row < 3; row++)
					tif.WriteScanline(Enumerable.Repeat(value, width).ToArray(), row);
			}
			return path;
		}

		// Rewrites the first page's StripOffsets as inline SHORTs, as some writers store them.
		private static string ShortStripOffsets(string path)
		{
			byte[] bytes = File.ReadAllBytes(path);
			// The first IFD offset sits at byte 4. Each 12-byte entry follows the IFD's 2-byte
			// entry count, and tag 273 is StripOffsets.
			int ifd = BitConverter.ToInt32(bytes, 4);
			int entry = Enumerable.Range(0, BitConverter.ToInt16(bytes, ifd)).Select(i => ifd + 2 + i * 12)
				.First(e => BitConverter.ToInt16(bytes, e) == 273);
			int count = BitConverter.ToInt32(bytes, entry + 4);
			// A single LONG fits inline at entry+8; more than one is stored elsewhere, and entry+8
			// holds the offset of that array.
			int offsets = count == 1 ? entry + 8 : BitConverter.ToInt32(bytes, entry + 8);
			for (int i = 0; i < count; i++)
				BitConverter.GetBytes((short)BitConverter.ToInt32(bytes, offsets + i * 4)).CopyTo(bytes, entry + 8 + i * 2);
			// Type code 3 marks the entry as SHORT.
			bytes[entry + 2] = 3;
			File.WriteAllBytes(path, bytes);
			return path;
		}

		private string Merge(string name, params string[] files)
		{
			string target = Path.Combine(m_dir, name);
			TiffFile tiff = new TiffFile();
			try
			{
				// This is the copy-open path: the first file seeds the target, and each later file
				// must merge with a true result. Close sits in finally so the target is released
				// even when an assertion fails.
				tiff.OpenFile(target, files[0]);
				foreach (string file in files.Skip(1))
					Assert.True(tiff.MergeTiff(new TiffFile(file)));
			}
			finally
			{
				tiff.Close();
			}
			return target;
		}

		// Each page's width, first pixel, XResolution and page number, read back by LibTiff.
		private static (int, byte, double, int)[] Pages(string path)
		{
			using (Tiff tif = Tiff.Open(path, "r"))
			{
				return Enumerable.Range(0, tif.NumberOfDirectories()).Select(i =>
				{
					// Row 2 is the last of the 3 rows. Checking that every byte equals row[0] lets
					// the first pixel stand for the whole page. XResolution is rounded because it
					// is stored as a fraction.
					tif.SetDirectory((short)i);
					int width = tif.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
					byte[] row = new byte[width];
					tif.ReadScanline(row, 2);
					Assert.All(row, b => Assert.Equal(row[0], b));
					return (width, row[0], Math.Round(tif.GetField(TiffTag.XRESOLUTION)[0].ToDouble()),
						tif.GetField(TiffTag.PAGENUMBER)[0].ToInt());
				}).ToArray();
			}
		}

		[Fact]
		public void CopyOpenMergesPagesInOrder()
		{
			// The first file is over 64 KiB, so b.tif's SHORT strip offset no longer fits in 16 bits once shifted.
			string first = Write("a.tif", 22000, 10, 72);
			byte[] firstBytes = File.ReadAllBytes(first);
			string merged = Merge("merged.tif", first, ShortStripOffsets(Write("b.tif", 6, 20, 150)), Write("c.tif", 8, 30, 300));

			Assert.Equal(new[] { (22000, (byte)10, 72.0), (6, (byte)20, 150.0), (8, (byte)30, 300.0) },
				Pages(merged).Select(p => (p.Item1, p.Item2, p.Item3)));
			// The copy-open path must leave the first source file byte for byte unchanged.
			Assert.Equal(firstBytes, File.ReadAllBytes(first));
		}

		[Fact]
		public void ExistingFileOpenMerges()
		{
			string target = Write("a.tif", 4, 10, 72);
			TiffFile tiff = new TiffFile();
			// This opens a.tif itself as the target, so pages are added to it in place.
			tiff.OpenFile(target, FileMode.Open);
			tiff.MergeTiff(new TiffFile(Write("b.tif", 6, 20, 150)));
			tiff.Close();

			Assert.Equal(new[] { 4, 6 }, Pages(target).Select(p => p.Item1));
		}

		[Fact]
		public void MergingMultiPageFileKeepsEveryPage()
		{
			string earlier = Merge("ab.tif", Write("a.tif", 4, 10, 72), Write("b.tif", 6, 20, 150));
			// earlier holds two pages, and both must follow c's page in their own order.
			string merged = Merge("cab.tif", Write("c.tif", 8, 30, 300), earlier);

			Assert.Equal(new[] { 8, 4, 6 }, Pages(merged).Select(p => p.Item1));
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void BothOpensNumberPagesOn(bool copyOpen)
		{
			string a = Write("a.tif", 4, 10, 72), b = Write("b.tif", 6, 20, 150), c = Write("c.tif", 8, 30, 300);
			string target = Path.Combine(m_dir, "merged.tif");
			if (copyOpen)
				Merge("merged.tif", a, b, c);
			else
			{
				File.Copy(a, target);
				TiffFile tiff = new TiffFile();
				tiff.OpenFile(target, FileMode.Open);
				tiff.MergeTiff(new TiffFile(b));
				tiff.MergeTiff(new TiffFile(c));
				tiff.Close();
			}

			// Every input says it is page 0 of 1, so either open path must renumber the pages 0, 1
			// and 2.
			Assert.Equal(new[] { 0, 1, 2 }, Pages(target).Select(p => p.Item4));
		}

		[Fact]
		public void BrokenFilesAreRefused()
		{
			string good = Write("good.tif", 4, 10, 72);

			string loop = Write("loop.tif", 4, 20, 72);
			byte[] bytes = File.ReadAllBytes(loop);
			int ifd = BitConverter.ToInt32(bytes, 4);
			// The IFD's next pointer, after its entry count and entries, is made to point back to it.
			BitConverter.GetBytes(ifd).CopyTo(bytes, ifd + 2 + BitConverter.ToInt16(bytes, ifd) * 12);
			File.WriteAllBytes(loop, bytes);

			string outside = Write("outside.tif", 4, 30, 72);
			bytes = File.ReadAllBytes(outside);
			// The first IFD offset is set 100 bytes past the end of the file.
			BitConverter.GetBytes(bytes.Length + 100).CopyTo(bytes, 4);
			File.WriteAllBytes(outside, bytes);

			// With one row per strip there are 3 strips. Their LONG offsets take 12 bytes, so they
			// are stored outside the entry.
			string strips = Write("strips.tif", 4, 40, 72, 1);
			string shortStrips = ShortStripOffsets(Write("shortstrips.tif", 4, 50, 72, 2));
			string bigEndian = Write("bigendian.tif", 4, 60, 72, mode: "wb");

			Assert.Equal("IFD chain contains a loop",
				Assert.Throws<InvalidDataException>(() => Merge("m1.tif", good, loop)).Message);
			Assert.Equal("IFD lies outside the file",
				Assert.Throws<InvalidDataException>(() => Merge("m2.tif", good, outside)).Message);
			Assert.Equal("stripoffset > 4 bytes",
				Assert.Throws<NotSupportedException>(() => Merge("m3.tif", good, strips)).Message);
			Assert.Equal("stripoffset > 4 bytes",
				Assert.Throws<NotSupportedException>(() => Merge("m5.tif", good, shortStrips)).Message);
			Assert.Equal("only little-endian TIFF is supported",
				Assert.Throws<NotSupportedException>(() => Merge("m6.tif", good, bigEndian)).Message);
			// A big-endian file is refused as the first file too, not only as a merged one.
			Assert.Equal("only little-endian TIFF is supported",
				Assert.Throws<NotSupportedException>(() => Merge("m7.tif", bigEndian, good)).Message);
			// A looping IFD chain is refused in the first file as well.
			Assert.Equal("IFD chain contains a loop",
				Assert.Throws<InvalidDataException>(() => Merge("m4.tif", loop, good)).Message);
		}
	}
}
