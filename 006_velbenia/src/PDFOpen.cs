/*
 * Opens a PDF with the PDF4NET library into m_doc and retries from a temporary copy when the
 * direct open fails; the finalizer disposes m_doc and deletes that copy.
 */
using System;
using System.IO;
using O2S.Components.PDF4NET;

public class PDFOpen
{
	public PDFDocument m_doc;
    private string tempFile = "";
    /// <summary>
    /// Returns false when the file is missing, with the message in result, or when both opens fail;
    /// the password and load options are used only on the retry.
    /// </summary>
    public bool LoadPdf(string infile, string password, ref string result)
	{
		//Check if file exists.
		if (!System.IO.File.Exists(infile))
		{
			result = "File " + infile + " does not exist.";
			Console.WriteLine(result);
			return false;
		}
        PDFDocumentLoadOptions loadOptions=new PDFDocumentLoadOptions();
        if (password != "")
        {
            loadOptions.UnicodePassword = password;
        }
        loadOptions.LoadFormFields = false;
		try
		{
            m_doc = new PDFDocument(infile);
		}
		catch (Exception ex)
		{
           
            try
            {
                tempFile = System.IO.Path.GetTempFileName();
                // GetTempFileName creates an empty file, so it is deleted first; File.Copy without
                // overwrite would otherwise throw.
                File.Delete(tempFile);
                System.IO.File.Copy(infile, tempFile);
                m_doc = new PDFDocument(tempFile,loadOptions);
            }
            catch (Exception ex2) {
                Console.WriteLine("Error opening copying: {0} - {1} - {2}",  infile,  tempFile, ex2.Message);
                Console.WriteLine("Error opening file: " + infile + ex.Message);
                return false;
            }
		}
        m_doc.SerialNumber = "PDF4NET-SERIAL-NUMBER";
        return true;
    }
    ~PDFOpen() {
        if (m_doc != null)
            m_doc.Dispose();
        if (tempFile != "")
            File.Delete(tempFile);
    }

}
