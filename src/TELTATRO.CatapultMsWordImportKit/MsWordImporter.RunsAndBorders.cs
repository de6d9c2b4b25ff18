/*
 * Converts Word XML border groups, runs and run properties (w:, wx: and v: elements) into HTML
 * elements and inline CSS in mTargetDoc. Output always goes to the node on top of mBlockStack.
 * ParseBorderGroup and ParseRun push a div or span, let the other parsers fill it while it is on
 * top, then pop it and keep, merge, unwrap or drop it depending on what ended up inside. The
 * border helpers and ParseRunProperties collect declarations into a CssRulesetItem passed by ref,
 * and PreserveWordStyles decides whether the collected CSS is written. ParseRunProperties can also
 * rewrite the stack top for vertical alignment and run styles, so every push must be matched by a
 * pop or later content lands in the wrong element.
 */
using System;
using System.Xml;
using System.Globalization;
using System.Drawing;

using TELTATRO.CssKit;
using TELTATRO.XmlKit;
using TELTATRO.AppKit;
using TELTATRO.CatapultProjectKit;

namespace TELTATRO.CatapultMsWordImportKit
{
    public partial class MsWordImporter : ImporterBase
    {

        #region Methods

        #region Block Handling

        /// <summary>
        /// Wraps the content of a Word border group in a div and gathers the group's borders,
        /// shading and side margins into divCss while the other children are parsed into that div.
        /// Afterwards it decides by the number of element children: none drops the div, one moves
        /// that element up and gives it the div's CSS, and two or more keep the div with the CSS as
        /// its style attribute.
        /// </summary>
        void ParseBorderGroup(XmlNode node)
        {
            // The div is attached and pushed before the children are parsed, so it is the current
            // block while they are handled; it can still be removed further down.
            XmlElement divElement = XmlDocumentWrapper.CreateElement(mTargetDoc, "div");
            mBlockStack.Peek().AppendChild(divElement);
            mBlockStack.Push(divElement);



            // Declarations for the group are written only when PreserveWordStyles is set and at
            // least one declaration was found.
            CssRulesetItem divCss = new CssRulesetItem();
            foreach (XmlNode child in node.ChildNodes)
            {
                // Significant whitespace between the Word elements carries no content and is
                // skipped, both here and among the border sides.
                if (child.NodeType != XmlNodeType.SignificantWhitespace)
                {
                    if (child.Name == "wx:borders")
                    {
                        // Each side element is handed over with the wx: prefix; ParseBorderNode
                        // ignores any child that is not top, bottom, left or right.
                        foreach (XmlNode sideNode in child.ChildNodes)
                        {
                            if (sideNode.NodeType != XmlNodeType.SignificantWhitespace)
                                ParseBorderNode(sideNode, "wx:", ref divCss);
                        }
                    }
                    else if (child.Name == "wx:shd")
                    {
                        ParseShading(child, "wx:", ref divCss);
                    }
                    else if (child.Name == "wx:margin-left")
                    {
                        // int.MinValue is the default returned when wx:val is absent, so only a
                        // real value becomes a margin. The value is in twips and is converted to
                        // points.
                        int margin = XmlNodeWrapper.GetAttributeInt(child, "wx:val", int.MinValue);
                        if (!margin.Equals(int.MinValue))
                            divCss.Set("margin-left", ConvertTwipsToPoints(margin));
                    }
                    else if (child.Name == "wx:margin-right")
                    {
                        // Same rule as margin-left: twips converted to points, and skipped when
                        // wx:val is absent.
                        int margin = XmlNodeWrapper.GetAttributeInt(child, "wx:val", int.MinValue);
                        if (!margin.Equals(int.MinValue))
                            divCss.Set("margin-right", ConvertTwipsToPoints(margin));
                    }
                    else if (child.Name == "wx:apo")
                    {
                        // FrameItem settings are ignored.
                    }
                    else
                    {
                        // Every child other than the recognised group settings is real content and
                        // goes through the general dispatcher while the div is on top.
                        ParseNode(child);
                    }
                }
            }

            // We always assume a border div will wrap something), so if
            // That "something" is only one element it probably will not
            // get converted to a rule at all, so we should not add a div.
            int  totalNodes = 0;
            // Holds the first element child found; in the single-child case below it is also the
            // only one.
            XmlElement lastElement = null;
            // Only element children are counted, so text or whitespace sitting directly in the div
            // does not change which case is taken.
            foreach (XmlNode subNode in divElement.ChildNodes)
            {
                if (subNode is XmlElement)
                {
                    if (lastElement == null)
                        lastElement = subNode as XmlElement;
                    ++totalNodes;
                }
            }
            // No elements: the div is detached, and the stack is popped until neither the div nor
            // anything pushed above it remains, which puts the enclosing block back on top.
            if (totalNodes == 0)
            {
                divElement.ParentNode.RemoveChild(divElement);
                while (mBlockStack.Contains(divElement))
                    mBlockStack.Pop();
            }
            else if (totalNodes == 1)
            {
                // The div's CSS is moved onto the single element so it survives when the div is
                // removed.
                if (divCss.Declarations.Count > 0 && PreserveWordStyles)
                {
                    CssRulesetItem finalCss = new CssRulesetItem();
                    // By C# precedence this reads (!UseListBullets && ol) || ul, so a ul always
                    // has its own inline style merged in, and an ol only when list bullets are
                    // off.
                    if ((!UseListBullets && lastElement.Name == "ol") ||
                        lastElement.Name == "ul")
                    {
                        // The list's existing style is parsed and set first and the div's
                        // declarations after it, so on a shared property such as margin-left the
                        // div's value wins.
                        string listCss = XmlNodeWrapper.GetAttributeString(
                                lastElement, "style", string.Empty,
                                true, null, true);
                        CssRulesetItem sizeCss =
                                new CssRulesetItem();
                        sizeCss.Parse(listCss);
                        finalCss.Set(sizeCss);
                    }
                    finalCss.Set(divCss);
                    XmlNodeWrapper.SetAttribute(lastElement, "style", finalCss.ToString());
                }

                // This runs only while the div is still attached. The div is detached and the
                // stack is unwound past it, and whenever a popped node is the top entry of
                // mListStack that list entry is popped too, keeping the two stacks in step.
                if (divElement.ParentNode != null)
                {
                    divElement.ParentNode.RemoveChild(divElement);
                    while (mBlockStack.Contains(divElement))
                    {
                        XmlNode removeNode = mBlockStack.Pop();
                        if (mListStack.Count > 0 && mListStack.Peek().mListNode == removeNode)
                            mListStack.Pop();
                    }
                    // AppendChild moves lastElement out of the detached div into the block now on
                    // top, so the element takes the div's place, at the end of that block.
                    mBlockStack.Peek().AppendChild(lastElement);
                }
            }
            else
            {
                // Two or more elements: the div stays as a real wrapper and carries the collected
                // CSS itself.
                if (divCss.Declarations.Count > 0 && PreserveWordStyles)
                    XmlNodeWrapper.SetAttribute(divElement, "style", divCss.ToString());

                RemoveLeftoverListsFromStacks();
                // The pop is chosen by element name, so it removes the top only when that top is
                // some div.
                if (mBlockStack.Count > 0 && mBlockStack.Peek().Name == "div")
                    mBlockStack.Pop();
            }
        }

