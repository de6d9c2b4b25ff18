using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Xml;

using TELTATRO.CatapultProjectKit;
using TELTATRO.CoreKit;
using TELTATRO.CssKit;
using TELTATRO.HtmlKit;
using TELTATRO.MsWordKit;
using TELTATRO.XmlKit;
using TELTATRO.XmlFormatKit;
using TELTATRO.XmlTableStyleKit;



namespace TELTATRO.CatapultMsWordImportKit
{
    /// Imports a MS Word document to HTML
    public partial class MsWordImporter : ImporterBase
    {
        #region Methods

        /// Parses a Word table style
        private void ParseTableStyle( string styleId, XmlNode node, CssStylesheet tableStyle )
        {
            // Create CSS for separator (inside borders)
            CssRulesetItem separator = new CssRulesetItem();

            // Create CSS for the body of the table 
            CssRulesetItem body = new CssRulesetItem();
            // Every table style yields mcTableStyle from the outer borders, one rule per
            // recognised conditional block, mcTableBodyStyle and mcTableColumnStyle. The body rule
            // starts with span 1 and collects run properties, inside horizontal borders and cell
            // properties from all children.
            body.AddGeneric("span", "1");

            // Check all nodes
            foreach (XmlNode child in node.ChildNodes)
            {
                // Run properties
                // #### It is probably bad form to fetch this data from the table style 
                // as it differs from how we treat other table style props like cell margins
                // and table borders that we do not convert to CSS.  However, text format
                // data seems to be consistent thoughout. ####
                if (child.Name == "w:rPr")
                    ParseRunProperties(child, true, ref body);


                // Table properties
                if (child.Name == "w:tblPr")
                {
                    // Table borders
                    XmlNode tableBorders = child.LookupDecendant("w:tblBorders");
                    // Each border child is parsed three ways. Outer sides go into tsBorder,
                    // insideH into a rule merged into body, and insideV into separator, which ends
                    // up in the column rule. mcTableStyle is emitted only when w:tblBorders
                    // exists.
                    if (tableBorders != null)
                    {
                        // Set CSS for table
                        CssRulesetItem tsBorder = new CssRulesetItem();
                        CssRulesetItem tsInsideHborder = new CssRulesetItem();
                        foreach (XmlNode border in tableBorders.ChildNodes)
                        {
                            ParseBorderNode(border, "w:", ref tsBorder);
                            ParseInsideBorderNode(border, "insideH", "w:", ref tsInsideHborder);
                            ParseInsideBorderNode(border, "insideV", "w:", ref separator);
                        }
                        // Add cell separator for inside horizontal styles
                        if (tsInsideHborder.Items.Count > 0)
                            body.Add(tsInsideHborder);

                        // Add CSS for table
                        tsBorder.AddSelectors("mcTableStyle");
                        tsBorder.Add("Name", styleId);
                        tableStyle.Add(tsBorder);
                    }
                }


                // Table cell properties
                if (child.Name == "w:tcPr")
                {
                    // Parse cell properties
                    ParseTableCellProperties(child, ref body, false, false);
                }


                // Conditional block formatting
                if (child.Name == "w:tblStylePr")
                {

                    // Conditional block type: Specifies that this conditional formatting
                    // description specifies the formatting to apply to the header row or 
                    // header column of the table. Whether this formatting applies to the
                    // header row or column depends on the surrounding table look (tblLook) 
                    // attributes, and the heading regions.
                    string conditionalFormatType = child.GetAttributeString("w:type");
                    // Types other than firstRow, lastRow, firstCol, lastCol, band1Horz and
                    // band1Vert produce no rule.
                    if (!string.IsNullOrEmpty(conditionalFormatType))
                    {

                        // Create CSS for header
                        CssRulesetItem styles = new CssRulesetItem();

                        // Check all nodes
                        foreach (XmlNode propertiesNode in child.ChildNodes)
                        {
                            // Run properties
                            if (propertiesNode.Name == "w:rPr")
                                ParseRunProperties(propertiesNode, true, ref styles);

                            // Table cell properties
                            if (propertiesNode.Name == "w:tcPr")
                            {
                                // Set default type and class for all Xhtml options
                                string tableStyleName = null;
                                string tableStyleClass = null;

                                // Set CSS for a "header" row in a table
                                CssRulesetItem headerTableCellStyle = new CssRulesetItem();
                                // The conditional rule is built only when a w:tcPr child is
                                // reached. A w:tblStylePr without one emits nothing, even when it
                                // has run properties.
                                headerTableCellStyle.Add(body);
                                headerTableCellStyle.Add(styles);
                                ParseTableCellProperties(propertiesNode, ref headerTableCellStyle, false, false);


                                //************************* Starting from xhtml here ***********************
                                #region Header row
                                if (conditionalFormatType == "firstRow")
                                {
                                    // Only the header row's bottom border survives, as a
                                    // separator. ConvertBorderToSeparatorStyle drops every other
                                    // border-* declaration from this rule.
                                    tableStyleName = "Header";
                                    tableStyleClass = "mcTableHeadStyle";

                                    // Update CSS-rule
                                    ConvertBorderToSeparatorStyle(headerTableCellStyle, "bottom");
                                }
                                #endregion


                                #region Footer row
                                if (conditionalFormatType == "lastRow")
                                {
                                    // Only the footer row's top border survives, as a separator.
                                    tableStyleName = "Footer";
                                    tableStyleClass = "mcTableFootStyle";


                                    // Update CSS-rule
                                    ConvertBorderToSeparatorStyle(headerTableCellStyle, "top");
                                }
                                #endregion


                                #region Header column
                                if (conditionalFormatType == "firstCol")
                                {
                                    tableStyleName = "Header";
                                    tableStyleClass = "mcTableColumnStyle";

                                    // Type of block
                                    // Specifies how to convert "blocks" to numeric values in logical characters per inch (lcpi)
                                    // for columns and also when paginating.
                                    //    Header - This block is treated as a table header.  Its text will
                                    //             always be included in the numeric calculation.
                                    //    Footer - This block is treated as a table footer.  Its text is
                                    //             never included it the numeric calculation.
                                    //    Manual - The blocks text is always included in the numeric calculation.
                                    //    Automatic - The number of characters in the block isn't included in the 
                                    //                calculation unless the block is also in the table header rows. 

                                    headerTableCellStyle.AddGeneric("type", "Header");
                                }
                                #endregion


                                #region Footer column
                                // lastCol shares mcTableColumnStyle with firstCol and is named
                                // Footer, but its type is Manual.
                                if (conditionalFormatType == "lastCol")
                                {
                                    tableStyleName = "Footer";
                                    tableStyleClass = "mcTableColumnStyle";

                                    // Type of block
                                    // Specifies how to convert "blocks" to numeric values in logical characters per inch (lcpi)
                                    // for columns and also when paginating.
                                    //    Header - This block is treated as a table header.  Its text will
                                    //             always be included in the numeric calculation.
                                    //    Footer - This block is treated as a table footer.  Its text is
                                    //             never included it the numeric calculation.
                                    //    Manual - The blocks text is always included in the numeric calculation.
                                    //    Automatic - The number of characters in the block isn't included in the 
                                    //                calculation unless the block is also in the table header rows. 

                                    headerTableCellStyle.AddGeneric("type", "Manual");
                                }
                                #endregion


                                #region Band 1 horizontal
                                if (conditionalFormatType == "band1Horz")
                                {
                                    // Horizontal banding in table styles

                                    tableStyleName = "HorizontalBand";
                                    tableStyleClass = "mcTableBodyStyle";

                                    // Type of block
                                    // Specifies how to convert "blocks" to numeric values in logical characters per inch (lcpi)
                                    // for columns and also when paginating.
                                    //    Header - This block is treated as a table header.  Its text will
                                    //             always be included in the numeric calculation.
                                    //    Footer - This block is treated as a table footer.  Its text is
                                    //             never included it the numeric calculation.
                                    //    Manual - The blocks text is always included in the numeric calculation.
                                    //    Automatic - The number of characters in the block isn't included in the 
                                    //                calculation unless the block is also in the table header rows. 

                                    headerTableCellStyle.AddGeneric("type", "Automatic");
                                }
                                #endregion


                                #region Band 1 vertical
                                if (conditionalFormatType == "band1Vert")
                                {
                                    // Vertical banding in table styles
                                    // Create a table column style (a CSS-rule) that represent the vertical banding

                                    tableStyleName = "VerticalBand";
                                    tableStyleClass = "mcTableColumnStyle";

                                    // Type of block
                                    // Specifies how to convert "blocks" to numeric values in logical characters per inch (lcpi)
                                    // for columns and also when paginating.
                                    //    Header - This block is treated as a table header.  Its text will
                                    //             always be included in the numeric calculation.
                                    //    Footer - This block is treated as a table footer.  Its text is
                                    //             never included it the numeric calculation.
                                    //    Manual - The blocks text is always included in the numeric calculation.
                                    //    Automatic - The number of characters in the block isn't included in the 
                                    //                calculation unless the block is also in the table header rows. 
                                    headerTableCellStyle.AddGeneric("type", "Manual");
                                }
                                #endregion
                                //************************* End starting from xhtml here ***********************

                                // Add all found CSS to the master style sheet
                                if (!string.IsNullOrEmpty(tableStyleName))
                                {
                                    // Selector and name are added after all declarations, and only
                                    // for a recognised type.
                                    headerTableCellStyle.AddSelectors(tableStyleClass);
                                    headerTableCellStyle.Add("name", tableStyleName);
                                    tableStyle.Add(headerTableCellStyle);
                                }

                            }
                        }
                    }
                }
            }


            #region Body

            // Create CSS-rule for the body 
            body.AddSelectors("mcTableBodyStyle");
            // The body rule is always emitted, even when the style defines nothing for it.
            body.Add("name", "Body");
            tableStyle.Add(body);

            #endregion


            #region Column

            // Create CSS-rule for columns that has design borders 
            CssRulesetItem column = new CssRulesetItem();
            // The column rule is always emitted. The inside vertical border is attached only when
            // one was parsed.
            column.Add("span", "1");
            column.Add("type", "Automatic");
            if (separator.Items.Count > 0)
                column.Add(separator);

            // Add CSS-rule to the master style sheet
            column.AddSelectors("mcTableColumnStyle");
            column.Add("Name", "Column");
            tableStyle.Add(column);

            #endregion
        }


