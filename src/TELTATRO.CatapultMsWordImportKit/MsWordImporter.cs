// MsWordImporter.cs
namespace TELTATRO.CatapultMsWordImportKit {
	using TELTATRO.AppKit;
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.IO;
	using System.Threading.Tasks;
	using System.Xml;
	using System.Xml.XPath;
	using TELTATRO;
	using TELTATRO.CatapultProjectKit;
	using TELTATRO.CoreKit;
	using TELTATRO.CssKit;
	using TELTATRO.HtmlKit;
	using TELTATRO.MsWordKit;
	using TELTATRO.XmlFormatKit;
	using TELTATRO.XmlKit;
	using TELTATRO.XmlTableStyleKit;

	public partial class MsWordImporter : ImporterBase {

		#region Properties

		public CssStylesheet  NewCss { get; set; }

		/// <summary>
		/// Gives the stylesheet that new rules go to: the new stylesheet when one has been set,
		/// otherwise the primary one.
		/// </summary>
		public CssStylesheet  CurrentCss {
			get { return NewCss ?? PrimaryCss; }
		}

		private SplitType  mSplitType = SplitType.None;
		private List<string>  mImagesProcessed = new List<string>();
		private Stack<XmlNode> mTocStack = new Stack<XmlNode>();
		private Stack<TableInfo>  mTableInfoStack = new Stack<TableInfo>();

		public bool  ConvertInlineToCssStyles {
			get { return mConvertInlineToCssStyles; }
			set { mConvertInlineToCssStyles = value; }
		}

		public bool  RemoveInlineFormatting {
			get; set; }

		/// <summary>
		/// True when the import document asks for either kind of continuation link. The value is
		/// read from ImportDocument on every call.
		/// </summary>
		public bool  MakeContinuationLinks {
			get {
				return ImportDocument.AddContinuedLinks || ImportDocument.AddContinuedFromLinks; }
		}

		public CatapultImportWordFile  ImportDocument {
			get { return mImportDocument; }
			set { mImportDocument = value; }
		}

		/// <summary>
		/// Under legacy mapping the Word styles flag decides; otherwise the mapped styles flag
		/// decides.
		/// </summary>
		public bool  PreserveStyles {
			get {
				return (UseLegacyMappingBehavior && PreserveWordStyles) || (!UseLegacyMappingBehavior && PreserveMappedStyles);
			}
		}

		public bool  UseLegacyMappingBehavior { get; set; }

		public bool  PreserveWordStyles {
			get { return mPreserveWordStyles; }
			set { mPreserveWordStyles = value; }
		}

		public bool  PreserveMappedStyles { get; set; }

		public bool  CreateNewStylesheet { get; set; }

		/// <summary>
		/// Table styles are kept under legacy mapping when Word styles are preserved. Otherwise
		/// they are kept unless inline table styles are to be removed.
		/// </summary>
		public bool  PreserveTableStyles {
			get {
				return (UseLegacyMappingBehavior && PreserveWordStyles) ||
					   (!UseLegacyMappingBehavior && !RemoveInlineTableStyles); }
		}

		public bool  UseProjectStyleSheet { get; set; }
		public bool  ImportTableStyleSheets { get; set; }
		public IUrl  TableStyleSheet { get; set; }
		public XmlTableStyle  PrimaryTableStyleSheet { get; set; }
		public bool  RemoveInlineTableStyles { get; set; }

		public bool  ConvertPageBreaks { get; set; } = true;
		public bool  ConvertEquations  { get; set; } = true;

		public bool  AutoFitTables {
			get { return mAutoFitTables; }
			set { mAutoFitTables = value; }
		}

		public bool  UseListBullets { get; set; }

		public bool  GeneratePageLayouts {
			get { return mGeneratePageLayouts; }
			set { mGeneratePageLayouts = value; }
		}

		public bool  UseFirstHeadingAsTopicTitle {
			get { return mUseFirstHeadingAsTopicTitle; }
			set { mUseFirstHeadingAsTopicTitle = value; }
		}

		public bool  UseHeaderRows {
			get { return mUseHeaderRows; }
			set { mUseHeaderRows = value; }
		}

