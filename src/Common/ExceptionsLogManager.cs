using System;
using System.IO;

namespace DRAROTEC.Common.Sys
{
    /// <summary>
    /// Scrive le eccezioni in un file di log.
    /// </summary>
    public static class ExceptionsLogManager
    {
        private static readonly object m_LogLock = new object();

        /// <summary>
        /// Appends one entry, the date and time, the source and the text, to the log file.
        /// </summary>
        /// <param name="strLogText">Testo dell'eccezione.</param>
        /// <param name="strSource">Origine dell'eccezione.</param>
        /// <param name="strLogFilePath">Percorso del file di log; null for DRAROTEC\Exceptions.log in the user's local application data folder.</param>
        public static void WriteLog(string strLogText, string strSource, string strLogFilePath)
        {
            if (strLogFilePath == null)
            {
                strLogFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DRAROTEC", "Exceptions.log");
            }

            lock (m_LogLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(strLogFilePath));
                File.AppendAllText(strLogFilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + strSource + Environment.NewLine + strLogText + Environment.NewLine);
            }
        }
    }
}
