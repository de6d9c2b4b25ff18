/*
 * Converts the styles of imported Word XML documents into CSS rulesets and HTML tag mappings for
 * the importer. Style definitions are looked up under the w:styles element, and a chain of
 * w:basedOn styles is resolved base first, so derived settings are applied last. Rulesets from
 * those definitions are merged into the current stylesheet through AddRulesetToStylesheet, which
 * renames classes when an existing rule would conflict. Table-related helpers read row properties,
 * default borders and cell margins that are kept in fields. The mStyleRoot field is shared by most
 * lookups and can point at the main source document or at a loaded document's styles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

using TELTATRO.AppKit;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CompressionKit;
using TELTATRO.CoreKit;
using TELTATRO.CssKit;
using TELTATRO.HtmlKit;
using TELTATRO.MsWordKit;
using TELTATRO.XmlFormatKit;
using TELTATRO.XmlKit;
using TELTATRO.XmlTableStyleKit;

namespace TELTATRO.CatapultMsWordImportKit
{
	public partial class MsWordImporter : ImporterBase
	{
		#region Internal methods

		/// <summary>
		/// Reads a w:trPr-style node: row height becomes CSS only when PreserveWordStyles is set,
		/// and gridBefore/gridAfter and wBefore/wAfter are stored in fields for the caller to use
		/// when it builds the row's cells. Unknown children go to the general ParseNode dispatcher.
		/// </summary>
		private void ParseTableRowProperties(XmlNode node, ref CssRulesetItem styles)
		{
			foreach (XmlNode item in node.ChildNodes)
			{
				if (item.NodeType != XmlNodeType.SignificantWhitespace)
				{
					if (item.Name == "w:trHeight" && PreserveWordStyles)
					{
						// NaN is the sentinel for a missing attribute; double.Equals treats NaN as
						// equal to NaN, so the test does detect it.
						double height = XmlNodeWrapper.GetAttributeDouble(item, "w:val", double.NaN);
						if (!height.Equals(double.NaN))
						{
							styles.Set("height", ConvertTwipsToPoints(height));
						}
					}
					else if (item.Name == "w:gridBefore")
					{
						// int.MinValue marks a missing or unreadable w:val, so a real count of
						// zero still overwrites the field.
						int cellsBefore = XmlNodeWrapper.GetAttributeInt(item, "w:val", int.MinValue);
						if (!cellsBefore.Equals(int.MinValue))
						{
							mHiddenCellsToAddBefore = cellsBefore;
						}
					}
					else if (item.Name == "w:gridAfter")
					{
						int cellsAfter = XmlNodeWrapper.GetAttributeInt(item, "w:val", int.MinValue);
						if (!cellsAfter.Equals(int.MinValue))
						{
							mHiddenCellsToAddAfter = cellsAfter;
						}
					}
					else if (item.Name == "w:wBefore")
					{
						double widthBefore = XmlNodeWrapper.GetAttributeDouble(item, "w:w", double.NaN);
						string widthMeasurement = XmlNodeWrapper.GetAttributeString(item, "w:type");
						// Only widths typed "dxa" (twentieths of a point) are kept; percentage or
						// auto widths leave mWidthBefore unchanged.
						if (!widthBefore.Equals(double.NaN) && widthMeasurement == "dxa")
						{
							mWidthBefore = widthBefore;
						}
					}
					else if (item.Name == "w:wAfter")
					{
						double widthAfter = XmlNodeWrapper.GetAttributeDouble(item, "w:w", double.NaN);
						string widthMeasurement = XmlNodeWrapper.GetAttributeString(item, "w:type");
						if (!widthAfter.Equals(double.NaN) && widthMeasurement == "dxa")
						{
							mWidthAfter = widthAfter;
						}
					}
					else
					{
						ParseNode(item);
					}
				}
			}
		}

		/// <summary>
		/// Fills in table-level default borders only on sides the cell's own styles left empty, so
		/// explicit cell borders always win.
		/// </summary>
		private void SetBorderStyles(ref CssRulesetItem styles, bool notLastRow, bool notLastCell)
		{
			string styleTop = styles.LookupString("border-top-style", false);
			string styleLeft = styles.LookupString("border-left-style", false);
			string styleRight = styles.LookupString("border-right-style", false);
			string styleBottom = styles.LookupString("border-bottom-style", false);

			// Without a table on the stack, the top and left checks are skipped but right, bottom
			// and inside borders still apply.
			TableInfo table = ((mTableInfoStack.Count > 0) ? mTableInfoStack.Peek() : null);

			if (table != null)
			{
				// RowCount and CellCount equal to 1 mean the first row or first cell, the only
				// places that get the table's outer top and left borders.
				if (table.RowCount == 1 && mTableBorders && mTopBorder.Declarations.Count > 0 && string.IsNullOrEmpty(styleTop))
				{
					styles.Set(mTopBorder);
				}
				if (table.CellCount == 1 && mTableBorders && mLeftBorder.Declarations.Count > 0 && string.IsNullOrEmpty(styleLeft))
				{
					styles.Set(mLeftBorder);
				}
			}

			if (mTableBorders && mRightBorder.Declarations.Count > 0 && string.IsNullOrEmpty(styleRight))
			{
				styles.Set(mRightBorder);
			}
			if (mTableBorders && mBottomBorder.Declarations.Count > 0 && string.IsNullOrEmpty(styleBottom))
			{
				styles.Set(mBottomBorder);
			}

			// styleBottom was read before any Set, so a cell that is not in the last row receives
			// the outer bottom border and then the inside horizontal border, which is applied
			// after it.
			if (notLastRow && mTableBorders && mInsideHBorder.Declarations.Count > 0 && string.IsNullOrEmpty(styleBottom))
			{
				styles.Set(mInsideHBorder);
			}
			if (notLastCell && mTableBorders && mInsideVBorder.Declarations.Count > 0 && string.IsNullOrEmpty(styleRight))
			{
				styles.Set(mInsideVBorder);
			}
		}

		/// <summary>
		/// Applies the table's default cell margins as padding, side by side, only where the cell
		/// has no padding of its own; null margin rulesets are skipped.
		/// </summary>
		private void SetCellMargins(ref CssRulesetItem styles)
		{
			if (mTopCellMargin != null && mTopCellMargin.Declarations.Count > 0 && string.IsNullOrEmpty(styles.LookupString("padding-top", false)))
			{
				styles.Set(mTopCellMargin);
			}
			if (mBottomCellMargin != null && mBottomCellMargin.Declarations.Count > 0 && string.IsNullOrEmpty(styles.LookupString("padding-bottom", false)))
			{
				styles.Set(mBottomCellMargin);
			}
			if (mLeftCellMargin != null && mLeftCellMargin.Declarations.Count > 0 && string.IsNullOrEmpty(styles.LookupString("padding-left", false)))
			{
				styles.Set(mLeftCellMargin);
			}
			if (mRightCellMargin != null && mRightCellMargin.Declarations.Count > 0 && string.IsNullOrEmpty(styles.LookupString("padding-right", false)))
			{
				styles.Set(mRightCellMargin);
			}
		}

		/// <summary>
		/// Appends the given number of placeholder td elements, each holding a non-breaking space,
		/// to the block on top of mBlockStack, then resets both ref counters to 0 and -1 so the
		/// same hidden cells are not added twice.
		/// </summary>
		protected void AddHiddenCells(ref int cells, ref double pixelWidth)
		{
			double widthOfEach = pixelWidth / cells;
			ConvertTwipsToPoints(widthOfEach);

			XmlNode block = mBlockStack.Peek();
			for (int i = 0; i < cells; i++)
			{
				XmlElement td = XmlDocumentWrapper.CreateElement(mTargetDoc, "td");
				block.AppendChild(td);
				td.InnerXml = "&#160;";
			}
			cells = 0;
			pixelWidth = -1;
		}

		/// <summary>
		/// Lazily caches the w:styles element of mSourceDoc; returns null, leaving the cache empty,
		/// when there is no source document or it has no styles.
		/// </summary>
		private XmlNode AcquireStylesRoot()
		{
			if (mStyleRoot == null)
			{
				if (mSourceDoc == null)
				{
					return null;
				}
				mStyleRoot = mSourceDoc.DocumentElement.LookupDecendant("w:styles");
				if (mStyleRoot == null)
				{
					return null;
				}
			}

			return mStyleRoot;
		}

		/// <summary>
		/// Merges a ruleset into the current stylesheet and rewrites its selector to the class name
		/// actually used; empty rulesets are ignored.
		/// </summary>
		protected override void AddRulesetToStylesheet(ref CssRulesetItem styles)
		{
			if (styles.Declarations.Count == 0)
			{
				return;
			}

			// File stylesheet
			string tag = styles.PrimarySelector.PrimarySelector.Name;
			string tagClass = styles.PrimarySelector.PrimarySelector.PrimaryClass;

			// With no existing rule for this tag and class, the ruleset is added as it stands and
			// keeps its selector.
			var rule = CurrentCss.FindRule(tag, tagClass);
			if (rule != null)
			{
				// The existing rule is cloned before the new declarations are laid over it, so the
				// stylesheet's own rule is not altered; styles now holds the merged result.
				rule = rule.Clone() as CssRulesetItem;
				rule.Set(styles);
				styles = rule;
			}

			if (rule == null)
			{
				// Did not find the rule in the stylesheet
				CurrentCss.Add(styles);
				return;
			}

			// Compute available class name
			string availClassName = null;
			// A rule with the same tag and identical declarations is reused by its class name
			// instead of adding a duplicate.
			var equalClassAndValues = CurrentCss.FindRuleWithEqualTagClassNameAndDeclarations(styles);
			if (equalClassAndValues != null)
			{
				availClassName = equalClassAndValues.PrimarySelector.PrimarySelector.PrimaryClass;
			}
			else
			{
				availClassName = CurrentCss.ComputeAvailableClassName(tag, tagClass);
				string renamedClassName;
				// A class renamed earlier reuses that first name, so every later conflict for one
				// Word class maps to one CSS class; no rule is added in that branch.
				if (!String.IsNullOrEmpty(tagClass) && mRenamedStyles.TryGetValue(tagClass, out renamedClassName))
				{
					availClassName = renamedClassName;
				}
				else
				{
					// Create a new entry
					if (!String.IsNullOrEmpty(tagClass))
					{
						mRenamedStyles.Add(tagClass, availClassName);
					}
					CurrentCss.AddRule(tag, availClassName).Set(styles);
				}
			}

			// Add/Modify the styles
			styles.SetSelector(tag, availClassName);
		}

		/// <summary>
		/// Builds the ruleset for a Word style including its base styles, then merges it into the
		/// stylesheet.
		/// </summary>
		private void CreateCssStyleFromWordStyle(string wordStyle, ref CssRulesetItem styles)
		{
			GetCssStyleInfo(wordStyle, ref styles);
			AddRulesetToStylesheet(ref styles);
		}

		/// <summary>
		/// Returns every loaded document that defines the style by w:styleId, wx:uiName or w:name;
		/// each document is added at most once thanks to the continue statements. Only documents
		/// already in mLoadedWordDocs are searched.
		/// </summary>
		private List<MsWordDocument> FindDocumentForStyle(string styleName)
		{
			List<MsWordDocument> found = new List<MsWordDocument>();
			foreach (Url url in mWordMLDocuments)
			{
				MsWordDocument wordDoc = null;
				if (mLoadedWordDocs.TryGetValue(url, out wordDoc))
				{
					XmlNode styleRoot = wordDoc.Root.LookupDecendant("w:styles");
					if (styleRoot != null)
					{
						XmlNode styleNode = styleRoot.LookupChildWithAttribute("w:style", "w:styleId", styleName);
						if (styleNode != null)
						{
							found.Add(wordDoc);
							continue;
						}
						if (styleNode == null)
						{
							styleNode = styleRoot.LookupDescendantWithAttribute("wx:uiName", "wx:val", styleName);
							if (styleNode != null)
							{
								found.Add(wordDoc);
								continue;
							}
						}
						if (styleNode == null)
						{
							// Try w:name
							styleNode = styleRoot.LookupDescendantWithAttribute("w:name", "w:val", styleName);
							if (styleNode != null)
							{
								found.Add(wordDoc);
							}
						}
					}
				}
			}

			return found;
		}

		/// <summary>
		/// Fills styles from a style definition, base style first: the recursive call runs before
		/// this style's own properties are parsed, so derived settings overwrite inherited ones.
		/// </summary>
		private void GetCssStyleInfo(string styleName, ref CssRulesetItem styles)
		{
			mStyleRoot = AcquireStylesRoot();
			if (mStyleRoot == null)
			{
				return;
			}

			XmlNode styleNode = GetStyleDefinition(styleName);
			if (styleNode == null)
			{
				return;
			}

			// If it is based on another style, recursively process it
			XmlNode basedOn = styleNode.LookupChild("w:basedOn");
			if (basedOn != null)
			{
				string name = basedOn.GetAttributeString("w:val");
				if (!String.IsNullOrEmpty(name))
				{
					// The case-insensitive comparison stops a style that names itself as its own
					// base from recursing without end.
					if (String.Compare(styleName, name, true) != 0)
					{
						GetCssStyleInfo(name, ref styles);
					}
				}
			}

			#region Paragraph properties

			XmlNode paragraphPropertyNode = styleNode.LookupChild("w:pPr");
			if (paragraphPropertyNode != null)
			{
				ParseParagraphProperties(paragraphPropertyNode, true, ref styles);
			}

			#endregion Paragraph properties

			#region Run Properties

			XmlNode rPr = styleNode.LookupChild("w:rPr");
			if (rPr != null)
			{
				ParseRunProperties(rPr, true, ref styles);
				// The heading check applies only when the style has its own w:rPr, and tests the
				// style id, so a heading without a weight gets font-weight normal.
				if (styleName == "Heading1" || styleName == "Heading2" || styleName == "Heading3" ||
				    styleName == "Heading4" || styleName == "Heading5" || styleName == "Heading6")
				{
					// Apparently if the style is a heading and lacks a weight, then it should be explicitly normal
					if (styles.LookupString("font-weight", false) == null)
					{
						styles.Set("font-weight", "normal");
					}
				}
			}

			#endregion Run Properties

			#region Table properties

			XmlNode tblPr = styleNode.LookupChild("w:tblPr");
			if (tblPr != null)
			{
				ParseTableProperties(tblPr, ref styles);
			}

			#endregion Table properties
		}

		/// <summary>
		/// Returns the CssRuleset based on the Word style.  Returns a MultiplePropertyValue if there is more than one defintion
		/// Returns null if none are found.
		/// </summary>
		public object GetCssStylesForWordStyle(string styleName)
		{
			// If no documents are loaded yet, GetUsedStyles loads all of them into the cache so
			// FindDocumentForStyle has something to search.
			if (mLoadedWordDocs.Count == 0)
			{
				GetUsedStyles("paragraph");
				GetUsedStyles("character");
			}
			List<MsWordDocument> wordDoc = FindDocumentForStyle(styleName);

			// A style defined in two or more documents yields the shared MultiplePropertyValue
			// marker rather than one ruleset.
			if (wordDoc.Count > 1)
			{
				return MultiplePropertyValue.Shared;
			}
			if (wordDoc.Count == 0)
			{
				return null;
			}

			XmlNode styleRoot = wordDoc[0].Root.LookupDecendant("w:styles");
			if (styleRoot != null)
			{
				XmlNode styleNode = styleRoot.LookupChildWithAttribute("w:style", "w:styleId", styleName);
				if (styleNode == null)
				{
					styleNode = styleRoot.LookupDescendantWithAttribute("wx:uiName", "wx:val", styleName);
					if (styleNode != null)
					{
						// The uiName and name lookups match the child element, so ParentNode steps
						// up to the w:style element that holds the properties.
						styleNode = styleNode.ParentNode;
					}
				}

				if (styleNode == null)
				{
					styleNode = styleRoot.LookupDescendantWithAttribute("w:name", "w:val", styleName);
					if (styleNode != null)
					{
						styleNode = styleNode.ParentNode;
					}
				}

				if (styleNode == null)
				{
					return null;
				}

				// Unlike GetCssStyleInfo, only the style's own properties are parsed here;
				// w:basedOn is not followed.
				CssRulesetItem returnObj = new CssRulesetItem();

				XmlNode paragraphPropertyNode = styleNode.LookupChild("w:pPr");
				if (paragraphPropertyNode != null)
				{
					ParseParagraphProperties(paragraphPropertyNode, true, ref returnObj);
				}
				XmlNode rPr = styleNode.LookupChild("w:rPr");
				if (rPr != null)
				{
					ParseRunProperties(rPr, true, ref returnObj);
				}
				XmlNode tblPr = styleNode.LookupChild("w:tblPr");
				if (tblPr != null)
				{
					ParseTableProperties(tblPr, ref returnObj);
				}

				return returnObj;
			}
			return null;
		}

		/// <summary>
		/// Computes the style and recursively applies the style to the base style
		/// </summary>
		private XmlNode GetComputedStyleDefinition(string styleName)
		{
			// The definition is deep-cloned so merging base properties into it leaves the source
			// document unchanged.
			XmlNode styleNode = GetStyleDefinition(styleName)?.CloneNode(true);
			if (styleNode == null)
			{
				return null;
			}
			// If it is based on another style, recursively process it
			XmlNode basedOn = styleNode.LookupChild("w:basedOn");
			if (basedOn != null)
			{
				string name = basedOn.GetAttributeString("w:val");
				if (!String.IsNullOrEmpty(name))
				{
					XmlNode outerNode = GetComputedStyleDefinition(name);
					if (outerNode != null)
					{
						#region Set paragraph properties

						XmlNode pPr = styleNode.LookupChild("w:pPr");
						XmlNode innerPProp = outerNode.LookupChild("w:pPr");

						if (pPr == null && innerPProp != null)
						{
							// The base's w:pPr comes from the cloned outer node, so appending
							// moves it out of that clone, not out of the document.
							styleNode.AppendChild(innerPProp);
						}
						else if (innerPProp != null)
						{
							// MergeProperties keeps every property the derived style sets and adds
							// only those the base has that it lacks.
							XmlNode replacement = MergeProperties(pPr, innerPProp);
							styleNode.ReplaceChild(replacement, pPr);
						}

						#endregion Set paragraph properties

						#region Set run properties

						XmlNode rPr = styleNode.LookupChild("w:rPr");
						XmlNode innerRPr = outerNode.LookupChild("w:rPr");

						if (rPr == null && innerRPr != null)
						{
							styleNode.AppendChild(innerRPr);
						}
						else if (innerRPr != null)
						{
							XmlNode replacement = MergeProperties(rPr, innerRPr);
							styleNode.ReplaceChild(replacement, rPr);
						}

						#endregion Set run properties
					}
				}
			}
			return styleNode;
		}

		/// <summary>
		/// Copies into innerProps each base child whose element name is not already present; for
		/// example, a derived w:rPr with w:b gains the base's w:sz but keeps its own w:b. The
		/// merged node is innerProps itself.
		/// </summary>
		private XmlNode MergeProperties(XmlNode innerProps, XmlNode baseProps)
		{
			if (baseProps != null)
			{
				foreach (XmlNode node in baseProps.ChildNodes)
				{
					if (node.NodeType != XmlNodeType.SignificantWhitespace)
					{
						if (innerProps.LookupChild(node.Name) == null)
						{
							innerProps.AppendChild(node.CloneNode(true));
						}
					}
				}
			}
			return innerProps;
		}

		/// <summary>
		/// Scans only direct w:style children in document order and returns the first whose
		/// styleId, wx:uiName or w:name equals the name, compared case-sensitively.
		/// </summary>
		private XmlNode GetStyleDefinition(string styleName)
		{
			mStyleRoot = AcquireStylesRoot();
			if (mStyleRoot == null)
			{
				return null;
			}

			foreach (XmlNode item in mStyleRoot.ChildNodes)
			{
				if (item.Name == "w:style")
				{
					// Try w:styleId
					if (XmlNodeWrapper.GetAttributeString(item, "w:styleId") == styleName)
					{
						return item;
					}
					XmlNode nameNode = XmlNodeWrapper.LookupChild(item, "wx:uiName");
					if (nameNode != null)
					{
						// Try wx:uiName
						if (XmlNodeWrapper.GetAttributeString(nameNode, "wx:val") == styleName)
						{
							return item;
						}
					}
					nameNode = XmlNodeWrapper.LookupChild(item, "w:name");
					if (nameNode != null)
					{
						// Try w:name
						if (XmlNodeWrapper.GetAttributeString(nameNode, "w:val") == styleName)
						{
							return item;
						}
					}
				}
			}
			return null;
		}

		public StringList GetUsedCharacterStyles()
		{
			return GetUsedStyles("character", false);
		}

		public StringList GetUsedParagraphStyles()
		{
			return GetUsedStyles("paragraph", false);
		}

		/// <summary>
		/// Collects display names of styles referenced in the body of every Word document; any type
		/// other than "character" is treated as paragraph. With useCache false each document is
		/// reloaded and replaces its cache entry.
		/// </summary>
		public StringList GetUsedStyles(string type, bool useCache = true)
		{
			StringList styles = new StringList();
			string styleNodeName = "w:pStyle";
			if (type == "character")
			{
				styleNodeName = "w:rStyle";
			}
			foreach (Url wordUrl in mWordMLDocuments)
			{
				MsWordDocument wordDoc = null;

				if (!useCache || !mLoadedWordDocs.TryGetValue(wordUrl, out wordDoc))
				{
					wordDoc = new MsWordDocument();
					wordDoc.Load(wordUrl);
					mLoadedWordDocs[wordUrl] = wordDoc;
				}
				if (wordDoc != null)
				{
					// mStyleRoot is pointed at this document's styles so IsSemiHiddenStyle,
					// through GetStyleDefinition, searches the right document.
					mStyleRoot = wordDoc.Root.LookupChild("w:styles");
					foreach (XmlNode node in wordDoc.Root.LookupDecendant("w:body").LookupDescendantsWithAttribute(styleNodeName, "w:val", null))
					{
						string styleKey = node.GetAttributeString("w:val");
						if (!String.IsNullOrEmpty(styleKey) && !IsSemiHiddenStyle(styleKey))
						{
							// If we can't find a display name for the style, just use the style id itself
							XmlNode styleNode = mStyleRoot.LookupDescendantWithAttribute("w:style", "w:styleId", styleKey);
							if (styleNode != null)
							{
								XmlNode uiNameNode = styleNode.LookupChild("wx:uiName");
								if (uiNameNode != null)
								{
									string uiName = uiNameNode.GetAttributeString("wx:val");
									if (!String.IsNullOrEmpty(uiName))
									{
										// The wx:uiName is preferred, then w:name, then the raw
										// id; AddUnique keeps each name once across all documents.
										styles.AddUnique(uiName);
										continue;
									}
								}
								XmlNode nameNode = styleNode.LookupChild("w:name");
								if (nameNode != null)
								{
									string name = nameNode.GetAttributeString("w:val");
									if (!String.IsNullOrEmpty(name))
									{
										styles.AddUnique(name);
										continue;
									}
								}
							}

							styles.AddUnique(styleKey);
						}
					}
				}
			}
			// Clearing the cache makes the next AcquireStylesRoot read from mSourceDoc again
			// instead of the last loaded document.
			mStyleRoot = null;
			return styles;
		}

		/// <summary>
		/// Builds mSplitStyles, mapping Word style ids to the configured names of styles that start
		/// a new topic. Each name is matched by wx:uiName, then w:name, then by being a style id
		/// itself.
		/// </summary>
		private void InitStylesMap()
		{
			mSplitStyles = new Dictionary<string, string>();
			mStyleRoot = AcquireStylesRoot();
			if (mStyleRoot == null)
			{
				return;
			}

			foreach (string nameKey in ImportDocument.NewTopicStyles)
			{
				// Look for the style in the name maps
				XmlNode wordStyle = mStyleRoot.LookupDescendantWithAttribute("wx:uiName", "wx:val", nameKey);
				if (wordStyle != null)
				{
					string styleKey = wordStyle.ParentNode.GetAttributeString("w:styleId");
					if (styleKey != null)
					{
						mSplitStyles[styleKey] = nameKey;
						continue;
					}
				}
				wordStyle = mStyleRoot.LookupDescendantWithAttribute("w:name", "w:val", nameKey);
				if (wordStyle != null)
				{
					string styleKey = wordStyle.ParentNode.GetAttributeString("w:styleId");
					if (styleKey != null)
					{
						mSplitStyles[styleKey] = nameKey;
						continue;
					}
				}
				// See if the style is indeed there by w:styleId
				wordStyle = mStyleRoot.LookupChildWithAttribute("w:style", "w:styleId", nameKey);
				if (wordStyle != null)
				{
					mSplitStyles[nameKey] = nameKey;
				}
			}
		}

		private bool IsSemiHiddenStyle(string styleId)
		{
			// Header and Footer are always treated as hidden; otherwise the style is hidden when
			// its definition has w:semiHidden.
			if (styleId == "Header" || styleId == "Footer")
			{
				return true;
			}
			XmlNode styleDef = GetStyleDefinition(styleId);
			return styleDef.LookupChild("w:semiHidden") != null;
		}

		/// <summary>
		/// Adds stylesheet links to the HTML head only when the current stylesheet is not already
		/// linked; the links cover the main stylesheet followed by every applied table stylesheet.
		/// </summary>
		private void LinkDocumentToCss(CssStylesheet currentCss, XmlDocument doc, IUrl targetUrl)
		{
			if (currentCss == null)
			{
				return;
			}

			IUrl targetFolder = targetUrl.ToFolder();
			XmlNode head = doc.DocumentElement.LookupDecendant("head");
			if (CssStylesheetLinkList.FindHtmlStylesheetLink(currentCss.SourceUrl, targetFolder, head, null, StylesheetType.Generic) == null)
			{
				UrlList linkUrls = new UrlList(currentCss.SourceUrl);
				linkUrls.AddRange(mAppliedTableStyles);

				CssStylesheetLinkList.InsertHtmlStylesheets(targetFolder, head, null, StylesheetType.Generic, linkUrls);
			}
		}

		/// <summary>
		/// Derives default CSS for p, ol, ul, li and td from the Normal style; nothing is added
		/// when the document has no Normal style.
		/// </summary>
		private void ParseDefaultParagraphStyles()
		{
			CssRulesetItem styles = new CssRulesetItem();

			// Get current document style definition for 'p'
			XmlNode styleNode = GetStyleDefinition("Normal");
			if (styleNode == null)
			{
				return;
			}

			XmlNode paragraphPropertyNode = styleNode.LookupChild("w:pPr");
			if (paragraphPropertyNode != null)
			{
				ParseParagraphProperties(paragraphPropertyNode, true, ref styles);
			}

			XmlNode rPr = styleNode.LookupChild("w:rPr");
			if (rPr != null)
			{
				ParseRunProperties(rPr, true, ref styles);
			}

			// The defaults go on a clone so the td rule below is built from the Normal properties
			// without the forced margins and font size.
			CssRulesetItem pRule = styles.Clone() as CssRulesetItem;
			// Check that we have the following and set to defaults if not
			// <p> { margin-top: 0pt; margin-bottom: 0pt; font-size: 10pt;}
			if (pRule.LookupString("margin-top", false) == null)
			{
				pRule.Set("margin-top", "0pt");
			}
			if (pRule.LookupString("margin-bottom", false) == null)
			{
				pRule.Set("margin-bottom", "0pt");
			}
			if (pRule.LookupString("font-size", false) == null)
			{
				pRule.Set("font-size", "10pt");
			}
			pRule.SetSelector("p", null);
			AddRulesetToStylesheet(ref pRule);

			// Fix for withhold defect WH 4334.  Absence of the margin defaults were
			// preventing the setting from taking effect
			CssRulesetItem olRule = pRule.Clone() as CssRulesetItem;
			olRule.SetSelector("ol", null);
			AddRulesetToStylesheet(ref olRule);
			CssRulesetItem ulRule = pRule.Clone() as CssRulesetItem;
			ulRule.SetSelector("ul", null);
			AddRulesetToStylesheet(ref ulRule);
			CssRulesetItem liRule = pRule.Clone() as CssRulesetItem;
			liRule.SetSelector("li", null);
			AddRulesetToStylesheet(ref liRule);

			CssRulesetItem cellRule = styles.Clone() as CssRulesetItem;
			cellRule.SetSelector("td", null);
			cellRule.Set("vertical-align", "top");
			AddRulesetToStylesheet(ref cellRule);
		}

		/// <summary>
		/// The first w:lang found anywhere under Normal sets the language; EN-US is kept when there
		/// is no Normal style, no w:lang, or no w:val.
		/// </summary>
		protected void ParseDefaultLanguage()
		{
			mDefaultLanguage = "EN-US";

			// Get current document style definition for 'p'
			XmlNode styleNode = GetStyleDefinition("Normal");
			if (styleNode != null)
			{
				XmlNode lang = styleNode.LookupDecendant("w:lang");
				if (lang != null)
				{
					mDefaultLanguage = lang.GetAttributeString("w:val", "EN-US");
				}
			}
		}

		/// <summary>
		/// Writes the current stylesheet to its source location and records that location among the
		/// output files; nothing happens without a current stylesheet.
		/// </summary>
		private void SaveStyleSheets()
		{
			if (CurrentCss != null)
			{
				CssStylesheet css = CurrentCss;
				ExecContext.LogStandard(String.Format(S.Get(37, "Saving stylesheet: {0}..."), css.SourceUrl.GetFileNameAndExtension()));
				using (MemoryStream stream = css.SaveToMemory(css.SourceUrl, false, null, false))
				{
					FileSystem.Shared.TryWriteToDisk(stream, css.SourceUrl);
				}
				mOutputUrls.AddUnique(css.SourceUrl.ToUrl());
			}
		}

		/// <summary>
		/// Resolves a Word style id to its display name, wx:uiName before w:name, falling back to
		/// the id when the style has neither, and turns it into a valid CSS class name.
		/// </summary>
		private void GetCssNameForStyleName(string styleName, out string tagClass)
		{
			mStyleRoot = AcquireStylesRoot();
			string realName = null;

			XmlNode wordStyle = mStyleRoot.LookupChildWithAttribute("w:style", "w:styleId", styleName);
			if (wordStyle != null)
			{
				XmlNode uiNameNode = wordStyle.LookupChild("wx:uiName");
				if (uiNameNode != null)
				{
					realName = uiNameNode.GetAttributeString("wx:val");
				}
				else
				{
					uiNameNode = wordStyle.LookupChild("w:name");
					if (uiNameNode != null)
					{
						realName = uiNameNode.GetAttributeString("w:val");
					}
				}
				if (realName == null)
				{
					realName = styleName;
				}
			}

			tagClass = realName;
			tagClass = CssHelpers.MakeValidCssClassName(tagClass);
		}

		/// <summary>
		/// Sets the html tag and tag class (from Css) to use for the Word styles
		/// Sets the htmlTag to null if there is no entry
		/// </summary>
		/// <param name="tagClass">can return null</param>
		private void GetReplacementHtmlTag(string styleName, out string htmlTag, out string tagClass, out StyleMappingType styleMappingType, bool paragraphLookup)
		{
			string replacementName = null;
			KeyValuePair<string, string> newMapEntry;
			styleMappingType = PreserveStyles ? StyleMappingType.Heading : StyleMappingType.Normal;
			htmlTag = null;
			tagClass = null;

			mStyleRoot = AcquireStylesRoot();
			string realName = styleName; // stays the id when the document does not define the style

			XmlNode wordStyle = mStyleRoot.LookupChildWithAttribute("w:style", "w:styleId", styleName);
			if (wordStyle != null)
			{
				XmlNode uiNameNode = wordStyle.LookupChild("wx:uiName");
				if (uiNameNode != null)
				{
					realName = uiNameNode.GetAttributeString("wx:val");
				}
				else
				{
					uiNameNode = wordStyle.LookupChild("w:name");
					if (uiNameNode != null)
					{
						realName = uiNameNode.GetAttributeString("w:val");
					}
				}
				if (realName == null)
				{
					realName = styleName;
				}
			}
			if (paragraphLookup && ImportDocument.ParagraphStylesMap.TryGetValue(realName, out newMapEntry))
			{
				replacementName = newMapEntry.Key;
				if (!String.IsNullOrEmpty(newMapEntry.Value))
				{
					Enum.TryParse(newMapEntry.Value, out styleMappingType);
				}
				// The map key holds a tag and optional class, such as "h1.Title"; a class of "(MS
				// Word Style)" is replaced by the style's own display name.
				htmlTag = replacementName.SplitTagAndClass(ref tagClass);
				if (tagClass == "(MS Word Style)")
				{
					tagClass = realName;
				}
				if (tagClass != null)
				{
					tagClass = CssHelpers.MakeValidCssClassName(tagClass);
				}
				return;
			}
			if (ImportDocument.CharacterStylesMap.TryGetValue(realName, out newMapEntry))
			{
				replacementName = newMapEntry.Key;
				if (!String.IsNullOrEmpty(newMapEntry.Value))
				{
					Enum.TryParse(newMapEntry.Value, out styleMappingType);
				}
				htmlTag = replacementName.SplitTagAndClass(ref tagClass);
				if (tagClass == "(MS Word Style)")
				{
					tagClass = realName;
				}
				if (tagClass != null)
				{
					tagClass = CssHelpers.MakeValidCssClassName(tagClass);
				}
			}
		}

		/// <summary>
		/// For each loaded document, adds a paragraph mapping for heading 1 to heading 6 styles
		/// that have a wx:uiName and no mapping yet; existing user mappings are left alone.
		/// Documents not yet loaded are loaded and cached first.
		/// </summary>
		public void AssureMappedParagraphStyles(CatapultImportWordFile importDoc)
		{
			// This will make sure that, even if the user has not explicitly chosen a style mapping, heading styles and used
			//   paragraph styles, which are selected for export, get a heading style, differentiable by a class if so configured.
			foreach (Url wordUrl in mWordMLDocuments)
			{
				MsWordDocument wordDoc = null;

				if (!mLoadedWordDocs.ContainsKey(wordUrl))
				{
					wordDoc = new MsWordDocument();
					wordDoc.Load(wordUrl);
					mLoadedWordDocs[wordUrl] = wordDoc;
				}
				else
				{
					mLoadedWordDocs.TryGetValue(wordUrl, out wordDoc);
				}
				if (wordDoc != null)
				{
					XmlNode styleRoot = wordDoc.Root.LookupChild("w:styles");
					if (styleRoot != null)
					{
						XmlNodeList styles = styleRoot.LookupChildren("w:style");
						foreach (XmlNode node in styles)
						{
							XmlNode nameNode = node.LookupChild("w:name");
							if (nameNode != null)
							{
								string name = nameNode.GetAttributeString("w:val");
								if (name != null)
								{
									if (name == "heading 1" || name == "heading 2" || name == "heading 3" ||
									    name == "heading 4" || name == "heading 5" || name == "heading 6")
									{
										XmlNode uiNameNode = node.LookupChild("wx:uiName");
										if (uiNameNode != null)
										{
											string uiName = uiNameNode.GetAttributeString("wx:val");
											if (uiName != null)
											{
												if (!importDoc.ParagraphStylesMap.ContainsKey(uiName))
												{
													StyleMappingType type = importDoc.PreserveStyles
														                        ? StyleMappingType.Heading
														                        : StyleMappingType.Normal;
													// name[8] is the level digit in "heading N"; for
													// example "heading 2" with uiName "Heading 2" maps
													// to "h2.Heading 2" when styles are preserved,
													// otherwise to "h2".
													string newName = type == StyleMappingType.Heading
														                 ? String.Format("h{0}.{1}", name[8], uiName)
														                 : String.Format("h{0}", name[8]);
													importDoc.ParagraphStylesMap[uiName] = new KeyValuePair<string, string>(newName, type.ToString());
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}
		}
		#endregion Internal methods
	}
}
