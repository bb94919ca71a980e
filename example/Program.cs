using System;

namespace MergeTiffLib.Example
{
	// Merges the TIFFs named after the target into one multi-page TIFF:
	// dotnet run --project example -- merged.tif first.tif second.tif [more.tif ...]
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length < 3)
			{
				Console.WriteLine("usage: merged.tif first.tif second.tif [more.tif ...]");
				return 1;
			}
			TiffFile target = new TiffFile();
			try
			{
				target.OpenFile(args[0], args[1]);
				for (int i = 2; i < args.Length; i++)
				{
					bool merged = target.MergeTiff(new TiffFile(args[i]));
					Console.WriteLine(args[i] + ": " + merged);
				}
			}
			catch (Exception e)
			{
				Console.WriteLine("error: " + e.Message);
				return 1;
			}
			finally
			{
				target.Close();
			}
			return 0;
		}
	}
}
