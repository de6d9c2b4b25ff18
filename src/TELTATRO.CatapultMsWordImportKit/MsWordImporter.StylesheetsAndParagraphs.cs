using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CoreKit;
using TELTATRO.CssKit;
using TELTATRO.XmlKit;
using TELTATRO.HtmlKit;
using TELTATRO.MsWordKit;
using TELTATRO.XmlFormatKit;
using TELTATRO.XmlTableStyleKit;

namespace TELTATRO.CatapultMsWordImportKit
{
	public partial class MsWordImporter : ImporterBase
	{
		#region methods
		/// <summary>
		/// Builds the stylesheet this import writes into. When the project has a master stylesheet,
		/// a copy of it in the temporary project first has this document's earlier import stripped
		/// out. Styles then go into a new sheet (NewCss) when CreateNewStylesheet is set or when
		/// that copy may not be overwritten; otherwise they go into the master copy itself.
		/// </summary>
		protected void SetPrimaryStylesheet()
		{
			// The marker comment holds the first source document's path. A later import of the
			// same document therefore builds an identical Source string, which is how
			// RemoveStaleStylesFromStyleSheet finds the styles it left behind.
			CssCommentItem docMetaTag = new CssCommentItem();
			docMetaTag.Source = $"/*<meta sourceDocument=\"{mFirstSourceUrl.ToFileSystemPath()}\" />*/";
			base.PrimaryCss = new CssStylesheet();

			IUrl projectPrimaryCss = base.Project.GetMasterStylesheetUrl();
			var cssFolder = mTemporaryProject.StylesheetFolder;
			// This is the default target: a sheet in the temporary stylesheet folder, named after
			// the root file.
			IUrl primaryCssLocation = new Url(cssFolder, mRootFile.GetFileName(), CatapultCssFile.Extension);
			base.PrimaryCss.SourceUrl = primaryCssLocation;
			if (projectPrimaryCss != null && !projectPrimaryCss.IsEmpty)
			{
				// Rebuilds the master's path relative to the project content folder inside the
				// temporary project's content folder, so the copy keeps the same relative
				// location.
				IUrl primaryCssPath = new Url(mTemporaryProject.ContentFolder, projectPrimaryCss.ToRelative(base.Project.ContentFolder)?.ToFolderPath()).AddFile(projectPrimaryCss.Name);
				// An existing copy is reused rather than copied again.
				if (!File.Exists(primaryCssPath.ToFileSystemPath()))
				{
					CopyPrimaryCssToTempLocation(projectPrimaryCss, primaryCssPath);
				}
				// Load primary css
				base.PrimaryCss.SourceUrl = primaryCssPath;
				base.PrimaryCss.Load(base.PrimaryCss.SourceUrl);

				if (CreateNewStylesheet)
				{
					int oldCount = base.PrimaryCss?.Items.Count ?? 0;
					// Remove prior import meta tag and trailing styles
					RemoveStaleStylesFromStyleSheet(base.PrimaryCss, docMetaTag);
					// A master copy that held nothing but this document's earlier import is
					// deleted rather than left empty. It is saved only when the strip actually
					// removed items.
					if (base.PrimaryCss?.Items.Count == 0)
					{
						File.Delete(primaryCssPath?.ToFileSystemPath());
					}
					else if (oldCount > base.PrimaryCss?.Items.Count)
					{
						base.PrimaryCss.Save();
					}

					// Now write out new styles to separate sheet
					NewCss = new CssStylesheet();
					NewCss.SourceUrl = primaryCssLocation;
					CompileImportStyles(NewCss, docMetaTag, cssFolder);
					return;
				}
				else
				{
					// The lookup uses a path relative to the temporary project root, so entries in
					// mNonOverwritableFiles have to be in that form to match.
					string relPrimaryCss = primaryCssPath.ToRelativeFileNameAndExtension(base.TemporaryProject.BaseUrl);
					if (mNonOverwritableFiles != null && mNonOverwritableFiles.Contains(relPrimaryCss))
					{
						// We have guaranteed all file names are unique,
						// so all we should have to do to resolve a non-overwritable master css
						// is to generate a unique file name for that file and its location
						// If the primary css was writable all along, we would have overwritten it
						string dupSheetName = FileSystem.Shared.GenerateUniqueUrl(primaryCssPath)?.ToRelativeFileNameAndExtension(base.TemporaryProject.StylesheetFolder);

						// We can't write over the original css, so we create a new one in its place and use that
						NewCss = new CssStylesheet();
						NewCss.SourceUrl = new Url(base.TemporaryProject.StylesheetFolder, dupSheetName);
						CompileImportStyles(NewCss, docMetaTag, cssFolder);
						return;
					}
				}
			}

			// Reached when there is no master stylesheet, or when the master copy is writable and
			// CreateNewStylesheet is off. Import styles then go straight into PrimaryCss.
			CompileImportStyles(base.PrimaryCss, docMetaTag, cssFolder);
		}

