/*
 * Builds a per-test folder holding WordML documents, an import file that lists them and a project
 * under "proj", then drives MsWordImporter through the same steps the host takes. The constructor
 * writes the inputs and creates the project. Tests may then change ImportFile options. Prepare
 * copies each listed document into "temp" and initializes an importer on the project. Run adds
 * style mapping, the import, copying the result into the project and cleanup. PathOf, Load and
 * Text read the output relative to the project folder, and Dispose removes everything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CoreKit;

namespace TELTATRO.CatapultMsWordImportKit.Tests
{
	/// <summary>Runs the importer as the host does, on WordML documents of a test's own, in a folder of its own.</summary>
	internal sealed class ImportRun : IDisposable
	{
		/// <summary>
		/// Sizes are in half-points, so Normal's 20 becomes the 10pt that ImportTests finds in the
		/// stylesheet, and Heading 1's 32 becomes 16pt.
		/// </summary>
		public const string Styles =
			"<w:style w:type=\"paragraph\" w:default=\"on\" w:styleId=\"Normal\"><w:name w:val=\"Normal\"/><w:rPr><wx:font wx:val=\"Arial\"/><w:sz w:val=\"20\"/><w:lang w:val=\"EN-US\"/></w:rPr></w:style>" +
			"<w:style w:type=\"paragraph\" w:styleId=\"Heading1\"><w:name w:val=\"heading 1\"/><wx:uiName wx:val=\"Heading 1\"/><w:basedOn w:val=\"Normal\"/><w:pPr><w:outlineLvl w:val=\"0\"/></w:pPr><w:rPr><w:b/><w:sz w:val=\"32\"/></w:rPr></w:style>";

		/// <summary>
		/// A fresh "N"-format GUID (32 hex digits, no hyphens) keeps runs from sharing files, even
		/// when tests run in parallel.
		/// </summary>
		public readonly string Folder = Path.Combine(Path.GetTempPath(), "wordimport-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Options set on this after construction but before Run take effect, because Run hands
		/// this object to the importer.
		/// </summary>
		public readonly CatapultImportWordFile ImportFile = new CatapultImportWordFile();
		public readonly UrlList WordML = new UrlList();
		public CatapultProject Project;
		/// <summary>
		/// Stays null until Prepare; Dispose checks for that.
		/// </summary>
		public MsWordImporter Importer;

		/// <summary>Writes each (name, WordML) document and an import file that lists them.</summary>
		public ImportRun(params string[] namesAndDocuments)
		{
			// Creates Folder and its "temp" subfolder in one call; Prepare copies documents into
			// "temp".
			Directory.CreateDirectory(Path.Combine(Folder, "temp"));
			// Arguments come in (name, document) pairs, so an odd count makes the i + 1 read throw
			// IndexOutOfRangeException.
			for (int i = 0; i < namesAndDocuments.Length; i += 2)
			{
				string path = Path.Combine(Folder, namesAndDocuments[i] + ".xml");
				File.WriteAllText(path, namesAndDocuments[i + 1]);
				ImportFile.Files.Add(new Url(path));
			}
			ImportFile.ProjectName = "Test";
			ImportFile.Save(new Url(Path.Combine(Folder, "Import.mswordimport")));
			// The project lives under "proj", which is the root that PathOf resolves against.
			Project = CatapultProject.Create(new Url(Folder + "/proj/"), "Test");
		}

		/// <summary>A WordML document with the given body and the Normal and Heading 1 styles.</summary>
		public static string Document(string body, string styles = Styles, string rest = "")
		{
			return "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><w:wordDocument xmlns:w=\"http://schemas.microsoft.com/office/word/2003/wordml\" " +
			       "xmlns:wx=\"http://schemas.microsoft.com/office/word/2003/auxHint\" xmlns:v=\"urn:schemas-microsoft-com:vml\" xmlns:o=\"urn:schemas-microsoft-com:office:office\" " +
			       "xmlns:w10=\"urn:schemas-microsoft-com:office:word\" xmlns:aml=\"http://schemas.microsoft.com/aml/2001/core\" xml:space=\"preserve\">" + rest +
			       "<w:styles>" + styles + "</w:styles><w:body><wx:sect>" + body + "</wx:sect></w:body></w:wordDocument>";
		}

		/// <summary>A paragraph of one run, with the style and run properties given.</summary>
		public static string Para(string text, string style = null, string runProperties = "")
		{
			string pPr = style == null ? string.Empty : "<w:pPr><w:pStyle w:val=\"" + style + "\"/></w:pPr>";
			return "<w:p>" + pPr + "<w:r>" + (runProperties.Length > 0 ? "<w:rPr>" + runProperties + "</w:rPr>" : string.Empty) + "<w:t>" + text + "</w:t></w:r></w:p>";
		}

		/// <summary>Hands the importer the project, the import file and temporary WordML copies, as the host does.</summary>
		public MsWordImporter Prepare(bool newProject = true)
		{
			// Clearing first lets a second Run, as in a reimport, start from one copy per document
			// instead of adding more.
			WordML.Clear();
			foreach (IUrl document in ImportFile.Files)
			{
				// The copy keeps the original's file name, and its Tag points back at the original
				// document.
				var temporary = new Url(Path.Combine(Folder, "temp", document.GetFileNameAndExtension())) { Tag = new Url(document) };
				// Overwrite is on, so copying again over a file left by an earlier Prepare does
				// not fail.
				File.Copy(document.ToFileSystemPath(), temporary.ToFileSystemPath(), true);
				WordML.Add(temporary);
			}
			Importer = new MsWordImporter { ImportDocument = ImportFile, SourceUrls = WordML, NewProjectImport = newProject };
			Importer.Initialize(Project);
			return Importer;
		}

		/// <summary>
		/// The steps must run in this order: styles are mapped before the import, and CleanUp
		/// follows the copy into the project. Result blocks, so an import failure surfaces wrapped
		/// in an AggregateException.
		/// </summary>
		public bool Run(bool newProject = true)
		{
			Prepare(newProject);
			Importer.AssureMappedParagraphStyles(ImportFile);
			bool ok = Importer.ImportAsync().Result;
			Example.Program.CopyIntoProject(Importer, Project);
			Importer.CleanUp();
			// Deleting the temporary project here lets repeated Runs each start without one;
			// Dispose only deletes it if it still exists.
			Directory.Delete(Importer.TemporaryProject.BaseUrl.ToFileSystemPath(), true);
			return ok;
		}

		public string PathOf(string relative)
		{
			return Path.Combine(Folder, "proj", relative);
		}

		public XmlDocument Load(string relative)
		{
			var doc = new XmlDocument();
			doc.Load(PathOf(relative));
			return doc;
		}

		public string Text(string relative)
		{
			return File.ReadAllText(PathOf(relative));
		}

		public void Dispose()
		{
			// When Prepare never ran, this is null, and Directory.Exists(null) returns false, so
			// nothing is deleted.
			string temporaryProject = Importer?.TemporaryProject.BaseUrl.ToFileSystemPath();
			if (Directory.Exists(temporaryProject))
				Directory.Delete(temporaryProject, true);
			// Resets attributes such as read-only so that the recursive delete below is not
			// stopped by such a file.
			foreach (string file in Directory.GetFiles(Folder, "*", SearchOption.AllDirectories))
				File.SetAttributes(file, FileAttributes.Normal);
			Directory.Delete(Folder, true);
		}
	}
}
