/*
 * Appends timestamped lines to a per-day log file in a per-process subfolder under a fixed
 * directory, and echoes each message to the console. The constructor fixes the line prefix and
 * file path once, so a long-lived instance keeps its creation time and date in every line.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace CreateLogFiles
{
    public class LogFile
    {

        private string sLogFormat;
        private string sErrorTime;
        private string sLogFile;
        private string sLogDir = @"c:\IxsaLixLog\";
        private bool bWriteLog = true;

        public LogFile(string sProcess, string sNameSpace, string sMethod)
        {

            // A missing subfolder turns file logging off rather than creating the folder, leaving
            // the prefix and path fields null.
            if (!Directory.Exists(sLogDir + sProcess))
            {
                bWriteLog = false;
                return;
            }

            sLogFormat = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " [" + Process.GetCurrentProcess().Id.ToString() + "] ==> " + sNameSpace + "." + sMethod + "   -   ";

            string sYear = DateTime.Now.Year.ToString();
            string sMonth = DateTime.Now.Month.ToString();
            string sDay = DateTime.Now.Day.ToString();

            sErrorTime = sYear + sMonth + sDay;
            // Change any extension or file name of your choice  .log or .txt etc.
            sLogFile = sLogDir + sProcess + "\\" + DateTime.Now.ToString("yyyyMMdd") + ".log";
        }

        public void WriteLog(string sErrMsg)
        {

            Console.WriteLine(sErrMsg);
            // Console output still happens when file logging is off.
            if (!bWriteLog) return;

            try
            {
                // The file is opened in append mode per call and closed after, so lines from
                // several instances accumulate, and the empty catch drops any I/O error.
                StreamWriter sw = new StreamWriter(sLogFile, true);
                sw.WriteLine(sLogFormat + sErrMsg);
                sw.Flush();
                sw.Close();

            }
            catch { }
        }

    }
}