		/// <summary>
		/// Appends this document's import styles to currentCss behind its marker comment. Import
		/// items whose flat text matches an existing item, ignoring case, are skipped. Marker
		/// comments found in the import sheet are skipped too, so repeated imports do not pile up
		/// duplicates.
		/// </summary>
		private void CompileImportStyles(CssStylesheet currentCss, CssCommentItem metaTag, IUrl cssFolder)
		{
			currentCss.Items.Add(metaTag);

			//Load Import css
			CssStylesheet importCss = new CssStylesheet();
			
			IUrl importCssLocation = ImportDocument.Stylesheet;
			if (importCssLocation != null && !importCssLocation.IsEmpty)
			{
				// currentCss is reloaded from the import sheet only when CreateNewStylesheet is
				// set; otherwise importCss only supplies the items appended at the end. The marker
				// is inserted at index 0 so the loaded sheet starts with it.
				if (importCssLocation.DoesFileExist() && importCss.TryLoad(importCssLocation) && CreateNewStylesheet)
				{
					currentCss.Load(importCss.SourceUrl);
					currentCss.SourceUrl = cssFolder.AddFile(importCssLocation.Name);
					currentCss.Items.Insert(0, metaTag);
				}
			}

			// Remove stale styles
			RemoveStaleStylesFromStyleSheet(currentCss, metaTag);

			// The tag added above is left in place when another document's styles followed the stale ones
			currentCss.Items.Remove(metaTag);
			// Moving the marker to the end puts it after every remaining style, so everything
			// appended below forms this document's trailing block.
			currentCss.Items.Add(metaTag);

			if (importCss?.Items?.Count > 0)
			{
				foreach (CssItem cssItem in importCss.Items)
				{
					// Non-comment items reach the marker test as null, and IsMetadataComment
					// returns false for null.
					if (!IsMetadataComment(cssItem as CssCommentItem) &&
						!currentCss.Items.Any(item => item.ToFlatString().EqualsIgnoreCase(cssItem.ToFlatString())))
					{
						currentCss.Items.Add(cssItem);
					}
				}
			}
		}

		private void RemoveStaleStylesFromStyleSheet(CssStylesheet styleSheet, CssCommentItem metaTag)
		{
			if (styleSheet == null || styleSheet.Items?.Count == 0)
			{
				return;
			}

			// Find and remove the meta tag of a previous import of this document
			int removalPoint = styleSheet.Items.Count;
			for (int i = 0; i < styleSheet.Items.Count; i++)
			{
				if (styleSheet.Items[i] is CssCommentItem comment &&
				    comment.Source?.EqualsIgnoreCase(metaTag.Source) == true)
				{
					removalPoint = i;
					styleSheet.Items.RemoveAt(i);
					break;
				}
			}

			// Trim the style sheet
			for (int i = removalPoint; i < styleSheet.Items.Count; i++)
			{
				// We blow away leftover comments that we might have written out in a previous job
				// This means that we blow away all trailing user comments, except for the last one that
				// might describe the current import tag to come
				if ((!(styleSheet.Items[i] is CssCommentItem comment) || !IsMetadataComment(comment)) || i == styleSheet.Items.Count - 1)
				{
					// i-- keeps the index on the item that moved into the removed slot.
					styleSheet.Items.RemoveAt(i--);
				}
				else if (IsMetadataComment(comment))
				{
					break;
				}
			}
		}

		/// <summary>
		/// Any comment starting with the meta text counts as a marker, whichever document it names.
		/// Null gives false.
		/// </summary>
		private static bool IsMetadataComment(CssCommentItem comment)
		{
			return comment?.Source?.StartsWithIgnoreCase("/*<meta") == true;
		}

		private void CopyPrimaryCssToTempLocation(IUrl stylesheet, IUrl tempProjSheet)
		{
			// A stylesheet already inside the temporary content folder is not copied onto itself.
			// The read-only flag on the copy is cleared so the later Save or File.Delete on it can
			// succeed.
			if (!base.TemporaryProject.ContentFolder.IsPrefixOf(stylesheet))
			{
				FileSystem.Shared.CopyFile(stylesheet, tempProjSheet);
				FileSystem.Shared.SetReadOnly(tempProjSheet, false);
			}
		}

