/*
 * Builds a paragraph model from a w:p node by scanning only its direct children. A w:pPr becomes
 * Properties, and each w:r becomes a TextRun, in document order.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using TELTATRO.CoreKit;

namespace TELTATRO.CatapultMsWordImportKit.Converter.Data
{
    /// <summary>
    /// Represents a w::p tag in the WordML document.
    /// </summary>
    public class Paragraph
    {
        private bool mHasContent;

        /// <summary>
        /// An indicator if there is content in the paragraph.
        /// </summary>
        public bool HasContent
        {
            get { return this.mHasContent; }
        }

        public ParagraphProperties Properties { get; set; }
        public List<TextRun> TextRuns { get; set; }

        public Paragraph(XmlNode node)
        {
            if (node.Name != MsWordTags.PARAGRAPH)
            {
                throw new ArgumentException(string.Format(S.Get(26, "Expected node name to be '{0}' but received {1}"), MsWordTags.PARAGRAPH, node.Name), "node");
            }

            TextRuns = new List<TextRun>();
            // Elements nested below the direct children are not visited, so runs wrapped in
            // another element are missed. If several w:pPr children occur, the last one wins.
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.Name == MsWordTags.PARAGRAPH_PROPERTY)
                {
                    Properties = new ParagraphProperties(child);
                }
                else if (child.Name == MsWordTags.TEXT_RUN)
                {
                    TextRuns.Add(new TextRun(child));
                    // HasContent turns true as soon as any w:r child exists, even a run with no
                    // text. A paragraph with only properties keeps it false.
                    this.mHasContent = true;
                }
            }
        }
    }
}