        /// Converts border CSS styles to separator CSS styles
        private void ConvertBorderToSeparatorStyle(CssRulesetItem ruleset, string sideToConvert)
        {
            //Convert table borders to separator
            for (int i = 0; i < ruleset.Declarations.Count; i++)
            {
                // Get the declarration value
                CssDeclarationItem decl = ruleset.Declarations[i];

                // Get the value of the declaration
                string declarations = decl.Name;

                // Check if we found border as declarations
                if (declarations.StartsWith("border-"))
                {
                    // Temporary variable for the new declaration that we will add to the CSS-rule
                    CssDeclarationItem tempDecl = null;

                    // Check declaration type
                    // Separator style: solid, none, dotted, dashed
                    if (declarations.EqualsIgnoreCase("border-" + sideToConvert + "-style"))
                        tempDecl = CssDeclarationItem.Create("separator-style");


                    // Separator width
                    if (declarations.EqualsIgnoreCase("border-" + sideToConvert + "-width"))
                        tempDecl = CssDeclarationItem.Create("separator-width");


                    // Separator color
                    if (declarations.EqualsIgnoreCase("border-" + sideToConvert + "-color"))
                        tempDecl = CssDeclarationItem.Create("separator-color");


                    // Checl if we found a new declaration that we will add to the CSS
                    if (tempDecl != null)
                    {
                        // Set the value for the new declaration
                        tempDecl.Value = decl.Value;

                        // Add new declaration to the CSS-rule
                        ruleset.Declarations.Add(tempDecl);
                    }

                    // Remove old declaration (border) from the CSS-rule
                    ruleset.Declarations.Remove(decl);
                    // Every border-* declaration is removed, not only the chosen side's; the
                    // chosen side's style, width and color survive as separator-*. i-- compensates
                    // for the removal. The separator-* entries appended at the end are visited
                    // too, but they do not start with border- and stay. For example, with side
                    // bottom, border-bottom-width 1pt plus border-left-color leave only
                    // separator-width 1pt.
                    i--;
                }
            }
        }