        /// <summary>
        /// Maps a side element to a CSS prefix, e.g. prefix wx: and name wx:left give side left and
        /// prefix border-left-. Any other name is ignored here, so inside borders never reach
        /// ParseBorderSettings through this method.
        /// </summary>
        void ParseBorderNode(XmlNode border, string prefix, ref CssRulesetItem styles)
        {
            string side = border.Name.Substring(prefix.Length);
            if (side != "top" && side != "bottom" &&
                side != "left" && side != "right")
                return;

            string borderPrefix = string.Format("border-{0}-", side);
            ParseBorderSettings(border, prefix, borderPrefix, ref styles);
        }

        /// <summary>
        /// Handles only the one side named by sideName and writes its settings under separator-,
        /// giving separator-style, separator-width and separator-color.
        /// </summary>
        void ParseInsideBorderNode(XmlNode border, string sideName, string prefix, ref CssRulesetItem styles)
        {
            string side = border.Name.Substring(prefix.Length);
            if (side != sideName)
                return;

            string borderPrefix = string.Format("separator-");
            ParseBorderSettings(border, prefix, borderPrefix, ref styles);
        }

        /// <summary>
        /// Converts one Word border element into CSS under borderPrefix. The val attribute becomes
        /// the style, the width comes from wx:bdrwidth in twips or from the prefixed sz attribute
        /// in eighths of a point, and the color becomes black or a hex value.
        /// </summary>
        void ParseBorderSettings(XmlNode border, string prefix, string borderPrefix, ref CssRulesetItem styles)
        {
            // Read with the caller's namespace prefix, e.g. wx:val when called from
            // ParseBorderGroup.
            string borderType = XmlNodeWrapper.GetAttributeString(border, prefix + "val", null, true, null, true);
            // Word's many line styles are folded onto the few CSS border styles: multi-line
            // variants become double, dot variants dotted, dash variants dashed, and every
            // decorative art border or unknown value falls back to solid. A missing val also ends
            // up solid, because a C# switch on a null string goes to default.
            switch (borderType)
            {
                case "nil": // Special. Not used by MadCap.
                case "none":
                    {
                        borderType = "none";
                        break;
                    }
                case "double":
                case "triple":
                case "thin-thick-small-gap":
                case "thin-thick-large-gap":
                case "thick-thin-small-gap":
                case "thick-thin-large-gap":
                case "thin-thick-thin-small-gap":
                case "thin-thick-thin-large-gap":
                case "thin-thick-medium-gap":
                case "thick-thin-medium-gap":
                case "thin-thick-thin-medium-gap":
                    {
                        borderType = "double";
                        break;
                    }
                case "inset":
                    {
                        borderType = "inset";
                        break;
                    }
                case "outset":
                    {
                        borderType = "outset";
                        break;
                    }
                case "dotted":
                case "dot-dot-dash":
                case "basic-black-dots":
                    {
                        borderType = "dotted";
                        break;
                    }
                case "dashed":
                case "dash-dot-stroked":
                case "dot-dash":
                case "basic-black-dashes":
                case "dash-small-gap":
                    {
                        borderType = "dashed";
                        break;
                    }
                // The following border types are not currently supported in CSS and don't relate to the Border options in
                // MadCap Flare.
                case "three-d-emboss":
                case "christmas-tree":
                case "classical-wave":
                case "confetti-grays":
                case "confetti-white":
                case "creatures-fish":
                case "pyramids-above":
                case "triangle-party":
                case "flowers-teacup":
                case "heebie-jeebies":
                case "stars-shadowed":
                case "weaving-angles":
                case "weaving-ribbon":
                case "weaving-strips":
                case "zany-triangles":
                case "zig-zag-stitch":
                case "double-wave":
                case "baby-rattle":
                case "deco-blocks":
                case "house-funky":
                case "lightning-1":
                case "lightning-2":
                case "music-notes":
                case "palms-black":
                case "palms-color":
                case "paper-clips":
                case "party-favor":
                case "party-glass":
                case "people-hats":
                case "poinsettias":
                case "stars-black":
                case "x-illusions":
                case "three-d-engrave":
                case "arched-scallops":
                case "celtic-knotwork":
                case "deco-arch-color":
                case "double-diamonds":
                case "flowers-daisies":
                case "gingerbread-man":
                case "ice-cream-cones":
                case "marquee-toothed":
                case "push-pin-note-2":
                case "push-pin-note-1":
                case "snowflake-fancy":
                case "twisted-lines-1":
                case "twisted-lines-2":
                case "baby-pacifier":
                case "circles-lines":
                case "flowers-pansy":
                case "flowers-roses":
                case "diamonds-gray":
                case "heart-balloon":
                case "maple-muffins":
                case "people-waving":
                case "postage-stamp":
                case "sawtooth-gray":
                case "weaving-braid":
                case "white-flowers":
                case "balloons-3-colors":
                case "basic-wide-inline":
                case "checked-bar-black":
                case "checked-bar-color":
                case "creatures-insects":
                case "basic-black-squares":
                case "basic-white-squares":
                case "creatures-butterfly":
                case "eclipsing-squares-1":
                case "eclipsing-squares-2":
                case "flowers-block-print":
                case "cake-slice":
                case "crazy-maze":
                case "candy-corn":
                case "chain-link":
                case "eggs-black":
                case "handmade-1":
                case "handmade-2":
                case "heart-gray":
                case "light-bulb":
                case "maple-leaf":
                case "scared-cat":
                case "snowflakes":
                case "torn-paper":
                case "checkered":
                case "deco-arch":
                case "northwest":
                case "southwest":
                case "pumpkin-1":
                case "quadrants":
                case "skyrocket":
                case "stars-top":
                case "swirligig":
                case "triangles":
                case "compass":
                case "earth-1":
                case "earth-2":
                case "marquee":
                case "papyrus":
                case "pencils":
                case "seattle":
                case "zig-zag":
                default:
                    {
                        borderType = "solid";
                        break;
                    }
            }

            if (borderType != null)
                styles.Set(borderPrefix + "style", borderType);

            // wx:bdrwidth is read with the wx: prefix whatever prefix the caller passed.
            // double.Equals, unlike ==, reports NaN as equal to NaN, so the NaN default reliably
            // shows the attribute is absent.
            double borderWidth = XmlNodeWrapper.GetAttributeDouble(border, "wx:bdrwidth", double.NaN);
            if (!borderWidth.Equals(double.NaN))
                styles.Set(borderPrefix + "width", ConvertTwipsToPoints(borderWidth));

            // sz is read after bdrwidth, so when both are present its eighths-of-a-point value
            // overwrites the width set just above.
            double borderThickness = XmlNodeWrapper.GetAttributeDouble(border, prefix + "sz", double.NaN);
            if (!borderThickness.Equals(double.NaN))
                styles.Set(borderPrefix + "width", ConvertFromEighthsOfPoint(borderThickness));

            // auto maps to black; any other value is taken as a hex RGB string, e.g. FF0000
            // becomes #FF0000.
            string borderColor = XmlNodeWrapper.GetAttributeString(border, prefix + "color", null, true, null, true);
            if (borderColor == "auto")
                styles.Set(borderPrefix + "color", "black");
            else if (borderColor != null)
                styles.Set(borderPrefix + "color", "#" + borderColor);
        }

