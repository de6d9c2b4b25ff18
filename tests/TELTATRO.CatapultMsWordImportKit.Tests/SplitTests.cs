/*
 * Tests where topics are split. Split starts every test from the same run: Heading 1 starts a
 * topic, the minimum character limit is off, and links in both directions announce the
 * continuation using {title}. Tests then change ImportFile options before Run. They check which
 * topic files appear, the ContinueTo and ContinueFrom cross-references, the patched bookmark links
 * and the TOC entries.
 */
using System.IO;
using System.Xml;
using Xunit;

namespace TELTATRO.CatapultMsWordImportKit.Tests
{
	/// <summary>New topics at new-topic styles, character limits and page breaks; continuation links; the private FILENAME field.</summary>
	public class SplitTests
	{
		/// <summary>
		/// The heading text is wrapped in a named bookmark. The id defaults to 0, so a second
		/// heading in the same body passes another id.
		/// </summary>
		private static string Heading(string text, string bookmark, int id = 0)
		{
			return "<w:p><w:pPr><w:pStyle w:val=\"Heading1\"/></w:pPr><aml:annotation aml:id=\"" + id + "\" w:type=\"Word.Bookmark.Start\" w:name=\"" + bookmark +
			       "\"/><w:r><w:t>" + text + "</w:t></w:r><aml:annotation aml:id=\"" + id + "\" w:type=\"Word.Bookmark.End\"/></w:p>";
		}

		/// <summary>
		/// The hyperlink carries only a bookmark and no destination, so the importer has to find
		/// which topic holds that bookmark.
		/// </summary>
		private static string Link(string bookmark)
		{
			return "<w:p><w:r><w:t>See </w:t></w:r><w:hlink w:bookmark=\"" + bookmark + "\"><w:r><w:t>there</w:t></w:r></w:hlink></w:p>";
		}

		/// <summary>
		/// The field has no separate or result run; "Text." follows it in the same paragraph.
		/// </summary>
		private static string Field(string code)
		{
			return "<w:p><w:r><w:fldChar w:fldCharType=\"begin\"/></w:r><w:r><w:instrText> " + code + " </w:instrText></w:r><w:r><w:fldChar w:fldCharType=\"end\"/></w:r><w:r><w:t>Text.</w:t></w:r></w:p>";
		}

		private static ImportRun Split(string body, string styles = ImportRun.Styles)
		{
			var run = new ImportRun("Manual", ImportRun.Document(body, styles));
			run.ImportFile.NewTopicStyles.Add("Heading 1");
			run.ImportFile.UseMinCharLimit = false;
			run.ImportFile.AddContinuedLinks = true;
			run.ImportFile.AddContinuedFromLinks = true;
			run.ImportFile.ContinuedLinkFormat = "(continued in {title})";
			run.ImportFile.ContinuedFromLinkFormat = "(continued from {title})";
			return run;
		}

		/// <summary>
		/// Matching on local-name() finds the xref element whatever its namespace prefix, so no
		/// namespace manager is needed.
		/// </summary>
		private static XmlNode Xref(XmlDocument topic, string kind)
		{
			return topic.SelectSingleNode("//*[local-name()='xref' and @class='" + kind + "']");
		}

		[Fact]
		public void HeadingStartsTopicWithContinuationLinksAndPatchedLink()
		{
			using (var run = Split(Heading("Version 2.0", "Top") + Link("Problems") + Heading("Known problems", "Problems", 1) + ImportRun.Para("Slow printing.")))
			{
				Assert.True(run.Run());

				// "Version 2.0" yields the file and title "Version 2 0", with the period turned
				// into a space; the continuation texts use that form too.
				XmlDocument first = run.Load("Content/Version 2 0.htm");
				XmlDocument second = run.Load("Content/Known problems.htm");
				Assert.Equal("Known problems.htm#Problems", first.SelectSingleNode("//a[@href]/@href").Value);
				Assert.Equal("Known problems.htm", Xref(first, "ContinueTo").Attributes["href"].Value);
				Assert.Equal("(continued in Known problems)", Xref(first, "ContinueTo").InnerText);
				Assert.Equal("Version 2 0.htm", Xref(second, "ContinueFrom").Attributes["href"].Value);
				Assert.Equal("(continued from Version 2 0)", Xref(second, "ContinueFrom").InnerText);
				// The last topic has nothing to continue to, so only the ContinueFrom link appears
				// in it.
				Assert.Null(Xref(second, "ContinueTo"));
				Assert.Contains("Slow printing.", second.DocumentElement.InnerText);
				Assert.Contains("mc-format: (continued in {title});", run.Text("Content/Resources/Stylesheets/Import.css"));
				Assert.Equal("/Content/Known problems.htm", run.Load("Project/TOCs/Import.fltoc").SelectSingleNode("//TocEntry[2]/@Link").Value);
			}
		}

