using System.IO;
using System.Linq;
using System.Xml;
using TELTATRO.CatapultMsWordImportKit.Converter.Data;
using Xunit;
using Kind = TELTATRO.CatapultMsWordImportKit.Converter.Data.HeaderFooter.HeaderFooterType;
using PageKind = TELTATRO.CatapultMsWordImportKit.Converter.Data.HeaderFooter.HeaderFooterPageType;

namespace TELTATRO.CatapultMsWordImportKit.Tests
{
	/// <summary>Headers and footers go to the master page and, when asked, to a page layout per section.</summary>
	public class HeaderFooterTests
	{
		/// <summary>
		/// The page layout of the first section of the document imported as "Notes". The reimport
		/// test checks whether this file is replaced or joined by a numbered folder.
		/// </summary>
		const string Layout = "Content/Resources/PageLayouts/Notes/section1.flpgl";

		/// <summary>A landscape letter section (11in by 8.5in) with half-inch top, bottom, header and footer margins.</summary>
		static string Section(string headersAndFooters, string settings = "")
		{
			// Sizes are in twentieths of a point. 15840 is 792pt (11in), 12240 is 612pt (8.5in),
			// 720 is 36pt (12.7mm) and 1440 is 72pt (25.4mm), which gives the expected padding
			// values.
			return "<w:sectPr>" + headersAndFooters + "<w:pgSz w:w=\"15840\" w:h=\"12240\" w:orient=\"landscape\"/>" +
			       "<w:pgMar w:top=\"720\" w:right=\"1440\" w:bottom=\"720\" w:left=\"1440\" w:header=\"720\" w:footer=\"720\" w:gutter=\"0\"/>" + settings + "</w:sectPr>";
		}

		/// <summary>
		/// A header (hdr) or footer (ftr) element of one type: odd, even or first.
		/// </summary>
		static string Hf(string tag, string type, string content)
		{
			return "<w:" + tag + " w:type=\"" + type + "\">" + content + "</w:" + tag + ">";
		}

		/// <summary>
		/// Attribute values are joined by spaces in the order named. A missing attribute shows as
		/// an empty string.
		/// </summary>
		static string Attributes(XmlNode node, params string[] names)
		{
			return string.Join(" ", names.Select(((XmlElement)node).GetAttribute));
		}

		static string Document()
		{
			// One section with only an odd header and an odd footer, with no title page or
			// even/odd setting, so only a Normal page is expected.
			return ImportRun.Document(ImportRun.Para("Body text") + Section(Hf("hdr", "odd", ImportRun.Para("Top")) + Hf("ftr", "odd", ImportRun.Para("Bottom"))));
		}

		[Fact]
		public void ImportWritesMasterPageAndPageLayoutOfSection()
		{
			using (var run = new ImportRun("Notes", Document()))
			{
				run.ImportFile.GeneratePageLayouts = true;
				Assert.True(run.Run());

				XmlNode master = run.Load("Content/Resources/MasterPages/Import.flmsp").SelectSingleNode("//body");
				// The master page body must hold the header div, then the body proxy, then the
				// footer div. Any non-div element is listed by its name.
				Assert.Equal("Top|bodyProxy|Bottom", string.Join("|", master.ChildNodes.Cast<XmlNode>().Select(n => n.LocalName == "div" ? n.InnerText.Trim() : n.LocalName)));

				XmlNode page = run.Load(Layout).SelectSingleNode("/CatapultPageLayout/Page");
				Assert.Equal("Normal 11in 8.5in landscape 25.4mm 12.7mm", Attributes(page, "Name", "Width", "Height", "Orientation", "PaddingLeft", "PaddingTop"));
				Assert.Equal("Top", page.SelectSingleNode("Frame[@Flow='header']/Content").InnerText.Trim());
				Assert.Equal("Bottom", page.SelectSingleNode("Frame[@Flow='footer']/Content").InnerText.Trim());
				// header and footer (12pt + 36pt margin) reach past the 36pt page margins: the body frame shrinks by 12pt at each end
				Assert.Equal("12pt 516pt 12pt", Attributes(page.SelectSingleNode("Frame[@Flow='body']"), "Y", "Height", "Bottom"));
			}
		}

		[Fact]
		public void ReimportUsesNewLayoutFolderOnlyWhenOldHoldsReadOnlyFiles()
		{
			using (var run = new ImportRun("Notes", Document()))
			{
				run.ImportFile.GeneratePageLayouts = true;
				Assert.True(run.Run());
				Assert.True(run.Run(false));
				// A writable layout is overwritten in place, so no Notes_1 folder appears.
				Assert.False(Directory.Exists(run.PathOf("Content/Resources/PageLayouts/Notes_1")));

				// A read-only layout cannot be replaced, so the reimport writes to a numbered
				// folder. Dispose clears the attribute again so the folder can be deleted.
				File.SetAttributes(run.PathOf(Layout), FileAttributes.ReadOnly);
				Assert.True(run.Run(false));
				Assert.True(File.Exists(run.PathOf("Content/Resources/PageLayouts/Notes_1/section1.flpgl")));
			}
		}

