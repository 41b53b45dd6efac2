/*
 * Opens a PDF through the PDF4NET library in one of two object models, trying a list of passwords
 * and falling back to a temporary copy of the file when the original fails to open for other
 * reasons. Passwords arrive as one string separated by **SPLIT**; each is tried in turn, then the
 * file is tried with no password. The loaded document stays in a public field. The finalizer
 * disposes the last stream and deletes the last temporary copy.
 */
using System;
using System.IO;
using O2S.Components.PDF4NET;
using O2S.Components.PDF4NET.Core;


public class PDFOpen
{
  public PDFFixedDocument m_PdfFixedDoc;
  public PDFFile m_PdfFile;
  /// <summary>
  /// Path of the temporary copy made by the fallback; the finalizer deletes it when set.
  /// </summary>
  string tempFile = "";
  /// <summary>
  /// Stream behind m_PdfFile, held open for the life of this object and disposed by the finalizer.
  /// </summary>
  FileStream instream;
  /// <summary>
  /// 1 means the file is missing, 2 means opening failed even from a copy, 3 means no password
  /// worked; only LoadPDFFixedDocument sets it.
  /// </summary>
  public int lastErrorCode;
  /// <summary>
  /// Fills m_PdfFixedDoc; result is set for a missing file or an open error, but not for a password
  /// failure.
  /// </summary>
  public bool LoadPDFFixedDocument(string infile, string password, ref string result)
  {
    //Check if file exists
    if (!File.Exists(infile))
    {
      result = "File " + infile + " does not exist.";
      Console.WriteLine(result);
      lastErrorCode = 1;
      return false;
    }
    PDFDocumentFeatures features = new PDFDocumentFeatures();
    //This feature must be false since it take a long time to open in come cases 
    features.EnableDocumentFormFields = false;

    // Example: "a**SPLIT**b" tries "a", then "b", then no password; an empty string gives an empty
    // array and a direct open without a password.
    string[] apasswords = password.Split(new string[] { "**SPLIT**" }, StringSplitOptions.RemoveEmptyEntries);
    int myPasswordPos = 0; //Tryings
    while (true)
    {
      try
      {
        //open document
        if (password == "")
        {
          m_PdfFixedDoc = new PDFFixedDocument(infile);
        }
        else
        {
          // Once every listed password has failed, the loop retries with no password.
          if (myPasswordPos > apasswords.GetUpperBound(0))
          {
            //Retry without password
            password = "";
            continue;
          }
          m_PdfFixedDoc = new PDFFixedDocument(infile, apasswords[myPasswordPos]);
        }
      }
      catch (Exception oe)
      {
        // A password error moves on to the next password; if the no-password try also fails this
        // way, the load ends with code 3.
        if ((oe.Message.IndexOf("Invalid password") > -1) || (oe.Message.IndexOf("Invalid PDF password.") > -1))
        {
          if (password != "")
          {
            if (myPasswordPos <= apasswords.GetUpperBound(0))
            {
              myPasswordPos++;
              continue;
            }
          }
          lastErrorCode = 3;
          Console.WriteLine("Invalid password: " + infile + oe.Message);
          return false;
        }

        result = "Error opening file: " + infile + " " + oe.Message;
        try
        {
          // GetTempFileName creates an empty file, which is deleted so File.Copy can write to that
          // name.
          tempFile = Path.GetTempFileName();
          File.Delete(tempFile);
          File.Copy(infile, tempFile);
          //Open
          if (password == "")
          {
            // Only this fallback passes the features that turn form fields off.
            m_PdfFixedDoc = new PDFFixedDocument(tempFile, features);
          }
          else
          {
            m_PdfFixedDoc = new PDFFixedDocument(tempFile, apasswords[myPasswordPos], features);
          }
          return true;
        }
        catch (Exception oe1)
        {
          result = "Error opening file: " + infile + " " + oe1.Message;
        }
        Console.WriteLine(result);
        lastErrorCode = 2;
        return false;
      }
      break;
    }
    return true;
  }

  /// <summary>
  /// Same password order and copy fallback as above, but reads through a shared-read FileStream
  /// into m_PdfFile, and it never sets lastErrorCode.
  /// </summary>
  public bool LoadPDFFile(string infile, string password, ref string result)
  {
    //Check if file exists
    if (!File.Exists(infile))
    {
      result = "File " + infile + " does not exist.";
      Console.WriteLine(result);
      return false;
    }
    string[] apasswords = password.Split(new string[] { "**SPLIT**" }, StringSplitOptions.RemoveEmptyEntries);
    int myPasswordPos = 0; //Tryings
    while (true)
    {
      try
      {
        instream = new FileStream(infile, FileMode.Open, FileAccess.Read, FileShare.Read);
        //open document
        if (password == "")
        {
          m_PdfFile = new PDFFile(instream);
        }
        else
        {
          if (myPasswordPos > apasswords.GetUpperBound(0))
          {
            //Retry without password
            password = "";
            continue;
          }
          m_PdfFile = new PDFFile(instream, apasswords[myPasswordPos]);
        }
      }
      catch (Exception oe)
      {
        // "Invalid password" counts as a password error only while a password is in use; the exact
        // "Invalid PDF password." message always counts.
        if (((password != "") && (oe.Message.IndexOf("Invalid password") > -1)) ||
          (oe.Message.IndexOf("Invalid PDF password.") > -1))
        {
          //password error
          if (myPasswordPos > apasswords.GetUpperBound(0))
          {
            //if no more password return
            return false;
          }
          myPasswordPos++;
          continue;
        }
        //open thru a file copy
        try
        {
          // The stream that failed is disposed before the copy is opened in its place.
          if (instream != null)
          {
            instream.Dispose();
          }
          tempFile = Path.GetTempFileName();
          File.Delete(tempFile);
          File.Copy(infile, tempFile);
          instream = new FileStream(tempFile, FileMode.Open, FileAccess.Read, FileShare.Read);
          //Open
          if (password == "")
          {
            m_PdfFile = new PDFFile(instream);
          }
          else
          {
            m_PdfFile = new PDFFile(instream, apasswords[myPasswordPos]);
          }
          return true;
        }
        catch (Exception oe1)
        {
          Console.WriteLine("Error opening copying: {0} - {1} - {2}", infile, tempFile, oe1.Message);
        }

        Console.WriteLine("Error opening file: " + infile + oe.Message);
        return false;
      }
      break;
    }

    return true;
  }
  ~PDFOpen()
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
