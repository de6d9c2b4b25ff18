using System.Linq;
using System.Xml;
using Xunit;

namespace TELTATRO.CatapultMsWordImportKit.Tests
{
	/// <summary>Word lists become nested ul/ol lists, with bullets and numbers as list styles or as custom text.</summary>
	public class ListTests
	{
		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void ListsBecomeBulletedAndNumberedLists(bool useListBullets)
		{
			// List 1 uses definition 0 (bullets) and list 2 uses definition 1 (numbers).
			string lists = Bullets(0) + Def(1, Level(0, 0, "%1.")) + List(1, 0) + List(2, 1);
			XmlNode body = Import(lists, ImportRun.Para("Check:") + Item("One", 0, 1, "·") + Item("Better", 1, 1, "o") + Item("Two", 0, 1, "·") +
			                             ImportRun.Para("Steps:") + Item("Get", 0, 2, "1.") + Item("Run", 0, 2, "2.") + Item("Stop", 0, 2, "3.") + ImportRun.Para("Done."), useListBullets);

			Assert.Equal("h1'Lists' p'Check:' ul(li(p'One' ul(li(p'Better'))) li(p'Two')) p'Steps:' ol(li(p'Get') li(p'Run') li(p'Stop')) p'Done.'", Shape(body));
			// The list-style-type of each ul and ol, in document order.
			string[] types = body.SelectNodes("//ul|//ol").Cast<XmlElement>().Select(e => e.GetAttribute("style").Split("list-style-type: ")[1].Split(';')[0]).ToArray();
			if (useListBullets)
			{
				Assert.Equal(new[] { "disc", "circle", "decimal" }, types);
				Assert.Equal("1", body.SelectSingleNode("ol/@start").Value);
				Assert.Null(body.SelectSingleNode("//span"));
			}
			else
			{
				// With list bullets off, lists show no marker, and the label Word wrote is kept as
				// a span followed by a space.
				Assert.Equal(new[] { "none", "none", "none" }, types);
				Assert.Null(body.SelectSingleNode("ol/@start"));
				Assert.Equal("o ", body.SelectSingleNode("ul/li/ul/li/p/span").InnerText);
				Assert.Equal("2. ", body.SelectSingleNode("ol/li[2]/p/span").InnerText);
			}
		}

		[Fact]
		public void LevelsNestAndCloseAndOverridesApplyToTheirLevel()
		{
			// The nfc values map to labels: 0 gives "1.", 4 gives "a)", 2 gives "i." and 23 gives
			// a bullet. Each level's label shows only its own number.
			string outline = Def(0, Level(0, 0, "%1.") + Level(1, 4, "%2)") + Level(2, 2, "%3."));
			// List 3 shares definition 0 but restarts at 1, and its level 1 becomes a bullet.
			string restart = "<w:lvlOverride w:ilvl=\"0\"><w:startOverride w:val=\"1\"/></w:lvlOverride><w:lvlOverride w:ilvl=\"1\">" + Level(1, 23, "o") + "</w:lvlOverride>";
			XmlNode body = Import(outline + Bullets(9) + List(1, 0) + List(2, 9) + List(3, 0, restart),
			                      Item("1", 0, 1, "1.") + Item("a", 1, 1, "a)") + Item("i", 2, 1, "i.") + Item("2", 0, 1, "2.") + Item("b", 1, 1, "a)") + Item("o", 1, 2, "o") + Item("3", 0, 1, "3.") +
			                      ImportRun.Para("Then") + Item("x", 0, 3, "1.") + Item("y", 1, 3, "o") + ImportRun.Para("End"));

			// Two levels close at once; a list of another kind on a nested level goes into the parent item; an override replaces its level only.
			Assert.Equal("h1'Lists' ol(li(p'1' ol(li(p'a' ol(li(p'i'))))) li(p'2' ol(li(p'b')) ul(li(p'o'))) li(p'3')) p'Then' ol(li(p'x' ul(li(p'y')))) p'End'", Shape(body));
		}

		[Fact]
		public void ListContinuesAfterNonListParagraphs()
		{
			// The 720 indent matches level 0's item indent, so the paragraph stays in its item. An
			// ilfo of 0 marks a paragraph with no list.
			XmlNode body = Import(Def(0, Level(0, 0, "%1.")) + List(1, 0),
			                      Item("1", 0, 1, "1.") + "<w:p><w:pPr><w:ind w:left=\"720\"/></w:pPr><w:r><w:t>more</w:t></w:r></w:p>" + Item("2", 0, 1, "2.") + ImportRun.Para("Between") +
			                      Item("3", 0, 1, "3.") + "<w:p><w:pPr><w:listPr><w:ilvl w:val=\"0\"/><w:ilfo w:val=\"0\"/></w:listPr></w:pPr><w:r><w:t>unnumbered</w:t></w:r></w:p>" + Item("4", 0, 1, "4."));

			// An indented paragraph stays in its item; a plain or unnumbered one ends the list, which goes on at its number.
			Assert.Equal("h1'Lists' ol(li(p'1' p'more') li(p'2')) p'Between' ol(li(p'3')) p'unnumbered' ol(li(p'4'))", Shape(body));
			// Each ol opened after a break starts at the number its first item shows.
			Assert.Equal(new[] { "1", "3", "4" }, Starts(body));
		}

