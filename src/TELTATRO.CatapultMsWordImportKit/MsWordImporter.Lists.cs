using System;
using System.Xml;
using TELTATRO.CatapultProjectKit;
using TELTATRO.MsWordKit;
using TELTATRO.XmlKit;
using TELTATRO.XmlFormatKit;
using TELTATRO.XmlTableStyleKit;
using System.Collections.Generic;
using System.Drawing;
using TELTATRO.CoreKit;
using TELTATRO.CssKit;

using System.Text;

namespace TELTATRO.CatapultMsWordImportKit
{
  public partial class MsWordImporter : ImporterBase
  {
    /// <summary>
    /// Writes the custom bullet or number text that starts a list paragraph as a span in the
    /// current block. Does nothing while mParsedCustomListProps is set; the flag is set on every
    /// path except the return for an already open list.
    /// </summary>
    private void CreateCustomListSpan(XmlNode para)
    {
      if (mParsedCustomListProps)
        return;

      XmlNode parent = mBlockStack.Peek();

      // With bullets on, an open list shows its own markers through list-style-type, so no span is
      // written and the flag stays clear.
      if (UseListBullets && mListStack.Count > 0)
        return;

      CssRulesetItem style = new CssRulesetItem();
      XmlNode pPr = para.LookupChild("w:pPr");
      XmlNode listPr = para.LookupDecendant("w:listPr");

      if (pPr != null && listPr != null)
      {
        XmlNode lvl = GetListLevelFromListPr(listPr);

        if (UseListBullets && lvl != null)
        {
          string listText = null;
          XmlNode lvlText = lvl.LookupChild("w:lvlText");
          if (lvlText != null)
          {
            // A w:lvlText without a value stops here and still sets the flag; a missing w:lvlText
            // leaves listText null, so the span holds only a space.
            listText = lvlText.GetAttributeString("w:val", null, true);
            if (string.IsNullOrEmpty(listText))
            {
              // There shouldn't be a list type 255 with a null or empty listText.
              mParsedCustomListProps = true;
              return;
            }
          }
          
          if (GetListTypeFromLvl(lvl) == 255)
          {
            // Symbols are placed as custom bullets in a span.
            XmlNode span = parent.AddChild("span");
            span.InnerText = listText + " ";
            XmlNode rPr = lvl.LookupChild("w:rPr");
            if (rPr != null)
            {
              // The level's run properties give the span its font and styling; no style attribute
              // is written when they add nothing.
              ParseRunProperties(rPr, true, ref style);
              if (style.Declarations.Count > 0)
                span.SetAttribute("style", style.ToString());
            }
          }
        }
        else
        {
          // Custom list, the authored list content is actually a span with the correct text at the front
          // and a tab directive in list-properties. This converts the tab directive to a span and places it
          // before the insert of the "list".
          ParseCustomListText(para, null);
        }
      }
      mParsedCustomListProps = true;
    }

    /// <summary>
    /// Writes the wx:t text from listPr as a span, with wx:wTabAfter as margin-right and wx:font as
    /// font-family. The paragraph must contain w:listPr. With a list that has items the span goes
    /// into its first item, otherwise into the current block.
    /// </summary>
    private void ParseCustomListText(XmlNode para, XmlNode list)
    {
      XmlNode listPr = para.LookupDecendant("w:listPr");
      XmlNode customText = listPr.LookupChild("wx:t");
      if (customText != null)
      {
        CssRulesetItem style = new CssRulesetItem();
        string margin = null;
        // Int32.MinValue marks a missing wx:wTabAfter; negative tabs are clamped to 0.
        int twipsMargin = customText.GetAttributeInt("wx:wTabAfter", Int32.MinValue);
        if (twipsMargin < 0 && twipsMargin != Int32.MinValue)
          twipsMargin = 0;
        
        if (!twipsMargin.Equals(Int32.MinValue))
        {
          margin = ConvertTwipsToPoints(twipsMargin);
        }

        style.Set("margin-right", margin, null);

        XmlNode customFont = listPr.LookupChild("wx:font");
        if (customFont != null)
        {
          string font = customFont.GetAttributeString("wx:val", null, true);
          style.Set("font-family", font, null);
        }

        string customString = customText.GetAttributeString("wx:val", null, true);

        // A span is written when there is text or any style; the trailing space keeps the text
        // apart from the content.
        if (customString != null || style.Declarations.Count > 0)
        {
          XmlNode span = null;
          if (list != null && list.ChildNodes.Count > 0)
            span = list.FirstChild.AddChild("span");
          else
            span = mBlockStack.Peek().AddChild("span");

          if (customString != null)
            span.InnerText = customString + " ";

          if (style.Declarations.Count > 0)
            span.SetAttribute("style", style.ToString());
        }
      }
    }

