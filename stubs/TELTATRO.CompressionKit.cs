// Stand-in for TELTATRO.CompressionKit, the maker's compression library (not available here).
// Unpacks gzip files through System.IO.Compression.
using System.IO;
using System.IO.Compression;
using TELTATRO.CoreKit;

namespace TELTATRO.CompressionKit
{
	public static class CompressionHelper
	{
		/// <summary>Unpacks the gzip file into the target file and returns the target.</summary>
		public static IUrl DecompressGzipFile(IUrl source, IUrl target)
		{
			using (FileStream input = File.OpenRead(source.ToFileSystemPath()))
				return Decompress(input, target);
		}

		/// <summary>The same as <see cref="DecompressGzipFile"/>, through a buffered stream.</summary>
		public static IUrl DecompressGzipFileBuffered(IUrl source, IUrl target)
		{
			using (var input = new BufferedStream(File.OpenRead(source.ToFileSystemPath())))
				return Decompress(input, target);
		}

		static IUrl Decompress(Stream input, IUrl target)
		{
			using (var gzip = new GZipStream(input, CompressionMode.Decompress))
			using (FileStream output = File.Create(target.ToFileSystemPath()))
				gzip.CopyTo(output);
			return target;
		}
	}
}
