/*
 * Appends timestamped lines to a daily file under a per-process folder and echoes every message to
 * the console. The constructor decides once whether file logging is on: only if that folder
 * already exists, otherwise WriteLog just prints. Each line carries the current process id and the
 * namespace.method given to the constructor.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace CreateLogFiles
{

	/// Write information into system log
	public class LogFile
	{
		string sLogFormat;
		string sErrorTime;
		string sLogFile;
		string sLogDir = "c:\\BelsavoScanLog\\";
    bool bWriteLog = true;

		public LogFile(string sProcess, string sNameSpace, string sMethod)
		{
      //log directory
      if (!Directory.Exists(sLogDir + sProcess))
      {
        bWriteLog = false;
        return;
      }

			sLogFormat = " [" + System.Diagnostics.Process.GetCurrentProcess().Id.ToString() + "] ==> " + sNameSpace + "." + sMethod + "   -   ";

			string sYear= DateTime.Now.Year.ToString();
			string sMonth = DateTime.Now.Month.ToString(); 
			string sDay= DateTime.Now.Day.ToString();

			sErrorTime = sYear + sMonth + sDay;

			sLogFile = sLogDir + sProcess + "\\" + DateTime.Now.ToString("yyyyMMdd") + ".log";

			// From here on sLogDir has no trailing backslash, so WriteLog adds one; when logging
			// is off it keeps the base path, which GetDir then returns.
			sLogDir = sLogDir + sProcess;
		}

		public void WriteLog(string sErrMsg)
		{
            Console.WriteLine(sErrMsg);
            if (!bWriteLog)
            {
                return;
            }
			try
			{
				// The time and the daily file are those of the write.
				sLogFile = sLogDir + "\\" + DateTime.Now.ToString("yyyyMMdd") + ".log";
				// Append mode creates the day's file on its first write; a failure to open or
				// write is swallowed so the caller carries on.
				StreamWriter sw = new StreamWriter(sLogFile, true);
				sw.WriteLine(DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + sLogFormat + sErrMsg);
				sw.Flush();
				sw.Close();
			}
			catch
			{
				//do not show error
			}
		}

    public bool IsLogActive()
    { return bWriteLog; }
    public string GetDir()
    {
      return sLogDir;
    }
	}
}
