/*
 * Collects the formatting children of a w:pPr node into typed objects: style, indent, spacing and
 * run properties. Each object is built by its own constructor, which checks the tag name again.
 */
using System;
using System.Xml;
using TELTATRO.CoreKit;

namespace TELTATRO.CatapultMsWordImportKit.Converter.Data
{
    /// <summary>
    /// Represents a w:pPr tag in the WordML document.
    /// </summary>
    public class ParagraphProperties
    {
        public ParagraphStyle Style { get; set; }
        public Indent Indent { get; set; }
        public Spacing Spacing { get; set; }
        public TextRunProperties TextRunProperties { get; set; }

        public ParagraphProperties(XmlNode node)
        {
            if (node.Name != MsWordTags.PARAGRAPH_PROPERTY)
            {
                throw new ArgumentException(string.Format(S.Get(26, "Expected node name to be '{0}' but received {1}"), MsWordTags.PARAGRAPH_PROPERTY, node.Name), "node");
            }

            // Only these four child names are read, and all others are ignored. Any property whose
            // child is absent stays null, so callers must test for null before use. A repeated
            // child replaces the earlier one.
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.Name == MsWordTags.PARAGRAPH_STYLE)
                {
                    this.Style = new ParagraphStyle(child);
                }
                else if (child.Name == MsWordTags.INDENT)
                {
                    this.Indent = new Indent(child);
                }
                else if (child.Name == MsWordTags.SPACING)
                {
                    this.Spacing = new Spacing(child);
                }
                else if (child.Name == MsWordTags.TEXT_RUN_PROPERTIES)
                {
                    this.TextRunProperties = new TextRunProperties(child);
                }
            }
        }
    }
}
