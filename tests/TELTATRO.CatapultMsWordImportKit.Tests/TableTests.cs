/*
 * Tests how WordML tables become HTML tables under each TableStyleOption. Cell, Row and Table
 * build table fragments, and Import places them between a heading paragraph named Options and a
 * closing paragraph, then sets the option on the import file. Each test runs the import and
 * inspects the Options topic, and for some options the stylesheets written under
 * Resources/TableStyles. The caller owns the run that Import returns and disposes it in a using
 * block.
 */
using System.IO;
using System.Linq;
using System.Xml;
using TELTATRO.CoreKit;
using Xunit;

namespace TELTATRO.CatapultMsWordImportKit.Tests
{
	/// <summary>Tables, their spans, header rows, borders and shading, and the table style settings.</summary>
	public class TableTests
	{
		/// <summary>
		/// TableNormal is the default table style. TableGrid is based on it and adds single borders
		/// of size 4 with automatic colour, plus a first-row condition that adds bold text and
		/// CCCCCC shading. The header cell is expected to carry these borders as solid, 1pt, black.
		/// </summary>
		const string TableStyles = ImportRun.Styles +
			"<w:style w:type=\"table\" w:default=\"on\" w:styleId=\"TableNormal\"><w:name w:val=\"Normal Table\"/><w:tblPr><w:tblCellMar><w:left w:w=\"108\" w:type=\"dxa\"/></w:tblCellMar></w:tblPr></w:style>" +
			"<w:style w:type=\"table\" w:styleId=\"TableGrid\"><w:name w:val=\"Table Grid\"/><w:basedOn w:val=\"TableNormal\"/><w:tblPr><w:tblBorders>" +
			"<w:top w:val=\"single\" w:sz=\"4\" w:color=\"auto\"/><w:left w:val=\"single\" w:sz=\"4\" w:color=\"auto\"/><w:bottom w:val=\"single\" w:sz=\"4\" w:color=\"auto\"/>" +
			"<w:right w:val=\"single\" w:sz=\"4\" w:color=\"auto\"/><w:insideH w:val=\"single\" w:sz=\"4\" w:color=\"auto\"/><w:insideV w:val=\"single\" w:sz=\"4\" w:color=\"auto\"/></w:tblBorders></w:tblPr>" +
			"<w:tblStylePr w:type=\"firstRow\"><w:rPr><w:b/></w:rPr><w:tcPr><w:shd w:val=\"clear\" w:color=\"auto\" w:fill=\"CCCCCC\"/></w:tcPr></w:tblStylePr></w:style>";

		static string Cell(string text, string properties = "")
		{
			// Every cell is 1440 twips wide. Extra cell properties go inside tcPr after the width.
			return "<w:tc><w:tcPr><w:tcW w:w=\"1440\" w:type=\"dxa\"/>" + properties + "</w:tcPr>" + ImportRun.Para(text) + "</w:tc>";
		}

		static string Row(string cells, bool header = false)
		{
			// A header row carries tblHeader in its row properties.
			return "<w:tr>" + (header ? "<w:trPr><w:tblHeader/></w:trPr>" : string.Empty) + cells + "</w:tr>";
		}

		static string Table(string style, params string[] rows)
		{
			// Passing a null style leaves out tblStyle. The grid columns of 2880, 1440 and 1440
			// twips come out as the 144pt, 72pt and 72pt col widths asserted below.
			return "<w:tbl><w:tblPr>" + (style == null ? string.Empty : "<w:tblStyle w:val=\"" + style + "\"/>") + "<w:tblW w:w=\"0\" w:type=\"auto\"/></w:tblPr>" +
			       "<w:tblGrid><w:gridCol w:w=\"2880\"/><w:gridCol w:w=\"1440\"/><w:gridCol w:w=\"1440\"/></w:tblGrid>" + string.Concat(rows) + "</w:tbl>";
		}

		/// <summary>The options table of a guide: a header row, a row span, a column span, shading and vertical alignment.</summary>
		static readonly string Options = Table("TableGrid",
			Row(Cell("Option") + Cell("Default") + Cell("Meaning"), true),
			Row(Cell("verbose", "<w:vmerge w:val=\"restart\"/><w:vAlign w:val=\"center\"/>") + Cell("off", "<w:shd w:val=\"clear\" w:color=\"auto\" w:fill=\"FFFF99\"/>") + Cell("Prints more.")),
			Row(Cell("", "<w:vmerge/>") + Cell("Applies to every command.", "<w:gridSpan w:val=\"2\"/>")));