		/// <summary>
		/// Loads the selected table style only once, while PrimaryTableStyleSheet is null. It is
		/// retargeted to the temporary table-style folder and registered under its file name in
		/// mUsedTableStyles and mPendingTableStyles, which ParseTable reads.
		/// </summary>
		protected void SetPrimaryTableStyleSheet()
		{
			// if no table styles are specified to import, ImportTableStyleSheets will be false and
			//  TableStyleSheet will be null, so don't even bother setting the primary table style sheet
			mTableStylesUsed = ImportTableStyleSheets || TableStyleSheet != null;
			if (TableStyleSheet != null && PrimaryTableStyleSheet == null)
			{
				Url tableSheet = new Url(mTemporaryProject.TableStyleFolder, TableStyleSheet.GetFileNameAndExtension());
				PrimaryTableStyleSheet = new XmlTableStyle();
				if (PrimaryTableStyleSheet.TryLoad(TableStyleSheet))
				{
					using (MemoryStream mstream = new MemoryStream())
					{
						// The name is read before SourceUrl is replaced, so the key is the name of
						// the file that was loaded.
						string tableSheetName = PrimaryTableStyleSheet.SourceUrl.Name;
						PrimaryTableStyleSheet.SourceUrl = tableSheet;
						PrimaryTableStyleSheet.Save(mstream);
						mUsedTableStyles.Add(tableSheetName);
						mPendingTableStyles.Add(tableSheetName, PrimaryTableStyleSheet);

						//Create temp file so that the links are correct.
						WriteTableStyleSheetToDisk(mstream, mFirstSourceUrl.ToFileSystemPath(), PrimaryTableStyleSheet);
					}
				}
			}
		}