		[Fact]
		public void StartNumbersComeFromCustomListText()
		{
			string lists = string.Empty, items = string.Empty;
			// Worked values from the label text: "c)" and "(C)" give 3, "iv." 4, "XIV." 14, "bb)"
			// 26 + 2 = 28, and "CDXIV." 414.
			int[] formats = { 0, 4, 3, 2, 1, 4, 1 };
			string[] texts = { "7.", "c)", "(C)", "iv.", "XIV.", "bb)", "CDXIV." };
			for (int n = 0; n < formats.Length; n++)
			{
				// A definition and list per format, with a plain paragraph after each item, so
				// every item opens its own ol.
				lists += Def(n, Level(0, formats[n], "%1.")) + List(n + 1, n);
				items += Item("item", 0, n + 1, texts[n]) + ImportRun.Para("text");
			}
			// Nested labels as Word writes them: the nested lists start at their own number, not at 11 or 21.
			lists += Def(7, Level(0, 0, "%1.") + Level(1, 0, "%1.%2.")) + List(8, 7);
			items += Item("Prepare", 0, 8, "1.") + Item("Unpack", 1, 8, "1.1.") + Item("Check", 1, 8, "1.2.") + Item("Install", 0, 8, "2.") + Item("Connect", 1, 8, "2.1.");
			XmlNode body = Import(lists, items);

			// past z Word repeats the letter: bb is 28
			Assert.Equal(new[] { "7", "3", "3", "4", "14", "28", "414", "1", "1", "1" }, Starts(body));
			Assert.Null(body.SelectSingleNode("//span"));
		}

		[Fact]
		public void IndentsAndTabsThatWordLeavesOutSetNoMargin()
		{
			// the parent level has no left indent, a label no tab after it, a list of no known definition no tabs; an unknown style is no list style
			string lists = Def(0, Level(0, 0, "%1.").Replace(" w:left=\"720\"", string.Empty) + Level(1, 0, "%2.")) + List(1, 0);
			// Removing wTabAfter leaves the label with no tab after it. List 9 has no definition.
			XmlNode body = Import(lists, Item("One", 0, 1, "1.") + Item("Nested", 1, 1, "1.") + Item("Two", 0, 1, "2.").Replace(" wx:wTabAfter=\"270\"", string.Empty) + ImportRun.Para("Then") +
			                             Item("Local", 0, 9, "*").Replace(" wx:wTabBefore=\"360\" wx:wTabAfter=\"270\"/>", "/><wx:font wx:val=\"Symbol\"/>") +
			                             Item("Unknown", 0, 9, "-").Replace("<w:pPr>", "<w:pPr><w:pStyle w:val=\"Missing\"/>"), false);

			Assert.Equal("h1'Lists' ol(li(p'One' ol(li(p'Nested'))) li(p'Two')) p'Then' ul(li(p'Local' p'Unknown'))", Shape(body));
			// With no indent on the parent level, the nested list takes level 1's whole 1440
			// twentieths, which is 72pt.
			Assert.EndsWith("margin-left: 72pt;", body.SelectSingleNode("ol/li/ol/@style").Value);
			Assert.Null(body.SelectSingleNode("ol/li[2]/p/span/@style"));
			Assert.Equal("list-style-type: disc;", body.SelectSingleNode("ul/@style").Value);
		}