        /// Computes the column span for a table cell and returns it and style info if needed
        private int ComputeColumnSpanForTableCell(XmlNode cell, ref CssRulesetItem styles)
        {
            // Find the parent row
            XmlNode row = cell;
            // Walks up from the merge property to its row. Reaching w:body first returns -1.
            while (row.Name != "w:tr" && row.Name != "w:body")
                row = row.ParentNode;


            // Check if we where able to find row
            if (row.Name == "w:body")
                return -1;


            // Initalize counter that counter cells in this row
            int cellCounter = 0;

            // Initialize counter that counts columns where hmerged cells are used
            int columnCounter = 1;

            // Get the tableInfo for the current table
            TableInfo tableInfo = mTableInfoStack.Peek();

            // Initiate pointer to the "new" cell
            XmlNode newCell = null;

            // Loop inside row to find cell
            foreach (XmlNode rChild in row.ChildNodes)
            {
                // Search table cells
                if (rChild.Name == "w:tc")
                {
                    // Increment cell counter
                    cellCounter++;


                    // Check if we found the cell
                    if (tableInfo.CellCount < cellCounter)
                    {
                        // Stop at the first following cell that is not merged
                        if (rChild.LookupDecendant("w:hmerge") == null)
                            break;


                        // Save pointer
                        newCell = rChild;


                        // Increment column counter
                        columnCounter++;

                    }
                }
            }


            // Check if we found new cell
            if (newCell != null)
            {
                // Get borders
                XmlNode tcBorders = newCell.LookupDecendant("w:tcBorders");
                // newCell is the last of the consecutive cells after position CellCount that carry
                // w:hmerge, and the span is 1 plus their count. With CellCount 2 and cells c1, c2
                // (restart), c3 and c4 (hmerge), c5 (none), the span is 3 and newCell is c4. The
                // right border comes from that last cell. It falls back to the table's
                // w:tblBorders right only when the cell has w:tcBorders without w:right.
                if (tcBorders != null)
                {
                    // Set left borders
                    XmlNode rightBorderNode = tcBorders.LookupChild("w:right");
                    if (rightBorderNode != null)
                    {
                        // Parse
                        ParseBorderNode(rightBorderNode, "w:", ref styles);
                    }
                    else
                    {
                        // Get row value
                        tcBorders = row.ParentNode.LookupDecendant("w:tblBorders");
                        if (tcBorders != null)
                        {
                            rightBorderNode = tcBorders.LookupChild("w:right");
                            if (rightBorderNode != null)
                            {
                                // Parse
                                ParseBorderNode(rightBorderNode, "w:", ref styles);
                            }
                        }
                    }
                }

            }

            // Return
            return columnCounter;
        }


        /// Computed the row span for a table cell
        private int ComputeRowSpanForTableCell(XmlNode cell, ref CssRulesetItem styles)
        {
            // Find the parent table
            XmlNode table = cell;
            // Walks up to the table. Reaching w:body first returns -1.
            while (table.Name != "w:tbl" && table.Name != "w:body")
                table = table.ParentNode;


            // Check if we where able to find table
            if (table.Name == "w:body")
                return -1;


            // Initalize counter that counts rows in this table
            int rowCounter = 0;

            // Initialize counter that counts how many rows we use vertical span for
            int rowSpanCounter = 1;

            // Get the tableInfo for the current table
            TableInfo tableInfo = mTableInfoStack.Peek();

            // Initiate a pointer to the "new" cell
            XmlNode newCell = null;
            // Rows up to RowCount are skipped. In each later row, the cell at position CellCount
            // is examined: a vmerge continuation adds one to the span, while a missing vmerge or a
            // restart ends the whole search. A row with fewer cells than CellCount is passed over
            // without stopping.
            bool stopSearch = false;

            // Loop inside table to find cell
            foreach (XmlNode tChild in table.ChildNodes)
            {
                // Search table rows
                if (tChild.Name == "w:tr")
                {
                    // Increment row counter
                    rowCounter++;

                    // Check if we the cell could be found on this row
                    if (rowCounter > tableInfo.RowCount)
                    {
                        // Initialize counter that counts cells in this row
                        int cellCounter = 0;

                        // Loop inside row
                        foreach (XmlNode rChild in tChild.ChildNodes)
                        {
                            // Search table cells
                            if (rChild.Name == "w:tc")
                            {
                                // Increment cell counter
                                cellCounter++;


                                // Check if we found cell
                                if (cellCounter == tableInfo.CellCount)
                                {
                                    // Check if cell is vmerged
                                    XmlNode vmerge = rChild.LookupDecendant("w:vmerge");
                                    if (vmerge == null || vmerge.GetAttributeString("w:val") == "restart")
                                    {
                                        // Hmm, no element not the right current cell, we need to exit
                                        stopSearch = true;
                                        break;
                                    }


                                    // Save pointer
                                    newCell = rChild;


                                    // Increment column counter
                                    rowSpanCounter++;

                                    break;
                                }
                            }
                        }


                        // Check if should stop search
                        if (stopSearch)
                            break;
                    }
                }
            }


            // Check if we found new cell
            if (newCell != null)
            {
                // Get borders
                XmlNode tcBorders = newCell.LookupDecendant("w:tcBorders");
                // The bottom border comes from the last continued cell. It falls back to the
                // table's bottom border only when that cell has w:tcBorders without w:bottom.
                if (tcBorders != null)
                {
                    // Set bottom borders
                    XmlNode bottomBorderNode = tcBorders.LookupChild("w:bottom");
                    if (bottomBorderNode != null)
                    {
                        // Parse
                        ParseBorderNode(bottomBorderNode, "w:", ref styles);
                    }
                    else
                    {
                        // Set
                        tcBorders = table.LookupDecendant("w:tblBorders");
                        if (tcBorders != null)
                        {
                            // Get bottom border
                            bottomBorderNode = tcBorders.LookupChild("w:bottom");
                            if (bottomBorderNode != null)
                            {
                                // Parse
                                ParseBorderNode(bottomBorderNode, "w:", ref styles);
                            }
                        }
                    }
                }

            }

            // Return
            return rowSpanCounter;
        }