		/// <summary>
		/// Turns the children of a w:pPr into declarations on styles. Some children act on the
		/// output instead. w:pStyle, only when forCss is false, changes the block's tag or class.
		/// w:rPr becomes an inline style on the block. Unknown children go to ParseNode.
		/// </summary>
		private void ParseParagraphProperties(XmlNode node, bool forCss, ref CssRulesetItem styles)
		{
			foreach (XmlNode child in node.ChildNodes)
			{
				if (child.NodeType != XmlNodeType.SignificantWhitespace)
				{
					if (child.Name == "w:spacing")
					{
						// NaN marks a missing attribute. NaN < 0 is false, so the clamps below
						// leave a missing value alone.
						double before = child.GetAttributeDouble("w:before", double.NaN);
						double after = child.GetAttributeDouble("w:after", double.NaN);

						// negative spacing is not supported by CSS
						if (before < 0)
						{
							before = 0;
						}

						if (after < 0)
						{
							after = 0;
						}

						// write in margins
						if (!before.Equals(double.NaN))
						{
							// double.Equals treats NaN as equal to NaN, unlike ==, which makes it
							// usable as the missing-value test. Values are twentieths of a point,
							// so 240 means 12pt.
							styles.Set("margin-top", ConvertTwipsToPoints(before));
						}
						if (!after.Equals(double.NaN))
						{
							styles.Set("margin-bottom", ConvertTwipsToPoints(after));
						}
					}
					else if (child.Name == "w:keepNext")
					{
						styles.Set("page-break-after", "avoid");
					}
					else if (child.Name == "w:keepLines")
					{
						styles.Set("page-break-inside", "avoid");
					}
					else if (child.Name == "w:pageBreakBefore")
					{
						styles.Set("page-break-before", "always");
					}
					else if (child.Name == "w:widowControl")
					{
						// w:widowControl always maps to a minimum of two lines for both orphans
						// and widows.
						styles.Set("orphans", "2");
						styles.Set("widows", "2");
					}
					else if (child.Name == "w:ind" && mListStack.Count == 0)
					{
						// While mListStack is not empty, w:ind is ignored here. int.MinValue marks
						// a missing attribute.
						int first = child.GetAttributeInt("w:first-line", int.MinValue);
						int left = child.GetAttributeInt("w:left", int.MinValue);
						int right = child.GetAttributeInt("w:right", int.MinValue);
						int hanging = child.GetAttributeInt("w:hanging", int.MinValue);

						if (!first.Equals(int.MinValue))
						{
							styles.Set("text-indent", ConvertTwipsToPoints(first));
						}

						if (!left.Equals(int.MinValue))
						{
							if (left < 0)
							{
								left = 0;
							}

							// A left indent equal to the hanging indent is folded into
							// text-indent. With left 720 and hanging 720 the result is margin-left
							// 0 and, because hanging > left, a text-indent of 36pt. With left 1440
							// and hanging 360 the result is margin-left 72pt and text-indent
							// -18pt.
							if (left == hanging)
							{
								left = 0;
							}

							styles.Set("margin-left", ConvertTwipsToPoints(left));

							// The hanging indent is used only when w:left is present, and it
							// replaces any text-indent taken from w:first-line. Equal values leave
							// text-indent untouched.
							if (!hanging.Equals(int.MinValue))
							{
								string hangingString = ConvertTwipsToPoints(hanging);
								if (hanging < left)
								{
									styles.Set("text-indent", "-" + hangingString);
								}

								if (hanging > left)
								{
									styles.Set("text-indent", hangingString);
								}
							}
						}

						if (!right.Equals(int.MinValue))
						{
							if (right < 0)
							{
								right = 0;
							}

							styles.Set("margin-right", ConvertTwipsToPoints(right));
						}
					}
					else if (child.Name == "w:tabs") { }
					else if (child.Name == "w:jc")
					{
						// justification
						ParseJustification(child, "w:", ref styles);
					}
					else if (child.Name == "w:outlineLvl")
					{
						// indicates what heading level this paragraph is
						// Word: outlineLvl=0 => Heading 1
						// This corresponds to HTML <H1>, so CSS will have heading-level = 1
						// Compensate for this by adding 1
						int lvl = child.GetAttributeInt("w:val", int.MinValue);
						if (!lvl.Equals(int.MinValue))
						{
							lvl++;
							styles.Set("mc-heading-level", lvl.ToString()); // FB 36027
						}
					}
					else if (child.Name == "w:pStyle" && !forCss)
					{
						string styleName = child.GetAttributeString("w:val", null, true);
						if (!string.IsNullOrEmpty(styleName))
						{
							string newBlock = null;
							string tag  = null;
							StyleMappingType mappingType;
							// Returns a replacement block name, a class and the mapping kind. A
							// Normal mapping means no generated CSS class is made for the Word
							// style.
							GetReplacementHtmlTag(styleName, out newBlock, out tag, out mappingType, true);
							bool makeClass = mappingType != StyleMappingType.Normal;
							XmlNode block = mBlockStack.Peek();
							// Only a plain p is renamed. The renamed node is pushed so the rest of
							// the paragraph lands in it.
							if (!string.IsNullOrEmpty(newBlock) && block.LocalName == "p" && block.LocalName != newBlock)
							{
								block = mBlockStack.Peek().ReplaceName(newBlock);
								mBlockStack.Push(block);
							}

							if (!string.IsNullOrEmpty(tag) || !makeClass)
							{
								// With a Normal mapping the class attribute is written even when
								// tag is null or empty.
								block.SetAttribute("class", tag);

								// Must convert global style to CSS rule, add it to the style sheet, and
								// update the tag to the converted name
								if (makeClass)
								{
									CssRulesetItem convertedCreatedStyle = new CssRulesetItem(mBlockStack.Peek().Name, tag);
									CreateCssStyleFromWordStyle(styleName, ref convertedCreatedStyle);

									// The converter may store the rule under a different class
									// than requested. The block takes the class the rule actually
									// ended up with.
									if (tag != convertedCreatedStyle.PrimarySelector.PrimarySelector.PrimaryClass)
									{
										mBlockStack.Peek().SetAttribute("class", convertedCreatedStyle.PrimarySelector.PrimarySelector.PrimaryClass);
									}
								}
							}
						}
					}
					else if (child.Name == "w:pBdr")
					{
						// paragraph border
						// Some docs have a pBdr tag nested 3 deep that does contain child elements,
						// unlike the top-level pBdr tags that are found at the same level.  For this reason,
						// we ignore any pBdr tags that are nested this deep, though be aware they may contain
						// child elements
						if (child.ParentNode.ParentNode.ParentNode.Name != "wx:pBdrGroup")
						{
							foreach (XmlNode pChild in child.ChildNodes)
							{
								if (pChild.NodeType != XmlNodeType.SignificantWhitespace)
								{
									ParseBorderNode(pChild, "w:", ref styles);
								}
							}
						}
					}
					else if (child.Name == "w:shd")
					{
						ParseShading(child, "w:", ref styles);
					}
					else if (child.Name == "w:rPr")
					{
						CssRulesetItem styleSetter = new CssRulesetItem();
						XmlNode block = mBlockStack.Peek();
						// Paragraph-level run properties go into a separate ruleset, not into
						// styles. That ruleset becomes the block's inline style only when
						// PreserveWordStyles is set.
						ParseRunProperties(child, true, ref styleSetter);

						if (PreserveWordStyles && styleSetter.Declarations.Count > 0)
						{
							block.SetAttributeString("style", styleSetter.ToString());
						}
					}
					else
					{
						ParseNode(child);
					}
				}
			}
		}

