/*
 * Reads a w:pgSz node into a width and height in points (twips divided by 20) and an orientation
 * string.
 */
using System;
using System.Xml;
using TELTATRO.CoreKit;

namespace TELTATRO.CatapultMsWordImportKit.Converter.Data
{
    /// <summary>
    /// Represents a w:pgSz tage in the WordML document.
    /// </summary>
    public class PageSize
    {
        public Value Width { get; set; }
        public Value Height { get; set; }
        public string Orientation { get; set; }

        public PageSize(XmlNode node)
        {
            if (node.Name != MsWordTags.PAGE_SIZE)
            {
                throw new ArgumentException(string.Format(S.Get(26, "Expected node name to be '{0}' but received {1}"), MsWordTags.PAGE_SIZE, node.Name), "node");
            }

            // Unlike the margins, each attribute here is optional. A missing w:w or w:h leaves
            // Width or Height null, and a missing w:orient leaves Orientation at portrait.
            Orientation = "portrait"; // we'll default to portrait unless orient attribute is set
            
            XmlNode widthNode = node.Attributes[MsWordTagAttributes.WIDTH];
            if ( widthNode != null )
            {
                // Example: w:w="12240" gives 12240 / 20 = 612 points.
                Width = new Value(Double.Parse(widthNode.Value) / 20, Unit.Points);
            }

            XmlNode heightNode = node.Attributes[MsWordTagAttributes.HEIGHT];
            if ( heightNode != null )
            {
                Height = new Value(Double.Parse(heightNode.Value) / 20, Unit.Points);
            }

            XmlNode orientNode = node.Attributes[MsWordTagAttributes.ORIENTATION];
            if ( orientNode != null )
            {
                // The attribute text is copied as it is, with no check that it names a known
                // orientation.
                Orientation = orientNode.Value;
            }
        }
    }
}