		[Fact]
		public void SplitInsideAListContinuesItAndLeavesWhatFollowsOutside()
		{
			string lists = Bullets(0) + Def(1, Level(0, 0, "%1.")) + List(1, 0) + List(2, 1);
			string table = "<w:tbl><w:tblGrid><w:gridCol w:w=\"2000\"/></w:tblGrid><w:tr><w:tc><w:p><w:r><w:t>Cell</w:t></w:r></w:p></w:tc></w:tr></w:tbl>";
			string body = ImportRun.Para("Lists", "Heading1") + ImportRun.Para("Check:") + Item("A computer", 0, 1, "·") + Item("8 GB is better", 1, 1, "o") +
			              "<w:p><w:pPr><w:ind w:left=\"1440\"/></w:pPr><w:r><w:t>or more</w:t></w:r></w:p>" + Item("A connection", 0, 1, "·") + ImportRun.Para("Then:") +
			              Item("Download it", 0, 2, "1.") + Item("Run it", 0, 2, "2.") + ImportRun.Para("Reference", "Heading1") + table + ImportRun.Para("Done.");
			using (var run = new ImportRun("Manual", ImportRun.Document(body, ImportRun.Styles, "<w:lists>" + lists + "</w:lists>")))
			{
				// With the minimum off, a maximum of 20 characters splits the document into
				// several topics inside the lists.
				run.ImportFile.UseMinCharLimit = false;
				run.ImportFile.MaxCharLimit = 20;
				Assert.True(run.Run());

				// Topics are read in TOC order.
				string[] topics = run.Load("Project/TOCs/Import.fltoc").SelectNodes("//TocEntry/@Link").Cast<XmlNode>()
					.Select(link => Shape(run.Load(link.Value.TrimStart('/')).SelectSingleNode("//body"))).ToArray();
				// Each topic goes on with the list it starts in (its last item emptied, so the numbering goes on); what follows a list stays after it.
				Assert.Equal(new[]
				{
					"h1'Lists' p'Check:' ul(li(p'A computer'))",
					"ul(li(ul(li(p'8 GB is better' p'or more'))))",
					"ul(li(ul(li())) li(p'A connection')) p'Then:' ol(li(p'Download it'))",
					"ol(li() li(p'Run it')) h1'Reference' table'' p'Done.'"
				}, topics);
			}
		}

		#region Helpers

		static string Bullets(int id)
		{
			return Def(id, Level(0, 23, "\uF0B7") + Level(1, 23, "o"));
		}

		static string Def(int id, string levels)
		{
			return "<w:listDef w:listDefId=\"" + id + "\">" + levels + "</w:listDef>";
		}

		static string Level(int ilvl, int nfc, string text)
		{
			// The left indent grows 720 twentieths (36pt) per level: 720 at level 0, 1440 at level
			// 1.
			return "<w:lvl w:ilvl=\"" + ilvl + "\"><w:start w:val=\"1\"/><w:nfc w:val=\"" + nfc + "\"/><w:lvlText w:val=\"" + text + "\"/><w:pPr><w:ind w:left=\"" + 720 * (ilvl + 1) + "\" w:hanging=\"360\"/></w:pPr></w:lvl>";
		}

		static string List(int ilfo, int listDef, string overrides = "")
		{
			return "<w:list w:ilfo=\"" + ilfo + "\"><w:ilst w:val=\"" + listDef + "\"/>" + overrides + "</w:list>";
		}

		/// <summary>A list paragraph as Word writes it: its level, its list and the list text it shows.</summary>
		static string Item(string text, int ilvl, int ilfo, string listText)
		{
			// wx:t is the label Word computed. Tests remove its tab attributes by exact text, so
			// this string must keep that form.
			return "<w:p><w:pPr><w:listPr><w:ilvl w:val=\"" + ilvl + "\"/><w:ilfo w:val=\"" + ilfo + "\"/><wx:t wx:val=\"" + listText + "\" wx:wTabBefore=\"360\" wx:wTabAfter=\"270\"/></w:listPr>" +
			       "<w:ind w:left=\"" + 720 * (ilvl + 1) + "\" w:hanging=\"360\"/></w:pPr><w:r><w:t>" + text + "</w:t></w:r></w:p>";
		}

		static XmlNode Import(string lists, string body, bool useListBullets = true)
		{
			// The first heading is "Lists", so the topic is Content/Lists.htm.
			using (var run = new ImportRun("Manual", ImportRun.Document(ImportRun.Para("Lists", "Heading1") + body, ImportRun.Styles, "<w:lists>" + lists + "</w:lists>")))
			{
				run.ImportFile.UseListBullets = useListBullets;
				Assert.True(run.Run());
				// The loaded document stays in memory, so the body is still usable after the
				// folder is deleted.
				return run.Load("Content/Lists.htm").SelectSingleNode("//body");
			}
		}

		/// <summary>The element tree under the node: lists and items with their children, other elements with their own text.</summary>
		static string Shape(XmlNode node)
		{
			// Only direct text children count, trimmed. Spans and other inline elements within a
			// paragraph add nothing.
			return string.Join(" ", node.ChildNodes.OfType<XmlElement>().Select(e => e.Name == "ul" || e.Name == "ol" || e.Name == "li"
				? e.Name + "(" + Shape(e) + ")"
				: e.Name + "'" + string.Concat(e.ChildNodes.OfType<XmlText>().Select(t => t.Value)).Trim() + "'"));
		}

		static string[] Starts(XmlNode body)
		{
			// "//" searches the whole document, not only below the node given.
			return body.SelectNodes("//ol/@start").Cast<XmlNode>().Select(a => a.Value).ToArray();
		}

		#endregion
	}
}