        /// <summary>
        /// Border variant for images, reading un-prefixed type and width attributes. Types starting
        /// with dash become dashed and single becomes solid; any other value, double included,
        /// passes through unchanged as the CSS style. The width is taken as eighths of a point.
        /// </summary>
        void ParseImageBorder(XmlNode border, string borderPrefix, ref CssRulesetItem styles)
        {
            string borderType = XmlNodeWrapper.GetAttributeString(border, "type", null, true, null, true);
            if (borderType != null && borderType.StartsWith("dash"))
                borderType = "dashed";
            if (borderType == "single")
                borderType = "solid";
            if (borderType == "double")
                borderType = "double";

            if (borderType != null)
                styles.Set(borderPrefix + "style", borderType);

            double borderWidth = XmlNodeWrapper.GetAttributeDouble(border, "width", double.NaN);
            if (!borderWidth.Equals(double.NaN))
                styles.Set(borderPrefix + "width", ConvertFromEighthsOfPoint(borderWidth));
        }

        #endregion

        #region Run Handling

        /// <summary>
        /// Counts the other runs sharing this run's paragraph. It climbs to the nearest w:p
        /// ancestor and subtracts one, for the run itself, from the w:r nodes found there, e.g.
        /// three runs give 2. A run with no parent or no w:p above it gives 0.
        /// </summary>
        int GetRunSiblingCount(XmlNode node)
        {
            if (node.ParentNode == null) return 0;
            while (node != null && node.Name != "w:p")
                node = node.ParentNode;
            if (node == null) return 0;
            return XmlNodeWrapper.LookupChildren(node, "w:r").Count - 1;
        }

