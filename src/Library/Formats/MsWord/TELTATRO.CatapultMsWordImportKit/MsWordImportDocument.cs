using System;
using System.Collections.Generic;
using System.Xml;
using TELTATRO;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;

namespace TELTATRO.CatapultMsWordImportKit
{
  public class MsWordImportDocument : Controller
  {    
    #region Members
    
    private Dictionary<string, string> mParagraphStyleMap = new Dictionary<string, string>();
    private Dictionary<string, string> mCharacterStyleMap = new Dictionary<string, string>();    
    private UrlList mFiles = new UrlList();
    private UrlTimeStampList mGeneratedFiles = new UrlTimeStampList();
    private XmlDocument mXmlDocument;
    private StringList mNewTopicStyles = new StringList();
    private IUrl mSourceUrl;
    private IUrl mStylesheet;
    #endregion
    #region Properties

    // External Interface
    
    // ProjectName
    public string ProjectName { 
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
    public IDictionary<string, string> ParagraphStylesMap { get { return mParagraphStyleMap; } }

    // CharacterStyleMap
    public IDictionary<string, string> CharacterStyleMap {
      get { return mCharacterStyleMap; }
    }

    #endregion
    #region Construction / Destruction
    // ctor
    public MsWordImportDocument()
    {
      mXmlDocument = new XmlDocument();
      mXmlDocument.InnerXml = "<MsWordImport/>";
      mCharacterStyleMap["Hyperlink"] = "a.(MS Word Style)";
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
      mXmlDocument.XmlResolver = null;
      mXmlDocument.Load(url.ToString()); // load the specified file or url      
      Cache();
    }
    
    /// <summary>
    ///<para>Load the XML file into memory.</para>     
    ///</summary> 	
    public void Load(XmlDocument doc)
    {
      mXmlDocument = doc;
      mSourceUrl = new Url(doc.BaseURI);
      Cache();
    }

    /// <summary>
    ///<para>Load the passed XML string into memory.</para>     
    ///</summary>     
    public void Load(string xml) {
      var d = new XmlDocument();
      d.XmlResolver = null;
      d.InnerXml = xml;
      Load(d);
    }

    /// <summary>
    ///<para>Saves the MsWordImportfile to the passed url, which becomes the sourceUrl</para>     
    ///</summary> 
    public void Save(IUrl url) {
      mSourceUrl = url;
      Uncache();
      mXmlDocument.Save(mSourceUrl);
    }

    // Cache / translate the XML document to the objects
    protected void Cache()
    {
      // Paragraph styles.
      XmlNode n = ParagraphStylesRoot;
      mParagraphStyleMap = new Dictionary<string, string>();
      if (n != null) {
        foreach (XmlNode photoNode in n.ChildNodes) {
          if (photoNode.Name == "Map") {
            string fromw = photoNode.GetAttributeString("From", null);
            string tow = photoNode.GetAttributeString("To", null);
            mParagraphStyleMap[fromw] = tow;
          }
        }
      }
      
      n = CharacterStylesRoot;      
      mCharacterStyleMap = new Dictionary<string, string> ();
      if (n != null) {
        foreach (XmlNode photoNode in n.ChildNodes) {
          if (photoNode.Name == "Map") {
            string fromw = photoNode.GetAttributeString("From", null);
            string tow = photoNode.GetAttributeString("To", null);
            mCharacterStyleMap[fromw] = tow;
          }
        }
      }
   
      // UrlLists.
      mFiles = XmlRoot.GetSafeUrlList("Files", BaseUrl);
      mGeneratedFiles = XmlRoot.GetUrlTimeStampList("GeneratedFiles", BaseUrl);

      // Stylesheet
      string ss = XmlRoot.GetAttributeString("Stylesheet", null);
      if (!string.IsNullOrEmpty(ss)) {
        mStylesheet = new Url(BaseUrl, ss);
      }

      // Cache new topic styles
      var newtopicsnode = XmlRoot.LookupChild("NewTopicStyles");
      if (newtopicsnode != null) {
        mNewTopicStyles = newtopicsnode.GetStringList("StyleName", "Name");
      }
    }

    public void SetDefaults() {
      PreserveSourceStyles = true;
      KeepSourceLinks = true;
      ConvertInlineFormatting = true;
      AddContinuedLinks = true;
      AddContinuedFromLinks = true;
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
      mXmlDocument.DocumentElement.InnerXml = "";

      // Paragraph styles.
      XmlNode n = mXmlDocument.DocumentElement.AquireChild("ParagraphStyles");
      foreach (string key in mParagraphStyleMap.Keys) {
        string value = mParagraphStyleMap[key];
        XmlNode n1 = n.AddChild("Map");
        n1.SetAttribute("From", key);
        n1.SetAttribute("To", value);
      }

      // Character styles
      n = mXmlDocument.DocumentElement.AquireChild("CharacterStyles");
      foreach (string key in mCharacterStyleMap.Keys) {
        string value = mCharacterStyleMap[key];
        XmlNode n1 = n.AddChild("Map");
        n1.SetAttribute("From", key);
        n1.SetAttribute("To", value);
      }
      
      // Url lists
      XmlRoot.SetSafeUrlList(mFiles, "Files", BaseUrl);
      XmlRoot.SetUrlTimeStampList(mGeneratedFiles, "GeneratedFiles", BaseUrl);      

      // Stylesheet
      if (mStylesheet != null && !mStylesheet.IsEmpty) {
        XmlRoot.SetAttribute("Stylesheet", mStylesheet.ToRelative(BaseUrl));
      } else {
        XmlRoot.SetAttribute("Stylesheet", null);
      }

      // New topic styles
      var newtopicnode = XmlRoot.AquireChild("NewTopicStyles");
      newtopicnode.SetStringList(mNewTopicStyles, "StyleName", "Name");
    }    
    #endregion    
  }
}
