/*
 * Keeps import settings in one XML document. Scalar options are attributes on the root element and
 * are read and written straight through to it. Style maps, file lists, stylesheet locations and
 * new-topic style names live in fields instead. Load parses or adopts a document and calls Cache
 * to fill those fields from the root's child elements and attributes. Save calls Uncache, which
 * rebuilds those children from the fields before writing. Field edits therefore reach the XML only
 * through Uncache, and edits to those parts of the XML reach the fields only through Cache, with
 * relative paths resolved against the source file's folder.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using TELTATRO;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;

namespace TELTATRO.CatapultMsWordImportKit
{
  public class CatapultImportWordFile : Controller
  {    
    #region Members
    
    /// <summary>
    /// Maps a source paragraph style name to a pair of target style (Key) and type (Value),
    /// matching the From, To and Type attributes of each Map element under ParagraphStyles.
    /// </summary>
    private Dictionary<string, KeyValuePair<string, string>> mParagraphStyleMap = new Dictionary<string, KeyValuePair<string, string>>();
    /// <summary>
    /// Same shape as the paragraph map; the constructor seeds a Hyperlink entry, but Cache replaces
    /// the whole dictionary, so that seed lasts only until a document is loaded.
    /// </summary>
    private Dictionary<string, KeyValuePair<string, string>> mCharacterStyleMap = new Dictionary<string, KeyValuePair<string, string>>();    
    /// <summary>
    /// Filled by Cache from the Files element, with paths resolved against BaseUrl, and written
    /// back relative to BaseUrl by Uncache.
    /// </summary>
    private UrlList mFiles = new UrlList();
    private UrlTimeStampList mGeneratedFiles = new UrlTimeStampList();
    /// <summary>
    /// Holds every attribute-backed option on its root element; Load replaces the whole instance,
    /// so a reference taken earlier through XmlDocument goes stale.
    /// </summary>
    private XmlDocument mXmlDocument;
    private StringList mNewTopicStyles = new StringList();
    /// <summary>
    /// Set by Load and Save; its folder is BaseUrl, the base for every relative path in the
    /// document.
    /// </summary>
    private IUrl mSourceUrl;
    /// <summary>
    /// Null when the Stylesheet attribute is missing or empty; otherwise resolved against BaseUrl
    /// during Cache.
    /// </summary>
    private IUrl mStylesheet;
    private IUrl mTableStyleSheet;
    #endregion
    #region Properties

    // External Interface
    
    // ProjectName
    public string ProjectName { 
      // Written straight onto the root element, so the change is in the document at once, with no
      // Uncache needed; the getter gives null when the attribute is absent.
      set { XmlNodeWrapper.SetAttributeString(XmlRoot, "ProjectName", value); }  
      get { return XmlNodeWrapper.GetAttributeString(XmlRoot, "ProjectName", null); }    
    }
    
    // ProjectFolder
    public string ProjectFolder { 
      set { XmlNodeWrapper.SetAttributeString(XmlRoot, "ProjectFolder", value); }  
      get { return XmlNodeWrapper.GetAttributeString(XmlRoot, "ProjectFolder", null); }    
    }

    // PreserveSourceStyles
    public bool PreserveSourceStyles {
      get { 
        // True is passed as the fallback, so a document without this attribute reads as true.
        return XmlNodeWrapper.GetAttributeBool(XmlRoot, "PreserveSourceStyles", true); 
      }
      set { 
        XmlNodeWrapper.SetAttribute(XmlRoot, "PreserveSourceStyles", value); 
      }      
    }

    // KeepSourceLinks
    public bool KeepSourceLinks {
      get { 
        return XmlNodeWrapper.GetAttributeBool(XmlRoot, "KeepSourceLinks", true); 
      }
      set { 
        XmlNodeWrapper.SetAttribute(XmlRoot, "KeepSourceLinks", value); 
      }      
    }
    
    // ConvertInlineFormatting
    public bool ConvertInlineFormatting {
      get { 
        return XmlNodeWrapper.GetAttributeBool(XmlRoot, "ConvertInlineFormatting", true); 
      }
      set { 
        XmlNodeWrapper.SetAttribute(XmlRoot, "ConvertInlineFormatting", value); 
      }      
    }
    
    // AddContinuedLinks
    public bool AddContinuedLinks {
      get { 
        // The fallback here is false, while SetDefaults writes true, so a loaded file without the
        // attribute and a defaulted one read differently.
        return XmlNodeWrapper.GetAttributeBool(XmlRoot, "AddContinuedLinks", false); 
      }
      set { 
        XmlNodeWrapper.SetAttribute(XmlRoot, "AddContinuedLinks", value); 
      }      
    }
    
    // AddContinuedFromLinks
    public bool AddContinuedFromLinks {
      get { 
        return XmlNodeWrapper.GetAttributeBool(XmlRoot, "AddContinuedFromLinks", false); 
      }
      set { 
        XmlNodeWrapper.SetAttribute(XmlRoot, "AddContinuedFromLinks", value); 
      }      
    }
    
    // ContinuedLinkFormat
    public string ContinuedLinkFormat { 
      set { XmlNodeWrapper.SetAttributeString(XmlRoot, "ContinuedLinkFormat", value); }  
      get { return XmlNodeWrapper.GetAttributeString(XmlRoot, "ContinuedLinkFormat", null); }
    }
    
    // ContinuedFromLinkFormat
    public string ContinuedFromLinkFormat { 
      set { XmlNodeWrapper.SetAttributeString(XmlRoot, "ContinuedFromLinkFormat", value); }  
      get { return XmlNodeWrapper.GetAttributeString(XmlRoot, "ContinuedFromLinkFormat", null); }
    }

    // UseMaxCharLimit
    public bool UseMaxCharLimit {
      get { 
        return XmlNodeWrapper.GetAttributeBool(XmlRoot, "UseMaxCharLimit", true); 
      }
      set { 
        XmlNodeWrapper.SetAttribute(XmlRoot, "UseMaxCharLimit", value); 
      }      
    }
    
    // UseMinCharLimit
    public bool UseMinCharLimit {
      get { 
        return XmlNodeWrapper.GetAttributeBool(XmlRoot, "UseMinCharLimit", true); 
      }
      set { 
        XmlNodeWrapper.SetAttribute(XmlRoot, "UseMinCharLimit", value); 
      }      
    }
    
    // MaxCharLimit
    public int MaxCharLimit {
      get { 
        // Fallback 5000 when the attribute is absent, whereas SetDefaults writes 10000.
        return XmlNodeWrapper.GetAttributeInt(XmlRoot, "MaxCharLimit", 5000); 
      }
      set { 
        XmlNodeWrapper.SetAttribute(XmlRoot, "MaxCharLimit", value); 
      }      
    }
    
    // MinCharLimit
    public int MinCharLimit {
      get { 
        return XmlNodeWrapper.GetAttributeInt(XmlRoot, "MinCharLimit", 1000); 
      }
      set { 
        XmlNodeWrapper.SetAttribute(XmlRoot, "MinCharLimit", value); 
      }      
    }

    // UseLegacyMappingBehavior
    public bool UseLegacyMappingBehavior {
      get { 
        return XmlNodeWrapper.GetAttributeBool(XmlRoot, "UseLegacyMappingBehavior", false); 
      }
      set { 
        XmlNodeWrapper.SetAttribute(XmlRoot, "UseLegacyMappingBehavior", value); 
      }      
    }

    // PreserveMappedStyles
    public bool PreserveMappedStyles {
      get { 
        return XmlNodeWrapper.GetAttributeBool(XmlRoot, "PreserveMappedStyles", true); 
      }
      set { 
        XmlNodeWrapper.SetAttribute(XmlRoot, "PreserveMappedStyles", value); 
      }      
    }

    // PreserveStyles
    public bool PreserveStyles {
      // Chooses which stored flag applies: with UseLegacyMappingBehavior true it returns
      // PreserveSourceStyles, otherwise PreserveMappedStyles; on an empty root, legacy reads
      // false, so the result is PreserveMappedStyles' fallback, true.
      get { return UseLegacyMappingBehavior ? PreserveSourceStyles : PreserveMappedStyles; }
    }

    // CreateNewStylesheet
    public bool CreateNewStylesheet {
      get { 
        return XmlNodeWrapper.GetAttributeBool(XmlRoot, "CreateNewStylesheet", false); 
      }
      set { 
        XmlNodeWrapper.SetAttribute(XmlRoot, "CreateNewStylesheet", value); 
      }      
    }

    // InlineFormatting
    public InlineFormattingOption InlineFormatting {
      get { 
        InlineFormattingOption value;
        // Enum.TryParse returns false for null or unrecognised text, so a missing or unknown
        // attribute yields AddCssStyles.
        return Enum.TryParse(XmlNodeWrapper.GetAttributeString(XmlRoot, "InlineFormatting", null), out value) ? value : InlineFormattingOption.AddCssStyles; 
      }
      set { 
        XmlNodeWrapper.SetAttribute(XmlRoot, "InlineFormatting", value); 
      }      
    }

    // UseFirstHeadingAsTopicTitle
    public bool UseFirstHeadingAsTopicTitle {
      get { 
        return XmlNodeWrapper.GetAttributeBool(XmlRoot, "UseFirstHeadingAsTopicTitle", false); 
      }
      set { 
        XmlNodeWrapper.SetAttribute(XmlRoot, "UseFirstHeadingAsTopicTitle", value); 
      }      
    }

    // AutoFitTables
    public bool AutoFitTables {
      get { 
        return XmlNodeWrapper.GetAttributeBool(XmlRoot, "AutoFitTables", false); 
      }
      set { 
        XmlNodeWrapper.SetAttribute(XmlRoot, "AutoFitTables", value); 
      }      
    }

    // UseHeaderRows
    public bool UseHeaderRows {
      get { 
        return XmlNodeWrapper.GetAttributeBool(XmlRoot, "UseHeaderRows", true); 
      }
      set { 
        XmlNodeWrapper.SetAttribute(XmlRoot, "UseHeaderRows", value); 
      }      
    }

    // TableStyles
    public TableStyleOption TableStyles {
      get { 
        TableStyleOption value;
        // As with InlineFormatting, any text that does not parse falls back to UseProjectStyle.
        return Enum.TryParse(XmlNodeWrapper.GetAttributeString(XmlRoot, "TableStyles", null), out value) ? value : TableStyleOption.UseProjectStyle; 
      }
      set { 
        XmlNodeWrapper.SetAttribute(XmlRoot, "TableStyles", value); 
      }      
    }

    // TableStyleSheet
    public IUrl TableStyleSheet {
      // Kept in a field rather than an attribute, so it reaches the XML only when Uncache writes
      // the TableStyleSheet attribute.
      get { return mTableStyleSheet; }
      set { mTableStyleSheet = value; }
    }

    // UseListBullets
    public bool UseListBullets {
      get { 
        return XmlNodeWrapper.GetAttributeBool(XmlRoot, "UseListBullets", true); 
      }
      set { 
        XmlNodeWrapper.SetAttribute(XmlRoot, "UseListBullets", value); 
      }      
    }

    // ConvertEquations
    public bool ConvertEquations {
      get { 
        return XmlNodeWrapper.GetAttributeBool(XmlRoot, "ConvertEquations", true); 
      }
      set { 
        XmlNodeWrapper.SetAttribute(XmlRoot, "ConvertEquations", value); 
      }      
    }

    // GeneratePageLayouts
    public bool GeneratePageLayouts {
      get { 
        return XmlNodeWrapper.GetAttributeBool(XmlRoot, "GeneratePageLayouts", false); 
      }
      set { 
        XmlNodeWrapper.SetAttribute(XmlRoot, "GeneratePageLayouts", value); 
      }      
    }

    // PageBreaks
    public PageBreakOption PageBreaks {
      get { 
        PageBreakOption value;
        // Missing or unparsable text falls back to UsePageBreaks.
        return Enum.TryParse(XmlNodeWrapper.GetAttributeString(XmlRoot, "PageBreaks", null), out value) ? value : PageBreakOption.UsePageBreaks; 
      }
      set { 
        XmlNodeWrapper.SetAttribute(XmlRoot, "PageBreaks", value); 
      }      
    }

    // ImportFolder
    public string ImportFolder { 
      set { XmlNodeWrapper.SetAttributeString(XmlRoot, "ImportFolder", value); }  
      get { return XmlNodeWrapper.GetAttributeString(XmlRoot, "ImportFolder", null); }
    }

    // FilenameLength
    public int FilenameLength {
      get { 
        // Fallback 50 when the attribute is absent.
        return XmlNodeWrapper.GetAttributeInt(XmlRoot, "FilenameLength", 50); 
      }
      set { 
        XmlNodeWrapper.SetAttribute(XmlRoot, "FilenameLength", value); 
      }      
    }
    

    // External Interface

    // SourceUrl
    public IUrl SourceUrl
    {
      get { return mSourceUrl; }
      set { mSourceUrl = value; }
    }
    
    // Files
    public UrlList Files {
      get { return mFiles; }
      // Replacing the list here changes only the field; Cache swaps in a new list on every load.
      set { mFiles = value; }
    }

    // GeneratedFiles
    public UrlTimeStampList GeneratedFiles
    {
      get { return mGeneratedFiles; }
      set { mGeneratedFiles = value; }
    }
    
    // NewTopicStyles
    public StringList NewTopicStyles
    {
      get { return mNewTopicStyles; }
      set { mNewTopicStyles = value; }
    }
    
    // Stylesheet
    public IUrl Stylesheet
    {
      get { return mStylesheet; }
      set { mStylesheet = value; }
    }
    #endregion
    #region Properties / Interface


    // BaseUrl
    public IUrl BaseUrl 
    { 
      get {
        // Without a source location there is no folder to resolve relative paths against.
        if (mSourceUrl == null) return null;
        return mSourceUrl.ToFolder();
      }
    }

    // Xmldocument
    public XmlNode XmlRoot { get { return mXmlDocument.DocumentElement; } }
    public XmlDocument XmlDocument { get { return mXmlDocument; } }

    // ParagraphStylesRoot
    public XmlNode ParagraphStylesRoot { 
      get {
        // May be null when the element is missing; Cache then leaves the paragraph map empty.
        return XmlRoot.LookupChild("ParagraphStyles");
      }
    }

    // CharacterStylesRoot
    public XmlNode CharacterStylesRoot { 
      get {
        return XmlRoot.LookupChild("CharacterStyles");
      }
    }


    // ParagraphStylesMap
    public IDictionary<string, KeyValuePair<string, string>> ParagraphStylesMap { get { return mParagraphStyleMap; } }

    // CharacterStyleMap
    public IDictionary<string, KeyValuePair<string, string>> CharacterStylesMap {
      get { return mCharacterStyleMap; }
    }

    #endregion
    #region Construction / Destruction
    // ctor
    public CatapultImportWordFile()
    {
      mXmlDocument = new XmlDocument();
      // A new instance starts with an empty root, so every option getter returns its fallback
      // until it is set or a file is loaded.
      mXmlDocument.InnerXml = "<MsWordImport/>";
      mCharacterStyleMap["Hyperlink"] = new KeyValuePair<string, string>("a.(MS Word Style)", null);
    }

    #endregion
    #region Methods // External methods

    /// <summary>
    ///<para>Attempt to load the specified XML file into memory.  The file is load if possible, any problems
    ///preventing the load will be returned as false, otherwise true.</para>
    ///</summary>
    public bool TryLoad(IUrl url)
    {
      try {         
        // Any exception from Load is discarded here, so the caller learns only the boolean.
        Load(url);
        return true;           
      } catch (Exception) {
      }
      return false;      
    }

    /// <summary>
    ///<para>Load the XML file into memory.</para>     
    ///</summary> 	
    public void Load(IUrl url)
    {
      mSourceUrl = url;
      mXmlDocument = new XmlDocument(); // reinitialize the document    
      // With no resolver, external resources that the file refers to, such as a DTD, are not
      // fetched while parsing.
      mXmlDocument.XmlResolver = null;
      mXmlDocument.Load(url.ToString()); // load the specified file or url      
      // Must follow the parse so that the field-backed lists and maps match the new document.
      Cache();
    }
    
    /// <summary>
    ///<para>Load the XML file into memory.</para>     
    ///</summary> 	
    public void Load(XmlDocument doc)
    {
      mXmlDocument = doc;
      // The document's own base URI becomes the source location, and that location is what Cache
      // uses to resolve relative paths.
      mSourceUrl = new Url(doc.BaseURI);
      Cache();
    }

    /// <summary>
    ///<para>Load the passed XML string into memory.</para>     
    ///</summary>     
    public void Load(string xml) {
      var d = new XmlDocument();
      d.XmlResolver = null;
      // Assigning InnerXml parses the string and throws XmlException on malformed text, before any
      // state of this object changes.
      d.InnerXml = xml;
      Load(d);
    }

    /// <summary>
    ///<para>Saves the MsWordImportfile to the passed url, which becomes the sourceUrl</para>     
    ///</summary> 
    public void Save(IUrl url) {
      // Set before Uncache because BaseUrl derives from it, so relative paths are computed against
      // the folder being saved to.
      mSourceUrl = url;
      // Pushes field-backed data into the document; without it, field edits since the last load
      // would not be written.
      Uncache();
      mXmlDocument.Save(mSourceUrl);
    }

    // Cache / translate the XML document to the objects
    protected void Cache()
    {
      // Paragraph styles.
      XmlNode n = ParagraphStylesRoot;
      // A fresh dictionary each time, so earlier entries, including the constructor's Hyperlink
      // seed, are dropped.
      mParagraphStyleMap = new Dictionary<string, KeyValuePair<string, string>>();
      if (n != null) {
        foreach (XmlNode mapNode in n.ChildNodes) {
          // Only Map children count; any other child node is skipped.
          if (mapNode.Name == "Map") {
            string fromStyle = mapNode.GetAttributeString("From", null);
            string toStyle = mapNode.GetAttributeString("To", null);
            // A repeated From name overwrites the earlier entry, so the last Map wins; a Map
            // without From gives a null key, which Dictionary rejects with an exception.
            mParagraphStyleMap[fromStyle] = new KeyValuePair<string, string>(toStyle, mapNode.GetAttributeString("Type", null));
          }
        }
      }
      
      n = CharacterStylesRoot;      
      // Rebuilt from scratch for the same reason as the paragraph map.
      mCharacterStyleMap = new Dictionary<string, KeyValuePair<string, string>> ();
      if (n != null) {
        foreach (XmlNode mapNode in n.ChildNodes) {
          if (mapNode.Name == "Map") {
            string fromStyle = mapNode.GetAttributeString("From", null);
            string toStyle = mapNode.GetAttributeString("To", null);
            mCharacterStyleMap[fromStyle] = new KeyValuePair<string, string>(toStyle, mapNode.GetAttributeString("Type", null));
          }
        }
      }
   
      // UrlLists.
      mFiles = XmlRoot.GetSafeUrlList("Files", BaseUrl);
      mGeneratedFiles = XmlRoot.GetUrlTimeStampList("GeneratedFiles", BaseUrl);

      // Stylesheet
      string ss = XmlRoot.GetAttributeString("Stylesheet", null);
      // An empty or missing attribute gives null rather than a Url built from nothing; otherwise
      // the stored relative path is combined with BaseUrl.
      mStylesheet = string.IsNullOrEmpty(ss) ? null : new Url(BaseUrl, ss);
      string ts = XmlRoot.GetAttributeString("TableStyleSheet", null);
      mTableStyleSheet = string.IsNullOrEmpty(ts) ? null : new Url(BaseUrl, ts);

      // Cache new topic styles
      var newtopicsnode = XmlRoot.LookupChild("NewTopicStyles");
      // Reset first so that, when no NewTopicStyles element exists, the list is empty rather than
      // left over from a previous load.
      mNewTopicStyles = new StringList();
      if (newtopicsnode != null) {
        // Reads the Name attribute of each StyleName child.
        mNewTopicStyles = newtopicsnode.GetStringList("StyleName", "Name");
      }
    }

    /// <summary>
    /// Writes only these eleven attributes, leaving every other option at its stored or fallback
    /// value; note that AddContinuedLinks, AddContinuedFromLinks and MaxCharLimit get values that
    /// differ from their getter fallbacks.
    /// </summary>
    public void SetDefaults() {
      PreserveSourceStyles = true;
      KeepSourceLinks = true;
      ConvertInlineFormatting = true;
      AddContinuedLinks = true;
      AddContinuedFromLinks = true;
      // {title} is stored as literal text; nothing here substitutes it.
      ContinuedLinkFormat = "(continued in {title})";
      ContinuedFromLinkFormat = "(continued from {title})";
      UseMaxCharLimit = true;
      UseMinCharLimit = true;
      MaxCharLimit = 10000;
      MinCharLimit = 1000;
    }

    // UnCache / translate the XML document from the objects
    public void Uncache()
    {
      // Clearing InnerXml removes all child elements but keeps the root's attributes, so
      // attribute-backed options survive while every child element is rebuilt below from fields.
      mXmlDocument.DocumentElement.InnerXml = "";

      // Paragraph styles.
      XmlNode n = mXmlDocument.DocumentElement.AquireChild("ParagraphStyles");
      // Map elements are written in dictionary enumeration order, one per key.
      foreach (string key in mParagraphStyleMap.Keys) {
        KeyValuePair<string, string> value = mParagraphStyleMap[key];
        XmlNode n1 = n.AddChild("Map");
        n1.SetAttribute("From", key);
        n1.SetAttribute("To", value.Key);
        n1.SetAttribute("Type", value.Value);
      }

      // Character styles
      n = mXmlDocument.DocumentElement.AquireChild("CharacterStyles");
      foreach (string key in mCharacterStyleMap.Keys) {
        KeyValuePair<string, string> value = mCharacterStyleMap[key];
        XmlNode n1 = n.AddChild("Map");
        n1.SetAttribute("From", key);
        n1.SetAttribute("To", value.Key);
        n1.SetAttribute("Type", value.Value);
      }
      
      // Url lists
      XmlRoot.SetSafeUrlList(mFiles, "Files", BaseUrl);
      XmlRoot.SetUrlTimeStampList(mGeneratedFiles, "GeneratedFiles", BaseUrl);      

      // Stylesheet
      if (mStylesheet != null && !mStylesheet.IsEmpty) {
        // Written relative to BaseUrl, mirroring how Cache resolves it back.
        XmlRoot.SetAttribute("Stylesheet", mStylesheet.ToRelative(BaseUrl));
      } else {
        // A null or empty stylesheet is passed as null in place of a path.
        XmlRoot.SetAttribute("Stylesheet", null);
      }
      // Same rule as Stylesheet, written as one expression: null when unset or empty, otherwise
      // relative to BaseUrl.
      XmlRoot.SetAttribute("TableStyleSheet", mTableStyleSheet == null || mTableStyleSheet.IsEmpty ? null : mTableStyleSheet.ToRelative(BaseUrl));

      // New topic styles
      var newtopicnode = XmlRoot.AquireChild("NewTopicStyles");
      // Writes one StyleName element per entry, with the text in its Name attribute, matching what
      // Cache reads.
      newtopicnode.SetStringList(mNewTopicStyles, "StyleName", "Name");
    }    
    #endregion    
  }
}