        /// Parses a table cell margin (left, right, top, bottom)
        private void ParseCellMargin(XmlNode cellMargin, ref CssRulesetItem styles)
        {
            // Name without the w: prefix
            string name = cellMargin.Name.Substring(2);

            // Create CSS padding name
            string padding = string.Format("padding-{0}", name);

            // Channel to the pared
            ParseCellMargin(cellMargin, padding, ref styles);
        }


        /// Parses a table cell margin (left, right, top, bottom)
        private void ParseCellMargin(XmlNode cellMargin, string padding, ref CssRulesetItem styles)
        {
            // Get margin a a double
            double margin = cellMargin.GetAttributeDouble("w:w");


            // Check if we had value for the attribute
            if (!margin.Equals(double.NaN))
                styles.Set(padding, ConvertTwipsToPoints(margin), null);
        }


        /// <summary>
        /// Parses an XmlNode and creates a table in the target Xml document.
        /// </summary>
        /// <param name="node">The node to parse.</param>
        private void ParseTable(XmlNode node)
        {
            // Per-table flags are reset at the start of every table.
            mTableBorders = false;
            mTableBodySetOnce = false;
            RemoveLeftoverListsFromStacks();

            // Create the table
            XmlElement table = mTargetDoc.CreateElement("table");
            XmlNode parent = mBlockStack.Peek();


            // Handle tables directly after other tables
            if (parent.LastChild != null && parent.LastChild.Name == "table")
            {
                // Append a paragraph in between the tables
                XmlElement emptyParagraph = mTargetDoc.CreateElement("p");
                // A table directly after another table gets a paragraph holding a non-breaking
                // space in between.
                emptyParagraph.InnerXml = "&#160;";
                parent.AppendChild(emptyParagraph);
            }


            // Append table and create a new block
            parent.AppendChild(table);

            // Push current xml node to the stack. This is where all tableCell elements needs to be added.
            mBlockStack.Push(table);


            // Push new table info on table info stack
            TableInfo tableInfo = new TableInfo();
            // The TableInfo on top of the stack holds the row and cell positions that the span
            // computations and ParseTableRow read. It is popped when the table ends.
            mTableInfoStack.Push(tableInfo);

            // Create CSS
            CssRulesetItem styles = new CssRulesetItem();

            // Check if we are on the first table row
            bool firstRow = true;

            XmlElement tableHead = null;
            XmlElement tableBody = null;
            foreach (XmlNode tChild in node.ChildNodes)
            {
                // Skip whitespace
                if (tChild.NodeType != XmlNodeType.SignificantWhitespace)
                {
                    // Table properties
                    if (tChild.Name == "w:tblPr")
                    {
                        if (PreserveWordStyles)
                            ParseTableProperties(tChild, ref styles);
                    }

                    // Table grid
                    // This is where a table gets its column widths 
                    else if (tChild.Name == "w:tblGrid")
                    {
                        // mColumnWidths is reset for each grid. It stays empty when widths are not
                        // written, that is, for auto-fit tables or when PreserveTableStyles is
                        // off.
                        mColumnWidths = new List<double>();
                        // For auto fit table, setting column width is not needed.
                        if (PreserveTableStyles && !AutoFitTables)
                            ParseTableGrid(tChild);
                    }
                    else
                    {
                        // Check if we have first table row
                        if (firstRow)
                        {
                            // On the first child that is neither w:tblPr nor w:tblGrid, a
                            // w:tblHeader two levels down (row, trPr, tblHeader) marks a header
                            // row. Only this first child is checked here.
                            foreach (XmlNode rChild in tChild.ChildNodes)
                            {
                                foreach (XmlNode trChild in rChild.ChildNodes)
                                {
                                    // Check for tblHeader               
                                    if (trChild.Name == "w:tblHeader")
                                        mSetNewHeaderRow = true;
                                }
                            }

                            // Reset bool
                            firstRow = false;
                        }


                        // Check if we should start new header
                        if (mSetNewHeaderRow)
                        {
                            // Add new table-head block
                            tableHead = mTargetDoc.CreateElement("thead");
                            // A thead holds one row: it is popped after the next row is parsed.
                            // Clearing mTableBodySetOnce makes the next non-header row open a
                            // tbody.
                            mBlockStack.Peek().AppendChild(tableHead);
                            mBlockStack.Push(tableHead);

                            // Set table header flags
                            mTableHeaderSet = true;
                            mTableBodySetOnce = false;
                            mSetNewHeaderRow = false;
                        }
                        else
                        {
                            // Check if we should add body (only once and only if we have rows)
                            if (!mTableBodySetOnce)
                            {
                                // The tbody is created for the first non-header child, and later
                                // children reuse it.
                                tableBody = mTargetDoc.CreateElement("tbody");
                                mBlockStack.Peek().AppendChild(tableBody);

                                mBlockStack.Push(tableBody);

                                mTableBodySetOnce = true;
                            }
                        }


                        // Table rows
                        if (tChild.Name == "w:tr")
                        {
                            // Only the table's final child node counts as the last row.
                            // mTableBodySetOnce is saved before ParseTableRow and restored
                            // afterwards, so whatever the row's content does to the flag, this
                            // table gets at most one tbody.
                            bool notLastRow = !(node.ChildNodes[node.ChildNodes.Count - 1] == tChild);

                            // Remember last state
                            bool previousState = mTableBodySetOnce;

                            // Parse row
                            ParseTableRow(tChild, notLastRow);

                            // Restore state
                            mTableBodySetOnce = previousState;


                            // Check if we should close header
                            if (mTableHeaderSet && tableHead == mBlockStack.Peek())
                            {
                                // Remove block from table header
                                mBlockStack.Pop();

                                mTableHeaderSet = false;
                            }
                        }

                        // Not a tr (comments etc)
                        else
                            ParseNode(tChild);
                    }
                }
            }


            // Check if we should close body
            if (mTableBodySetOnce && tableBody == mBlockStack.Peek())
                mBlockStack.Pop();


            // Check if we should apply style
            if (PreserveTableStyles)
            {
                // We only want to add collapse if the table does not have a style
                if (string.IsNullOrEmpty(table.GetAttributeString("class")))
                    styles.Set("border-collapse", "collapse");


                // If we do not have a primaryselector then we need to add an inline style ourselves
                if (styles.PrimarySelector == null && styles.Declarations.Count > 0)
                    table.SetAttribute("style", styles.ToString());
            }


            // Apply the first pending table style to the table
            if (mTableStylesUsed && mUsedTableStyles.Count > 0)
            {
                // Get current table style url
                XmlTableStyle currentStyle;
                // Only the first entry of mUsedTableStyles is applied. It is removed only when
                // ImportTableStyleSheets is set; otherwise the same style is applied to every
                // table.
                mPendingTableStyles.TryGetValue(mUsedTableStyles[0], out currentStyle);

                if (currentStyle != null)
                {
                    Url ssUrl = currentStyle.SourceUrl as Url;
                    CssStylesheet css = new CssStylesheet();

                    // A table style whose stylesheet fails to load is neither applied nor recorded
                    // in mAppliedTableStyles, and it stays first in the queue.
                    if (css.TryLoad(ssUrl))
                    {
                        CssComputedStylesheet ss = new CssComputedStylesheet(css);
                        ss.EditorBehavior = new EditorBehavior(ss);

                        TableFactory factory = new TableFactory(ss, table, mTargetUrl);
                        factory.ApplyStyle(ssUrl);

                        if (ImportTableStyleSheets)
                            mUsedTableStyles.RemoveAt(0);

                        // Save url to applied table style so that
                        // we can add them to the output as links.
                        mAppliedTableStyles.AddUnique(ssUrl);
                    }
                }
            }


            // Pop the stack: This is where all tableRow elements are added
            if (table == mBlockStack.Peek())
                mBlockStack.Pop();


            // Pop table info
            mTableInfoStack.Pop();
        }


