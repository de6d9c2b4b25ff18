/*
 * Wraps a text node. It keeps the node's InnerText, which joins the text of the node and all its
 * descendants.
 */
using System;
using System.Xml;

namespace TELTATRO.CatapultMsWordImportKit.Converter.Data
{
    public class Text
    {
        #region Properties

        public string Value { get; set; }

        #endregion Properties

        #region Constructors

        public Text(XmlNode node)
        {
            // A node with any other name is rejected with an ArgumentException.
            if (node.Name != MsWordTags.TEXT)
                throw new ArgumentException(string.Format(S.Get(26, "Expected node name to be '{0}' but received {1}"), MsWordTags.TEXT, node.Name), "node");

            Value = node.InnerText;
        }

        #endregion Constructors
    }
}
