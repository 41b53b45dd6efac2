/*
 * Classifies PDF files and extracts page images and positioned text from them with the PDF4NET
 * library. CheckIsPdf and CheckIsPdfImage open a file and return a status code. CheckIsPdfImage
 * decides whether the pages look like single full-page images by checking annotations and text
 * colour and by sampling pages through ImageFitCanvas. ExtractImages walks the requested pages,
 * saves each embedded image through ImageUtils, and passes the text runs of single-image pages to
 * ExtractOCR. ExtractOCR cleans the runs with NormalizeOCR, merges them into words and writes
 * hOCR-style spans through AddPalabra.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using O2S.Components.PDF4NET;
using System.Drawing;
using O2S.Components.PDF4NET.Text;
using O2S.Components.PDF4NET.Graphics;
using O2S.Components.PDF4NET.PageObjects;
using PDFFile = O2S.Components.PDF4NET.PDFFile;

namespace velbenia
{
	class ImageExtractor
	{
		/// <summary>
		/// Returns true only when the page holds exactly one extracted bitmap whose aspect ratio
		/// matches the page within 1% of the page height; it also clears the page rotation as a
		/// side effect.
		/// </summary>
		public bool ImageFitCanvas(PDFPage page)
		{
			PDFFile.PDFImportedPage ip = page as PDFFile.PDFImportedPage;
			int imageWidth, imageHeight;
			double pageWidth = ip.Width;
			double pageHeight = ip.Height;
			Bitmap[] images;
			try
			{
				// Any extraction failure counts as "not a full-page image" rather than
				// propagating.
				images = ip.ExtractImages();
			}
			catch (Exception e)
			{
				System.Console.WriteLine("Is not a image {0}", e.Message);
				return false;
			}
			if (images.Length == 1)
			{
				Image img = images[0];
				// Rotation is reset before the page width and height are read for the comparison
				// below.
				if (page.Rotation!= PDFRotationMode.RotateNone)
				{
					page.Rotation = PDFRotationMode.RotateNone;
				}

				imageHeight = img.Height;
				imageWidth = img.Width;
				// Page height the image would need if scaled to the page width; e.g. width 612
				// with a 1700x2200 image gives 612*2200/1700 = 792.
				double hPage = page.Width * img.Height / img.Width;
				// One percent of the page height, truncated to an int; a 792-point page gives
				// 7.92, which becomes 7, so a height difference of up to 7 points still matches.
				int tolerance = (int)(page.Height * 1.0 / 100.0);

				if (Math.Abs(page.Height - hPage) <= tolerance)
				{
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Returns -1 when the file is missing or cannot be loaded, and 1 otherwise; the document
		/// is disposed straight after the load test.
		/// </summary>
		public int CheckIsPdf(String infile)
		{
			if (File.Exists(infile) == false)
			{
				return -1;
			}


			PDFDocument doc;
			PDFDocumentLoadOptions docLoadOptions = new PDFDocumentLoadOptions();
			docLoadOptions.LoadFormFields = false;
			try
			{
				doc = new PDFDocument(infile, docLoadOptions);
			}
			catch (Exception ex)
			{
				System.Console.WriteLine("Exception checking isPdf {0}", ex.Message);
				return -1;
			}
			doc.Dispose();
			return 1;
		}
		/// <summary>
		/// Returns -1 when the file is missing or cannot be opened, 1 when the checks below
		/// classify the document as image pages, and 0 otherwise.
		/// </summary>
		public int CheckIsPdfImage(String infile, String password)
		{
			if (File.Exists(infile) == false)
			{
				return -1;
			}


			PDFDocument doc = null;
			PDFDocumentLoadOptions docLoadOptions = new PDFDocumentLoadOptions();
			if (password != "")
			{
				docLoadOptions.UnicodePassword = password;
			}
			docLoadOptions.LoadFormFields = false;
			String strTempFile = "";

			 try 
             { 
				   // The first attempt loads the file without the load options, so neither the
				   // password nor the form-field setting applies here.
				   doc = new PDFDocument(infile); 
             } 
             catch (Exception e) 
             { 
				  bool bOpened = false;
				  try
                  {
					  // GetTempFileName creates an empty file, which must be deleted so that
					  // File.Copy, which does not overwrite, can succeed.
					  strTempFile = System.IO.Path.GetTempFileName();

					  File.Delete(strTempFile );
					  File.Copy(infile, strTempFile);
					  // The retry opens the copy with the password-bearing options; a non-empty
					  // strTempFile marks the copy for deletion at the end.
					  doc = new PDFDocument(strTempFile, docLoadOptions);
					  bOpened = true;
				  }
				  catch (Exception ec)
                  {
					  System.Console.WriteLine("Error opening copying: {0} - {1} - {2}", infile, strTempFile, ec.Message);
				  }
				  if (!bOpened)
				  {
					  System.Console.WriteLine("Error opening file: " + infile + e.Message);
					  return -1;
				  }
             }


			int isImage = 0;
			doc.SerialNumber = "YOUR-PDF4NET-SERIAL-NUMBER";

			bool bHasComments = false;
			try
			{
				// The outer loop also tests bHasComments, so the scan stops at the first
				// annotation with non-empty Contents. Any document with such an annotation keeps
				// isImage at 0.
				for (int i = 0; i < doc.Pages.Count && !bHasComments; i++)
				{
					PDFPage page = doc.Pages[i];
					if (page.Annotations != null)
					{
						for (int j = 0; j < page.Annotations.Count; j++)
						{
							if (page.Annotations[j].Contents != "")
							{
								bHasComments = true;
								break;
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Errors during the annotation scan are only logged, and the comment flag keeps
				// whatever value it had reached.
				System.Console.WriteLine("Error checking anotations: {0} - {1} - {2}", infile, strTempFile, ex.Message);
			}

			// The first page is tested first; it must fit the canvas, and the creator text must
			// not contain the listed producer string.
			if (!bHasComments)
			{
				// check if it has text itext rendered
				PDFPage p = doc.Pages[0];
				// check if it has been saved by ominpage
				if ((doc.DocumentInformation == null || doc.DocumentInformation.Creator.IndexOf("OmniPage CSDK") <= -1)
					&& ImageFitCanvas(p))
				{

					// Provisionally an image document; any run counted below as dark text resets
					// this to 0.
					isImage = 1;
					// check if it has black text
					PDFTextRunCollection runs = ((PDFFile.PDFImportedPage)p).ExtractTextRuns();
					int nBlackChars = 0;
					if (runs.Count > 0)
					{
						int nBlanks = 0;
						for (int i = 0; i < runs.Count; i++)
						{
							if (runs[i].FillColor != null)
							{
								try
								{
									// A fill that is not RGB throws on this cast and falls through
									// to the gray test. A fill that is neither RGB nor gray still
									// counts as dark text in the inner catch.
									PDFRgbColor color = (PDFRgbColor)runs[i].FillColor;
									if (color.B >= 0 || color.R >= 0 || color.G >= 0)
									{

										nBlackChars++;
									}
									else
									{
										nBlanks++;
									}
								}
								catch (Exception ex)
								{
									System.Console.WriteLine("Exception {0}", ex.Message);
									try
									{
										PDFGrayColor gcolor = (PDFGrayColor)runs[i].FillColor;
										// A gray fill with level zero or above counts as text;
										// only a negative level is left uncounted.
										if (gcolor.G > 0.0)
										{
											nBlackChars++;
										}
										else if (gcolor.G == 0.0)
										{
											nBlackChars++;
										}
									}
									catch (Exception ey)
									{
										System.Console.WriteLine("Exception {0}", ey.Message);
										nBlackChars++;

									}
								}
							}
							else
							{
								nBlanks++;
							}

						}
						// A single counted run is enough to treat the first page as carrying real
						// text.
						if (nBlackChars > 0)
						{
							isImage = 0;
						}

					}
				}

				if (isImage == 1)
				{
					// check if other pages are images
					if (doc.Pages.Count > 1)
					{
						for (int i = 1; i < doc.Pages.Count; i++)
						{
							// Pages are sampled rather than all checked: with at most 10 pages
							// only pages 0 to 2 are tested. With more pages, the index jumps to
							// the last three; for 20 pages that is 0, 1, 2, 17, 18 and 19.
							if (i == 3)
							{
								if (doc.Pages.Count <= 10)
								{
									break;
								}
								i = doc.Pages.Count - 3;
							}
							p = doc.Pages[i];

							// ImageFitCanvas also clears the rotation of each sampled page.
							if (!(ImageFitCanvas(p)))
							{
								// it has at least a page that is not an image
								isImage = 0;
								break;
							}
						}
					}
				}
			}

			doc.Dispose();
			// Removes the temporary copy made when the direct open failed.
			if (strTempFile != "")
			{
				File.Delete(strTempFile);
			}
			return isImage;
		}

		/// <summary>
		/// Saves the images of the selected pages and the text or marker files for each page. It
		/// returns false only when the PDF cannot be loaded, after writing error code 1 to outxml.
		/// </summary>
		public bool ExtractImages(String infile, String outFiles, int extractText, String outxml, String PagesToExtract, bool bExtractOriginalPages, String password)
		{
			String strInfo = "";
			PDFOpen pdfOpen = new PDFOpen();
			if (!pdfOpen.LoadPdf(infile, password, ref strInfo))
			{
				Program.WriteOutXml(1, outxml, strInfo);
				return false;
			}
			PdfInfo pdfInfo = new PdfInfo();
			// Document information is written next to the result file as outxml plus ".info.xml".
			pdfInfo.FillPdfInfo(pdfOpen.m_doc, outxml + ".info.xml");


			// Holds 1-based page numbers as strings. They are consumed from the front when
			// PagesToExtract is non-empty; otherwise npage simply counts up from 0.
			StringCollection strPagestoExtract = PagesToExtractAnalizer.GetPages(PagesToExtract, pdfOpen.m_doc.Pages.Count);

			// Exracted Document onl with theimages
			int npage = 0;		
			int icount = 0;
			while (true)
			{
				// An external process can stop the loop by creating outFiles plus ".end". The
				// marker is removed before the loop stops, so it does not affect a later run.
				if (File.Exists(outFiles + ".end"))
				{
					File.Delete(outFiles + ".end");
					break;
				}

				if (PagesToExtract != "")
				{
					if (strPagestoExtract.Count <= 0)
						break;
					// Converts the 1-based entry to the 0-based index used by Pages.
					npage = Int32.Parse(strPagestoExtract[0]) - 1;
					strPagestoExtract.RemoveAt(0);
				}
				PDFPage p = pdfOpen.m_doc.Pages[npage];
				PDFFile.PDFImportedPage ip = pdfOpen.m_doc.Pages[npage] as PDFFile.PDFImportedPage;
				String file;

				PDFRotationMode rotation = p.Rotation;
				// The original rotation is kept in rotation so it can be restored for the saved
				// PDF copy and passed on to SaveExtractedImage.
				if (rotation != PDFRotationMode.RotateNone)
				{
					p.Rotation = PDFRotationMode.RotateNone;
				}
				Bitmap[] images = null;
				PDFPageObjectCollection pageObjects=null;
				int nimages =0;
				try
				{
					pageObjects = ip.ExtractPageObjects();
					if (pageObjects != null && pageObjects.Count > 0)
					{
						// search images
						for (int nobject = 0; nobject < pageObjects.Count; nobject++)
						{
							if (pageObjects[nobject].ObjectType == PDFPageObjectType.Image)
							{
								nimages++;
							}
						}
					}
					// ExtractImages bitmaps are fetched only when no image page objects were
					// found. When they are, images stays null, and that selects the branch that
					// saves them.
					if (nimages == 0)
					{
						images = ip.ExtractImages();
						nimages = images.Length;
					}

				}
				catch (Exception e)
				{
				   
					// A page whose objects cannot be read is skipped. npage is advanced here
					// because the continue bypasses the increment at the end of the loop.
					Console.WriteLine("Error extracting objects: " + npage + " " + infile + " " + e.Message);
					npage++;
					if (PagesToExtract == "" && npage >= pdfOpen.m_doc.Pages.Count)
					{
						break;
					}
					continue;
				}
				file = outFiles + String.Format("_{0:00000}_{0:00000}.{0:0000}{0:0000}", icount, pdfOpen.m_doc.Pages.Count, npage, 0);

				 // Save original page without changes
				if (bExtractOriginalPages && nimages==1)
				{
					int isText = 0;
					// The saved copy is named with suffix _1 when the page has any text runs and
					// _0 otherwise.
					if (ip.ExtractTextRuns().Count > 0)
					{
						isText = 1;
					}
					PDFDocument doc = new PDFDocument();
					doc.SerialNumber = "YOUR-PDF4NET-SERIAL-NUMBER";
					// The page rotation is restored before the page is added, so the copy keeps
					// its original orientation.
					p.Rotation = rotation;
					doc.Pages.Add(p);
					String fileOut = String.Format("{0}_{1}.pdf", file, isText);
					doc.Save(fileOut);
				}

				// SaveExtractedImage may update these through ref. The values left by the last
				// saved image are the ones passed to ExtractOCR.
				int hResolution = 200; // default
				int vResolution = 200;

				// The bitmaps of ExtractImages are fetched only when no image object was found, and
				// then they are saved.
				if (images == null && pageObjects != null && pageObjects.Count > 0)
				{
					// search images
					for (int nobject = 0; nobject < pageObjects.Count; nobject++)
					{
						PDFPageObject po = (PDFPageObject)pageObjects[nobject];
						if (po.ObjectType == PDFPageObjectType.Image)
						{
							hResolution = 200; // default
							vResolution = 200;
							try
							{
								PDFImagePageObject pdfimagePageObject = (PDFImagePageObject)po;
								Image image = pdfimagePageObject.Image;
								file = outFiles + String.Format("_{0:00000}_{0:00000}.{0:0000}{0:0000}", icount, pdfOpen.m_doc.Pages.Count, npage, nobject);
								File.Delete(file);
							
								// Negative bounds mean the image is drawn mirrored. Rotate180FlipX
								// alone flips vertically, FlipX alone flips horizontally, and the
								// two together give a 180-degree rotation.
								if (pdfimagePageObject.PDFBounds.Height < 0.0 && pdfimagePageObject.PDFBounds.Width < 0)
								{
									image.RotateFlip(RotateFlipType.Rotate180FlipX);
									image.RotateFlip(RotateFlipType.RotateNoneFlipX);
								}
								else if (pdfimagePageObject.PDFBounds.Height < 0.0)
								{
									image.RotateFlip(RotateFlipType.Rotate180FlipX);

								}
								else if (pdfimagePageObject.PDFBounds.Width < 0.0)
								{
									image.RotateFlip(RotateFlipType.RotateNoneFlipX);
								}

								ImageUtils im = new ImageUtils();
								im.SaveExtractedImage(ip, image, rotation, ref hResolution, ref vResolution, nimages, npage, nobject, file);
								icount++;
								image.Dispose();
								// On pages with several images, each image also gets an empty
								// _NoOCR.html marker, because no text is extracted for them.
								if (nimages > 1 && extractText == 1)
								{
									StreamWriter htmlfile = new StreamWriter(file + "_NoOCR.html");
									htmlfile.Close();
								}
							}
							catch (Exception e)
							{
                                Console.WriteLine("Exception: page {0}  image {1} - {2}", npage, nobject, e.Message);
							}
						}
					}
				}
				else
				{

					// This branch always has a bitmap array here, because images is assigned
					// whenever no image objects were counted.
					for (int nimage = 0; nimage < images.Length; nimage++)
					{
						Image image = images[nimage];
						file = outFiles + String.Format("_{0:00000}_{0:00000}.{0:0000}{0:0000}", icount, pdfOpen.m_doc.Pages.Count, npage, nimage);
						File.Delete(file);
						ImageUtils im = new ImageUtils();
						im.SaveExtractedImage(ip, image, rotation, ref hResolution, ref vResolution, nimages, npage, nimage, file);
						icount++;
						if (nimages > 1 && extractText == 1)
						{
							StreamWriter htmlfile = new StreamWriter(file + "_NoOCR.html");
							htmlfile.Close();
						}
					}
				}
				// Text is extracted only for single-image pages. file holds the name of the last
				// image saved, so the HTML output sits next to that image.
				if (nimages == 1 && extractText == 1)
				{
					ExtractOCR(ip, file, hResolution, vResolution);
				}
				else
				{
					StreamWriter htmlfile = new StreamWriter(file + "_NoOCR.html");
					htmlfile.Close();
				}
				npage++;
				if (PagesToExtract == "" && npage >= pdfOpen.m_doc.Pages.Count)
				{
					break;
				}
			}
			return true;
		}

		// Quizás no haga falta corregir las cordenadas, ya que pdf4net me devolverá las mismas coordenadas que un escáner
		public void NormalizeOCR(ref PDFTextRunCollection runs)
		{
			try
			{
				for (int i = 0; i < runs.Count; i++)
				{
					PDFTextRun run = (PDFTextRun)runs[i];

					// debug I think there is a bug in pdf4net, the bottom coordinate is upside down
					if (run.DisplayBounds != null && run.PDFBounds.LLY < 0.0 && run.PDFBounds.URY < 0.0)
					{
						// Swaps the absolute values, so LLY=-700 and URY=-710 become URY=700 and
						// LLY=710.
						double ntmp = Math.Abs(run.PDFBounds.URY);
						run.PDFBounds.URY = Math.Abs(run.PDFBounds.LLY);
						run.PDFBounds.LLY = ntmp;
					}


					double fontSize = run.ScaledFontSize;
					if (fontSize < 0)
					{
						// Scaled font size can be negative, for example on flipped text, so its
						// magnitude is used as the height limit.
						fontSize = fontSize * (-1);
					}
					// pdf4net has some problems calculating sizes with
					// orientation = 0
					if (run.DisplayBounds != null && run.DisplayBounds.Height > fontSize * 2)
					{
						// Keeps the bottom edge while cutting the height: Top 100, Height 40 and
						// font 12 become Top 128 and Height 12, so the bottom stays at 140.
						run.DisplayBounds.Top = run.DisplayBounds.Height + run.DisplayBounds.Top - fontSize;

						run.DisplayBounds.Height = fontSize;
						run.PDFBounds.Height = fontSize;

						for (int j = 0; j < run.Glyphs.Count; j++)
						{
							PDFGlyph glyph = (PDFGlyph)run.Glyphs[j];
							if (glyph.DisplayBounds != null && glyph.DisplayBounds.Height > fontSize * 2)
							{
								glyph.DisplayBounds.Top = glyph.DisplayBounds.Height + glyph.DisplayBounds.Top - fontSize;

								glyph.DisplayBounds.Height = fontSize;
								glyph.PDFBounds.Height = fontSize;

							}

						}


					}

					// debug I think there is a bug in pdf4net, the bottom coordinate is upside down
					for (int j = 0; j < run.Glyphs.Count; j++)
					{
						PDFGlyph glyph = (PDFGlyph)run.Glyphs[j];
						if (glyph.DisplayBounds != null && glyph.PDFBounds.LLY < 0.0 && glyph.PDFBounds.URY < 0.0)
						{
							double ntmp = Math.Abs(glyph.PDFBounds.URY);
							glyph.PDFBounds.URY = Math.Abs(glyph.PDFBounds.LLY);
							glyph.PDFBounds.LLY = ntmp;
							// The display top is moved to the swapped lower coordinate, so the
							// screen box follows the corrected PDF box.
							glyph.DisplayBounds.Top = ntmp;
						}
					}

				}
			}
			catch (Exception ex)
			{
				System.Console.WriteLine("Error Normalizing Text {0}", ex.Message);
			}
		}
		/// <summary>
		/// Writes file.html with one span per detected word. When there are no runs, or no word
		/// survives the filters, it writes an empty file_NoOCR.html marker instead.
		/// </summary>
		public void ExtractOCR(PDFFile.PDFImportedPage ip, String file, int hResolution, int vResolution)
		{
			PDFTextRunCollection runs = ip.ExtractTextRuns();
			NormalizeOCR(ref runs);

			if (runs.Count < 1)
			{
				// No noración
				StreamWriter htmlfile = new StreamWriter(file + "_NoOCR.html");
				htmlfile.Close();
				return;
			}

			int nWord = 0;
			using (StreamWriter writer = new StreamWriter(file + ".html", false, System.Text.Encoding.UTF8))
			{

				writer.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
				writer.WriteLine("<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Transitional//EN\"");
				writer.WriteLine("\t\"http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd\">");
				writer.WriteLine("<html xmlns=\"http://www.w3.org/1999/xhtml\" xml:lang=\"en\" lang=\"en\">");
				writer.WriteLine("<head>");
				writer.WriteLine("<title></title>");
				writer.WriteLine("\t<meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\" />");
				writer.WriteLine("\t<meta name='ocr-system' content='belsavo_ascii2hocr'/>");
				writer.WriteLine("\t<meta name='ocr-capabilities' content='ocr_page ocrx_word'/>");
				writer.WriteLine("</head>");
				writer.WriteLine("<body>");


				// The page bbox is written in PDF points, while word boxes are converted to pixels
				// at the given resolution.
				writer.WriteLine("<div class='ocr_page' id='page_1' title='bbox 0 0 {0} {1}; ppageno 0'>", Convert.ToInt32(ip.Width), Convert.ToInt32(ip.Height));
				int nFillColor = 0;
				int nblank = 0;
				for (int i = 0; i < runs.Count; i++)
				{
					if (runs[i].FillColor != null)
					{
						nFillColor++;
					}
					else
					{
						nblank++;
					}
				}

				for (int i = 0; i < runs.Count; i++)
				{
					// workaround there is a bug with itext
					if (runs[i].DisplayBounds == null
						|| runs[i].DisplayBounds.Height > 50000
						|| runs[i].DisplayBounds.Width > 50000
						|| runs[i].DisplayBounds.Left > 50000
						|| runs[i].DisplayBounds.Top > 50000)
					{
						continue;
					}
					// A run matching the previous one in rounded position, size and text is
					// emitted only once.
					if (i > 0 && runs[i].DisplayBounds != null && runs[i - 1].DisplayBounds != null
						&& Math.Round(runs[i].DisplayBounds.Left) == Math.Round(runs[i - 1].DisplayBounds.Left)
						&& Math.Round(runs[i].DisplayBounds.Top) == Math.Round(runs[i - 1].DisplayBounds.Top)
						&& Math.Round(runs[i].DisplayBounds.Height) == Math.Round(runs[i - 1].DisplayBounds.Height)
						&& Math.Round(runs[i].DisplayBounds.Width) == Math.Round(runs[i - 1].DisplayBounds.Width)
						&& runs[i].Text == runs[i - 1].Text)
					{
						// Duplicate remove it
						continue;
					}

					if (runs[i].FontName == "AdobeSansMM" && runs[i].FontEncoding == null)
					{
						continue;
					}

					// Glyphs of the current run, and of any following runs merged into it, are
					// collected into allglyphs. i advances past each merged run so it is not
					// emitted twice.
					List<PDFGlyph> allglyphs = new List<PDFGlyph>();
					double sx = runs[i].PDFBounds.LLX;
					double sy = runs[i].PDFBounds.LLY;
					double ex = runs[i].PDFBounds.URX;
					double ey = runs[i].PDFBounds.URY;
					PDFTextRun current;
					while (true)
					{
						current = (PDFTextRun)runs[i];

						int j;
						for (j = 0; j < current.Glyphs.Count; j++)
						{
							allglyphs.Add((PDFGlyph)current.Glyphs[j]);
						}

						// Merging stops once i + 2 reaches the run count, so a run is joined to
						// its successor only when a further run follows.
						if (runs.Count <= i + 2)
							break;

						PDFTextRun next = (PDFTextRun)runs[i + 1];

						// bug check orientation
						if (current.Orientation != next.Orientation)
						{
							break;
						}

						if (Math.Abs(current.FontSize) != Math.Abs(next.FontSize))
						{
							break;
						}
						//3Y cuando está en vertical el width no me sirve de nada...
						PDFGlyph currentLastglyph = ((PDFGlyph)current.Glyphs[current.Glyphs.Count - 1]);
						// A trailing space without bounds is passed over, so the gap is measured
						// from the last visible glyph.
						if (currentLastglyph.DisplayBounds == null && currentLastglyph.Text == " " && current.Glyphs.Count > 1)
						{
							currentLastglyph = ((PDFGlyph)current.Glyphs[current.Glyphs.Count - 2]);
						}
						// A colon, in either ASCII or full-width form, always ends the merge, so
						// what follows it starts a new group.
						if (currentLastglyph.DisplayBounds == null
							|| currentLastglyph.Text == ":"
							|| currentLastglyph.Text == "：")
						{
							break;
						}
						// A glyph more than three times wider than it is tall is narrowed to its
						// height before measuring the gap, and this change stays on the glyph.
						if (currentLastglyph.DisplayBounds.Width > currentLastglyph.DisplayBounds.Height * 3)
						{
							currentLastglyph.DisplayBounds.Width = currentLastglyph.DisplayBounds.Height;
						}

						PDFGlyph nextFirstglyph = ((PDFGlyph)next.Glyphs[0]);
						if (nextFirstglyph.DisplayBounds == null)
						{
							break;
						}
						// Dx is the horizontal gap from the end of the current run to the start of
						// the next.
						double Dx = nextFirstglyph.DisplayBounds.Left - (currentLastglyph.DisplayBounds.Left + currentLastglyph.DisplayBounds.Width);
						// Runs merge only when their tops differ by less than 1.5 and Dx is
						// between -2 and 20% of the font size, with no space at the join; at font
						// size 10, a gap of 2 or more splits them.
						if (Math.Abs(nextFirstglyph.DisplayBounds.Top - currentLastglyph.DisplayBounds.Top) >= 1.5
							|| Dx < -2
							|| Dx >= Math.Abs(current.ScaledFontSize) - Math.Abs(current.ScaledFontSize) * 0.8
							|| nextFirstglyph.Text == " "
							|| currentLastglyph.Text == " "
							)
						{
							break;
						}

						ex = next.PDFBounds.URX;

						i++;
					}

					String noText = "";
					double advance = 0;
					// For these monospaced font names, advance becomes the measured width of "a"
					// at the scaled font size in pixels. It is then used to rebuild glyph
					// positions from sx.
					if ((current.FontName == "CourierNew" || current.FontName == "Courier New" || current.FontName == "Courier,New" || current.FontName == "Courier,NewBold"))
					{
						Graphics g = Graphics.FromImage(new Bitmap(1, 1));
						Font font = new Font(FontFamily.GenericMonospace, (float)Math.Abs(current.ScaledFontSize), GraphicsUnit.Pixel);
						SizeF size = g.MeasureString("a", font, new PointF(0f, 0f), StringFormat.GenericTypographic);

						advance = size.Width;
						//Just a test with courier, other fonts might need another format
						g.Dispose();
					}
					for (int nchar = 0; nchar < allglyphs.Count; nchar++)
					{

						PDFGlyph glyph = allglyphs[nchar];
						if (glyph.DisplayBounds != null
							&& glyph.Text != "\u00A0"
							&& glyph.Text != " "
						&& glyph.Text != "³")
						{

							double txT;
							double tyT;
							double bxT;
							double byT;

							String strWord = "";

							// For 90-degree text the glyph box is rotated: height extends along x
							// and width extends up from Top.
							if (current.Orientation == 90)
							{
								txT = glyph.DisplayBounds.Left;
								tyT = glyph.DisplayBounds.Top - glyph.DisplayBounds.Width;
								bxT = glyph.DisplayBounds.Left + glyph.DisplayBounds.Height;
								byT = glyph.DisplayBounds.Top;
							}
							else
							{
								txT = glyph.DisplayBounds.Left;
								tyT = glyph.DisplayBounds.Top;
								bxT = glyph.DisplayBounds.Left;
								byT = glyph.DisplayBounds.Top + glyph.DisplayBounds.Height;
							}

							// A zero-height glyph gets a box one font size tall above its top.
							if (glyph.DisplayBounds.Height == 0)
							{
								tyT = glyph.DisplayBounds.Top - Math.Abs(current.FontSize);
							}


							bool adjusted = false;
							// With a monospace advance, a glyph whose left edge is more than 2 off
							// nchar times its width is repositioned at sx + advance * nchar. Each
							// later glyph in the word then adds one advance.
							if (advance > 0 && Math.Abs(nchar * glyph.DisplayBounds.Width - glyph.DisplayBounds.Left) > 2)
							{

								txT = advance * nchar + sx;
								bxT = txT;
								adjusted = true;
							}

							// Consumes glyphs from nchar into strWord until a visible space,
							// non-breaking space or "³" ends the word. nchar is left on the
							// separator, so the outer loop's increment steps past it.
							for (int iword = nchar; iword < allglyphs.Count; iword++)
							{
								glyph = allglyphs[iword];
								if (glyph.DisplayBounds != null)
								{
									if (glyph.Text == "\u00A0"
										|| glyph.Text == " " 
										|| glyph.Text == "³")
									{
										break;
									}
									strWord += glyph.Text;
									if (adjusted)
									{
										bxT += advance;
									}
									else
									{
										if (current.Orientation == 90)
										{
											// orientation 90
											tyT = glyph.DisplayBounds.Top - glyph.DisplayBounds.Width;

										}
										else
										{
											// orientation = 0
											bxT = glyph.DisplayBounds.Left + glyph.DisplayBounds.Width;
										}
									}
									nchar++;
								}
								else
								{
									if (glyph.Text == "\u00A0"
										|| glyph.Text == " "
									   || glyph.Text == "³")
									{
										bool bOk = true;
										// A separator without bounds ends the word only when the
										// gap between its neighbours is at least 20% of the font
										// size; a narrower gap is treated as part of the word.
										if (iword > 0
											&& iword < allglyphs.Count - 1
											&& allglyphs[iword - 1].DisplayBounds != null
											&& allglyphs[iword + 1].DisplayBounds != null)
										{

											PDFGlyph gNext = allglyphs[iword + 1];
											PDFGlyph gPrevious = allglyphs[iword - 1];
											if (gNext.DisplayBounds.Left - (gPrevious.DisplayBounds.Left + gPrevious.DisplayBounds.Width)
												< Math.Abs(current.ScaledFontSize) - Math.Abs(current.ScaledFontSize) * 0.8)
											{
												// keep searching is not a space
												bOk = false;
											}
										}
										if (bOk)
										{
											break;
										}

									}
								}
							}
							noText = "";
							if (strWord == "")
								continue;
							// textos nulos
							if (strWord.Length > 5)
							{
								String strWordAux = strWord.TrimStart();
								strWordAux = strWordAux.TrimEnd();
								String strCurrentChar = strWordAux.Substring(0, 1);
								if ((!Char.IsDigit(strWordAux, 0) && strWordAux.Replace(strCurrentChar, "") == "")
									|| (strWordAux.Length > 30 && strWordAux.IndexOf(' ') < 0 && strWordAux.ToCharArray().Distinct().ToArray().Length < strWordAux.Length / 7))
								{
									continue;
								}
							}

							// workaround courier is not properly off with some few pixels
							if (current.FontName == "GlyphLessFont")
								bxT -= (((bxT - txT) * 50) / 100);


							double angle = current.Orientation;
							AddPalabra(strWord, writer, txT, tyT, bxT, byT, hResolution, vResolution, ref nWord, ref angle);

						}
						else
						{
							noText = noText + glyph.Text;
						}

					}
				}
				writer.WriteLine("</div>");
				writer.WriteLine("</body>");
				writer.WriteLine("</html>");
				writer.Close();
			}

			// When every run was filtered out, the empty HTML file is replaced by the _NoOCR
			// marker.
			if (nWord == 0)
			{
				File.Delete(file + ".html");
				StreamWriter htmlfile = new StreamWriter(file + "_NoOCR.html");
				htmlfile.Close();
			}
		}



		/// <summary>
		/// Points are 1/72 inch, so 72 points at 200 dpi give 200 pixels.
		/// </summary>
		static private Int32 PdfPtToPx(double pdfpt, int resolution)
		{
			return Convert.ToInt32((float)pdfpt / (float)72 * resolution);
		}
		/// <summary>
		/// Inverse of PdfPtToPx: 200 pixels at 200 dpi give 72 points.
		/// </summary>
		static private float PxToPdfPt(double px, int resolution)
		{
			return (float)(px / resolution * 72);
		}

		/// <summary>
		/// Writes one word span with its box converted to pixels, the text XML-encoded and a fixed
		/// confidence of 100. Angle 90 adds R_LEFTTEXT and 270 or -90 adds R_RIGHTTEXT; nWord gives
		/// each span a unique id.
		/// </summary>
		static void AddPalabra(String strPalabra, StreamWriter writer, double x, double y, double sx, double sy, int hResolution, int vResolution, ref int nWord, ref double angle)
		{
			strPalabra = XmlTextEncoder.Encode(strPalabra);
			String rotationInfo = "";
			if ((angle == 90))
			{
				rotationInfo = "; R_LEFTTEXT";
			}
			else if (angle == 270 || angle == -90)
			{
				rotationInfo = "; R_RIGHTTEXT";
			}

			writer.WriteLine("\t\t<span class='ocrx_word' id='word_{0}' title=\"bbox {1} {2} {3} {4}; x_wconf 100{6}\">{5}</span>",
				nWord, PdfPtToPx(x, hResolution), PdfPtToPx(y, vResolution), PdfPtToPx(sx, hResolution), PdfPtToPx(sy, vResolution),
				strPalabra, rotationInfo);
			nWord++;
		}
	}
}
