/*
 * Converts picture nodes from a Word XML source into HTML img or object elements in the target
 * topic, and builds the table of contents, the index and table style outputs for the import. A
 * picture is either written from its embedded base64 data or copied from the linked file, and
 * compressed metafiles are unpacked and rendered to PNG. Each produced file is recorded in
 * mOutputUrls and in a source-to-output map so a repeated image reuses its first file. TOC
 * paragraphs are nested into a TOC XML document through a stack whose depth follows each
 * paragraph's style level, and their links are rewritten when the TOC is saved. InitTocStyles and
 * InitIndexStyles fill the style-to-level dictionaries that IsTocParagraph, IsIndexParagraph and
 * ParseTocEntry read, so they have to run first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Drawing.Imaging;

using TELTATRO.CoreKit;
using TELTATRO.CssKit;
using TELTATRO.XmlKit;
using TELTATRO.MsWordKit;
using TELTATRO.AppKit;
using TELTATRO.XmlFormatKit;
using TELTATRO.XmlTableStyleKit;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CompressionKit;

namespace TELTATRO.CatapultMsWordImportKit
{
	public partial class MsWordImporter : ImporterBase
	{

		#region Parsing

		/// <summary>
		/// Handles one w:pict. It finds the shape and drops pictures that only display an equation
		/// field. A shape inside a hyperlink whose id mentions video becomes an object element.
		/// Otherwise the image file is resolved or extracted, and an img element gets CSS built
		/// from the shape style. Output goes under the top of mFieldStack when a field is open, and
		/// under the top of mBlockStack otherwise.
		/// </summary>
		void ParsePictNode( XmlNode pict )
		{
			bool hasSeenVideoShape = false;

				// <w:pict>
				//   <v:shape>  or  <v:imagedata>
				//   </v:shape>
				// </w:pict>

			XmlNode element = null;

			// When the shape is not a direct child, the parent of the nested v:imagedata stands in
			// as the shape, so every later attribute lookup reads that node.
			XmlNode shapeNode = pict.LookupChild( "v:shape" );
			if ( shapeNode == null )
			{
				XmlNode dataNode = pict.LookupDecendant( "v:imagedata" );
				if ( dataNode == null )
				{
					return;
				}
				shapeNode = dataNode.ParentNode;
			}

			XmlNode previousfldRNode = pict.LookupAncestor("r").LookupPreviousSibling("w:r");
			if ( previousfldRNode != null)
			{
				XmlNode previousEquationFldCharNode = previousfldRNode.LookupDecendant( "w:fldChar" );
				if (previousEquationFldCharNode != null)
				{
					XmlAttribute previousEquationFldcharTypeAttribute = previousEquationFldCharNode.GetAttribute("w:fldCharType", true, null);
					XmlNode previosEquationDataNode = shapeNode.LookupChild("v:imagedata");
					XmlAttribute previosEquationWordMLAttribute = ( previosEquationDataNode != null ) ? previosEquationDataNode.GetAttribute("src", true, null) : null;
					XmlAttribute previosEquationXmlAttribute = shapeNode.GetAttribute("equationxml", true, null);
					if (previousEquationFldcharTypeAttribute != null && previousEquationFldcharTypeAttribute.Value.Equals("separate")
						&&previosEquationWordMLAttribute != null && previosEquationWordMLAttribute.Value.StartsWith("wordml://") &&
						previosEquationXmlAttribute != null)
					{
						return;
					}
				}
			}
			
			// This is only a first guess. It needs equationxml on the shape, an available
			// OMML-to-MathML converter and equation conversion turned on, and it is cleared again
			// below when an image file is produced.
			bool isEquation = shapeNode != null && shapeNode.Attributes["equationxml"] != null && MsWordDocument.IsOmml2MmmlAvailable &&
			    ImportDocument.ConvertEquations;

			// An id attribute containing "video" in any case marks the shape as a video
			// placeholder.
			foreach ( XmlAttribute attr in shapeNode.Attributes )
			{
				if ( attr.Name.EqualsIgnoreCase( "id" ) && attr.Value.ContainsIgnoreCase( "video" ) )
				{
					hasSeenVideoShape = true;
				}
			}

			XmlNode target = mBlockStack.Peek();

			if ( hasSeenVideoShape )
			{
				// A video is emitted only when the picture sits inside an hlink, whose w:dest
				// becomes the object src.
				XmlNode ancestor = pict.ParentNode.LookupAncestor( "hlink" );
				if ( ancestor != null )
				{
					element = XmlDocumentWrapper.CreateElement( mTargetDoc, "object" );

					Url videoSource = new Url( ancestor.GetAttribute( "w:dest", true, null ).Value );
					element.SetAttribute( "src", videoSource );

					string style = shapeNode.GetAttribute( "style", true, null ).Value;
					if ( ! String.IsNullOrEmpty( style ) )
					{
						// Only the width and height declarations are kept, each including its
						// semicolon. For example, "position:absolute;width:320pt;height:240pt;"
						// becomes "width:320pt;height:240pt;". A final declaration with no
						// trailing semicolon does not match.
						Match widthMatch = Regex.Match( style, @"width:[^;]+;", RegexOptions.IgnoreCase );
						Match heightMatch = Regex.Match( style, @"height:[^;]+;", RegexOptions.IgnoreCase );
						style = "";
						if ( widthMatch.Success )
						{
							style += widthMatch.ToString();
						}
						if ( heightMatch.Success )
						{
							style += heightMatch.ToString();
						}

						if ( ! String.IsNullOrEmpty( style ) )
						{
							element.SetAttribute( "style", style );
						}
					}
					if ( mFieldStack.Count > 0 )
					{
						target = mFieldStack.Peek();
					}

					target.AppendChild( element );

						// no need to continue if this is not a video
					if ( shapeNode.GetAttribute( "v:gfxdata", true, null ) == null )
					{
						// Without v:gfxdata the object element is the whole output. With it,
						// processing continues and an img is produced as well.
						return;
					}
				}
			}

				// search for the special imagedata node
			XmlNode imageDataNode = shapeNode.LookupChild( "v:imagedata" );
			if (imageDataNode == null)
			{
				return ;
			}

				// get the image source name
			string imageName = imageDataNode.GetAttributeString( "src", null, true, null );

			if (string.IsNullOrEmpty(imageName))
			{
				return ;
			}
			
			if ( imageName.StartsWith( "wordml" ) )
			{
				imageName = imageName.Substring( 9 );
			}

			IUrl imageSourceUrl = null;
			IUrl imageOutputUrl = null;
			string imageTargetFilename = null;

			// The output name is the target topic's file name plus the source image's extension.
			// For example, a target named T and a source "image1.png" give "T.png". When the
			// source has no extension, ".jpg" is used.
			Url imageSiteRelativeUrl = new Url( imageName );
			if (imageSiteRelativeUrl.Extension != null)
			{
				imageTargetFilename = mTargetUrl.GetFileName() + "." + imageSiteRelativeUrl.Extension;
			}
			else
			{
				imageTargetFilename = mTargetUrl.GetFileName() + ".jpg";
			}
			
			Url imageTargetUrl = new Url( imageTargetFilename );
			
			imageSourceUrl = new Url( mSourceUrl, imageName );

			// An image already written for this source URL is reused, so no second file is
			// created.
			if (mSourceImage2OutputImageMap.ContainsKey(imageSourceUrl))
			{
				imageOutputUrl = mSourceImage2OutputImageMap[imageSourceUrl];
			}
			else
			{
					// find the node with the base64 encoded image
				XmlNode binDataNode;
				// The base64 data is looked up first as a child of the picture, then anywhere in
				// the document by its w:name.
				binDataNode = pict.LookupChild( "w:binData" );
				if ( binDataNode == null )
				{
						// no luck, let's search in the document for it
					binDataNode = LookupBinDataNode( imageName );
				}

					// don't need the image if we're going to use it as an inline equation
				if ( ! isEquation || ! ParseEquation( shapeNode ) )
				{
					if ( binDataNode != null )
					{
						isEquation = false; // ehh, not really an equation

							// Image is base64 encoded inline... we're going to write it to a file
						imageTargetUrl = imageTargetUrl.ToAbsolute(mTemporaryProject.ResourcesFolder.AddFolder("Images/" + mSourceUrl.NameWithoutExtension));
						imageTargetUrl = GetUniqueFilename(imageTargetUrl);
						imageTargetUrl = FileSystem.Shared.GenerateUniqueUrl(imageTargetUrl);

						byte[] bytes = Convert.FromBase64String( binDataNode.InnerText );
						FileSystem.Shared.WriteToDisk( bytes, imageTargetUrl );

						imageOutputUrl = imageTargetUrl;

							// Convert the emf|wmf to png
						if (imageName.EndsWith("wmz") || imageName.EndsWith("emz"))
						{
						   Url fileUrl = new Url(imageTargetUrl);
						   if (imageName.EndsWith("wmz"))
								fileUrl.Extension = "wmf";
							else
								fileUrl.Extension = "emf";
	 
						   fileUrl = FileSystem.Shared.GenerateUniqueUrl(fileUrl);

						   try
						   {
							   // The registry setting chooses between the unbuffered and buffered
							   // decompression calls. On failure the error is logged and the
							   // method returns with no element, and the compressed file is still
							   // deleted.
							   if (Registry.Shared.GetBool("Office/DontUseWord", false))
							   {
								   fileUrl = CompressionHelper.DecompressGzipFile(imageTargetUrl, fileUrl).ToUrl();
							   }
							   else
							   {
								   fileUrl = CompressionHelper.DecompressGzipFileBuffered(imageTargetUrl, fileUrl).ToUrl();
							   }
						   }
						   catch (Exception ex)
						   {
							   LogEntry logEntry = new LogEntry();
							   
							   logEntry.ErrorID = 150014;
							   logEntry.Subsystem = S.Get(12, "Image Conversion");
							   logEntry.Message = string.Format( S.Get(32, "Failed to convert image: \"{0}\", {1}"), fileUrl.GetFileNameAndExtension(), ex.Message );

							   ExecContext.LogException(logEntry);
							   return;
						   }
						   finally
						   {
							   FileSystem.Shared.DeleteFile(imageTargetUrl);
						   }

						   Url newImageTargetUrl = new Url(fileUrl);
						   newImageTargetUrl.Extension = "png";
						   newImageTargetUrl = GetUniqueFilename(newImageTargetUrl);
						   newImageTargetUrl = FileSystem.Shared.GenerateUniqueUrl(newImageTargetUrl);

						   imageOutputUrl = newImageTargetUrl;

						   try
						   {
							   // On failure the error is logged and nothing is emitted. The
							   // metafile is deleted either way.
							   GraphicsHelper.ConvertMetafile(fileUrl, imageOutputUrl, ImageFormat.Png, false);
						   }
						   catch (Exception ex1)
						   {
							   LogEntry logEntry = new LogEntry();

							   logEntry.ErrorID = 150014;
							   logEntry.Subsystem = S.Get(12, "Image Conversion");
							   logEntry.Message = string.Format( S.Get(32, "Failed to convert image: \"{0}\", {1}"), fileUrl.GetFileNameAndExtension(), ex1.Message);
							   ExecContext.LogException(logEntry);

							   return;
						   }
						   finally
						   {
							   FileSystem.Shared.DeleteFile(fileUrl);
						   }
						}

						// The map is filled only after every step has succeeded, so an image that
						// failed is attempted again when it reappears.
						if (!mSourceImage2OutputImageMap.ContainsKey(imageSourceUrl))
						{
							mSourceImage2OutputImageMap[imageSourceUrl] = imageOutputUrl;
						}

						ExecContext.LogStandard( string.Format( S.Get( 17, "Created image: {0}..." ), imageOutputUrl.GetFileNameAndExtension()  ));
					}
					else
					{
							// Not base64... link to the external file
						isEquation = false; // ehh, not really an equation
						// A linked image is resolved against the source document's folder. If it
						// is missing, the failure is logged and src still points at that
						// unresolved path. The path is not mapped, so the image is retried next
						// time.
						imageTargetUrl = new Url( imageName );
						imageTargetUrl = imageTargetUrl.ToAbsolute( mSourceUrl.ToFolder() );
						if ( ! imageTargetUrl.DoesFileExist() )
						{
							ExecContext.LogException( S.Get(31, "Failed to resolve image: {0}"), imageName);

							imageOutputUrl = imageTargetUrl;
						}
						else
						{
						    // An existing linked file is copied into the resources Images folder
						    // under a unique name, and that copy becomes the src.
						    imageOutputUrl = new Url(mTemporaryProject.ResourcesFolder.AddFolder("Images"), imageSourceUrl.GetFileNameAndExtension());
						    imageOutputUrl = GetUniqueFilename(imageOutputUrl);
						    imageOutputUrl = FileSystem.Shared.GenerateUniqueUrl(imageOutputUrl);
							FileSystem.Shared.CopyFile( imageTargetUrl, imageOutputUrl );
							ExecContext.LogStandard( string.Format( S.Get( 18, "Copied image: {0}..." ), imageOutputUrl.GetFileNameAndExtension()) );

							if (!mSourceImage2OutputImageMap.ContainsKey(imageSourceUrl))
							{
								mSourceImage2OutputImageMap[imageSourceUrl] = imageOutputUrl;
							}
						}
					}
				}
			}

			// For a converted equation, element stays null, so only the style computation below
			// runs and no img attributes are set.
			if ( ! isEquation )
			{
					// Not enough information to convert to Mathml

					// create an IMG element
				element = XmlDocumentWrapper.CreateElement( mTargetDoc, "img" );
				
				if ( mFieldStack.Count > 0 )
				{
					target = mFieldStack.Peek();
				}

				target.AppendChild( element );
			}

				// copy style over
			string shapeStyle = shapeNode.GetAttributeString( "style", null, true, null );
			// The VML style is rewritten as CSS. position and margin-top are removed. A negative
			// margin-left becomes 0pt, and any other margin-left goes through
			// ConvertWordMarginToHtml.
			CssRulesetItem ruleset = new CssRulesetItem();
			ruleset.Parse( shapeStyle );
			ruleset.Set( "position", null, null );
			string styleValue = ruleset.LookupString( "margin-left", false );
			if ( styleValue != null )
			{
				if ( styleValue.StartsWith( "-" ) )
				{
					ruleset.Set( "margin-left", "0pt", null );
				}
				else
				{
					styleValue = ConvertWordMarginToHtml( styleValue );
					ruleset.Set( "margin-left", styleValue, null );
				}
			}
			ruleset.Set( "margin-top", null, null );

			styleValue = ruleset.LookupString( "width", false );
			if ( styleValue != null )
			{
				// Width is turned into pixels: twip values go through ConvertTwipsToPixels, and
				// any other unit goes through GetPixelValue. Height below follows the same rule.
				Value value = new Value( styleValue );
				if (value.Unit == Unit.Twip)
				{
					double setWidthValue = double.Parse(styleValue);
					ruleset.Set( "width", ConvertTwipsToPixels(setWidthValue), null );
				}
				else
				{
					string pixelWidth = string.Format("{0}px", value.GetPixelValue(100).ToString());
					ruleset.Set( "width", pixelWidth, null );
				}
			}
			styleValue = ruleset.LookupString( "height", false );
			if ( styleValue != null )
			{
				Value value = new Value( styleValue );
				if (value.Unit == Unit.Twip)
				{
					double setHeightValue = double.Parse(styleValue);
					ruleset.Set( "height", ConvertTwipsToPixels(setHeightValue), null );
				}
				else
				{
					string pixelHeight = string.Format("{0}px", value.GetPixelValue(100).ToString());
					ruleset.Set( "height", pixelHeight, null );
				}
			}

			// Border settings read from the shape are added to the same ruleset by reference.
			ParseImageBorders( shapeNode, ref ruleset );

			if ( ! isEquation )
			{
				// src is made relative to the target topic's folder, so the link resolves from the
				// topic file.
				element.SetAttribute( "src", imageOutputUrl.ToRelative( mTargetUrl.ToFolder() ) );

				if ( ! string.IsNullOrEmpty( ruleset.ToString() ) )
				{
					element.SetAttribute( "style", ruleset.ToString() );
				}

				// A shape with a w10:wrap child is followed by a br, so the content after it
				// starts below the image.
				if ( shapeNode.LookupChild( "w10:wrap" ) != null )
				{
					XmlNode brNode = XmlDocumentWrapper.CreateElement( mTargetDoc, "br" );
					target.AppendChild( brNode );
				}

				// Only files that exist are recorded as outputs, so an unresolved link adds
				// nothing.
				if ( imageOutputUrl.DoesFileExist() )
				{
					mOutputUrls.AddUnique(imageOutputUrl.ToUrl());
				}

				string imageAlt = shapeNode.GetAttributeString("alt", null, true, null);
				if (!string.IsNullOrEmpty(imageAlt))
				{
					// Splits alt text of the form "Title: X - Description: Y". For example,
					// "Title: Chart - Description: Sales" gives alt "Chart" and title "Sales". A
					// plain "Logo" matches neither part and is kept whole as alt.
					string [] altParts = imageAlt.Split(new string[] { " - Description: "}, StringSplitOptions.RemoveEmptyEntries);

					string imageTitle = null;
					string imageDescription = null;

					if (altParts[0].StartsWith("Title: "))
					{
						imageTitle = altParts[0].Remove(0, 7);
					}
					if (altParts.Length == 2)
					{
						imageDescription = altParts[1];
					}

					if (!string.IsNullOrEmpty(imageTitle))
						element.SetAttribute("alt", imageTitle);

					if (!string.IsNullOrEmpty(imageDescription))
						element.SetAttribute("title", imageDescription);

					if (string.IsNullOrEmpty(imageTitle) && string.IsNullOrEmpty(imageDescription) && !string.IsNullOrEmpty(imageAlt))
						element.SetAttribute("alt", imageAlt);
				}
			}

		}

		XmlNode LookupBinDataNode( string imageName )
		{

			string xpath = "wordml://" + imageName;

			return mSourceDoc.DocumentElement.LookupDescendantWithAttribute( "w:binData", "w:name", xpath );
		}

		/// <summary>
		/// Appends a placeholder element to the end of the target body and sets mTocProxyAdded.
		/// AddIndexProxy does the same for the index with mIndexProxyAdded.
		/// </summary>
		protected   void   AddTocProxy()
		{
			XmlNode body = mTargetDoc.DocumentElement.LookupDecendant( "body" );
			XmlNode proxyNode = XmlDocumentWrapper.CreateElement( mTargetDoc, "TorbeTra:tocProxy" );

			body.AppendChild( proxyNode );

			mTocProxyAdded = true;
		}
		
		protected   void   AddIndexProxy()
		{
			XmlNode body = mTargetDoc.DocumentElement.LookupDecendant( "body" );
			XmlNode proxyNode = XmlDocumentWrapper.CreateElement( mTargetDoc, "TorbeTra:indexProxy" );

			body.AppendChild( proxyNode );

			mIndexProxyAdded = true;
		}

		/// <summary>
		/// Adds one TOC paragraph to the nested TOC. mTocStack holds the path from the root to the
		/// last entry, so its count is the current depth. The level comes from mTocStyles, and a
		/// style missing there gives level 0.
		/// </summary>
		void ParseTocEntry( XmlNode node )
		{
			// For this brand no entries are collected from paragraphs.
			if (Branding.Name == Brand.CenterStage)
				return;

			if ( mTocDocument == null )
			{
				// The TOC document is created lazily on the first entry, and its root starts the
				// stack.
				mTocDocument = new XmlDocument();
				mTocDocument.InnerXml = CatapultTocFile.RootNodeMarkup;
				mTocDocument.DocumentElement.SetAttribute( "Version", 1 );
				mTocRoot = mTocDocument.DocumentElement;
				mTocStack.Push( mTocRoot );
			}
			if ( mTocStack.Count == 0 )
			{
				mTocStack.Push( mTocRoot );
			}
			XmlNode parent = mTocStack.Peek();

			int level = 0;
			
			XmlNode paraStyleNode = node.LookupDecendant( "w:pStyle" );
			if ( paraStyleNode != null )
			{
				string styleIdValue = paraStyleNode.GetAttributeString( "w:val" );
				if ( ! string.IsNullOrEmpty( styleIdValue ) )
				{
					mTocStyles.TryGetValue( styleIdValue, out level );
				}
			}

			// Pops until the stack count is at most level, so the new entry's parent sits at depth
			// level. For example, with the stack [root, L1, L2], a level-1 paragraph pops twice
			// and goes under root.
			while ( level + 1 <= mTocStack.Count )
			{
				mTocStack.Pop();
				if ( mTocStack.Count > 0 )
				{
					parent = mTocStack.Peek();
				}
			}

			XmlNode newChild = null;

			// An entry is made only when the paragraph has a PAGEREF _Toc bookmark and non-empty
			// title text. Its Link is the source URL with the bookmark as fragment, and
			// PatchTocEntries rewrites it later.
			string linkText = GetTocLinkText( node );
			if ( ! string.IsNullOrEmpty( linkText ) )
			{
				string title = GetTocTitle( node );
				if (!string.IsNullOrEmpty(title))
				{
					newChild = parent.AddChild( "TocEntry", false, null );
					newChild.SetAttribute( "Title", title );

					Url link = new Url( mSourceUrl );
					link.Fragment = linkText;
					newChild.SetAttribute( "Link", link.ToString() );
					// Recording the bookmark name makes the bookmark it points to get imported
					// later.
					mUsedBookmarks[linkText] = linkText; // to import a later bookmark...
				}
			}

			// After the pop loop the count is at most level, so a created entry is always pushed
			// and becomes the parent for deeper entries.
			if ( newChild != null && level + 1 > mTocStack.Count )
			{
				mTocStack.Push( newChild );
			}

		}

		/// <summary>
		/// Returns the "_Toc" word from the first instruction text that starts with "PAGEREF _Toc".
		/// For example, "PAGEREF _Toc123 \h" gives "_Toc123". It returns null when there is none.
		/// </summary>
		string GetTocLinkText( XmlNode node )
		{
			foreach (XmlNode instrTextNode in node.LookupDescendantsWithAttribute( "w:instrText", null, null ))
			{
				string text = instrTextNode.InnerText.Trim();
				if ( ! string.IsNullOrEmpty( text ) )
				{
					if (text.StartsWith( "PAGEREF _Toc" ))
					{
						foreach (string word in new StringList( text, ' ', false ))
						{
							if (word.StartsWith( "_Toc" ))
							{
								return word;
							}
						}
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Joins the text of runs, with each tab written as a space, up to and including the run
		/// whose instruction text is a PAGEREF to a _Toc bookmark. The page number runs after it
		/// are skipped. For example, "Intro", a tab, the PAGEREF field and then "5" yield "Intro".
		/// </summary>
		string GetTocTitle( XmlNode node )
		{
			XmlNodeList runNodes = node.LookupDescendantsWithAttribute( "w:r", null, null );

			bool found = false;
			string text = null;
			foreach (XmlNode runNode in runNodes)
			{
				if (found)
				{
					break;
				}
				foreach (XmlNode child in runNode.ChildNodes)
				{
					if (child.NodeType != XmlNodeType.SignificantWhitespace)
					{
						if (child.Name == "w:tab")
						{
							text = text + " ";
						}
						else if (child.Name == "w:t")
						{
							text = text + child.InnerText;
						}
						else if (child.Name == "w:instrText")
						{
							string instrText = child.InnerText.Trim();
							if (instrText.StartsWith( "PAGEREF" ) && instrText.Contains( "_Toc" ))
							{
								found = true;
							}
						}
					}
				}

			}

			text = text.Trim();
			
			return text;
		}

		/// <summary>
		/// Walks the TOC recursively. Each Link found in mLinkMap is replaced by its topic URL, or
		/// by the redirected file from mPrivateFieldFiles with the same fragment. That URL is made
		/// relative to the project base and prefixed with "/". A Link not found in the map is left
		/// as it is.
		/// </summary>
		void PatchTocEntries( XmlNode root )
		{
			IUrl linkedTopicUrlSource = null;

			foreach (XmlNode child in root.ChildNodes)
			{
				Url link = new Url( child.GetAttributeString( "Link" ) );
				
				if(mLinkMap.TryGetValue(link, out linkedTopicUrlSource))
				{
					if (mPrivateFieldFiles.ContainsKey(linkedTopicUrlSource.ToPathOnly()))
					{
						linkedTopicUrlSource = new Url(mPrivateFieldFiles[linkedTopicUrlSource.ToPathOnly()]) { Fragment = linkedTopicUrlSource.Fragment };
					}
					linkedTopicUrlSource = linkedTopicUrlSource.ToRelative( mTemporaryProject.BaseUrl );
					child.SetAttribute( "Link", string.Format("/{0}", linkedTopicUrlSource.ToString()) );
				}

				PatchTocEntries( child );
			}
		}

		/// <summary>
		/// Writes the TOC into the project TOC folder under the root file's name with the TOC
		/// extension. A TOC collected from paragraphs is patched, and when none was collected a
		/// flat TOC is generated from the topic files, which therefore must already be on disk.
		/// </summary>
		void SaveToc()
		{
			Url tocFileUrl = new Url( mTemporaryProject.TocFolder, mRootFile.GetFileNameAndExtension() );
			tocFileUrl.Extension = CatapultTocFile.Extension;
    		tocFileUrl = GetUniqueFilename(tocFileUrl);

			ExecContext.LogStandard( string.Format( S.Get( 19, "Saving TOC file: {0}..."), tocFileUrl.GetFileNameAndExtension() ) );

			if ( mTocDocument == null )
			{
				GenerateToc();
			}
			else
			{
				PatchTocEntries( mTocRoot );
			}

			if ( KeepSourceLinks )
			{
				XmlNodeWrapper.SetAttribute( mTocDocument.DocumentElement, "sourceDocument", mFirstSourceUrl.ToFileSystemPath() );
			}

			XmlDocumentWrapper.Save( mTocDocument, tocFileUrl );

			mOutputUrls.AddUnique( tocFileUrl );
		}

		/// <summary>
		/// Builds a flat TOC with one entry per URL in mTopicUrls, in order. Each title comes from
		/// the topic's title element, or from ComputeTopicTitle when the first heading is used as
		/// the topic title.
		/// </summary>
		void GenerateToc()
		{
			mTocDocument = new XmlDocument();
			mTocDocument.InnerXml = CatapultTocFile.RootNodeMarkup;
			XmlNodeWrapper.SetAttribute( mTocDocument.DocumentElement, "Version", 1 );

			foreach( IUrl url in mTopicUrls )
			{

				XmlNode newChild = XmlNodeWrapper.AddChild( mTocDocument.DocumentElement, "TocEntry", false, null );

				XmlDocument doc = new XmlDocument();
				XmlDocumentWrapper.Load( doc, url );

				XmlNode titleNode = XmlNodeWrapper.LookupDecendant( doc.DocumentElement, "title" );

				if (!mImportDocument.UseFirstHeadingAsTopicTitle)
				{
					XmlNodeWrapper.SetAttribute( newChild, "Title", titleNode.InnerText );
				}
				else
				{
					XmlNodeWrapper.SetAttribute(newChild, "Title", base.Project.ComputeTopicTitle(url));
				}
				Url linkValue = url.ToRootFrom( base.TemporaryProject.BaseUrl );
				XmlNodeWrapper.SetAttribute( newChild, "Link", linkValue.ToString() );
			}
		}

		/// <summary>
		/// True when the paragraph's w:pStyle id is a key of mTocStyles, so InitTocStyles must have
		/// run.
		/// </summary>
		bool IsTocParagraph( XmlNode para )
		{
			string styleId = XmlNodeWrapper.LookupDecendant( para, "w:pStyle" ).GetAttributeString( "w:val" );
			if ( styleId != null )
			{
				if ( mTocStyles.ContainsKey( styleId ) )
				{
                    return true;
                }
			}

	 		return false;
		}
		
		bool IsIndexParagraph( XmlNode para )
		{
			string styleId = XmlNodeWrapper.LookupDecendant( para, "w:pStyle" ).GetAttributeString( "w:val" );
			if ( styleId != null )
			{
				if ( mIndexStyles.ContainsKey( styleId ) )
				{
					return true;
				}
			}

        	return false;
		}
		
		/// <summary>
		/// Maps paragraph style ids to index levels: "index heading" gives 1, and "index N" gives N
		/// through the text after its first six characters, so "index 3" gives 3. The style root is
		/// cached in mStyleRoot, which InitTocStyles shares. The result is an empty dictionary when
		/// there is no source document or styles element.
		/// </summary>
		void InitIndexStyles()
		{
			mIndexStyles  = new Dictionary< string, int >();

			if ( mStyleRoot == null )
			{
				if ( mSourceDoc == null)
				{
					return;
				}
				mStyleRoot = mSourceDoc.DocumentElement.LookupDecendant( "w:styles" );
				if ( mStyleRoot == null )
				{
					return;
				}
			}

			foreach ( XmlNode styleNode in mStyleRoot.LookupDescendantsWithAttribute( "w:style", "w:type", "paragraph" ) )
			{
				XmlNode nameNode = styleNode.LookupChild( "w:name" );
				if ( nameNode != null )
				{
					string namevalue = nameNode.GetAttributeString( "w:val" );
					if ( namevalue != null )
					{
						if ( namevalue == "index heading" )
						{
							string styleIdValue = styleNode.GetAttributeString( "w:styleId" );
							if ( styleIdValue != null )
							{
								mIndexStyles[ styleIdValue ] = 1;
							}
						}
						else if ( namevalue == "index 1" || namevalue == "index 2" || namevalue == "index 3" || namevalue == "index 4" || namevalue == "index 5" || namevalue == "index 6" || namevalue == "index 7" || namevalue == "index 8" || namevalue == "index 9" )
						{
							string styleIdValue = styleNode.GetAttributeString( "w:styleId" );
							if ( styleIdValue != null )
							{
								mIndexStyles[ styleIdValue ] = int.Parse( namevalue.Substring( 6 ) );
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Matches styles by their w:name but stores their w:styleId, because paragraphs refer to
		/// styles by id. "toc N" gives level N, from the text after the first four characters, and
		/// "table of figures" gives level 1.
		/// </summary>
		void InitTocStyles()
		{
			mTocStyles  = new Dictionary< string, int >();

			if ( mStyleRoot == null )
			{
				if ( mSourceDoc == null)
				{
					return;
				}
				mStyleRoot = mSourceDoc.DocumentElement.LookupDecendant( "w:styles" );
				if ( mStyleRoot == null )
				{
					return;
				}
			}

			foreach ( XmlNode styleNode in mStyleRoot.LookupDescendantsWithAttribute( "w:style", "w:type", "paragraph" ) )
			{
				XmlNode nameNode = styleNode.LookupChild( "w:name" );
				if ( nameNode != null )
				{
					string namevalue = nameNode.GetAttributeString( "w:val" );
					if ( namevalue != null )
					{
						if ( namevalue == "toc 1" || namevalue == "toc 2" || namevalue == "toc 3" || namevalue == "toc 4" || namevalue == "toc 5" || namevalue == "toc 6" || namevalue == "toc 7" || namevalue == "toc 8" || namevalue == "toc 9" )
						{
							string styleIdValue = styleNode.GetAttributeString( "w:styleId" );
							if ( styleIdValue != null )
							{
								mTocStyles[ styleIdValue ] = int.Parse( namevalue.Substring( 4 ) );
							}
						}
						else if ( namevalue == "table of figures" )
						{
							string styleIdValue = styleNode.GetAttributeString( "w:styleId" );
							if ( styleIdValue != null )
							{
								mTocStyles[ styleIdValue ] = 1;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Runs only when table style sheets are imported. The Word wrapper is asked which table
		/// styles the source uses, and it is quit in a finally block even if that call throws. Each
		/// used table style is then converted once into a CSS sheet, reloaded as an XmlTableStyle,
		/// kept in mPendingTableStyles and written out.
		/// </summary>
		void InitTableStyles()
		{
			if ( ImportTableStyleSheets )
			{
				bool dontUseWord = Registry.Shared.GetBool("Office/DontUseWord", false);

				IMsWordWrapper wrapper = AppComponentLoader.TryLoadMsWordWrapper(dontUseWord);

				try
				{
					List< string > styleIds = wrapper.GetTableStyles(mSourceUrl);
					mUsedTableStyles.AddRange(styleIds);
				}
				finally
				{
					wrapper.Quit(false);
				}

				XmlNode stylesRoot = AcquireStylesRoot();
				if ( stylesRoot == null )
				{
					return;
				}
				mPendingTableStyles = new Dictionary< string, XmlTableStyle >();
				foreach ( XmlNode styleNode in mStyleRoot.LookupDescendantsWithAttribute( "w:style", "w:type", "table" ) )
				{
					string styleId = styleNode.GetAttributeString( "w:styleId" );
					if ( ! string.IsNullOrEmpty( styleId ) )
					{
						// Skipping ids already pending and those not in use means each used style
						// produces exactly one file.
						if ( ! mPendingTableStyles.ContainsKey( styleId ) && mUsedTableStyles.Contains( styleId ) )
						{
							CssStylesheet stylesheet = new CssStylesheet();
							stylesheet.SourceUrl = GetUniqueFilename( mTemporaryProject.TableStyleFolder.AddFile( styleId + "." + FileExtensions.StyleSheet ) );

							ParseTableStyle( styleId, styleNode, stylesheet );
							
							stylesheet.Save( false );

							XmlTableStyle xmlTableStyle = new XmlTableStyle();
							xmlTableStyle.SourceUrl = mTemporaryProject.TableStyleFolder.AddFile( styleId + "." + FileExtensions.StyleSheet );
							xmlTableStyle.Load(stylesheet.SourceUrl);

							using (MemoryStream stream = new MemoryStream())
							{
								xmlTableStyle.Save(stream);

								mPendingTableStyles.Add(styleId, xmlTableStyle);
								WriteTableStyleSheetToDisk(stream, mSourceUrl.ToFileSystemPath(), xmlTableStyle);
							}
						}
					}
				}
			}
		}

		private void WriteTableStyleSheetToDisk(MemoryStream stream, string sourceUrl, XmlTableStyle tableStyle)
		{
			// Copies only the bytes up to the stream position. GetBuffer returns the whole
			// internal array, which can be longer than the saved content.
			byte[] byteContent = new byte[stream.Position];
			Array.Copy( stream.GetBuffer(), byteContent, stream.Position );

			// When source links are kept, the matched meta comment is replaced by one that carries
			// the source document path and the same version value.
			if (KeepSourceLinks)
			{
    			string newTableStyleContent = Encoding.UTF8.GetString(byteContent);
				Match match = MetaVersionRegex.Match(newTableStyleContent);
				newTableStyleContent = newTableStyleContent.Replace(match.Value, "/*<meta sourceDocument=\"" + sourceUrl + "\" Version=\"" + match.Groups["version"].Value + "\" />*/");
				FileSystem.Shared.WriteToDisk(newTableStyleContent, tableStyle.SourceUrl);
			}
			else
			{
                 FileSystem.Shared.WriteToDisk(byteContent, tableStyle.SourceUrl);
			}

			// Each written style sheet is recorded as an output of the import.
			mOutputUrls.Add(tableStyle.SourceUrl as Url);
		}

		#endregion
	}
}