    /// <summary>
    /// Builds an empty ul or ol for a level, with list-style-type and margins in a style attribute;
    /// items are added by the caller. Type 23 gives a ul, every other type an ol.
    /// </summary>
    private XmlNode CreateList(XmlNode lvl)
    {
      int wordListType = GetListTypeFromLvl(lvl);

      CssRulesetItem style = new CssRulesetItem();

      //Some flavors of Word will push a list down a bit, while others will allow list to start at
      //margin.
      style.Set("padding-left", "0px", null);
      XmlElement htmlList = null;
      if (wordListType == 23)
      {
        htmlList = XmlDocumentWrapper.CreateElement(mTargetDoc, "ul");
        // With UseListBullets off the marker is hidden on both list kinds.
        style.Set("list-style-type", (UseListBullets) ? GetListStyleFromNfcType(lvl) : "none", null);
      }
      else
      {
        htmlList = XmlDocumentWrapper.CreateElement(mTargetDoc, "ol");
        style.Set("list-style-type", (UseListBullets) ? GetListStyleFromNfcType(lvl) : "none", null);
      }
      XmlNode legacyIndents = lvl.LookupDecendant("w:legacy");

      bool legacyNumbering = false;
      if (legacyIndents != null)
      {
        // Only "on" enables legacy numbering; a missing attribute counts as off.
        legacyNumbering = legacyIndents.GetAttributeString("w:legacy", "off", true) == "on";
        if (legacyNumbering)
        {
          // Legacy numbering is the form below, a numbered list with the autshor providing the 
          // numbers. This indent does not take in to account any parent lists, so we do not need
          // to look up the parent's indent, it will inherit it for us.
          //
          //  1.  List text
          //
          int legacySpace = legacyIndents.GetAttributeInt("w:legacyIndent", Int32.MinValue);
          if (!legacySpace.Equals(Int32.MinValue))
          {
            string convertedLegacySpace = ConvertTwipsToPoints(legacySpace);
            style.Set("margin-left", convertedLegacySpace, null);
          }
        }
      }

      int parentLeftIndent = 0;
      XmlNode indents = lvl.LookupDecendant("w:ind");
      if (!legacyNumbering && indents != null)
      {
        // This is for list indentation. If this is a child list, the indentation
        // value will be relative to the parent. If it's not a child list, parentLeftIndent
        // will remain 0 and not change the left margin of the list.
        if (mListStack.Count > 0)
        {
          XmlNode parentListPr = mListStack.Peek().mWordListPr;
          XmlNode level = parentListPr.LookupChild("w:ilvl");
          if (level != null)
          {
            XmlNode ilfo = parentListPr.LookupChild("w:ilfo");
            if (ilfo != null)
            {
              XmlNode parentLvl = null;
              int parentLevelVal = level.GetAttributeInt("w:val", 0);
              int parentIlfoVal = ilfo.GetAttributeInt("w:val", 0);
              // Falls back to lower parent levels the same way CreateListFromParagraphProperties
              // does.
              while (parentLvl == null && parentLevelVal >= 0)
              {
                parentLvl = GetLvlNode(parentLevelVal--, parentIlfoVal);
              }

              if (parentLvl != null)
              {
                XmlNode parentIndent = parentLvl.LookupDecendant("w:ind");
                parentLeftIndent = parentIndent.GetAttributeInt("w:left", 0);
              }
            }
          }
        }

        int leftIndent = indents.GetAttributeInt("w:left", Int32.MinValue);
        int hangingIndent = indents.GetAttributeInt("w:hanging", Int32.MinValue);
        if (!leftIndent.Equals(Int32.MinValue))
        {
          // A child indent is made relative only when it lies right of the parent: parent 720 and
          // child 1440 twips give 720 twips, 36pt. A child at or left of the parent keeps its
          // absolute indent.
          if (leftIndent > parentLeftIndent)
          {
            leftIndent -= parentLeftIndent;
          }

          string convertedLeftIndent = ConvertTwipsToPoints(leftIndent);
          convertedLeftIndent = ConvertWordMarginToHtml(convertedLeftIndent);
          style.Set("margin-left", convertedLeftIndent, null);
        }
      }

      if (style.Declarations.Count > 0)
        XmlNodeWrapper.SetAttribute(htmlList, "style", style.ToString());

      return htmlList;
    }

    private XmlNode CreateListFromLevel(XmlNode lvl, string styleName = null)
    {
      XmlNode htmlList = CreateList(lvl);
      CreateListItem(htmlList, styleName);
      return htmlList;
    }

