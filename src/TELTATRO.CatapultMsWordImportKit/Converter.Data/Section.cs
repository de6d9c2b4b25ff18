/*
 * Builds a section from its XML node by collecting the node's direct paragraph children and the
 * section properties found anywhere beneath it. Paragraph order follows the order of the children
 * in the document.
 */
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;
using System;
using System.Collections.Generic;
using System.Xml;

namespace TELTATRO.CatapultMsWordImportKit.Converter.Data
{
    public class Section
    {
        #region Properties

        public List<Paragraph> Paragraphs { get; set; }

        public SectionProperties SectionProperties { get; set; }

        #endregion Properties

        #region Constructors

        public Section(XmlNode node)
        {
            // A node with any other name is rejected with an ArgumentException before anything is
            // read.
            if (node.Name != MsWordTags.SECTION)
                throw new ArgumentException(string.Format(S.Get(26, "Expected node name to be '{0}' but received {1}"), MsWordTags.SECTION, node.Name), "node");

            Paragraphs = new List<Paragraph>();
            // Only direct children are checked, and children that are not paragraphs are skipped.
            foreach (XmlNode childNode in node.ChildNodes)
            {
                if (childNode.Name == MsWordTags.PARAGRAPH)
                {
                    Paragraphs.Add(new Paragraph(childNode));
                }
            }

            XmlNode sectionPropertiesNode = XmlNodeWrapper.LookupDecendant(node, MsWordTags.SECTION_PROPERTIES);
            // If no descendant matches, SectionProperties stays null.
            if (sectionPropertiesNode != null)
            {
                SectionProperties = new SectionProperties(sectionPropertiesNode);
            }
        }

        #endregion Constructors
    }
}
