/*
 * Imports small WordML documents through ImportRun and checks the topic, stylesheet, TOC and
 * project file written under the project folder, or the error ID the importer throws.
 */
using System.IO;
using System.Linq;
using System.Xml;
using TELTATRO.CoreKit;
using Xunit;

namespace TELTATRO.CatapultMsWordImportKit.Tests
{
	/// <summary>A WordML document becomes topics, a stylesheet, a TOC and a saved project file.</summary>
	public class ImportTests
	{
		/// <summary>
		/// The topic file and its title come from the Heading 1 text, and the "Heading 1" style
		/// name appears as the class Heading_1. The 10pt size comes from Normal's size of 20
		/// half-points.
		/// </summary>
		[Fact]
		public void ImportWritesTopicStylesheetTocAndProject()
		{
			using (var run = new ImportRun("Manual", ImportRun.Document(ImportRun.Para("Overview", "Heading1") + ImportRun.Para("First words."))))
			{
				Assert.True(run.Run());

				XmlDocument topic = run.Load("Content/Overview.htm");
				Assert.Equal("Overview", topic.DocumentElement.LookupText("title"));
				Assert.Equal("Overview", topic.SelectSingleNode("//h1[@class='Heading_1']").InnerText.Trim());
				Assert.Equal("First words.", topic.SelectSingleNode("//body/p").InnerText);
				Assert.Equal("Resources/Stylesheets/Import.css", topic.SelectSingleNode("//head/link/@href").Value);

				string css = run.Text("Content/Resources/Stylesheets/Import.css");
				Assert.Contains("h1.Heading_1", css);
				Assert.Contains("font-size: 10pt;", css);
				// TOC links and the MasterStylesheet attribute are rooted at the project, hence
				// the leading "/Content", while the topic's own link is relative.
				Assert.Equal("/Content/Overview.htm", run.Load("Project/TOCs/Import.fltoc").SelectSingleNode("//TocEntry/@Link").Value);
				Assert.Equal("/Content/Resources/Stylesheets/Import.css", run.Load("Test.ctprj").DocumentElement.GetAttribute("MasterStylesheet"));
			}
		}

		[Fact]
		public void ReimportReplacesTheTopicInsteadOfNumberingACopy()
		{
			using (var run = new ImportRun("Manual", ImportRun.Document(ImportRun.Para("Overview", "Heading1"))))
			{
				Assert.True(run.Run());
				// The second pass runs with NewProjectImport false over the same project and the
				// same document.
				Assert.True(run.Run(false));

				// Exactly one .htm file must remain, named as in the first run, with no numbered
				// second copy.
				Assert.Equal(new[] { "Overview.htm" }, Directory.GetFiles(run.PathOf("Content"), "*.htm").Select(Path.GetFileName));
				Assert.Equal("/Content/Overview.htm", run.Load("Project/TOCs/Import.fltoc").SelectSingleNode("//TocEntry/@Link").Value);
			}
		}

		[Fact]
		public void ImportWithoutProjectFails()
		{
			using (var run = new ImportRun("Manual", ImportRun.Document(ImportRun.Para("Text"))))
			{
				// Initialize is never called, so the importer has no project, which gives error
				// 150018.
				var importer = new MsWordImporter { ImportDocument = run.ImportFile };
				// GetAwaiter().GetResult() rethrows the importer's own exception, where Result
				// would wrap it in an AggregateException.
				var e = Assert.Throws<MsWordImportException>(() => importer.ImportAsync().GetAwaiter().GetResult());
				Assert.Equal(150018, e.Entry.ErrorID);
			}
		}

		[Fact]
		public void ImportRefusesFileNameWithInvalidCharacter()
		{
			// A document name containing '?' produces error 150017.
			using (var run = new ImportRun("Draft?", ImportRun.Document(ImportRun.Para("Text"))))
			{
				run.Prepare();
				var e = Assert.Throws<MsWordImportException>(() => run.Importer.ImportAsync().GetAwaiter().GetResult());
				Assert.Equal(150017, e.Entry.ErrorID);
			}
		}

		[Fact]
		public void ImportRefusesDocumentWithoutBody()
		{
			// A wordDocument element without a body produces error 150016.
			using (var run = new ImportRun("Manual", "<w:wordDocument xmlns:w=\"http://schemas.microsoft.com/office/word/2003/wordml\"/>"))
			{
				run.Prepare();
				var e = Assert.Throws<MsWordImportException>(() => run.Importer.ImportAsync().GetAwaiter().GetResult());
				Assert.Equal(150016, e.Entry.ErrorID);
			}
		}
	}

	internal static class XmlTestExtensions
	{
		/// <summary>
		/// The "//" path searches the node's whole document rather than only below the node, and
		/// returns null when no element matches.
		/// </summary>
		public static string LookupText(this XmlNode node, string name)
		{
			return node.SelectSingleNode("//" + name)?.InnerText;
		}
	}
}
