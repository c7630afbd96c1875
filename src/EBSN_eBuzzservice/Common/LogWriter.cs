/*
 * Appends error lines to eBuzzErrorLog.txt in the application's base directory, one line per call.
 */
#region Using Directives

using System;
using System.IO;

#endregion

namespace eBuzz.Common
{
    public static class LogWriter
    {
        #region Member Variables

        private static readonly string strLogFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "eBuzzErrorLog.txt");
        private static readonly object oLock = new object();

        #endregion

        #region Public Methods

        public static void WriteErrorLog(string strFileName, string strClassName, string strMethodName, string strMessage)
        {
            // Serialises appends from threads of this process; writers in other processes are not
            // covered by this lock.
            lock (oLock)
            {
                // Each line is the local time as yyyy-MM-dd HH:mm:ss, then file, class, method and
                // message, separated by " | ".
                File.AppendAllText(strLogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | " + strFileName + " | " + strClassName + " | " + strMethodName + " | " + strMessage + Environment.NewLine);
            }
        }

        #endregion
    }
}
