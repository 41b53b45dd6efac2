/*
 * Builds a searchable PDF from an XML job description: each listed page image becomes a full-page
 * picture and, when an hOCR file is given for it, each recognised word is written over the image
 * as text sized to fill its box. DoGeneratePDFt reads the document settings, fills the static font
 * tables and the static PDFFonts and bPDFa values, then walks the pages. DrawHOCR and
 * populate_hocr read those statics, so the fonts must be built before any page text is drawn.
 * After the pages, the document is saved, as PDF/A when requested, and then optionally re-opened
 * and encrypted with a user password.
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
	class PDFTGenerator
	{
		/// <summary>
		/// Returns without writing anything to outxml when the outputfilename node is missing or a
		/// TrueType font cannot be created; only failures in the final save and encrypt block are
		/// reported through Program.WriteOutXml.
		/// </summary>
		public void DoGeneratePDFt(string infile, string outxml, string  password)
		{
			string outfilename = "";
		    XmlTextReader xmlr = null;
			XmlDocument xmldoc = null;
		
			xmlr = new XmlTextReader(infile);
			xmldoc = new XmlDocument();
	
			xmlr.WhitespaceHandling = System.Xml.WhitespaceHandling.None;
			// With no resolver, external entities and DTDs referenced by the job file are not
			// fetched.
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
			document.DocumentInformation.Producer = "IxsaLix (http://www.ixsalix.example)";
			XmlNode titlenode = xmldoc.SelectSingleNode("//velbenia/document/Title");
			if(titlenode != null)
				document.DocumentInformation.Title = titlenode.InnerText;
			else
				document.DocumentInformation.Title = "IxsaLix";

			XmlNode authornode = xmldoc.SelectSingleNode("//velbenia/document/Author");
			if(authornode != null)
				document.DocumentInformation.Author = authornode.InnerText;
			else
				document.DocumentInformation.Author = "IxsaLix";

			XmlNode subjectnode = xmldoc.SelectSingleNode("//velbenia/document/Subject");
			if(subjectnode != null)
				document.DocumentInformation.Subject = subjectnode.InnerText;
			else
				document.DocumentInformation.Subject = "IxsaLixExport";

			XmlNode keywordsnode = xmldoc.SelectSingleNode("//velbenia/document/Keywords");
			if(keywordsnode != null)
				document.DocumentInformation.Keywords = keywordsnode.InnerText;
			else
				document.DocumentInformation.Keywords = "IxsaLix";

			document.DocumentInformation.Creator = "IxsaLix (http://www.ixsalix.example)";	
			
			// The value is matched later by exact string: "Latin font - WinAnsiEncoding" and
			// "Unicode" use the Latin tables, and anything else goes to the CJK branch.
			XmlNode fnode= xmldoc.SelectSingleNode("//velbenia/document/PDFFonts");
			if (fnode != null)
				PDFFonts = fnode.InnerText;
			else
			   PDFFonts = "Latin font - WinAnsiEncoding";

			string instdir= "";
			XmlNode instnode = xmldoc.SelectSingleNode("//velbenia/document/installationdir");
			if(instnode != null)
				instdir = instnode.InnerText;

			XmlNode pdfanode = xmldoc.SelectSingleNode("//velbenia/document/pdfa");
			if(pdfanode != null)
				bPDFa = (pdfanode.InnerText == "true");
			else
				bPDFa = false;

			// Each table entry at index k holds a font of size k+1. TrueType fonts from
			// instdir\Verdana.ttf are used for PDF/A or Unicode, and built-in Helvetica otherwise.
			if (PDFFonts.Equals("Latin font - WinAnsiEncoding") || PDFFonts.Equals("Unicode"))
			{
				for(int ii = 0; ii<128; ii++)
				{
					if (bPDFa || PDFFonts.Equals("Unicode"))
					{
						try
						{
							ttffonts[ii] = new O2S.Components.PDF4NET.Graphics.Fonts.TrueTypeFont(instdir+"\\Verdana.ttf", 1+ii, true, true);
						}
						catch(Exception e)
						{
							Console.WriteLine("Exception in font " + e.Message);
							return;
						}
					}
					else
						fonts[ii] = new PDFFont(O2S.Components.PDF4NET.Graphics.Fonts.PDFFontFace.Helvetica, 1+ii);
				}
			}
			else
			{
				// Only the face whose full name matches PDFFonts is built. A value matching none
				// of the seven leaves fontscjk unfilled, so measuring in populate_hocr throws and
				// each word is caught and logged instead of drawn.
				for (int ii = 0; ii < 128; ii++)
				{
					if (PDFFonts.Equals("Heisei Kaku Gothic W5 japanese font face (UniJIS-UCS2-H encoding)"))
						fontscjk[ii] = new CJKFont(CJKFontFace.HeiseiKakuGothicW5, 1+ii);

					if (PDFFonts.Equals("Heisei Mincho W3 japanese font face (UniJIS-UCS2-H encoding)"))
						fontscjk[ii] = new CJKFont(CJKFontFace.HeiseiMinchoW3, 1+ii);

					if (PDFFonts.Equals("Hanyang Systems Gothic Medium korean font face (UniKS-UCS2-H encoding)"))
						fontscjk[ii] = new CJKFont(CJKFontFace.HYGothicMedium, 1+ii);

					if (PDFFonts.Equals("Hanyang Systems Shin MyeongJo Medium korean font face (UniKS-UCS2-H encoding)"))
						fontscjk[ii] = new CJKFont(CJKFontFace.HYSMyeongJoMedium, 1+ii);

					if (PDFFonts.Equals("Monotype Hei Medium chinese traditional font face (UniCNS-UCS2-H encoding)"))
						fontscjk[ii] = new CJKFont(CJKFontFace.MHeiMedium, 1+ii);

					if (PDFFonts.Equals("Monotype Sung Light chinese traditional font face (UniCNS-UCS2-H encoding)"))
						fontscjk[ii] = new CJKFont(CJKFontFace.MSungLight, 1+ii);

					if (PDFFonts.Equals("SinoType Song Light chinese simplified font face (UniGB-UCS2-H encoding)"))
						fontscjk[ii] = new CJKFont(CJKFontFace.STSongLight, 1+ii);
				}
			}

			// Counts only pages whose image loaded and is used only in the progress message.
			int i = 1;
			foreach (XmlNode node1 in nodelist)
			{
				string inimage = node1.Attributes["srcimage"].Value;
				string outhocr = null;
				try{
					// A missing srchocr attribute is caught and leaves outhocr null, so that page
					// gets the image but no text layer.
					outhocr = node1.Attributes["srchocr"].Value;
				}
				catch(Exception e){
					Console.WriteLine("Exception setting srchocr attribute " + e.Message);
				}
				Bitmap bitmap;
				try
				{
					bitmap = new System.Drawing.Bitmap(inimage);
				}
				catch(Exception e)
				{
					Console.WriteLine("Exception reading image " + inimage + "  -  " + e.Message);
					// An unreadable image skips the page entirely; no PDF page is added for it.
					continue;
				}
				// Physical size in millimetres, used only for logging, e.g. 2480 px at 300 dpi
				// gives 2480 / 300 * 25.4 = 209.97 mm.
				double wmm = bitmap.Width / bitmap.HorizontalResolution * 25.4;
				double hmm = bitmap.Height / bitmap.VerticalResolution * 25.4;

				PDFPage pagePDF = document.AddPage();
				try
				{
					string sjc = node1.Attributes["JPEGCompression"].Value;
				}
				catch(Exception e)
				{
					Console.WriteLine("Exception setting jpg compression" + e.Message);
				}

				// Points are inches times 72, so the page matches the image's physical size: 2480
				// px at 300 dpi gives 595.2 pt.
				pagePDF.Width = bitmap.Width / bitmap.HorizontalResolution * 72;
				pagePDF.Height = bitmap.Height / bitmap.VerticalResolution * 72;

				//Draw page image to PDF
				Console.WriteLine("Processing page (" + wmm.ToString() + " x " + hmm.ToString() + "): " + i.ToString());
				try
				{
					// AnisotropicDistort stretches the image to exactly fill the page box,
					// whatever its aspect ratio.
					pagePDF.Canvas.DrawImage(inimage, 0, 0, pagePDF.Width, pagePDF.Height, 0, O2S.Components.PDF4NET.Graphics.Shapes.PDFKeepAspectRatio.AnisotropicDistort);
				}
	   			catch(Exception e)
				{
					Console.WriteLine("Exception setting jpg compression" + e.Message);
				}
				if (outhocr != null)
				{
					// The canvas is switched to millimetres because populate_hocr places words
					// with px_tomm, which yields millimetres. It is restored to points afterwards
					// for any later drawing on this canvas.
					PDFMMLogicalUnit pmmlu = new PDFMMLogicalUnit();
		
					pagePDF.Canvas.SetLogicalUnit(pmmlu);
				
					// draw HOCR
					DrawHOCR(pagePDF, outhocr, bitmap.HorizontalResolution, bitmap.VerticalResolution);
					PDFPointLogicalUnit pplu = new PDFPointLogicalUnit();
					pagePDF.Canvas.SetLogicalUnit(pplu);
				}
				i++;
				bitmap.Dispose();
			}
			try
			{
				if (bPDFa)
				{
					// The ICC profile rgb.icc must sit in the installation directory; if it cannot
					// be opened, the catch below reports it to outxml and nothing is saved.
					FileStream fs = new FileStream(instdir + "\\rgb.icc", FileMode.Open, FileAccess.Read); 
					// The whole profile is read in one call into a buffer sized from the file
					// length.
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

					PDFDocumentSaveOptions pdfss = new PDFDocumentSaveOptions();
					pdfss.SaveFormat = PDFDocumentSaveFormat.PDFA;
					document.Save(outfilename, pdfss);
				}
				else
				if (document.Pages.Count > 0)
				{
					// Without PDF/A, a save happens only when at least one page was added; the
					// PDF/A branch saves even an empty document.
					document.Save(outfilename);
				}

				// insert encryption security password
				if (password != "")
				{
					// Encryption re-opens the file just saved and overwrites it with a 128-bit
					// encrypted copy. The password is ASCII-encoded, so any non-ASCII character
					// becomes '?'.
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
				Console.WriteLine("Exception saving" + e.Message);
				// An output left unwritten or unencrypted is removed, and the failure reported.
				if (File.Exists(outfilename))
					File.Delete(outfilename);
				Program.WriteOutXml(1, outxml, "Exception saving " + e.Message);
			}
			// Runs after both a successful save and a caught failure.
			document.Dispose();
		}

		/// <summary>
		/// Static tables shared by every instance and call: DoGeneratePDFt fills them and
		/// populate_hocr reads them, with entry k holding size k+1.
		/// </summary>
		private static PDFFont[] fonts = new PDFFont[128];
		private static O2S.Components.PDF4NET.Graphics.Fonts.TrueTypeFont[] ttffonts = new O2S.Components.PDF4NET.Graphics.Fonts.TrueTypeFont[128];
		private static PDFFont fontText = new PDFFont(O2S.Components.PDF4NET.Graphics.Fonts.PDFFontFace.Helvetica,10);
		private static PDFBrush blackBrush = new PDFBrush(new PDFRgbColor(Color.Transparent));

		private static CJKFont[] fontscjk = new CJKFont[128];
		/// <summary>
		/// Reassigned at the start of each DoGeneratePDFt run before any page text is drawn.
		/// </summary>
		private static string PDFFonts = "Latin font - WinAnsiEncoding";
		private static bool bPDFa = false;

		//Convert pixels to mm
		private static float px_tomm(int px, float resinch)
		{
			// Example: 300 px at 300 dpi gives 300 / 300 * 25.4 = 25.4 mm.
			return (float)(px / resinch * 25.4);
		}

		/// <summary>
		/// Walks the children of item depth-first. For each element whose class is ocrx_word, it
		/// parses the bbox from its title, picks a font size by fitting width, and draws the word's
		/// text at the box's left and top pixel position converted to mm. Returns false only when
		/// item is null.
		/// </summary>
		private static bool populate_hocr(XmlNode item, PDFPage pagePDF, double pw_res, double ph_res)
		{
			if (item == null)
				return false;
			foreach(XmlNode itemsub in item)
			{
					if (itemsub.Attributes != null)
					{
						try
						{
							if(itemsub.Attributes["class"] != null && itemsub.Attributes["class"].Value == "ocrx_word")
							{	//Rectangle containing the word
						
								Rectangle rect  = new Rectangle();
	
								string id = itemsub.Attributes["id"].Value;
								// A title such as "bbox 10 20 110 50; x_wconf 93" splits into
								// "bbox 10 20 110 50" and " x_wconf 93".
								string[] valuesc = itemsub.Attributes["title"].Value.Split(';');
								foreach (string val in valuesc)
								{
									val.Trim();
									// Later segments keep their leading space and do not match. A
									// segment shorter than five characters throws, and the catch
									// below ends that word's handling.
									if (val.Substring(0, 5) == "bbox ")
									{
										string[] bboxorgCoords = val.Split(' ');
										if (bboxorgCoords.Length >= 5) // values are positions of margins: left,bottom,right,top (It is NOT width & height)
										{
											// For "bbox 10 20 110 50": X=10, Y=20, Width=110,
											// Height=50. Width holds the right edge, so the box
											// width used below is Width - X = 100 px.
											rect.X = System.Convert.ToInt32(bboxorgCoords[1]);
											rect.Y = System.Convert.ToInt32(bboxorgCoords[2]);
											rect.Width = System.Convert.ToInt32(bboxorgCoords[3]);
											rect.Height = System.Convert.ToInt32(bboxorgCoords[4]);
										}

										float stridea, stridew, stridec;

										// Tries increasing sizes: at step j it measures with the
										// font of size j+1 and, on the first overshoot, draws with
										// entry j-1 (size j). For a 100 px box at 300 dpi the
										// limit is 8.47. If size 9 is the first to exceed it
										// (j=8), the word is drawn at size 8.
										for (int j = 2; j < 128; j++)//128ptos
										{
											string s = "";
											if (PDFFonts.Equals("Latin font - WinAnsiEncoding") || PDFFonts.Equals("Unicode")){
											{
												s = itemsub.InnerText;
												if (bPDFa || PDFFonts.Equals("Unicode"))
												{
													stridea = (float)ttffonts[j].MeasureString(s);
												}
												else
													stridea = (float)fonts[j].MeasureString(s);

												stridew =  px_tomm(rect.Width - rect.X, (float)pw_res);
											}
											// The j == 127 test makes a word that never overshoots
											// be drawn with entry 126, size 127.
											if (stridea > stridew || j == 127)
											{
												if (bPDFa || PDFFonts.Equals("Unicode"))
													pagePDF.Canvas.DrawText(s, ttffonts[j - 1], null, null, px_tomm(rect.X, (float)pw_res), px_tomm(rect.Y, (float)ph_res));
												else
													pagePDF.Canvas.DrawText(s, fonts[j - 1], null, null, px_tomm(rect.X, (float)pw_res), px_tomm(rect.Y, (float)ph_res));
												break;
											}
											}
											else
											{
												string s1 = itemsub.InnerText;
												// The CJK branch applies the same fitting rule using
												// fontscjk.
												stridec = (float)fontscjk[j].MeasureString(s1);

												stridew =  px_tomm(rect.Width - rect.X, (float)pw_res);
												if (stridec > stridew || j == 127)
												{
													pagePDF.Canvas.DrawText(s1, fontscjk[j - 1], null, null, px_tomm(rect.X, (float)pw_res), px_tomm(rect.Y, (float)ph_res));
													break;
												}
											}
										}
									}	
								}
							}
						}
						catch(Exception e)
						{
							Console.WriteLine("Exception populating hocr " + e.Message);
						}
					}
			  // Recursion runs for every child that has children, including word elements, so
			  // nested markup at any depth is reached.
			  if (itemsub.HasChildNodes)
			   populate_hocr(itemsub, pagePDF, pw_res, ph_res);
			}
			return true;
		}

		private static  bool DrawHOCR(PDFPage pagePDF, String srchocr, double pw_res, double ph_res)
		{
			//Open DOM XML document
			System.Xml.XmlReader reader = null;
			System.Xml.XmlDocument doc = null;
			System.Xml.XmlReaderSettings settings = new System.Xml.XmlReaderSettings();
   			settings.ValidationType = System.Xml.ValidationType.None;
   			settings.ProhibitDtd = false; //dtd is required in the HOCR (it has no embedded doctype version of the style)
   			// Without a resolver, the DOCTYPE is parsed but no external DTD is fetched.
   			settings.XmlResolver = null;
			try
			{
				reader = XmlReader.Create(srchocr, settings);
	
				doc = new System.Xml.XmlDocument();
				doc.Load(reader);
			}
			catch(Exception e)
			{
				Console.WriteLine("Exception in DrawHOCR" + e.Message);
			}
 			// If loading failed, doc stays null and populate_hocr returns false with nothing
 			// drawn; DoGeneratePDFt ignores the result.
 			return populate_hocr(doc, pagePDF, pw_res, ph_res);
		}
        
	}
}