		public bool  UsePageBreaks { get; set; }

		public bool  IgnorePageBreaks { get; set; }

		public bool NewProjectImport {
			get { return mNewProjectImport; }
			set { mNewProjectImport = value; }
		}

		/// <summary>
		/// The source list is the same list object as mWordMLDocuments, which ImportAsync walks and
		/// CleanUp deletes from disk.
		/// </summary>
		public override IUrlList  SourceUrls {
			get { return mWordMLDocuments; }
			set { mWordMLDocuments = value; }
		}

		private Dictionary<string, string>  mRenamedStyles = new Dictionary<string, string>();

		#endregion

		/// <summary>
		/// Turns a Word left margin into an HTML one. It subtracts the margin-left of every block
		/// on mBlockStack other than ol and ul, taken from the block's style attribute or else from
		/// the matching CurrentCss rule. Only the numbers are subtracted, and leftMargin's unit is
		/// kept. Example: 36pt inside one block with margin-left 5pt gives 31 in leftMargin's unit.
		/// A negative result is raised to 0.
		/// </summary>
		protected string  ConvertWordMarginToHtml(string  leftMargin) {
			var  adjLeft = new Value(leftMargin);

			foreach (var  listNode in mBlockStack) {
				if (listNode.Name == "ol" || listNode.Name == "ul")
					continue;

				var  ruleItem = new CssRulesetItem();
				ruleItem.Parse(listNode.GetAttributeString("style", null));
				var  left = ruleItem.LookupString("margin-left", false);
				if (left == null) {
					var  classNode = listNode.GetAttributeString("class", null);
					var  rule = CurrentCss.FindRule(listNode.Name, classNode);
					if (rule != null) {
						left = rule.LookupString("margin-left", false);
					}
				}

				if (left != null) {
					var  l = new Value(left);
					adjLeft.NumberValue -= l.NumberValue;
				}
			}

			if (adjLeft.NumberValue < 0) {
				adjLeft.NumberValue = 0;
			}

			return  adjLeft.ToString();
		}


		/// <summary>
		/// Reads a Roman numeral left to right, ignoring case. When a digit is larger than the one
		/// before it, the earlier digit has already been added once, so twice its value is taken
		/// off. Example: XIV gives 10, then 11, then 11 - 2 + 5 = 14. A letter that is not a Roman
		/// digit counts 0 and also resets the comparison for the next letter.
		/// </summary>
		protected int  ConvertRomanToDecimal(string  roman) {
			var  retVal = 0;
			int  ch;
			int  nch;
			var  previous = 0;

			roman = roman.ToUpper();
			for (var  i = 0;  i < roman.Length;  i++) {
				ch = roman[i];
				nch = ToDecimalFromRoman(ch);

				if (previous > 0  &&  nch > previous) {
					retVal -= (2 * previous);
				}

				retVal += nch;
				previous = ToDecimalFromRoman(ch);
			}

			return  retVal;
		}


		/// <summary>
		/// Maps one upper-case Roman digit to its value. Any other character, lower case included,
		/// gives 0, so the caller upper-cases the string first.
		/// </summary>
		protected int  ToDecimalFromRoman(int  ch) {
			switch (ch) {
				case 'M':  return 1000;	//  M = 1000
				case 'D':  return 500;	//	D = 500
				case 'C':  return 100;	//	C = 100
				case 'L':  return 50;	//	L = 50
				case 'X':  return 10;	//	X = 10
				case 'V':  return 5;	//	V = 5
				case 'I':  return 1;	//	I = 1
				default:  return 0;
			}
		}


		/// <summary>
		/// Closes every open list. Each popped list also pops the block stack when that list's node
		/// is on top of it. Only one list item entry is popped, even if more are stacked.
		/// </summary>
		private void  RemoveLeftoverListsFromStacks() {
			while (mListStack.Count > 0) {
				var  listInfo = mListStack.Pop();
				if (mBlockStack.Count > 0) {
					if (listInfo.mListNode == mBlockStack.Peek()) {
						mBlockStack.Pop();
					}
				}
			}

			if (mListItemStack.Count > 0) {
				mListItemStack.Pop();
			}
		}