        /// <summary>
        /// Parses an XmlNode and creates a table cell in the target Xml document.
        /// </summary>
        /// <param name="node">The node to parse.</param>
        private void ParseTableCell(XmlNode node, bool notLastRow, bool notLastCell)
        {
            // Add table cell
            XmlElement tableCell = null;
            // Rows inside a thead get th cells. The cell is pushed so its content lands in it.
            if (mTableHeaderSet)
            {
                tableCell = mTargetDoc.CreateElement("th");
                mBlockStack.Peek().AppendChild(tableCell);

                // Push new xml node to the stack. This is where all block elements needs to be added.
                mBlockStack.Push(tableCell);
            }
            else
            {
                tableCell = mTargetDoc.CreateElement("td");
                mBlockStack.Peek().AppendChild(tableCell);

                // Push new xml node to the stack. This is where all block elements needs to be added.
                mBlockStack.Push(tableCell);
            }


            // Create CSS
            CssRulesetItem styles = new CssRulesetItem();


            // When w:tcPr marks a merge continuation, the cell is detached from the row but stays
            // on top of the block stack while the remaining children are parsed.
            foreach (XmlNode tdChild in node.ChildNodes)
            {
                // Skip whitespace
                if (tdChild.NodeType != XmlNodeType.SignificantWhitespace)
                {
                    // Table cell properties
                    if (tdChild.Name == "w:tcPr")
                        ParseTableCellProperties(tdChild, ref styles, notLastRow, notLastCell);

                    // Other
                    else
                        ParseNode(tdChild);
                }
            }


            // When table styles are used, keep only width and vertical alignment
            if (mTableStylesUsed)
            {
                // Remake rule set
                CssRulesetItem rule = new CssRulesetItem();

                // Set up decls
                SetDeclarationValue(styles, rule, "width");
                // With table styles in use, only width and vertical-align stay inline on the cell.
                SetDeclarationValue(styles, rule, "vertical-align");
                styles = rule;
            }

            // Create xml attribute of CSS properties
            if (PreserveTableStyles)
            {
                if (styles.Declarations.Count > 0)
                    tableCell.SetAttribute("style", styles.ToString());
            }


            // Remove unecessary lists before table (ugly hack)
            RemoveLeftoverListsFromStacks();


            // Pop the stack: This is where all td/th elements are added
            if (tableCell == mBlockStack.Peek())
            {
                mBlockStack.Pop();


                // Ummm     Ugly hack
                // Tables w/o content will cause endless loop when rendering ... adding extra spaces why not!
                if (string.IsNullOrEmpty(tableCell.InnerXml))
                    tableCell.InnerXml = "&#160;";
            }
        }


        /// Help method to default set table cell width and vertical-align  
        private static void SetDeclarationValue(CssRulesetItem styles, CssRulesetItem newRule, string dec)
        {
            // A declaration is copied only when it has a non-empty value.
            string value = styles.GetDeclarationValue(dec);
            if (!string.IsNullOrEmpty(value))
                newRule.Set(dec, value);
        }


