// Stand-in for TELTATRO.CatapultProjectKit, the part of Catapult (the host program) that
// importers run in; Catapult itself is not rebuilt. A project is a folder with a project file
// and Content (topics, Resources/Stylesheets, TableStyles, MasterPages, PageLayouts, Images)
// and Project/TOCs folders. The importer base gives an importer its project and a temporary
// project (a new, empty folder of its own with the project's layout) to write into, the output
// lists, progress and a log; the host copies the output into the project afterwards.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.CssKit;
using TELTATRO.XmlKit;

namespace TELTATRO.CatapultProjectKit
{
	#region File kinds

	public static class FileExtensions
	{
		public const string PageLayout = "flpgl";
		public const string StyleSheet = "css";
	}

	public static class CatapultCssFile
	{
		public const string Extension = "css";
	}

	public static class CatapultMasterPageFile
	{
		public const string Extension = "flmsp";
	}

	public static class CatapultTocFile
	{
		public const string Extension = "fltoc";
		public const string RootNodeMarkup = "<CatapultToc />";
	}

	public static class CatapultPageLayoutFile
	{
		public const string Extension = FileExtensions.PageLayout;

		public static class XmlTags
		{
			public const string PAGE_STYLES = "CatapultPageLayout";
			public const string PAGE = "Page";
			public const string FRAME = "Frame";
			public const string CONTENT = "Content";
		}

		public static class XmlAttributes
		{
			public const string PAGE_NAME = "Name";
			public const string PAGE_PAGETYPE = "PageType";
			public const string PAGE_WIDTH = "Width";
			public const string PAGE_HEIGHT = "Height";
			public const string PAGE_PADDING = "Padding";
			public const string PAGE_PAGESIZE = "PageSize";
			public const string PAGE_PADDINGLEFT = "PaddingLeft";
			public const string PAGE_PADDINGRIGHT = "PaddingRight";
			public const string PAGE_PADDINGTOP = "PaddingTop";
			public const string PAGE_PADDINGBOTTOM = "PaddingBottom";
			public const string PAGE_ORIENTATION = "Orientation";
			public const string FRAME_FLOW = "Flow";
			public const string FRAME_COLUMNCOUNT = "ColumnCount";
			public const string FRAME_COLUMNGAP = "ColumnGap";
			public const string FRAME_COLUMNDIVIDER = "ColumnDivider";
			public const string FRAME_WIDTH = "Width";
			public const string FRAME_HEIGHT = "Height";
			public const string FRAME_X = "X";
			public const string FRAME_Y = "Y";
			public const string FRAME_RIGHT = "Right";
			public const string FRAME_BOTTOM = "Bottom";
		}
	}

	#endregion

	/// <summary>A Catapult project: a folder with a project file.</summary>
	public class CatapultProject
	{
		public const string Extension = "ctprj";

		CatapultProject(IUrl projectFile, XmlDocument document)
		{
			ProjectFile = projectFile;
			Document = document;
			BaseUrl = projectFile.ToFolder();
		}

		/// <summary>Creates the project file and folders of a new project.</summary>
		public static CatapultProject Create(IUrl folder, string name)
		{
			var doc = new XmlDocument();
			doc.LoadXml("<CatapultProject />");
			var project = new CatapultProject(new Url(folder.AddFolder(string.Empty), name, Extension), doc);
			Directory.CreateDirectory(project.ContentFolder.ToFileSystemPath());
			project.Save();
			return project;
		}

		public static CatapultProject Open(IUrl projectFile)
		{
			var doc = new XmlDocument();
			doc.Load(projectFile);
			return new CatapultProject(projectFile, doc);
		}

		public IUrl ProjectFile { get; private set; }
		public XmlDocument Document { get; private set; }
		public IUrl BaseUrl { get; private set; }
		public IUrl ContentFolder { get { return BaseUrl.AddFolder("Content"); } }
		public IUrl ResourcesFolder { get { return ContentFolder.AddFolder("Resources"); } }
		public IUrl StylesheetFolder { get { return ResourcesFolder.AddFolder("Stylesheets"); } }
		public IUrl TableStyleFolder { get { return ResourcesFolder.AddFolder("TableStyles"); } }
		public IUrl MasterPageFolder { get { return ResourcesFolder.AddFolder("MasterPages"); } }
		public IUrl PageLayoutFolder { get { return ResourcesFolder.AddFolder("PageLayouts"); } }
		public IUrl TocFolder { get { return BaseUrl.AddFolder("Project/TOCs"); } }

		public string Language { get { return Document.DocumentElement.GetAttributeString("xml:lang"); } }

