using System;
using System.Collections.Generic;
using System.Xml;
using TELTATRO.CoreKit;

namespace TELTATRO.CatapultMsWordImportKit.Converter.Data
{
    /// <summary>
    /// Represents a w:sectPr tag in WordML document.
    ///     This node describes the layout (i.e. margins, columns)
    ///     of the document (or a section in the document).
    /// </summary>
    public class SectionProperties
    {
        public List<HeaderFooter> Headers { get; set; }
        public List<HeaderFooter> Footers { get; set; }
        public PageSize PageSize { get; set; }
        public PageMargin PageMargin { get; set; }

        public SectionProperties(XmlNode node)
        {
            if (node.Name != MsWordTags.SECTION_PROPERTIES)
            {
                throw new ArgumentException(string.Format(S.Get(26, "Expected node name to be '{0}' but received {1}"), MsWordTags.SECTION_PROPERTIES, node.Name), "node");
            }

            Headers = new List<HeaderFooter>();
            Footers = new List<HeaderFooter>();
            // Only direct children are read. A repeated pgSz or pgMar overwrites the earlier one,
            // and either stays null when absent. Headers and footers keep document order.
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.Name == MsWordTags.PAGE_SIZE)
                {
                    this.PageSize = new PageSize(child);
                }
                else if (child.Name == MsWordTags.PAGE_MARGIN)
                {
                    this.PageMargin = new PageMargin(child);
                }
                else if (child.Name == MsWordTags.HEADER)
                {
                    Headers.Add(new HeaderFooter(child));
                }
                else if (child.Name == MsWordTags.FOOTER)
                {
                    Footers.Add(new HeaderFooter(child));
                }
            }
        }

        /// <summary>
        /// Gets the properties of the header or footer.
        /// </summary>
        /// <param name="type">Type of the header or footer</param>
        /// <param name="pageType">Type of page we wnat the properties of</param>
        /// <returns>The matching header or footer, or null if there is none</returns>
        public HeaderFooter GetHeaderFooterForPage(HeaderFooter.HeaderFooterType type, HeaderFooter.HeaderFooterPageType pageType)
        {
            // The first match in document order wins. Null comes back when nothing matches; no
            // other page type is tried instead.
            HeaderFooter hf = null;

            // The list is chosen by type, yet Type is still compared, because the lists have
            // public setters and may hold either kind.
            foreach (HeaderFooter f in type == HeaderFooter.HeaderFooterType.HEADER ? Headers : Footers)
            {
                if (f.Type == type && f.PageType == pageType)
                {
                    hf = f;
                    break;
                }
            }

            return hf;
        }
    }
}
