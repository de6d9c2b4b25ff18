using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using TELTATRO.AppKit;
using TELTATRO.CatapultMsWordImportKit.Converter.Data;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CompressionKit;
using TELTATRO.CoreKit;
using TELTATRO.CssKit;
using TELTATRO.HtmlKit;
using TELTATRO.XmlFormatKit;
using TELTATRO.XmlKit;
using TELTATRO.XmlTableStyleKit;
using PageSize = TELTATRO.CatapultMsWordImportKit.Converter.Data.PageSize;

namespace TELTATRO.CatapultMsWordImportKit {
  public partial class MsWordImporter: ImporterBase {
    //
    //  Page Layout Stuff
    //
    private XmlDocument CreatePageLayoutForSection(WordDocument wordDoc, int section) {
      XmlDocument doc = new XmlDocument();

      // Both flags are looked up across the whole source document, not just this section, so one
      // section that declares them gives every section's layout the extra pages.
      bool containsEvenOddHeaders = XmlNodeWrapper.LookupDecendant(mSourceDoc.DocumentElement, MsWordTags.EVEN_ODD_HEADERS) != null;
      bool containsFirstPageOnlyHeaders = XmlNodeWrapper.LookupDecendant(mSourceDoc.DocumentElement, MsWordTags.TITLE_PG) != null;

      Section sect = wordDoc.Body.Sections[section];
      HeaderFooter oddHeader = sect.SectionProperties.GetHeaderFooterForPage(HeaderFooter.HeaderFooterType.HEADER, HeaderFooter.HeaderFooterPageType.ODD);
      HeaderFooter evenHeader = sect.SectionProperties.GetHeaderFooterForPage(HeaderFooter.HeaderFooterType.HEADER, HeaderFooter.HeaderFooterPageType.EVEN);
      HeaderFooter firstHeader = sect.SectionProperties.GetHeaderFooterForPage(HeaderFooter.HeaderFooterType.HEADER, HeaderFooter.HeaderFooterPageType.FIRST);
      HeaderFooter oddFooter = sect.SectionProperties.GetHeaderFooterForPage(HeaderFooter.HeaderFooterType.FOOTER, HeaderFooter.HeaderFooterPageType.ODD);
      HeaderFooter evenFooter = sect.SectionProperties.GetHeaderFooterForPage(HeaderFooter.HeaderFooterType.FOOTER, HeaderFooter.HeaderFooterPageType.EVEN);
      HeaderFooter firstFooter = sect.SectionProperties.GetHeaderFooterForPage(HeaderFooter.HeaderFooterType.FOOTER, HeaderFooter.HeaderFooterPageType.FIRST);

      // Stays set across all sections until BuildPageLayoutPages clears it after the loop, so a
      // caller other than that loop leaves it on.
      mDisableCharCounting = true;

      if ( containsFirstPageOnlyHeaders ||
           containsEvenOddHeaders ||
           (oddHeader != null && oddHeader.HasContent) ||
           (oddFooter != null && oddFooter.HasContent) ) {

        doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", string.Empty));

        XmlElement pageStyles = XmlDocumentWrapper.CreateElement(doc, CatapultPageLayoutFile.XmlTags.PAGE_STYLES);

        if ( containsFirstPageOnlyHeaders ) {
          XmlNode first = BuildPageLayoutContentFrame(doc, "First", "first", wordDoc, section);

          if ( firstHeader != null ) {
            first.AppendChild(BuildPageLayoutFrame(doc, firstHeader, wordDoc, section));
          }


          if ( firstFooter != null ) {
            first.AppendChild(BuildPageLayoutFrame(doc, firstFooter, wordDoc, section));
          }

          first.AppendChild(BuildPageLayoutBodyFrame(doc, wordDoc, HeaderFooter.HeaderFooterPageType.FIRST, section));

          pageStyles.AppendChild(first);
        }


        if ( containsEvenOddHeaders ) {
          XmlNode oddPage = BuildPageLayoutContentFrame(doc, "Right", "right", wordDoc, section);

          if ( oddHeader != null ) {
            oddPage.AppendChild(BuildPageLayoutFrame(doc, oddHeader, wordDoc, section));
          }

          if ( oddFooter != null ) {
            oddPage.AppendChild(BuildPageLayoutFrame(doc, oddFooter, wordDoc, section));
          }

          oddPage.AppendChild(BuildPageLayoutBodyFrame(doc, wordDoc, HeaderFooter.HeaderFooterPageType.ODD, section));

          pageStyles.AppendChild(oddPage);

          XmlNode evenPage = BuildPageLayoutContentFrame(doc, "Left", "left", wordDoc, section);

          if ( evenHeader != null ) {
            evenPage.AppendChild(BuildPageLayoutFrame(doc, evenHeader, wordDoc, section));
          }

          if ( evenFooter != null ) {
            evenPage.AppendChild(BuildPageLayoutFrame(doc, evenFooter, wordDoc, section));
          }

          evenPage.AppendChild(BuildPageLayoutBodyFrame(doc, wordDoc, HeaderFooter.HeaderFooterPageType.EVEN, section));

          pageStyles.AppendChild(evenPage);
        }
        else {
          // Without even/odd pages, only the odd header and footer are used. Unlike the even/odd
          // branch, they are added only when they have content.
          XmlNode firstPage = BuildPageLayoutContentFrame(doc, "Normal", string.Empty, wordDoc, section);

          if ( oddHeader != null && oddHeader.HasContent ) {
            firstPage.AppendChild(BuildPageLayoutFrame(doc, oddHeader, wordDoc, section));
          }

          if ( oddFooter != null && oddFooter.HasContent ) {
            firstPage.AppendChild(BuildPageLayoutFrame(doc, oddFooter, wordDoc, section));
          }

          firstPage.AppendChild(BuildPageLayoutBodyFrame(doc, wordDoc, HeaderFooter.HeaderFooterPageType.ODD, section));

          pageStyles.AppendChild(firstPage);
        }

        doc.AppendChild(pageStyles);
      }

      return doc;
    }

