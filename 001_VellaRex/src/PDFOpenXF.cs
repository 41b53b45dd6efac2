/*
 * Opens a PDF with the Xfinium library, either as a PdfFixedDocument or as a lower-level PdfFile.
 * The password argument may hold several candidates joined by "**SPLIT**"; they are tried in
 * order, and then the file is tried with no password. A failure other than a rejected password is
 * retried once on a copy of the file in a temp location. The loaded document, the open stream and
 * the temp path live in fields, and the finalizer releases the stream and the temp copy.
 */
using System;
using System.IO;
using Xfinium.Pdf;
using Xfinium.Pdf.Core;


public class PDFOpenXF
{

    /// <summary>
    /// Set by LoadPDFFixedDocument; stays null until a load succeeds.
    /// </summary>
    public PdfFixedDocument m_PdfFixedDoc = null;
    public PdfFile m_PdfFile = null;

    /// <summary>
    /// Set by LoadPDFFixedDocument only: 1 when the file is missing, 2 when it cannot be opened at
    /// all, and 3 when every candidate and the empty password were rejected.
    /// </summary>
    public int lastErrorCode;

    public bool LoadPDFFixedDocument(string infile, string password, ref string result)
    {

        if (File.Exists(infile) == false)
        {
            result = "File " + infile + " does not exist.";
            Console.WriteLine(result);
            lastErrorCode = 1;
            return false;
        }

        // Empty pieces are dropped, so "a**SPLIT****SPLIT**b" yields two candidates, "a" and "b".
        string[] contrasenhas = password.Split(new string[] { "**SPLIT**" }, StringSplitOptions.RemoveEmptyEntries);
        int nContrasenha = 0;

        while (true)
        {

            try
            {
                if (password == "")
                {
                    m_PdfFixedDoc = new PdfFixedDocument(infile);
                }
                else
                {
                    // When all candidates are used up, the password is cleared and the loop opens
                    // the file without one. A password made only of separators has no candidates
                    // and reaches this case at once.
                    if (nContrasenha > contrasenhas.GetUpperBound(0))
                    {
                        password = "";
                        continue;
                    }
                    else {
                        m_PdfFixedDoc = new PdfFixedDocument(infile, contrasenhas[nContrasenha]);
                    }
                }
            }
            catch (Exception x)
            {
                // A rejected password is recognised only by the text of the exception message.
                if (x.Message.IndexOf("Invalid password") > -1 || x.Message.IndexOf("Invalid PDF password.") > -1)
                {
                    // With candidates "a" and "b": "a" fails and the index becomes 1, then "b"
                    // fails and the index becomes 2. The range check above then clears the
                    // password, and a rejection with no password ends here with code 3.
                    if ((password != "") && (nContrasenha <= contrasenhas.GetUpperBound(0)))
                    {
                        nContrasenha++;
                        continue;
                    }
                    else
                    {
                        lastErrorCode = 3;
                        Console.WriteLine("Invalid password: " + infile + x.Message);
                        return false;
                    }
                }

                try
                {
                    // GetTempFileName creates an empty file, so it is deleted first; File.Copy
                    // does not overwrite an existing file.
                    tempFile = System.IO.Path.GetTempFileName();
                    File.Delete(tempFile);
                    File.Copy(infile, tempFile);

                    if (password == "")
                    {
                        m_PdfFixedDoc = new PdfFixedDocument(tempFile);
                    }
                    else
                    {
                        // This retry uses the candidate that was just tried.
                        m_PdfFixedDoc = new PdfFixedDocument(tempFile, contrasenhas[nContrasenha]);
                    }
                    return true;
                }
                catch (Exception e2)
                {
                    Console.WriteLine("Error opening copying: {0} - {1} - {2}", infile, tempFile, e2.Message);

                }

                // Only when the copy fails too, the method reports code 2 and false.
                Console.WriteLine("Error opening file: " + infile + x.Message);
                lastErrorCode = 2;
                return false;
            }

            // Reached only when the constructor succeeded on the original file.
            break;
        }

        return true;

    }


    /// <summary>
    /// Stays open while m_PdfFile reads from it and is disposed in the finalizer.
    /// </summary>
    private FileStream instream = null;



    /// <summary>
    /// Runs the same candidate loop as LoadPDFFixedDocument but reads through a FileStream that
    /// allows shared reading. It reports failure only through its return value and the console, and
    /// sets result only when the file is missing.
    /// </summary>
    public bool LoadPDFFile(string infile, string password, ref string result)
    {
        if (File.Exists(infile) == false)
        {
            result = "File " + infile + " does not exist.";
            Console.WriteLine(result);
            return false;
        }
        string[] contrasenhas = password.Split(new string[] { "**SPLIT**" }, StringSplitOptions.RemoveEmptyEntries);
        int nContrasenha = 0;

        while (true)
        {
            try
            {
                instream = new FileStream(infile, FileMode.Open, FileAccess.Read, FileShare.Read);
                if (password == "")
                { 
                    m_PdfFile = new PdfFile(instream);
                }
                else
                {
                    if (nContrasenha > contrasenhas.GetUpperBound(0)) {
                        password = "";
                        continue;
                    } else { 
                    m_PdfFile = new PdfFile(instream, contrasenhas[nContrasenha]);
                }
                }
            }
            catch (Exception x)
            {
                // With no password set, every exception, a password rejection included, goes on to
                // the temp-copy retry.
                if (password != "")
                { //hay que comprobar quo ha fallado por contrasenha
                    if (x.Message.IndexOf("Invalid password") > -1 || x.Message.IndexOf("Invalid PDF password.") > -1)
                    {
                        if (nContrasenha > contrasenhas.GetUpperBound(0))
                        {
                            return false;
                        }
                        else
                        {
                            nContrasenha++;
                            continue;
                        }
                    }
                }
                try
                {
                    if (instream != null)
                    {
                        // Closes the stream on the original file before a new one is opened on the
                        // copy.
                        instream.Dispose();
                    }

                    tempFile = System.IO.Path.GetTempFileName();
                    File.Delete(tempFile);
                    File.Copy(infile, tempFile);
                    
				    instream = new FileStream(tempFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                    if (password == "")
                    {
                        m_PdfFile = new PdfFile(instream);
                    }
                    else
                    {
                        m_PdfFile = new PdfFile(instream, contrasenhas[nContrasenha]);
                    }
                    return true;
                }
                catch (Exception e2)
                {
                    Console.WriteLine("Error opening copying: {0} - {1} - {2}", infile, tempFile, e2.Message);
                    
                }
            

                Console.WriteLine("Error opening file: " + infile + x.Message);
                return false;
            }

            break;
        }

        return true;

    }

    /// <summary>
    /// Holds only the most recent temp copy made by either loader, and is empty when no copy was
    /// made.
    /// </summary>
    private string tempFile = "";

    /// <summary>
    /// Runs only at garbage collection, so the temp copy stays on disk until then.
    /// </summary>
    ~PDFOpenXF()
    {
        if (instream != null)
        {
            instream.Dispose();
        }
        if (tempFile != "")
        {
            File.Delete(tempFile);
        }

    }


}
