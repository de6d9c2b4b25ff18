/*
 * Reads the seven margins of a w:pgMar node (top, right, bottom, left, header, footer and gutter)
 * and converts each from twips to points by dividing by 20. Each one is stored as a point Value.
 */
using System;
using System.Xml;
using TELTATRO.CoreKit;

namespace TELTATRO.CatapultMsWordImportKit.Converter.Data
{
    /// <summary>
    /// Represents a w:pgMar tag in the WordML document.
    /// </summary>
    public class PageMargin
    {
        public Value Top { get; set; }
        public Value Right { get; set; }
        public Value Bottom { get; set; }
        public Value Left { get; set; }
        public Value Header { get; set; }
        public Value Footer { get; set; }
        public Value Gutter { get; set; }

        /// <summary>
        /// All seven attributes must be present. GetNamedItem returns null for a missing one, and
        /// reading Value on that null throws NullReferenceException, so a partial margin node stops
        /// construction instead of getting defaults.
        /// </summary>
        public PageMargin(XmlNode node)
        {
            if (node.Name != MsWordTags.PAGE_MARGIN)
            {
                throw new ArgumentException(string.Format(S.Get(26, "Expected node name to be '{0}' but received {1}"), MsWordTags.PAGE_MARGIN, node.Name), "node");
            }

            // Double.Parse uses the current culture, and a non-numeric value throws
            // FormatException. The single twips variable is reused for each side in turn. Example:
            // w:top="1440" becomes 1440 / 20 = 72 points.
            Double twips = (Double.Parse(node.Attributes.GetNamedItem(MsWordTagAttributes.TOP).Value));
            // Convert twip to pt
            twips /= 20;
            Top = new Value(twips, Unit.Points);

            twips = (Double.Parse(node.Attributes.GetNamedItem(MsWordTagAttributes.RIGHT).Value));
            twips /= 20;
            Right = new Value(twips, Unit.Points);

            twips = (Double.Parse(node.Attributes.GetNamedItem(MsWordTagAttributes.BOTTOM).Value));
            twips /= 20;
            Bottom = new Value(twips, Unit.Points);

            twips = (Double.Parse(node.Attributes.GetNamedItem(MsWordTagAttributes.LEFT).Value));
            twips /= 20;
            Left = new Value(twips, Unit.Points);

            twips = (Double.Parse(node.Attributes.GetNamedItem(MsWordTagAttributes.HEADER).Value));
            twips /= 20;
            Header = new Value(twips, Unit.Points);

            twips = (Double.Parse(node.Attributes.GetNamedItem(MsWordTagAttributes.FOOTER).Value));
            twips /= 20;
            Footer = new Value(twips, Unit.Points);

            twips = (Double.Parse(node.Attributes.GetNamedItem(MsWordTagAttributes.GUTTER).Value));
            twips /= 20;
            Gutter = new Value(twips, Unit.Points);
        }
    }
}