		/// <summary>
		/// These stacks hold the open list levels, the open list items, the HTML elements receiving
		/// output (the top one takes new content) and the Word fields whose text is being gathered.
		/// </summary>
		private Stack<ListInfo>  mListStack = new Stack<ListInfo>();
		private Stack<ListInfo>  mListItemStack = new Stack<ListInfo>();
		private Stack<XmlNode>  mBlockStack = new Stack<XmlNode>();
		private Stack<XmlNode>  mFieldStack = new Stack<XmlNode>();

		private Dictionary<string,bool>  mOverwritePageLayoutCollection = new Dictionary<string, bool>();

		private StringList  mPendingKeywords = new StringList(';', false);
		private Stack<XmlNode>  mPendingBookmarks = new Stack<XmlNode>();

		private List<string>  mUsedTableStyles = new List<string>();
		private Dictionary<string, XmlTableStyle>  mPendingTableStyles
				= new Dictionary<string, XmlTableStyle>();
		private UrlList  mAppliedTableStyles = new UrlList();

		private bool  mConvertInlineToCssStyles = true;
		private bool  mPreserveWordStyles = true;

		private Dictionary<string, string>  mUsedBookmarks
				= new Dictionary<string, string>();
		private UrlList  mDocsToResolve = new UrlList();
		private Dictionary<IUrl, IUrl>  mLinkMap
				= new Dictionary<IUrl, IUrl>();
		/// <summary>
		/// Holds the per-language tallies that ParseNode fills and SetTopicLanguage and
		/// SetProjectLanguage read.
		/// </summary>
		private Dictionary<string, int>  mLanguages = new Dictionary<string, int>();
		private Dictionary<IUrl, IUrl>  mSourceImage2OutputImageMap
				= new Dictionary<IUrl, IUrl>();
		private int mContinueBookmark = 1;
		/// <summary>
		/// Maps original document URLs to their replacements. UpdateMapsWithPatchedFiles applies
		/// this map to mDocsToResolve.
		/// </summary>
		private Dictionary<IUrl, IUrl>  mPrivateFieldFiles = new Dictionary<IUrl, IUrl>();
		private Dictionary<IUrl, MsWordDocument>  mLoadedWordDocs
				= new Dictionary<IUrl, MsWordDocument>();
		/// <summary>
		/// Holds the names already given to topics in this import; AddUsedFilename compares against
		/// them without case.
		/// </summary>
		private StringList  mUsedFilenames = new StringList();
		private UrlTimeStampList  mChangedPageLayoutFiles = new UrlTimeStampList();

		public UrlTimeStampList  ChangedPageLayoutFiles {
			get { return mChangedPageLayoutFiles; }
			set { mChangedPageLayoutFiles = value; }
		}

		/// <summary>
		/// Counts w:p elements at every depth below root, root itself excluded. The count serves as
		/// the range of the second progress bar.
		/// </summary>
		private int  GetParagraphNodeCount(XmlNode  root) {
			var  count = 0;

			if (root.HasChildNodes) {
				foreach (XmlNode  child in root.ChildNodes) {
					if (child.Name == "w:p") {
						count++;
					}

					if (child.HasChildNodes) {
						count += GetParagraphNodeCount(child);
					}
				}
			}

			return  count;
		}