    /// <summary>
    /// Produces one layout per section that has any header or footer. Sections without
    /// SectionProperties are skipped. The result is empty when no section qualifies.
    /// </summary>
    private List<KeyValuePair<Url, XmlDocument>> BuildPageLayoutPages() {
      mParsedHeader = false;
      mParsedFooter = false;

      List<KeyValuePair<Url, XmlDocument>> pages = new List<KeyValuePair<Url, XmlDocument>>();
      WordDocument wordDoc = new WordDocument(mSourceDoc.DocumentElement);
      Url layoutUrl = GetUniquePageLayoutFolder();

      for ( int section = 0; section < wordDoc.Body.Sections.Count; section++ ) {
        if ( wordDoc.Body.Sections[section].SectionProperties != null ) {
          if ( wordDoc.Body.Sections[section].SectionProperties.Footers.Count > 0 ||
               wordDoc.Body.Sections[section].SectionProperties.Headers.Count > 0 ) {
            // File names are 1-based: section index 0 becomes "section1", so a skipped section
            // leaves a gap in the numbering.
            string sectionName = string.Format("section{0}", section + 1);
            Url sectionUrl = new Url(layoutUrl, sectionName);
            sectionUrl.Extension = CatapultPageLayoutFile.Extension;
            pages.Add(new KeyValuePair<Url, XmlDocument>(sectionUrl, CreatePageLayoutForSection(wordDoc, section)));
          }
        }
      }

      mDisableCharCounting = false;
      mContainsHeadersOrFooters = true;
      return pages;
    }

