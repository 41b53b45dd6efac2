/*
 * Writes lines for one method to a per-process daily log file and echoes each to the console. The
 * constructor builds a fixed prefix, picks the file from today's date and writes a BEGIN marker;
 * the finalizer writes END when the object is collected.
 */
using System;
using System.Diagnostics;
using System.IO;

//Log Class
namespace CreateLogFiles
{
    public class LogFile
    {
        private string sLogFormat;
        private string sErrorTime;

        private string sLogFile;
        private string sCurrentMethod;
        private string sLogDir = "c:\\BelsavoScanLog\\";
        private bool bWriteLog = true;


        public LogFile(string sProcess, string sNameSpace, string sMethod)
        {
            sCurrentMethod = sMethod;
            // When the process folder is missing, file logging is turned off rather than the
            // folder created; later messages reach only the console.
            if (!Directory.Exists(sLogDir + sProcess))
            {
                bWriteLog = false;
                return;
            }
            // Built once, so every line carries the construction time, not the time it is written.
            sLogFormat = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " [" + Process.GetCurrentProcess().Id.ToString() + "] ==> " + sNameSpace + "." + sMethod + "   -   ";

            string sYear = DateTime.Now.Year.ToString();
            string sMonth = DateTime.Now.Month.ToString();
            string sDay = DateTime.Now.Day.ToString();
            sErrorTime = sYear + sMonth + sDay;

            //Logging Files Directory
            sLogFile = sLogDir + sProcess + "\\" + DateTime.Now.ToString("yyyyMMdd") + ".log";

            //start
            this.WriteLog("*************** " + sCurrentMethod + " BEGIN********************");
        }
        ~LogFile()
        {
            this.WriteLog("*************** " + sCurrentMethod + " END********************");
        }
        public void WriteLog(string sErrMsg)
        {
            Console.WriteLine(sErrMsg);
            if (!bWriteLog)
                return;

            try
            {
                // Appends and closes the file on each call; any exception from opening or writing
                // is swallowed.
                using (StreamWriter sw = new StreamWriter(sLogFile, true))
                {
                    sw.WriteLine(sLogFormat + sErrMsg);
                    sw.Flush();
                }
            }
            catch
            {

            }
        }
    }
}