		/// <summary>
		/// Runs the whole import. It copies options from ImportDocument, converts each WordML file
		/// into a topic in turn, then saves the TOC, the header and footer pages, the stylesheets
		/// and the project, and finally patches links. Per-document state is reset at the start and
		/// end of each loop pass, so the steps inside the loop must keep their order. Returns false
		/// when mFailed is set; hard failures throw MsWordImportException instead.
		/// </summary>
		public  override async Task<bool>  ImportAsync() {
			// Without a temporary project nothing can be written, so the import fails at once with
			// error 150018.
			if (mTemporaryProject == null) {
				var  e = new LogEntry();
				e.ErrorID = 150018;
				e.Subsystem = S.Get(14, "Word Import");
				e.Message = S.Get(7, "Project was not initialized for Import");
				mFailed = true;
				throw new MsWordImportException(e);
			}

			UseLegacyMappingBehavior = ImportDocument.UseLegacyMappingBehavior;
			// Outside legacy mapping, Word styles are always preserved.
			PreserveWordStyles = UseLegacyMappingBehavior ? ImportDocument.PreserveSourceStyles : true;
			PreserveMappedStyles = ImportDocument.PreserveMappedStyles;
			CreateNewStylesheet = ImportDocument.CreateNewStylesheet;

			ConvertInlineToCssStyles = ImportDocument.InlineFormatting == InlineFormattingOption.AddCssStyles;
			RemoveInlineFormatting = ImportDocument.InlineFormatting == InlineFormattingOption.Remove;
			// Under legacy mapping with Word styles dropped, conversion of inline formatting to
			// CSS is switched off even if the option asked for it.
			if (UseLegacyMappingBehavior && !PreserveWordStyles)
				ConvertInlineToCssStyles = false;

			UseFirstHeadingAsTopicTitle = ImportDocument.UseFirstHeadingAsTopicTitle;
			AutoFitTables = ImportDocument.AutoFitTables;
			UseHeaderRows = ImportDocument.UseHeaderRows;
			UseProjectStyleSheet = ImportDocument.TableStyles == TableStyleOption.UseProjectStyle;
			ImportTableStyleSheets = ImportDocument.TableStyles == TableStyleOption.ImportStyles;
			// A custom table stylesheet is used only when that option is chosen and the file
			// exists; otherwise the value is null.
			TableStyleSheet = ImportDocument.TableStyles == TableStyleOption.UseCustomStyle  &&
						ImportDocument.TableStyleSheet?.DoesFileExist() == true ?
						ImportDocument.TableStyleSheet : null;
			RemoveInlineTableStyles = ImportDocument.TableStyles == TableStyleOption.RemoveInlineStyles;
			UseListBullets = ImportDocument.UseListBullets;
			ConvertEquations = ImportDocument.ConvertEquations;
			GeneratePageLayouts = ImportDocument.GeneratePageLayouts;
			UsePageBreaks = ImportDocument.PageBreaks == PageBreakOption.UseAsPageBreaks;
			ConvertPageBreaks = ImportDocument.PageBreaks == PageBreakOption.UsePageBreaks;
			IgnorePageBreaks = ImportDocument.PageBreaks == PageBreakOption.Ignore;
			KeepSourceLinks = ImportDocument.KeepSourceLinks;

			// The first source file is recorded only when there is at least one WordML document.
			if (mWordMLDocuments.Count > 0)
				mFirstSourceUrl = ImportDocument.Files[0];
			mRootFile = ImportDocument.SourceUrl;

			// The master page is named after the root file, given the master page extension, and
			// made unique before use.
			var  url = new Url(mTemporaryProject.MasterPageFolder, mRootFile.GetFileNameAndExtension());
			url.Extension = CatapultMasterPageFile.Extension;
			url = GetUniqueFilename(url);
			mMasterPageUrl = url;

			SetPrimaryStylesheet();
			SetPrimaryTableStyleSheet();

			//  If importing a new project or if the master CSS file is new (e.g.
			//  created by this import) we need to save the project later...
			var  projectNeedsSave = false;
			// The project must be saved later when this is a new project, or when the master
			// stylesheet is among the files this import generated.
			if (mNewProjectImport ||
						 	ImportDocument.GeneratedFiles.ToUrlList().IndexOfNormalized(mProject.GetMasterStylesheetUrl()) >= 0)
				projectNeedsSave = true;

			var  projectPath = mProject.ContentFolder.ToFileSystemPath();
			var  importPath = !String.IsNullOrEmpty(ImportDocument.ImportFolder) ?
					ImportDocument.ImportFolder : projectPath;
			// The import folder is made relative by removing the project content path from it.
			// With no import folder set, the project path reduces to an empty relative path.
			importPath = importPath.Replace(projectPath, String.Empty);
			mTargetFolder = mTemporaryProject.ContentFolder.AddFolder(importPath);

			// Allows one progress step per document plus six steps after the loop. Example: three
			// documents give 3 + 6 = 9 steps, matching the six IncProgress(1) calls that follow
			// the loop.
			var  progressCount = mWordMLDocuments.Count;
			progressCount++;	//  SaveTOC();
			progressCount++;	//  Serialize
			progressCount++;	//  SaveHeaderFooterPageLayout
			progressCount++;	//  SaveStyleSheets
			progressCount++;	//  projectNeedsSave
			progressCount++;	//  PatchDocumentLinks
			SetProgress(0, progressCount);

			var  invalidChars = "?*\"<>|%#";
			var  invalidArray = invalidChars.ToCharArray();
			var  pageLayouts = new List<KeyValuePair<Url, XmlDocument>>();

			foreach (var  src in mWordMLDocuments) {
				var  inputPath = src.ToString();
				// A path containing any of these characters stops the whole import with error
				// 150017 before that document is read.
				if (inputPath.IndexOfAny(invalidArray) >= 0) {
					var  e = new LogEntry();
					e.ErrorID = 150017;
					e.Subsystem = S.Get(24, "MsWord Import");
					e.File = inputPath;
					e.Message = String.Format(S.Get(8,
									"Filenames cannot contain any of these characters: {0}"),
									invalidChars);
					mFailed = true;
					throw new MsWordImportException(e);
				}

				mSourceUrl = src;
				mSplitStyles = null;
				// The URL shown to the user comes from the list entry's Tag when there is one.
				// Otherwise it is the same path with a doc extension.
				if (src.Tag != null) {
					mSourceUrl = src.Tag as Url;
				}
				else {
					var  tmp = new Url(src);
					tmp.Extension = "doc";
					mSourceUrl = tmp;
				}

				ExecContext.LogStandard(String.Format(S.Get(25, "Converting Word document: {0}..."),
								mSourceUrl.GetFileNameAndExtension()));

				InitializeSourceDocument(src);
				InitializeTargetDocument();
				InitTableStyles();
				InitTocStyles();
				InitIndexStyles();

				// The second progress range is the paragraph count, and ParseNode advances it by
				// one for each w:p it handles.
				SetProgress2(0, GetParagraphNodeCount(mSourceDocBody));
				var  prettyFilenameInBody = GetPrettyFilenameFromNode(mSourceDocBody);
				var  title = mTargetDoc.DocumentElement.LookupDecendant("title");
				// The topic name comes from the name found in the body, cut to the configured
				// length, or else from the source file name. Either way it is made unique twice,
				// then once more against the names used in this import. The title is set to that
				// name only when the first heading is not used as the title.
				if (!String.IsNullOrEmpty(prettyFilenameInBody)) {
					var  baseFilename = prettyFilenameInBody.TruncateToLength(ImportDocument.FilenameLength);
					mTargetUrl = mTargetFolder.AddFile(baseFilename + ".htm");
					mTargetUrl = GetUniqueFilename(mTargetUrl);
					mTargetUrl = FileSystem.Shared.GenerateUniqueUrl(mTargetUrl);
					if (!mImportDocument.UseFirstHeadingAsTopicTitle) {
						title.InnerText = prettyFilenameInBody;
					}
				}
				else {
					mTargetUrl = mTargetFolder.AddFile(src.GetFileName() + ".htm");
					mTargetUrl = GetUniqueFilename(mTargetUrl);
					mTargetUrl = FileSystem.Shared.GenerateUniqueUrl(mTargetUrl);
					if (!mImportDocument.UseFirstHeadingAsTopicTitle) {
						title.InnerText = src.GetFileName();
					}
				}
				mTargetUrl = AddUsedFilename(mTargetUrl);

				if (PreserveStyles)
					ParseDefaultParagraphStyles();
				ParseDefaultLanguage();

				var  topicTargetUrl = mTargetUrl;
				// mTargetUrl points at the master page for the header and footer pass and is set
				// back to the topic URL right after it.
				mTargetUrl = mMasterPageUrl; // hack for headers and footers.
				ParseHeadersAndFooters();
				mTargetUrl = topicTargetUrl;

				if (GeneratePageLayouts) {
					ExecContext.LogStandard(S.Get(33, "Generating Page Layouts..."));
					pageLayouts.AddRange(BuildPageLayoutPages());
				}

				// The footnote and endnote number style and format are read into fields before the
				// body is parsed.
				ParseNoteProperties("w:footnotePr", ref mFootnoteNumberStyle, ref mFootnoteFormat);
				ParseNoteProperties("w:endnotePr", ref mEndnoteNumberStyle, ref mEndnoteFormat);
				ParseDocument(mSourceDocBody);

				// Pending keywords, bookmarks, lists and table styles belong to one document and
				// are cleared before the next one starts.
				mPendingKeywords.Clear();
				mPendingBookmarks.Clear();
				mListItemStack.Clear();
				mListStack.Clear();

				StartNewTargetDocument(null);

				mPendingTableStyles.Clear();
				mAppliedTableStyles.Clear();
				mUsedTableStyles.Clear();

				ThrowOnAborted();
				IncProgress(1);
			}

			// Runs once after all documents, so replacements recorded during parsing reach
			// mDocsToResolve before links are patched at the end.
			UpdateMapsWithPatchedFiles();
			SaveToc();

			ThrowOnAborted();
			IncProgress(1);

			if (mHeaderFooterMasterPage != null) {
				SaveHeaderFooterMasterPage();
			}

			if (GeneratePageLayouts && pageLayouts != null) {
				SaveHeaderFooterPageLayout(pageLayouts);
			}

			ThrowOnAborted();
			IncProgress(1);

			ThrowOnAborted();
			IncProgress(1);

			if (mPrimaryCss != null) {
				SaveStyleSheets();
			}

			ThrowOnAborted();
			IncProgress(1);

			// A new project import also sets the project language and default target, and always
			// saves the project.
			var  saveProject = false;
			if (mNewProjectImport) {
				SetProjectLanguage();
				SetProjectDefaultTarget();
				saveProject = true;
			}
			// The MasterStylesheet attribute is written relative to the temporary project's base
			// URL. A new project points at CurrentCss, an existing one at PrimaryCss.
			if (mPrimaryCss != null  &&  projectNeedsSave) {
				var  newCss = NewProjectImport ? CurrentCss : PrimaryCss;
				mProject.Document.DocumentElement.SetAttribute(
						"MasterStylesheet",
						newCss.SourceUrl.ToRootFrom(mTemporaryProject.BaseUrl));
				saveProject = true;
			}
			if (saveProject) {
				mProject.Save();
			}

			ThrowOnAborted();
			IncProgress(1);

			ExecContext.LogStandard(S.Get(9, "Patching document links..."));
			PatchDocumentLinks();

			ThrowOnAborted();
			IncProgress(1);

			return  !mFailed;
		}