    /// <summary>
    /// Page width and height are written in inches and the four margins in millimetres.
    /// PAGE_PADDING is always "1in", alongside the explicit per-side paddings.
    /// </summary>
    private XmlNode BuildPageLayoutContentFrame(XmlDocument doc, string name, string type, WordDocument wordDoc, int section) {
      PageSize pageSize = wordDoc.GetPageSizeForSection(section);
      PageMargin pageMargins = wordDoc.GetPageMarginForSection(section);

      CoreKit.PageSize customPageSize = new CoreKit.PageSize(
          new CoreKit.Value(pageSize.Width),
          new CoreKit.Value(pageSize.Height),
          1f);

      XmlElement content = XmlDocumentWrapper.CreateElement(doc, CatapultPageLayoutFile.XmlTags.PAGE);
      content.SetAttribute(CatapultPageLayoutFile.XmlAttributes.PAGE_NAME, name);
      content.SetAttribute(CatapultPageLayoutFile.XmlAttributes.PAGE_PAGETYPE, type);
      content.SetAttribute(CatapultPageLayoutFile.XmlAttributes.PAGE_WIDTH, pageSize.Width.ToUnit(Unit.In).ToString());
      content.SetAttribute(CatapultPageLayoutFile.XmlAttributes.PAGE_HEIGHT, pageSize.Height.ToUnit(Unit.In).ToString());
      content.SetAttribute(CatapultPageLayoutFile.XmlAttributes.PAGE_PADDING, "1in");
      content.SetAttribute(CatapultPageLayoutFile.XmlAttributes.PAGE_PAGESIZE, customPageSize.Type.ToString());
      content.SetAttribute(CatapultPageLayoutFile.XmlAttributes.PAGE_PADDINGLEFT, pageMargins.Left.ToUnit(Unit.Mm).ToString());
      content.SetAttribute(CatapultPageLayoutFile.XmlAttributes.PAGE_PADDINGRIGHT, pageMargins.Right.ToUnit(Unit.Mm).ToString());
      content.SetAttribute(CatapultPageLayoutFile.XmlAttributes.PAGE_PADDINGTOP, pageMargins.Top.ToUnit(Unit.Mm).ToString());
      content.SetAttribute(CatapultPageLayoutFile.XmlAttributes.PAGE_PADDINGBOTTOM, pageMargins.Bottom.ToUnit(Unit.Mm).ToString());
      content.SetAttribute(CatapultPageLayoutFile.XmlAttributes.PAGE_ORIENTATION, pageSize.Orientation);
      return content;
    }

    /// <summary>
    /// The body frame's Y and bottom are offsets from the margin box. They are non-zero only when a
    /// header or footer is taller than its margin.
    /// </summary>
    private XmlNode BuildPageLayoutBodyFrame(XmlDocument doc, WordDocument wordDoc, HeaderFooter.HeaderFooterPageType pageType, int section) {
      PageSize pageSize = wordDoc.GetPageSizeForSection(section);
      PageMargin pageMargins = wordDoc.GetPageMarginForSection(section);

      Value frameWidth = pageSize.Width - pageMargins.Left - pageMargins.Right;

      // Header space is its content plus its distance from the page edge. Example: 0.8in of
      // content with a 0.5in header distance needs 1.3in.
      Value headerContentHeight = wordDoc.GetContentHeight(HeaderFooter.HeaderFooterType.HEADER, pageType, section) + pageMargins.Header;
      Value footerContentHeight = wordDoc.GetContentHeight(HeaderFooter.HeaderFooterType.FOOTER, pageType, section) + pageMargins.Footer;

      Value frameHeight, frameY, topFrameHeight;

      // With a 1in top margin, the 1.3in header above overflows by 0.3in, so the body starts 0.3in
      // lower (frameY = 0.3in). A header that fits leaves frameY at 0.
      if ( headerContentHeight > pageMargins.Top ) {
        topFrameHeight = headerContentHeight;
        frameY = headerContentHeight - pageMargins.Top;
      }
      else {
        topFrameHeight = pageMargins.Top;
        frameY = new Value(0, Unit.In);
      }

      Value frameBottom;
      if ( footerContentHeight > pageMargins.Bottom ) {
        // Despite its name, topFrameHeight accumulates the space reserved at both the top and the
        // bottom.
        topFrameHeight += footerContentHeight;
        frameBottom = footerContentHeight - pageMargins.Bottom;
      }
      else {
        topFrameHeight += pageMargins.Bottom;
        frameBottom = new Value(0, Unit.Mm);
      }

      // Example: an 11in page, the 1.3in header reservation and a 1in bottom margin whose footer
      // fits leave an 8.7in body.
      frameHeight = pageSize.Height - topFrameHeight;

      XmlElement frame = XmlDocumentWrapper.CreateElement(doc, CatapultPageLayoutFile.XmlTags.FRAME);
      frame.SetAttribute(CatapultPageLayoutFile.XmlAttributes.FRAME_FLOW, "body");
      frame.SetAttribute(CatapultPageLayoutFile.XmlAttributes.FRAME_COLUMNCOUNT, "1");
      frame.SetAttribute(CatapultPageLayoutFile.XmlAttributes.FRAME_COLUMNGAP, "0.25in");
      frame.SetAttribute(CatapultPageLayoutFile.XmlAttributes.FRAME_COLUMNDIVIDER, "Solid 1pt Black");
      frame.SetAttribute(CatapultPageLayoutFile.XmlAttributes.FRAME_WIDTH, frameWidth.ToString());
      frame.SetAttribute(CatapultPageLayoutFile.XmlAttributes.FRAME_HEIGHT, frameHeight.ToString());
      frame.SetAttribute(CatapultPageLayoutFile.XmlAttributes.FRAME_X, "0in");
      frame.SetAttribute(CatapultPageLayoutFile.XmlAttributes.FRAME_Y, frameY.ToString());
      frame.SetAttribute(CatapultPageLayoutFile.XmlAttributes.FRAME_RIGHT, "0in");
      frame.SetAttribute(CatapultPageLayoutFile.XmlAttributes.FRAME_BOTTOM, frameBottom.ToString());

      return frame;
    }