    /// <summary>
    /// Builds a ul with one item from the wx:font and wx:t on listPr. Returns null when there is no
    /// wx:font, even if wx:t exists.
    /// </summary>
    private XmlNode CreateListFromLocalProperties(XmlNode node)
    {
      // This code was added to search the xml from the word document for extra info such as
      // attributes outside of the doc thats makes the document specific items work.
      CssRulesetItem style = new CssRulesetItem();
      XmlNode listFont = node.LookupChild("wx:font");
      XmlNode customText = node.LookupChild("wx:t");
      if (customText != null)
      {
        // This creates a custom indent attribute that isn't a part of standard docx.
        // It will not cause invalid documents if unrecognized by other readers.
        int wTabBefore = customText.GetAttributeInt("wx:wTabBefore", Int32.MinValue);
        if (wTabBefore < 0 && wTabBefore != Int32.MinValue)
          wTabBefore = 0;
        if (!wTabBefore.Equals(Int32.MinValue))
        {
          string convertedWTab = ConvertTwipsToPoints(wTabBefore);
          convertedWTab = ConvertWordMarginToHtml(convertedWTab);
          style.Set("margin-left", convertedWTab, null);
        }

        // This section creates an attribute necassary for custom tabbing on manual bullets. Word tries tp tab to the start
        // of the next "word" when looking for the list content. This just keeps the bullet adjcent to the word below.
        string wTabAfter = null;
        // wTabBefore is reused here to hold the wx:wTabAfter value.
        wTabBefore = customText.GetAttributeInt("wx:wTabAfter", Int32.MinValue);
        if (wTabBefore < 0 && wTabBefore != Int32.MinValue)
          wTabBefore = 0;
        if (!wTabBefore.Equals(Int32.MinValue))
        {
          wTabAfter = ConvertTwipsToPoints(wTabBefore);
        }

        style.Set("margin-right", wTabAfter, null);
      }

      // If a Word document list doesn't have any list defintions, and a font is contained in the
      // properties, the following code was added to determine the bullet type for a manual list.
      XmlNode htmlList = null;
      if (listFont != null)
      {
        string val = null;

        string fontVal = listFont.GetAttributeString("wx:val", null, true);
        // Symbol gives disc, Courier New circle, Wingdings square, and any other font disc; every
        // case is a ul.
        if (fontVal == "Symbol")
        {
          htmlList = XmlDocumentWrapper.CreateElement(mTargetDoc, "ul");
          val = "disc";
        }

        if (fontVal == "Courier New")
        {
          htmlList = XmlDocumentWrapper.CreateElement(mTargetDoc, "ul");
          val = "circle";
        }

        if (fontVal == "Wingdings")
        {
          htmlList = XmlDocumentWrapper.CreateElement(mTargetDoc, "ul");
          val = "square";
        }

        if (val == null)
        {
          htmlList = XmlDocumentWrapper.CreateElement(mTargetDoc, "ul");
          val = "disc";
        }

        style.Set("list-style-type", val, null);

        if (style.Declarations.Count > 0)
          htmlList.SetAttribute("style", style.ToString());
        
        CreateListItem(htmlList, null);
      }
      return htmlList;
    }

    /// <summary>
    /// Tries, in order, the numbering definition named by ilvl/ilfo, then a list definition reached
    /// through the paragraph style, then the local wx:font/wx:t properties; whatever is built is
    /// then placed on the list stack. Returns null when the paragraph is not turned into a list
    /// here.
    /// </summary>
    private XmlNode CreateListFromParagraphProperties(XmlNode pPr, XmlNode listPr)
    {
      XmlNode topList = null;
      XmlNode lvl = null;

      XmlNode level = listPr.LookupChild("w:ilvl");
      if (level != null)
      {
        XmlNode ilfo = listPr.LookupChild("w:ilfo");
        if (ilfo != null)
        {
          int levelVal = level.GetAttributeInt("w:val", 0);
          int ilfoVal = ilfo.GetAttributeInt("w:val", 0);

          // Both children were found, so a count of two means listPr holds only w:ilvl and w:ilfo.
          if (levelVal == 0 && ilfoVal == 0 && listPr.ChildNodes.Count == 2)
          {
            mInNonListParagraph = true;

            // There is a list defintion setup that Word does not recognize as a list.
            return null;
          }

          // Word will sometimes say there are more lists than really are there. This goes through
          // and searches for lower number lists if no lvl returned.
          while (lvl == null && levelVal >= 0)
          {
            // E.g. a missing level 3 tries 2, 1 and then 0 with the same ilfo.
            lvl = GetLvlNode(levelVal--, ilfoVal);
          }
        }
      }

      // If lvl == null, there isn't a level found in the document. This entire document is
      // likely a list item or pslit over pages. Let style object override.
      if (lvl != null)
      {
        XmlNode txt = lvl.LookupChild("w:lvlText");
        // Empty level text or list type 255 yields no list at all, with no fall back to the style
        // or local properties.
        if (txt != null && string.IsNullOrEmpty(txt.GetAttributeString("w:val", null, true)))
          return null;

        if (GetListTypeFromLvl(lvl) == 255)
          return null;

        topList = CreateListFromLevel(lvl);
      }

      if (topList == null)
      {
        // This is a list from a style. Cases are paragraphs with a pStyle set, but no ind.
        XmlNode pStyle = pPr.LookupChild("w:pStyle");
        if (pStyle != null)
        {
          string styleName = pStyle.GetAttributeString("w:val", null, true);
          if (!string.IsNullOrEmpty(styleName))
          {
            string tagName;
            string className;
            StyleMappingType mappingType;
            GetReplacementHtmlTag(styleName, out tagName, out className, out mappingType, true);
            // Styles that map to a heading tag never become lists.
            if (IsHeading(tagName))
              return null;

            // If this style isn't a custom list, but instead an indicator of a header,
            // we are breaking after each header. Leave it out of using styles, it works.
            // We only want to use new levels after this.
            if (mIndexStyles.ContainsKey(styleName))
              return null;

            lvl = GetListLevelFromStyleName(styleName);
            if (lvl == null)
              return null;

            topList = CreateListFromLevel(lvl, styleName);
          }
        }
      }

      if (topList == null)
      {
        // Local properties yield a list only when listPr has a wx:font; otherwise topList stays
        // null and PlaceListOnStack returns null.
        topList = CreateListFromLocalProperties(listPr);
      }

      topList = PlaceListOnStack(lvl, topList, listPr);
      return topList;
    }