		/// <summary>
		/// Loads one WordML file and resets the per-document parse state. Error 150016 is raised
		/// when the document has no body descendant.
		/// </summary>
		private void  InitializeSourceDocument(IUrl url) {
			mSourceDoc = new XmlDocument();
			mSourceDoc.Load(url);
			mSourceDocBody = mSourceDoc.DocumentElement.LookupDecendant("body");
			if (mSourceDoc == null  ||  mSourceDocBody == null) {
				var  e = new LogEntry();
				e.ErrorID = 150016;
				e.Subsystem = S.Get(14, "Word Import");
				e.File = url.ToFileSystemPath();
				e.Message = S.Get(10, "Unable to load Word document.");
				mFailed = true;
				throw new MsWordImportException(e);
			}
			// A fresh field stack and bookmark map, together with the cleared flags, keep state
			// from the previous document out of this one.
			mFieldStack = new Stack<XmlNode>();
			mBookmarks = new Dictionary<int, string>();
			mParsedHeader = false;
			mParsedFooter = false;
			mContainsHeadersOrFooters = false;
			mHeaderFooterMasterPage = null;
			mFootnoteFormat = null;
			mFootnoteNumberStyle = null;
			mEndnoteFormat = null;
			mEndnoteNumberStyle = null;
			mIndexReached = false;
			mStyleRoot = null;
			mListRoot = null;
			mListStack.Clear();
			mCurrentCharCount = 0;
		}

