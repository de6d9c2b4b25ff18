/*
 * Holds the style id that a w:pStyle node names in its w:val attribute.
 */
using System;
using System.Xml;
using TELTATRO.CoreKit;

namespace TELTATRO.CatapultMsWordImportKit.Converter.Data
{
    /// <summary>
    /// Represents a w:pStyle tag in the WordML document.
    /// </summary>
    public class ParagraphStyle
    {
        public string Value { get; set; }

        public ParagraphStyle(XmlNode node)
        {
            if (node.Name != MsWordTags.PARAGRAPH_STYLE)
            {
                throw new ArgumentException(string.Format(S.Get(26, "Expected node name to be '{0}' but received {1}"), MsWordTags.PARAGRAPH_STYLE, node.Name), "node");
            }

            // The w:val attribute is required. When it is missing, GetNamedItem returns null and
            // reading Value throws NullReferenceException.
            Value = node.Attributes.GetNamedItem(MsWordTagAttributes.VALUE).Value;
        }
    }
}
