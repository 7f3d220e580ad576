/*
 * Builds an exception that records the failing method and the parameter's name and value. It
 * extends the user message with a resource text chosen by the inner exception's type, and logs
 * itself as soon as it is constructed. The constructor fills the properties first and then appends
 * at most one resource line. Last, it passes DetailedInfo, which reads those properties and walks
 * the inner-exception chain, to ExceptionsLogManager.WriteLog together with the executing
 * assembly's full name.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using DRAROTEC.Common.Sys;
using DRAROTEC.Media.Imaging.Properties;

namespace DRAROTEC.Media.Imaging
{
    /// <summary>
    /// Classe di eccezione per i metodi delle classi ImageManager, ImagingOperations, DocumentTypes e IIFSManager.
    /// </summary>
    public class ImageManagerException : Exception
    {
        /// <summary>
        /// Costruttore della classe ImageManagerException.
        /// </summary>
        /// <param name="strUserMessage">Messaggio d'errore per l'utente.</param>
        /// <param name="strMethodName">Nome del metodo che ha generato l'eccezione.</param>
        /// <param name="strParamName">Nome del parametro non valido.</param>
        /// <param name="strParamValue">Valore del parametro non valido.</param>
        /// <param name="InnerException">Eccezione interna di tipo Exception.</param>
        public ImageManagerException(string strUserMessage, string strMethodName, string strParamName, string strParamValue, Exception InnerException) : base(strUserMessage, InnerException)
        {
            // These values are set before the log call at the end of the constructor, because
            // DetailedInfo reads all of them.
            UserMessage = strUserMessage;
            MethodName = strMethodName;
            ParamName = strParamName;
            ParamValue = strParamValue;
            // Only the first matching branch appends a line, so derived types are tested before
            // their bases. ArgumentNullException and ArgumentOutOfRangeException precede
            // ArgumentException, the path and file exceptions precede IOException, and
            // InsufficientMemoryException precedes OutOfMemoryException. With a null or unmatched
            // inner exception, UserMessage stays equal to strUserMessage.
            if (InnerException is ArgumentNullException)
            {
                UserMessage += Environment.NewLine + Resources.USRMSGTXT_ARGUMENT_NULL_EXCEPTION;
            }
            else if (InnerException is ArgumentOutOfRangeException)
            {
                // An out-of-range argument gets the same generic argument text as
                // ArgumentException.
                UserMessage += Environment.NewLine + Resources.USRMSGTXT_ARGUMENT_EXCEPTION;
            }
            else if (InnerException is ArgumentException)
            {
                UserMessage += Environment.NewLine + Resources.USRMSGTXT_ARGUMENT_EXCEPTION;
            }
            else if (InnerException is UriFormatException)
            {
                UserMessage += Environment.NewLine + Resources.USRMSGTXT_URI_FORMAT_EXCEPTION;
            }
            else if (InnerException is PathTooLongException)
            {
                UserMessage += Environment.NewLine + Resources.USRMSGTXT_PATH_TOO_LONG_EXCEPTION;
            }
            else if (InnerException is DirectoryNotFoundException)
            {
                UserMessage += Environment.NewLine + Resources.USRMSGTXT_DIR_NOT_FOUND_EXCEPTION;
            }
            else if (InnerException is FileLoadException)
            {
                UserMessage += Environment.NewLine + Resources.USRMSGTXT_FILE_LOAD_EXCEPTION;
            }
            else if (InnerException is FileNotFoundException)
            {
                UserMessage += Environment.NewLine + Resources.USRMSGTXT_FILE_NOT_FOUND_EXCEPTION;
            }
            else if (InnerException is FileFormatException)
            {
                UserMessage += Environment.NewLine + Resources.USRMSGTXT_FILE_FORMAT_EXCEPTION;
            }
            else if (InnerException is UnauthorizedAccessException)
            {
                UserMessage += Environment.NewLine + Resources.USRMSGTXT_UNAUTHORIZED_ACCESS_EXCEPTION;
            }
            else if (InnerException is NotSupportedException)
            {
                // Every NotSupportedException, whatever raised it, is reported with the
                // image-loading text.
                UserMessage += Environment.NewLine + Resources.USRMSGTXT_LOAD_IMAGE_FAILED_NOTSUPPORTED;
            }
            else if (InnerException is System.Security.SecurityException)
            {
                UserMessage += Environment.NewLine + Resources.USRMSGTXT_SECURITY_EXCEPTION;
            }
            else if (InnerException is IOException)
            {
                UserMessage += Environment.NewLine + Resources.USRMSGTXT_LOAD_IMAGE_FAILED_DETT_IO;
            }
            else if (InnerException is ObjectDisposedException)
            {
                UserMessage += Environment.NewLine + Resources.USRMSGTXT_OBJECT_DISPOSED_EXCEPTION;
            }
            else if (InnerException is InsufficientMemoryException)
            {
                UserMessage += Environment.NewLine + Resources.USRMSGTXT_INSUFFICIENTMEMORY2_EXCEPTION;
            }
            else if (InnerException is OutOfMemoryException)
            {
                UserMessage += Environment.NewLine + Resources.USRMSGTXT_OUTOFMEMORY_EXCEPTION;
            }
            // Logging happens inside the constructor, so each instance is logged once when it is
            // created, whether or not it is thrown; the third argument is passed as null.
            ExceptionsLogManager.WriteLog(DetailedInfo, Assembly.GetExecutingAssembly().FullName, null);
        }

        /// <summary>
        /// Messaggio d'errore per l'utente
        /// </summary>
        public string UserMessage { get; private set; }

        /// <summary>
        /// Nome del file sorgente contenente il metodo che ha generato l'eccezione.
        /// </summary>
        public string SourceFileName { get { return "ImageManager.cs"; } }

        /// <summary>
        /// Nome del metodo che ha generato l'eccezione.
        /// </summary>
        public string MethodName { get; private set; }

        /// <summary>
        /// Nome del parametro non valido
        /// </summary>
        public string ParamName { get; private set; }

        /// <summary>
        /// Valore del parametro non valido
        /// </summary>
        public string ParamValue { get; private set; }

        /// <summary>
        /// Informazione dettagliata sull'eccezione.
        /// </summary>
        public string DetailedInfo
        {
            get
            {
                StringBuilder SB = new StringBuilder();
                // Each field goes on its own line as Label=value; a null property writes just the
                // label, since AppendLine with null appends only the newline.
                SB.AppendLine(UserMessage)
                    .Append("NomeFile=").AppendLine(SourceFileName)
                        .Append("NomeMetodo=").AppendLine(MethodName)
                            .Append("NomeParametro=").AppendLine(ParamName)
                                .Append("ValoreParametro=").AppendLine(ParamValue);
                // Walks the chain from the direct inner exception downward. For example, a wrapper
                // around an IOException that wraps a FileNotFoundException yields two
                // EccezioneInterna blocks. Because Exception.ToString includes nested inner
                // exceptions, the deeper text also appears inside the first block.
                for (Exception Ex = InnerException; Ex != null; Ex = Ex.InnerException)
                {
                    // The label and the exception text each end their own line.
                    SB.AppendLine("EccezioneInterna=").AppendLine(Ex.ToString());
                }
                return SB.ToString();
            }
        }
    }
}