    /// <summary>
    /// Builds a header or footer frame and parses its Word content into it. The frame spans the
    /// width between the left and right margins.
    /// </summary>
    private XmlNode BuildPageLayoutFrame(XmlDocument doc, HeaderFooter hf, WordDocument wordDoc, int section) {
      PageSize pageSize = wordDoc.GetPageSizeForSection(section);
      PageMargin pageMargins = wordDoc.GetPageMarginForSection(section);

      Value frameWidth = pageSize.Width - pageMargins.Left - pageMargins.Right;
      Value frameHeight = wordDoc.GetContentHeight(hf.Type, hf.PageType, section);
      Value frameBottom, frameY;
      if ( hf.Type == HeaderFooter.HeaderFooterType.HEADER ) {
        // A header is placed at its header distance from the top edge, measured against the margin
        // box. Example: a 0.5in header distance with a 1in top margin gives frameY = -0.5in, so
        // the frame sits inside the top margin.
        frameBottom = (pageSize.Height - pageMargins.Bottom - (pageMargins.Header + frameHeight));
        frameY = pageMargins.Header - pageMargins.Top;
      }
      else {
        // A footer is mirrored: its bottom offset is the footer distance minus the bottom margin,
        // and its top follows from the page height.
        frameBottom = pageMargins.Footer - pageMargins.Bottom;
        frameY = pageSize.Height - pageMargins.Top - pageMargins.Footer - frameHeight;
      }

      XmlElement frame = XmlDocumentWrapper.CreateElement(doc, CatapultPageLayoutFile.XmlTags.FRAME);
      XmlElement content = XmlDocumentWrapper.CreateElement(doc, CatapultPageLayoutFile.XmlTags.CONTENT);
      XmlElement html = XmlDocumentWrapper.CreateElement(doc, "xhtml:html", "http://www.w3.org/1999/xhtml");
      XmlElement body = XmlDocumentWrapper.CreateElement(doc, "xhtml:body", "http://www.w3.org/1999/xhtml");

      frame.SetAttribute(CatapultPageLayoutFile.XmlAttributes.FRAME_FLOW, hf.Type.ToString().ToLower());
      frame.SetAttribute(CatapultPageLayoutFile.XmlAttributes.FRAME_HEIGHT, frameHeight.ToString());
      frame.SetAttribute(CatapultPageLayoutFile.XmlAttributes.FRAME_X, "0in");
      frame.SetAttribute(CatapultPageLayoutFile.XmlAttributes.FRAME_Y, frameY.ToString());
      frame.SetAttribute(CatapultPageLayoutFile.XmlAttributes.FRAME_COLUMNCOUNT, "1");
      frame.SetAttribute(CatapultPageLayoutFile.XmlAttributes.FRAME_WIDTH, frameWidth.ToString());
      frame.SetAttribute(CatapultPageLayoutFile.XmlAttributes.FRAME_RIGHT, "0in");
      frame.SetAttribute(CatapultPageLayoutFile.XmlAttributes.FRAME_BOTTOM, frameBottom.ToString());

      // ParseNode writes into mTargetDoc at the top of mBlockStack. Both are swapped so the parsed
      // content lands in this frame's body rather than the topic being built, and they must be
      // restored before returning.
      XmlDocument tempTargetDoc = mTargetDoc;
      mTargetDoc = doc;

      Stack<XmlNode> tempBlockStack = mBlockStack;
      mBlockStack = new Stack<XmlNode>();
      mBlockStack.Push(body);

      foreach ( XmlNode node in hf.XmlNode.ChildNodes ) {
        // Child nodes with no text are not parsed at all.
        if ( node.InnerText != string.Empty ) {
          ParseNode(node);
        }
      }

      mBlockStack = tempBlockStack;
      mTargetDoc = tempTargetDoc;

      html.AppendChild(body);
      content.AppendChild(html);

      frame.AppendChild(content);

      mParsedFooter = true;

      return frame;
    }

