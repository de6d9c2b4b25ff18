/*
 * Reads the before, after and line spacing attributes of a spacing node into Value objects. Each
 * attribute that is missing leaves its property null.
 */
using TELTATRO.CoreKit;
using System;
using System.Xml;

namespace TELTATRO.CatapultMsWordImportKit.Converter.Data
{
    public class Spacing
    {
        #region Properties

        public Value Before { get; set; }

        public Value After { get; set; }

        public Value Line { get; set; }

        #endregion Properties

        #region Constructors

        public Spacing(XmlNode node)
        {
            if (node.Name != MsWordTags.SPACING)
                throw new ArgumentException(string.Format(S.Get(26, "Expected node name to be '{0}' but received {1}"), MsWordTags.SPACING, node.Name), "node");

            // Before and after are given in twentieths of a point, so 240 becomes 12 pt.
            XmlNode before = node.Attributes[MsWordTagAttributes.BEFORE];
            if (before != null)
                Before = new Value(double.Parse(before.Value) / 20, Unit.Pt);

            XmlNode after = node.Attributes[MsWordTagAttributes.AFTER];
            if (after != null)
                After = new Value(double.Parse(after.Value) / 20, Unit.Pt);

            XmlNode line = node.Attributes[MsWordTagAttributes.LINE];
            XmlNode lineRule = node.Attributes[MsWordTagAttributes.LINE_RULE];
            // The line value is read as a fraction of a line only when the rule is "auto". For
            // example, 360 becomes 1.5 em.
            if (line != null && lineRule != null && lineRule.Value == "auto")
                Line = new Value(double.Parse(line.Value) / 240, Unit.Em); // the auto rule counts 240ths of a line
            else if (line != null)
                Line = new Value(double.Parse(line.Value) / 20, Unit.Pt);
        }

        #endregion Constructors
    }
}