    /// <summary>
    /// Appends an li holding one empty p to parent; PlaceListOnStack relies on LastChild.LastChild
    /// being that p. Indents from the named style go on the li, clamped to at least 0.
    /// </summary>
    private void CreateListItem(XmlNode parent, string styleName)
    {
      //Create list and list item.
      XmlElement li = XmlDocumentWrapper.CreateElement(mTargetDoc, "li");
      XmlElement p  = XmlDocumentWrapper.CreateElement(mTargetDoc, "p");
      li.AppendChild(p);
      parent.AppendChild(li);

      if (!string.IsNullOrEmpty(styleName))
      {
        XmlNode style = GetStyleDefinition(styleName);
        if (style != null)
        {
          XmlNode indents = style.LookupDecendant("w:ind");
          if (indents != null)
          {
            CssRulesetItem ls = new CssRulesetItem();
            int leftIndent = indents.GetAttributeInt("w:left", Int32.MinValue);
            if (!leftIndent.Equals(Int32.MinValue))
            {
              leftIndent = Math.Max(0, leftIndent);
              ls.Set("margin-left", ConvertTwipsToPoints(leftIndent), null);
            }

            int rightIndent = indents.GetAttributeInt("w:right", Int32.MinValue);
            if (!rightIndent.Equals(Int32.MinValue))
            {
              rightIndent = Math.Max(0, rightIndent);
              ls.Set("margin-right", ConvertTwipsToPoints(rightIndent), null);
            }

            if (ls.Declarations.Count > 0)
              li.SetAttributeString("style", ls.ToString(), true);
          }
        }
      }
    }

    /// <summary>
    /// With UseListBullets off both sides are "none", so any open list matches. Compares against
    /// the style attribute written by CreateList.
    /// </summary>
    private bool DoesTopListNodeMatchListStyleType(XmlNode lvl)
    {
      if (mListStack.Count == 0)
        return false;

      string lvlStyle = (UseListBullets) ? GetListStyleFromNfcType(lvl) : "none";

      string styleStr = mListStack.Peek().mListNode.GetAttributeString("style", null, true);
      CssRulesetItem style = new CssRulesetItem();
      if (!string.IsNullOrEmpty(styleStr))
      {
        style.Parse(styleStr);
      }
      string val = (UseListBullets) ? style.LookupString("list-style-type", false) : "none";

      return (val == lvlStyle);
    }

    /// <summary>
    /// Both listPr nodes must have w:ilvl. A missing w:ilfo on both sides counts as equal, since
    /// two null int? values compare equal.
    /// </summary>
    private bool DoesTopListNodeMatchListDefinition(XmlNode listPr)
    {
      if (mListStack.Count == 0)
        return false;

      int ilvlVal;
      int? topListIlfoVal = null;
      int? ilfoVal = null;

      ListInfo topListInfo  = mListStack.Peek();

      // Get existing list information.
      XmlNode topListIlvl = topListInfo.mWordListPr.LookupChild("w:ilvl");
      XmlNode topListIlfo = topListInfo.mWordListPr.LookupChild("w:ilfo");

      int topListIlvlVal = topListIlvl.GetAttributeInt("w:val", 0);
      if (topListIlfo != null)
        topListIlfoVal = topListIlfo.GetAttributeInt("w:val", 0);

      // Get new list information.
      XmlNode ilvl = listPr.LookupChild("w:ilvl");
      XmlNode ilfoNode = listPr.LookupChild("w:ilfo");

      ilvlVal  = ilvl.GetAttributeInt("w:val", 0);
      if (ilfoNode != null)
        ilfoVal = ilfoNode.GetAttributeInt("w:val", 0);

      // Compare for top list to new list.
      if (topListIlvlVal == ilvlVal && topListIlfoVal == ilfoVal)
        return true;

      return false;
    }

