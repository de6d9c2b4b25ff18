/*
 * Builds WordML bodies that use fields, bookmarks, hyperlinks, notes and drawing content, imports
 * them with ImportRun and checks the topic XHTML and Import.css. Elements outside XHTML, such as
 * keywords, cross-references and footnotes, are looked up through the T prefix bound to the
 * TorbeTra schema namespace. Stylesheet text is compared after removing "\r", so the assertions
 * hold for either line ending.
 */
using System.Xml;
using Xunit;

namespace TELTATRO.CatapultMsWordImportKit.Tests
{
	/// <summary>Hyperlinks, bookmarks, fields, notes, keywords, symbols, tabs, text boxes and bordered groups.</summary>
	public class ReferenceTests
	{
		/// <summary>
		/// Builds a complex field the way Word writes one: a begin run, the instruction padded with
		/// spaces, a separate run, a result run and an end run, five runs in all.
		/// </summary>
		static string Field(string code, string result)
		{
			return "<w:r><w:fldChar w:fldCharType=\"begin\"/></w:r><w:r><w:instrText> " + code + " </w:instrText></w:r><w:r><w:fldChar w:fldCharType=\"separate\"/></w:r>" +
			       "<w:r><w:t>" + result + "</w:t></w:r><w:r><w:fldChar w:fldCharType=\"end\"/></w:r>";
		}

		/// <summary>
		/// The start and end annotations share one id; only the start carries the bookmark name,
		/// and the text run between them is what the bookmark covers.
		/// </summary>
		static string Bookmark(int id, string name, string text)
		{
			return "<aml:annotation aml:id=\"" + id + "\" w:type=\"Word.Bookmark.Start\" w:name=\"" + name + "\"/><w:r><w:t>" + text + "</w:t></w:r>" +
			       "<aml:annotation aml:id=\"" + id + "\" w:type=\"Word.Bookmark.End\"/>";
		}

		[Fact]
		public void ImportWritesLinksKeywordsSymbolsTextBoxesAndBorderedGroups()
		{
			// The first paragraph combines an XE field with an empty result, a hyperlink with a
			// screen tip, a Symbol-font character and a 360-wide tab. The next paragraphs hold a
			// bold symbol run, a text box inside a VML shape, a border group around two
			// paragraphs, and an INDEX field whose end run sits in the following paragraph.
			string body = ImportRun.Para("Start", "Heading1") +
			              "<w:p><w:r><w:t>Visit</w:t></w:r>" + Field("XE \"Visiting\"", "") + "<w:hlink w:dest=\"https://example.org/\" w:screenTip=\"The site\"><w:r><w:t>the site</w:t></w:r></w:hlink>" +
			              "<w:r><w:sym w:font=\"Symbol\" w:char=\"F061\"/></w:r><w:r><w:tab wx:wTab=\"360\"/><w:t>tabbed</w:t></w:r></w:p>" +
			              "<w:p><w:r><w:t>Go</w:t></w:r><w:r><w:rPr><w:b/><wx:sym wx:font=\"Wingdings\" wx:char=\"F0E0\"/></w:rPr><w:sym w:font=\"Wingdings\" w:char=\"F0E0\"/></w:r><w:r><w:t>on</w:t></w:r></w:p>" +
			              "<w:p><w:r><w:pict><v:shape style=\"width:180pt;height:36pt\"><v:textbox><w:txbxContent>" + ImportRun.Para("Boxed") + "</w:txbxContent></v:textbox></v:shape></w:pict></w:r></w:p>" +
			              "<wx:pBdrGroup><wx:borders><wx:top wx:val=\"solid\" wx:bdrwidth=\"10\" wx:color=\"auto\"/></wx:borders>" + ImportRun.Para("Framed") + ImportRun.Para("Twice") + "</wx:pBdrGroup>" +
			              "<w:p><w:pPr><w:pStyle w:val=\"IndexHeading\"/></w:pPr>" + Field("INDEX \\c \"2\"", "I").Replace("<w:r><w:fldChar w:fldCharType=\"end\"/></w:r>", "") + "</w:p>" +
			              "<w:p><w:pPr><w:pStyle w:val=\"Index1\"/></w:pPr><w:r><w:t>Visiting, 1</w:t></w:r><w:r><w:fldChar w:fldCharType=\"end\"/></w:r></w:p>";
			// Word's index heading and index 1 styles are declared so that the two index
			// paragraphs refer to known style IDs.
			string styles = ImportRun.Styles + "<w:style w:type=\"paragraph\" w:styleId=\"IndexHeading\"><w:name w:val=\"index heading\"/></w:style>" +
			                "<w:style w:type=\"paragraph\" w:styleId=\"Index1\"><w:name w:val=\"index 1\"/></w:style>";
			using (var run = new ImportRun("Manual", ImportRun.Document(body, styles)))
			{
				Assert.True(run.Run());

				XmlDocument topic = run.Load("Content/Start.htm");
				var ns = new XmlNamespaceManager(topic.NameTable);
				ns.AddNamespace("T", "http://www.teltatro.com/Schemas/TorbeTra.xsd");
				XmlNode para = topic.SelectSingleNode("//body/p[a]");
				// The keyword must be the paragraph's first child element, with its term taken
				// from the XE instruction.
				Assert.Equal("Visiting", para.SelectSingleNode("*[1][self::T:keyword]/@term", ns).Value);
				Assert.Equal("The site", para.SelectSingleNode("a[@href='https://example.org/']/@title").Value);
				// The Symbol character F061 comes out as "a" inside a span that sets the Symbol
				// font.
				Assert.Equal("a", para.SelectSingleNode("span[@style='font-family: Symbol;']").InnerText);
				// The tab becomes four no-break spaces placed before the text that follows it.
				Assert.EndsWith("\u00a0\u00a0\u00a0\u00a0tabbed", para.InnerText);
				Assert.Equal("on", topic.SelectSingleNode("//body/p[starts-with(., 'Go')]").LastChild.Value); // not inside the bold symbol's span
				Assert.Contains("width: 180pt;", topic.SelectSingleNode("//div[p='Boxed']/@style").Value);
				// Both paragraphs of the border group must sit in the same div, which carries the
				// top border style.
				Assert.Contains("border-top-style: solid;", topic.SelectSingleNode("//div[p='Framed' and p='Twice']/@style").Value);
				// The INDEX field spans two paragraphs, yet it becomes one index proxy, and the
				// generated entry text "Visiting, 1" is dropped.
				Assert.NotNull(topic.SelectSingleNode("//T:indexProxy", ns));
				Assert.DoesNotContain("Visiting, 1", topic.OuterXml);
			}
		}

