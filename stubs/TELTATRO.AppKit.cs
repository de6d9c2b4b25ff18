// Stand-in for TELTATRO.AppKit, the host program's application library (not available here).
// The branding is Catapult's; the metafile renderer is a host program and is not rebuilt:
// ConvertMetafile writes a blank PNG in the metafile's place.
using System;
using System.Drawing.Imaging;
using System.IO;
using TELTATRO.CoreKit;
using TELTATRO.MsWordKit;

namespace TELTATRO.AppKit
{
	public enum Brand
	{
		Catapult,
		CenterStage
	}

	public static class Branding
	{
		public static Brand Name { get; set; } = Brand.Catapult;
	}

	public static class AppComponentLoader
	{
		/// <summary>The Word automation; here always the WordML reader that stands in for Word.</summary>
		public static IMsWordWrapper TryLoadMsWordWrapper(bool dontUseWord)
		{
			return new MsWordMLWrapper();
		}
	}

	public static class GraphicsHelper
	{
		/// <summary>A 1x1 transparent PNG.</summary>
		static readonly byte[] BlankPng = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

		/// <summary>Stands in for the host's metafile renderer: checks the metafile is there and writes a blank PNG.</summary>
		public static void ConvertMetafile(IUrl metafile, IUrl target, ImageFormat format, bool unused)
		{
			if (!metafile.DoesFileExist())
				throw new FileNotFoundException("Metafile not found", metafile.ToFileSystemPath());
			FileSystem.Shared.WriteToDisk(BlankPng, target);
		}
	}
}
