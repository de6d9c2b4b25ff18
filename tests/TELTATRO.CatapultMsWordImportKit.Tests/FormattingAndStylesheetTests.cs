/*
 * Runs the Word import on small WordprocessingML bodies and checks the topic, project file and
 * stylesheets it writes. Each test builds an ImportRun from a document string, sets options on its
 * ImportFile, calls Run and reads the written files back through Load, Text, PathOf or the Css
 * helper. The reimport tests run the same ImportRun several times, swapping entries of
 * ImportFile.Files and changing files on disk between runs, so the order of those runs and changes
 * is part of what is checked.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.CssKit;
using Xunit;

namespace TELTATRO.CatapultMsWordImportKit.Tests
{
	/// <summary>Paragraph and run formatting, the Word styles as rules, the inline formatting options, languages; the stylesheets.</summary>
	public class FormattingAndStylesheetTests
	{
		/// <summary>
		/// Language property added to every run in Body, so the tests can check where the one
		/// language of the text ends up.
		/// </summary>
		const string De = "<w:lang w:val=\"DE\"/>";

		/// <summary>
		/// Shared input: a Heading1 paragraph whose text matches the Content/Setup.htm topic the
		/// tests read, then a centred and indented paragraph, formatted runs, a paragraph with an
		/// undefined style, and a bordered, shaded group around a note.
		/// </summary>
		static readonly string Body =
			ImportRun.Para("Setup", "Heading1") +
			"<w:p><w:pPr><w:jc w:val=\"center\"/><w:shd w:val=\"clear\" w:color=\"auto\" w:fill=\"auto\"/><w:spacing w:before=\"120\" w:after=\"0\"/><w:ind w:left=\"720\" w:first-line=\"360\"/></w:pPr><w:r><w:t>Centred</w:t></w:r></w:p>" +
			"<w:p><w:r><w:rPr>" + De + "</w:rPr><w:t>a </w:t></w:r><w:r><w:rPr><w:b/><w:i/><w:sz w:val=\"28\"/><w:color w:val=\"FF0000\"/>" + De + "</w:rPr><w:t>red</w:t></w:r>" +
			"<w:r><w:rPr><w:highlight w:val=\"yellow\"/>" + De + "</w:rPr><w:t>lit</w:t></w:r><w:r><w:rPr><w:u w:val=\"single\"/>" + De + "</w:rPr><w:t>under</w:t></w:r>" +
			"<w:r><w:rPr><w:vertAlign w:val=\"subscript\"/>" + De + "</w:rPr><w:t>2</w:t></w:r></w:p>" +
			"<w:p><w:pPr><w:pStyle w:val=\"Missing\"/></w:pPr><w:r><w:rPr>" + De + "</w:rPr><w:t>x </w:t></w:r><w:r><w:rPr><w:i/>" + De + "</w:rPr><w:t>one</w:t></w:r>" +
			"<w:r><w:rPr><w:b/>" + De + "</w:rPr><w:t> </w:t></w:r><w:r><w:rPr><w:i/>" + De + "</w:rPr><w:t>two</w:t></w:r></w:p>" +
			"<wx:pBdrGroup><wx:borders><wx:top wx:val=\"solid\" wx:bdrwidth=\"10\" wx:color=\"auto\"/></wx:borders><wx:shd wx:val=\"clear\" wx:bgcolor=\"E6E6E6\"/>" +
			ImportRun.Para("Note text") + "</wx:pBdrGroup>";

		/// <summary>
		/// Returns null when the node or its style attribute is absent, which the options test uses
		/// to expect no inline style at all.
		/// </summary>
		static string StyleOf(XmlDocument topic, string xpath)
		{
			return topic.SelectSingleNode(xpath + "/@style")?.Value;
		}

		/// <summary>
		/// Loads a stylesheet the import wrote under Content/Resources/Stylesheets so its rules can
		/// be looked up by element and class.
		/// </summary>
		static CssStylesheet Css(ImportRun run, string name)
		{
			var css = new CssStylesheet();
			css.Load(new Url(run.PathOf("Content/Resources/Stylesheets/" + name)));
			return css;
		}

		[Fact]
		public void FormattingBecomesInlineStylesAndWordStylesBecomeRules()
		{
			using (var run = new ImportRun("Manual", ImportRun.Document(Body)))
			{
				Assert.True(run.Run(false));

				XmlDocument topic = run.Load("Content/Setup.htm");
				Assert.Equal("text-align: center;margin-top: 6pt;text-indent: 18pt;margin-left: 36pt;", StyleOf(topic, "//p[.='Centred']"));
				// Font size is in half-points, so w:sz 28 becomes 14pt; the hex colour gains a
				// leading #.
				Assert.Equal("font-weight: bold;font-style: italic;font-size: 14pt;color: #FF0000;", StyleOf(topic, "//span[.='red']"));
				Assert.Equal("background-color: #FFFF00;", StyleOf(topic, "//span[.='lit']"));
				Assert.Equal("text-decoration: underline;", StyleOf(topic, "//span[.='under']"));
				Assert.Equal("2", topic.SelectSingleNode("//sub").InnerText);
				// The undefined style Missing still yields a paragraph, and its italic and bold
				// runs keep their text in order, spaces included.
				Assert.Equal("x one two", topic.SelectSingleNode("//p[starts-with(., 'x ')]").InnerText);
				Assert.Equal("border-top-style: solid;border-top-width: 1pt;border-top-color: black;background-color: #E6E6E6;", StyleOf(topic, "//p[.='Note text']"));
				// Every run carries DE, so here the language appears lowercased on the topic's
				// root.
				Assert.Equal("de", topic.DocumentElement.GetAttribute("xml:lang"));

				// The default paragraph and cell formatting and the Heading1 style come out as
				// rules in Import.css, with Heading1 mapped to h1 and class Heading_1.
				CssStylesheet css = Css(run, "Import.css");
				Assert.Equal("Arial", css.FindRule("p", null).LookupString("font-family"));
				Assert.Equal("10pt", css.FindRule("p", null).LookupString("font-size"));
				Assert.Equal("top", css.FindRule("td", null).LookupString("vertical-align"));
				Assert.Equal("16pt", css.FindRule("h1", "Heading_1").LookupString("font-size"));
				Assert.Equal("bold", css.FindRule("h1", "Heading_1").LookupString("font-weight"));
			}
		}

		/// <summary>
		/// Each row gives the inline option, whether legacy mapping runs without source styles, and
		/// the style expected on the centred paragraph; null means none.
		/// </summary>
		[Theory]
		[InlineData(InlineFormattingOption.AddCssStyles, false, "text-align: center;margin-top: 6pt;text-indent: 18pt;margin-left: 36pt;")]
		[InlineData(InlineFormattingOption.Remove, false, null)]
		[InlineData(InlineFormattingOption.AddCssStyles, true, null)]
		public void InlineFormattingOptions(InlineFormattingOption option, bool legacyWithoutSourceStyles, string centredStyle)
		{
			using (var run = new ImportRun("Manual", ImportRun.Document(Body)))
			{
				run.ImportFile.InlineFormatting = option;
				run.ImportFile.UseLegacyMappingBehavior = legacyWithoutSourceStyles;
				// Set as the opposite of the legacy flag, so the legacy row also turns source
				// styles off.
				run.ImportFile.PreserveSourceStyles = !legacyWithoutSourceStyles;
				Assert.True(run.Run());

				XmlDocument topic = run.Load("Content/Setup.htm");
				Assert.Equal(centredStyle, StyleOf(topic, "//p[.='Centred']"));
				// With inline styles kept, more than one element carries a style attribute; with
				// none expected, at most one does.
				Assert.Equal(centredStyle != null, topic.SelectNodes("//*[@style]").Count > 1);
				Assert.Equal(string.Empty, topic.DocumentElement.GetAttribute("xml:lang"));
				// In these runs the language lands on the project file Test.ctprj instead of the
				// topic.
				Assert.Equal("de", run.Load("Test.ctprj").DocumentElement.GetAttribute("xml:lang"));
			}
		}

		[Fact]
		public void ReimportReusesMasterStylesheetAndReplacesItsStaleStyles()
		{
			string other = ImportRun.Document(ImportRun.Para("Other", "Heading1"));
			using (var run = new ImportRun("Manual", ImportRun.Document(Body), "Other", other))
			{
				// Only Manual is imported first; the second document is imported later into the
				// same project.
				IUrl manual = run.ImportFile.Files[0], second = run.ImportFile.Files[1];
				run.ImportFile.Files.Remove(second);
				Assert.True(run.Run());

				// Saving under the new name Again.mswordimport lets the test check that the
				// stylesheet name does not follow the import file's name.
				run.ImportFile.Save(new Url(Path.Combine(run.Folder, "Again.mswordimport")));
				run.ImportFile.Files[0] = second;
				Assert.True(run.Run(false));
				// Raising the heading size in the styles from 32 to 40 half-points moves Heading1
				// from 16pt to 20pt on the next run.
				File.WriteAllText(manual.ToFileSystemPath(), ImportRun.Document(Body, ImportRun.Styles.Replace("\"32\"", "\"40\"")));
				run.ImportFile.Files[0] = manual;
				Assert.True(run.Run(false));
				Assert.True(run.Run(false));

				string text = run.Text("Content/Resources/Stylesheets/Import.css");
				// Exactly one meta comment per source document must remain after repeated runs,
				// and no 16pt rule may be left, so a reimport replaces a document's styles rather
				// than appending them.
				Assert.Single(Regex.Matches(text, Regex.Escape("/*<meta sourceDocument=\"" + manual.ToFileSystemPath() + "\" />*/")));
				Assert.Single(Regex.Matches(text, Regex.Escape("/*<meta sourceDocument=\"" + second.ToFileSystemPath() + "\" />*/")));
				Assert.Equal("20pt", Css(run, "Import.css").FindRule("h1", "Heading_1").LookupString("font-size"));
				Assert.DoesNotContain("16pt", text);
				Assert.False(File.Exists(run.PathOf("Content/Resources/Stylesheets/Again.css")));
				Assert.Equal("Resources/Stylesheets/Import.css", run.Load("Content/Setup.htm").SelectSingleNode("//head/link/@href").Value);
			}
		}

		[Fact]
		public void ImportStylesheetNewStylesheetAndReadOnlyMaster()
		{
			using (var run = new ImportRun("Manual", ImportRun.Document(Body), "Other", ImportRun.Document(ImportRun.Para("Other", "Heading1"))))
			{
				IUrl manual = run.ImportFile.Files[0], second = run.ImportFile.Files[1];
				string extra = Path.Combine(run.Folder, "extra.css");
				// A grouped selector and an @media block that the master must then contain
				// exactly, line endings included.
				File.WriteAllText(extra, "h1, h2\r\n{\r\n\tcolor: maroon;\r\n}\r\n@media print\r\n{\r\n\tp\r\n\t{\r\n\t\tfont-size: 9pt;\r\n\t}\r\n}\r\n");
				run.ImportFile.Stylesheet = new Url(extra);
				run.ImportFile.Files.Remove(second);
				Assert.True(run.Run());
				string master = run.Text("Content/Resources/Stylesheets/Import.css");
				Assert.Contains("h1, h2\r\n{\r\n\tcolor: maroon;\r\n}\r\n@media print\r\n{\r\n\tp\r\n\t{\r\n\t\tfont-size: 9pt;\r\n\t}\r\n}\r\n", master);

				run.ImportFile.Stylesheet = null;
				// With no extra stylesheet and CreateNewStylesheet set, the second document gets
				// Second.css, named after the saved import file, while the master stays unchanged.
				run.ImportFile.CreateNewStylesheet = true;
				run.ImportFile.Save(new Url(Path.Combine(run.Folder, "Second.mswordimport")));
				run.ImportFile.Files[0] = second;
				Assert.True(run.Run(false));
				Assert.Equal(master, run.Text("Content/Resources/Stylesheets/Import.css"));
				Assert.StartsWith("/*<meta sourceDocument=\"" + second.ToFileSystemPath(), run.Text("Content/Resources/Stylesheets/Second.css"));
				Assert.Equal("Resources/Stylesheets/Second.css", run.Load("Content/Other.htm").SelectSingleNode("//head/link/@href").Value);

				// A read-only master cannot be rewritten, so the import writes Import1.css instead
				// and links the topic to it.
				File.SetAttributes(run.PathOf("Content/Resources/Stylesheets/Import.css"), FileAttributes.ReadOnly);
				run.ImportFile.CreateNewStylesheet = false;
				run.ImportFile.Files[0] = manual;
				Assert.True(run.Run(false));
				Assert.Equal(master, run.Text("Content/Resources/Stylesheets/Import.css"));
				Assert.NotNull(Css(run, "Import1.css").FindRule("h1", "Heading_1"));
				Assert.Contains("Resources/Stylesheets/Import1.css", run.Text("Content/Setup.htm"));
			}
		}
	}
}