        /// <summary>
        /// Converts one w:r into output under the current block. It decides up front whether the
        /// run needs its own span, handles a wx:sym run on its own, walks the children (pictures,
        /// tabs, breaks, fields, symbols, everything else through ParseNode), then pops the span
        /// and tidies it: merged into an identical previous sibling, dropped when empty, reduced to
        /// a space or no-break space, or unwrapped when it carries nothing.
        /// </summary>
        void ParseRun(XmlNode node)
        {
            XmlElement spanElement = null;

            // Look to potentially remove an empty run without also removing any formatting
            XmlNode prevBlockClone = mBlockStack.Peek()?.LastChild?.CloneNode(false);

            // Check for formatting and if found, create a span
            XmlNode runStyleNode = XmlNodeWrapper.LookupDecendant(node, "w:rStyle");
            string runElement;
            string runClass;
            StyleMappingType mappingType;
            // Only the run style's mapped element is used here, to decide on the span;
            // ParseRunProperties looks up the same mapping again when it reaches w:rStyle.
            GetReplacementHtmlTag(XmlNodeWrapper.GetAttributeString(runStyleNode, "w:val", null, true, null, true), out runElement, out runClass, out mappingType, false);

            // ...we'll reuse some of the logic later, but now's the time to get the confirmation that the
            // span is needed at all since we might need to decline due to a preferred htmlelement on the block itself.
            bool createSpan = (!string.IsNullOrEmpty(runElement) && mBlockStack.Peek().Name != "a") ||
                (GetRunSiblingCount(node) > 0 && HasRunProperties(XmlNodeWrapper.LookupDecendant(node, "rPr")));
            // A span is made when the run style maps to an element and the current block is not a
            // link, or when the paragraph has other runs and this run has a property
            // HasRunProperties recognises. A lone run, or one without such properties, gets no
            // span here.
            if (createSpan)
                spanElement = AcquireSpan();

            // Check for a symbol run
            XmlNode symNode = XmlNodeWrapper.LookupDecendant(node, "wx:sym");
            // A wx:sym run is written as a span of its own, and nothing else in the run is
            // processed.
            if (symNode != null)
            {
                var symChild = AcquireSpan();

                // The first two characters of wx:char are skipped and the rest is read as a
                // hexadecimal code point, e.g. a remainder of 26 gives 38, the ampersand.
                string symbol = char.ConvertFromUtf32(int.Parse(XmlNodeWrapper.GetAttributeString(symNode, "wx:char", null, true, null, true).Substring(2), NumberStyles.HexNumber));
                // InnerXml += reparses the span's content as markup, so the three XML-special
                // characters are added as entities; a raw ampersand or angle bracket would make
                // the parse fail.
                switch (symbol)
                {
                    case "&":
                        symChild.InnerXml += "&amp;";
                        break;
                    case "<":
                        symChild.InnerXml += "&lt;";
                        break;
                    case ">":
                        symChild.InnerXml += "&gt;";
                        break;
                    default:
                        symChild.InnerXml += symbol;
                        break;
                }

                XmlNode symbolFont = XmlNodeWrapper.LookupDecendant(node, "wx:font");
                // The wx:font value becomes the span's font-family and is written as the whole
                // style attribute.
                if (symbolFont != null) XmlNodeWrapper.SetAttribute(symChild, "style", string.Format("font-family: {0}", XmlNodeWrapper.GetAttributeString(symbolFont, "wx:val", null, true, null, true)));

                // Pop the symbol span, and the run's span when the check above created one.
                mBlockStack.Pop();
                // Both pushes are undone here, the symbol span first, because the early return
                // skips the clean-up at the end of the method.
                if (createSpan) mBlockStack.Pop();

                // The run is handled so we can go no further.
                return;
            }

            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.NodeType != XmlNodeType.SignificantWhitespace)
                {
                    // For each v:shape in the picture, a shape with image data sends the whole
                    // w:pict to ParsePictNode, and a shape with a text box sends that text box to
                    // ParseTextBox.
                    if (child.Name == "w:pict")
                    {
                        foreach (XmlNode shapeNode in XmlNodeWrapper.LookupDecendants(child, "v:shape"))
                        {
                            if (XmlNodeWrapper.LookupChild(shapeNode, "v:imagedata") != null)
                                ParsePictNode(child);
                            else
                            {
                                XmlNode textBoxNode = XmlNodeWrapper.LookupChild(shapeNode, "v:textbox");
                                if (textBoxNode != null)
                                    ParseTextBox(textBoxNode);
                            }
                        }
                    }
                    else if (child.Name == "w:tab")
                    {
                        // if we're writing xhtml with indented contents,
                        // we've got to do this to emulate indenting.
                        XmlNode ownerNode = mBlockStack.Peek();
                        // A tab becomes four no-break spaces appended to the current block, which
                        // is the run's span when one was created.
                        ownerNode.InnerXml += "&#160;&#160;&#160;&#160;";
                        int tab = XmlNodeWrapper.GetAttributeInt(child, "wx:wTab", int.MinValue);
                        // With PreserveWordStyles, the tab's wx:wTab width in twips, clamped to
                        // zero when negative, becomes margin-left on that same node, merged into
                        // the style it already has.
                        if (!tab.Equals(int.MinValue) && PreserveWordStyles)
                        {
                            if (tab < 0)
                                tab = 0;

                            string styleString =
                                    XmlNodeWrapper.GetAttributeString(
                                    ownerNode, "style", null,
                                    true, null, true);

                            CssRulesetItem indentStyle =
                                        new CssRulesetItem();
                            indentStyle.Parse(styleString);
                            indentStyle.Set("margin-left", ConvertTwipsToPoints(tab));
                            XmlNodeWrapper.SetAttribute(ownerNode, "style", indentStyle.ToString());
                        }
                    }
                    else if ((child.Name == "w:footnote" || child.Name == "w:endnote"))
                        ParseNote(child);
                    else if (child.Name == "w:br")
                    {
                        // Among typed breaks only page breaks are acted on; any other non-empty
                        // w:type produces nothing. A break with no type becomes a line break
                        // element in the span, or in the current block when there is no span.
                        string breakType = XmlNodeWrapper.GetAttributeString(child, "w:type", null, true, null, true);
                        if (!string.IsNullOrEmpty(breakType))
                        {
                            if (breakType == "page")
                            {
                                // The options are checked in order: IgnorePageBreaks drops the
                                // break, UsePageBreaks starts a new target document,
                                // ConvertPageBreaks inserts a marker. mSplitType is set to
                                // PageBreak in every case except the first, including when neither
                                // of the other two options is on.
                                if (IgnorePageBreaks)
                                    continue;

                                mSplitType = SplitType.PageBreak;
                                if (UsePageBreaks)
                                {
                                    StartNewTargetDocument(node);
                                    continue;
                                }
                                else if (ConvertPageBreaks)
                                {
                                    XmlNode pageBreak = XmlDocumentWrapper.CreateElement(mTargetDoc, "TorbeTra:pageBreak");
                                    // Climbs from the current block towards the root and puts the
                                    // marker into the first body ancestor that has children, ahead
                                    // of its last child. The walk stops before the document
                                    // element, so when no such body exists no marker is added.
                                    for (XmlNode parent = mBlockStack.Peek(); parent.ParentNode != null; parent = parent.ParentNode)
                                    {
                                        if (parent.Name == "body" && parent.LastChild != null)
                                        {
                                            parent.InsertBefore(pageBreak, parent.LastChild);
                                            break;
                                        }
                                    }
                                }
                                continue;
                            }
                        }
                        else if (spanElement != null)
                        {
                            // The line break goes inside the span, so it stays within the run's
                            // own element.
                            spanElement.InnerXml += "<br />";
                        }
                        else
                            mBlockStack.Peek().InnerXml += "<br />";
                    }
                    else if (child.Name == "w:noBreakHyphen" && !IsWithinFieldCode(child))
                    {
                        //  This could be a break inside a TOC, Index, etc. which is coded as a hyphen
                        if (spanElement != null)
                            spanElement.InnerXml += "&#8209;";
                        else
                            mBlockStack.Peek().InnerXml += "&#8209;";
                    }
                    else if (child.Name == "w:fldChar")
                    {
                        // fields goes Begin, Instr Text, [Result], End
                        string fldType = XmlNodeWrapper.GetAttributeString(child, "w:fldCharType", null, true, null, true);
                        // Instruction text is read when the begin marker is seen, trimmed so
                        // leading spaces do not hide a prefix, then dispatched by prefix. INDEX,
                        // PAGEREF _Toc and PRIVATE:TORBETRA: are matched case-sensitively, while
                        // xe is matched after lowering the text, so XE and xe both reach
                        // ParseIndexKeyword.
                        if (fldType == "begin")
                        {
                            string instrText = ExtractInstrText(child);
                            if (instrText != null)
                            {
                                instrText = instrText.Trim();
                                if (instrText.StartsWith("INDEX "))
                                {
                                    // Do not include idx files
                                    mIndexReached = true;
                                }
                                else if (instrText.StartsWith("PAGEREF _Toc"))
                                {
                                    // Find the containing paragraph
                                    XmlNode xnParagraph = child.ParentNode;
                                    // The TOC entry is handled for the whole paragraph, so the
                                    // walk climbs from the fldChar to its enclosing w:p; the field
                                    // must sit inside a w:p, since each step dereferences the
                                    // parent.
                                    while (xnParagraph.Name != "w:p")
                                        xnParagraph = xnParagraph.ParentNode;

                                    ParseTocEntry(xnParagraph);
                                }
                                else if (instrText.ToLower().StartsWith("xe "))
                                {
                                    ParseIndexKeyword(instrText);
                                }
                                else if (instrText.StartsWith("PRIVATE:TORBETRA:"))
                                    ParseTorbeTraField(instrText);
                                else
                                    ParseFieldCode(instrText);
                            }


                        }

                        // An end marker closes the innermost open field; the count check stops an
                        // end with no open entry from popping an empty stack.
                        if (fldType == "end")
                        {
                            if (mFieldStack.Count > 0)
                                mFieldStack.Pop();
                        }
                    }
                    else if (child.Name == "w:instrText")
                    {
                        // handled in w:fldChar=begin, so we do not need to display it
                    }
                    else if (child.Name == "w:sym")
                    {
                        // Unlike wx:sym above, a w:sym child is written as a symbol span while
                        // processing of the run continues; only that symbol span is popped below,
                        // so the run's own span stays on top.
                        var symChild = AcquireSpan();

                        // Same decoding as for wx:sym: the first two characters of w:char are
                        // skipped and the remainder is read as hex.
                        string symbol = char.ConvertFromUtf32(int.Parse(XmlNodeWrapper.GetAttributeString(child, "w:char", null, true, null, true).Substring(2), NumberStyles.HexNumber));
                        switch (symbol)
                        {
                            case "&":
                                symChild.InnerXml += "&amp;";
                                break;
                            case "<":
                                symChild.InnerXml += "&lt;";
                                break;
                            case ">":
                                symChild.InnerXml += "&gt;";
                                break;
                            default:
                                symChild.InnerXml += symbol;
                                break;
                        }

                        string symbolFont = XmlNodeWrapper.GetAttributeString(child, "w:font", null, true, null, true);
                        if (!string.IsNullOrEmpty(symbolFont))
                        {
                            CssRulesetItem fontStyle = new CssRulesetItem();
                            string fontString = XmlNodeWrapper.GetAttributeString(symChild, "style", null, true, null, true);
                            // The span was just created, so it has no style attribute yet and
                            // font-family is the only declaration added here.
                            fontStyle.Parse(fontString);
                            fontStyle.Set("font-family", symbolFont);

                            if (fontStyle.Declarations.Count > 0)
                                XmlNodeWrapper.SetAttribute(symChild, "style", fontStyle.ToString());
                        }

                        // We only pop the spanElement on the full stack yes we need to also pop in this special case
                        mBlockStack.Pop();
                    }
                    else
                        ParseNode(child);
                }
            }