		/// <summary>
		/// Maps Word alignment to text-align. "both" becomes justify; any other value, such as
		/// distribute, sets nothing.
		/// </summary>
		private void ParseJustification(XmlNode node, string prefix, ref CssRulesetItem styles)
		{
			string align = node.GetAttributeString(prefix + "val", null, true);
			if (align == "both")
			{
				styles.Set("text-align", "justify");
			}
			else if (align == "left" || align == "right" || align == "center")
			{
				styles.Set("text-align", align);
			}
		}

		/// <summary>
		/// Converts one w:p into an output block. The steps run in this order: document split, list
		/// detection, pending bookmarks, children, split cross-references, TOC/index removal,
		/// list-scoped styles, list unwinding based on the next sibling, and empty-paragraph
		/// cleanup.
		/// </summary>
		private void ParseParagraph(XmlNode node)
		{
			mCurrentParagraph = node;
			mInNonListParagraph = false;
			mParsedCustomListProps = false;

			// multiple documents must check for a section break before processing the paragraph
			// so that we can write out a a new document and start a new block stack
			if (DoDocumentSplit(node))
			{
				StartNewTargetDocument(node);
			}

			XmlNode block = null;
			XmlNode listProperties = null;
			XmlNode paragraphProperties = node.LookupChild("w:pPr");
			if (paragraphProperties != null)
			{
				listProperties = paragraphProperties.LookupChild("w:listPr");
			}

			// If there's a w:listPr tag and an actual list properties tag...
			if (paragraphProperties != null && listProperties != null)
			{
				block = CreateListFromParagraphProperties(paragraphProperties, listProperties);
			}

			// If we're still in a list item, but this para isn't part of a list, add a new paragraph and exit the list
			// This happens when Word has a list with multiple paragraphs under the a numbering item, but the non-numbered
			// paragraphs aren't indented to the level of the numbering item text.
			if (block == null && mListItemStack.Count > 0)
			{
				// A paragraph with a missing or zero left indent leaves the open list item. An
				// indented one stays inside the item.
				var ind = 0;
				if (paragraphProperties != null)
				{
					var element = paragraphProperties.LookupChild("w:ind");
					if (element != null)
					{
						ind = element.GetAttributeInt("w:left", 0);
					}
				}

				if (ind == 0)
				{
					mInNonListParagraph = true;
				}
			}

			if (block == null && !mInFootnote && mInNonListParagraph)
			{
				CloseLists();
			}

			if (block == null)
			{
				// no block was created as a list item, so create a new one and append it to the block or li node on the top of the stack
				block = XmlDocumentWrapper.CreateElement(mTargetDoc, "p");
				// Footnote paragraphs ignore the list item stack and attach to the current block.
				XmlNode parent = (!mInFootnote && mListItemStack.Count > 0 ? mListItemStack.Peek().mListNode : mBlockStack.Peek());
				parent.AppendChild(block);
				mBlockStack.Push(block);
			}

			// Place before paras created from list properties
			while (mPendingBookmarks.Count > 0)
			{
				// Bookmarks are placed in front of the paragraph content. Popping places them in
				// reverse of the order they were queued.
				XmlNode bookmark = mPendingBookmarks.Pop();
				block.AppendChild(bookmark);

				// Need to update the link map
				// This happens when a bookmark has a name to be linked to, but it isn't at the start of the para,
				// in which case FinishBlock sets the place where the bookmark lands, but this linking will
				// happen too late because we add this ref after the link has already been being made
				string bookmarkName = bookmark.GetAttributeString("name", null, true);
				Url oldBm = new Url(mSourceUrl);
				oldBm.Fragment = bookmarkName;
				Url newBm = new Url(mTargetUrl);
				newBm.Fragment = bookmarkName;
				// Maps source#name to target#name so links to the bookmark follow it into the
				// output document.
				mLinkMap[oldBm] = newBm;
			}

			foreach (XmlNode child in node.ChildNodes)
			{
				if (child.NodeType != XmlNodeType.SignificantWhitespace)
				{
					ParseNode(child);
				}
			}

			XmlNode cur = mBlockStack.Peek();
			// Children may push blocks, such as a renamed p. Unwinds until the paragraph's block
			// is on top; if that block is no longer on the stack, nothing is popped.
			while (mBlockStack.Contains(block) && cur != block)
			{
				mBlockStack.Pop();
				cur = mBlockStack.Peek();
			}

			// If we did a document split, start here with a cross reference to a previous doc
			if (!mParsingHeaderFooter && mContinueFromUrl != null)
			{
				XmlNode refPara = XmlDocumentWrapper.CreateElement(mTargetDoc, "p");
				XmlNode xref = XmlDocumentWrapper.CreateElement(mTargetDoc, "TorbeTra:xref");
				refPara.AppendChild(xref);
				xref.SetAttribute("href", mContinueFromUrl.GetFileNameAndExtension());
				xref.SetAttribute("class", "ContinueFrom");
				xref.InnerText = S.Get(21, "Continued from...");
				// The "Continued from" paragraph becomes the first child of the new document's
				// body. It is emitted once, because mContinueFromUrl is cleared right after;
				// header and footer parsing leaves it pending.
				mTargetDoc.DocumentElement.LookupDecendant("body").InsertChildAt(0, refPara);

				// Add the target book to mDocsToResolve list to be resolved later
				mDocsToResolve.AddUnique(mTargetUrl.ToUrl());

				mContinueFromUrl = null;
			}

			// If we did a document split, close this one out, and map the name to where it should have been in the old doc
			if (!mParsingHeaderFooter && mContinueToUrl != null)
			{
				Url oldDoc = new Url(mSourceUrl);
				oldDoc.Fragment = mContinueToUrl.Fragment;
				Url newDoc = new Url(mTargetUrl);
				// Links to the split point's fragment in the source resolve to the new target
				// document, without a fragment.
				mLinkMap[oldDoc] = newDoc;
				mContinueToUrl = null;
			}

			// Drop the TOC tag -- we'll add a MadCap TOC element later when the body has been rendered
			if (IsTocParagraph(node) || IsIndexParagraph(node))
			{
				// TOC and index paragraphs are removed from the output. Each proxy is added only
				// while its flag is unset.
				cur.ParentNode.RemoveChild(cur);
				mBlockStack.Pop();

				if (IsTocParagraph(node) && !mTocProxyAdded)
				{
					AddTocProxy();
				}

				if (IsIndexParagraph(node) && !mIndexProxyAdded)
				{
					AddIndexProxy();
				}

				return;
			}

			// fix for 24648 and 24649
			// ugly - if a list child paragraph/li has a list paragraph style with indentation settings,
			// we need to create new styles that scope the list paragraph style to only this list, and assign
			// them to either the p tags or the li tags, depending on cardinality.

			const string c_ClassTag = "class";
			const string c_StyleTag = "style";
			// For a paragraph inside a list item, the paragraph's class rule is copied as an li
			// rule, and its inline style is merged into the li's style.
			if ((cur.Name == "p" && cur.ParentNode?.Name == "li"))
			{
				// font display would be the same as the liSTyle -> no generated style required
				string liStyle = cur.ParentNode.FirstChild.GetAttributeString(c_ClassTag, string.Empty, true);
				AddListRulesetToStylesheet(cur.ParentNode, c_ClassTag, liStyle);

				// compare the item style with the item style, create a uniqued version to apply
				// on the  li tag or p tag
				string stylesTag = cur.ParentNode.GetAttributeString(c_StyleTag, string.Empty, true);
				string pStyle = cur.ParentNode.FirstChild.GetAttributeString(c_StyleTag, string.Empty, true);

				AddListItemStyles(cur.ParentNode, stylesTag, pStyle);
			}
			else if (cur.Name == "li" && cur.FirstChild?.Name == "p")
			{
				string pClass = cur.FirstChild.GetAttributeString(c_ClassTag, string.Empty, true);
				AddListRulesetToStylesheet(cur, c_ClassTag, pClass);

				// styles can also be used
				string liStyle = cur.GetAttributeString(c_StyleTag, string.Empty, true);
				string pStyle = cur.FirstChild.GetAttributeString(c_StyleTag, string.Empty, true);

				AddListItemStyles(cur, liStyle, pStyle);
			}

			// The paragraph's own block is popped before deciding how far to unwind the list
			// stacks.
			mBlockStack.Pop();

			// Deal with the next paragraph
			XmlNode nextPara = node.NextSibling;
			XmlNode nextParaListProps = null;

			if (nextPara != null)
			{
				// The next sibling decides how lists are closed. A sibling without w:pPr closes
				// them. A w:pPr without list properties closes them only when its left indent is
				// zero or negative, so indented continuation paragraphs stay in the item. Another
				// paragraph's w:listPr, which is always a different node, pops at most one p and
				// then one li, leaving outer lists open.
				XmlNode nextPPr = nextPara.LookupChild("w:pPr");
				if (nextPPr != null)
				{
					nextParaListProps = nextPPr.LookupChild("w:listPr");
					// If the next para isn't part of a list, clean up our list stacks
					if (nextParaListProps == null)
					{
						// If next pPr indentation amount is zero
						var ind = 0;

						if (nextPPr != null)
						{
							var element = nextPPr.LookupChild("w:ind");
							if (element != null)
							{
								ind = element.GetAttributeInt("w:left", 0);
							}
						}
						if (ind <= 0)
						{
							CloseLists();
						}
					}
					// if the list properties object exists and is not the current paragraph's list properties...
					else if (listProperties != nextParaListProps)
					{
						 // When we have various nested lists prior to this, we want to only pop out one level
						if (mBlockStack.Peek().Name == "p")
						{
							mBlockStack.Pop();
						}

						if (mBlockStack.Peek().Name == "li")
						{
							mBlockStack.Pop();
						}
					}
				}
				else
				{
					CloseLists();
				}
			}
			// in a table and no subsequent paragraph in node (footnotes still exit in mInFootnote = true )
			else if (!mInFootnote && mTableInfoStack.Count > 0)
			{
				// if this is the last node in a table cell, then pop up to the cell
				// and pop the list item stack.
				while (mBlockStack.Peek().Name != "th" &&
				       mBlockStack.Peek().Name != "td" &&
				       mBlockStack.Peek().Name != "div")
				{
					mBlockStack.Pop();
				}

				if (mListItemStack.Count > 0)
				{
					mListItemStack.Pop();
				}
			}
			else
			{
				// in no list or table
				RemoveLeftoverListsFromStacks();
			}

			// Deal with null, empty, and single-nested-child paragraphs
			if (cur is XmlElement paragraph)
			{
				// was the paragraph and list removed already?
				if (paragraph.ParentNode == null)
				{
					return;
				}

				// clean up paragraphs with no child nodes
				if (!paragraph.HasChildNodes)
				{
					// A paragraph with no children is kept in td and th cells and for new-line
					// nodes, filled with a non-breaking space so it still takes a line. Elsewhere
					// it is removed.
					if (string.IsNullOrEmpty(paragraph.InnerText) || paragraph.InnerText.IsWhiteSpace())
					{
						// remove paragraph tag (if not a new line tag) to eliminate extra vertical whitespace
						if (paragraph.ParentNode.Name == "td" ||
						    paragraph.ParentNode.Name == "th" ||
						    IsNewLineNode(node))
						{
							paragraph.InnerXml += "&#160;";
						}
						else
						{
							// remove paragraph tag to eliminate extra vertical whitespace
							paragraph.ParentNode.RemoveChild(paragraph);
						}

						return;
					}
				}

				// clean up paras with no attributes and no content
				if (!paragraph.HasAttributes)
				{
					if (string.IsNullOrEmpty(paragraph.InnerText) || paragraph.InnerText.IsWhiteSpace())
					{
						if (paragraph.HasChildNodes)
						{
							if (paragraph.ChildNodes.Count != 1)
							{
								// An attribute-less paragraph with whitespace-only text and more
								// than one child is replaced by its inner XML. A p holding an img
								// is kept so the image keeps its block.
								if (paragraph.Name != "p" || paragraph.LookupChild("img") == null)
								{
									paragraph.ReplaceWith(paragraph.InnerXml);
									return;
								}
							}
						}
					}
				}

				// Deal with single-nested-child paragraphs
				if (paragraph.ChildNodes.Count == 1 && paragraph.FirstChild is XmlWhitespace)
				{
					// remove paragraph tag to eliminate extra vertical whitespace
					if (paragraph.ParentNode.Name == "td" || paragraph.ParentNode.Name == "th")
					{
						paragraph.InnerXml += "&#160;";
					}
					else
					{
						// remove paragraph tag to eliminate extra vertical whitespace
						paragraph.ParentNode.RemoveChild(paragraph);
					}

					return;
				}

				// Only paragraphs that survive the cleanup above get keywords inserted.
				InsertKeyword(cur);
			}
		}

