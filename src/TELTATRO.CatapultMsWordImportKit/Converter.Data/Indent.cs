using System;
using System.Xml;
using TELTATRO.CoreKit;

namespace TELTATRO.CatapultMsWordImportKit.Converter.Data
{
    /// <summary>
    /// Represents a w:ind tag in the WordML document.
    ///     This node describes the indentation of a paragraph.
    /// </summary>
    public class Indent
    {
        public Value Left { get; set; }
        public Value Right { get; set; }

        public Indent(XmlNode node)
        {
            if (node.Name != MsWordTags.INDENT)
            {
                throw new ArgumentException(string.Format(S.Get(26, "Expected node name to be '{0}' but received {1}"), MsWordTags.INDENT, node.Name), "node");
            }

            // CAT-38324 : changed default to '0' if attribute not found - so caller doesn't have to check for null,pt
            
            Left = new Value(0, Unit.Points);
            // Both sides start at 0 pt, so callers get a value even when the attribute is absent.
            Right = new Value(0, Unit.Points);
            
            // left
            XmlNode leftNode = node.Attributes[MsWordTagAttributes.LEFT];
            if ( leftNode != null)
            {
                // Attribute values are twips, twentieths of a point: left="720" becomes 36 pt.
                // Text that Double.Parse cannot read throws FormatException.
                Left = new Value(Double.Parse(leftNode.Value) / 20, Unit.Points);
            }

            // right
            XmlNode rightNode = node.Attributes[MsWordTagAttributes.RIGHT];
            if ( rightNode != null)
            {
                Right = new Value(Double.Parse(rightNode.Value) / 20, Unit.Points);
            }
        }
    }
}
