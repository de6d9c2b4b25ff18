/*
 * Converts a parsed Word document into separate HTML topics and turns Word hyperlinks and
 * bookmarks into anchors. DoDocumentSplit is asked per paragraph whether to split, and
 * StartNewTargetDocument then does the split. It moves the open blocks on mBlockStack and
 * mListStack into temporary stacks, saves mTargetDoc through SaveTargetDocument, starts a new
 * document, reattaches the saved nodes through RebuildStacks, and names the next file from the
 * next paragraph that has text. The shared state is mBlockStack, whose top is the node that
 * receives new content, plus mListStack, mSplitType, mCurrentCharCount and mTargetUrl. Links aimed
 * at fragments of mSourceUrl are queued in mDocsToResolve so their href can be resolved later.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CssKit;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;
using TELTATRO.HtmlKit;
using TELTATRO.AppKit;
using TELTATRO.MsWordKit;
using TELTATRO.XmlTableStyleKit;
using System.Collections;
using Microsoft.Win32;
using TELTATRO.XmlFormatKit;


namespace TELTATRO.CatapultMsWordImportKit
{
	public partial class MsWordImporter : ImporterBase
	{
		#region 		MsWordImporter_PrivateSplitAndContinue

		/// <summary>
		/// The minimum-length check runs first, so it blocks even a style match. A style match wins
		/// over the maximum limit. Example: with min 500, max 2000 and a count of 300 the result is
		/// false; with a count of 2500 and no style match the result is MaxCharLimitReached.
		/// StartNewTargetDocument reads mSplitType and resets it to None.
		/// </summary>
		private bool DoDocumentSplit(XmlNode paragraph)
		{
			if (mNoSplitting)
				return false;

			bool doSplit = false;

			if (ImportDocument.UseMinCharLimit && mCurrentCharCount < ImportDocument.MinCharLimit)
				return false;

			if (SplitOnStyle(paragraph))
			{
				doSplit = true;
				mSplitType = SplitType.SplitOnStyle;
			}

			if (!doSplit && ImportDocument.UseMaxCharLimit && mCurrentCharCount > ImportDocument.MaxCharLimit)
			{
				doSplit = true;
				mSplitType = SplitType.MaxCharLimitReached;
			}

			return doSplit;
		}


		/// <summary>
		/// The page layout folder associated with mSourceUrl
		/// </summary>
		/// <returns>Returns a unique page layout folder</returns>
		private Url GetUniquePageLayoutFolder()
		{
			// This is the candidate folder in the temporary project, named after the source file.
			// It is returned unchanged unless the real project already has that folder and some
			// entry in mNonOverwritableFiles contains the name.
			Url pageLayoutFolderForSource = new Url(mTemporaryProject.PageLayoutFolder.AddFolder(mSourceUrl.GetFileName()));

			string inputURL = mSourceUrl.GetFileName();

			if (mProject.PageLayoutFolder.AddFolder(mSourceUrl.GetFileName()).DoesDirectoryExist())
			{
				Predicate<string> containsTargetUrl = delegate (string url)
				{
					if (url.ToString().Contains(inputURL))
					{
						return true;
					}

					return false;
				};

				if (mNonOverwritableFiles.Find(containsTargetUrl) != null)
				{
					int index = 1;
					string url = pageLayoutFolderForSource.GetFileName();

					// A single trailing digit sets the starting suffix and is stripped for the
					// first existence test. For "Guide2", index becomes 3 and the loop tries
					// "Guide2_3", then "Guide2_4". Because inputURL is updated, the predicate
					// searches for each new candidate, and the loop stops when the folder is
					// missing or no protected entry contains it.
					if (char.IsNumber(url[url.Length - 1]))
					{
						index = int.Parse(url.Substring(url.Length - 1));
						url = url.Substring(0, url.Length - 1);
						index++;
					}

					while (mProject.PageLayoutFolder.AddFolder(url).DoesDirectoryExist() && mNonOverwritableFiles.Find(containsTargetUrl) != null)
					{
						url = pageLayoutFolderForSource.GetFileName();

						url = url + "_" + index;

						inputURL = url;

						++index;
					}

					// Get the directory that matches the URL created above
					pageLayoutFolderForSource = new Url(mTemporaryProject.PageLayoutFolder.AddFolder(url));
				}
			}

			return pageLayoutFolderForSource;
		}


		/// <summary>
		/// CSS work is skipped when there is no current stylesheet or the target is a page layout.
		/// When inline styles are minimized, table, col, th, tr and td keep their inline styles
		/// unless the project stylesheet is in use.
		/// </summary>
		private void SaveTargetDocument(XmlDocument doc, IUrl targetUrl, bool linkToMasterPage)
		{
			if ((CurrentCss != null) && !targetUrl.HasExtensionIn(FileExtensions.PageLayout))
			{
				CssStylesheetLinkList localStyleLinks = new CssStylesheetLinkList();
				CssStylesheetLink link = new CssStylesheetLink(CurrentCss);
				localStyleLinks.Add(link);
				CssComputedStylesheet compStylesheet = new CssComputedStylesheet();

				compStylesheet.Compute(localStyleLinks);

				compStylesheet.Normalize(doc);

				if (ConvertInlineToCssStyles)
				{
					string[] exceptions;
					if (UseProjectStyleSheet)
						exceptions = new string[] { };
					else
						exceptions = new string[] { "table", "col", "th", "tr", "td" };

					CurrentCss.MinimizeLocalStyles(doc.DocumentElement, exceptions);
				}

				if (RemoveInlineFormatting)
				{
					CurrentCss.RemoveLocalStyles(doc.DocumentElement);

					// After RemoveLocalStyles, spans that held only inline styling have no
					// attributes left, and each one is passed to UnbindNode.
					foreach (XmlElement span in doc.DocumentElement.SelectNodes("//span[not(@*)]"))
						XmlNodeWrapper.UnbindNode(span);
				}
				LinkDocumentToCss(CurrentCss, doc, targetUrl);
			}

			if (KeepSourceLinks)
				XmlNodeWrapper.SetAttribute(doc.DocumentElement, "TorbeTra:sourceDocument", mSourceUrl.ToFileSystemPath());

			if (!mNewProjectImport)
			{
				SetTopicLanguage(mTargetDoc);
			}

			// Neighbouring pre elements directly under body are merged into the earlier one with a
			// CRLF between them. The walk runs backwards, so removals never shift the children not
			// yet visited. For three in a row, A, B and C: C merges into B, then B+C merges into
			// A.
			if (XmlNodeWrapper.LookupDecendants(doc.DocumentElement, "pre").Count > 0)
			{
				XmlNode docBody = XmlNodeWrapper.LookupDecendant(doc.DocumentElement, "body");
				for (int i = docBody.ChildNodes.Count - 1; i >= 0; i--)
				{
					XmlNode pre = docBody.ChildNodes[i];
					if (pre.Name != "pre" || pre.PreviousSibling == null || pre.PreviousSibling.Name != "pre")
						continue;

					XmlWhitespace sep = doc.CreateWhitespace("\r\n");
					XmlNode prevSib = pre.PreviousSibling;
					prevSib.InnerXml = prevSib.InnerXml + sep.OuterXml + pre.InnerXml;
					pre.ParentNode.RemoveChild(pre);
				}
			}

			// Every saved file is recorded in mOutputUrls, and AddUnique keeps a repeated save
			// from adding it twice.
			XmlDocumentWrapper.SaveAsXhtml(doc, targetUrl);
			mOutputUrls.AddUnique(targetUrl.ToUrl());

			// Send progress message
			ExecContext.LogStandard(string.Format(S.Get(15, "Created topic: {0}..."), targetUrl.GetFileNameAndExtension()));
		}

		/// <summary>
		/// A null parent saves the current topic without naming a follow-on file, for example as a
		/// final flush. A non-null parent is the node that starts the next topic.
		/// </summary>
		private void StartNewTargetDocument(XmlNode parent)
		{
			Stack<XmlNode> tempStack = new Stack<XmlNode>();
			Stack<ListInfo> tempListStack = new Stack<ListInfo>();

			// The bottom entry of mBlockStack is kept, and every entry above it is unwound. An
			// open list is replaced by a clone that holds only its last item, emptied. If that
			// list is the current ListInfo's list, the ListInfo is moved to tempListStack and
			// pointed at the clone.
			while (mBlockStack.Count > 1)
			{
				XmlNode parentNode = mBlockStack.Peek();
				if (parentNode.Name == "ol" || parentNode.Name == "ul")
				{
					XmlNode cloneListNode = GetModifiedListClone(mBlockStack.Pop(), false);

					tempStack.Push(cloneListNode);
					if (mListStack.Count > 0)
					{
						ListInfo listInfo = mListStack.Peek();
						if (parentNode == listInfo.mListNode)
						{
							listInfo.mListNode = cloneListNode;
							tempListStack.Push(listInfo);
							mListStack.Pop();
						}
					}
				}
				else
				{
					// A block inside an item of the current list is replaced by a clone of that
					// list that keeps its last item and that item's content. The item's last child
					// is pushed first and the list second, so RebuildStacks reopens the list
					// before its content. The li and list entries left on mBlockStack are then
					// discarded.
					XmlNode listContentNode = mBlockStack.Pop();
					if (mListStack.Count > 0)
					{
						ListInfo listInfo = mListStack.Peek();
						XmlNode listNode = listInfo.mListNode;
						XmlNode listContent = listContentNode.ParentNode;
						XmlNode testList = listContent?.ParentNode;
						if (listContent != null && testList != null && testList == listNode)
						{
							XmlNode newList = GetModifiedListClone(testList);
							tempStack.Push(newList.LastChild.LastChild);
							tempStack.Push(newList);
							if (mBlockStack.Peek().Name == "li")
								mBlockStack.Pop();
							if (mBlockStack.Peek().Name == "ol" || mBlockStack.Peek().Name == "ul")
								mBlockStack.Pop();
							listInfo.mListNode = newList;
							tempListStack.Push(listInfo);
							mListStack.Pop();
							continue;
						}
					}

					// Other blocks are detached from the outgoing topic, so RebuildStacks
					// re-attaches them, with their content, in the new one. li entries are dropped
					// because the list clones recreate them.
					if (listContentNode.Name != "li")
					{
						if (listContentNode.ParentNode != null)
						{
							listContentNode.ParentNode.RemoveChild(listContentNode);
						}
						tempStack.Push(listContentNode);
					}
				}
			}
			var bodyNode = XmlNodeWrapper.LookupDecendant(mTargetDoc.DocumentElement, "body");
			// The && binds tighter than the ||, so this means an empty body, or a body under the
			// minimum when the limit is on. Either way the open nodes go back, and a split that
			// has a parent is cancelled so the same topic continues.
			if (string.IsNullOrEmpty(bodyNode.InnerXml) || ImportDocument.UseMinCharLimit && bodyNode.InnerText.Length < ImportDocument.MinCharLimit)
			{
				RebuildStacks(tempStack, tempListStack);

				if (parent != null)
				{
					mSplitType = SplitType.None;
					return;
				}
			}

			FixEmptyNodes(bodyNode);

			// A pending private-field name renames the topic being saved. The old-to-new URL pair
			// is recorded, and the name is used only once.
			if (mPrivateFieldFilename != null)
			{
				IUrl origUrl = mTargetUrl;
				string privateFieldFilename = StringHelpers.TruncateToLength(mPrivateFieldFilename, ImportDocument.FilenameLength);
				mTargetUrl = mTargetFolder.AddFile(privateFieldFilename + ".htm");
				mTargetUrl = GetUniqueFilename(mTargetUrl);
				mTargetUrl = FileSystem.Shared.GenerateUniqueUrl(mTargetUrl);
				mPrivateFieldFilename = null;
				mPrivateFieldFiles.Add(origUrl, mTargetUrl);
			}

			if (MakeContinuationLinks)
			{
				if (mSplitType != SplitType.None)
				{
					AddContinuationLinks();
				}
			}

			mCurrentCharCount = 0;

			SaveTargetDocument(mTargetDoc, mTargetUrl, true);
			mTopicUrls.AddUnique(mTargetUrl.ToUrl());

			// Once the topic is saved, a fresh document is set up, and the remaining bottom block
			// is emptied before the saved nodes are reattached beneath it.
			InitializeTargetDocument();
			mListStack.Clear();
			mBlockStack.Peek().InnerXml = "";

			RebuildStacks(tempStack, tempListStack);

			if (parent == null)
			{
				mSplitType = SplitType.None;
				return;
			}

			// Example: a next heading of "Install: Step 1" gives "Install Step 1.htm", truncated
			// to FilenameLength. The name is then made unique twice, once against this import and
			// once against the file system.
			string prettyName = GetPrettyFilenameFromNode(parent);		// Get new title
			var docTitle = XmlNodeWrapper.LookupDecendant(mTargetDoc.DocumentElement, "title");

			if (!string.IsNullOrEmpty(prettyName))
			{
				string insertFilename = StringHelpers.TruncateToLength(prettyName, ImportDocument.FilenameLength);	// Get the first n characters as the new filename	
				mTargetUrl = mTargetFolder.AddFile(insertFilename + ".htm");
			}
			else
			{
				// Name file after source, since we have to pick something
				mTargetUrl = mTargetFolder.AddFile(mSourceUrl.GetFileName() + ".htm");
			}

			mTargetUrl = GetUniqueFilename(mTargetUrl);

			mTargetUrl = FileSystem.Shared.GenerateUniqueUrl(mTargetUrl);

			// The title is written here only when the first heading is not used as the title. It
			// falls back to the unique file name.
			if (!ImportDocument.UseFirstHeadingAsTopicTitle)
			{
				if (!string.IsNullOrEmpty(prettyName))
				{
					docTitle.InnerText = prettyName;
				}
				else
				{
					docTitle.InnerText = mTargetUrl.GetFileName();
				}
			}

			mTargetUrl = AddUsedFilename(mTargetUrl);

			mSplitType = SplitType.None;
		}


		/// <summary>
		/// Removing index i and then decrementing it keeps the loop at index 0, so it removes first
		/// children until one remains. For ul(li1, li2, li3) the clone is ul(li3). With
		/// saveGrandchild false, li3 is emptied too.
		/// </summary>
		private static XmlNode GetModifiedListClone(XmlNode grandparent, bool saveGrandchild = true)
		{
			XmlNode grandParentClone = grandparent.CloneNode(true /** deep **/);

			for (int i = 0; i < grandParentClone.ChildNodes.Count - 1; i++)
			{
				grandParentClone.RemoveChild(grandParentClone.ChildNodes[i--]);		// remove all but the last child
			}

			if (!saveGrandchild)
			{
				XmlNode grandchild = grandParentClone.FirstChild;
				if (grandchild != null)
				{
					for (int i = 0; i < grandchild.ChildNodes.Count; i++)
					{
						grandchild.RemoveChild(grandchild.ChildNodes[i--]);			// remove all grandchildren
					}
				}
			}

			return grandParentClone;
		}


		/// <summary>
		/// tempStack pops in the reverse of the order used in StartNewTargetDocument, so outer
		/// containers are rebuilt before what they hold.
		/// </summary>
		private void RebuildStacks(Stack<XmlNode> tempStack, Stack<ListInfo> tempListStack)
		{
			while (tempStack.Count > 0)
			{
				XmlNode push = tempStack.Pop();
				XmlNode blockParent = mBlockStack.Peek();
				XmlNode inList = push.ParentNode;
				XmlNode inList2 = (inList != null) ? inList.ParentNode : null;	// null checker

				if (tempListStack.Count > 0)
				{
					XmlNode tempNodeToAdd = tempListStack.Peek().mListNode;
					// A saved list clone goes into the last item of an open list, or else into the
					// block parent. The top mListItemStack entry is redirected to the clone's last
					// li, and the ListInfo returns to mListStack.
					if (push == tempNodeToAdd)
					{
						(blockParent.Name == "ol" || blockParent.Name == "ul" ? blockParent.LastChild : blockParent).AppendChild(tempNodeToAdd);
						mBlockStack.Push(tempNodeToAdd);
						if (mListItemStack.Count > 0)
						{
							ListInfo item = mListItemStack.Pop();
							item.mListNode = tempNodeToAdd.LastChild;
							mListItemStack.Push(item);
						}
						mListStack.Push(tempListStack.Pop());
						continue;
					}
				}
				else if (inList != null && inList.Name == "li" && inList2 != null && (inList2.Name == "ol" || inList2.Name == "ul"))
				{
					XmlNode container = inList2.ParentNode;
					if (container != null && container.Name == "body")
					{
						mBlockStack.Pop();
					}
					mBlockStack.Push(push);
					continue;
				}

				AppendChildToParent(blockParent, push);
				mBlockStack.Push(push);
			}
		}

		/// <summary>
		/// A p may not hold blockquote, div, h1 to h6 or pre, so those go to the paragraph's parent
		/// instead. If the p has no parent, the node stays unattached even though the caller still
		/// pushes it.
		/// </summary>
		private static void AppendChildToParent(XmlNode blockParent, XmlNode push)
		{
			if (blockParent.Name == "p")
			{
				if (push.Name == "blockquote" || push.Name == "div" || IsHeading(push.Name) || push.Name == "pre")
				{
					blockParent.ParentNode?.AppendChild(push);
					return;
				}
			}
			blockParent.AppendChild(push);
		}

		static bool IsHeading(string strValue)
		{
			if (String.IsNullOrEmpty(strValue))
				return false;

			return strValue == "h1" || strValue == "h2" || strValue == "h3" || strValue == "h4" || strValue == "h5" || strValue == "h6";
		}

		/// <summary>
		/// Each bookmark-end annotation found in the paragraph is matched by aml:id to its start
		/// annotation anywhere in the source body. The result is true when that start's w:name
		/// begins with "_Toc". Ends without an id are skipped.
		/// </summary>
		private bool IsLinkedToToc(XmlNode paragraph)
		{
			// NOTE:  I'm doing it in a hack this way because in production I only see the 
			// <w:annotation /> nodes that are specifically for TOC'ed elements.  However,
			// when I run the unit tests, it sees both the annotation nodes with and without
			// bookmark names.
			// <w:annotation w:type="Word.Bookmark.End" aml:id="34"/>
			// <w:annotation w:type="Word.Bookmark.Start" aml:id="34" w:name="_Toc256000006"/>
			XmlNodeList tocNodes = XmlNodeWrapper.LookupDescendantsWithAttribute(paragraph, "aml:annotation", "w:type", "Word.Bookmark.End");
			foreach (XmlNode node in tocNodes)
			{
				var annotationId = XmlNodeWrapper.GetAttributeInt(node, "aml:id", Int32.MinValue);
				if (annotationId.Equals(Int32.MinValue))
					continue;

				var annotationStartNode = XmlNodeWrapper.LookupDescendantWithAttribute(mSourceDocBody, "aml:annotation", "aml:id", annotationId.ToString());
				var bookmarkName = annotationStartNode.GetAttributeString("w:name");
				if (bookmarkName != null && bookmarkName.StartsWith("_Toc"))
					return true;
			}
			return false;
		}

		/// <summary>
		/// A paragraph holding an xref is appended at the end of the current body, pointing at
		/// mSourceUrl with the fragment "Continue" plus the counter. A counter of 3 gives
		/// "Continue3" and leaves 4. The flags make sure each CSS ruleset is added to the
		/// stylesheet only once.
		/// </summary>
		protected void AddContinuationLinks()
		{
			if (ImportDocument.AddContinuedLinks)
			{
				XmlNode para = XmlNodeWrapper.AddChild(XmlNodeWrapper.LookupDecendant(mTargetDoc.DocumentElement, "body"), "p");

				XmlNode anchor = XmlDocumentWrapper.CreateElement(mTargetDoc, "TorbeTra:xref");
				para.AppendChild(anchor);

				string continueBookmark = string.Format("Continue{0}", mContinueBookmark++);

				Url continueTo = new Url(mSourceUrl);
				continueTo.Fragment = continueBookmark;
				XmlNodeWrapper.SetAttribute(anchor, "href", continueTo.ToString());
				XmlNodeWrapper.SetAttribute(anchor, "class", "ContinueTo");
				anchor.InnerText = S.Get(16, "Continued on...");

				// We will need to resolve the continuation href once we have calculated the resolved name of the source doc
				mDocsToResolve.AddUnique(mTargetUrl.ToUrl());

				if (!mContinueToStyleAdded)
				{
					CssRulesetItem ruleset = new CssRulesetItem("TorbeTra|xref", "ContinueTo");
					ruleset.Add("mc-format", ImportDocument.ContinuedLinkFormat);
					AddRulesetToStylesheet(ref ruleset);

					mContinueToStyleAdded = true;
				}
				mContinueToUrl = continueTo;
			}

			if (ImportDocument.AddContinuedFromLinks)
			{
				mContinueFromUrl = mTargetUrl;
				if (!mContinueFromStyleAdded)
				{
					CssRulesetItem ruleset = new CssRulesetItem("TorbeTra|xref", "ContinueFrom");
					ruleset.Add("mc-format", ImportDocument.ContinuedFromLinkFormat);
					AddRulesetToStylesheet(ref ruleset);
					mContinueFromStyleAdded = true;
				}
			}
		}

		/// <summary>
		/// The result is null when no paragraph with text is found from root onward.
		/// </summary>
		protected string GetPrettyFilenameFromNode(XmlNode root)
		{
			var paragraph = GetParagraphWithTextNodes(root);
			return paragraph != null ? MakePrettyFilename(GetInnerTextFromNode(paragraph)) : null;
		}

		/// <summary>
		/// Starting from a p, the parent of a run, or the first w:p descendant, this walks to
		/// following siblings. At the end of a parent it moves on in document order until it
		/// reaches a paragraph that contains w:t nodes.
		/// </summary>
		protected XmlNode GetParagraphWithTextNodes(XmlNode root)
		{
			XmlNode paragraph = null;
			if (root.LocalName == "p")
				paragraph = root;
			else if (root.LocalName == "r")
				paragraph = root.ParentNode;
			else
				paragraph = root.LookupDecendant("w:p");

			if (paragraph == null)
				return null;

			XmlNodeList textNodes = XmlNodeWrapper.LookupDescendantsWithAttribute(paragraph, "w:t", null, null);
			while (textNodes.Count == 0)
			{
				if (paragraph.NextSibling != null)
				{
					paragraph = paragraph.NextSibling;
				}
				else
				{
					paragraph = GetNextParagraphInDocument(paragraph);
				}

				if (paragraph == null)
					return null;

				textNodes = XmlNodeWrapper.LookupDescendantsWithAttribute(paragraph, "w:t", null, null);
			}

			if (textNodes.Count == 0)
				return null;

			return paragraph;
		}

		/// <summary>
		/// Each call collects every w:p in the source body and scans them in order, so the cost
		/// grows with document size.
		/// </summary>
		protected XmlNode GetNextParagraphInDocument(XmlNode para)
		{
			XmlNodeList paraList = XmlNodeWrapper.LookupDescendantsWithAttribute(mSourceDocBody, "w:p", null, null);
			for (int i = 0; i < paraList.Count; i++)
			{
				if (paraList[i] == para)
					return paraList[i + 1];
			}

			return null;
		}

		/// <summary>
		/// Only the w:t of runs that are direct children are read, so text nested deeper, such as
		/// inside a hyperlink, is ignored. A page break ends the result once some text has been
		/// collected: "Title" [page break] "Body" returns "Title".
		/// </summary>
		protected string GetInnerTextFromNode(XmlNode root)
		{
			StringBuilder sb = new StringBuilder();
			foreach (XmlNode child in root.ChildNodes)
			{
				if (child.LocalName == "r")
				{
					foreach (XmlNode nestedChild in child.ChildNodes)
					{
						if (nestedChild.LocalName == "t")
							sb.Append(nestedChild.InnerText);
						else if (nestedChild.LocalName == "br")
						{
							if (XmlNodeWrapper.GetAttributeString(nestedChild, "w:type", null, true, null, true) == "page")
							{
								if (sb.Length == 0)				// Do we have any text in our buffer?
									continue;					// No, continue to next node
								return sb.ToString();			// Yes, return the string
							}
						}
					}
				}
			}
			return sb.ToString();
		}


		/// <summary>
		/// Characters other than letters, digits and underscores become spaces, and runs of spaces
		/// then collapse. Example: "Chapter 1: Intro—Setup" becomes "Chapter 1 Intro Setup".
		/// </summary>
		protected string MakePrettyFilename(string name)		// Name from source input file
		{
			var sb1 = new StringBuilder();
			foreach (var ch in name)
			{
				if (!char.IsLetterOrDigit(ch) && ch != '_')
				{
					sb1.Append(" ");
				}
				else
				{
					sb1.Append(ch);
				}
			}

			// The change the StringBuilder into a string and clean it up
			var strValue = sb1.ToString();
			strValue = strValue.Replace('\t', ' ');
			while (strValue.Contains("  ")) strValue = strValue.Replace("  ", " ");
			strValue = strValue.Trim();
			return strValue;
		}

		#endregion 		MsWordImporter_PrivateSplitAndContinue

		#region 		MsWordImporter_PrivateParseAndSave

		/// <summary>
		/// Each child except significant whitespace is handed to ParseNode.
		/// </summary>
		private void ParseSectionProperties(XmlNode node)
		{
			foreach (XmlNode child in node.ChildNodes)
			{
                if (child.NodeType != XmlNodeType.SignificantWhitespace)
                    ParseNode(child);
			}
		}

		/// <summary>
		/// The anchor comes from w:bookmark, or from a w:dest that starts with '#', which overrides
		/// it. Anchors starting with "_Toc" are recorded and then handed to ParseTocEntry with the
		/// hyperlink's parent, and no link element is made.
		/// </summary>
		private void ParseHyperlink(XmlNode hlink)
		{
			string anchor = XmlNodeWrapper.GetAttributeString(hlink, "w:bookmark", null, true, null, true);
			string dest = XmlNodeWrapper.GetAttributeString(hlink, "w:dest", null, true, null, true);
			if (dest != null && dest.StartsWith("#"))
				anchor = dest.Substring(1);
			if (!String.IsNullOrEmpty(anchor))
			{
				mUsedBookmarks[anchor] = anchor;

				if (anchor.StartsWith("_Toc"))
				{
					ParseTocEntry(hlink.ParentNode);
					return;
				}
			}

			XmlNode linkNode = null;
			// An a element already on top of the stack is reused. Otherwise a new one is appended
			// and pushed, and it is popped at the end only if it is still the top.
			XmlNode parentNode = mBlockStack.Peek();
			if (parentNode.Name == "a")
				linkNode = parentNode;
			else
			{
				linkNode = XmlDocumentWrapper.CreateElement(mTargetDoc, "a");
				parentNode.AppendChild(linkNode);
				mBlockStack.Push(linkNode);
			}

			if ((!String.IsNullOrEmpty(dest)) && String.IsNullOrEmpty(anchor))
			{
// allow links to external docs
XmlNodeWrapper.SetAttribute(linkNode, "href", dest);
			}
			else
			{
				// With an anchor, the href is built from the source document with that fragment. A
				// relative dest such as "other.doc" is resolved against the source folder first,
				// and the topic is queued so the href can be resolved later.
				Url href = new Url(mSourceUrl);
				if (!string.IsNullOrEmpty(dest) && !dest.StartsWith("#"))
					href = new Url(mSourceUrl.ToFolder(), dest);
				href.Fragment = anchor;
				XmlNodeWrapper.SetAttribute(linkNode, "href", href.ToString());

				// We will need to resolve the href once we have calculated the resolved name of the source doc
				mDocsToResolve.AddUnique(mTargetUrl.ToUrl());
			}

			string screenTip = XmlNodeWrapper.GetAttributeString(hlink, "w:screenTip", null, true, null, true);
			XmlNodeWrapper.SetAttribute(linkNode, "title", screenTip);

			foreach (XmlNode node in hlink.ChildNodes)
			{
				ParseNode(node);
			}

			if (mBlockStack.Peek() == linkNode)
				mBlockStack.Pop();
		}

		private void ParseWordBookmark(XmlNode node)
		{
			/*
	<w:annotation w:type="Word.Bookmark.Start" aml:id="34" w:name="_Toc256000006"/>
	<w:annotation w:type="Word.Bookmark.End" aml:id="34"/>

	so what happens is you have an a tag that links to a heading. 
	<h1>
		<a name='_Toc256000006'/>Some Heading
	</h1>
			*/

			string type = XmlNodeWrapper.GetAttributeString(node, "w:type", null, true, null, true);
			if (String.IsNullOrEmpty(type))
				return;

			int id = XmlNodeWrapper.GetAttributeInt(node, "aml:id", Int32.MinValue);
			if (id.Equals(Int32.MinValue))
				return;

			// A named start registers the id-to-name pair and creates an anchor. A named anchor on
			// top of the stack is popped first, so anchors are not nested.
			if (type == "Word.Bookmark.Start")
			{
				string name = XmlNodeWrapper.GetAttributeString(node, "w:name", null, true, null, true);
				if (!String.IsNullOrEmpty(name))
				{
					mBookmarks.Add(id, name);
					XmlNode bookmarkNode = XmlDocumentWrapper.CreateElement(mTargetDoc, "a");
					XmlNodeWrapper.SetAttribute(bookmarkNode, "name", name);

					XmlNode parentNode = mBlockStack.Peek();
					if (parentNode.Name == "a" && !String.IsNullOrEmpty(XmlNodeWrapper.GetAttributeString(parentNode, "name", null, true, null, true)))
					{
						mBlockStack.Pop();
						parentNode = mBlockStack.Peek();
					}

					// An anchor directly under body, table or div is held in mPendingBookmarks.
					// Anywhere else it is appended, and mLinkMap maps source#name to the current
					// target#name.
					if (parentNode.Name != "body" && parentNode.Name != "table" && parentNode.Name != "div")
					{
						parentNode.AppendChild(bookmarkNode);
						var sourceUrl = new Url(mSourceUrl);
						sourceUrl.Fragment = name;
						var targetUrl = new Url(mTargetUrl);
						targetUrl.Fragment = name;
						mLinkMap[sourceUrl] = targetUrl;
					}
					else
					{
						mPendingBookmarks.Push(bookmarkNode);
					}
				}
			}
			else if (type == "Word.Bookmark.End")
			{
				// If the bookmark is empty, we only get a bookmark start node and
				// no bookmark end node.  So we have to do things as they are so far
				// (last if statement) but also make sure that we get to any "a"
				// tags left over on the block stack.
				string bookmarkName = null;
				// The end marker looks up the name by id, finds the anchor with that name on the
				// block stack, and pops entries until that anchor is gone. An unknown id or an
				// anchor that was never pushed leaves the stack untouched.
				if (mBookmarks.TryGetValue(id, out bookmarkName))
				{
					XmlNode bookmark = null;
					foreach (XmlNode value in mBlockStack)
					{
						if (value.GetAttributeString("name") == bookmarkName)
						{
							bookmark = value;
							break;
						}
					}
					if (bookmark != null)
					{
						while (mBlockStack.Contains(bookmark))
						{
							mBlockStack.Pop();
						}
					}
				}
			}
		}

		/// <summary>
		/// The three node lists are gathered on first use and reused on later calls. instrText and
		/// fldSimple are matched by substring, so "_Ref1" also counts as found inside "_Ref12". A
		/// w:hlink bookmark must match exactly.
		/// </summary>
		protected bool IsBookmarkReferenced(string anchor)
		{
			if (mInstrTextNodes == null)
				mInstrTextNodes = mSourceDocBody.LookupDecendants("w:instrText");
			foreach (XmlNode node in mInstrTextNodes)
			{
				if (node.InnerText.Contains(anchor))
					return true;
			}

			if (mFldSimpleNodes == null)
				mFldSimpleNodes = mSourceDocBody.LookupDecendants("w:fldSimple");
			foreach (XmlNode node in mFldSimpleNodes)
			{
				if (node.InnerText.Contains(anchor))
					return true;
				string instr = node.GetAttributeString("w:instr");
				if (!string.IsNullOrEmpty(instr) && instr.Contains(anchor))
					return true;
			}

			if (mHlinkNodes == null)
				mHlinkNodes = mSourceDocBody.LookupDecendants("w:hlink");
			foreach (XmlNode node in mHlinkNodes)
			{
				var bookmark = node.GetAttributeString("w:bookmark");
				if (!string.IsNullOrEmpty(bookmark) && bookmark == anchor)
					return true;
			}

			return false;
		}

		private void ParseImageBorders(XmlNode shape, ref CssRulesetItem styles)
		{
			// Each side present on the shape, such as w10:bordertop, is turned into a
			// "border-top-" prefix for ParseImageBorder. Sides that are missing add no style.
			var borderLocations = new StringList("top", "bottom", "left", "right");

			foreach (var location in borderLocations)
			{
				var xmlName = string.Format("w10:border{0}", location);
				var node = shape.LookupChild(xmlName);
				if (node != null)
				{
					var cssName = string.Format("border-{0}-", location);
					ParseImageBorder(node, cssName, ref styles);
				}
			}
		}
		#endregion 		MsWordImporter_PrivateParseAndSave

	}
}
