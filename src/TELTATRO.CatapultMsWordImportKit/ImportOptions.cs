namespace TELTATRO.CatapultMsWordImportKit
{
  // What the import does with the inline formatting of the topics
  public enum InlineFormattingOption
  {
    /// <summary>
    /// The declaration order sets each member's int value, so reordering changes the meaning of any
    /// option stored as a number.
    /// </summary>
    AddCssStyles,
    Remove
  }

  // Which table styles the imported tables get
  public enum TableStyleOption
  {
    UseProjectStyle,
    ImportStyles,
    UseCustomStyle,
    RemoveInlineStyles
  }

  // What the import does with Word's page breaks
  public enum PageBreakOption
  {
    UseAsPageBreaks,
    UsePageBreaks,
    Ignore
  }

  // How a Word style maps to its html tag and class
  public enum StyleMappingType
  {
    Normal,
    Heading,
    CSS,
    ReplacePrimaryOnly
  }
}