		/// <summary>
		/// Loads the HTML template only when there is no target document yet, and pushes its body
		/// onto mBlockStack as the bottom block that receives output. Later calls leave both alone.
		/// </summary>
		private void  InitializeTargetDocument() {
			if (mTargetDoc == null) {
				mTargetDoc = new XmlDocument();
				mTargetDoc.Load(new Url("resources:ProjectImport/Template.htm", UrlParseOptions.UnixStyle,
						UriKind.RelativeOrAbsolute));
				if (mTargetDoc == null) {
					var  e = new LogEntry();
					e.ErrorID = 150015;
					e.Subsystem = S.Get(14, "Word Import");
					e.Message = S.Get(11, "Unable to load template html file.");
					mFailed = true;
					throw new MsWordImportException(e);
				}

				var  bodyNode = mTargetDoc.DocumentElement.LookupDecendant("body");
				mBlockStack.Push(bodyNode);
			}
		}

		/// <summary>
		/// Parses the top-level body children in order, skipping significant whitespace. A wx:sect
		/// first closes leftover lists and has its children parsed. It is then also passed to
		/// ParseNode, which has no branch for it, so that call only reaches the opening checks and
		/// clears mIndexReached if set. Equation resources are cleaned up once the whole body is
		/// done.
		/// </summary>
		private void  ParseDocument(XmlNode  sourceBody) {
			foreach (XmlNode  sourceNode in sourceBody.ChildNodes) {
				if (sourceNode.NodeType != XmlNodeType.SignificantWhitespace) {
					if (sourceNode.Name == "wx:sect") {
						RemoveLeftoverListsFromStacks();

						foreach (XmlNode  node in sourceNode.ChildNodes) {
							if (node.NodeType != XmlNodeType.SignificantWhitespace) {
								ParseNode(node);
							}
						}
					}

					ParseNode(sourceNode);
				}
			}
			MsWordDocument.CleanupEquationResources();
		}