		/// <summary>
		/// Bookmarks in two documents, each becoming its own topic, check link targets across
		/// topics and within a topic.
		/// </summary>
		[Fact]
		public void BookmarkLinksArePatchedToWhereTheyLandAndUnusedBookmarksRemoved()
		{
			string first = ImportRun.Para("Alpha", "Heading1") +
			               "<w:p><w:hlink w:dest=\"Second.xml\" w:bookmark=\"Far\"><w:r><w:t>far</w:t></w:r></w:hlink><w:hlink w:bookmark=\"Near\"><w:r><w:t>near</w:t></w:r></w:hlink></w:p>" +
			               "<w:p>" + Bookmark(1, "Near", "Here") + Bookmark(2, "Unused", "Alone") + "</w:p>";
			// Both documents use bookmark id 1, so ids have to be told apart per document.
			string second = ImportRun.Para("Beta", "Heading1") + "<w:p>" + Bookmark(1, "Far", "There") + "</w:p>";
			using (var run = new ImportRun("First", ImportRun.Document(first), "Second", ImportRun.Document(second)))
			{
				Assert.True(run.Run());

				XmlDocument alpha = run.Load("Content/Alpha.htm");
				// The link names the WordML file Second.xml, but it must end up at the topic made
				// from that file, Beta.htm, and keep the bookmark as its fragment.
				Assert.Equal("Beta.htm#Far", alpha.SelectSingleNode("//a[.='far']/@href").Value);
				Assert.Equal("#Near", alpha.SelectSingleNode("//a[.='near']/@href").Value);
				Assert.NotNull(alpha.SelectSingleNode("//a[@name='Near']"));
				// The Unused anchor is removed while its text stays, which is why the paragraph
				// still reads "HereAlone".
				Assert.Null(alpha.SelectSingleNode("//a[@name='Unused']"));
				Assert.Equal("HereAlone", alpha.SelectSingleNode("//p[a[@name='Near']]").InnerText);
				Assert.NotNull(run.Load("Content/Beta.htm").SelectSingleNode("//p/a[@name='Far']"));
			}
		}