    /// <summary>
    /// Tries only the exact level, with no fall back to lower ones.
    /// </summary>
    private XmlNode GetListLevelFromListPr(XmlNode listPr)
    {
      XmlNode ilvl = listPr.LookupChild("w:ilvl");
      if (ilvl == null)
        return null;

      XmlNode ilfo = listPr.LookupChild("w:ilfo");
      if (ilfo == null)
        return null;

      int val = ilvl.GetAttributeInt("w:val", 0);
      int ilfoVal = ilfo.GetAttributeInt("w:val", 0);

      XmlNode lvl = GetLvlNode(val, ilfoVal);
      return lvl;
    }

    private XmlNode GetListLevelFromStyleName(string styleName)
    {
      if (mStyleRoot == null)
      {
        mStyleRoot = mSourceDoc.DocumentElement.LookupDecendant("w:styles");
        if (mStyleRoot == null)
          return null;
      }

      XmlNode style = GetComputedStyleDefinition(styleName);
      if (style == null)
        return null;

      XmlNode ilfo = style.LookupDecendant("w:ilfo");
      if (ilfo == null)
        return null;

      int ilfoVal = ilfo.GetAttributeInt("w:val", Int32.MinValue);
      if (ilfoVal.Equals(Int32.MinValue))
        return null;

      // A style without w:ilvl uses level 0; a w:ilvl without a value gives Int32.MinValue, which
      // no w:lvl matches, so the result is null.
      int ilvlVal = 0;
      XmlNode ilvl = style.LookupDecendant("w:ilvl");
      if (ilvl != null)
        ilvlVal = ilvl.GetAttributeInt("w:val", Int32.MinValue);

      XmlNode lvl = GetLvlNode(ilvlVal, ilfoVal);
      return lvl;
    }
    
    /// <summary>
    /// Returns the w:ilfo of the style whose w:styleId equals style, or -1. Only direct children of
    /// the styles root are scanned, and a matching style without w:ilfo does not end the scan.
    /// </summary>
    private int GetListIdFromStyle(string style)
    {
      if (mStyleRoot == null)
      {
        mStyleRoot = mSourceDoc.DocumentElement.LookupDecendant("w:styles");
        if (mStyleRoot == null)
          return -1;
      }

      // Iterate the mStyleRoot looking for the style name. For now doing this for speed than create a style
      // class to look through.
      foreach (XmlNode node in mStyleRoot)
      {
        if (node.Name == "w:style")
        {
          string id = node.GetAttributeString("w:styleId", null, true);
          if (id == style)
          {
            XmlNode ilfo = node.LookupDecendant("w:ilfo");
            if (ilfo != null)
            {
              return ilfo.GetAttributeInt("w:val", -1);
            }
          }
        }
      }

      return -1;
    }

    private string GetListStyleFromNfcType(XmlNode lvl)
    {
      //decimal
      //upper-roman
      //lower-roman
      //upper-alpha
      //lower-alpha
      int val = GetListTypeFromLvl(lvl);

      // For type 23, "." gives disc, "o" circle, a first character code of 61623 or 9679 disc, and
      // anything else, including no text, square.
      if (val == 23)
      {
        // Its a bullet, check lvltext to check for circle and square.
        string text = GetListTextFromLvl(lvl);

        if (text == ".")
          return "disc";

        if (text == "o")
          return "circle";

        if (!string.IsNullOrEmpty(text))
        {
          int nText = text[0];
          if (nText == 61623 || nText == 9679)
            return "disc";
        }
        return "square";
      }
      if (val == 0)
        return "decimal";
      if (val == 1)
        return "upper-roman";
      if (val == 2)
        return "lower-roman";
      if (val == 3)
        return "upper-alpha";
      if (val == 4)
        return "lower-alpha";
      // Types other than 23 and 0 to 4 give null.
      return null;
    }

    private string GetListTextFromLvl(XmlNode lvl)
    {
      if (lvl == null)
        return null;

      XmlNode text = lvl.LookupChild("w:lvlText");
      if (text != null)
      {
        return text.GetAttributeString("w:val", null, true);
      }

      return null;
    }

