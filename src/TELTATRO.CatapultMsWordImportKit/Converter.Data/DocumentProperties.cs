/*
 * Wraps a w:docPr node. The constructor only checks the tag name and throws ArgumentException for
 * any other node. It reads nothing else from the node, so HasContent reads false and Paragraphs
 * stays null unless a caller assigns it.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using TELTATRO.CoreKit;

namespace TELTATRO.CatapultMsWordImportKit.Converter.Data
{
    /// <summary>
    /// Represents a w:docPr tag in WordML document.
    /// </summary>
    public class DocumentProperties
    {
        private bool mHasContent;

        public bool HasContent
        {
            get { return this.mHasContent; }
        }

        public List<Paragraph> Paragraphs { get; set; }

        public DocumentProperties(XmlNode node)
        {
            if (node.Name != MsWordTags.DOCUMENT_PROPERTIES)
            {
                throw new ArgumentException(string.Format(S.Get(26, "Expected node name to be '{0}' but received {1}"), MsWordTags.DOCUMENT_PROPERTIES, node.Name), "node");
            }
        }
    }
}