    /// <summary>
    /// Chooses a single header and a single footer for the master page. With even/odd pages the
    /// even one is used. Otherwise the first section that has any, taking the one with the most
    /// paragraphs; on a tie the earlier one wins. As a last resort, the first odd one containing a
    /// w:t text run.
    /// </summary>
    private void ParseHeadersAndFooters() {
      mParsedHeader = false;
      mParsedFooter = false;

      //
      //  Look for even
      //
      XmlNode hasEvenOdd = XmlNodeWrapper.LookupDecendant(mSourceDoc.DocumentElement, MsWordTags.EVEN_ODD_HEADERS);
      XmlNode headerNode = null;

      if ( hasEvenOdd != null ) {
        // if there is even and odd, use even (order of declaration is odd-even, convention is even-odd)
        headerNode = XmlNodeWrapper.LookupDescendantWithAttribute(
            mSourceDoc.DocumentElement, MsWordTags.HEADER, MsWordTagAttributes.TYPE, "even");
      }
      else {
        // use most extended header
        WordDocument wordDoc = new WordDocument(mSourceDoc.DocumentElement);
        for ( int i = 0; i < wordDoc.Body.Sections.Count; i++ ) {
          if ( wordDoc.Body.Sections[i].SectionProperties != null && wordDoc.Body.Sections[i].SectionProperties.Headers.Count > 0 ) {
            int sectionHeaderCount = wordDoc.Body.Sections[i].SectionProperties.Headers[0].Paragraphs.Count;
            int chosenHeaderIndex = 0;
            for ( int j = 1; j < wordDoc.Body.Sections[i].SectionProperties.Headers.Count; j++ ) {
              if ( wordDoc.Body.Sections[i].SectionProperties.Headers[j].Paragraphs.Count > sectionHeaderCount ) {
                sectionHeaderCount = wordDoc.Body.Sections[i].SectionProperties.Headers[j].Paragraphs.Count;
                chosenHeaderIndex = j;
              }
            }
            headerNode = wordDoc.Body.Sections[i].SectionProperties.Headers[chosenHeaderIndex].XmlNode;
            break;
          }
        }
      }

      if ( headerNode == null ) {
        //
        //  If there is no even specifier, then there is no even page
        //  problaby it means that header is the same on both.
        //  In this case we should use the odd header first that contains 
        //  text
        //

        XmlNodeList odds = XmlNodeWrapper.LookupDescendantsWithAttribute(
            mSourceDoc.DocumentElement, MsWordTags.HEADER, MsWordTagAttributes.TYPE, "odd");
        foreach ( XmlNode odd in odds ) {
          if ( XmlNodeWrapper.LookupDecendant(odd, "w:t") != null ) {
            headerNode = odd;
            break;
          }
        }
      }

      // Skipped when an earlier pass already set mParsedHeader. mParsingHeaderFooter is raised
      // only for the duration of this parse.
      if ( headerNode != null && !mParsedHeader ) {
        mParsingHeaderFooter = true;
        ParseHeaderFooterForMasterPage(headerNode, "header");
        mParsingHeaderFooter = false;
      }

      XmlNode footerNode = null;

      if ( hasEvenOdd != null ) {
        // if there is even and odd, use even (order of declaration is odd-even, convention is even-odd)
        footerNode = XmlNodeWrapper.LookupDescendantWithAttribute(
            mSourceDoc.DocumentElement, MsWordTags.FOOTER, MsWordTagAttributes.TYPE, "even");
      }
      else {
        // use most extended footer
        WordDocument wordDoc = new WordDocument(mSourceDoc.DocumentElement);
        for ( int i = 0; i < wordDoc.Body.Sections.Count; i++ ) {
          if ( wordDoc.Body.Sections[i].SectionProperties != null && wordDoc.Body.Sections[i].SectionProperties.Footers.Count > 0 ) {
            int sectionFooterCount = wordDoc.Body.Sections[i].SectionProperties.Footers[0].Paragraphs.Count;
            int chosenFooterIndex = 0;
            for ( int j = 1; j < wordDoc.Body.Sections[i].SectionProperties.Footers.Count; j++ ) {
              if ( wordDoc.Body.Sections[i].SectionProperties.Footers[j].Paragraphs.Count > sectionFooterCount ) {
                sectionFooterCount = wordDoc.Body.Sections[i].SectionProperties.Footers[j].Paragraphs.Count;
                chosenFooterIndex = j;
              }
            }
            footerNode = wordDoc.Body.Sections[i].SectionProperties.Footers[chosenFooterIndex].XmlNode;
            break;
          }
        }
      }

      if ( footerNode == null ) {
        XmlNodeList odds = XmlNodeWrapper.LookupDescendantsWithAttribute(
            mSourceDoc.DocumentElement, MsWordTags.FOOTER, MsWordTagAttributes.TYPE, "odd");
        foreach ( XmlNode odd in odds ) {
          if ( XmlNodeWrapper.LookupDecendant(odd, "w:t") != null ) {
            footerNode = odd;
            break;
          }
        }
      }

      if ( footerNode != null && !mParsedFooter ) {
        mParsingHeaderFooter = true;
        ParseHeaderFooterForMasterPage(footerNode, "footer");
        mParsingHeaderFooter = false;
      }
    }

