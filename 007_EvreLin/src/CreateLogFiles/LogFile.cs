/*
 * Writes timestamped messages to the console and, when a per-process folder exists under a fixed
 * log root, appends them to one log file per day. The constructor fixes the message prefix and the
 * file name once, and WriteLog reuses them on every call.
 */
using System;
using System.IO;

namespace CreateLogFiles
{
    public class LogFile
    {

        private string sLogFile;
        private string sLogDir = @"c:\IxsaLixLog\";
        private string sLogFormat;
        private string sErrorTime;
        private bool bWriteLog = true;

        public LogFile(string sProcess, string sNameSpace, string sMethod)
        {
            // A missing process folder turns file logging off for this instance; nothing here
            // creates the folder.
            if (!Directory.Exists(sLogDir + sProcess))
            {
                bWriteLog = false;
                return;
            }

            sLogFormat = DateTime.Now.ToShortDateString() + " " +
                          DateTime.Now.ToLongTimeString() + " [" +
                          System.Diagnostics.Process.GetCurrentProcess().Id.ToString() + "] ==> " +
                          sNameSpace + "." + sMethod + "   -   ";

            // this way the execution will archive erors by day
            var Year = DateTime.Now.Year.ToString();
            var Month = DateTime.Now.Month.ToString();
            var Day = DateTime.Now.Day.ToString();
            sErrorTime = Year + Month + Day;

            // The date part is fixed at construction, so an instance kept alive past midnight
            // keeps appending to the earlier day's file.
            sLogFile = sLogDir + sProcess + @"\" + DateTime.Now.ToString("yyyyMMdd") + ".log";

        }

        // Log a simple Message


        public void WriteLog(string sErrMsg)
        {

            // Messages reach the console even when file logging is off, and write failures below
            // are ignored.
            Console.WriteLine(sErrMsg);
            if (!bWriteLog)
            {
                return;
            }

            try
            {

                // The writer is closed even when writing fails.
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