		static ImportRun Import(string tables, TableStyleOption option)
		{
			var run = new ImportRun("Manual", ImportRun.Document(ImportRun.Para("Options", "Heading1") + tables + ImportRun.Para("End."), TableStyles));
			run.ImportFile.TableStyles = option;
			return run;
		}

		[Fact]
		public void TableBecomesHeadBodyColumnsSpansAndStyledCells()
		{
			using (ImportRun run = Import(Options, TableStyleOption.UseProjectStyle))
			{
				Assert.True(run.Run());

				XmlNode table = run.Load("Content/Options.htm").SelectSingleNode("//table");
				// Each col width is the grid width divided by 20, so 2880 twips becomes 144pt.
				Assert.Equal(new[] { "width: 144pt;", "width: 72pt;", "width: 72pt;" }, table.SelectNodes("col/@style").Cast<XmlNode>().Select(a => a.Value));
				Assert.Equal(new[] { "Option", "Default", "Meaning" }, table.SelectNodes("thead/tr/th").Cast<XmlNode>().Select(th => th.InnerText.Trim()));
				Assert.Equal(2, table.SelectNodes("tbody/tr").Count);
				XmlNode verbose = table.SelectSingleNode("tbody/tr[1]/td[1]");
				Assert.Equal("verbose", verbose.InnerText.Trim());
				// The vmerge restart cell and the continuation cell below it collapse into one
				// cell with rowspan 2, and vAlign center becomes vertical-align: middle.
				Assert.Equal("2", verbose.Attributes["rowspan"].Value);
				Assert.Contains("vertical-align: middle;", verbose.Attributes["style"].Value);
				Assert.Contains("background-color: #FFFF99;", table.SelectSingleNode("tbody/tr[1]/td[2]/@style").Value);
				XmlNode spanned = table.SelectSingleNode("tbody/tr[2]/td");
				// The second body row keeps one td: the vmerge continuation is dropped, and
				// gridSpan 2 becomes colspan 2.
				Assert.Equal(1, table.SelectNodes("tbody/tr[2]/td").Count);
				Assert.Equal("Applies to every command.", spanned.InnerText.Trim());
				Assert.Equal("2", spanned.Attributes["colspan"].Value);
				string corner = table.SelectSingleNode("thead/tr/th[1]/@style").Value;
				Assert.Contains("border-top-style: solid;border-top-width: 1pt;border-top-color: black;", corner);
				Assert.Contains("border-left-style: solid;", corner);
				// Under UseProjectStyle the table class is the Word style id.
				Assert.Equal("TableGrid", table.Attributes["class"].Value);
			}
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void HeaderRowsAndMergedColumns(bool useHeaderRows)
		{
			// The hmerge restart and continuation cells become one cell with colspan 2, leaving
			// two body cells with mm.
			string merged = Table(null, Row(Cell("Name") + Cell("Value") + Cell("Unit"), true),
				Row(Cell("Wide", "<w:hmerge w:val=\"restart\"/>") + Cell("", "<w:hmerge/>") + Cell("mm")));
			using (ImportRun run = Import(merged + Table(null, Row(Cell("a") + Cell("b") + Cell("c")), Row(Cell("d") + Cell("e") + Cell("f"))), TableStyleOption.UseProjectStyle))
			{
				run.ImportFile.UseHeaderRows = useHeaderRows;
				Assert.True(run.Run());

				XmlNodeList tables = run.Load("Content/Options.htm").SelectNodes("//table");
				// The first table marks its header row with tblHeader, so it has three th cells
				// whatever the setting.
				Assert.Equal(3, tables[0].SelectNodes("thead/tr/th").Count);
				XmlNodeList cells = tables[0].SelectNodes("tbody/tr/td");
				Assert.Equal(2, cells.Count);
				Assert.Equal("2", cells[0].Attributes["colspan"].Value);
				// The second table has no tblHeader row; only with UseHeaderRows on does its first
				// row move into thead.
				Assert.Equal(useHeaderRows ? 1 : 0, tables[1].SelectNodes("thead/tr").Count);
				Assert.Equal(useHeaderRows ? 1 : 2, tables[1].SelectNodes("tbody/tr").Count);
			}
		}

		[Fact]
		public void ImportStylesWritesEachUsedTableStyleAndAppliesItInOrder()
		{
			using (ImportRun run = Import(Options + ImportRun.Para("Next:") + Table(null, Row(Cell("x") + Cell("y") + Cell("z"))), TableStyleOption.ImportStyles))
			{
				Assert.True(run.Run());

				XmlDocument topic = run.Load("Content/Options.htm");
				Assert.NotNull(topic.SelectSingleNode("//head/link[@href='Resources/TableStyles/TableGrid.css']"));
				XmlNodeList tables = topic.SelectNodes("//table");
				Assert.Equal("TableStyle-TableGrid", tables[0].Attributes["class"].Value);
				Assert.Equal("mc-table-style: url('Resources/TableStyles/TableGrid.css');", tables[0].Attributes["style"].Value);
				// The unstyled table gets the default TableNormal style.
				Assert.Equal("TableStyle-TableNormal", tables[1].Attributes["class"].Value);
				// Under ImportStyles the borders live in the stylesheet, so the cells keep only
				// their own properties, such as vertical alignment, and the header cell has no
				// style attribute at all.
				Assert.Equal("vertical-align: middle;", tables[0].SelectSingleNode("tbody/tr[1]/td[1]/@style").Value);
				Assert.Null(tables[0].SelectSingleNode("thead/tr/th[1]/@style"));

				string css = run.Text("Content/Resources/TableStyles/TableGrid.css");
				// The written stylesheet starts with a meta comment naming the source document and
				// version 1.
				Assert.StartsWith("/*<meta sourceDocument=\"" + Path.Combine(run.Folder, "Manual.xml") + "\" Version=\"1\" />*/", css);
				// Takes the mcTableHeadStyle block up to its first closing brace, where the
				// first-row bold and shading are expected.
				string head = css.Substring(css.IndexOf("mcTableHeadStyle")).Split('}')[0];
				Assert.Contains("font-weight: bold;", head);
				Assert.Contains("background-color: #CCCCCC;", head);
				Assert.True(File.Exists(run.PathOf("Content/Resources/TableStyles/TableNormal.css")));
			}
		}

		[Fact]
		public void CustomTableStyleIsCopiedAndAppliedToEveryTable()
		{
			using (ImportRun run = Import(Options + ImportRun.Para("Next:") + Table(null, Row(Cell("x") + Cell("y") + Cell("z"))), TableStyleOption.UseCustomStyle))
			{
				string custom = Path.Combine(run.Folder, "Fancy.css");
				// The custom stylesheet declares version 3, which the copy keeps while the source
				// document is added to its meta comment.
				File.WriteAllText(custom, "/*<meta Version=\"3\" />*/\nmcTableStyle\n{\n\tborder-top-style: double;\n}\n");
				run.ImportFile.TableStyleSheet = new Url(custom);
				Assert.True(run.Run());

				XmlDocument topic = run.Load("Content/Options.htm");
				// Both tables take the custom style, including the one that names TableGrid.
				Assert.Equal(new[] { "TableStyle-Fancy", "TableStyle-Fancy" }, topic.SelectNodes("//table/@class").Cast<XmlNode>().Select(a => a.Value));
				Assert.NotNull(topic.SelectSingleNode("//head/link[@href='Resources/TableStyles/Fancy.css']"));
				string css = run.Text("Content/Resources/TableStyles/Fancy.css");
				Assert.StartsWith("/*<meta sourceDocument=\"" + Path.Combine(run.Folder, "Manual.xml") + "\" Version=\"3\" />*/", css);
				Assert.Contains("border-top-style: double;", css);
			}
		}

		[Fact]
		public void RemoveInlineStylesKeepsOnlyStructure()
		{
			using (ImportRun run = Import(Options, TableStyleOption.RemoveInlineStyles))
			{
				Assert.True(run.Run());

				XmlNode table = run.Load("Content/Options.htm").SelectSingleNode("//table");
				// The union matches col elements and every style attribute inside the table, so
				// the empty result means neither is written. The rowspan structure is still kept.
				Assert.Empty(table.SelectNodes("col | .//@style").Cast<XmlNode>());
				Assert.Equal("2", table.SelectSingleNode("tbody/tr[1]/td[1]/@rowspan").Value);
			}
		}
	}
}