    private void SaveHeaderFooterMasterPage() {
      ExecContext.LogStandard(
          string.Format(
          S.Get(39, "Saving Header/Footer Template Page: {0}..."),
          mMasterPageUrl.GetFileNameAndExtension()));

      SaveHeaderFooterPage(mHeaderFooterMasterPage, mMasterPageUrl);
    }

    private void SaveHeaderFooterPageLayout(List<KeyValuePair<Url, XmlDocument>> pages) {
      foreach ( KeyValuePair<Url, XmlDocument> pageLayout in pages ) {
        if ( pageLayout.Value.DocumentElement == null )
          continue;
        ExecContext.LogStandard(
            string.Format(
            S.Get(34, "Saving Header/Footer page layout: {0}..."),
            pageLayout.Key.GetFileNameAndExtension()));
        SaveHeaderFooterPage(pageLayout.Value, pageLayout.Key);
      }
    }

    private void SaveHeaderFooterPage(XmlDocument pageToSave, IUrl pageUrlToSave) {
      // Records the first source file's path on the root element so the saved page keeps a link to
      // the Word document it came from.
      if ( KeepSourceLinks ) {
        XmlNodeWrapper.SetAttribute(pageToSave.DocumentElement, "TorbeTra:sourceDocument", mFirstSourceUrl.ToFileSystemPath());
      }

      SaveTargetDocument(pageToSave, pageUrlToSave, false);
    }