            // From here spanElement is whatever is on top after the children ran: the run's span
            // when one was made, otherwise the current block or an element such as a sup or sub
            // pushed during the run.
            spanElement = mBlockStack.Peek() as XmlElement;
            // A childless copy with the same name and attributes, compared below with the
            // childless copy of the block's last child taken at the start of the run.
            XmlElement cleanSpanElement = spanElement.CloneNode(false) as XmlElement;
            if (createSpan)
            {
                if (spanElement == mBlockStack.Peek())
                    mBlockStack.Pop();

                // The span may already have been detached while parsing the children of a pict.
                if (spanElement.ParentNode == null) return;


                // When the previous sibling has the same tag and attributes as this span, e.g. two
                // consecutive runs with identical bold style attributes, the span is removed and
                // its content appended to that sibling, giving one element instead of two.
                if (
                    (prevBlockClone?.OuterXml == cleanSpanElement?.OuterXml)
                )
                {
                    var parent = spanElement.ParentNode;
                    parent.RemoveChild(spanElement);
                    // After the removal the parent's last child is the sibling captured at the
                    // start of the run, and it receives the span's content.
                    parent.LastChild.InnerXml += spanElement.InnerXml;

                    return;
                }
                else if (string.IsNullOrEmpty(spanElement.InnerXml))
                {
                    // A span that received no content is removed, so formatting with no text
                    // leaves nothing behind.
                    spanElement.ParentNode.RemoveChild(spanElement);
                    return;
                }
                else if (spanElement.ChildNodes.Count == 1 && (spanElement.FirstChild is XmlWhitespace))
                {

                    // For a span holding only whitespace, a single space is taken out of the span
                    // and added to the last text inside the previous sibling, or to the current
                    // block when there is no such text or the sibling is a footnote or
                    // cross-reference. Any other whitespace, such as two spaces, becomes one
                    // no-break space inside the span.
                    if (spanElement.InnerText == " ")
                    {
                        XmlNode previousSibling = spanElement.PreviousSibling;
                        if (spanElement.ParentNode != null) spanElement.ParentNode.RemoveChild(spanElement);
                        XmlNode previousText = previousSibling?.SelectSingleNode("descendant-or-self::text()[last()]"); // its last text keeps the markup around it
                        if (previousText != null && 
                            previousSibling.Name != "TorbeTra:footnote" && 
                            previousSibling.Name != "TorbeTra:xref")
                            previousText.Value += " "; // Needs to remain a space for non MadCap outputs
                        else
                            mBlockStack.Peek().InnerXml += " ";
                    }
                    else
                        spanElement.InnerXml = "&#160;";
                }
                else if (runStyleNode == null && !spanElement.HasAttributes && spanElement.Name != "sup" && spanElement.Name != "sub")
                {
                    // A span with no run style, no attributes and not a sup or sub adds nothing,
                    // so it is replaced by its own content.
                    XmlNodeWrapper.ReplaceWith(spanElement, spanElement.InnerXml);
                }
            }
            else if (spanElement != null)
            {
                // With no span of the run's own, a sup or sub left on top is popped here so that
                // later output returns to the enclosing block.
                if (spanElement.Name == "sup" || spanElement.Name == "sub")
                    mBlockStack.Pop();
            }
        }

        /// <summary>
        /// Creates a span under the current block and pushes it, making it the current block; the
        /// caller owns the matching pop.
        /// </summary>
        XmlElement AcquireSpan()
        {
            XmlElement createdSpan = XmlDocumentWrapper.CreateElement(mTargetDoc, "span");
            mBlockStack.Peek().AppendChild(createdSpan);
            mBlockStack.Push(createdSpan);
            return createdSpan;
        }

        /// <summary>
        /// Returns true on the first child that is one of the twelve properties ParseRunProperties
        /// turns into CSS, all its cases except w:rStyle. A null rPr, or one holding only other
        /// elements, gives false, and then ParseRun makes no span for formatting alone.
        /// </summary>
        bool HasRunProperties(XmlNode node)
        {
            if (node == null)
                return false;

            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.NodeType != XmlNodeType.SignificantWhitespace)
                {
                    if (child.Name == "wx:font")
                        return true;
                    else if (child.Name == "w:sz")
                        return true;
                    else if (child.Name == "w:b")
                        return true;
                    else if (child.Name == "w:i")
                        return true;
                    else if (child.Name == "w:strike")
                        return true;
                    else if (child.Name == "w:caps")
                        return true;
                    else if (child.Name == "w:highlight")
                        return true;
                    else if (child.Name == "w:smallCaps")
                        return true;
                    else if (child.Name == "w:u")
                        return true;
                    else if (child.Name == "w:spacing")
                        return true;
                    else if (child.Name == "w:vertAlign")
                        return true;
                    else if (child.Name == "w:color")
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Turns the children of a run's properties into CSS declarations in styles, and for
        /// w:vertAlign and w:rStyle also changes the element stack. When forCss is true, w:rStyle
        /// is skipped so only declarations are gathered. Unrecognised children go to ParseNode.
        /// </summary>
        void ParseRunProperties(XmlNode node, bool forCss, ref CssRulesetItem styles)
        {
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.NodeType != XmlNodeType.SignificantWhitespace)
                {
                    if (child.Name == "wx:font")
                    {
                        string fontName = XmlNodeWrapper.GetAttributeString(child, "wx:val", null, true, null, true);
                        styles.Set("font-family", fontName);
                    }
                    else if (child.Name == "w:sz")
                    {
                        // A missing w:sz reads as 0 and is skipped, so only a positive size is
                        // converted; Word stores w:sz in half-points.
                        double fontSize = XmlNodeWrapper.GetAttributeDouble(child, "w:val", 0);
                        if (fontSize > 0)
                            styles.Set("font-size", ConvertSizeToPoints(fontSize));
                    }
                    else if (child.Name == "w:b")
                    {
                        // An on/off element without w:val counts as on, so a bare w:b means bold.
                        // off writes normal, and any other value leaves font-weight untouched.
                        string fontWeight = XmlNodeWrapper.GetAttributeString(child, "w:val", "on", true, null, true);
                        if (fontWeight == "on")
                            styles.Set("font-weight", "bold");
                        else if (fontWeight == "off")
                            styles.Set("font-weight", "normal");
                    }
                    else if (child.Name == "w:i")
                    {
                        // Same on/off rule as bold; off passes null to Set for font-style.
                        string fontStyle = XmlNodeWrapper.GetAttributeString(child, "w:val", "on", true, null, true);
                        if (fontStyle == "on")
                            styles.Set("font-style", "italic");
                        else if (fontStyle == "off")
                            styles.Set("font-style", null);
                    }
                    else if (child.Name == "w:strike")
                    {
                        // w:strike and w:u both write text-decoration, so whichever appears later
                        // among the children wins.
                        string fontStrike = XmlNodeWrapper.GetAttributeString(child, "w:val", "on", true, null, true);
                        if (fontStrike == "on")
                            styles.Set("text-decoration", "line-through");
                        else if (fontStrike == "off")
                            styles.Set("text-decoration", null);
                    }
                    else if (child.Name == "w:caps")
                    {
                        string fontCaps = XmlNodeWrapper.GetAttributeString(child, "w:val", "on", true, null, true);
                        if (fontCaps == "on")
                            styles.Set("text-transform", "uppercase");
                        else if (fontCaps == "off")
                            styles.Set("text-transform", null);
                    }
                    else if (child.Name == "w:highlight")
                    {
                        // Word highlight names become CSS colors: none becomes transparent, named
                        // colors become hex values, and darkyellow, which has no System.Drawing
                        // name once the hyphen is gone, maps to Olive.
                        string fontHighlight = XmlNodeWrapper.GetAttributeString(child, "w:val", null, true, null, true);
                        if (fontHighlight != null)
                        {
                            if (fontHighlight == "none")
                            {
                                fontHighlight = "transparent";
                            }
                            else
                            {
                                // Word writes these names with a hyphen, so the first hyphen is
                                // removed, e.g. dark-blue becomes darkblue, the System.Drawing
                                // name.
                                if (fontHighlight.StartsWith("dark") || fontHighlight.StartsWith("light"))
                                {
                                    int splitPoint = fontHighlight.IndexOf('-');
                                    fontHighlight = fontHighlight.Substring(0, splitPoint) + fontHighlight.Substring(splitPoint + 1);
                                }

                                if (fontHighlight == "darkyellow")
                                {
                                    fontHighlight = "Olive";
                                }
                                else
                                {
                                    Color color = Color.FromName(fontHighlight);
                                    if (color == Color.Empty)
                                    {
                                        fontHighlight = "yellow";
                                    }
                                    else
                                    {
                                        // ToArgb includes the alpha byte, so the color Blue gives
                                        // 0xFF0000FF, formatted as FF0000FF; that 8-digit form is
                                        // cut to its last six digits, 0000FF, giving #0000FF.
                                        string colorHex = color.ToArgb().ToString("x");
                                        colorHex = colorHex.ToUpper();
                                        if (colorHex.Length == 2 || colorHex.Length == 4 || colorHex.Length == 6)
                                            fontHighlight = "#" + colorHex;
                                        else
                                            fontHighlight = "#" + colorHex.Substring(2, 6);
                                    }
                                }
                            }

                            styles.Set("background-color", fontHighlight);
                        }
                    }
                    else if (child.Name == "w:smallCaps")
                    {
                        string fontCaps = XmlNodeWrapper.GetAttributeString(child, "w:val", "on", true, null, true);
                        if (fontCaps == "on")
                            styles.Set("font-variant", "small-caps");
                        else if (fontCaps == "off")
                            styles.Set("font-variant", null);
                    }
                    else if (child.Name == "w:u")
                    {
                        string fontUnderline = XmlNodeWrapper.GetAttributeString(child, "w:val", null, true, null, true);
                        if (fontUnderline == "single")
                            styles.Set("text-decoration", "underline");
                        else if (fontUnderline == "none")
                            styles.Set("text-decoration", "none");
                    }
                    else if (child.Name == "w:spacing")
                    {
                        // Letter spacing is in twips and is converted to points; the NaN default
                        // marks an absent value, as with the border widths.
                        double fontSpace = XmlNodeWrapper.GetAttributeDouble(child, "w:val", Double.NaN);
                        if (!fontSpace.Equals(Double.NaN))
                            styles.Set("letter-spacing", ConvertTwipsToPoints(fontSpace));
                    }
                    else if (child.Name == "w:vertAlign")
                    {
                        string fontVert = XmlNodeWrapper.GetAttributeString(child, "w:val", null, true, null, true);
                        // Only superscript and subscript contain script, and the text before it
                        // gives super, renamed to sup, or sub; baseline and other values add
                        // nothing. The new element is appended to the current block and pushed, so
                        // content that follows goes inside it.
                        if (mBlockStack.Count > 0 && !string.IsNullOrEmpty(fontVert))
                        {
                            int scriptIndex = fontVert.IndexOf("script");
                            if (scriptIndex >= 0)
                            {
                                fontVert = fontVert.Substring(0, scriptIndex);

                                XmlNode insertParent = mBlockStack.Peek();
                                // A span on top is detached and popped first, together with
                                // anything already written into it, so the sup or sub sits
                                // directly in the enclosing block instead of inside that span.
                                if (insertParent.Name == "span")
                                {
                                    insertParent.ParentNode.RemoveChild(insertParent);
                                    mBlockStack.Pop();
                                    insertParent = mBlockStack.Peek();
                                }

                                // Even if we produce xhtml, the use of sup and sub is in context. It does not enhance
                                // readability to replace these with span tags to which I would have to then assign a
                                // relative postion, and then assure that a line-height was not set which might cause the
                                // output to appear to have wide line spacing.
                                if (fontVert == "super")
                                    fontVert = "sup";
                                XmlNode anElement = XmlDocumentWrapper.CreateElement(mTargetDoc, fontVert);
                                insertParent.AppendChild(anElement);
                                mBlockStack.Push(anElement);
                             }
                        }
                    }
                    else if (child.Name == "w:rStyle" && !forCss)
                    {
                        string runStyle = XmlNodeWrapper.GetAttributeString(child, "w:val", null, true, null, true);
                        // Footnote and endnote reference styles are skipped here, as is an empty
                        // style name.
                        if (runStyle != "FootnoteReference" && runStyle != "EndnoteReference" && !string.IsNullOrEmpty(runStyle))
                        {

                            string runElement;
                            string runClass;
                            StyleMappingType mappingType;
                            GetReplacementHtmlTag(runStyle, out runElement, out runClass, out mappingType, false);

                            bool forcePrimaryOnly = mappingType == StyleMappingType.ReplacePrimaryOnly;

                            if (!string.IsNullOrEmpty(runElement))
                            {
                                XmlNode replaceNode = mBlockStack.Peek();
                                // For a mapped element other than a whose name differs from the
                                // top: a p or span on top is renamed to that element and swapped
                                // in place on the stack, while any other top gets a new child
                                // element of that name, which is pushed.
                                if (!string.IsNullOrEmpty(runElement) && runElement != "a" && replaceNode.LocalName != runElement)
                                {
                                    if (replaceNode.LocalName != "p" && replaceNode.LocalName != "span")
                                    {
                                        replaceNode = XmlDocumentWrapper.CreateElement(mTargetDoc, runElement);
                                        mBlockStack.Peek().AppendChild(replaceNode);
                                        mBlockStack.Push(replaceNode);
                                    }
                                    else
                                    {
                                        replaceNode = XmlNodeWrapper.ReplaceName(mBlockStack.Peek(), runElement);
                                        mBlockStack.Pop();
                                        mBlockStack.Push(replaceNode);
                                    }
                                }

                                // The class goes on replaceNode, which is still the top itself
                                // when no new element was needed, e.g. when the mapping is a or
                                // the top already has that name.
                                if (!string.IsNullOrEmpty(runClass))
                                    XmlNodeWrapper.SetAttribute(replaceNode, "class", runClass);

                                // For ReplacePrimaryOnly mappings, a ruleset for the top element
                                // and class is built from the Word style; if it ends up with a
                                // different primary class, that class replaces the one on the top
                                // element.
                                if (forcePrimaryOnly)
                                {
                                    CssRulesetItem clonedCss = new CssRulesetItem(mBlockStack.Peek().Name, runClass);
                                    CreateCssStyleFromWordStyle(runStyle, ref clonedCss);

                                    // Set the element class after all the the css creation and such is complete but only if necessary.
                                    if (runClass != clonedCss.PrimarySelector.PrimarySelector.PrimaryClass)
                                        XmlNodeWrapper.SetAttribute(mBlockStack.Peek(), "class", clonedCss.PrimarySelector.PrimarySelector.PrimaryClass);
                                }
                            }
                        }
                    }
                    else if (child.Name == "w:color")
                    {
                        // auto becomes black; any other non-empty value is taken as a hex RGB
                        // string and written with a leading #.
                        string hexColor = XmlNodeWrapper.GetAttributeString(child, "w:val", null, true, null, true);
                        if (!string.IsNullOrEmpty(hexColor))
                        {
                            if (hexColor == "auto")
                                styles.Set("color", "black");
                            else if (hexColor != null)
                                styles.Set("color", "#" + hexColor);
                        }
                    }
                    else
                        ParseNode(child);
                }
            }
        }

        #endregion

        #endregion
    }
}
