using System;
using System.Xml;
using System.Collections.Generic;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;

namespace TELTATRO.CatapultMsWordImportKit.Converter.Data
{
    /// <summary>
    /// Represents a w:hdr or w:ftr tag in the WordML document.
    /// </summary>
    public class HeaderFooter
    {
        private bool mHasContent;
        private XmlNode mXmlNode;

        public enum HeaderFooterPageType
        {
            FIRST,
            EVEN,
            ODD
        }

        public enum HeaderFooterType
        {
            HEADER,
            FOOTER
        }

        /// <summary>
        /// An indicator if there is content in the header/footer.
        /// </summary>
        public bool HasContent
        {
            get { return this.mHasContent; }
        }

        /// <summary>
        /// Gets or sets the type of this header/footer.
        /// </summary>
        public HeaderFooterType Type { get; set; }

        /// <summary>
        /// Gets or sets the page type of this header/footer.
        /// </summary>
        public HeaderFooterPageType PageType { get; set; }

        /// <summary>
        /// Gets or sets the list of paragraphs composing this header/footer.
        /// </summary>
        public List<Paragraph> Paragraphs { get; set; }

        /// <summary>
        /// Gets the associated XML node.
        /// </summary>
        public XmlNode XmlNode
        {
            get { return this.mXmlNode; }
        }

        /// <summary>
        /// Creates an object based on the XML node.
        /// </summary>
        /// <param name="node">The source XML node</param>
        public HeaderFooter(XmlNode node)
        {
            if (node.Name != MsWordTags.FOOTER && node.Name != MsWordTags.HEADER)
            {
                throw new ArgumentException(string.Format(S.Get(27, "Expected node name to be '{0}' or '{1}', but received {2}"), MsWordTags.FOOTER, MsWordTags.HEADER, node.Name), "node");
            }

            // Once the name check has passed, anything that is not a footer must be a header.
            Type = node.Name == MsWordTags.FOOTER ? HeaderFooterType.FOOTER : HeaderFooterType.HEADER;
            // The type attribute is parsed ignoring case, so "odd" gives ODD. A value outside
            // FIRST/EVEN/ODD makes Enum.Parse throw, and a missing attribute makes the Value
            // access throw.
            PageType = (HeaderFooterPageType)Enum.Parse(typeof(HeaderFooterPageType), node.Attributes.GetNamedItem(MsWordTagAttributes.TYPE).Value, true);

            // A deep copy detaches the stored node from the source document, so later edits to
            // either side do not reach the other.
            this.mXmlNode = node.CloneNode(true);

            Paragraphs = new List<Paragraph>();
            // HasContent ends up true if any paragraph found has content, and stays false when
            // none is found.
            foreach (XmlNode para in node.LookupDecendants(MsWordTags.PARAGRAPH))
            {
                Paragraph p = new Paragraph(para);
                Paragraphs.Add(p);
                this.mHasContent |= p.HasContent;
            }
        }
    }
}