		[Fact]
		public void FieldsBecomeCrossReferencesAndLinks()
		{
			// The bookmark sits inside the heading, so the topic is named "Setting up". Two REF
			// fields, one complex and one simple, point at it, along with a PAGEREF and two
			// HYPERLINK fields.
			string body = "<w:p><w:pPr><w:pStyle w:val=\"Heading1\"/></w:pPr>" + Bookmark(1, "Setup", "Setting up") + "</w:p>" +
			              "<w:p>" + Field("REF Setup \\h", "stale") + Field("PAGEREF Setup \\h", "7") + "</w:p>" +
			              "<w:p><w:fldSimple w:instr=\" REF Setup \\h \"><w:r><w:t>simple</w:t></w:r></w:fldSimple></w:p>" +
			              "<w:p>" + Field("HYPERLINK \"https://example.org/a\" \\o \"A tip\"", "out") + Field("HYPERLINK \\l \"Setup\"", "in") + "</w:p>";
			using (var run = new ImportRun("Manual", ImportRun.Document(body)))
			{
				Assert.True(run.Run());

				XmlDocument topic = run.Load("Content/Setting up.htm");
				var ns = new XmlNamespaceManager(topic.NameTable);
				ns.AddNamespace("T", "http://www.teltatro.com/Schemas/TorbeTra.xsd");
				XmlNodeList paraText = topic.SelectNodes("//T:xref[@class='ParaTextOnly']", ns);
				// Both REF forms become ParaTextOnly cross-references showing the bookmarked
				// paragraph's text, not the stale field result.
				Assert.Equal(2, paraText.Count);
				Assert.Equal("Setting up", paraText[0].InnerText);
				Assert.Equal("Setting up", paraText[1].InnerText);
				Assert.Equal("#Setup", ((XmlElement)paraText[0]).GetAttribute("href"));
				// PAGEREF becomes a PageNumberOnly cross-reference whose text is the {page}
				// placeholder, not the "7" result Word stored.
				Assert.Equal("{page}", topic.SelectSingleNode("//T:xref[@class='PageNumberOnly']", ns).InnerText);
				Assert.Equal("A tip", topic.SelectSingleNode("//a[.='out' and @href='https://example.org/a']/@title").Value);
				// HYPERLINK \l turns into a fragment link within the topic, and \o supplies the
				// title.
				Assert.Equal("#Setup", topic.SelectSingleNode("//a[.='in']/@href").Value);
				Assert.NotNull(topic.SelectSingleNode("//a[@name='Setup']"));

				string css = run.Text("Content/Resources/Stylesheets/Import.css");
				// Each cross-reference class gets a stylesheet rule whose mc-format matches its
				// placeholder.
				Assert.Contains("TorbeTra|xref.ParaTextOnly\n{\n\tmc-format: {paratext};", css.Replace("\r", ""));
				Assert.Contains("TorbeTra|xref.PageNumberOnly\n{\n\tmc-format: {page};", css.Replace("\r", ""));
			}
		}

		[Fact]
		public void NotesTakeTheDocumentsNumberFormatsAndNoteStyle()
		{
			// FootnoteText is based on Normal but sets a size of 16 half-points, which the
			// stylesheet check later expects as 8pt.
			string styles = ImportRun.Styles + "<w:style w:type=\"paragraph\" w:styleId=\"FootnoteText\"><w:name w:val=\"footnote text\"/><w:basedOn w:val=\"Normal\"/><w:rPr><w:sz w:val=\"16\"/></w:rPr></w:style>";
			// Footnotes ask for upper-letter numbering; the empty endnotePr gives endnotes the
			// format the stylesheet writes as {r}.
			string docPr = "<w:docPr><w:footnotePr><w:numFmt w:val=\"upper-letter\"/></w:footnotePr><w:endnotePr/></w:docPr>";
			string body = ImportRun.Para("Notes", "Heading1") +
			              "<w:p><w:r><w:t>Said</w:t></w:r><w:r><w:footnote>" + ImportRun.Para("Foot.", "FootnoteText") + "</w:footnote></w:r>" +
			              "<w:r><w:endnote>" + ImportRun.Para("End.") + "</w:endnote></w:r></w:p>";
			using (var run = new ImportRun("Manual", ImportRun.Document(body, styles, docPr)))
			{
				Assert.True(run.Run());

				XmlDocument topic = run.Load("Content/Notes.htm");
				var ns = new XmlNamespaceManager(topic.NameTable);
				ns.AddNamespace("T", "http://www.teltatro.com/Schemas/TorbeTra.xsd");
				// Notes are told apart by class, footnote or endnote, on the same footnote
				// element.
				Assert.Equal("Foot.", topic.SelectSingleNode("//T:footnote[@class='footnote']", ns).InnerText.Trim());
				Assert.Equal("End.", topic.SelectSingleNode("//T:footnote[@class='endnote']", ns).InnerText.Trim());

				string css = run.Text("Content/Resources/Stylesheets/Import.css").Replace("\r", "");
				Assert.Contains("TorbeTra|footnote.footnote\n{\n\tmc-footnote-comment-format: {A};\n\tmc-footnote-format: {A};", css);
				Assert.Contains("TorbeTra|footnote.endnote\n{\n\tmc-footnote-position: endnote;\n\tmc-footnote-comment-format: {r};", css);
				// Only the text from the FootnoteText rule onward is searched, so the 8pt must
				// come from that rule or a later one. If the rule is missing, IndexOf returns -1
				// and Substring throws.
				Assert.Contains("font-size: 8pt;", css.Substring(css.IndexOf("span.FootnoteText")));
			}
		}
	}
}