		/// <summary>
		/// Pops each list together with its block while the block on top is that list's node, never
		/// past body. Then drops one list item level.
		/// </summary>
		private void CloseLists()
		{
			while (mBlockStack.Peek().Name != "body" &&
			       mListStack.Count > 0 &&
			       mListStack.Peek().mListNode == mBlockStack.Peek())
			{
				mBlockStack.Pop();
				mListStack.Pop();
			}

			if (mListItemStack.Count > 0)
			{
				mListItemStack.Pop();
			}

			RemoveLeftoverListsFromStacks();
		}

		/// <summary>
		/// Merges pStyle into liStyle and writes the result to the list item's style. A declaration
		/// is skipped only when both its name and value already exist, so a property with two
		/// different values appears twice. Nothing is written when pStyle is empty.
		/// </summary>
		private void AddListItemStyles(XmlNode listItem, string liStyle, string pStyle)
		{
			// General strategy is to
			// add the pStyle settings to the ULLIStyle Uniqued version,
			// or in any case where there's no ULLIStyle,
			// create a unique style and place that in the li tag
			if (!string.IsNullOrEmpty(pStyle))
			{
				// merge the pStyle declarations into the liStyle
				CssRulesetItem liStyleRs = new CssRulesetItem();
				liStyleRs.Parse(liStyle);

				CssRulesetItem pStyleRs = new CssRulesetItem();
				pStyleRs.Parse(pStyle);
				foreach (CssDeclarationItem style in pStyleRs.Declarations)
				{
					var found = liStyleRs.Declarations.Find(x => x.Name == style.Name && x.Value == style.Value);
					if (found == null)
					{
						liStyleRs.Add(style);
					}
				}

				if (liStyleRs.Declarations.Count > 0)
				{
					listItem.SetAttributeString("style", liStyleRs.ToString());
				}
			}
		}