		/// <summary>
		/// The title page setting adds a First page, and the even/odd setting turns the odd header
		/// into Right and the even header into Left. First and even headers are always written but
		/// only show when asked for.
		/// </summary>
		[Theory]
		[InlineData(false, false, "odd", "Normal=odd")]
		[InlineData(true, false, "odd", "First=first;Normal=odd")]
		[InlineData(false, true, "odd", "Right=odd;Left=even")]
		[InlineData(false, false, "", null)] // an empty odd header and no first or even pages: no layout
		public void PageKindsFollowFirstPageAndEvenOddSettings(bool titlePage, bool evenOdd, string oddText, string expected)
		{
			string headers = Hf("hdr", "first", ImportRun.Para("first")) + Hf("hdr", "even", ImportRun.Para("even")) +
			                 Hf("hdr", "odd", oddText.Length > 0 ? ImportRun.Para(oddText) : "<w:p/>");
			string document = ImportRun.Document(ImportRun.Para("Body text") + Section(headers, titlePage ? "<w:titlePg/>" : ""), ImportRun.Styles,
			                                     evenOdd ? "<w:docPr><w:evenAndOddHeaders/></w:docPr>" : "");
			using (var run = new ImportRun("Notes", document))
			{
				run.ImportFile.GeneratePageLayouts = true;
				Assert.True(run.Run());

				// A null expectation means no page layout file is written at all.
				if (expected == null)
				{
					Assert.False(File.Exists(run.PathOf(Layout)));
					return;
				}
				XmlNodeList pages = run.Load(Layout).SelectNodes("//Page");
				// Each Page's name is paired with its header text, in document order.
				Assert.Equal(expected, string.Join(";", pages.Cast<XmlElement>().Select(p => p.GetAttribute("Name") + "=" + p.SelectSingleNode("Frame[@Flow='header']").InnerText.Trim())));
			}
		}

		[Fact]
		public void ContentHeightTakesLineSpacingRunSizeStyleSizeOrTwelvePoints()
		{
			// The Header style names itself in its own pPr. Its 10pt height still comes through
			// basedOn from Normal.
			string styles = ImportRun.Styles + "<w:style w:type=\"paragraph\" w:styleId=\"Header\"><w:basedOn w:val=\"Normal\"/><w:pPr><w:pStyle w:val=\"Header\"/></w:pPr></w:style>" +
			                "<w:style w:type=\"paragraph\" w:styleId=\"Spaced\"><w:basedOn w:val=\"Normal\"/><w:pPr><w:spacing w:line=\"480\" w:line-rule=\"auto\"/></w:pPr></w:style>" +
			                "<w:style w:type=\"paragraph\" w:styleId=\"Bare\"><w:basedOn w:val=\"Normal\"/></w:style>";
			// w:sz counts half-points (16 is 8pt), and w:line without a rule counts twentieths of
			// a point (360 is 18pt). The odd footer adds up to 12 + 12 + 10 + 12 = 46pt.
			string hf = Hf("hdr", "first", "<w:p><w:pPr><w:spacing w:line=\"360\"/></w:pPr><w:r><w:t>line</w:t></w:r></w:p>") +
			            Hf("hdr", "odd", ImportRun.Para("size", null, "<w:sz w:val=\"16\"/>")) +
			            Hf("hdr", "even", ImportRun.Para("style", "Header")) +
			            Hf("ftr", "odd", "<w:p><w:r><w:t>plain</w:t></w:r><w:r><w:t> text</w:t></w:r><w:r><w:fldChar w:fldCharType=\"begin\"/></w:r><w:r><w:br/></w:r><w:r><w:t>two</w:t></w:r></w:p><w:p/>" +
			               ImportRun.Para("bare", "Bare") + ImportRun.Para("unknown", "Missing")) +
			            Hf("ftr", "first", "<w:p><w:pPr><w:spacing w:line=\"360\" w:line-rule=\"auto\"/></w:pPr><w:r><w:rPr><w:sz w:val=\"16\"/></w:rPr><w:t>one</w:t></w:r><w:r><w:rPr><w:sz w:val=\"16\"/></w:rPr><w:t> line</w:t></w:r></w:p>" + ImportRun.Para("double", "Spaced"));
			// Heights are read straight from the WordML here, without an import run.
			var xml = new XmlDocument();
			xml.LoadXml(ImportRun.Document(Section(hf), styles));
			var word = new WordDocument(xml.DocumentElement);

			// line spacing 18pt; 8pt run plus 1pt above and below; Header based on Normal's 10pt; two lines of text runs, 12pt each (a paragraph's runs share a line,
			// field runs and empty paragraphs add nothing), a style of nothing but its base (Normal's 10pt) and an undefined style (12pt); 1.5 lines of 10pt runs and double lines of Normal's 10pt (the auto rule counts lines); no even footer
			Assert.Equal("18pt 10pt 10pt 46pt 35pt 0pt", string.Join(" ",
				word.GetContentHeight(Kind.HEADER, PageKind.FIRST, 0), word.GetContentHeight(Kind.HEADER, PageKind.ODD, 0),
				word.GetContentHeight(Kind.HEADER, PageKind.EVEN, 0), word.GetContentHeight(Kind.FOOTER, PageKind.ODD, 0),
				word.GetContentHeight(Kind.FOOTER, PageKind.FIRST, 0), word.GetContentHeight(Kind.FOOTER, PageKind.EVEN, 0)));
		}
	}
}
