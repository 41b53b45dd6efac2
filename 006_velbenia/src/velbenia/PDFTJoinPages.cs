/*
 * Concatenates every page of the PDF files listed in the same XML job format into one new PDF. It
 * sets document information, optional XMP custom metadata, a per-page bookmark when asked, and the
 * initial display mode. It then saves the result, as PDF/A with an sRGB output intent when pdfa or
 * Nuance_Compatibility requests it, with FastWebView when PDFLinearized is "true", and optionally
 * re-saves it encrypted with a user password. A failure while saving or encrypting deletes the
 * output file and reports status 1 to outxml.
 */
namespace velbenia {
	using System;
	using System.Xml;
	using System.Drawing;
	using O2S.Components.PDF4NET;
	using O2S.Components.PDF4NET.Security;
	using O2S.Components.PDF4NET.IO;
	using O2S.Components.PDF4NET.Graphics.Fonts;
	using O2S.Components.PDF4NET.Graphics;
	using O2S.Components.PDF4NET.Actions;
	using O2S.Components.PDF4NET.Annotations;
	using O2S.Components.PDF4NET.PDFFile;
	using O2S.Components.PDF4NET.Forms;
	using O2S.Components.PDF4NET.Graphics.ColorSpaces;
	using O2S.Components.PDF4NET.ModificationHistory;
	using System.Drawing.Text;
	using System.Drawing.Imaging;
	using System.IO;
	class PDFTJoinPages
	{
		public void DoGeneratePDFt(string infile, string outxml, string  password)
		{
			string outfilename = "";
		    XmlTextReader xmlr = null;
			XmlDocument xmldoc = null;
		
			xmlr = new XmlTextReader(infile);
			xmldoc = new XmlDocument();
	
			xmlr.WhitespaceHandling = System.Xml.WhitespaceHandling.None;
			xmlr.XmlResolver = null;
			xmldoc.Load(xmlr);

			XmlNode node= xmldoc.SelectSingleNode("//velbenia/document/outputfilename");
			if(node == null)
			{
				Console.WriteLine("No input docoutputfilename node");
				return;
			}				
			outfilename = node.InnerText;
			Console.WriteLine("Generating PDF: " + outfilename);

			XmlNodeList nodelist = xmldoc.SelectNodes("//velbenia/pages/page");
			if(nodelist == null)
			{
				Console.WriteLine("No input pages");
				return;
			}
			
			PDFDocument document = new PDFDocument();
			document.SerialNumber  = "PDF4NET-SERIAL-NUMBER-PLACEHOLDER";

			document.DocumentInformation = new PDFDocumentInformation();

			XmlNode titlenode = xmldoc.SelectSingleNode("//velbenia/document/Title");
			if(titlenode != null)
				document.DocumentInformation.Title = titlenode.InnerText;
			else
				document.DocumentInformation.Title = "IxsaLix";

			XmlNode authornode = xmldoc.SelectSingleNode("//velbenia/document/Author");
			if(authornode != null)
				document.DocumentInformation.Author = authornode.InnerText;
			else
				document.DocumentInformation.Author = "Digital File";

			XmlNode subjectnode = xmldoc.SelectSingleNode("//velbenia/document/Subject");
			if(subjectnode != null)
				document.DocumentInformation.Subject = subjectnode.InnerText;
			else
				document.DocumentInformation.Subject = "IxsaLixExport";
			document.DocumentInformation.Creator = "IxsaLix";
			document.DocumentInformation.Producer = "IxsaLix (http://www.ixsalix.example)";	
			
			// Unlike Title, Author and Subject, Keywords has no fallback and stays unset when
			// absent.
			XmlNode keywordsnode = xmldoc.SelectSingleNode("//velbenia/document/Keywords");
			if(keywordsnode != null)
				document.DocumentInformation.Keywords = keywordsnode.InnerText;
			// Each child of CustomMetadata must carry name and value attributes, and each becomes
			// one property in a single schema.
			XmlNode metadatanode = xmldoc.SelectSingleNode("//velbenia/document/CustomMetadata");
			if(metadatanode != null)
			{
			    PDFMetadataSchema schema = new PDFMetadataSchema();
				foreach (XmlNode itemmd in metadatanode)
				{
					string propname = itemmd.Attributes["name"].Value;
					string value = itemmd.Attributes["value"].Value;
					schema[propname]	= value;	
				}
				schema.StoreSchemaInDocInfo = true;

				document.Metadata = new PDFXMPMetadata();
				document.Metadata.MetadataSchemas.Add(schema);
			}


			// An absent node opens the outlines panel; a present node with any text other than
			// "true" leaves the default mode.
			XmlNode bfnode = xmldoc.SelectSingleNode("//velbenia/document/bookmarkopen");
			if(bfnode != null)
			{
				if (bfnode.InnerText == "true")
					document.DisplayMode = PDFDisplayMode.UseOutlines;
			}
			else
				document.DisplayMode = PDFDisplayMode.UseOutlines;


			string instdir= "";
			XmlNode instnode = xmldoc.SelectSingleNode("//velbenia/document/installationdir");
			if(instnode != null)
				instdir = instnode.InnerText;

			bool bPDFa = false;
			XmlNode pdfanode = xmldoc.SelectSingleNode("//velbenia/document/pdfa");
			if(pdfanode != null)
				bPDFa = (pdfanode.InnerText == "true");
			else	//PDF4NET uses PDF-A nuance compatibility option also
			{
				// The fallback is read only when the pdfa node is absent, so pdfa set to "false"
				// wins over Nuance_Compatibility.
				pdfanode = xmldoc.SelectSingleNode("//velbenia/document/Nuance_Compatibility");
				if (pdfanode != null)
					bPDFa = (pdfanode.InnerText == "PDF-A");
			}

			bool bLinearized = false;
			XmlNode linearnode = xmldoc.SelectSingleNode("//velbenia/document/PDFLinearized");
			if (linearnode != null)
				bLinearized = (linearnode.InnerText == "true");


			int i = 1;
			foreach (XmlNode node1 in nodelist)
			{
				// Here srcimage names a source PDF whose pages are all copied in order.
				string inpdffile = node1.Attributes["srcimage"].Value;

				PDFFile doc = PDFFile.FromFile(inpdffile);

				for(int gg = 0; gg < doc.PagesCount;gg++)
				{
					PDFImportedPage page = doc.ExtractPage(gg);
					document.Pages.Add(page);
					try
					{
						// The bookmark attribute is applied to every page of the source, so a
						// three-page file with bookmark "Intro" yields three bookmarks all titled
						// Intro. A missing attribute is caught and logged, and the page is still
						// added.
						string bookmark = node1.Attributes["bookmark"].Value;
						if ((bookmark != null) && (bookmark != ""))
						{
							PDFBookmark newbookmark = CreateBookmark(bookmark, new PDFRgbColor(Color.Black), PDFBookmarkDisplayStyle.Regular, page);
							document.Bookmarks.Add(newbookmark);
						}
					}
					catch (Exception e)
					{
						System.Console.WriteLine("Exception adding bookmarks: " + e.Message);
					}
					i++;
				}
			}
			try
			{
				PDFDocumentSaveOptions pdfss = new PDFDocumentSaveOptions();
				if (bPDFa)
				{
					// The rgb.icc profile must exist in instdir; if opening it fails, no save
					// happens and the catch below reports the failure.
					FileStream fs = new FileStream(instdir + "\\rgb.icc", FileMode.Open, FileAccess.Read); 
					byte[] p_abytProfile = new byte[(int)fs.Length]; 
					fs.Read(p_abytProfile, 0, p_abytProfile.Length); 
					fs.Close();
					PDFICCColorSpace pcs = new PDFICCColorSpace();
					pcs.ProfileData = p_abytProfile;
					
					PDFOutputIntent poi = new PDFOutputIntent();
					poi.Type = PDFOutputIntentType.GTS_PDFA1;
					poi.Info = "sRGB IEC61966-2.1";
					poi.OutputConditionIdentifier = "Custom";
					poi.DestinationOutputProfile = pcs;

					document.OutputIntents = new PDFOutputIntentCollection();
					document.OutputIntents.Add(poi);

					pdfss.SaveFormat = PDFDocumentSaveFormat.PDFA;
				}
				pdfss.FastWebView = bLinearized;
				// The save happens even when no pages were added. The PDF/A format is set only
				// when bPDFa is true.
				document.Save(outfilename, pdfss);

				// insert encryption security password
				if (password != "")
				{
					PDFSecurityManager securityManager = new PDFSecurityManager();
					securityManager.KeySize = EncryptionKeySize.Key128Bit;
					securityManager.UserPassword = System.Text.Encoding.ASCII.GetBytes(password);

					PDFDocument encdocument = PDFFile.EncryptFile(securityManager, outfilename);
					encdocument.SerialNumber  = "PDF4NET-SERIAL-NUMBER-PLACEHOLDER";
					encdocument.Save(outfilename);
					encdocument.Dispose();
				}
			}
			catch(Exception e)
			{
				Console.WriteLine("Exception saving pdf" + e.Message);
				// An output left unwritten or unencrypted is removed, and the failure reported.
				if (File.Exists(outfilename))
					File.Delete(outfilename);
				Program.WriteOutXml(1, outxml, "Exception saving pdf " + e.Message);
			}
			document.Dispose();
		}
	    /// <summary>
	    /// Builds a top-level bookmark whose GoTo action targets destinationPage. The caller must
	    /// add it to the document's Bookmarks for it to appear.
	    /// </summary>
	    public static PDFBookmark CreateBookmark(string title, PDFRgbColor bookmarkColor, PDFBookmarkDisplayStyle displayStyle, PDFPage destinationPage)
		{
			// Create a bookmark.
			PDFBookmark bookmark = new PDFBookmark();

			// Set bookmark title, color and display style.
			bookmark.Title = title;
			bookmark.Color = bookmarkColor;
			bookmark.DisplayStyle = displayStyle;
			

			// Create an action with the corresponding 
			// target (destinatation) and parameters.
			PDFGoToAction goToAction1 = new PDFGoToAction();
			goToAction1.Destination = new PDFPageDestination();
			goToAction1.Destination.Page = destinationPage;
			goToAction1.Destination.Top = -1;
			goToAction1.Destination.Zoom = 0;

			bookmark.Action = goToAction1;
			
			return bookmark;
		}
		
	}
}