        /// <summary>
        /// Parses properties for a table cell (aka td element in xhtml).
        /// Applies style between Word/HTML.
        /// </summary>
        /// <param name="node"></param>
        /// <param name="styles"></param>
        /// <param name="notLastRow">Specifies whether another row follows this one in the table. Used to calculate borders.</param>
        private void ParseTableCellProperties(XmlNode node, ref CssRulesetItem styles, bool notLastRow, bool notLastCell)
        {
            // #### Added 25.09.2016 for fix issues with table style step 1 ####
            // Add created ruleset
            CssRulesetItem cellRule = new CssRulesetItem();

            // Loop childnodes
            foreach (XmlNode tableProperty in node.ChildNodes)
            {
                // Skip whitespace
                if (tableProperty.NodeType != XmlNodeType.SignificantWhitespace)
                {
                    // Width
                    // Tells how wide a table cell should be
                    if (tableProperty.Name == "w:tcW")
                    {
                        // Cell width is not used
                    }

                    // Borders
                    // This is where we find all front/image/design borders for tables.
                    else if (tableProperty.Name == "w:tcBorders" && PreserveWordStyles)
                    {
                        // Borders, padding, vertical alignment and shading are read only when
                        // PreserveWordStyles is set. Spans and merges are always processed.
                        foreach (XmlNode child in tableProperty.ChildNodes)
                        {
                            if (child.NodeType != XmlNodeType.SignificantWhitespace)
                                ParseBorderNode(child, "w:", ref styles);
                        }
                    }

                    // Cell margins (padding)
                    else if (tableProperty.Name == "w:tcMar" && PreserveWordStyles)
                    {
                        foreach (XmlNode child in tableProperty.ChildNodes)
                        {
                            if (child.NodeType != XmlNodeType.SignificantWhitespace)
                                ParseCellMargin(child, ref styles);
                        }

                        // After its margins are read, the w:tcMar node is also passed to
                        // ParseNode.
                        ParseNode(tableProperty);
                    }

                    // Vertical alignment
                    else if (tableProperty.Name == "w:vAlign" && PreserveWordStyles)
                    {
                        // Get value
                        string vAlign = tableProperty.GetAttributeString("w:val");
                        if (!string.IsNullOrEmpty(vAlign))
                        {
                            // Set
                            if (vAlign == "center")
                            {
                                // center becomes middle. Values other than top, center and bottom
                                // set nothing.
                                styles.Set("vertical-align", "middle");
                            }
                            else if (vAlign == "top" || vAlign == "bottom")
                            {
                                styles.Set("vertical-align", vAlign);

                            }
                        }
                    }

                    // Background color
                    else if (tableProperty.Name == "w:shd" && PreserveWordStyles)
                    {
                        ParseShading(tableProperty, "w:", ref styles);
                    }

                    // Column span
                    else if (tableProperty.Name == "w:gridSpan")
                    {
                        // Get span value
                        int gridSpan = tableProperty.GetAttributeInt("w:val");

                        // Set
                        if (!gridSpan.Equals(int.MinValue))
                        {
                            XmlNode parent = mBlockStack.Peek();
                            // colspan goes on the block on top of the stack, which is the cell
                            // pushed in ParseTableCell. A later w:hmerge restart on the same cell
                            // overwrites it.
                            parent.SetAttribute("colspan", gridSpan);
                        }
                    }

                    // Row span - START SPANING VERTICALLY
                    else if (tableProperty.Name == "w:vmerge")
                    {
                        // Get current node
                        XmlNode parent = mBlockStack.Peek();


                        // Check status
                        if (tableProperty.GetAttributeString("w:val") == "restart")
                        {
                            // Compute span
                            int rowSpan = ComputeRowSpanForTableCell(tableProperty, ref cellRule);

                            // Set attribute
                            parent.SetAttribute("rowspan", rowSpan);
                        }
                        else
                        {
                            // Remove cell
                            parent.ParentNode.RemoveChild(parent);

                            // Exit
                            return;
                        }
                    }

                    // Column span - STARS SPANING HORIZONTALLY
                    else if (tableProperty.Name == "w:hmerge")
                    {
                        // Get the parent node
                        XmlNode parent = mBlockStack.Peek();


                        // Check status
                        if (tableProperty.GetAttributeString("w:val") == "restart")
                        {
                            // Compute span
                            int columnSpan = ComputeColumnSpanForTableCell(tableProperty, ref cellRule);

                            // Set attribute
                            parent.SetAttribute("colspan", columnSpan);
                        }
                        else
                        {
                            // Remove cell
                            parent.ParentNode.RemoveChild(parent);

                            // Exit
                            return;
                        }
                    }

                    // Eeh .....?
                    else
                        ParseNode(tableProperty);
                }
            }

            // #### Added 25.09.2016 for fix issues with table style step 1 ####
            // Add the CSS-rule for borders to the CSS
            if (PreserveTableStyles)
            {
                // cellRule holds only the borders of the far end of a merged span. It is merged
                // into styles only when PreserveTableStyles is set. Merge continuation cells
                // return before this point, so they get neither borders nor margins.
                if (cellRule.Declarations.Count > 0)
                    styles.Set(cellRule);
            }


            // Set border for all cells
            if (PreserveTableStyles)
                SetBorderStyles(ref styles, notLastRow, notLastCell);

            // Set cell margins for all cells
            if (PreserveTableStyles)
                SetCellMargins(ref styles);
        }


        /// <summary>
        /// Parses column (aka col elements in xhtml) data from a table GRID.
        /// This is where we parse column widths for the table.
        /// </summary>
        /// <param name="node">The node to parse</param>
        private void ParseTableGrid(XmlNode node)
        {
            // Get current node
            XmlNode parent = mBlockStack.Peek();


            // Loop for every column in the grid
            foreach (XmlNode child in node.ChildNodes)
            {
                // All child nodes except white space characters
                // Note that grid only has grid columns!
                if (child.NodeType != XmlNodeType.SignificantWhitespace && child.Name == "w:gridCol")
                {
                    // Create xml element for xhtml Column Element.  
                    // Add it to the grid column.
                    XmlElement tableColumn = mTargetDoc.CreateElement("col");
                    // One col is written per w:gridCol and appended to the current block, which is
                    // the table.
                    parent.AppendChild(tableColumn);

                    // Get the column width and convert it
                    string tempString = null;
                    double colWidth = child.GetAttributeDouble("w:w");
                    if (!colWidth.Equals(double.NaN))
                    {
                        // Widths are recorded only when readable, so mColumnWidths can hold fewer
                        // entries than there are col elements. 1440 twips becomes 72pt.
                        mColumnWidths.Add(colWidth);
                        tempString = ConvertTwipsToPoints(colWidth);
                    }

                    // Set the column size, and place it into the style attribute
                    if (tempString != null)
                        tableColumn.SetAttribute("style", "width: " + tempString + ";");
                }
            }
        }