    /// <summary>
    /// Returns -1 for a null lvl or a w:nfc without a value, and 0 when w:nfc is missing, which
    /// maps to decimal.
    /// </summary>
    private int GetListTypeFromLvl(XmlNode lvl)
    {
      if (lvl == null)
        return -1;

      XmlNode nfc = lvl.LookupChild("w:nfc");
      if (nfc != null)
      {
        return nfc.GetAttributeInt("w:val", -1);
      }

      return 0;
    }

    /// <summary>
    /// Resolves a level number and w:ilfo to a w:lvl node. A w:lvlOverride on the matching w:list
    /// wins; otherwise the level comes from the w:listDef named by its w:ilst. Returns null when
    /// nothing matches. mListRoot is looked up once and kept.
    /// </summary>
    private XmlNode GetLvlNode(int level, int ilfo)
    {
      if (mListRoot == null)
      {
        mListRoot = mSourceDoc.DocumentElement.LookupDecendant("w:lists");
        if (mListRoot == null)
          return null;
      }

      int lid = -1;
      foreach (XmlNode list in mListRoot.LookupChildren("w:list"))
      {
        int ilfoVal = list.GetAttributeInt("w:ilfo", -1);
        if (ilfoVal == ilfo)
        {
          // There is a list, there is also a override if this list overrides one of the
          // list defintions.

          foreach (XmlNode lvlOverride in list.LookupChildren("w:lvlOverride"))
          {
            int ilvlOverride = lvlOverride.GetAttributeInt("w:ilvl", -1);
            if (ilvlOverride == level)
            {
              XmlNode ov = lvlOverride.LookupChild("w:lvl");
              if (ov != null)
              {
                return ov;
              }
            }
          }

          // The first matching w:list with a w:ilst ends the search; a match without one lets the
          // scan go on.
          XmlNode ilst = list.LookupChild("w:ilst");
          if (ilst != null)
          {
            lid = ilst.GetAttributeInt("w:val", -1);
            break;
          }
        }
      }

      if (lid == -1)
      {
        return null;
      }

      // The list level may be referenced as a 'style', in which case we need to find the lvl node in 
      // that list and return it. I'm reproducing a recursive do loop that I presume will only run once.
      foreach (XmlNode listDef in mListRoot.LookupChildren("w:listDef"))
      {
        int listDefId = listDef.GetAttributeInt("w:listDefId", -1);
        if (listDefId == lid)
        {
          XmlNode lsl = listDef.LookupChild("w:listStyleLink");
          if (lsl != null)
          {
            // A listDef linked to a style is resolved again through that style's w:ilfo, keeping
            // the same level.
            string styleName = lsl.GetAttributeString("w:val", null, true);
            if (!string.IsNullOrEmpty(styleName))
              return GetLvlNode(level, GetListIdFromStyle(styleName));
          }

          // Find the lvl node with the correct depth.
          foreach (XmlNode child in listDef.LookupChildren("w:lvl"))
          {
            int lvlId = child.GetAttributeInt("w:ilvl", -1);
            if (lvlId == level)
              return child;
          }
        }
      }

      return null;
    }

