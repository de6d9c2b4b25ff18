using System;

namespace TELTATRO.CatapultMsWordImportKit.Converter.Data
{
    /// <summary>
    /// Every name here carries a fixed prefix and is matched against XmlNode.Name with ordinal,
    /// case-sensitive string equality. A document that binds the same namespaces to other prefixes
    /// will not match. These are static fields without readonly, so reassigning one changes every
    /// comparison that uses it.
    /// </summary>
    public static class MsWordTags
    {
        /// <summary>
        /// Static initializers run in textual order, so the prefixes must stay above the tags built
        /// from them. Otherwise a tag would be built from null and become, for example, ":body".
        /// </summary>
        public static string WORDXML_NAMESPACE = "w";
        public static string AUXHINT_NAMESPACE = "wx";
        public static string OFFICE_NAMESPACE = "o";

        #region TAGS
        public static string BODY = WORDXML_NAMESPACE + ":body"; // w:body -> the body of the document, places restrictions on what child elements are allowed
        public static string HEADER = WORDXML_NAMESPACE + ":hdr"; // w:hdr -> header in the document
        public static string FOOTER = WORDXML_NAMESPACE + ":ftr"; // w:ftr -> footer in the document
        public static string WORD_DOCUMENT = WORDXML_NAMESPACE + ":wordDocument"; // w:wordDocument -> the root element of a WordML document
        public static string PARAGRAPH = WORDXML_NAMESPACE + ":p"; // w:p -> specifies a paragraph of content in the document
        public static string PARAGRAPH_PROPERTY = WORDXML_NAMESPACE + ":pPr"; // w:pPr -> this element specifies a set of paragraph properties which shall be applied to the containing paragraph after all style formatting has been applied
        public static string PARAGRAPH_STYLE = WORDXML_NAMESPACE + ":pStyle"; // w:pStyle -> specifies the paragraph style which shall be applied to the parent paragraph.
        public static string TEXT = WORDXML_NAMESPACE + ":t"; // w:t -> specifies a run of text that shall be displayed in a document.
        public static string TEXT_RUN = WORDXML_NAMESPACE + ":r"; // w:r -> specifies a run of content in the WordProcessingML document.
        public static string PAGE_SIZE = WORDXML_NAMESPACE + ":pgSz"; // w:pgSz -> specifies the page size of the current section.
        public static string PAGE_MARGIN = WORDXML_NAMESPACE + ":pgMar"; // w:pgMar -> specifies the margin for all sides of the page.
        public static string SECTION_PROPERTIES = WORDXML_NAMESPACE + ":sectPr"; // w:sectPr -> specifies the set of properties that shall apply to a given section.
        public static string INDENT = WORDXML_NAMESPACE + ":ind"; // w:ind -> specifies an increment in one or more of the indents for the parent paragraph.
        public static string BOLD = WORDXML_NAMESPACE + ":b"; // w:b -> when present within the run properties of a given run, specifies that the run shall be formatted in a bold typeface.
        public static string UNDERLINE = WORDXML_NAMESPACE + ":u"; // w:u -> underling run properties
        public static string ITALIC = WORDXML_NAMESPACE + ":i"; // w:i -> italics run properties
        public static string TEXT_RUN_PROPERTIES = WORDXML_NAMESPACE + ":rPr"; // w:rPr -> specifies a set of run properties to be applied to all text runs within the parent w:p element.
        public static string DOCUMENT_PROPERTIES = WORDXML_NAMESPACE + ":docPr"; // w:docPr -> specifies to which objects the containing WordprocessingML markup shall be applied.
        public static string SPACING = WORDXML_NAMESPACE + ":spacing"; // w:spacing -> specifies the spacing which shall be applied before and after lines in the parent paragraph.
        public static string STYLE = WORDXML_NAMESPACE + ":style"; // w:style -> defines paragraph, linked (paragraph and character), character, table, or numbering styles
        public static string STYLES = WORDXML_NAMESPACE + ":styles"; // w:styles -> contains the style information in which the docx has been formatted.
        public static string SIZE = WORDXML_NAMESPACE + ":sz"; // w:sz -> run property, Font Size
        public static string BASED_ON = WORDXML_NAMESPACE + ":basedOn"; // w:basedOn -> specifies the parent style to this one from which any values not specified in this style's definition are assumed to inherit.
        public static string TITLE_PG = WORDXML_NAMESPACE + ":titlePg"; // w:titlePg -> specifies whether differt headers and footers are used wtihin this section.
        public static string EVEN_ODD_HEADERS = WORDXML_NAMESPACE + ":evenAndOddHeaders"; // w:evenAndOddHeaders -> specifies whether even and odd pages use different headers and footers.
        public static string LINE_BREAK = WORDXML_NAMESPACE + ":br"; // w:br -> specifies a break in the text flow of a document
        /// <summary>
        /// This tag uses the "wx" prefix rather than "w", giving "wx:sect". Body and the importer
        /// match section children against it.
        /// </summary>
        public static string SECTION = AUXHINT_NAMESPACE + ":sect"; // wx:sect -> section break
        #endregion
    }
}