        /// Parses table properties
        private void ParseTableProperties(XmlNode node, ref CssRulesetItem styles)
        {
            // Created to check for margin-left/margin-right = auto
            bool tableAlignmentIsCenter = false;


            // Loop childnodes
            foreach (XmlNode tableProperty in node.ChildNodes)
            {
                // Skip whitespace
                if (tableProperty.NodeType != XmlNodeType.SignificantWhitespace)
                {
                    // Table justification within text frame
                    // Specifies where to justify a table.
                    // Values: left, center, right, none
                    if (tableProperty.Name == "w:jc")
                    {
                        // Get value
                        string cvalue = tableProperty.GetAttributeString("w:val");
                        // Left
                        if (cvalue == "left")
                        {
                            // Set align
                            styles.Set("margin-right", "auto");
                        }
                        // Right
                        else if (cvalue == "right")
                        {
                            // Set align
                            styles.Set("margin-left", "auto");
                        }


                        // Center
                        if (cvalue == "center")
                        {
                            // The stack top is the table for w:tblPr and the row for w:tblPrEx, so
                            // align=center goes on that element.
                            XmlNode parent = mBlockStack.Peek();

                            parent.SetAttribute("align", "center");
                            // We have to set margin-left/margin-right = auto
                            styles.Set("margin-left", "auto");
                            styles.Set("margin-right", "auto");
                            // w:tblInd is skipped only when it comes after a centred w:jc. An
                            // indent listed before w:jc is replaced by margin-left auto anyway.
                            tableAlignmentIsCenter = true;
                        }
                    }

                    // Shading (shading image)
                    // Specifies the shading applied to the contents of a table
                    else if (tableProperty.Name == "w:shd")
                    {
                        ParseShading(tableProperty, "w:", ref styles);
                    }

                    // Preferred table width
                    // APPARENTLY WE DO NOT NEED THIS
                    else if (tableProperty.Name == "w:tblW")
                    {
                    }


                    // Table indentation from leading margin
                    // Specifies how far a table should be indented (to the right) from 
                    // the text margin shind info // Table indentation from leading margin
                    else if (tableProperty.Name == "w:tblInd")
                    {
                        // Skip if we have centered table
                        if (!tableAlignmentIsCenter)
                        {
                            // Check if w:w exist.
                            double indentTable = tableProperty.GetAttributeDouble("w:w");
                            // NaN < 0 is false, so a missing width is not clamped, and the NaN
                            // test below skips it.
                            if (indentTable < 0)
                            {
                                indentTable = 0;
                            }

                            // Set
                            if (!indentTable.Equals(double.NaN))
                            {
                                styles.Set("margin-left", ConvertTwipsToPoints(indentTable), null);
                            }
                        }
                    }

                    // Table style (applies a user defined table style)
                    else if (tableProperty.Name == "w:tblStyle")
                    {
                        // Get value
                        string styleName = tableProperty.GetAttributeString("w:val");
                        if (!string.IsNullOrEmpty(styleName))
                        {
                            // Create a CSS-rule for the table
                            // #### ONLY TESTED ON TEST FILES ####
                            CssRulesetItem rule = new CssRulesetItem(mBlockStack.Peek().Name, styleName);

                            // We need to have the original border for Word if there is something in the
                            // table style.  That's why we set this as a default value.
                            rule.Set("border-collapse", "collapse");

                            // This is where we use the WordStyles to read information about the style an do things
                            // #### ONLY FOR TABLE STYLE WITH MANY TEST FILES ####
                            CreateCssStyleFromWordStyle(styleName, ref rule);

                            // Set class
                            if (rule.Declarations.Count > 0 && rule.PrimarySelector != null && rule.PrimarySelector.PrimarySelector.PrimaryClass != null)
                            {
                                XmlNode parent = mBlockStack.Peek();
                                // The converter may rename the rule's class, so the element takes
                                // the class the rule ended up with.
                                parent.SetAttribute("class", rule.PrimarySelector.PrimarySelector.PrimaryClass);
                            }

                        }
                    }

                    // Table layout
                    else if (tableProperty.Name == "w:tblLayout")
                    {
                        // Get value
                        string layout = tableProperty.GetAttributeString("w:type");


                        // MOST TABLES ARE OF TYPE: "fixed"
                        // Fixed
                        if (!string.IsNullOrEmpty(layout) && layout == "Fixed")
                        {
                            // We can support this
                        }
                    }

                    // Table borders
                    // Specifies the borders for a table
                    // Borders in Word can be used for graphical design
                    else if (tableProperty.Name == "w:tblBorders")
                    {
                        // Remeber that we have table borders
                        mTableBorders = true;


                        // Reset CSS rule sets for borders
                        mTopBorder = new CssRulesetItem();
                        // Every w:tblBorders, including one inside a row's w:tblPrEx, sets
                        // mTableBorders and replaces all six border rulesets. The rulesets stay
                        // replaced for later rows. Only mTableBorders is restored in
                        // ParseTableRow, and only when it was false as the row began.
                        mBottomBorder = new CssRulesetItem();
                        mLeftBorder = new CssRulesetItem();
                        mRightBorder = new CssRulesetItem();
                        mInsideHBorder = new CssRulesetItem();
                        mInsideVBorder = new CssRulesetItem();


                        // Loop childnodes
                        foreach (XmlNode borderNode in tableProperty.ChildNodes)
                        {
                            if (borderNode.NodeType != XmlNodeType.SignificantWhitespace)
                            {
                                // Get name
                                string name = borderNode.Name.Substring(2);
                                // Top border
                                if (name == "top")
                                {
                                    ParseBorderSettings(borderNode, "w:", "border-top-", ref mTopBorder);
                                }


                                // Bottom border
                                else if (name == "bottom")
                                {
                                    ParseBorderSettings(borderNode, "w:", "border-bottom-", ref mBottomBorder);
                                }


                                // Left border
                                else if (name == "left")
                                {
                                    ParseBorderSettings(borderNode, "w:", "border-left-", ref mLeftBorder);
                                }


                                // Right border
                                else if (name == "right")
                                {
                                    ParseBorderSettings(borderNode, "w:", "border-right-", ref mRightBorder);
                                }


                                // Inside horizontal border (between table cells)
                                else if (name == "insideH")
                                {
                                    // insideH is stored as border-bottom-* and insideV as
                                    // border-right-*.
                                    ParseBorderSettings(borderNode, "w:", "border-bottom-", ref mInsideHBorder);
                                }


                                // Inside vertical border (between table cells)
                                else if (name == "insideV")
                                {
                                    ParseBorderSettings(borderNode, "w:", "border-right-", ref mInsideVBorder);
                                }
                            }
                        }
                    }


                    // Table cell margins (default for the table)
                    else if (tableProperty.Name == "w:tblCellMar")
                    {
                        // Reset the margins
                        mBottomCellMargin = new CssRulesetItem();
                        // The margin rulesets are replaced the same way. A side missing from
                        // w:tblCellMar leaves its ruleset empty.
                        mLeftCellMargin = new CssRulesetItem();
                        mRightCellMargin = new CssRulesetItem();
                        mTopCellMargin = new CssRulesetItem();


                        // Loop childnodes
                        foreach (XmlNode tcMargin in tableProperty.ChildNodes)
                        {
                            // Skip whitespace
                            if (tcMargin.NodeType != XmlNodeType.SignificantWhitespace)
                            {
                                // Get name
                                string name = tcMargin.Name.Substring(2);


                                // Top margin
                                if (name == "top")
                                {
                                    ParseCellMargin(tcMargin, "padding-top", ref mTopCellMargin);
                                }


                                // Bottom margin
                                else if (name == "bottom")
                                {
                                    ParseCellMargin(tcMargin, "padding-bottom", ref mBottomCellMargin);
                                }


                                // Left margin
                                else if (name == "left")
                                {
                                    ParseCellMargin(tcMargin, "padding-left", ref mLeftCellMargin);
                                }


                                // Right margin
                                else if (name == "right")
                                {
                                    ParseCellMargin(tcMargin, "padding-right", ref mRightCellMargin);
                                }
                            }
                        }
                    }


                    // Eeh .....?
                    else
                        ParseNode(tableProperty);
                }
            }
        }