    private XmlNode PlaceListOnStack(XmlNode lvl, XmlNode list, XmlNode listPr)
    {
      if (list == null)
        return null;

      // When its an ol, we need to set its starting number from document.
      // If its a 'custom list' we need to use the wx:t to determine the number style and use that as text.
      int start = -1;
      if (list.Name == "ol")
      {
        // -1 means no usable number in wx:t; the wx:t text itself is then written into the item as
        // a span.
        start = GetListStartNum(list, listPr);
        if (start != -1)
        {
          list.SetAttribute("start", start);
        }
        else
        {
          // The text is read from the paragraph two levels above listPr; without it the list is
          // dropped and nothing is pushed.
          XmlNode listItem = listPr.ParentNode;
          if (listItem == null)
            return null;
          XmlNode para = listItem.ParentNode;
          if (para == null)
            return null;

          ParseCustomListText(para, list.LastChild);
          // Set so CreateCustomListSpan skips this paragraph, since the custom text is already in
          // the list's li.
          mParsedCustomListProps = true;
        }
      }

      // Push this new node on the list stack.
      int depth = lvl.GetAttributeInt("w:ilvl", -1);
      
      // An unreadable depth is only logged; the list is still placed with depth -1, which compares
      // below every real level.
      if (depth == -1)
      {
        // Log a bad list.
        LogEntry logEntry = new LogEntry();
        logEntry.ErrorID = 10093;
        logEntry.Subsystem = S.Get(22, "List Importer");
        string msg = string.Empty;
        if (lvl != null)
        {
          msg = lvl.OuterXml;
        }
        logEntry.Message = S.Get(6, "Encountered an invalid list definition during import. Error content: ") + msg;
        ExecContext.LogWarning(logEntry);
      }

      // Replaces the top entry of mListItemStack rather than growing it.
      if (mListItemStack.Count > 0)
        mListItemStack.Pop();

      ListInfo info = new ListInfo();
      info.mListNode    = list.LastChild;
      info.mDepth       = depth;
      info.mWordListPr  = listPr;
      mListItemStack.Push(info);

      if (mListStack.Count == 0)
      {
        // Always need to push a listnode and list item node so closing tags occur.
        mBlockStack.Peek().AppendChild(list);
        // mBlockStack gets the list and then the li's p, not the li itself; this path returns that
        // p.
        mBlockStack.Push(list);
        mBlockStack.Push(list.LastChild.LastChild);

        info.mListNode    = list;
        info.mDepth       = depth;
        info.mWordListPr  = listPr;
        mListStack.Push(info);

        return list.LastChild.LastChild;
      }

      ListInfo topList = mListStack.Peek();
      if (depth < topList.mDepth)
      {
        // Closes lists from the top of the stack until one is no deeper than the new item. Each
        // list's block entries above it are popped first, so mBlockStack and mListStack stay
        // paired.
        while (mBlockStack.Count > 0 && mListStack.Count > 0 && mBlockStack.Contains(mListStack.Peek().mListNode) && depth < topList.mDepth)
        {
          // Close nodes up to the list node.
          while (topList.mListNode != mBlockStack.Peek())
            mBlockStack.Pop();

          if (topList.mListNode == mBlockStack.Peek())
            mBlockStack.Pop();
          mListStack.Pop();

          if (mListStack.Count > 0)
            topList = mListStack.Peek();
        }
      }
      else if (depth > topList.mDepth)
      {
        // new list.
        XmlNode lastLI = mListStack.Peek().mListNode;

        // lastLI is the top list element; the nested list goes into its last li, so the child list
        // sits inside the parent item.
        if (lastLI != list)
        {
          lastLI.LastChild.AppendChild(list);
          info.mListNode    = list;
          info.mDepth       = depth;
          info.mWordListPr  = listPr;
          mListStack.Push(info);
          mBlockStack.Push(list);
        }
      }

      // This needs to split on unordered / ordered lists as well. Lists defintions may be different that just the
      // indentation type.
      if (!(DoesTopListNodeMatchListStyleType(lvl) && DoesTopListNodeMatchListDefinition(listPr)))
      {
        // Reached when the top list's style type or ilvl/ilfo differs from the new item. A list
        // just nested in the branch above always matches itself, so this only swaps a list at the
        // same or a shallower depth for a sibling of the new type.
        XmlNode topNode = null;

        if (mListStack.Count > 0)
        {
          topList = mListStack.Peek();
          if (topList.mListNode == mBlockStack.Peek())
            mBlockStack.Pop();
          mListStack.Pop();

          topNode = mBlockStack.Peek();
        }

        // Inside an enclosing list the new list goes into that list's last li, otherwise into the
        // current block. The check against list stops the same node being added twice.
        if (topNode != list)
        {
          // Push it, its at the same level, its just a new type. If its the same type,
          // with the same depth, don't re-add it.
          if (topNode != null)
            (topNode.Name == "ol" || topNode.Name == "ul" ? topNode.LastChild : topNode).AppendChild(list);
          if (list.ParentNode == null)
            mBlockStack.Peek().AppendChild(list);
          mBlockStack.Push(list);

          info.mListNode    = list;
          info.mDepth       = depth;
          info.mWordListPr  = listPr;
          mListStack.Push(info);
        }
      }

      // Return the top list object.
      XmlNode retList = list;

      if (mListStack.Count > 0)
      {
        retList = mListStack.Peek().mListNode;

        // An existing list at this level is continued: the new li is moved out of the freshly
        // built wrapper into it, and that wrapper is left empty and unattached.
        if (retList != list)
        {
          // If list != retList( top item on the stack ), its an empty list and needs its li node reset.
          retList.AppendChild(list.LastChild);
        }
      }

      // After we've found a list item node to append to, push the p and append value nodes.
      mBlockStack.Push(retList.LastChild);
      mBlockStack.Push(retList.LastChild.LastChild);

      // Returns the li, while the first-list path above returns the p.
      return retList.LastChild;
    }