    /// <summary>
    /// Rewrites links only in topics listed in mDocsToResolve, but strips unused bookmarks and
    /// re-saves every topic. An abort is checked only after a topic is saved, so topics already
    /// processed stay saved.
    /// </summary>
    private void PatchDocumentLinks() {
      SetProgress2(0, mTopicUrls.Count);
      foreach ( Url targetUrl in mTopicUrls ) {
        XmlDocument targetDoc = new XmlDocument();
        XmlDocumentWrapper.Load(targetDoc, targetUrl);

        // Must be rebuilt per topic before PatchLinks, because UpdateCrossReference reads
        // mComputedStylesheet for the node's format.
        mComputedStylesheet = new CssComputedStylesheet(targetDoc);

        if ( mDocsToResolve.IndexOf(targetUrl) >= 0 )
          PatchLinks(targetDoc.DocumentElement, targetUrl);

        RemoveUnusedBookmarks(targetDoc.DocumentElement);

        XmlDocumentWrapper.SaveAsXhtml(targetDoc, targetUrl);
        ExecContext.ThrowOnAborted();
        IncProgress2(1);
      }
    }

    private void RemoveUnusedBookmarks(XmlNode root) {
      XmlNodeList bookmarks = XmlNodeWrapper.LookupDescendantsWithAttribute(root, "a", "name", null);
      for ( int i = bookmarks.Count - 1; i >= 0; i-- ) {
        XmlNode bookmark = bookmarks[i];

        string targetUrl;
        string bookmarkKey = XmlNodeWrapper.GetAttributeString(bookmark, "name", null, true, null, true);
        // An anchor whose name no link uses is replaced by its inner XML, so its text stays and
        // only the anchor goes. Anchors are visited from last to first.
        if ( !mUsedBookmarks.TryGetValue(bookmarkKey, out targetUrl) )
          XmlNodeWrapper.ReplaceWith(bookmark, bookmark.InnerXml);
      }
    }

    /// <summary>
    /// Children are patched before the node itself, so nested links are rewritten before their
    /// parent.
    /// </summary>
    private void PatchLinks(XmlNode root, IUrl srcUrl) {
      if ( root.HasChildNodes ) {
        foreach ( XmlNode child in root.ChildNodes ) {
          if ( child.NodeType != XmlNodeType.SignificantWhitespace ) {
            PatchLinks(child, srcUrl);
          }
        }
      }

      if ( root.Name == "a"  || root.Name == "TorbeTra:xref" ) {
        string href = XmlNodeWrapper.GetAttributeString(root, "href", null, true, null, true);
        if ( string.IsNullOrEmpty(href) )
          return;

        // A '#' at index 0 fails this test: a pure fragment such as "#b" is left untouched for
        // plain links and treated as a cross-reference without a fragment. Example: "topic.htm#b"
        // has '#' at 9 and is remapped.
        if ( href.IndexOf('#') > 0 ) {
          IUrl srcLinkUrl = null;
          IUrl linkUrl = new Url(srcUrl.ToFolder(), href);

          if ( mLinkMap.TryGetValue(linkUrl, out srcLinkUrl) ) {
            // When the mapped target is the same file, the href shrinks to the fragment alone. A
            // mapped target with no fragment is reported as a missing bookmark.
            if ( srcLinkUrl.ToFileSystemPath() == srcUrl.ToFileSystemPath() ) {
              if ( string.IsNullOrEmpty(srcLinkUrl.Fragment) ) {
                LogEntry logEntry = new LogEntry();
                logEntry.ErrorID = 10094;
                logEntry.Subsystem = S.Get(14, "Word Import");
                logEntry.File = srcLinkUrl.ToFileSystemPath();
                logEntry.Message = S.Get(3, "Bookmark missing from link");
                ExecContext.LogWarning(logEntry);
              }

              href = srcLinkUrl.Fragment;
            }
            else {
              // A target registered in mPrivateFieldFiles is redirected to that file, keeping the
              // original fragment.
              if ( mPrivateFieldFiles.ContainsKey(srcLinkUrl.ToPathOnly()) ) {
                srcLinkUrl = new Url(mPrivateFieldFiles[srcLinkUrl.ToPathOnly()]) { Fragment = srcLinkUrl.Fragment };
              }
              href = srcLinkUrl.ToRelative(srcUrl.ToFolder()).ToString();
            }

            linkUrl = new Url(srcUrl.ToFolder(), href);

            XmlNodeWrapper.SetAttribute(root, "href", href);

            // Cross-references stop here after their text is regenerated from the mapped target.
            if ( root.Name == "TorbeTra:xref" ) {
              UpdateCrossReference(root, srcLinkUrl);
              return;
            }
          }
        }
        else if ( root.Name == "TorbeTra:xref" ) {
          IUrl srcLinkUrl = null;
          IUrl linkUrl = new Url(srcUrl.ToFolder(), href);

          if ( mLinkMap.TryGetValue(linkUrl, out srcLinkUrl) ) {
            if ( mPrivateFieldFiles.ContainsKey(srcLinkUrl.ToPathOnly()) ) {
              srcLinkUrl = new Url(mPrivateFieldFiles[srcLinkUrl.ToPathOnly()]) { Fragment = srcLinkUrl.Fragment };
            }
            href = srcLinkUrl.ToRelative(srcUrl.ToFolder()).ToString();
          }

          linkUrl = new Url(srcUrl.ToFolder(), href);

          UpdateCrossReference(root, linkUrl);
        }
      }
    }