		/// <summary>
		/// Clones the rule whose element is p and whose class is pClass, renames its element to li
		/// and adds it. AddRulesetToStylesheet takes the ruleset by ref, so the class is read back
		/// afterwards. Nothing happens when no such p rule exists.
		/// </summary>
		private void AddListRulesetToStylesheet(XmlNode listItem, string classTag, string pClass)
		{
			// we need to work with a copy of the ruleset...
			if (!string.IsNullOrEmpty(pClass))
			{
				List<CssRulesetItem> pRs = CurrentCss.CollectRulesWithClass(pClass);
				if (pRs.Count > 0)
				{
					CssRulesetItem uniqueRs = pRs.Find(x =>
						x.PrimarySelector.PrimarySelector.Name == "p" && x.PrimarySelector?.PrimarySelector?.PrimaryClass == pClass)?.Clone() as CssRulesetItem;

					if (uniqueRs != null)
					{
						uniqueRs.PrimarySelector.PrimarySelector.Name = "li";
						this.AddRulesetToStylesheet(ref uniqueRs);
						listItem.SetAttributeString(classTag, uniqueRs.PrimarySelector.PrimarySelector.PrimaryClass);
					}
				}
			}
		}

		/// <summary>
		/// Later sources override earlier ones: w:fill over w:bgcolor, and wx:bgcolor over both. A
		/// # is prepended to each value as read.
		/// </summary>
		private void ParseShading(XmlNode node, string prefix, ref CssRulesetItem styles)
		{
			string bgColor = node.GetAttributeString(prefix + "bgcolor", null, true);
			if (!string.IsNullOrEmpty(bgColor))
			{
				styles.Set("background-color", $"#{bgColor}");
			}

			bgColor = node.GetAttributeString(prefix + "fill", null, true); // FB 37455
			if (!string.IsNullOrEmpty(bgColor) && bgColor != "auto") // an automatic fill is no background
			{
				styles.Set("background-color", $"#{bgColor}");
			}

			bgColor = node.GetAttributeString("wx:bgcolor", null, true);
			if (!string.IsNullOrEmpty(bgColor)) // wx: prefix doesn't have to ever be considered
			{
				styles.Set("background-color", $"#{bgColor}");
			}
		}

		/// <summary>
		/// Only wx:jc becomes CSS; every other child goes to ParseNode.
		/// </summary>
		private void ParseAbsolutePositioning(XmlNode node, ref CssRulesetItem styles)
		{
			// absolute positioning is not supported in CSS
			foreach (XmlNode child in node.ChildNodes)
			{
				if (child.NodeType != XmlNodeType.SignificantWhitespace)
				{
					if (child.Name == "wx:jc")
					{
						ParseJustification(child, "wx:", ref styles);
					}
					else
					{
						ParseNode(child);
					}
				}
			}
		}
		#endregion
	}
}