    protected int GetListStartNum(XmlNode list, XmlNode listPr)
    {
      // This next block is checking for the custom list numbering text. If there is a wx:t node, we are
      // looking to see if its letters or numeric.
      XmlNode customText = listPr.LookupChild("wx:t");
      if (customText == null)
        return -1;

      string str = customText.GetAttributeString("wx:val", null, true);
      if (str == null)
        return -1;

      //Strip non alpha/digit from the back, this removes periods for custom lists. eg. I. --> I
      StringBuilder builder = new StringBuilder();
      // Keeps only the last run of letters and digits, e.g. "(iv)." gives "iv" and "1.2." gives
      // "2".
      for (int n = str.Length - 1; n >= 0; n--)
      {
        if (Char.IsLetterOrDigit(str[n]))
          builder.Insert(0, str[n]);
        else if (builder.Length > 0)
          break;
      }

      str = builder.ToString();

      // Performing a quick check of the style.
      CssRulesetItem style = new CssRulesetItem();
      string styleStr = list.GetAttributeString("style", null, true);
      // Without a style attribute the list type is unknown, so no start number is set.
      if (styleStr == null)
        return -1;
      
      style.Parse(styleStr);
      string val = style.LookupString("list-style-type", false);
      if (val == "decimal")
      {
        int num = 1;
        // A non-numeric string such as "IV" under decimal gives -1.
        if (int.TryParse(str, out num))
          return num;

        return -1;
      }

      if (!String.IsNullOrEmpty(val) && val.EndsWith("alpha"))
      {
        // Letters count from 'a' = 97: "c" gives 3, "aa" gives 1 + 26 = 27, "ccc" gives 3 + 26 +
        // 26 = 55. An empty string gives 0.
        int ASCIInum = 97;
        int end = 0;
        str = str.ToLower();
        foreach (char let in str)
        {
          // past z Word repeats the letter (aa, bb, ...): each repeat adds 26
          end += end == 0 ? let - ASCIInum + 1 : 26;
        }

        return end;
      }

      if (!String.IsNullOrEmpty(val) && val.EndsWith("roman"))
      {
        int end = ConvertRomanToDecimal(str);
        return end;
      }

      return -1;
    }

    private string ConvertTwipsToPoints(double value)
    {
      // 20 twips make a point: 360 gives 18pt, 30 gives 1.5, rounded away from zero to 2pt. A
      // value strictly between 0 and 1 point becomes 1pt so a tiny positive indent is not lost;
      // zero and negatives are only rounded. Callers screen out the Int32.MinValue marker first.
      value /= 20;
      if (value < 1.0 && value > 0.0)
      {
        value = 1.0;
      }
      else
      {
        value = Math.Round(value, MidpointRounding.AwayFromZero);
      }
      return new TELTATRO.CoreKit.Value(value, TELTATRO.CoreKit.Unit.Point).ToString();
    }

    private string ConvertSizeToPoints(double value)
    {
      // Half-points: 21 gives 10.5, rounded to 11pt; 1 gives 0.5, raised to 1pt.
      value /= 2;
      if (value < 1.0 && value > 0.0)
      {
        value = 1.0;
      }
      else
      {
        value = Math.Round(value, MidpointRounding.AwayFromZero);
      }
      return new TELTATRO.CoreKit.Value(value, TELTATRO.CoreKit.Unit.Point).ToString();
    }

    private string ConvertFromEighthsOfPoint(double value)
    {
      // Eighths of a point: 12 gives 1.5, rounded to 2pt; 4 gives 0.5, raised to 1pt.
      value /= 8;
      if (value < 1.0 && value > 0.0)
      {
        value = 1.0;
      }
      else
      {
        value = Math.Round(value, MidpointRounding.AwayFromZero);
      }
      return new TELTATRO.CoreKit.Value(value, TELTATRO.CoreKit.Unit.Point).ToString();
    }

    private string ConvertTwipsToPixels(double value)
    {
      // Several steps here: first multiple the raw value by the display
      // DPI, then divide by Twips / Inch. Finally, trucate the fraction.
      value *= 96;
      value /= 1440;   // We ASSUME twips, as option to do otherwise is unlikely.
      // Example: 720 twips give 48px; 10 twips give about 0.67 and are raised to 1px.
      if (value < 1.0 && value > 0.0)
      {
        value = 1.0;
      }
      else
      {
        value = Math.Round(value, MidpointRounding.AwayFromZero);
      }
      return new TELTATRO.CoreKit.Value(value, TELTATRO.CoreKit.Unit.Pixel).ToString();
    }

    /// <summary>
    /// Adds defaults styles, and, as needed, undoes any silly (i.e. contra user default browser styles). 
    /// Currently, this is limited to overriding h1 - h6 such that font-weigh defaults to 'normal' rather
    /// than the ridiculous browser default of 'bold'.
    /// </summary>
    private void FixBrowserDefaultStyles(XmlNode node, ref CssRulesetItem styles)
    {
      if (node.Name == "h1" || node.Name == "h2" || node.Name == "h3" || node.Name == "h4" || node.Name == "h5" || node.Name == "h6")
      {
        // An explicit font-weight is kept; only headings without one get normal.
        if (styles.LookupString("font-weight", false) == null)
        {
          styles.Set("font-weight", "normal", null);
        }
      }
    }
  }
}