    /// <summary>
    /// Regenerates a cross-reference's text from its mc-format style. Returns true only when the
    /// text changed. Without a format it does nothing and returns false. Failures to load or format
    /// the target are logged and return false.
    /// </summary>
    private bool UpdateCrossReference(XmlNode node, IUrl url) {
      string format = mComputedStylesheet.GetStyle(node).LookupString("mc-format");
      if ( format != null ) {
        try {
          Url sourceUrl = new Url(node.OwnerDocument.BaseURI, UrlParseOptions.None, UriKind.RelativeOrAbsolute);
          XmlDocument targetDoc = null;

          // A link into the document being patched uses the in-memory copy, so edits made in this
          // pass are seen and the file isn't reloaded.
          if ( url.EqualsPlain(sourceUrl) )
            targetDoc = node.OwnerDocument;
          else {
            targetDoc = new XmlDocument();
            XmlDocumentWrapper.Load(targetDoc, url);
          }

          string language;
          string skin;
          // A format naming a language skin entry is replaced by that entry's value from the
          // project.
          if ( CssHelpers.ExtractLanguageSkinStyle(format, out language, out skin) )
            format = Project.GetLanguageSkinProperty(Project.Language, language, skin);

          Formatter mcFormat = new Formatter(targetDoc, mComputedStylesheet);
          mcFormat.Bookmark = url.PlainFragment;

          if ( mcFormat.Format(format) != node.InnerXml ) {
            node.InnerXml = mcFormat.Format(format);
            return true;
          }
        }
        catch ( Exception e ) {
          LogEntry logEntry = new LogEntry();
          logEntry.ErrorID = 10028;
          logEntry.Subsystem = S.Get(35, "Cross-Reference Resolver");
          logEntry.File = url.ToFileSystemPath();
          logEntry.Message = S.Get(5, "Failed to read: ") + e.Message;
          ExecContext.LogException(logEntry);
        }
      }

      return false;
    }

    /// <summary>
    /// True when the paragraph's first w:pStyle value names one of the split styles. The map is
    /// built on first use, and an empty map never splits.
    /// </summary>
    private bool SplitOnStyle(XmlNode paragraph) {
      if ( mSplitStyles == null )
        InitStylesMap();

      if ( mSplitStyles.Count == 0 )
        return false;

      XmlNode pStyleNode = XmlNodeWrapper.LookupDecendant(paragraph, "w:pStyle");
      if ( pStyleNode != null ) {
        string pStyle = XmlNodeWrapper.GetAttributeString(pStyleNode, "w:val", null, true, null, true);
        if ( !string.IsNullOrEmpty(pStyle) && mSplitStyles.ContainsKey(pStyle) )
          return true;
      }

      return false;
    }
  }
}
