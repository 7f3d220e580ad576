/*
 * Checks that ImageManagerException builds its user text from the message plus one resource line
 * picked by the inner exception's type, lists method, parameter, value and inner exception in
 * DetailedInfo, and writes an entry to the default exception log when constructed.
 */
using System;
using System.IO;
using DRAROTEC.Media.Imaging.Properties;
using Xunit;

namespace DRAROTEC.Media.Imaging.Tests
{
    public class ImageManagerExceptionTests
    {
        [Fact]
        public void InnerExceptionTypeAddsItsLine()
        {
            // ArgumentNullException derives from ArgumentException, so its own line shows the
            // specific type is matched before the general one; a null inner exception adds no
            // line.
            Assert.Equal("msg" + Environment.NewLine + Resources.USRMSGTXT_FILE_NOT_FOUND_EXCEPTION,
                new ImageManagerException("msg", "M", "p", "v", new FileNotFoundException()).UserMessage);
            Assert.Equal("msg" + Environment.NewLine + Resources.USRMSGTXT_ARGUMENT_NULL_EXCEPTION,
                new ImageManagerException("msg", "M", "p", "v", new ArgumentNullException()).UserMessage);
            Assert.Equal("msg" + Environment.NewLine + Resources.USRMSGTXT_ARGUMENT_EXCEPTION,
                new ImageManagerException("msg", "M", "p", "v", new ArgumentException()).UserMessage);
            Assert.Equal("msg", new ImageManagerException("msg", "M", "p", "v", null).UserMessage);
        }

        [Fact]
        public void DetailedInfoIsLoggedToTheDefaultLogFile()
        {
            // A fresh GUID as message keeps this exception apart from others in the shared log
            // file.
            string strMarker = Guid.NewGuid().ToString();
            ImageManagerException exc = new ImageManagerException(strMarker, "GetImageBytesFromPath", "strPathImgfile", "a.jpg", new InvalidOperationException("inner"));

            Assert.Contains("NomeMetodo=GetImageBytesFromPath", exc.DetailedInfo);
            Assert.Contains("NomeParametro=strPathImgfile", exc.DetailedInfo);
            Assert.Contains("ValoreParametro=a.jpg", exc.DetailedInfo);
            Assert.Contains("EccezioneInterna=" + Environment.NewLine + "System.InvalidOperationException: inner", exc.DetailedInfo);

            // The path ExceptionsLogManager.WriteLog uses for a null path; nothing in the test
            // writes it, so the constructor itself must have logged.
            string strLog = File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DRAROTEC", "Exceptions.log"));
            // WriteLog writes date, space, source, newline, text, so this expects the assembly's
            // full name as source and DetailedInfo as text.
            Assert.Contains(typeof(ImageManagerException).Assembly.FullName + Environment.NewLine + exc.DetailedInfo, strLog);
        }
    }
}
