/*
 * Converts WordML nodes into the HTML target document one node at a time. ParseNode dispatches on
 * each node's qualified name: it recurses into container elements and hands paragraphs, runs,
 * tables, fields and links to other parse methods. Text normally goes to the element on top of
 * mBlockStack, so that stack must hold at least the target body before parsing starts. Runs also
 * tally languages in mLanguages, which SetTopicLanguage and SetProjectLanguage later turn into an
 * xml:lang value. Cleanup helpers and a list bookkeeping struct share the same partial class.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Collections.Generic;

using TELTATRO.AppKit;
using TELTATRO.CompressionKit;
using TELTATRO.CoreKit;
using TELTATRO.CssKit;
using TELTATRO.HtmlKit;
using TELTATRO.XmlKit;
using TELTATRO.XmlTableStyleKit;


using TELTATRO.XmlFormatKit;
using TELTATRO.CatapultProjectKit;

namespace TELTATRO.CatapultMsWordImportKit
{
	public partial class MsWordImporter : ImporterBase
	{
        /// <summary>
        /// Node names that match no branch fall through and are dropped without error, together
        /// with their children.
        /// </summary>
        void ParseNode(XmlNode node)
		{
            // mIndexReached is a one-shot flag. When it is set, the next node passed in is skipped
            // entirely and the flag is cleared, so parsing resumes with the node after it.
            if (mIndexReached)
            {
                mIndexReached = false;
                return;
            }

            if (node.NodeType == XmlNodeType.SignificantWhitespace)
            {
                return;
            }

            // Lists still open before a sub-section are closed first, so list stack entries never
            // carry across it. The children are then parsed recursively in order.
            if (node.Name == "wx:sub-section")
            {
                RemoveLeftoverListsFromStacks();
                foreach (XmlNode childNode in node.ChildNodes)
                {
                    ParseNode(childNode);
                }
            }
            else if (node.Name == "w:p")
            {
                ParseParagraph(node);

                ExecContext.ThrowOnAborted();

                IncProgress2(1);
            }
            else if (node.Name == "w:pPr")
            {
                // Paragraph properties apply to the block element most recently opened for output.
                // Stack.Peek throws InvalidOperationException if the block stack is empty.
                XmlNode blockNode = mBlockStack.Peek();

                string tmpStyle = blockNode.GetAttributeString("style");

                CssRulesetItem tmpCssRuleset = new CssRulesetItem();
                tmpCssRuleset.Parse(tmpStyle);

                // A paragraph placed inside a div gets 5pt side margins.
                if (blockNode.ParentNode != null && blockNode.ParentNode.Name == "div")
                {
                    tmpCssRuleset.Set("margin-left", "5pt", null);
                    tmpCssRuleset.Set("margin-right", "5pt", null);
                }

                // need to keep this ruleset separate since the primary selector may be 'p.someclass', which we don't want in a style attribute
                CssRulesetItem tmpParagraphRuleset = new CssRulesetItem();
                ParseParagraphProperties(node, false, ref tmpParagraphRuleset);

                // The style attribute is rewritten only inside this branch. When the parsed
                // properties carry a selector, are empty, or Word styles are not preserved, the
                // div margins set above are not written either.
                if (tmpParagraphRuleset.PrimarySelector == null && !string.IsNullOrEmpty(tmpParagraphRuleset.ToString()) && PreserveWordStyles == true)
                {
                    tmpCssRuleset.Set(tmpParagraphRuleset);

                    if (!string.IsNullOrEmpty(tmpCssRuleset.ToString()))
                    {
                        blockNode.SetAttribute("style", tmpCssRuleset.ToString());
                    }
                }
            }
            /*
            * Paragraph properties are applied to the section properties before the sectPr tag, 
            * which finishes off the current section, so we need to process paragraph properties before finshing off a section.
            */
            else if (node.Name == "w:sectPr")
            {
                ParseSectionProperties(node);
            }
            else if (node.Name == "wx:pBdrGroup")
            {
                ParseBorderGroup(node);
            }
            else if (node.Name == "w:r")
            {
                ParseRun(node);

                // handle language stuff
                XmlNode langNode = node.LookupDecendant("w:lang");
                // Each run adds to the tally for its w:lang value, or for the document default
                // language when the run has no w:lang. A run whose w:lang has an empty value is
                // not tallied.
                if (langNode != null)
                {
                    string langStr = langNode.GetAttributeString("w:val");
                    if (!string.IsNullOrEmpty(langStr))
                    {
                        int langNumInstances = 1;
                        if (mLanguages.TryGetValue(langStr, out langNumInstances))
                        {
                            langNumInstances++;
                        }

                        mLanguages[langStr] = langNumInstances;
                    }
                }
                else
                {
                    int langNumInstances = 1;
                    if (mLanguages.TryGetValue(mDefaultLanguage, out langNumInstances))
                    {
                        langNumInstances++;
                    }

                    mLanguages[mDefaultLanguage] = langNumInstances;
                }
            }
            else if (node.Name == "w:rPr")
            {
                /*
				 * Run properties are applied to a run, we need to process run properties before finshing off a run.
				 */
                // evidently sometimes the order of operations is wrong, such that runs are closed before paragraph properties are set?
                CssRulesetItem tmpCssRuleset = new CssRulesetItem();
                // The run properties are parsed first and then merged into the style of the
                // current block.
                ParseRunProperties(node, false, ref tmpCssRuleset);

                XmlNode rpNode = mBlockStack.Peek();

                // need to keep this ruleset separate since the primary selector may be 'p.someclass', which we don't want in a style attribute
                if (tmpCssRuleset.PrimarySelector == null && !string.IsNullOrEmpty(tmpCssRuleset.ToString()) && PreserveWordStyles == true)
                {
                    CssRulesetItem tmpCssRuleset2 = new CssRulesetItem();
                    string tmpStyle = rpNode.GetAttributeString("style");

                    // Font-related properties already on the block's style are nulled before the
                    // merge, so the new run's values replace the previous ones instead of mixing
                    // with them.
                    if (!string.IsNullOrEmpty(tmpStyle))
                    {
                        tmpCssRuleset2.Parse(tmpStyle);
                        tmpCssRuleset2.Set("font-family", null, null);
                        tmpCssRuleset2.Set("font-size", null, null);
                        tmpCssRuleset2.Set("font-weight", null, null);
                        tmpCssRuleset2.Set("font-style", null, null);
                        tmpCssRuleset2.Set("text-decoration", null, null);
                        tmpCssRuleset2.Set("font-variant", null, null);
                        tmpCssRuleset2.Set("letter-spacing", null, null);
                        tmpCssRuleset2.Set("vertical-align", null, null);
                        tmpCssRuleset2.Set("color", null, null);
                    }

                    tmpCssRuleset2.Set(tmpCssRuleset);

                    if (!string.IsNullOrEmpty(tmpCssRuleset2.ToString()))
                    {
                        rpNode.SetAttribute("style", tmpCssRuleset2.ToString());
                    }
                }
            }
            else if (node.Name == "w:tbl")
            {
                // The header-row flag is raised before ParseTable so that the table being parsed
                // can start a new header row.
                if (mUseHeaderRows == true)
                {
                    mSetNewHeaderRow = true;
                }

                ParseTable(node);
            }
            else if (node.Name == "w:t")
            {
                // w:t nodes are the actual text portions of the XML
                XmlNode pNode = node.ParentNode;

                // Climbs to the nearest ancestor whose local name is p, whatever its prefix, and
                // hands it to CreateCustomListSpan. If there is no such ancestor, that call is
                // skipped.
                while (pNode != null && pNode.LocalName != "p")
                {
                    pNode = pNode.ParentNode;
                }

                if (pNode != null)
                {
                    this.CreateCustomListSpan(pNode);
                }

                // InnerXml is used so that escaped characters stay escaped when the text is later
                // appended to the target's InnerXml.
                string tmpText = node.InnerXml;
                StringBuilder sb = new StringBuilder();

                // Every space followed by another space becomes a non-breaking space entity, while
                // the last space of a run stays plain, so HTML keeps the width. Example: a, three
                // spaces, b becomes a&#160;&#160; b.
                for (int i = 0; i < tmpText.Length; i++)
                {
                    char tmpChar = tmpText[i];

                    if (i + 1 != tmpText.Length)
                    {
                        char nextChar = tmpText[i + 1];

                        if (tmpChar == ' ' && nextChar == ' ')
                        {
                            sb.Append("&#160;");
                            continue;
                        }
                    }

                    sb.Append(tmpChar);
                }

                // Inside a Word field the text goes to the field node instead of the block. It is
                // then neither checked against TOC or index paragraphs nor counted.
                if (mFieldStack.Count > 0)
                {
                    // we're in a Word field
                    mFieldStack.Peek().InnerXml += sb.ToString();
                    return;
                }

                // The grandparent is the w:p in the usual w:p/w:r/w:t nesting. Text from TOC or
                // index paragraphs is dropped.
                XmlNode pNode2 = node.ParentNode.ParentNode;

                if (IsTocParagraph(pNode2))
                {
                    // we don't care
                    return;
                }
                else if (IsIndexParagraph(pNode2))
                {
                    // we're going to ignore the index
                    return;
                }

                mBlockStack.Peek().InnerXml += sb.ToString();

                // The character count grows by the raw text length, not by the length of the
                // escaped text written out.
                if (mDisableCharCounting == false)
                {
                    mCurrentCharCount += node.InnerText.Length;
                }
            }
            else if (node.Name.StartsWith("st1:"))
            {
                // Elements with the st1 prefix are transparent. Their whitespace children are
                // skipped, and every other child is parsed as if it sat directly in the parent.
                foreach (XmlNode childNode in node.ChildNodes)
                {
                    if (childNode.NodeType == XmlNodeType.SignificantWhitespace)
                    {
                        continue;
                    }

                    ParseNode(childNode);
                }
            }
            /*
            * For some reason the OLE Converter doesn't convert annotations to comments
            * or OLE->HTML comments to annotations, we'll do it by hand here
            */
            else if (node.Name == "aml:annotation")
            {
                ParseWordBookmark(node);
            }
            else if (node.Name == "w:hlink")
            {
                ParseHyperlink(node);
            }
            else if (node.Name == "w:fldSimple")
            {
                ParseSimpleField(node);
            }
		}

        /// <summary>
        /// Picks the language key with the highest tally and writes it, lowercased, as xml:lang on
        /// the topic root. On a tie, the key met first in enumeration wins, and nothing is written
        /// unless some tally is above zero. The tallies are then reset so the next topic starts
        /// fresh.
        /// </summary>
        protected void SetTopicLanguage(XmlDocument doc)
        {
            int max = 0;
            string lang = null;

            foreach (string key in mLanguages.Keys)
            {
                int num = mLanguages[key];

                if (num > max)
                {
                    max = num;
                    lang = key;
                }
            }

            if (max > 0 && lang != null)
            {
                doc.DocumentElement.SetAttribute("xml:lang", lang.ToLower());
            }

            mLanguages = new Dictionary<string, int>();
        }

        /// <summary>
        /// Makes the same choice as SetTopicLanguage but stores it as a project property, and it
        /// does not reset the tallies.
        /// </summary>
        protected void SetProjectLanguage()
        {
            int max = 0;
            string lang = null;

            foreach (string key in mLanguages.Keys)
            {
                int num = mLanguages[key];

                if (num > max)
                {
                    max = num;
                    lang = key;
                }
            }

            if (max > 0 && lang != null)
            {
                Project.SetProjectProperty("xml:lang", lang.ToLower());
            }
        }

        /// <summary>
        /// Swaps each original URL in mPrivateFieldFiles that is still waiting in mDocsToResolve
        /// for its replacement. The replacement is added only if it is not already listed, and
        /// originals that are not waiting are left alone.
        /// </summary>
        private void UpdateMapsWithPatchedFiles()
        {
            if (mPrivateFieldFiles.Count == 0)
            {
                return;
            }

            foreach (KeyValuePair<IUrl, IUrl> kvp in mPrivateFieldFiles)
            {
                if (mDocsToResolve.RemoveEqual(kvp.Key) > 0)
                {
                    mDocsToResolve.AddUnique(kvp.Value.ToUrl());
                }
            }
        }

    #region Source File Version

        protected static Regex MetaVersionRegex = new Regex("\\/\\*<meta (sourceDocument=\"(?<sourceDocument>[a-zA-Z]:[\\\\a-zA-Z0-9\\. \\-]+)\" ){0,1}(Version=\"(?<version>[0-9]*)\"){0,1} \\/>\\*\\/");

        #endregion

        #region Suppport methods, for the most part, copied w/out modification from DocxToConceptual

        /// <summary>
        /// Deletes every source WordML file that still exists on disk. A null list is skipped.
        /// </summary>
        public override void CleanUp()
        {
            if (mWordMLDocuments != null)
            {
                foreach (Url url in mWordMLDocuments)
                {
                    if (url.DoesFileExist())
                    {
                        FileSystem.Shared.TryDeleteFile(url);
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Describes one open list level: the HTML list node, its nesting depth and the Word list
        /// properties node it came from. As a struct, each entry is copied when it is pushed or
        /// popped.
        /// </summary>
        private struct ListInfo
        {
            public XmlNode mListNode;
            public int mDepth;
            public XmlNode mWordListPr;
        }
    }
}
