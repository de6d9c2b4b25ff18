/*
 * Tests three things: the importer's queries over the styles a document defines and uses, the
 * round trip of an import file's settings through save and load, and which files remain after an
 * import. Each import test builds a WordML document in an ImportRun and either stops at Prepare,
 * to question the MsWordImporter, or does a full Run. The settings test writes and reads in its
 * own temporary folder, which the finally block removes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TELTATRO.CoreKit;
using Xunit;

namespace TELTATRO.CatapultMsWordImportKit.Tests
{
	/// <summary>The wizard's style queries, the import file, the clean-up.</summary>
	public class StyleQueryImportFileAndCleanUpTests
	{
		/// <summary>
		/// Note indents by 360 twips, and Plain has no name element. BodyText has both a name and a
		/// UI name and is centred. FootnoteText and FootnoteReference are marked semiHidden.
		/// </summary>
		const string MoreStyles =
			"<w:style w:type=\"paragraph\" w:styleId=\"Note\"><w:name w:val=\"Note\"/><w:pPr><w:ind w:left=\"360\"/></w:pPr></w:style>" +
			"<w:style w:type=\"paragraph\" w:styleId=\"Plain\"/>" +
			"<w:style w:type=\"paragraph\" w:styleId=\"BodyText\"><w:name w:val=\"body text\"/><wx:uiName wx:val=\"Body Text\"/><w:pPr><w:jc w:val=\"center\"/></w:pPr></w:style>" +
			"<w:style w:type=\"paragraph\" w:styleId=\"Header\"><w:name w:val=\"header\"/><wx:uiName wx:val=\"Header\"/></w:style>" +
			"<w:style w:type=\"paragraph\" w:styleId=\"FootnoteText\"><w:name w:val=\"footnote text\"/><w:semiHidden/></w:style>" +
			"<w:style w:type=\"character\" w:styleId=\"Strong\"><w:name w:val=\"Strong\"/><w:rPr><w:b/></w:rPr></w:style>" +
			"<w:style w:type=\"character\" w:styleId=\"FootnoteReference\"><w:name w:val=\"footnote reference\"/><w:semiHidden/></w:style>";

		static string Body()
		{
			// The paragraphs use five paragraph styles and two character styles, so the assertions
			// below show which of them the importer reports as used.
			return ImportRun.Para("Start", "Heading1") + ImportRun.Para("Mind", "Note", "<w:rStyle w:val=\"Strong\"/>") + ImportRun.Para("Bare", "Plain") +
			       ImportRun.Para("Top", "Header") + ImportRun.Para("Small", "FootnoteText", "<w:rStyle w:val=\"FootnoteReference\"/>");
		}

		[Fact]
		public void UsedStylesTheirCssAndHeadingMappings()
		{
			using (var run = new ImportRun("Manual", ImportRun.Document(Body(), ImportRun.Styles + MoreStyles)))
			{
				MsWordImporter importer = run.Prepare();
				// Only Heading 1, Note and Plain are expected: Header and FootnoteText are used in
				// the body but are not reported. Plain, which has no name, is reported by its id.
				Assert.Equal(new[] { "Heading 1", "Note", "Plain" }, importer.GetUsedParagraphStyles());
				// FootnoteReference is used in a run but is not reported; only Strong is.
				Assert.Equal(new[] { "Strong" }, importer.GetUsedCharacterStyles());
				// The indent of 360 twips, divided by 20 twips per point, gives the 18pt margin.
				Assert.Equal("margin-left: 18pt;", importer.GetCssStylesForWordStyle("Note").ToString());

				run.ImportFile.ParagraphStylesMap["Note"] = new KeyValuePair<string, string>("p.Note", "CSS");
				// The Note mapping set just before survives, and the only addition is Heading 1,
				// so the map ends with two entries.
				importer.AssureMappedParagraphStyles(run.ImportFile);
				Assert.Equal(new KeyValuePair<string, string>("h1.Heading 1", "Heading"), run.ImportFile.ParagraphStylesMap["Heading 1"]);
				Assert.Equal(2, run.ImportFile.ParagraphStylesMap.Count);

				run.ImportFile.ParagraphStylesMap.Remove("Heading 1");
				run.ImportFile.PreserveMappedStyles = false;
				// With PreserveMappedStyles off, the Heading 1 entry that is added again is a
				// plain h1 of kind Normal rather than h1.Heading 1 of kind Heading.
				importer.AssureMappedParagraphStyles(run.ImportFile);
				Assert.Equal(new KeyValuePair<string, string>("h1", "Normal"), run.ImportFile.ParagraphStylesMap["Heading 1"]);
			}
		}

		[Fact]
		public void StyleLookupsByIdUiNameAndName()
		{
			string other = ImportRun.Document(ImportRun.Para("Other", "Heading1"));
			using (var run = new ImportRun("Manual", ImportRun.Document(Body(), ImportRun.Styles + MoreStyles), "Other", other))
			{
				MsWordImporter importer = run.Prepare();
				// One style can be looked up by its id, by its UI name or by its lower-case name.
				foreach (string name in new[] { "BodyText", "Body Text", "body text" })
					Assert.Equal("text-align: center;", importer.GetCssStylesForWordStyle(name).ToString());
				// With the second document also using Heading1, every spelling returns the
				// MultiplePropertyValue.Shared instance instead of a CSS value.
				foreach (string name in new[] { "Heading1", "Heading 1", "heading 1" })
					Assert.Same(MultiplePropertyValue.Shared, importer.GetCssStylesForWordStyle(name));
				// An unknown style name yields null rather than an exception.
				Assert.Null(importer.GetCssStylesForWordStyle("Missing"));
			}
		}

		[Fact]
		public void ImportFileRoundTripsItsSettingsRelativeToItself()
		{
			// A unique folder keeps parallel runs apart.
			string folder = Path.Combine(Path.GetTempPath(), "importfile-" + Guid.NewGuid().ToString("N"));
			try
			{
				var file = new CatapultImportWordFile();
				file.SetDefaults();
				Assert.Equal("(continued in {title})", file.ContinuedLinkFormat);
				Assert.Equal(10000, file.MaxCharLimit);

				file.ProjectName = "Docs";
				file.UseLegacyMappingBehavior = true;
				file.PreserveSourceStyles = false;
				file.InlineFormatting = InlineFormattingOption.Remove;
				file.TableStyles = TableStyleOption.UseCustomStyle;
				file.PageBreaks = PageBreakOption.Ignore;
				file.FilenameLength = 20;
				file.ParagraphStylesMap["Note"] = new KeyValuePair<string, string>("p.Note", "CSS");
				file.CharacterStylesMap["Strong"] = new KeyValuePair<string, string>("b", null);
				file.Files.Add(new Url(folder + "/docs/Guide.xml"));
				file.GeneratedFiles.Add(new KeyValuePair<IUrl, DateTime>(new Url(folder + "/out/Guide.htm"), new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc)));
				file.NewTopicStyles.Add("Heading 1");
				file.Stylesheet = new Url(folder + "/extra.css");
				file.TableStyleSheet = new Url(folder + "/Table.css");
				file.Save(new Url(folder + "/a/Import.mswordimport"));
				// Listed files are saved relative to the import file, so a document in docs/ is
				// written as ../docs/ from the a/ subfolder.
				Assert.Contains("<Url Path=\"../docs/Guide.xml\" />", File.ReadAllText(folder + "/a/Import.mswordimport"));

				var loaded = new CatapultImportWordFile();
				Assert.True(loaded.TryLoad(new Url(folder + "/a/Import.mswordimport")));
				// Saving the loaded file one level higher rewrites its relative paths, and the
				// table stylesheet becomes just Table.css.
				loaded.Save(new Url(folder + "/Import.mswordimport"));
				Assert.True(loaded.TryLoad(new Url(folder + "/Import.mswordimport")));
				Assert.Contains("TableStyleSheet=\"Table.css\"", File.ReadAllText(folder + "/Import.mswordimport"));

				Assert.Equal("Docs", loaded.ProjectName);
				// The flag set through PreserveSourceStyles is checked here through
				// PreserveStyles.
				Assert.False(loaded.PreserveStyles);
				Assert.Equal(InlineFormattingOption.Remove, loaded.InlineFormatting);
				Assert.Equal(TableStyleOption.UseCustomStyle, loaded.TableStyles);
				Assert.Equal(PageBreakOption.Ignore, loaded.PageBreaks);
				Assert.Equal(20, loaded.FilenameLength);
				Assert.Equal(new KeyValuePair<string, string>("p.Note", "CSS"), loaded.ParagraphStylesMap["Note"]);
				Assert.Equal(new KeyValuePair<string, string>("b", null), loaded.CharacterStylesMap["Strong"]);
				Assert.Equal(new Url(folder + "/docs/Guide.xml"), loaded.Files[0]);
				Assert.Equal(new Url(folder + "/out/Guide.htm"), loaded.GeneratedFiles[0].Key);
				// The timestamp is compared after ToUniversalTime, so the check does not depend on
				// the kind the loaded value carries.
				Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc), loaded.GeneratedFiles[0].Value.ToUniversalTime());
				Assert.Equal(new[] { "Heading 1" }, loaded.NewTopicStyles);
				Assert.Equal(new Url(folder + "/extra.css"), loaded.Stylesheet);
				Assert.Equal(new Url(folder + "/Table.css"), loaded.TableStyleSheet);

				// a file without them leaves no stylesheet or new-topic styles of the one loaded before
				File.WriteAllText(folder + "/Bare.mswordimport", "<MsWordImport />");
				Assert.True(loaded.TryLoad(new Url(folder + "/Bare.mswordimport")));
				Assert.Null(loaded.Stylesheet);
				Assert.Empty(loaded.NewTopicStyles);

				File.WriteAllText(folder + "/Broken.mswordimport", "<MsWordImport");
				// A malformed file and a missing file both make TryLoad return false.
				Assert.False(loaded.TryLoad(new Url(folder + "/Broken.mswordimport")));
				Assert.False(loaded.TryLoad(new Url(folder + "/Missing.mswordimport")));
			}
			finally
			{
				Directory.Delete(folder, true);
			}
		}

		[Fact]
		public void CleanUpDeletesOnlyTheTemporaryWordML()
		{
			using (var run = new ImportRun("Manual", ImportRun.Document(ImportRun.Para("Overview", "Heading1"))))
			{
				Assert.True(run.Run());
				// After a successful run the temporary WordML is gone, while the source document
				// and the topic named after its heading remain.
				Assert.False(File.Exists(run.WordML[0].ToFileSystemPath()));
				Assert.True(File.Exists(run.ImportFile.Files[0].ToFileSystemPath()));
				Assert.True(File.Exists(run.PathOf("Content/Overview.htm")));
			}
		}
	}
}