		/// <summary>
		/// Returns a file name not yet used in this import, compared without case, by appending a
		/// counter to the original name. Example: if topic and topic1 are taken, the result is
		/// topic2. The chosen name is then recorded.
		/// </summary>
		private IUrl  AddUsedFilename(IUrl  src) {
			var  url = src.ToUrl();
			var  fileName = url.GetFileName();
			var  count = 0;

			var  theName = fileName;
			while (mUsedFilenames.ContainsNoCase(theName)) {
				count++;
				url.SetFileName(fileName + count);
				theName = url.GetFileName();
			}
			mUsedFilenames.Add(theName);
			return  url;
		}

		/// <summary>
		/// Fills empty HTML elements with a non-breaking space. An element whose only child is
		/// whitespace gets &amp;#160;, and so does a childless element that is neither atomic nor
		/// an a element. Child elements are handled recursively.
		/// </summary>
		private void  FixEmptyNodes(XmlNode  root) {
			if (root.ChildNodes.Count == 1  &&  root.FirstChild is XmlWhitespace) {
				root.InnerXml = "&#160;";
			}

			if (!root.HasChildNodes  &&  !HtmlElementNode.IsAtomicNode(root.Name)) {
				if (String.IsNullOrEmpty(root.InnerText)  ||  root.InnerText.IsWhiteSpace()) {
					if (root.Name != "a") {
						root.InnerXml = "&#160;";
					}
				}
			}

			foreach (XmlNode  node in root.ChildNodes) {
				if (node.NodeType == XmlNodeType.Element) {
					FixEmptyNodes(node);
				}
			}
		}

		/// <summary>
		/// A paragraph counts as an empty line when it has no children or only a w:pPr child.
		/// </summary>
		private bool  IsNewLineNode(XmlNode  node) {
			if (!node.HasChildNodes)
				return true;
			if (node.ChildNodes.Count == 1  &&  node.FirstChild.Name == "w:pPr")
				return true;
			return false;
		}

	}
}
