/*
 * Reads a style definition from its XML node: its type and id attributes, the style it is based
 * on, and its paragraph and text run properties. Each attribute or child that is missing leaves
 * its property at the default.
 */
using System;
using System.Xml;

namespace TELTATRO.CatapultMsWordImportKit.Converter.Data
{
    public class Style
    {
        #region Subtypes

        /// <summary>
        /// The member names are matched against the type attribute without regard to case.
        /// </summary>
        public enum StyleType
        {
            paragraph, character, table, list
        }

        #endregion Subtypes

        #region Properties

        public StyleType Type { get; set; }

        public string StyleId { get; set; }

        public string BasedOn { get; set; }

        public ParagraphProperties ParagraphProperties { get; set; }

        public TextRunProperties TextProperties { get; set; }

        #endregion Properties

        #region Constructors

        public Style(XmlNode node)
        {
            // A node with any other name is rejected before any attribute is read.
            if (node.Name != MsWordTags.STYLE)
                throw new ArgumentException(string.Format(S.Get(26, "Expected node name to be '{0}' but received {1}"), MsWordTags.STYLE, node.Name), "node");

            XmlNode typeNode = node.Attributes[MsWordTagAttributes.TYPE];
            // Without a type attribute, Type keeps the enum's default value, which is paragraph.
            // An unknown type value makes Enum.Parse throw.
            if (typeNode != null)
            {
                Type = (StyleType)Enum.Parse(typeof(StyleType), typeNode.Value.ToString(), true);
            }

            XmlNode styleIdNode = node.Attributes[MsWordTagAttributes.STYLE_ID];
            if (styleIdNode != null)
            {
                StyleId = styleIdNode.Value;
            }

            // Children are read in order, and a repeated child of the same kind overwrites the
            // value read earlier.
            foreach (XmlNode childNode in node.ChildNodes)
            {
                if (childNode.Name == MsWordTags.PARAGRAPH_PROPERTY)
                {
                    ParagraphProperties = new ParagraphProperties(childNode);
                }
                else if (childNode.Name == MsWordTags.TEXT_RUN_PROPERTIES)
                {
                    TextProperties = new TextRunProperties(childNode);
                }
                else if (childNode.Name == MsWordTags.BASED_ON)
                {
                    // The basedOn child is expected to carry the value attribute, which names
                    // another style's id.
                    BasedOn = childNode.Attributes[MsWordTagAttributes.VALUE].Value;
                }
            }

        }

        #endregion Constructors
    }
}
