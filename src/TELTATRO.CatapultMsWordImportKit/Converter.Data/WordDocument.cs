using System;
using System.Xml;
using System.Collections.Generic;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;

namespace TELTATRO.CatapultMsWordImportKit.Converter.Data
{
    /// <summary>
    /// Represents a WordML document. This class is tailored to fit the needs
    ///    of a DITA Conceptual topic. As such, not all elements available to a
    ///    WordML document are supported. This includes, but is not necessarily
    ///    limited to, tables, images, comments, footnotes/endnotes.
    /// </summary>
    public class WordDocument
    {
        public Body Body { get; set; }

        /// <summary>
        /// Keyed by style id. The first definition of an id wins, and later duplicates are dropped.
        /// </summary>
        private Dictionary<string, Style> mStyles = new Dictionary<string,Style>();

        /// <summary>
        /// Body stays null when the node has no BODY child, and the section-based methods need it
        /// set.
        /// </summary>
        public WordDocument(XmlNode node)
        {
            if (node.Name != MsWordTags.WORD_DOCUMENT)
            {
                throw new ArgumentException(string.Format(S.Get(26, "Expected node name to be '{0}' but received {1}"), MsWordTags.WORD_DOCUMENT, node.Name), "node");
            }

            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.Name == MsWordTags.BODY)
                {
                    this.Body = new Body(child);
                }
                else if (child.Name == MsWordTags.STYLES)
                {
                    foreach (XmlNode style in child.ChildNodes)
                    {
                        if (style.Name == MsWordTags.STYLE)
                        {
                            Style s = new Style(style);
                            if (!mStyles.ContainsKey(s.StyleId))
                            {
                                mStyles.Add(s.StyleId, s);
                            }
                        }
                    }
                }
            }
        }

        public Style GetStyle(string styleId)
        {
            // An unknown id gives null rather than an exception.
            if (mStyles.ContainsKey(styleId))
            {
                return mStyles[styleId];
            }

            return null;
        }

        /// <summary>
        /// Gets the height of the content in the header or footer. This will allow
        ///     us to create a CSS unit for the content body.
        /// Note: this value is only the total size of the content, it does not include
        /// margins at the top or bottom.
        /// </summary>
        /// <param name="type">Whether we want to check the header or footer</param>
        /// <param name="pageType">The type of page to get the properties of</param>
        /// <returns>The total height of the header/footer</returns>
        public Value GetContentHeight(HeaderFooter.HeaderFooterType type, HeaderFooter.HeaderFooterPageType pageType, int section)
        {
            // we basically want to get the font size and spacing for each paragraph and add the total together
            HeaderFooter hf = (Body.Sections[section].SectionProperties ?? Body.Sections[Body.Sections.Count - 1].SectionProperties).GetHeaderFooterForPage(type, pageType);
            // A section without its own properties uses the last section's. With no header or
            // footer for the page, the height stays 0pt. Paragraph spacing before and after is not
            // counted.
            Value val = new Value(0, Unit.Points);
            if (hf != null)
            {
                foreach (Data.Paragraph para in hf.Paragraphs)
                {
                    Value paraStyleVal = null;

                    if (para.Properties != null && para.Properties.Style != null)
                    {
                        paraStyleVal = FindLineSizeForStyle(para.Properties.Style.Value);
                    }

                    if (para.HasContent)
                    {
                        // the runs of a paragraph share its line: count it once, and once more after each line break
                        bool lineCounted = false;
                        Value spacingLine = para.Properties != null && para.Properties.Spacing != null ? para.Properties.Spacing.Line : null;
                        foreach (Data.TextRun run in para.TextRuns)
                        {
                            if (lineCounted && !run.IsLineBreak)
                                continue;
                            Value lineStart = val;

                            // Each line takes the first size available: the paragraph's line
                            // spacing unless it is in lines, then the run's font size plus 1pt
                            // above and below, then the style's line size, then 12pt for text or a
                            // break. For example, a 10pt run with 1.5 lines spacing counts (1 + 10
                            // + 1) × 1.5 = 18pt.
                            if (spacingLine != null && spacingLine.Unit != Unit.Em)
                            {
                                val += para.Properties.Spacing.Line;
                            }
                            else if (run.Properties != null && run.Properties.Size != null)
                            {
                                val += new Value(1, Unit.Points);
                                val += run.Properties.Size;
                                val += new Value(1, Unit.Points);
                            }
                            else if (paraStyleVal != null)
                            {
                                val += paraStyleVal;
                            }
                            else if (run.Text != null || run.IsLineBreak)
                            {
                                // A run with no text that is not a break adds nothing, so it does
                                // not count the line.
                                val += new Value(12, Unit.Points);
                            }

                            // a line spacing in lines (auto rule) is that many of the line just counted
                            if (spacingLine != null && spacingLine.Unit == Unit.Em)
                                val = lineStart + new Value((val - lineStart).ToPoints() * spacingLine.NumberValue, Unit.Points);
                            lineCounted = lineCounted || (val > lineStart && !run.IsLineBreak);
                        }
                    }
                }
            }

            return val;
        }


        /// <summary>
        /// Finds the line size defined by a style, falling back to the style it is based on
        ///     when the style itself doesn't define one.
        /// </summary>
        /// <param name="styleId">The id of the style to inspect</param>
        /// <returns>The line size of the style, or null if none is defined</returns>
        public Value FindLineSizeForStyle(string styleId)
        {
            Value val = null;

            Style style = GetStyle(styleId);
            if (style == null)
            {
                return null;
            }

            // Font size takes precedence over line spacing. A copy is returned, so the caller
            // never holds the style's own Value.
            if (style.TextProperties != null && style.TextProperties.Size != null)
            {
                val = style.TextProperties.Size.DeepCopy();
            }
            else if (style.ParagraphProperties != null)
            {
                if (style.ParagraphProperties.Spacing != null && style.ParagraphProperties.Spacing.Line != null)
                {
                    // For example, 2 lines on a style based on a 10pt style gives 20pt, or 24pt
                    // without a based-on size. The based-on size gets no 1pt padding here.
                    val = style.ParagraphProperties.Spacing.Line.DeepCopy();

                    // a line spacing in lines (auto rule) is that many of the based-on style's lines, or of 12pt
                    if (val.Unit == Unit.Em)
                        val = new Value(val.NumberValue * ((style.BasedOn != null ? FindLineSizeForStyle(style.BasedOn) : null) ?? new Value(12, Unit.Points)).ToPoints(), Unit.Points);
                }
                else if (style.ParagraphProperties.Spacing == null || style.ParagraphProperties.Spacing.Line == null)
                {
                    // style doesn't define spacing, check BasedOn style
                    if (style.BasedOn != null)
                    {
                        val = this.FindLineSizeForStyle(style.BasedOn);
                    }
                }
            }
            else if (style.BasedOn != null)
            {
                // style defines neither, check BasedOn style
                val = this.FindLineSizeForStyle(style.BasedOn);
            }

            return val;
        }

        /// <summary>
        /// Section is an index into Body.Sections. A section without properties or a page size
        /// takes the last section's, which therefore must have properties.
        /// </summary>
        public PageSize GetPageSizeForSection(int section)
        {
            if (Body.Sections[section].SectionProperties != null && Body.Sections[section].SectionProperties.PageSize != null)
            {
                return Body.Sections[section].SectionProperties.PageSize;
            }
            else
            {
                return Body.Sections[Body.Sections.Count - 1].SectionProperties.PageSize;
            }
        }

        /// <summary>
        /// Uses the same fallback as page size, applied to margins.
        /// </summary>
        public PageMargin GetPageMarginForSection(int section)
        {
            if (Body.Sections[section].SectionProperties != null && Body.Sections[section].SectionProperties.PageMargin != null)
            {
                return Body.Sections[section].SectionProperties.PageMargin;
            }
            else
            {
                return Body.Sections[Body.Sections.Count - 1].SectionProperties.PageMargin;
            }
        }
    }
}