        /// Parses table row
        private void ParseTableRow(XmlNode node, bool notLastRow)
        {
            // Create table row
            XmlElement tableRow = mTargetDoc.CreateElement("tr");
            mBlockStack.Peek().AppendChild(tableRow);
            mBlockStack.Push(tableRow);


            // Reset cell counters
            mWidthAfter = 0;
            // Hidden-cell counts and widths start at zero for each row. Hidden cells are added
            // before a w:tc only when the count is non-zero, and AddHiddenCells takes both by ref.
            mWidthBefore = 0;
            mHiddenCellsToAddAfter = 0;
            mHiddenCellsToAddBefore = 0;

            // Create colum counter
            mCurrentColumn = 0;


            // Check for tables without border
            bool resetTableBorders = false;
            // Records whether the table had borders when the row began, so borders switched on by
            // this row's w:tblPrEx are switched off again at the end of the row.
            if (!mTableBorders)
                resetTableBorders = true;


            // Styles for the table row
            CssRulesetItem trStyles = new CssRulesetItem();


            // Loop childnodes
            foreach (XmlNode trChild in node.ChildNodes)
            {
                // Skip whitespace
                if (trChild.NodeType != XmlNodeType.SignificantWhitespace)
                {
                    // Table row properies
                    if (trChild.Name == "w:trPr")
                        ParseTableRowProperties(trChild, ref trStyles);

                    // Table cell
                    else if (trChild.Name == "w:tc")
                    {
                        // Check cell counter
                        if (mHiddenCellsToAddBefore != 0)
                        {
                            // Increment current column
                            mCurrentColumn += mHiddenCellsToAddBefore;


                            // Create hidden cells
                            AddHiddenCells(ref mHiddenCellsToAddBefore, ref mWidthBefore);
                        }


                        // Check if the 'w:tc' element is the last in the 'w:tr' element...
                        // This is for making the right border the interior border on all inner table cells
                        bool notLastCell = !(node.ChildNodes[node.ChildNodes.Count - 1] == trChild);


                        // Parse cell
                        ParseTableCell(trChild, notLastRow, notLastCell);


                        // Increment counters
                        ++mCurrentColumn;
                        // CellCount rises after each cell. After the first row, CellCount during a
                        // cell is that cell's 1-based position. mCurrentColumn also counts hidden
                        // cells added before a cell.
                        ++mTableInfoStack.Peek().CellCount;
                    }
                    else if (trChild.Name == "w:tblPrEx")
                    {
                        if (PreserveWordStyles)
                        {
                            // Handle table properties for the individual row
                            CssRulesetItem localTableStyle = new CssRulesetItem();
                            ParseTableProperties(trChild, ref localTableStyle);

                            // Row exceptions become the row's inline style only when they have no
                            // selector and non-empty text. A w:tblStyle among them sets the row's
                            // class instead.
                            if (localTableStyle.PrimarySelector == null && !string.IsNullOrEmpty(localTableStyle.ToString()))
                                trStyles.Set(localTableStyle);
                        }
                    }
                    else
                        ParseNode(trChild);
                }
            }


            // Reset border
            if (resetTableBorders && mTableBorders)
                mTableBorders = false;

            // When table styles are used, keep only the row height
            if (mTableStylesUsed)
            {
                // Remake rule set
                CssRulesetItem trRule = new CssRulesetItem();

                // Setup decls
                SetDeclarationValue(trStyles, trRule, "height");
                // With table styles in use, only height stays inline on the row.
                trStyles = trRule;
            }


            // Create xml attribute of CSS properties
            if (PreserveTableStyles)
            {
                if (trStyles.Declarations.Count > 0)
                    tableRow.SetAttribute("style", trStyles.ToString());
            }


            // Check if we should add some dummy rows
            if (mHiddenCellsToAddAfter != 0)
                AddHiddenCells(ref mHiddenCellsToAddAfter, ref mWidthAfter);


            // Pop the stack
            if (tableRow == mBlockStack.Peek())
                mBlockStack.Pop();


            // Increment counter
            TableInfo tableInfo = mTableInfoStack.Peek();
            // RowCount becomes the number of finished rows and CellCount restarts at 1, the values
            // the span computations read for the next row.
            ++tableInfo.RowCount;
            tableInfo.CellCount = 1;
        }


        #endregion
    }
}