		/// <summary>The master stylesheet the project file names (root-relative), or null.</summary>
		public IUrl GetMasterStylesheetUrl()
		{
			string path = Document.DocumentElement.GetAttributeString("MasterStylesheet");
			return string.IsNullOrEmpty(path) ? null : new Url(BaseUrl, path.TrimStart('/'));
		}

		public void SetProjectProperty(string name, string value)
		{
			Document.DocumentElement.SetAttribute(name, value);
		}

		public void Save()
		{
			Document.Save(ProjectFile);
		}

		/// <summary>A topic's title: its first heading, else its title element.</summary>
		public string ComputeTopicTitle(IUrl topic)
		{
			var doc = new XmlDocument();
			doc.Load(topic);
			XmlNode heading = Enumerable.Range(1, 6).Select(i => doc.DocumentElement.LookupDecendant("h" + i)).FirstOrDefault(h => h != null);
			return (heading ?? doc.DocumentElement.LookupDecendant("title"))?.InnerText.Trim();
		}

		/// <summary>A language skin's text; this stand-in has no language skins, so there is none.</summary>
		public string GetLanguageSkinProperty(string projectLanguage, string language, string skin)
		{
			return string.Empty;
		}
	}

	/// <summary>The log and abort state of a running controller.</summary>
	public class ExecContext
	{
		public List<string> Entries { get; } = new List<string>();
		public bool Aborted { get; set; }

		public void LogStandard(string message)
		{
			Entries.Add(message);
		}

		public void LogOutput(string message)
		{
			Entries.Add(message);
		}

		public void Log(string category, string message)
		{
			Entries.Add(category + ": " + message);
		}

		public void LogWarning(LogEntry entry)
		{
			Entries.Add("Warning: " + entry);
		}

		public void LogException(LogEntry entry)
		{
			Entries.Add("Error: " + entry);
		}

		public void LogException(string format, params object[] args)
		{
			Entries.Add("Error: " + string.Format(format, args));
		}

		public void ThrowOnAborted()
		{
			if (Aborted)
				throw new OperationCanceledException();
		}
	}

	/// <summary>The base of Catapult's importers, as the host runs them.</summary>
	public abstract class ImporterBase : Controller
	{
		protected CatapultProject mProject;
		protected CatapultProject mTemporaryProject;
		protected CssStylesheet mPrimaryCss;
		protected UrlList mOutputUrls = new UrlList();
		protected UrlList mTopicUrls = new UrlList();
		protected List<string> mNonOverwritableFiles = new List<string>();
		protected bool mFailed;
		int mProgress;
		int mProgressMax;

		/// <summary>Hands the importer its project and a new, empty temporary project to write into; the project's read-only files may not be overwritten.</summary>
		public void Initialize(CatapultProject project)
		{
			mProject = project;
			mTemporaryProject = CatapultProject.Create(new Url(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/"), project.ProjectFile.GetFileName());
			mNonOverwritableFiles = Directory.GetFiles(project.BaseUrl.ToFileSystemPath(), "*", SearchOption.AllDirectories)
				.Where(f => new FileInfo(f).IsReadOnly)
				.Select(f => new Url(f).ToRelativeFileNameAndExtension(project.BaseUrl)).ToList();
		}

		public CatapultProject Project { get { return mProject; } }
		public CatapultProject TemporaryProject { get { return mTemporaryProject; } }
		public CssStylesheet PrimaryCss { get { return mPrimaryCss; } set { mPrimaryCss = value; } }
		public UrlList OutputUrls { get { return mOutputUrls; } }
		public UrlList TopicUrls { get { return mTopicUrls; } }
		public bool KeepSourceLinks { get; set; }
		public ExecContext ExecContext { get; } = new ExecContext();
		public int Progress { get { return mProgress; } }

		public abstract IUrlList SourceUrls { get; set; }

		public abstract Task<bool> ImportAsync();

		public virtual void CleanUp()
		{
		}

		protected virtual void AddRulesetToStylesheet(ref CssRulesetItem styles)
		{
		}

		protected void SetProgress(int value, int max)
		{
			mProgress = value;
			mProgressMax = max;
		}

		protected void IncProgress(int step)
		{
			mProgress += step;
		}

		protected void SetProgress2(int value, int max)
		{
		}

		protected void IncProgress2(int step)
		{
		}

		protected void ThrowOnAborted()
		{
			ExecContext.ThrowOnAborted();
		}

		/// <summary>The URL, numbered when this import has already written a file there.</summary>
		protected Url GetUniqueFilename(IUrl url)
		{
			Url unique = new Url(url);
			string name = unique.GetFileName();
			for (int i = 1; mOutputUrls.Contains(unique); i++)
				unique.SetFileName(name + i);
			return unique;
		}

		/// <summary>Catapult sets the project's default output target here; this stand-in has no targets.</summary>
		protected void SetProjectDefaultTarget()
		{
		}
	}
}
