using System.IO;

namespace DRAROTEC.Common.Sys
{
    public static class FileSystemUtility
    {
        /// <summary>
        /// True when the file can be opened with no sharing, false while another handle holds it.
        /// </summary>
        public static bool IsFileReady(string strFilePath)
        {
            try
            {
                using (File.Open(strFilePath, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    return true;
                }
            }
            catch (IOException)
            {
                return false;
            }
        }
    }
}
