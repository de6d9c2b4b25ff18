using System;
using System.Collections.Generic;
using System.Xml;
using TELTATRO.CoreKit;

namespace TELTATRO.CatapultMsWordImportKit.Converter.Data
{
    /// <summary>
    /// Represents a w:body tag in the WordML document.
    ///     This tag specifies the body of the document.
    /// </summary>
    public class Body
    {
        public List<Section> Sections { get; set; }

        public Body(XmlNode node)
        {
            // Names are compared as qualified names, so a body element written with any prefix
            // other than "w" is rejected here.
            if (node.Name != MsWordTags.BODY)
            {
                throw new ArgumentException(string.Format(S.Get(26, "Expected node name to be '{0}' but received {1}"), MsWordTags.BODY, node.Name), "node");
            }

            Sections = new List<Section>();
            // Only direct wx:sect children become sections and everything else is skipped, so a
            // body with no wx:sect gives an empty list rather than null.
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.Name == MsWordTags.SECTION)
                {
                    Sections.Add(new Section(child));
                }
            }
        }
    }
}
