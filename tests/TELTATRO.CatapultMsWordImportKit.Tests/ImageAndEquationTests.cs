/*
 * Imports Word bodies holding pictures and equations and checks the image files, img elements,
 * MathML and log entries that come out. Picture builds each picture paragraph, Gzip packs metafile
 * bytes for the .wmz case, and Images lists what landed under Content/Resources/Images. The first
 * test covers embedded, packed, equation and linked-equation pictures; the second covers linked,
 * missing and unpacked pictures with equation conversion turned off.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Xml;
using Xunit;

namespace TELTATRO.CatapultMsWordImportKit.Tests
{
	/// <summary>Embedded and linked images, compressed metafiles and equations.</summary>
	public class ImageAndEquationTests
	{
		/// <summary>
		/// Base64 image data used both as embedded binData and, decoded, as the linked files
		/// written beside the document; written images are compared against it byte for byte.
		/// </summary>
		const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==";

		/// <summary>
		/// Word XML document with one math paragraph; the first test expects it as MathML, and a
		/// copy with an empty body serves as an equation with nothing to convert.
		/// </summary>
		const string Omml = "<?xml version=\"1.0\" standalone=\"yes\"?><w:wordDocument xmlns:w=\"http://schemas.microsoft.com/office/word/2003/wordml\" " +
		                    "xmlns:m=\"http://schemas.openxmlformats.org/officeDocument/2006/math\"><w:body><w:p><m:oMathPara><m:oMath><m:r><m:t>E=m</m:t></m:r>" +
		                    "<m:sSup><m:e><m:r><m:t>c</m:t></m:r></m:e><m:sup><m:r><m:t>2</m:t></m:r></m:sup></m:sSup></m:oMath></m:oMathPara></w:p></w:body></w:wordDocument>";

		/// <summary>A paragraph holding a picture: embedded when data is given, linked otherwise.</summary>
		static string Picture(string name, string data, string shapeAttributes = "")
		{
			string src = data == null ? name : "wordml://" + name;
			string bin = data == null ? string.Empty : "<w:binData w:name=\"" + src + "\">" + data + "</w:binData>";
			return "<w:p><w:r><w:t>Picture: </w:t></w:r><w:r><w:pict>" + bin + "<v:shape type=\"#_x0000_t75\" style=\"width:24pt;height:15pt\" " + shapeAttributes +
			       "><v:imagedata src=\"" + src + "\" o:title=\"\"/></v:shape></w:pict></w:r></w:p>";
		}

		static string Gzip(byte[] bytes)
		{
			using (var packed = new MemoryStream())
			{
				// The GZipStream is closed before ToArray so its final block and trailer are in
				// the buffer.
				using (var gzip = new GZipStream(packed, CompressionMode.Compress))
					gzip.Write(bytes, 0, bytes.Length);
				return Convert.ToBase64String(packed.ToArray());
			}
		}

		/// <summary>
		/// Bytes packed by Gzip for 02.wmz in the first test and embedded unpacked as 04.wmz in the
		/// second.
		/// </summary>
		static readonly byte[] Wmf = Convert.FromHexString("d7cdc69a00000000000064006400a00500000000b1520100090000030c00000000000000030000000000");

		/// <summary>
		/// The equation picture carries the escaped OMML in an equationxml attribute next to its
		/// embedded image data.
		/// </summary>
		static readonly string Equation = Picture("03.png", Png, "equationxml=\"" + SecurityElement.Escape(Omml) + "\"");

		/// <summary>
		/// Lists every file under the images folder, relative and sorted, so stray leftover files
		/// show in the comparison.
		/// </summary>
		static string Images(ImportRun run)
		{
			return string.Join(",", Directory.GetFiles(run.PathOf("Content/Resources/Images"), "*", SearchOption.AllDirectories)
				.Select(f => Path.GetRelativePath(run.PathOf("Content/Resources/Images"), f)).OrderBy(f => f));
		}

		[Fact]
		public void ImportWritesImagesAndConvertsMetafilesAndEquations()
		{
			string body = ImportRun.Para("Pictures", "Heading1") +
			              Picture("01.png", Png, "alt=\"Title: Logo - Description: The product logo\"") + Picture("02.wmz", Gzip(Wmf)) + Equation +
			              Picture("Formula.png", null, "equationxml=\"" + SecurityElement.Escape(Omml.Substring(0, Omml.IndexOf("<w:body>")) + "<w:body/></w:wordDocument>") + "\"");
			using (var run = new ImportRun("Manual", ImportRun.Document(body)))
			{
				// The linked Formula.png must exist beside the document before the run.
				File.WriteAllBytes(Path.Combine(run.Folder, "Formula.png"), Convert.FromBase64String(Png));
				Assert.True(run.Run());

				XmlDocument topic = run.Load("Content/Pictures.htm");
				XmlNodeList images = topic.SelectNodes("//img");
				// Four pictures give three img elements, since the converted equation becomes an
				// equation element.
				Assert.Equal(3, images.Count);
				XmlElement logo = (XmlElement)images[0];
				// Embedded images are named after the topic, Pictures, inside a Manual folder,
				// numbered from the second one on.
				Assert.Equal("Resources/Images/Manual/Pictures.png", logo.GetAttribute("src"));
				Assert.Equal("Logo", logo.GetAttribute("alt"));
				Assert.Equal("The product logo", logo.GetAttribute("title"));
				// The 24pt by 15pt shape becomes 32px by 20px at 4/3 pixels per point.
				Assert.Equal("width: 32px;height: 20px;", logo.GetAttribute("style"));
				Assert.Equal(Convert.FromBase64String(Png), File.ReadAllBytes(run.PathOf("Content/Resources/Images/Manual/Pictures.png")));

				// the metafile is unpacked and rendered; only its PNG stays
				Assert.Equal("Resources/Images/Manual/Pictures1.png", ((XmlElement)images[1]).GetAttribute("src"));
				Assert.Equal("Formula.png,Manual/Pictures.png,Manual/Pictures1.png", Images(run));
				// an equation with no math to convert keeps its linked picture
				Assert.Equal("Resources/Images/Formula.png", ((XmlElement)images[2]).GetAttribute("src"));

				XmlNode math = topic.SelectSingleNode("//*[local-name()='equation']/*[local-name()='math']");
				Assert.Equal("http://www.w3.org/1998/Math/MathML", math.NamespaceURI);
				Assert.Equal("<mi>E</mi><mo>=</mo><mi>m</mi><msup><mrow><mi>c</mi></mrow><mrow><mn>2</mn></mrow></msup>",
					math.InnerXml.Replace(" xmlns=\"http://www.w3.org/1998/Math/MathML\"", string.Empty));
			}
		}

		[Fact]
		public void LinkedMissingBrokenAndUnconvertedPictures()
		{
			string body = ImportRun.Para("Pictures", "Heading1") +
			              Picture("linked.png", null) + Picture("gone.png", null) + Picture("04.wmz", Convert.ToBase64String(Wmf)) + Equation;
			using (var run = new ImportRun("Manual", ImportRun.Document(body)))
			{
				File.WriteAllBytes(Path.Combine(run.Folder, "linked.png"), Convert.FromBase64String(Png));
				// With conversion off, the equation stays as its picture and no equation element
				// appears.
				run.ImportFile.ConvertEquations = false;

				Assert.True(run.Run());

				XmlDocument topic = run.Load("Content/Pictures.htm");
				string[] sources = topic.SelectNodes("//img/@src").Cast<XmlNode>().Select(a => a.Value).ToArray();
				// linked: copied; missing: linked where it was; not gzip: dropped; equation: its picture
				Assert.Equal(new[] { "Resources/Images/linked.png", "Resources/Images/Manual/Pictures.png" }, sources.Where((s, i) => i != 1));
				// The missing picture is checked by its ending only, since its link points to
				// where it was.
				Assert.EndsWith("/gone.png", sources[1]);
				Assert.Equal(Convert.FromBase64String(Png), File.ReadAllBytes(run.PathOf("Content/Resources/Images/linked.png")));
				Assert.Null(topic.SelectSingleNode("//*[local-name()='equation']"));

				string[] log = run.Importer.ExecContext.Entries.ToArray();
				Assert.Contains("Error: Failed to resolve image: gone.png", log);
				// The unpacked .wmz cannot be converted and is logged with this code.
				Assert.Contains(log, e => e.Contains("150014") && e.Contains("Failed to convert image"));
				Assert.Contains("Created topic: Pictures.htm...", log);
			}
		}
	}
}
