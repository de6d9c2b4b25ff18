// The host's part of a Word import, as Catapult does it: load the import file, open or
// create its project, have "Word" save each document as WordML into a temporary file
// (here a copy of the WordML file), run the importer, copy what it wrote into its temporary
// project into the project and print what it did.
using System;
using System.IO;
using System.Threading.Tasks;
using TELTATRO.CatapultMsWordImportKit;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CoreKit;

namespace TELTATRO.CatapultMsWordImportKit.Example
{
	public static class Program
	{
		public static async Task<int> Main(string[] args)
		{
			// Exit codes: 2 for wrong usage, 1 for a failed import or an MsWordImportException,
			// and 0 only when ImportAsync returned true.
			if (args.Length != 1)
			{
				Console.Error.WriteLine("usage: Example <import file>");
				return 2;
			}

			var importFile = new CatapultImportWordFile();
			importFile.Load(new Url(Path.GetFullPath(args[0])));

			// ProjectFolder is taken relative to the import file's folder. Without it, the project
			// sits beside the import file.
			IUrl projectFolder = new Url(importFile.BaseUrl, importFile.ProjectFolder ?? ".").ToUrl().AddFolder(string.Empty);
			IUrl projectFile = new Url(projectFolder, importFile.ProjectName, CatapultProject.Extension);
			// An existing project file is opened, otherwise one is created. The importer learns
			// which through NewProjectImport.
			bool newProject = !projectFile.DoesFileExist();
			CatapultProject project = newProject ? CatapultProject.Create(projectFolder, importFile.ProjectName) : CatapultProject.Open(projectFile);

			// A fresh GUID-named folder per run keeps the copies of concurrent runs apart.
			string temporaryFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
			MsWordImporter importer = null;
			try
			{
				var wordML = new UrlList();
				foreach (IUrl document in importFile.Files)
				{
					// Copies are named by file name alone, so two documents with the same name in
					// different folders collide and File.Copy throws.
					var temporary = new Url(Path.Combine(temporaryFolder, document.GetFileName() + ".xml")) { Tag = new Url(document) };
					File.Copy(document.ToFileSystemPath(), temporary.ToFileSystemPath());
					wordML.Add(temporary);
				}

				importer = new MsWordImporter { ImportDocument = importFile, SourceUrls = wordML, NewProjectImport = newProject };
				importer.Initialize(project);
				Console.WriteLine("Paragraph styles:");
				foreach (string style in importer.GetUsedParagraphStyles())
					Console.WriteLine("  {0}: {1}", style, importer.GetCssStylesForWordStyle(style));
				Console.WriteLine("Character styles:");
				foreach (string style in importer.GetUsedCharacterStyles())
					Console.WriteLine("  {0}: {1}", style, importer.GetCssStylesForWordStyle(style));

				importer.AssureMappedParagraphStyles(importFile);
				bool ok = await importer.ImportAsync();
				// Runs whether or not the import succeeded, so a partial result still reaches the
				// project.
				CopyIntoProject(importer, project);

				Console.WriteLine("Log:");
				foreach (string entry in importer.ExecContext.Entries)
					Console.WriteLine("  " + entry);
				Console.WriteLine("Files written:");
				foreach (IUrl url in importer.OutputUrls)
					Console.WriteLine("  " + url.ToRelative(importer.TemporaryProject.BaseUrl));
				return ok ? 0 : 1;
			}
			catch (MsWordImportException e)
			{
				Console.Error.WriteLine(e.Entry);
				return 1;
			}
			finally
			{
				// with all it holds: when a document could not be copied, the importer never took the copies made before it
				importer?.CleanUp();
				Directory.Delete(temporaryFolder, true);
				// Exceptions other than MsWordImportException still pass through this cleanup
				// before leaving Main.
				if (importer?.TemporaryProject != null)
					Directory.Delete(importer.TemporaryProject.BaseUrl.ToFileSystemPath(), true);
			}
		}

		/// <summary>Copies each file the importer wrote into its temporary project to the same place in the project.</summary>
		public static void CopyIntoProject(MsWordImporter importer, CatapultProject project)
		{
			// Each output keeps its path relative to the temporary project, so Content/a.htm there
			// becomes Content/a.htm under the project.
			foreach (IUrl url in importer.OutputUrls)
				FileSystem.Shared.CopyFile(url, new Url(project.BaseUrl, url.ToRelativeFileNameAndExtension(importer.TemporaryProject.BaseUrl)));
		}
	}
}
