/*
 * Reads text run formatting from its node. Bold, italic and underline are set by the presence of
 * their child elements, and the size child is turned into points.
 */
using TELTATRO.CoreKit;
using System;
using System.Xml;

namespace TELTATRO.CatapultMsWordImportKit.Converter.Data
{
    public class TextRunProperties
    {
        #region Properties

        public bool Bold { get; set; }

        public bool Italic { get; set; }

        public bool Underline { get; set; }

        public Value Size { get; set; }

        #endregion Properties

        #region Constructors

        public TextRunProperties(XmlNode node)
        {
            // A node with any other name is rejected before any child is examined.
            if (node.Name != MsWordTags.TEXT_RUN_PROPERTIES)
                throw new ArgumentException(string.Format(S.Get(26, "Expected node name to be '{0}' but received {1}"), MsWordTags.TEXT_RUN_PROPERTIES, node.Name), "node");

            // The flags start false, so a run without these children is plain text.
            Bold = false;
            Italic = false;
            Underline = false;
            foreach (XmlNode childNode in node.ChildNodes)
            {
                // Only the element name is checked. The attributes of the flag elements are not
                // read.
                if (childNode.Name == MsWordTags.BOLD)
                {
                    Bold = true;
                }
                else if (childNode.Name == MsWordTags.ITALIC)
                {
                    Italic = true;
                }
                else if (childNode.Name == MsWordTags.UNDERLINE)
                {
                    Underline = true;
                }
                else if (childNode.Name == MsWordTags.SIZE)
                {
                    // The size value counts half-points, so 24 becomes 12 pt. A value that is not
                    // an integer makes int.Parse throw.
                    int pts = int.Parse(childNode.Attributes[MsWordTagAttributes.VALUE].Value);
                    // Size stays null if there is no size child.
                    Size = new Value(pts / 2.0, Unit.Pt);
                }
            }
        }
        #endregion Constructors
    }
}
