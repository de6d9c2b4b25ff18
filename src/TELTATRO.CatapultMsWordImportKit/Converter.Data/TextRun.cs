/*
 * Reads a text run node into its text, its run properties and a flag for a run that is only a line
 * break.
 */
using System;
using System.Xml;

namespace TELTATRO.CatapultMsWordImportKit.Converter.Data
{
    public class TextRun
    {
        #region Properties

        public bool IsLineBreak { get; set; }

        public Text Text { get; set; }

        public TextRunProperties Properties { get; set; }

        #endregion Properties

        #region Constructors

        public TextRun(XmlNode node)
        {
            if (node.Name != MsWordTags.TEXT_RUN)
                throw new ArgumentException(string.Format(S.Get(26, "Expected node name to be '{0}' but received {1}"), MsWordTags.TEXT_RUN, node.Name), "node");

            // The flag depends on the order of the children. With a break alone it is true. With a
            // break and then text it is false. With text and then a break it is also false.
            IsLineBreak = false;
            foreach (XmlNode childNode in node.ChildNodes)
            {
                if (childNode.Name == MsWordTags.TEXT)
                {
                    // If the run holds more than one text child, the last one is kept.
                    Text = new Text(childNode);
                    IsLineBreak = false;
                }
                else if (childNode.Name == MsWordTags.TEXT_RUN_PROPERTIES)
                {
                    Properties = new TextRunProperties(childNode);
                }
                else if (childNode.Name == MsWordTags.LINE_BREAK)
                {
                    // A break that comes after text does not set the flag.
                    if (Text == null)
                        IsLineBreak = true;
                }
            }
        }

        #endregion Constructors
    }
}