		[Fact]
		public void CharacterLimitsSplitOrHoldBack()
		{
			// The first paragraph is 26 characters, more than the 20 set below. With no new-topic
			// style, the split comes from the limit: the first topic is named from that paragraph
			// and has no h1, and "Second part" starts the next topic.
			string body = ImportRun.Para("A first paragraph of text.") + Heading("Second part", "Second") + ImportRun.Para("Closing words.");
			using (var run = Split(body))
			{
				run.ImportFile.NewTopicStyles.Clear();
				run.ImportFile.MaxCharLimit = 20;
				Assert.True(run.Run());
				Assert.Contains("Closing words.", run.Text("Content/Second part.htm"));
				Assert.Null(run.Load("Content/A first paragraph of text.htm").SelectSingleNode("//h1"));
			}
			using (var run = Split(body))
			{
				// With the minimum limit on and Heading 1 still a new-topic style, the short
				// opening text is held back rather than made a topic of its own, so one file
				// results.
				run.ImportFile.UseMinCharLimit = true;
				Assert.True(run.Run());
				Assert.Single(Directory.GetFiles(run.PathOf("Content"), "*.htm"));
			}
		}

		[Theory]
		[InlineData(PageBreakOption.UseAsPageBreaks, 2, 0)]
		[InlineData(PageBreakOption.UsePageBreaks, 1, 1)]
		[InlineData(PageBreakOption.Ignore, 1, 0)]
		public void PageBreakStartsTopicBecomesElementOrVanishes(PageBreakOption option, int topics, int pageBreaks)
		{
			// The page break comes first in the run that holds "Part two", so it falls between the
			// two parts.
			string body = ImportRun.Para("Part one.") + "<w:p><w:r><w:br w:type=\"page\"/><w:t>Part two</w:t></w:r></w:p>" + ImportRun.Para("More.");
			using (var run = Split(body))
			{
				run.ImportFile.PageBreaks = option;
				// Continuation links are turned off so that the topic count and the pageBreak
				// count reflect only the page-break option.
				run.ImportFile.AddContinuedLinks = false;
				run.ImportFile.AddContinuedFromLinks = false;
				Assert.True(run.Run());

				string[] files = Directory.GetFiles(run.PathOf("Content"), "*.htm");
				Assert.Equal(topics, files.Length);
				// GetFiles returns full paths. Path.Combine in PathOf returns a rooted second
				// argument unchanged, so files[0] reads correctly.
				string last = run.Text(topics == 1 ? files[0] : "Content/Part two.htm");
				Assert.Contains("<p>Part two</p>", last);
				Assert.Contains("More.", last);
				Assert.Equal(pageBreaks, run.Load(files[0]).SelectNodes("//*[local-name()='pageBreak']").Count);
			}
		}

		[Fact]
		public void FilenameFieldNamesItsTopicAndLinksFollow()
		{
			// A TOC1 paragraph like Word's own table of contents links to _Toc2 and holds a
			// PAGEREF to it.
			string styles = ImportRun.Styles + "<w:style w:type=\"paragraph\" w:styleId=\"TOC1\"><w:name w:val=\"toc 1\"/></w:style>";
			string toc = "<w:p><w:pPr><w:pStyle w:val=\"TOC1\"/></w:pPr><w:hlink w:bookmark=\"_Toc2\"><w:r><w:t>Beta</w:t></w:r>" +
			             "<w:r><w:instrText> PAGEREF _Toc2 \\h </w:instrText></w:r></w:hlink></w:p>";
			// The FILENAME field follows the Beta heading, so it renames Beta's topic to "Issues
			// List". The topic title stays "Beta".
			using (var run = Split(toc + Heading("Alpha", "_Toc1") + Heading("Beta", "_Toc2", 1) + Field("PRIVATE:TORBETRA:FILENAME:Issues List"), styles))
			{
				Assert.True(run.Run());

				Assert.False(File.Exists(run.PathOf("Content/Beta.htm")));
				XmlDocument beta = run.Load("Content/Issues List.htm");
				Assert.Equal("Beta", beta.DocumentElement.LookupText("title"));
				Assert.Equal("(continued from Alpha)", Xref(beta, "ContinueFrom").InnerText);
				Assert.Equal("Issues List.htm", Xref(run.Load("Content/Alpha.htm"), "ContinueTo").Attributes["href"].Value);
				// The TOC entry follows the rename and keeps the _Toc2 bookmark as its fragment.
				Assert.Equal("/Content/Issues List.htm#_Toc2", run.Load("Project/TOCs/Import.fltoc").SelectSingleNode("//TocEntry/@Link").Value);
			}
		}
	}
}
