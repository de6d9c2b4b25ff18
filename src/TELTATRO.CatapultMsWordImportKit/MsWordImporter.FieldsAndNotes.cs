/*
 * Converts Word XML field codes, simple fields, equations, text boxes, index entries, footnotes
 * and endnotes, and headers and footers into TorbeTra-prefixed elements in the target XHTML
 * document. The methods share mBlockStack. Each parser appends its output to the node on top of
 * the stack. Some push their new element so that the nested ParseNode calls land inside it, then
 * pop it afterwards. Cross-reference and hyperlink builders register each bookmark in
 * mUsedBookmarks and the current target URL in mDocsToResolve. Stylesheet rules for
 * cross-reference classes and note kinds are added once per importer instance, guarded by boolean
 * flags.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Xsl;
using TELTATRO.AppKit;
using TELTATRO.CompressionKit;
using TELTATRO.CoreKit;
using TELTATRO.CssKit;
using TELTATRO.HtmlKit;
using TELTATRO.XmlKit;
using TELTATRO.XmlFormatKit;
using TELTATRO.XmlTableStyleKit;
using TELTATRO.CatapultProjectKit;
using TELTATRO.MsWordKit;


namespace TELTATRO.CatapultMsWordImportKit
{
	/// <summary>
	/// An importer for importing a Word-created XML file
	/// into a Flare project.
	/// </summary>
	/// <remarks>
	/// As implemented, this is intended to be a "headless" controller
	/// that doesn't show up in the ControllerBrowser. It is meant to be
	/// accessed as a DLL and piloted directly.
	/// No doubt, however, ExecContexts and other trappings associated with 
	/// running controllers are still going to be set when this controller is
	/// run.
	/// </remarks>
	public partial class MsWordImporter : ImporterBase
	{
		/// <summary>
		/// Counts the number of equations we parse. Used for logging only.
		/// </summary>
		private int mEquationsParsed = 0;

		/// <summary>
		/// mFootnoteNumberStyle and mEndnoteNumberStyle are the mc-format tokens that ParseNote
		/// hands to DefineNoteStyle. ParseNoteProperties produces such tokens, such as {R} for
		/// upperRoman.
		/// </summary>
		private string mFootnoteFormat;
		private string mFootnoteNumberStyle;
		private string mEndnoteFormat;
		private string mEndnoteNumberStyle;
		/// <summary>
		/// Set by ParseNote right after DefineNoteStyle runs, so each note kind's two CSS rules
		/// reach the stylesheet at most once.
		/// </summary>
		private bool mEndnoteStyleDefined = false;
		private bool mFootnoteStyleDefined = false;

		/// <summary>
		/// While true, InsertKeyword returns early without clearing mPendingKeywords, so keywords
		/// stay pending instead of being emitted into header or footer content.
		/// </summary>
		private bool mParsingHeaderFooter;
		private XmlDocument mTocDocument;
		private XmlNode mTocRoot;
		private bool mTableBorders;
		private bool mTableHeaderSet;
		private bool mTableBodySetOnce;
		private CssRulesetItem mBottomBorder;
		private CssRulesetItem mLeftBorder;
		private CssRulesetItem mRightBorder;
		private CssRulesetItem mTopBorder;
		private CssRulesetItem mInsideHBorder;
		private CssRulesetItem mInsideVBorder;
		private CssRulesetItem mBottomCellMargin;
		private CssRulesetItem mLeftCellMargin;
		private CssRulesetItem mRightCellMargin;
		private CssRulesetItem mTopCellMargin;
		private double mWidthBefore;
		private double mWidthAfter;
		private int mHiddenCellsToAddBefore;
		private int mHiddenCellsToAddAfter;
		private List<double> mColumnWidths;
		private int mCurrentColumn;
		private XmlNode mListRoot;
		private XmlDocument mSourceDoc;
		private XmlDocument mTargetDoc;
		private bool mTableStylesUsed;
		private XmlNode mStyleRoot;
		private XmlNode mSourceDocBody;
		private bool mTocProxyAdded;
		private bool mIndexProxyAdded;
		private bool mNewProjectImport;
		private bool mAutoFitTables;
		private bool mGeneratePageLayouts;
		private bool mUseFirstHeadingAsTopicTitle;
		private bool mUseHeaderRows;
		private bool mSetNewHeaderRow;
		private IUrl mFirstSourceUrl;
		private IUrl mRootFile;
		private IUrl mSourceUrl;
		private IUrl mTargetUrl;
		private IUrl mMasterPageUrl;
		private IUrl mTargetFolder;
		private CssComputedStylesheet mComputedStylesheet;
		private Dictionary<int, string> mBookmarks;
		private string mDefaultLanguage;
		private IUrlList mWordMLDocuments;
		private CatapultImportWordFile mImportDocument;
		private bool mIndexReached;
		private bool mParsedCustomListProps;
		private IUrl mContinueFromUrl;
		private IUrl mContinueToUrl;
		private int mCurrentCharCount;
		/// <summary>
		/// ParseNote and ParseHeaderFooterForMasterPage set this true around each child they parse,
		/// then set it false again afterwards.
		/// </summary>
		private bool mDisableCharCounting;
		private bool mNoSplitting;
		private XmlNode mCurrentParagraph;
		private bool mInNonListParagraph;
		/// <summary>
		/// True only while ParseNote is parsing the children of a note.
		/// </summary>
		private bool mInFootnote;
		private Dictionary<string, string> mSplitStyles;
		private Dictionary<string, int> mTocStyles;
		private Dictionary<string, int> mIndexStyles;
		private XmlNodeList mInstrTextNodes;
		private XmlNodeList mFldSimpleNodes;
		private XmlNodeList mHlinkNodes;

		/// <summary>
		/// Builds a TorbeTra:equation element holding MathML and appends it to the top of
		/// mBlockStack. When the run carries a style class or formatting, the element is wrapped in
		/// a span. Returns false and appends nothing when the equation XML has no math element or
		/// the conversion yields null.
		/// </summary>
		private bool ParseEquation(XmlNode eq)
		{
			XmlNode currentNode = mBlockStack.Peek();
			XmlDocument wordMlDoc = new XmlDocument();
			// The equation is stored as serialized WordprocessingML in the equationxml attribute,
			// so it is loaded into its own document before the math element is searched for.
			wordMlDoc.LoadXml(eq.Attributes["equationxml"].Value);

			// m:oMathPara is tried first, so a display paragraph is converted whole, along with
			// the m:oMath elements it contains.
			XmlNode mathMlSource = XmlNodeWrapper.LookupDecendant(wordMlDoc.DocumentElement, "m:oMathPara")
				?? XmlNodeWrapper.LookupDecendant(wordMlDoc.DocumentElement, "m:oMath");

			string currentClass = string.Empty;
			string cssText = string.Empty;

			if (mathMlSource != null)
			{
				XmlDocument mathml = MsWordDocument.OmmlToMml(mathMlSource.OuterXml.GetHashCode(), mSourceUrl, this);
				ExecContext.LogOutput(string.Format(S.Get(36, "Parsing {0} equations..."), mEquationsParsed++));
				// Both the math element and the outer equation node are scanned for run
				// properties. A property found in both adds its declaration to cssText twice.
				foreach (XmlNode node in new XmlNode[] { mathMlSource, eq })
				{
					// The class comes from the w:rStyle under the math element and is taken only
					// when ImportDocument.ConvertEquations is set.
					XmlNode equationProps = mathMlSource.LookupDecendant("w:rStyle");
					if (equationProps != null && ImportDocument.ConvertEquations)
					{
						currentClass = XmlNodeWrapper.GetAttribute(equationProps, "w:val")?.Value;
					}

					if (!string.IsNullOrEmpty(currentClass))
					{
						ExecContext.Log("Output", string.Format(S.Get(38, "Found style class '{0}'"), currentClass));
					}

					// The order of this array is the order in which the declarations appear in
					// cssText.
					foreach (string prop in new string[] { "wx:font", "w:b", "w:b-cs", "w:i", "w:i-cs", "w:strike", "w:u", "w:bdr", "w:highlight", "w:color", "w:sz" })
					{
						XmlNode child = node.LookupDecendant(prop);
						Func<string, string, string, string> buildStyle = (string orig, string prop2, string val) =>
							orig + prop2 + " : " + val + ";";

						if (child != null)
						{
							// The value attribute uses the child's own prefix, so wx:font reads
							// wx:val while w:color reads w:val. Toggle properties such as w:b
							// ignore the value entirely.
							string val = XmlNodeWrapper.GetAttribute(child, child.Prefix + ":val")?.Value;
							switch (prop)
							{
								case "wx:font":
									cssText = buildStyle(cssText, "font-family", val);
									break;
								case "w:b":
								case "w:b-cs":
									cssText = buildStyle(cssText, "font-weight", "bold");
									break;
								case "w:i":
								case "w:i-cs":
									cssText = buildStyle(cssText, "font-style", "italic");
									break;
								case "w:strike":
									cssText = buildStyle(cssText, "text-decoration", "line-through");
									break;
								case "w:u":
									cssText = buildStyle(cssText, "text-decoration", "underline");
									break;
								case "w:bdr":
									XmlAttribute sz = XmlNodeWrapper.GetAttribute(child, "w:sz");
									// The border width is w:sz halved with integer division, so 5
									// gives 2px, and a missing w:sz gives 1px. A missing color or
									// "auto" becomes black.
									string thickness = sz != null ? (uint.Parse(sz.Value) / 2).ToString() : "1";
									XmlAttribute color = XmlNodeWrapper.GetAttribute(child, "w:color");
									string colorAsString = color != null && color.Value != "auto" ? color.Value : "black";
									cssText = buildStyle(cssText, "border", thickness + "px solid " + colorAsString);
									break;
								case "w:highlight":
									cssText = buildStyle(cssText, "background-color", val);
									break;
								case "w:color":
									// Word stores colors as hex without a leading hash, so FF0000
									// becomes #FF0000.
									cssText = buildStyle(cssText, "color", "#" + val);
									break;
								case "w:sz":
									// Word font sizes are half-points, so 24 becomes 12pt. Integer
									// division rounds odd values down, so 23 becomes 11pt.
									string pointSize = (uint.Parse(val) / 2).ToString();
									cssText = buildStyle(cssText, "font-size", pointSize + "pt");
									break;
							}
						}
					}
				}

				if (mathml != null)
				{
					XmlNode styleSpan = null;

					// A span is created only when there is a class or inline CSS. Otherwise the
					// equation element goes straight into the current block.
					if (!string.IsNullOrEmpty(currentClass) || !string.IsNullOrEmpty(cssText))
					{
						styleSpan = XmlDocumentWrapper.CreateElement(mTargetDoc, "span");

						if (!string.IsNullOrEmpty(currentClass))
						{
							styleSpan.Attributes.Append(mTargetDoc.CreateAttribute("class"));
							styleSpan.Attributes["class"].Value = currentClass;
						}

						if (!string.IsNullOrEmpty(cssText))
						{
							styleSpan.Attributes.Append(mTargetDoc.CreateAttribute("style"));
							styleSpan.Attributes["style"].Value = cssText;
						}
					}

					XmlNode mathMLNode = XmlDocumentWrapper.CreateElement(mTargetDoc, "TorbeTra:equation");

					if (styleSpan != null)
					{
						styleSpan.AppendChild(mathMLNode);
						currentNode.AppendChild(styleSpan);
					}
					else
					{
						currentNode.AppendChild(mathMLNode);
					}

					// The MathML root belongs to a separate XmlDocument. It is placed under
					// mathMLNode only after mathMLNode is already in the target tree.
					XmlNodeWrapper.AppendChildWithClone(mathMLNode, mathml.DocumentElement);
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Handles the instruction text of a complex field. Only REF, PAGEREF and HYPERLINK, in any
		/// letter case, produce output; every other instruction returns immediately. A created node
		/// is appended to the top block and pushed onto mFieldStack, not onto mBlockStack.
		/// </summary>
		private void ParseFieldCode(string instrText)
		{
			string normalized = instrText.ToLower();
			if (!normalized.StartsWith("ref") && !normalized.StartsWith("pageref") && !normalized.StartsWith("hyperlink"))
			{
				return;
			}

			// Splitting on single spaces leaves empty entries where spaces repeat. Removing them
			// from the end keeps the indices valid: "REF  _Ref1 \h" becomes REF, _Ref1, \h, so
			// list[1] is the bookmark.
			StringList list = new StringList(instrText, ' ');
			for (int i = list.Count - 1; i >= 0; i--)
			{
				if (string.IsNullOrEmpty(list[i]))
					list.RemoveAt(i);
			}

			XmlNode fieldNode = null;
			normalized = list[0].ToLower();

			// A REF or PAGEREF with no bookmark argument produces nothing.
			if ((normalized == "pageref" || normalized == "ref") && list.Count > 1)
			{
				fieldNode = CreateCrossReference(list[0], list[1]);
			}
			else if (normalized == "hyperlink")
			{
				// The unsplit text is passed on because CreateHyperlinkFromField does its own
				// splitting.
				fieldNode = CreateHyperlinkFromField(instrText);
			}

			if (fieldNode != null)
			{
				mBlockStack.Peek().AppendChild(fieldNode);
				mFieldStack.Push(fieldNode);
			}
		}

		/// <summary>
		/// A w:fldSimple holds its instruction in w:instr and its result as child nodes. A REF or
		/// PAGEREF crossref is pushed onto mBlockStack so the result children parse into it. Any
		/// other field type creates no element, but its children are still parsed into the current
		/// block.
		/// </summary>
		private void ParseSimpleField(XmlNode node)
		{
			string field = node.GetAttributeString("w:instr", null, true, null);
			if (string.IsNullOrEmpty(field))
				return;
			field = field.Trim();
			// Splitting on backslashes as well separates the switches: "PAGEREF _Ref5 \h" gives
			// PAGEREF, _Ref5, empty, h, and the empty entry is removed.
			StringList list = new StringList(field, new char[] { ' ', '\\' });
			for (int i = list.Count - 1; i >= 0; i--)
			{
				if (string.IsNullOrEmpty(list[i]))
					list.RemoveAt(i);
			}

			XmlNode crossref = null;
			string sType = list[0].ToLower();

			if ((sType == "pageref" || sType == "ref") && list.Count > 1)
			{
				crossref = CreateCrossReference(list[0], list[1]);
			}

			if (crossref != null)
			{
				mBlockStack.Peek().AppendChild(crossref);
				mBlockStack.Push(crossref);
			}
			foreach (XmlNode iter in node.ChildNodes)
			{
				if (iter.NodeType != XmlNodeType.SignificantWhitespace)
					ParseNode(iter);
			}

			// The crossref is popped only if it is still on top. If a child parse left another
			// node above it, both stay on the stack.
			if (crossref != null && crossref == mBlockStack.Peek())
			{
				mBlockStack.Pop();
			}
		}

		/// <summary>
		/// Each cross-reference class rule, PageNumberOnly or ParaTextOnly, is added to the
		/// stylesheet the first time it is needed and never again for this importer.
		/// </summary>
		private bool mContinueToStyleAdded = false;
		private bool mContinueFromStyleAdded = false;
		private bool mParaRefStyleAdded = false;
		private bool mPageRefStyleAdded = false;
		/// <summary>
		/// Returns an unattached TorbeTra:xref whose href is the source URL with the bookmark as
		/// its fragment, so bookmark _Ref42 gives the source URL plus #_Ref42. The field code is
		/// compared case-insensitively. Codes other than pageref and ref get no class.
		/// </summary>
		protected XmlNode CreateCrossReference(string fieldCode, string bookmark)
		{
			XmlNode node = XmlDocumentWrapper.CreateElement(mTargetDoc, "TorbeTra:xref");
			Url xref = new Url(mSourceUrl);
			xref.Fragment = bookmark;
			node.SetAttribute("href", xref.ToString());
			mDocsToResolve.AddUnique(mTargetUrl.ToUrl());
			mUsedBookmarks[bookmark] = bookmark;


			string fcode = fieldCode.ToLower();
			if (fcode == "pageref")
			{
				if (!mPageRefStyleAdded)
				{
					CssRulesetItem item = new CssRulesetItem("TorbeTra|xref", "PageNumberOnly");
					// We only want to output {page}
					item.Add("mc-format", "{page}");

					AddRulesetToStylesheet(ref item);

					mPageRefStyleAdded = true;
				}
				XmlNodeWrapper.SetAttribute(node, "class", "PageNumberOnly");
			}
			else if (fcode == "ref")
			{
				if (!mParaRefStyleAdded)
				{
					CssRulesetItem item = new CssRulesetItem("TorbeTra|xref", "ParaTextOnly");
					// We only want to output {paratext}
					item.Add("mc-format", "{paratext}");

					AddRulesetToStylesheet(ref item);

					mParaRefStyleAdded = true;
				}
				XmlNodeWrapper.SetAttribute(node, "class", "ParaTextOnly");
			}

			return node;
		}
		// https://support.microsoft.com/en-us/office/add-or-edit-hyperlinks-in-word-2633deb3-a887-49da-88a1-b0e6dd8ebf69
		protected XmlNode CreateHyperlinkFromField(string instrText)
		{
			StringList list = new StringList(instrText, ' ');
			if (list.Count == 1)
			{
				//no href
				return null;
			}
			XmlNode xref = XmlDocumentWrapper.CreateElement(mTargetDoc, "a");
			if (!list[1].StartsWith("\\"))
			{
				XmlNodeWrapper.SetAttribute(xref, "href", list[1]);
			}
			for (int i = 1; i < list.Count; i++)
			{
				if (list[i] == "\\o")
				{
					XmlNodeWrapper.SetAttribute(xref, "title", list[i + 1]);
				}
				if (list[i] == "\\l")
				{
					Url xref2 = new Url(mSourceUrl);
					xref2.Fragment = list[i + 1];
					mUsedBookmarks[list[i + 1]] = list[i + 1];
					XmlNodeWrapper.SetAttribute(xref, "href", xref2.ToString());
					mDocsToResolve.AddUnique(mTargetUrl.ToUrl());
				}
				if (list[i].StartsWith("#"))
				{
					Url xref2 = new Url(mSourceUrl);
					xref2.Fragment = list[i];
					// The mUsedBookmarks key drops the leading #, so the token #Intro is stored as
					// Intro, while the fragment is set from the whole token.
					mUsedBookmarks[list[i].Substring(1, list[i].Length - 1)] = list[i].Substring(1, list[i].Length - 1);
					XmlNodeWrapper.SetAttribute(xref, "href", xref2.ToString());
					mDocsToResolve.AddUnique(mTargetUrl.ToUrl());
				}
			}

			return xref;
		}
		/// <summary>
		/// Starting at the run that holds the begin fldChar, walks that run and its later siblings,
		/// skipping anything that is not w:r. It concatenates w:instrText content, with
		/// w:noBreakHyphen read as "-", and stops at a fldChar whose type is end. Result runs hold
		/// w:t, which is not collected. Returns null when no instruction text is found.
		/// </summary>
		protected string ExtractInstrText(XmlNode fldCharBegin)
		{
			XmlNode currentNode = fldCharBegin.ParentNode;
			XmlNode parent = currentNode.ParentNode;
			int index = XmlNodeWrapper.GetChildIndex(currentNode);
			string result = null;

			for (int i = index; i < parent.ChildNodes.Count; i++)
			{
				XmlNode node = parent.ChildNodes[i];

				if (node == null)
					return result;
				if (node.Name != "w:r")
					continue;

				foreach (XmlNode child in node.ChildNodes)
				{
					if (child.Name != "w:fldChar")
					{
						if (child.Name == "w:instrText")
						{
							// Concatenation onto null works in C#, so null plus "REF" is "REF".
							result += child.InnerText;
						}
						else if (child.Name == "w:noBreakHyphen")
						{
							result += "-";
						}
					}
					else
					{
						if (child.GetAttributeString("w:fldCharType", null, true, null) == "end")
						{
							return result;
						}
					}
				}

			}

			return result;
		}
		private string mPrivateFieldFilename;
		/// <summary>
		/// Recognizes only the colon-separated form PRIVATE:TORBETRA:FILENAME:name, compared
		/// case-sensitively, and needs at least four parts. For PRIVATE:TORBETRA:FILENAME:Intro,
		/// parts[3] is Intro. Any text after a further colon is dropped.
		/// </summary>
		private void ParseTorbeTraField(string instrText)
		{
			StringList parts = new StringList(instrText, ':');
			if (parts.Count <= 3)
			{
				return;
			}
			if (parts[0] != "PRIVATE" || parts[1] != "TORBETRA")
			{
				return;
			}
			if (parts[2] == "FILENAME")
			{
				mPrivateFieldFilename = MakePrettyFilename(parts[3]);
				return;
			}
		}
		/// <summary>
		/// Returns true when the node's run holds w:instrText, or when the run right before it
		/// holds a begin fldChar, or the run right after it holds an end fldChar. Only these
		/// adjacent siblings are checked, not the whole span of the field.
		/// </summary>
		private bool IsWithinFieldCode(XmlNode child)
		{
			XmlNode wRun = child.ParentNode;
			if (XmlNodeWrapper.LookupChild(wRun, "w:instrText") != null)
				return true;

			XmlNode neighbor = wRun.PreviousSibling;
			if (neighbor != null)
			{
				XmlNode fldChar = XmlNodeWrapper.LookupChild(neighbor, "w:fldChar");
				if (fldChar != null && fldChar.GetAttributeString("w:fldCharType", null, true, null) == "begin")
					return true;
			}

			neighbor = wRun.NextSibling;
			if (neighbor != null)
			{
				XmlNode fldChar = XmlNodeWrapper.LookupChild(neighbor, "w:fldChar");
				if (fldChar != null && fldChar.GetAttributeString("w:fldCharType", null, true, null) == "end")
					return true;
			}

			return false;
		}
		/// <summary>
		/// Turns a VML text box into a div whose inline style comes from the parent shape's style
		/// and fillcolor. The div is pushed onto mBlockStack while the w:txbxContent children are
		/// parsed into it. Returns without output when there is no w:txbxContent.
		/// </summary>
		private void ParseTextBox(XmlNode textbox)
		{
			XmlNode txbxContent = textbox.LookupChild("w:txbxContent");
			if (txbxContent == null)
				return;

			XmlElement element = XmlDocumentWrapper.CreateElement(mTargetDoc, "div");
			mBlockStack.Peek().AppendChild(element);
			mBlockStack.Push(element);

			XmlNode parentNode = textbox.ParentNode;
			string style = parentNode.GetAttributeString("style", null, true, null);
			CssRulesetItem item = new CssRulesetItem();
			item.Parse(style);

			// VML is often sent as pt, and should be sent as such in the style attribute
			// http://schemas.openxmlformats.org/officeDocument/2006/extended-properties
			// <xsd:simpleType name="ST_CoordinateUnqualified"><xsd:union memberTypes="s:ST_Coordinate xsd:unsignedInt"/></xsd:simpleType>
			// <xsd:simpleType name="ST_Coordinate"><xsd:restriction base="xsd:string"><xsd:pattern value="((-?[0-9]+(\.[0-9]*)?)|(\.[0-9]+))((pt)|(cm)|(mm)|(in)|(pc)|(pi))?"/></xsd:restriction></xsd:simpleType>

			string fillColor = parentNode.GetAttributeString("fillcolor", null, true, null);
			if (!string.IsNullOrEmpty(fillColor))
			{
				item.Set("background-color", fillColor);
			}

			// Setting these to null drops the absolute placement of the shape.
			item.Set("position", null);
			item.Set("z-index", null);

			string val = item.LookupString("margin-left");
			// Negative margins are clamped, so margin-left:-5pt becomes 0pt.
			if (val != null && val.StartsWith("-"))
			{
				item.Set("margin-left", "0pt");
			}
			val = item.LookupString("margin-top");
			if (val != null && val.StartsWith("-"))
			{
				item.Set("margin-top", "0pt");
			}

			val = item.LookupString("width");
			// Only values whose unit is Twip are rewritten, through ConvertTwipsToPoints. All
			// other units are left as written.
			if (val != null && new Value(val).Unit == Unit.Twip)
			{
				double twips = double.Parse(val);
				item.Set("width", ConvertTwipsToPoints(twips));
			}
			val = item.LookupString("height");
			if (val != null && new Value(val).Unit == Unit.Twip)
			{
				double twips = double.Parse(val);
				item.Set("height", ConvertTwipsToPoints(twips));
			}

			XmlNodeWrapper.SetAttribute(element, "style", item.ToString());

			foreach (XmlNode iter in txbxContent.ChildNodes)
				ParseNode(iter);

			// The div is popped only if it is still on top of the stack.
			if (mBlockStack.Peek() == element)
			{
				mBlockStack.Pop();
			}
		}
		/// <summary>
		/// Replaces any border already set on the ruleset with a 1pt solid black one.
		/// </summary>
		protected void AddTextBoxBorders(CssRulesetItem styles)
		{
			styles.Set("border", "solid 1pt black");
		}
		/// <summary>
		/// Handles XE index fields, recognized case-insensitively by the "xe " prefix. The term is
		/// the trimmed text after the first quote, up to the next quote or the end of the string,
		/// so XE "Widgets" gives Widgets. Every accepted term is queued in mPendingKeywords.
		/// </summary>
		private void ParseIndexKeyword(string instrText)
		{
			string normalized = instrText.ToLower();
			if (!normalized.StartsWith("xe "))
			{
				return;
			}

			string term = instrText;
			int idx = term.IndexOf('"');
			if (idx < 0)
			{
				return;
			}
			term = term.Substring(idx + 1);

			if (string.IsNullOrEmpty(term))
				return;

			idx = term.IndexOf('"');
			if (idx >= 0)
			{
				term = term.Substring(0, idx);
			}

			term = term.Trim();
			if (string.IsNullOrEmpty(term))
				return;

			mPendingKeywords.Add(term);

			// It is possible that the current top node is not suitable for holding the
			// keyword, in which case we leave the keyword to be inserted into the next
			// node that is - we don't want to create new nodes solely for that purpose, 
			// as they might introduce stray blocks.
			XmlNode topNode = mBlockStack.Peek();
			if (topNode.Name == "p" || topNode.Name == "span")
			{
				return;
			}
			
			InsertKeyword(topNode);
		}

		/// <summary>
		/// Joins all pending keywords into one term through mPendingKeywords.ToString(), clears the
		/// queue, and inserts a TorbeTra:keyword as the first child of topNode. Does nothing while
		/// the queue is empty or while a header or footer is being parsed.
		/// </summary>
		private void InsertKeyword(XmlNode topNode)
		{
			if (mParsingHeaderFooter)
				return;
			if (mPendingKeywords.Count == 0)
				return;

			string keyword = mPendingKeywords.ToString();
			mPendingKeywords.Clear();
			XmlNode node = XmlDocumentWrapper.CreateElement(mTargetDoc, "TorbeTra:keyword");
			XmlNodeWrapper.SetAttribute(node, "term", keyword);

			XmlNodeWrapper.InsertChildAt(topNode, 0, node);
		}

		/// <summary>
		/// Adds two rules: a TorbeTra|footnote rule for the note class, with endnote placement and
		/// number format when given, and a span rule for the text class, filled from
		/// GetCssStyleInfo.
		/// </summary>
		private void DefineNoteStyle(bool isEndnote, string numberStyle, string noteClass, string spanClass)
		{
			CssRulesetItem item = new CssRulesetItem("TorbeTra|footnote", noteClass);
			if (isEndnote)
			{
				item.Set("mc-footnote-position", "endnote");
			}
			if (numberStyle != null)
			{
				item.Set("mc-footnote-comment-format", numberStyle);
				item.Set("mc-footnote-format", numberStyle);
			}


			AddRulesetToStylesheet(ref item);

			CssRulesetItem item2 = new CssRulesetItem("span", spanClass);
			GetCssStyleInfo(spanClass, ref item2);

			AddRulesetToStylesheet(ref item2);
		}
		/// <summary>
		/// Temporarily pops the current block so the note element is appended to the block beneath
		/// it. With a stack ending in div, p, the note lands in div after p. Then it restores the
		/// stack by popping the note and pushing the saved node back. The stack needs at least two
		/// entries.
		/// </summary>
		private void ParseNote(XmlNode node)
		{
			bool isEndnote = false;
			string noteClass = "footnote";
			string spanClass = "FootnoteText";
			string numberStyle = mFootnoteNumberStyle;

			
			if (node.Name == "w:endnote")
			{
				isEndnote = true;
				noteClass = "endnote";
				spanClass = "EndnoteText";
				numberStyle = mEndnoteNumberStyle;
			}

			bool styleDefined = isEndnote ? mEndnoteStyleDefined : mFootnoteStyleDefined;
			if (!styleDefined)
			{
				DefineNoteStyle(isEndnote, numberStyle, noteClass, spanClass);
				if (isEndnote)
					mEndnoteStyleDefined = true;
				else
					mFootnoteStyleDefined = true;
			}

			XmlNode currentNode = mBlockStack.Peek();
			mBlockStack.Pop();
			XmlNode parentBlock = mBlockStack.Peek();
			XmlNode noteNode = XmlDocumentWrapper.CreateElement(mTargetDoc, "TorbeTra:footnote");
			XmlNodeWrapper.SetAttribute(noteNode, "class", noteClass);
			parentBlock.AppendChild(noteNode);
			mBlockStack.Push(noteNode);
			mInFootnote = true;
			foreach (XmlNode iter in node.ChildNodes)
			{
				// These flags are set and reset around each child, so they end false even if they
				// were true on entry.
				mDisableCharCounting = true;
				mNoSplitting = true;
				ParseNode(iter);
				mNoSplitting = false;
				mDisableCharCounting = false;
			}
			mInFootnote = false;

			mBlockStack.Pop();
			mBlockStack.Push(currentNode);
		}

		/// <summary>
		/// Looks for the first tag anywhere in the source document. When it is found, the default
		/// style is {r} for endnotes and {n} otherwise, and a w:numFmt overrides it. Unknown
		/// formats fall back to {n}. numberFormat receives what XslHelper.Format gives for 1 with
		/// the chosen picture. When the tag is missing, both ref values are left unchanged.
		/// </summary>
		private void ParseNoteProperties(string tag, ref string numberStyle, ref string numberFormat)
		{
			XmlNode node = mSourceDoc.DocumentElement.LookupDecendant(tag);
			if (node != null)
			{
				if (tag == "w:endnotePr")
				{
					numberStyle = "{r}";
				}
				else
				{
					numberStyle = "{n}";
				}
				string format = "1";
				XmlNode child = node.LookupChild("w:numFmt");
				if (child != null)
				{
					numberStyle = child.GetAttributeString("w:val", null, true, null);
					switch (numberStyle)
					{
						case "decimal": format = "1"; numberStyle = "{n}"; break;
						case "upperRoman":
						case "upper-roman": format = "I"; numberStyle = "{R}"; break;
						case "lowerRoman":
						case "lower-roman": format = "i"; numberStyle = "{r}"; break;
						case "upperLetter":
						case "upper-letter": format = "A"; numberStyle = "{A}"; break;
						case "lowerLetter":
						case "lower-letter": format = "a"; numberStyle = "{a}"; break;
						default: format = "1"; numberStyle = "{n}"; break;
					}
				}
				numberFormat = XslHelper.Format(1, format);
			}
		}

		private XmlDocument mHeaderFooterMasterPage;
		/// <summary>
		/// Loads the template resource on the first call and appends one TorbeTra:bodyProxy to its
		/// body. Later calls return the same document, so all headers and footers collect around
		/// that single proxy.
		/// </summary>
		private XmlDocument GetHeaderFooterMasterPage()
		{
			if (mHeaderFooterMasterPage == null)
			{
				mHeaderFooterMasterPage = new XmlDocument();
				XmlDocumentWrapper.Load(mHeaderFooterMasterPage, new Url("resources:ProjectImport/Template.htm"));
				// Master page insertions happen here
				XmlNode wBody = mHeaderFooterMasterPage.DocumentElement.LookupDecendant("body");
				XmlNode bodyProxy = XmlDocumentWrapper.CreateElement(mHeaderFooterMasterPage, "TorbeTra:bodyProxy");
				wBody.AppendChild(bodyProxy);
			}
			return mHeaderFooterMasterPage;
		}
		bool mContainsHeadersOrFooters = false;
		private void LinkDocumentToHeaderFooterMasterPage(XmlDocument doc)
		{
		}

		bool mParsedFooter = false;
		bool mParsedHeader = false;
		/// <summary>
		/// Parses header or footer content into a temporary div in the target document, then copies
		/// its markup into the master page: footers after the proxy, headers before it. Finally it
		/// removes the div and pops the stack down past it. A type other than header or footer
		/// copies nothing but still sets mContainsHeadersOrFooters when content exists.
		/// </summary>
		private void ParseHeaderFooterForMasterPage(XmlNode node, string type)
		{
			
			XmlNode blockContainer = XmlDocumentWrapper.CreateElement(mTargetDoc, "div");
			mBlockStack.Peek().AppendChild(blockContainer);
			mBlockStack.Push(blockContainer);

			foreach (XmlNode iter in node.ChildNodes)
			{
				if (iter.NodeType != XmlNodeType.SignificantWhitespace)
				{
					mDisableCharCounting = true;
					ParseNode(iter);
					mDisableCharCounting = false;
				}
			}

			if (!string.IsNullOrEmpty(blockContainer.InnerXml))
			{
				// These proxies were a hack to make everything consistent places
				XmlNode bodyProxy = GetHeaderFooterMasterPage().DocumentElement.LookupDecendant("TorbeTra:bodyProxy");
				if (type == "footer")
				{
					// The markup is copied as an OuterXml string because the div belongs to
					// mTargetDoc, while the proxy lives in the master page document.
					XmlNodeWrapper.InsertAfter(bodyProxy, blockContainer.OuterXml);
				}
				if (type == "header")
				{
					XmlNodeWrapper.InsertBefore(bodyProxy, blockContainer.OuterXml);
				}
			}

			// Remove immediate body container
			blockContainer.ParentNode.RemoveChild(blockContainer);
			// Popping until the div is gone also discards any nodes that child parses pushed above
			// it.
			while (mBlockStack.Contains(blockContainer))
			{
				mBlockStack.Pop();
			}
			// Empty content leaves all three flags unchanged.
			if (string.IsNullOrEmpty(blockContainer.InnerXml))
				return;

			if (type == "footer")
			{
				mParsedFooter = true;
			}
			if (type == "header")
			{
				mParsedHeader = true;
			}
			mContainsHeadersOrFooters = true;
		}

	}
}
