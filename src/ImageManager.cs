/*
 * Loads, resizes, rotates, re-encodes and saves WPF bitmaps from file, pack and http URIs, byte
 * arrays, streams and visuals, as static helpers and extension methods. Most loaders first decode
 * a BitmapFrame only to read size, pixel format and metadata. They then decode again through
 * BitmapImage or TransformedBitmap, limiting the longer side when CalcImageMemorySize exceeds
 * MAX_DIMENSION_BYTES_LIMIT, and in most paths turning the image by its EXIF orientation. Most
 * decoded results are frozen before return, and failures are rethrown as ImageManagerException
 * carrying the method, parameter and value. GetImageBytes and GetResizedImageBytes tag the JPEGs
 * they write with a metadata marker, which GetResizedImageBytes checks to skip bytes it has
 * already processed.
 */
#pragma warning disable 1584, 1711, 1572, 1581, 1580
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using System.Text;
using System.IO;
using System.Net;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;

using DRAROTEC.Common.General;
using DRAROTEC.Common.Sys;
using DRAROTEC.Media.Imaging.Properties;
using DRAROTEC.Common;
using System.Collections.ObjectModel;


namespace DRAROTEC.Media.Imaging
{
    public static partial class ImageManager
    {
        /// <summary>
        /// Parses the string as an absolute URI and hands it to the Uri overload, so a bare file
        /// name or other relative path fails in the Uri constructor. ArgumentNullException is
        /// caught before ArgumentException because it derives from it, and UriFormatException needs
        /// its own clause because it derives from FormatException. Each failure is wrapped in
        /// ImageManagerException with the string that was passed, or "null" for a null input.
        /// </summary>
        public static BitmapSource CreateBitmapSource(string strUriSource, int iDefaultResolution = 0, bool bForceChangeDimensions = false, bool bLoadFromOriginalSource = false)
        {
            string strMethodName = "CreateBitmapSource(string strUriSource)";
            // The localized failure text gets its placeholder replaced by the source string, so
            // the wrapped exception names the image that could not be loaded.
            System.Text.StringBuilder sbExcMsg = new System.Text.StringBuilder(Resources.USRMSGTXT_LOAD_IMAGE_FAILED);
            sbExcMsg.Replace(Resources.APPSTR_PLACEHOLDER_PARAM1, strUriSource);
            BitmapSource bmpRetBitmap = null;

            try
            {
                bmpRetBitmap = CreateBitmapSource(new Uri(strUriSource, UriKind.Absolute),iDefaultResolution, bForceChangeDimensions, bLoadFromOriginalSource);
            }
            catch (ArgumentNullException excArg) { throw new ImageManagerException(sbExcMsg.ToString(), strMethodName, "strUriSource", "null", excArg); }
            catch (ArgumentException excArg) { throw new ImageManagerException(sbExcMsg.ToString(), strMethodName, "strUriSource", strUriSource, excArg); }

            catch (UriFormatException excArg) { throw new ImageManagerException(sbExcMsg.ToString(), strMethodName, "strUriSource", strUriSource, excArg); }

            return bmpRetBitmap;
        }
        /// <summary>
        ///  Create a new BitmapImage from the uri source with CacheOption.None
        /// </summary>
        /// <param name="strUriSource">Uri path</param>
        /// <param name="iDefaultResolution">if more than zero exceeds the largest buffer of the given size</param>
        /// <param name="bForceChangeDimensions">if true change dimension ignoring MAX_DIMENSION_BYTES_LIMIT</param>
        /// <returns></returns>
        public static BitmapSource CreateBitmapSource(Uri uriSource, int iDefaultResolution = 0, bool bForceChangeDimensions = false, bool bLoadFromOriginalSource = false)
        {
            // The URI is checked in a fixed order: null, empty original string, relative, then
            // scheme. File URIs are decoded with optional downscaling and EXIF rotation. Pack URIs
            // are loaded as they are, and any other scheme is refused.
            string strMethodName = "CreateBitmapSource";
            System.Text.StringBuilder sbExcMsg = new System.Text.StringBuilder(Resources.USRMSGTXT_LOAD_IMAGE_FAILED);
            // The null-conditional operator keeps this line from throwing on a null URI, so that
            // the explicit null check below is the one that reports it.
            sbExcMsg.Replace(Resources.APPSTR_PLACEHOLDER_PARAM1, uriSource?.OriginalString);

            // Every catch clause below calls this lambda. The lambda always throws, so an
            // exception caught here leaves the method as an ImageManagerException that carries the
            // URI text and the original exception as its inner exception.
            Action<Exception> OnException = (exc) => {
                throw new ImageManagerException(sbExcMsg.ToString(), strMethodName, "uriSource", uriSource.OriginalString, exc);
            };
            
            try
            {
                if (uriSource == null)
                {
                    throw new ImageManagerException(sbExcMsg.AppendLine(Resources.USRMSGTXT_ARGUMENT_EXCEPTION).ToString(), strMethodName, "uriSource", "null", null);
                }

                // A URI built from an empty string reaches this check, and the recorded value is
                // its length, "0".
                if(uriSource.OriginalString.Length == 0)
                {
                    throw new ImageManagerException(sbExcMsg.Append(Resources.USRMSGTXT_ARGUMENT_EXCEPTION).ToString(), strMethodName,"uriSource.OriginalString.Length", uriSource.OriginalString.Length.ToString(), null);
                }

                // Relative URIs are refused here because IsFile and LocalPath, used below, are
                // valid only on absolute URIs.
                if (!uriSource.IsAbsoluteUri)
                {
                    throw new ImageManagerException(sbExcMsg.ToString() + Resources.USRMSGTXT_URI_FORMAT_EXCEPTION, strMethodName, "uriSource.IsAbsoluteUri", uriSource.OriginalString, null);
                }

                if (uriSource.IsFile)
                {
                    // Existence is checked before decoding, so a missing file produces the
                    // file-not-found message rather than a decoder error.
                    if (!File.Exists(uriSource.LocalPath))
                    {
                        throw new ImageManagerException(sbExcMsg.ToString() + Resources.USRMSGTXT_FILE_NOT_FOUND_EXCEPTION, strMethodName, "uriSource", uriSource.OriginalString, null);
                    }

                    BitmapFrame frmBitmap = null;
                    FileStream fsSource = null;

                    // With bLoadFromOriginalSource, one FileStream feeds both the probe frame and
                    // the final BitmapImage. Otherwise both decode straight from the URI.
                    if (bLoadFromOriginalSource)
                    {
                        fsSource = GetStreamFromPath(uriSource.LocalPath, false);
                        // The probe frame reads from the stream, so the stream is rewound further
                        // down before the BitmapImage reuses it.
                        frmBitmap = BitmapFrame.Create(fsSource, BitmapCreateOptions.None, BitmapCacheOption.None);
                    }
                    else
                    {
                        frmBitmap = BitmapFrame.Create(uriSource, BitmapCreateOptions.None, BitmapCacheOption.None);
                    }
                    

                    if (frmBitmap == null)
                    {
                        throw new ImageManagerException(Resources.USRMSGTXT_ARGUMENT_EXCEPTION, strMethodName, "BitmapFrame.Create", "null", null);
                    }

                    // The probe frame's metadata supplies the orientation used for Rotation below.
                    // A format with no BitmapMetadata leaves it null, and then no rotation is set.
                    Metadata metaEXIFData = null;

                    if (frmBitmap.Metadata is BitmapMetadata)
                    {
                        metaEXIFData = new Metadata(frmBitmap.Metadata as BitmapMetadata);
                    }

                    // With bForceChangeDimensions, iDefaultResolution becomes the decode limit
                    // whatever the image size. A forced limit of zero still means full size,
                    // because only a positive limit is applied below.
                    int iMaxDimension = (!bForceChangeDimensions) ? 0 : iDefaultResolution;

                    // Without forcing, the limit applies only to large images. Example: a 4000 x
                    // 3000 frame at 24 bits per pixel estimates 4000 * 3000 * 3 = 36,000,000
                    // bytes, above the 10,000,000 default, so a positive iDefaultResolution
                    // becomes the limit. A 2000 x 1500 frame estimates 9,000,000 bytes and decodes
                    // at full size.
                    if (!bForceChangeDimensions && CalcImageMemorySize(frmBitmap) > MAX_DIMENSION_BYTES_LIMIT && iDefaultResolution > 0)
                    {
                        iMaxDimension = iDefaultResolution;
                    }

                    // The limit goes on the longer side: landscape frames set DecodePixelWidth,
                    // while square and portrait frames set DecodePixelHeight. With only one of the
                    // two set, the decoder keeps the aspect ratio, so a 6000 x 4000 frame limited
                    // to 1080 decodes at 1080 x 720.
                    bool bWidhDimension = frmBitmap.PixelWidth > frmBitmap.PixelHeight;
                    BitmapImage bmpSource = new BitmapImage();

                    // Source, decode size and rotation must all be set between BeginInit and
                    // EndInit. Decoding happens at EndInit, and these properties cannot be changed
                    // after it.
                    bmpSource.BeginInit();
                    bmpSource.CacheOption = BitmapCacheOption.None;

                    if (bLoadFromOriginalSource && fsSource != null)
                    {
                        // The probe frame has already read from this stream, so it is rewound to
                        // the start before the BitmapImage takes it over as its source.
                        fsSource.Seek(0, SeekOrigin.Begin);
                        bmpSource.StreamSource = fsSource;
                    }
                    else
                    {
                        bmpSource.UriSource = uriSource;
                    }

                    if (iMaxDimension > 0)
                    {
                        if (bWidhDimension)
                        {
                            bmpSource.DecodePixelWidth = iMaxDimension;
                        }
                        else
                        {
                            bmpSource.DecodePixelHeight = iMaxDimension;
                        }
                    }

                    // Comparing with false skips both a null metadata object and the upright
                    // orientation. Only the rotation angle is applied, through GetRotation, and
                    // orientations that only flip map to Rotate0 there.
                    if (metaEXIFData?.Orientation.IsRotateNoneFlipNone == false)
                    {
                        bmpSource.Rotation = GetRotation(metaEXIFData.Orientation);
                    }

                    bmpSource.EndInit();

                    // Freezing makes the bitmap read-only and usable from any thread. CanFreeze is
                    // tested first because Freeze throws on an object that cannot be frozen.
                    if (bmpSource.CanFreeze) { bmpSource.Freeze(); }

                    return bmpSource;
                }
                else if(uriSource.Scheme == "pack")
                {
                    // Pack resources are loaded without a probe frame, size limit or orientation
                    // handling. The constructor decodes them at once.
                    BitmapImage bmpSource = new BitmapImage(uriSource);
                    if (bmpSource.CanFreeze) { bmpSource.Freeze(); }

                    return bmpSource;
                }
                else
                {
                    // Any other absolute scheme, such as http, is refused here. No catch clause
                    // below matches UriFormatException, so it leaves the method as a
                    // UriFormatException rather than an ImageManagerException.
                    throw new UriFormatException(Resources.USRMSGTXT_WARNING_URISOURCE_FORMAT + " (" + uriSource.OriginalString + ")");
                }
            }
            catch (ArgumentNullException exc) { OnException(exc); }

            catch (PathTooLongException exc) { OnException(exc); }
            catch (DirectoryNotFoundException exc) { OnException(exc); }
            catch (FileNotFoundException exc) { OnException(exc); }
            catch (UnauthorizedAccessException exc) { OnException(exc); }
            catch (NotSupportedException exc) { OnException(exc); }
            catch (System.Security.SecurityException exc) { OnException(exc); }
            catch (IOException exc) { OnException(exc); }

            catch (InvalidOperationException exc) { OnException(exc); }

            return null;
        }
        /// <summary>
        /// Create a BitmapImage from the bytes array with CacheOption.None
        /// </summary>
        /// <param name="bytesSource">bytes Array</param>
        /// <returns></returns>
        public static BitmapSource CreateBitmapSource(byte[] bytesSource)
        {
            // Wraps the bytes in a MemoryStream and decodes a full-size BitmapImage from it. A
            // null array makes the MemoryStream constructor throw ArgumentNullException, which the
            // ArgumentException clause catches and passes to this lambda, which always throws.
            Action<Exception> OnException = (exc) => {
                System.Text.StringBuilder sbExcMsg = new System.Text.StringBuilder(Resources.USRMSGTXT_LOAD_IMAGE_FAILED);
                sbExcMsg.Replace(Resources.APPSTR_PLACEHOLDER_PARAM1, "");
                throw new ImageManagerException(sbExcMsg.ToString(), "CreateBitmapSource", "", "", exc);
            };

            try
            {
                MemoryStream streamSource = new MemoryStream(bytesSource);
                if (streamSource.CanSeek)
                {
                    streamSource.Seek(0, System.IO.SeekOrigin.Begin);
                }

                BitmapImage bmpSource = new BitmapImage();

                bmpSource.BeginInit();
                bmpSource.CacheOption = BitmapCacheOption.None;
                // With CacheOption.None the image keeps the MemoryStream as its source, so the
                // stream is not disposed in this method.
                bmpSource.StreamSource = streamSource;
                bmpSource.EndInit();

                if (bmpSource.CanFreeze) { bmpSource.Freeze(); }

                return bmpSource;
            }
            catch (ObjectDisposedException exc) { OnException(exc); }
            catch (InvalidOperationException exc) { OnException(exc); }
            catch (ArgumentOutOfRangeException exc) { OnException(exc); }    
            catch (ArgumentException exc) { OnException(exc); }
            catch (IOException exc) { OnException(exc); }

            catch (Exception exc) { OnException(exc); }

            return null;
        }
        /// <summary>
        /// Create a ImageData from the bytes array
        /// </summary>
        /// <param name="ImageBytes">bytes Array</param>
        /// <returns></returns>
        public static ImageData CreateImageData(byte[] ImageBytes, out bool bRes, int iDefaultResolution = WIADevice.ADJUST_TO_FOTO_RESOLUTION_1080, int iThumbnailResolution = DEFAULT_THUMBNAIL_RESOLUTION)
        {
            // Builds a new ImageData from encoded bytes. It copies them into the object's
            // m_ImageStream, probes a frame for size, bit depth and DPI, then sets ImageSource,
            // downscaled when large, and ImageThumbnail. Both decoded images read from
            // m_ImageStream, which is rewound before each decode. bRes becomes true only after
            // every step succeeds; each failure leaves through this lambda, which always throws.
            Action<Exception> OnException = (exc) => {
                System.Text.StringBuilder sbExcMsg = new System.Text.StringBuilder(Resources.USRMSGTXT_LOAD_IMAGE_FAILED);
                sbExcMsg.Replace(Resources.APPSTR_PLACEHOLDER_PARAM1, "");
                throw new ImageManagerException(sbExcMsg.ToString(), "CreateImageData", "", "", exc);
            };

            bRes = false;

            try
            {
                // Only IsNew is set here. Unlike the path overload, no file name, description or
                // EXIF fields are filled in, and no orientation is applied.
                ImageData retData = new ImageData() { IsNew = true };

                using (MemoryStream ms = new MemoryStream(ImageBytes))
                {
                    // The bytes are copied in 4096-byte blocks until Read returns 0. Example:
                    // 10,000 bytes arrive as blocks of 4096, 4096 and 1808 bytes, then a read of 0
                    // ends the loop.
                    byte[] data = new Byte[4096];

                    while (true)
                    {
                        int bytesRead = ms.Read(data, 0, data.Length);

                        if (bytesRead == 0)
                        {
                            break;
                        }

                        retData.m_ImageStream.Write(data, 0, bytesRead);
                    }
                }

                // After the copy, the position sits at the end of the data. It is rewound so the
                // decoder starts from the first byte.
                if (retData.m_ImageStream.CanSeek)
                {
                    retData.m_ImageStream.Seek(0, System.IO.SeekOrigin.Begin);
                }

                BitmapFrame bmpFrame = BitmapFrame.Create(retData.m_ImageStream, BitmapCreateOptions.None, BitmapCacheOption.None);

                if (bmpFrame == null)
                {
                    throw new ImageManagerException(Resources.USRMSGTXT_ARGUMENT_EXCEPTION, "CreateImageData", "BitmapFrame.Create", "null", null);
                }

                // Size, bit depth and horizontal DPI come from the probe frame, which is the
                // full-resolution image, even when ImageSource below is decoded smaller.
                retData.PixelWidth = bmpFrame.PixelWidth;
                retData.PixelHeight = bmpFrame.PixelHeight;
                retData.BitsPerPixel = bmpFrame.Format.BitsPerPixel;
                retData.DPI = bmpFrame.DpiX;

                int iMaxDimension = 0;

                // Only the memory estimate decides downscaling here, since this overload has no
                // force flag. A zero or negative iDefaultResolution keeps full size whatever the
                // estimate.
                if (CalcImageMemorySize(bmpFrame) > MAX_DIMENSION_BYTES_LIMIT && iDefaultResolution > 0)
                {
                    iMaxDimension = iDefaultResolution;
                }

                if (iMaxDimension > 0)
                {
                    bool bWidhDimension = bmpFrame.PixelWidth > bmpFrame.PixelHeight;

                    retData.m_ImageStream.Seek(0, System.IO.SeekOrigin.Begin);
                    BitmapImage bmpSource = new BitmapImage();
                    bmpSource.BeginInit();
                    bmpSource.CacheOption = BitmapCacheOption.None;
                    bmpSource.StreamSource = retData.m_ImageStream;
                    if (bWidhDimension)
                    {
                        bmpSource.DecodePixelWidth = iMaxDimension;
                    }
                    else
                    {
                        bmpSource.DecodePixelHeight = iMaxDimension;
                    }
                    bmpSource.EndInit();

                    if (bmpSource.CanFreeze) { bmpSource.Freeze(); }

                    retData.ImageSource = bmpSource;
                }
                else
                {
                    // Images under the memory limit use the probe frame itself as ImageSource, so
                    // no second decode is made for them.
                    retData.ImageSource = bmpFrame;
                }

                if (retData.ImageSource.CanFreeze) { retData.ImageSource.Freeze(); }

                // An embedded thumbnail is used when the container carries one. Otherwise the
                // stream is decoded again with its longer side at iThumbnailResolution, so 128 on
                // a 4000 x 3000 image gives 128 x 96.
                if (bmpFrame.Thumbnail == null)
                {
                    bool bWidhDimension = bmpFrame.PixelWidth > bmpFrame.PixelHeight;

                    // Rewound again because the probe frame and any downscaled decode above have
                    // already read from the stream.
                    retData.m_ImageStream.Seek(0, System.IO.SeekOrigin.Begin);
                    BitmapImage bmpSource = new BitmapImage();
                    bmpSource.BeginInit();
                    bmpSource.CacheOption = BitmapCacheOption.None;
                    bmpSource.StreamSource = retData.m_ImageStream;
                    if (bWidhDimension)
                    {
                        bmpSource.DecodePixelWidth = iThumbnailResolution;
                    }
                    else
                    {
                        bmpSource.DecodePixelHeight = iThumbnailResolution;
                    }
                    bmpSource.EndInit();

                    if (bmpSource.CanFreeze) { bmpSource.Freeze(); }

                    retData.ImageThumbnail = bmpSource;
                }
                else
                {
                    retData.ImageThumbnail = bmpFrame.Thumbnail;
                }

                if (retData.ImageThumbnail.CanFreeze) { retData.ImageThumbnail.Freeze(); }

                bRes = true;

                return retData;
            }
            catch (ArgumentOutOfRangeException exc) { OnException(exc); }
            catch (ArgumentNullException exc) { OnException(exc); }
            catch (ArgumentException exc) { OnException(exc); }
            catch (NotSupportedException exc) { OnException(exc); }
            catch (ObjectDisposedException exc) { OnException(exc); }
            catch (InvalidOperationException exc) { OnException(exc); }
            catch (ImageManagerException exc) { OnException(exc); }
            catch (OutOfMemoryException exc) { OnException(exc); }
            catch (IOException exc) { OnException(exc); }

            catch (Exception exc) { OnException(exc); }

            return null;
        }
        /// <summary>
        /// Loads a file into one ImageData per decoder frame. The stream comes from
        /// GetStreamFromPath, so null, empty, missing and locked paths are reported there as
        /// ImageManagerException. With bCheckFileReady, that method first polls the file for
        /// readiness. Single-frame files decode through a BitmapImage that keeps the FileStream as
        /// its source. Multi-frame files, such as multi-page TIFFs, are reopened and fully decoded
        /// with OnLoad, and each page becomes its own entry.
        /// </summary>
        public static ImageData[] CreateImageData(string strFullPathfileName, out bool bRes, int iDefaultResolution = WIADevice.ADJUST_TO_FOTO_RESOLUTION_1080, int iThumbnailResolution = DEFAULT_THUMBNAIL_RESOLUTION, bool bCheckFileReady = false)
        {
            bRes = false;

            // Every catch clause except the ImageManagerException one calls this lambda, which
            // always throws with the file path in the message. ImageManagerException is rethrown
            // as it is, without a second wrapper.
            Action<Exception> OnException = (exc) => {
                System.Text.StringBuilder sbExcMsg = new System.Text.StringBuilder(Resources.USRMSGTXT_LOAD_IMAGE_FAILED);
                sbExcMsg.Replace(Resources.APPSTR_PLACEHOLDER_PARAM1, strFullPathfileName);
                throw new ImageManagerException(sbExcMsg.ToString(), "CreateImageData", "", "", exc);
            };
            
            ImageData[] retData = null;

            try
            {
                // No earlier catch clause can catch ImageManagerException, since the compiler
                // rejects a derived type listed after its base. So errors from GetStreamFromPath
                // reach the matching clause and leave unwrapped.
                FileStream fsSource = GetStreamFromPath(strFullPathfileName, bCheckFileReady);

                BitmapFrame bmpFrame = null;
                // A file that does not decode is closed before the error is reported.
                try { bmpFrame = BitmapFrame.Create(fsSource, BitmapCreateOptions.None, BitmapCacheOption.None); }
                catch { fsSource.Dispose(); throw; }

                if (bmpFrame == null)
                {
                    fsSource.Close();
                    fsSource.Dispose();

                    throw new ImageManagerException(Resources.USRMSGTXT_ARGUMENT_EXCEPTION, "CreateImageData", "BitmapFrame.Create", "null", null);
                }

                // Orientation, the downscale decision and the longer-side choice all come from
                // this first frame and are applied to every page.
                bool bWidhDimension = bmpFrame.PixelWidth > bmpFrame.PixelHeight;

                // The array has one slot per decoder frame, so a single-image file yields a
                // one-element array.
                retData = new ImageData[bmpFrame.Decoder.Frames.Count];

                Metadata metaEXIFData = null;

                if (bmpFrame.Metadata is BitmapMetadata)
                {
                    metaEXIFData = new Metadata(bmpFrame.Metadata as BitmapMetadata);
                }

                int iMaxDimension = 0;

                if (CalcImageMemorySize(bmpFrame) > MAX_DIMENSION_BYTES_LIMIT && iDefaultResolution > 0)
                {
                    iMaxDimension = iDefaultResolution;
                }

                if (bmpFrame.Decoder.Frames.Count == 1)
                {
                    retData[0] = new ImageData()
                    {
                        IsLoadedFromFileSystem = true,
                        IsNew = true,
                        IsItemDeletable = true,
                        FullItemName = strFullPathfileName,
                        DateTimeTaken = metaEXIFData?.DateImageTaken,
                        EXIFOrientation = metaEXIFData?.Orientation,
                        ItemDescr = Path.GetFileNameWithoutExtension(strFullPathfileName),
                        PixelWidth = bmpFrame.PixelWidth,
                        PixelHeight = bmpFrame.PixelHeight,
                        BitsPerPixel = bmpFrame.Format.BitsPerPixel,
                        DPI = bmpFrame.DpiX,
                    };

                    // The probe frame has read from the FileStream, so it is rewound before the
                    // BitmapImage takes it over. With CacheOption.None, the stream remains the
                    // image's source after this method returns and is not disposed here.
                    fsSource.Seek(0, System.IO.SeekOrigin.Begin);
                    BitmapImage bmpSource = new BitmapImage();
                    bmpSource.BeginInit();
                    bmpSource.CacheOption = BitmapCacheOption.None;
                    bmpSource.StreamSource = fsSource;

                    if (iMaxDimension > 0)
                    {
                        if (bWidhDimension)
                        {
                            bmpSource.DecodePixelWidth = iMaxDimension;
                        }
                        else
                        {
                            bmpSource.DecodePixelHeight = iMaxDimension;
                        }
                    }

                    if (metaEXIFData?.Orientation.IsRotateNoneFlipNone == false)
                    {
                        bmpSource.Rotation = GetRotation(metaEXIFData.Orientation);
                    }

                    bmpSource.EndInit();

                    if (bmpSource.CanFreeze) { bmpSource.Freeze(); }

                    retData[0].ImageSource = bmpSource;

                    // The embedded thumbnail is assigned first, then both branches below replace
                    // it. The final value is either a rotated embedded thumbnail or a scaled copy
                    // of the main image.
                    retData[0].ImageThumbnail = bmpFrame.Thumbnail;

                    if (bmpFrame.Thumbnail == null)
                    {
                        // With no embedded thumbnail, the main image is scaled down by
                        // GetResizedBitmap. bmpSource already carries the EXIF rotation, so the
                        // thumbnail needs no further turn.
                        retData[0].ImageThumbnail = GetResizedBitmap(bmpSource, iThumbnailResolution);
                    }
                    else
                    {
                        // The embedded thumbnail is turned by the same EXIF orientation as the
                        // main image, so both appear the same way up.
                        retData[0].ImageThumbnail = Rotate(bmpFrame.Thumbnail, metaEXIFData.Orientation);
                    }

                    if (retData[0].ImageSource.CanFreeze) { retData[0].ImageSource.Freeze(); }
                    if (retData[0].ImageThumbnail.CanFreeze) { retData[0].ImageThumbnail.Freeze(); }
                }
                else
                {
                    // The probe stream is closed and the file is opened again, so the multi-page
                    // decode reads a fresh stream from position 0.
                    fsSource.Close();
                    fsSource.Dispose();

                    using (fsSource = GetStreamFromPath(strFullPathfileName, bCheckFileReady))
                    {
                        // OnLoad decodes every frame into memory while the stream is open. The
                        // page images therefore stay usable after the using block disposes the
                        // stream.
                        bmpFrame = BitmapFrame.Create(fsSource, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);

                        int i = -1;
                        foreach (BitmapFrame frmBitmap in bmpFrame.Decoder.Frames)
                        {
                            i++;

                            string sPageNumber = string.Empty;
                            int iTiffPageNumber = 0;

                            // The loop runs only when there is more than one frame, so every page
                            // gets a 1-based number. For example, the third frame (i = 2) is
                            // labelled " (Pag.3)" and gets TiffPageNumber 3.
                            if (bmpFrame.Decoder.Frames.Count > 1)
                            {
                                iTiffPageNumber = i + 1;
                                sPageNumber = string.Format(" (Pag.{0})", iTiffPageNumber);
                            }

                            retData[i] = new ImageData()
                            {
                                IsLoadedFromFileSystem = true,
                                IsNew = true,
                                IsItemDeletable = true,
                                FullItemName = strFullPathfileName,
                                DateTimeTaken = metaEXIFData?.DateImageTaken,
                                EXIFOrientation = metaEXIFData?.Orientation,
                                ItemDescr = Path.GetFileNameWithoutExtension(strFullPathfileName) + sPageNumber,
                                PixelWidth = frmBitmap.PixelWidth,
                                PixelHeight = frmBitmap.PixelHeight,
                                BitsPerPixel = frmBitmap.Format.BitsPerPixel,
                                DPI = frmBitmap.DpiX,
                                TiffPageNumber = iTiffPageNumber
                            };

                            // Each page is scaled and rotated by TransformScaleRotate using the
                            // first frame's orientation. Scaling is switched on only when the
                            // memory check chose a limit.
                            retData[i].ImageSource = TransformScaleRotate(frmBitmap, metaEXIFData.Orientation, iMaxDimension, (iMaxDimension > 0));

                            if (retData[i].ImageSource.CanFreeze) { retData[i].ImageSource.Freeze(); }

                            retData[i].ImageThumbnail = frmBitmap.Thumbnail;

                            if (frmBitmap.Thumbnail == null)
                            {
                                // A page without an embedded thumbnail gets one by scaling the
                                // page itself so its longer side is iThumbnailResolution, with the
                                // same orientation applied.
                                retData[i].ImageThumbnail = TransformScaleRotate(frmBitmap, metaEXIFData.Orientation, iThumbnailResolution, true);
                            }
                            else
                            {
                                retData[i].ImageThumbnail = Rotate(frmBitmap.Thumbnail, metaEXIFData.Orientation);
                            }

                            if (retData[i].ImageThumbnail.CanFreeze) { retData[i].ImageThumbnail.Freeze(); }
                        }
                    }
                }

                // bRes is set only after every frame is built. Each failure above ends in an
                // exception rather than a false result.
                bRes = true;
            }
            catch (ArgumentOutOfRangeException exc) { OnException(exc); }
            catch (ArgumentNullException exc) { OnException(exc); }
            catch (ArgumentException exc) { OnException(exc); }
            catch (NotSupportedException exc) { OnException(exc); }
            catch (ObjectDisposedException exc) { OnException(exc); }
            catch (InvalidOperationException exc) { OnException(exc); }
            catch (ImageManagerException exc) { throw exc; }
            catch (OutOfMemoryException exc) { OnException(exc); }
            catch (IOException exc) { OnException(exc); }

            catch (Exception exc) { OnException(exc); }

            return retData;
        }
        /// <summary>
        /// Refreshes an existing ImageData from its m_ImageStream. It sets size, bit depth and DPI,
        /// always sets the thumbnail, and sets the full-size ImageSource only when bOnlyThumbnail
        /// is false. The argument checks run before the wrapping lambda is created, so they throw
        /// their ImageManagerException directly. The full image is the probe frame itself, with no
        /// downscaling or EXIF rotation.
        /// </summary>
        public static void SetImageSource(ImageData imgData, bool bOnlyThumbnail = true, int iThumbnailResolution = DEFAULT_THUMBNAIL_RESOLUTION)
        {
            if (imgData.m_ImageStream == null)
            {
                throw new ImageManagerException(Resources.USRMSGTXT_ARGUMENT_NULL_EXCEPTION, "SetImageSource", "imgData.m_ImageStream", "null", null);
            }
            
            if (imgData.m_ImageStream.Length == 0)
            {
                throw new ImageManagerException(Resources.USRMSGTXT_ARGUMENT_EXCEPTION, "SetImageSource", "imgData.m_ImageStream.Length", "0", null);
            }

            // Zero is refused because a decode size of 0 means no scaling, which would leave the
            // thumbnail at full resolution.
            if (iThumbnailResolution == 0)
            {
                throw new ImageManagerException(Resources.USRMSGTXT_ARGUMENT_NULL_EXCEPTION, "SetImageSource", "iThumbnailResolution", "0", null);
            }

            Action<Exception> OnException = (exc) => {
                System.Text.StringBuilder sbExcMsg = new System.Text.StringBuilder(Resources.USRMSGTXT_LOAD_IMAGE_FAILED);
                sbExcMsg.Replace(Resources.APPSTR_PLACEHOLDER_PARAM1, "");
                throw new ImageManagerException(sbExcMsg.ToString(), "SetImageSource", "", "", exc);
            };
            
            try
            {
                if (imgData.m_ImageStream.CanSeek)
                {
                    imgData.m_ImageStream.Seek(0, System.IO.SeekOrigin.Begin);
                }

                BitmapFrame bmpFrame = BitmapFrame.Create(imgData.m_ImageStream, BitmapCreateOptions.None, BitmapCacheOption.None);
                
                if (bmpFrame == null)
                {
                    throw new ImageManagerException(Resources.USRMSGTXT_ARGUMENT_EXCEPTION, "SetImageSource", "BitmapFrame.Create", "null", null);
                }

                imgData.PixelWidth = bmpFrame.PixelWidth;
                imgData.PixelHeight = bmpFrame.PixelHeight;
                imgData.BitsPerPixel = bmpFrame.Format.BitsPerPixel;
                imgData.DPI = bmpFrame.DpiX;
                
                // With the default bOnlyThumbnail of true, an ImageSource already on the object is
                // left as it was, and only the dimension fields and the thumbnail change.
                if (!bOnlyThumbnail)
                {
                    imgData.ImageSource = bmpFrame;

                    if (imgData.ImageSource.CanFreeze) { imgData.ImageSource.Freeze(); }
                }

                if (bmpFrame.Thumbnail != null)
                {
                    imgData.ImageThumbnail = bmpFrame.Thumbnail;

                    if (imgData.ImageThumbnail.CanFreeze) { imgData.ImageThumbnail.Freeze(); }
                }
                else
                {
                    bool bWidhDimension = bmpFrame.PixelWidth > bmpFrame.PixelHeight;

                    // The probe frame has already read from the stream, so it is rewound before
                    // the thumbnail decode.
                    imgData.m_ImageStream.Seek(0, System.IO.SeekOrigin.Begin);
                    BitmapImage bmpSource = new BitmapImage();
                    bmpSource.BeginInit();
                    bmpSource.CacheOption = BitmapCacheOption.None;
                    bmpSource.CreateOptions = BitmapCreateOptions.None;
                    bmpSource.StreamSource = imgData.m_ImageStream;
                    if (bWidhDimension)
                    {
                        bmpSource.DecodePixelWidth = iThumbnailResolution;
                    }
                    else
                    {
                        bmpSource.DecodePixelHeight = iThumbnailResolution;
                    }
                    bmpSource.EndInit();

                    if (bmpSource.CanFreeze) { bmpSource.Freeze(); }

                    imgData.ImageThumbnail = bmpSource;

                    if (imgData.ImageThumbnail.CanFreeze) { imgData.ImageThumbnail.Freeze(); }
                }
            }
            catch (InvalidEnumArgumentException exc) { OnException(exc); }
            catch (InvalidOperationException exc) { OnException(exc); }
            catch (ArgumentNullException exc) { OnException(exc); }
            catch (ArgumentException exc) { OnException(exc); }

            catch (Exception exc) { OnException(exc); }
        }
        /// <summary>
        /// Restituisce l'Immagine informata del parametro EXIFOrientation (angolo di rotazione in EXIF)
        /// </summary>
        /// <param name="imgSource"></param>
        /// <param name="metaEXIFOrientation"></param>
        /// <returns></returns>
        public static BitmapSource Rotate(BitmapSource imgSource, Orientation metaEXIFOrientation)
        {
            // Returns the source untouched for an upright orientation or an angle of 0. An angle
            // of 0 covers flip-only orientations, which this method does not mirror. Otherwise the
            // source is wrapped in a CachedBitmap and turned by 90, 180 or 270 degrees.
            int _angle = GetRotationAngle(metaEXIFOrientation);

            if (metaEXIFOrientation.IsRotateNoneFlipNone || _angle == 0)
            {
                return imgSource;
            }

            Action<Exception> OnException = (exc) => {
                System.Text.StringBuilder sbExcMsg = new System.Text.StringBuilder(Resources.USRMSGTXT_LOAD_IMAGE_FAILED);
                sbExcMsg.Replace(Resources.APPSTR_PLACEHOLDER_PARAM1, "");
                throw new ImageManagerException(sbExcMsg.ToString(), "Rotate", "imgSource", string.Empty, exc);
            };

            TransformedBitmap transBmp = null;

            try
            {
                RotateTransform transform = new RotateTransform(_angle);
                // A positive RotateTransform angle turns clockwise in WPF's y-down coordinates. A
                // 4000 x 3000 source turned 90 degrees yields a 3000 x 4000 bitmap, because
                // TransformedBitmap sizes itself to the transformed bounds.
                transBmp = new TransformedBitmap(new CachedBitmap(imgSource, BitmapCreateOptions.None, BitmapCacheOption.None), transform);

                if (transBmp.CanFreeze) { transBmp.Freeze(); }
            }
            catch (ArgumentException exc) { OnException(exc); }
            catch (NotSupportedException exc) { OnException(exc); }
            catch (InvalidOperationException exc) { OnException(exc); }

            return transBmp;
        }
        /// <summary>
        /// Combines downscaling and EXIF orientation in one TransformedBitmap. It applies a
        /// ScaleTransform, with a negative X factor for flipped orientations, followed by a
        /// RotateTransform. Scaling happens only with bChangeDimensions and a positive
        /// iMaxDimension, and never enlarges, because GetDecreasedImageSize only shrinks. A null
        /// source returns null, and an upright image that needs no scaling is returned as it is.
        /// </summary>
        public static BitmapSource TransformScaleRotate(BitmapSource imgSource, Orientation metaEXIFOrientation, int iMaxDimension = 0, bool bChangeDimensions = false)
        {
            if (imgSource == null) return null;

            double dScaleX = 1, dScaleY = 1;

            if (bChangeDimensions && iMaxDimension>0)
            {
                // Example: 4000 x 3000 with iMaxDimension 1080 gives a target of 1080 x 810, so
                // both factors are 1080 / 4000 = 810 / 3000 = 0.27.
                Size sDimension = GetDecreasedImageSize(imgSource.PixelWidth, imgSource.PixelHeight, iMaxDimension);

                dScaleX = sDimension.Width / imgSource.PixelWidth;
                dScaleY = sDimension.Height / imgSource.PixelHeight;
            }

            // Skipping requires both factors to be exactly 1. An image already within the limit
            // gets exactly 1, because GetDecreasedImageSize then returns its own size.
            if ( metaEXIFOrientation.IsRotateNoneFlipNone && dScaleX == 1 && dScaleY == 1)
            {
                return imgSource;
            }

            // The angle comes from GetRotationAngle, so a flipped rotation uses the same angle as
            // the matching unflipped one, and the flip comes only from the sign of dScaleX.
            int _angle = GetRotationAngle(metaEXIFOrientation);

            if (metaEXIFOrientation.IsRotateNoneFlipX ||
                metaEXIFOrientation.IsRotate90FlipX   ||
                metaEXIFOrientation.IsRotate180FlipX  ||
                metaEXIFOrientation.IsRotate270FlipX)
            {
                // The orientations that include a horizontal flip negate the X scale factor
                // computed above.
                dScaleX = -dScaleX;
            }

            Action<Exception> OnException = (exc) => {
                System.Text.StringBuilder sbExcMsg = new System.Text.StringBuilder(Resources.USRMSGTXT_LOAD_IMAGE_FAILED);
                sbExcMsg.Replace(Resources.APPSTR_PLACEHOLDER_PARAM1, "");
                throw new ImageManagerException(sbExcMsg.ToString(), "TransformScaleRotate", "imgSource", string.Empty, exc);
            };

            try
            {
                // TransformGroup applies its children in order, so pixels are scaled and mirrored
                // first and rotated second. Example: RotateNoneFlipX with no size limit becomes
                // ScaleTransform(-1, 1) alone, since dScaleX is no longer 1 and the angle is 0.
                TransformedBitmap transBmp = new TransformedBitmap();
                transBmp.BeginInit();
                transBmp.Source = imgSource;
                TransformGroup transGroup = new TransformGroup();
                // A ScaleTransform is added only when either factor differs from 1.
                if (dScaleX != 1 || dScaleY != 1)
                {
                    transGroup.Children.Add(new ScaleTransform(dScaleX, dScaleY));
                }
                if (_angle != 0) { transGroup.Children.Add(new RotateTransform(_angle)); }

                transBmp.Transform = transGroup;
                transBmp.EndInit();

                if (transBmp.CanFreeze) { transBmp.Freeze(); }

                return transBmp;
            }
            catch (ArgumentException exc) { OnException(exc); }
            catch (NotSupportedException exc) { OnException(exc); }
            catch (InvalidOperationException exc) { OnException(exc); }

            return null;
        }
        /// <summary>
        /// Returns a emlarged or shrinking source image 
        /// </summary>
        /// <param name="streamSource">source stream</param>
        /// <param name="bDecodePixelWidth">if true the new resolution is applied to the width, otherwise to the height</param>
        /// <param name="iNewResolution">new size in pixels</param>
        /// <returns></returns>
        public static BitmapSource GetResizedBitmap(Stream streamSource, bool bDecodePixelWidth = true, int iNewResolution = 0)
        {
            // Decodes the stream into a BitmapImage with one side set to iNewResolution: the width
            // when bDecodePixelWidth is true, the height otherwise. The other side follows the
            // aspect ratio. A zero or negative iNewResolution decodes at full size. The stream is
            // rewound if seekable and remains the image's source.
            string strMethodName = "GetResizedBitmap(MemoryStream streamSource, int iThumbnailResolution)";
            System.Text.StringBuilder sbExcMsg = new System.Text.StringBuilder(Resources.USRMSGTXT_LOAD_IMAGE_FAILED);
            sbExcMsg.Replace(Resources.APPSTR_PLACEHOLDER_PARAM1, "in memoria");
            try
            {
                if (streamSource.CanSeek)
                {
                    streamSource.Seek(0, System.IO.SeekOrigin.Begin);
                }

                BitmapImage bmpSource = new BitmapImage();
                bmpSource.BeginInit();
                bmpSource.CacheOption = BitmapCacheOption.None;
                bmpSource.StreamSource = streamSource;
                if ( iNewResolution > 0)
                {
                    if (bDecodePixelWidth)
                    {
                        bmpSource.DecodePixelWidth = iNewResolution;
                    }
                    else
                    {
                        bmpSource.DecodePixelHeight = iNewResolution;
                    }
                }
                bmpSource.EndInit();

                if (bmpSource.CanFreeze) { bmpSource.Freeze(); }

                return bmpSource;
            }
            catch(InvalidOperationException exc1) { throw new ImageManagerException(sbExcMsg.ToString(), strMethodName, "", "", exc1); }
            catch (NotSupportedException exc2) { throw new ImageManagerException(sbExcMsg.ToString(), strMethodName, "", "", exc2); }
        }
        /// <summary>
        /// Returns a emlarged or shrinking source image 
        /// </summary>
        /// <param name="source">source image</param>
        /// <param name="iMaxDimension">bigger size in pixels</param>
        /// <returns></returns>
        public static BitmapSource GetResizedBitmap(BitmapSource source, int iMaxDimension)
        {
            // Scales an already decoded bitmap so that its longer side is at most iMaxDimension,
            // keeping the aspect ratio. Example: 4000 x 3000 with 128 gives 128 x 96, a factor of
            // 0.032 on both axes. A bitmap already within the limit gets factors of 1 and is
            // wrapped unscaled.
            string strMethodName = "GetResizedBitmap(BitmapSource source, int iMaxDimension)";
            System.Text.StringBuilder sbExcMsg = new System.Text.StringBuilder(Resources.USRMSGTXT_LOAD_IMAGE_FAILED);
            sbExcMsg.Replace(Resources.APPSTR_PLACEHOLDER_PARAM1, "in memoria");
            Size sNuovoFormato = GetDecreasedImageSize(source.PixelWidth, source.PixelHeight, iMaxDimension);
            // The factors come from the rounded target size, so they can differ slightly. Example:
            // 1000 x 333 with a limit of 100 gives 100 x 33, so the factors are 0.1 and about
            // 0.0991.
            double dScaleX = sNuovoFormato.Width / source.PixelWidth;
            double dScaleY = sNuovoFormato.Height / source.PixelHeight;

            try
            {
                ScaleTransform scalebmpSource = new ScaleTransform(dScaleX, dScaleY);
                TransformedBitmap bmpScaleSource = new TransformedBitmap();
                bmpScaleSource.BeginInit();
                bmpScaleSource.Source = source;
                bmpScaleSource.Transform = scalebmpSource;
                bmpScaleSource.EndInit();

                if (bmpScaleSource.CanFreeze) { bmpScaleSource.Freeze(); }

                return bmpScaleSource;
            }
            catch (ArgumentNullException exc0) { throw new ImageManagerException(sbExcMsg.ToString(), strMethodName, "source", "null", exc0); }
            catch (InvalidOperationException exc1) { throw new ImageManagerException(sbExcMsg.ToString(), strMethodName, "", "", exc1); }
        }
        /// <summary>
        /// Restituisce l'immagine convertita in bytes informata dei parametri iMaxDimension e iQualityLevel (& EXIFOrientation)
        /// </summary>
        /// <param name="ImageUrl"></param>
        /// <param name="EXIFOrientation"></param>
        /// <param name="iMaxDimension"></param>
        /// <param name="iQualityLevel"></param>
        /// <returns></returns>
        public static byte[] GetImageBytes(string ImageUrl, Orientation EXIFOrientation, int iMaxDimension = 0, int iQualityLevel = JpegAdapter.BEST_JPEG_FOTO_QUALITY_LEVEL, bool bChangeDimensions = false)
        {
            // Re-encodes the image behind a file, pack or http URI as JPEG bytes. It decodes the
            // first frame, applies orientation and optional downscaling through
            // TransformScaleRotate, and copies the metadata with a resized-by marker and an
            // upright orientation tag. It then encodes at iQualityLevel. Each failure, including a
            // refused scheme, leaves through this lambda as ImageManagerException.
            byte[] bytes = new byte[0];

            Action<Exception> OnException = (exc) => {
                System.Text.StringBuilder sbExcMsg = new System.Text.StringBuilder(Resources.USRMSGTXT_LOAD_IMAGE_FAILED);
                sbExcMsg.Replace(Resources.APPSTR_PLACEHOLDER_PARAM1, "");
                throw new ImageManagerException(sbExcMsg.ToString(), "GetImageBytes", "ImageUrl", ImageUrl, exc);
            };

            try
            {
                Uri imgUri = new Uri(ImageUrl);

                // Only file, pack and plain http URIs pass this check. https, ftp and other
                // schemes throw here.
                if (!imgUri.IsFile && imgUri.Scheme != "pack" && imgUri.Scheme != "http")
                {
                    throw new UriFormatException(Resources.USRMSGTXT_WARNING_URISOURCE_FORMAT);
                }

                BitmapFrame bmpFrame = BitmapFrame.Create(imgUri, BitmapCreateOptions.None, BitmapCacheOption.None);

                if (bmpFrame == null)
                {
                    throw new ImageManagerException(Resources.USRMSGTXT_ARGUMENT_EXCEPTION, "GetImageBytes", "BitmapFrame.Create", "null", null);
                }

                BitmapMetadata metaData = null;
                if (bmpFrame.Metadata is BitmapMetadata)
                {
                    // The marker is written to a clone, so the frame's own metadata object is
                    // never modified. The IsFrozen check avoids writing to a copy that is
                    // read-only.
                    metaData = (BitmapMetadata)bmpFrame.Metadata;
                    if (metaData != null)
                    {
                        metaData = metaData.Clone();
                        if (metaData != null && !metaData.IsFrozen)
                        {
                            // This marker lets GetResizedImageBytes recognise bytes this class has
                            // already re-encoded and return them unchanged.
                            metaData.SetQuery
                            (
                                Resources.APPSTR_XMPMETADATA_TAGNAME_RESIZEDBY,
                                Resources.APPSTR_METADATA_TAGVAL_IMAGEMANAGER
                            );
                        }
                    }
                    // If cloning gave no metadata, fresh JPEG metadata carries the marker instead.
                    if (metaData == null)
                    {
                        metaData = new BitmapMetadata("jpg");
                        metaData.SetQuery
                        (
                                   Resources.APPSTR_XMPMETADATA_TAGNAME_RESIZEDBY,
                                   Resources.APPSTR_METADATA_TAGVAL_IMAGEMANAGER
                        );
                    }
                    // A null orientation from the caller is replaced by the one read from the
                    // file. A non-null orientation overrides the file's own tag.
                    if (EXIFOrientation == null && bmpFrame.Metadata is BitmapMetadata)
                    {
                        Metadata metaEXIFData = new Metadata(bmpFrame.Metadata as BitmapMetadata);
                        EXIFOrientation = metaEXIFData.Orientation;
                    }
                }

                // bChangeDimensions and iMaxDimension are passed through unchanged. Without the
                // flag, the output keeps its full pixel size and only the orientation changes.
                BitmapSource bmpSource = TransformScaleRotate(bmpFrame, EXIFOrientation, iMaxDimension, bChangeDimensions);

                // The pixels are now upright, so the orientation tag is reset for viewers not to
                // turn them again.
                if (metaData != null && !metaData.IsFrozen && metaData.Format == "jpg" && !EXIFOrientation.IsRotateNoneFlipNone)
                {
                    metaData.SetQuery("/app1/ifd/{ushort=274}", (ushort)PhotoOrientation.RotateNoneFlipNone);
                }

                ReadOnlyCollection<System.Windows.Media.ColorContext> cColor = bmpFrame.ColorContexts;
                // The new frame carries the transformed pixels, the edited metadata and the
                // source's color contexts, so color profile data is carried over. No thumbnail is
                // passed.
                BitmapFrame outBitmapFrame = BitmapFrame.Create(bmpSource,null,metaData, cColor);
                JpegBitmapEncoder encLocalFile = new JpegBitmapEncoder();
                encLocalFile.QualityLevel = iQualityLevel;
                encLocalFile.Frames.Add(outBitmapFrame);

                using (MemoryStream streamJpg = new MemoryStream())
                {
                    encLocalFile.Save(streamJpg);
                    streamJpg.Seek(0, SeekOrigin.Begin);
                    bytes = streamJpg.ToArray();
                }

                encLocalFile = null;
                outBitmapFrame = null;
                metaData = null;
            }
            catch (InvalidEnumArgumentException exc) { OnException(exc); }
            catch (ArgumentNullException exc) { OnException(exc); }
            catch (ArgumentException exc) { OnException(exc); }
            catch (UriFormatException exc) { OnException(exc); }

            catch (Exception exc) { OnException(exc); }

            return bytes;
        }
        /// <summary>
        /// Shrinks encoded image bytes to fit iMaxDimension and re-encodes them as JPEG. The input
        /// array comes back untouched whenever the work is not needed or would not help: the image
        /// already fits at the default quality, the header matches no known format, the bytes carry
        /// this class's marker, or the new JPEG is not smaller. iSrcWidth and iSrcHeight are taken
        /// as the source size and are not read from the bytes.
        /// </summary>
        public static byte[] GetResizedImageBytes(byte[] ImageBytesSource,
                                                  int iSrcWidth,
                                                  int iSrcHeight,
                                                  int iMaxDimension,
                                                  int iQualityLevel = JpegAdapter.BEST_JPEG_FOTO_QUALITY_LEVEL,
                                                  bool bChangeDimensions = true)
        {
            // Both sides must fit the limit. A quality of 0 or the best level then returns the
            // input as it is, while any other quality re-encodes to change compression. Example:
            // 1024 x 768 with a limit of 1600 at the best level returns the original array.
            if(iSrcWidth <= iMaxDimension && iSrcHeight <= iMaxDimension)
            {
                if (iQualityLevel == 0 || iQualityLevel == JpegAdapter.BEST_JPEG_FOTO_QUALITY_LEVEL)
                {
                    return ImageBytesSource;
                }
            }

            // Only headers recognised by GetImageFormat are re-encoded. Anything else comes back
            // unchanged instead of being passed to the decoder.
            if (GetImageFormat(ImageBytesSource) == ImageFormat.Unknown)
            {
                return ImageBytesSource;
            }
            string strMethodName = "GetResizedImageBytes()";
            System.Text.StringBuilder sbExcMsg = new System.Text.StringBuilder(Resources.USRMSGTXT_LOAD_IMAGE_FAILED);
            sbExcMsg.Replace(Resources.APPSTR_PLACEHOLDER_PARAM1, "in memoria");
            if (ImageBytesSource.Length == 0)
            {
                throw new ImageManagerException
                (
                    sbExcMsg.Append(Resources.USRMSGTXT_ARGUMENT_EXCEPTION).ToString(),
                    strMethodName,
                    "ImageBytesSource", "Senza dati immagine",
                    null
                );
            }

            // The target comes from the caller's dimensions. Example: 3000 x 2000 with a limit of
            // 1600 scales by min(1600 / 3000, 1600 / 2000) = 0.5333, giving 1600 x 1067, since
            // 2000 * 0.5333 rounds to 1067.
            Size scaledSize = GetDecreasedImageSize(iSrcWidth, iSrcHeight, iMaxDimension);
            bool bRes = false;

            BitmapMetadata metaData = null;
            ReadOnlyCollection<System.Windows.Media.ColorContext> cColor = null;

            // This first decode only collects metadata and color contexts. OnLoad reads the data
            // while the stream is open, before the using block closes it.
            using (MemoryStream streamSource = new MemoryStream(ImageBytesSource))
            {
                BitmapFrame bmpFrame = BitmapFrame.Create(streamSource, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);

                if (bmpFrame != null)
                {
                    cColor = bmpFrame.ColorContexts;
                    metaData = (BitmapMetadata)bmpFrame.Metadata;
                    if (metaData != null)
                    {
                        metaData = metaData.Clone();
                        if (metaData != null)
                        {
                            // A matching marker means the bytes were already written by this
                            // method or GetImageBytes, so they are returned without a second
                            // encode.
                            bRes = metaData.GetQuery(Resources.APPSTR_XMPMETADATA_TAGNAME_RESIZEDBY) as string == Resources.APPSTR_METADATA_TAGVAL_IMAGEMANAGER;
                            if (!bRes && !metaData.IsFrozen)
                            {
                                metaData.SetQuery
                                (
                                    Resources.APPSTR_XMPMETADATA_TAGNAME_RESIZEDBY,
                                    Resources.APPSTR_METADATA_TAGVAL_IMAGEMANAGER
                                );
                            }
                        }
                    }
                    if (metaData == null)
                    {
                        metaData = new BitmapMetadata("jpg");
                        metaData.SetQuery
                        (
                            Resources.APPSTR_XMPMETADATA_TAGNAME_RESIZEDBY,
                            Resources.APPSTR_METADATA_TAGVAL_IMAGEMANAGER
                        );
                    }
                    bmpFrame = null;
                }
            }

            if (bRes)
            {
                return ImageBytesSource;
            }

            byte[] retBuffer = new byte[0];

            try
            {
                using (MemoryStream streamSource = new MemoryStream(ImageBytesSource))
                {
                    BitmapImage bmpSource = new BitmapImage();

                    bmpSource.BeginInit();
                    bmpSource.CacheOption = BitmapCacheOption.OnLoad;
                    bmpSource.CreateOptions = BitmapCreateOptions.None;
                    // Only the width is set when scaledSize has one, so the decoder derives the
                    // height from the aspect ratio. The height branch is reached only for a
                    // non-positive width. With bChangeDimensions false, the image keeps its full
                    // size and only the quality changes.
                    if (bChangeDimensions)
                    {
                        if (scaledSize.Width > 0)
                        {
                            bmpSource.DecodePixelWidth = (int)scaledSize.Width;
                        }
                        else if (scaledSize.Height > 0)
                        {
                            bmpSource.DecodePixelHeight = (int)scaledSize.Height;
                        }
                    }

                    // Decoding happens at EndInit, and OnLoad reads everything then. The using
                    // block can therefore dispose the stream while the decoded bitmap stays
                    // usable.
                    bmpSource.StreamSource = streamSource;
                    bmpSource.EndInit();

                    if (bmpSource.CanFreeze) { bmpSource.Freeze(); }

                    // The output frame carries the cloned metadata with the marker and the
                    // source's color contexts. Without them, the re-encoded JPEG would lose the
                    // marker and color profile.
                    BitmapFrame resizedBitmapFrame = BitmapFrame.Create(bmpSource, null, metaData, cColor);

                    JpegBitmapEncoder jpgencoder = new JpegBitmapEncoder();
                    jpgencoder.QualityLevel = iQualityLevel;
                    jpgencoder.Frames.Add(resizedBitmapFrame);

                    using (MemoryStream streamJpg = new MemoryStream())
                    {
                        jpgencoder.Save(streamJpg);
                        streamJpg.Position = 0;
                        retBuffer = streamJpg.ToArray();
                    }

                    jpgencoder = null;
                    bmpSource = null;
                    resizedBitmapFrame = null;
                    metaData = null;
                }
            }
            catch (InvalidOperationException exc1)
            {
                throw new ImageManagerException(sbExcMsg.ToString(), strMethodName, "", "", exc1);
            }

            // A re-encode that is not smaller is discarded. Example: a 1,200,000-byte original
            // that encodes to 1,250,000 bytes returns the original array.
            if (retBuffer.Length >= ImageBytesSource.Length)
            {
                return ImageBytesSource;
            }

            return retBuffer;
        }
        /// <summary>
        /// Return the small thumbnail of the image source
        /// </summary>
        /// <param name="ImageUrl"></param>
        /// <param name="EXIFMetaData"></param>
        /// <returns></returns>
        public static BitmapSource GetThumbnail(string ImageUrl, ref Metadata EXIFMetaData)
        {
            // Returns a thumbnail for a file, pack or http URI. It uses the embedded thumbnail
            // when present, otherwise the frame scaled to DEFAULT_THUMBNAIL_RESOLUTION on its
            // longer side, and then rotates the result by the EXIF orientation. EXIFMetaData is
            // replaced only when the frame has BitmapMetadata; otherwise it stays as the caller
            // passed it. DelayCreation postpones initializing the frame until its data is first
            // needed.
            BitmapSource thumbnail = null;

            Action<Exception> OnException = (exc) => {
                System.Text.StringBuilder sbExcMsg = new System.Text.StringBuilder(Resources.USRMSGTXT_LOAD_IMAGE_FAILED);
                sbExcMsg.Replace(Resources.APPSTR_PLACEHOLDER_PARAM1, "");
                throw new ImageManagerException(sbExcMsg.ToString(), "GetThumbnail", "ImageUrl", ImageUrl, exc);
            };

            try
            {
                Uri imgUri = new Uri(ImageUrl);

                if (!imgUri.IsFile && imgUri.Scheme != "pack" && imgUri.Scheme != "http")
                {
                    throw new UriFormatException(Resources.USRMSGTXT_WARNING_URISOURCE_FORMAT);
                }

                BitmapFrame bmpFrame = BitmapFrame.Create(imgUri, BitmapCreateOptions.DelayCreation, BitmapCacheOption.Default);

                if (bmpFrame != null)
                {
                    if (bmpFrame.Thumbnail == null)
                    {
                        // Here the thumbnail is the whole frame scaled by GetResizedBitmap. For
                        // example, 4000 x 3000 becomes 128 x 96 before any rotation.
                        thumbnail = GetResizedBitmap(bmpFrame, DEFAULT_THUMBNAIL_RESOLUTION);
                    }
                    else
                    {
                        thumbnail = bmpFrame.Thumbnail;
                    }

                    if (bmpFrame.Metadata is BitmapMetadata)
                    {
                        EXIFMetaData = new Metadata(bmpFrame.Metadata as BitmapMetadata);
                        if (!EXIFMetaData.Orientation.IsRotateNoneFlipNone)
                        {
                            // Rotate returns its input unchanged for orientations that only flip,
                            // so only rotated images get a new bitmap.
                            thumbnail = Rotate(thumbnail, EXIFMetaData.Orientation);
                        }
                    }

                    if (thumbnail.CanFreeze) { thumbnail.Freeze(); }
                }
            }
            catch (InvalidEnumArgumentException exc) { OnException(exc); }
            catch (ArgumentNullException exc) { OnException(exc); }
            catch (ArgumentException exc) { OnException(exc); }
            catch (UriFormatException exc) { OnException(exc); }

            catch (Exception exc) { OnException(exc); }

            return thumbnail;
        }
        /// <summary>
        /// The MemoryStream is passed on undisposed. A thumbnail decoded by GetResizedBitmap with
        /// CacheOption.None keeps the stream as its source.
        /// </summary>
        public static BitmapSource GetThumbnail(byte[] bytesSource, int iThumbnailResolution = DEFAULT_THUMBNAIL_RESOLUTION)
        {
            return GetThumbnail(new MemoryStream(bytesSource), iThumbnailResolution);
        }
        /// <summary>
        /// Rewinds the stream, probes a frame, and returns either the embedded thumbnail or a new
        /// decode with the longer side at iThumbnailResolution. Landscape frames pass true so the
        /// decode is sized by width; square and portrait frames are sized by height. This overload
        /// applies no EXIF rotation.
        /// </summary>
        public static BitmapSource GetThumbnail(Stream streamSource, int iThumbnailResolution = DEFAULT_THUMBNAIL_RESOLUTION)
        {
            BitmapSource thumbnail = null;

            Action<Exception> OnException = (exc) => {
                System.Text.StringBuilder sbExcMsg = new System.Text.StringBuilder(Resources.USRMSGTXT_LOAD_IMAGE_FAILED);
                sbExcMsg.Replace(Resources.APPSTR_PLACEHOLDER_PARAM1, "");
                throw new ImageManagerException(sbExcMsg.ToString(), "GetThumbnail", "", "", exc);
            };

            try
            {
                if (streamSource.CanSeek)
                {
                    streamSource.Seek(0, System.IO.SeekOrigin.Begin);
                }

                BitmapFrame bmpFrame = BitmapFrame.Create(streamSource, BitmapCreateOptions.None, BitmapCacheOption.None);

                if (bmpFrame.Thumbnail != null)
                {
                    thumbnail = bmpFrame.Thumbnail;
                }
                else
                {
                    thumbnail = GetResizedBitmap(streamSource, (bmpFrame.PixelWidth > bmpFrame.PixelHeight), iThumbnailResolution);
                }
                    
                if (thumbnail.CanFreeze) { thumbnail.Freeze(); }                
            }
            catch (InvalidEnumArgumentException exc) { OnException(exc); }
            catch (ArgumentNullException exc) { OnException(exc); }
            catch (ArgumentException exc) { OnException(exc); }

            catch (Exception exc) { OnException(exc); }

            return thumbnail;
        }
        /// <summary>
        /// Maps an EXIF orientation to a clockwise angle for RotateTransform. Rotated orientations
        /// give 90, 180 or 270, with or without a horizontal flip. Null, upright and flip-only
        /// orientations give 0. TransformScaleRotate handles the flip separately through a negative
        /// X scale.
        /// </summary>
        public static int GetRotationAngle(Orientation metaEXIFOrientation)
        {
            int angle = 0;

            if (metaEXIFOrientation == null) return angle;

            if (metaEXIFOrientation.IsRotate90FlipX || metaEXIFOrientation.IsRotate90FlipNone)
            {
                angle = 90;
            }
            else if (metaEXIFOrientation.IsRotate180FlipX || metaEXIFOrientation.IsRotate180FlipNone)
            {
                angle = 180;
            }
            else if (metaEXIFOrientation.IsRotate270FlipX || metaEXIFOrientation.IsRotate270FlipNone)
            {
                angle = 270;
            }

            return angle;
        }
        /// <summary>
        /// Uses the same mapping as GetRotationAngle, but returns a Rotation value for
        /// BitmapImage.Rotation, which cannot express a flip. A null orientation gives Rotate0. The
        /// two methods must map the same orientations to the same angles.
        /// </summary>
        public static Rotation GetRotation(Orientation metaEXIFOrientation)
        {
            if (metaEXIFOrientation == null)
            {
                return Rotation.Rotate0;
            }

            if (metaEXIFOrientation.IsRotate90FlipX || metaEXIFOrientation.IsRotate90FlipNone)
            {
                return Rotation.Rotate90;
            }
            else if (metaEXIFOrientation.IsRotate180FlipX || metaEXIFOrientation.IsRotate180FlipNone)
            {
                return Rotation.Rotate180;
            }
            else if (metaEXIFOrientation.IsRotate270FlipX || metaEXIFOrientation.IsRotate270FlipNone)
            {
                return Rotation.Rotate270;
            }

            return Rotation.Rotate0;
        }
        /// <summary>
        /// These are the container formats GetImageFormat recognises from header bytes. Unknown is
        /// returned for any other input and for input too short to match.
        /// </summary>
        public enum ImageFormat
        {
            Bmp,
            Jpeg,
            Gif,
            Tiff,
            Png,
            Unknown
        }
        /// <summary>
        /// Read the first bytes of the image header searching file format
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static ImageFormat GetImageFormat(byte[] bytes)
        {
            // Signatures are compared with the leading bytes in a fixed order, and the first match
            // wins. BMP is checked first and needs only two bytes, so any buffer starting with
            // those two characters counts as BMP. Take yields fewer bytes from a shorter buffer,
            // so input shorter than a signature never matches it, and a null array throws from
            // Take.
            var bmp = Encoding.ASCII.GetBytes("BM");     // BMP
            var gif = Encoding.ASCII.GetBytes("GIF");    // GIF
            var png = new byte[] { 137, 80, 78, 71 };    // PNG
            var tiff = new byte[] { 73, 73, 42 };         // TIFF
            var tiff2 = new byte[] { 73, 32, 73 };           // TIFF
            var tiff3 = new byte[] { 77, 77, 42 };           // TIFF
            var tiff4 = new byte[] { 77, 77, 0, 42 };           // TIFF
            var tiff5 = new byte[] { 77, 77, 0, 43 };           // TIFF
            var jpeg = new byte[] { 255, 216, 255 };     // jpeg

            if (bmp.SequenceEqual(bytes.Take(bmp.Length)))
                return ImageFormat.Bmp;

            if (gif.SequenceEqual(bytes.Take(gif.Length)))
                return ImageFormat.Gif;

            if (png.SequenceEqual(bytes.Take(png.Length)))
                return ImageFormat.Png;

            // Five TIFF byte patterns are accepted, and a match on any one of them reports Tiff.
            if (tiff.SequenceEqual(bytes.Take(tiff.Length)) ||
                tiff2.SequenceEqual(bytes.Take(tiff2.Length)) ||
                tiff3.SequenceEqual(bytes.Take(tiff3.Length)) ||
                tiff4.SequenceEqual(bytes.Take(tiff4.Length)) ||
                tiff5.SequenceEqual(bytes.Take(tiff5.Length)))
            
                return ImageFormat.Tiff;

            // JPEG is tested last, after the other formats have been ruled out.
            if (jpeg.SequenceEqual(bytes.Take(jpeg.Length)))
                return ImageFormat.Jpeg;

            return ImageFormat.Unknown;
        }
        /// <summary>
        /// Returns the file extension detected from the image header
        /// </summary>
        /// <param name="ImageStream"></param>
        /// <returns></returns>
        public static string GetImageFileExtension(Stream ImageStream)
        {
            // Reads up to six bytes from the stream's current position and advances it. A caller
            // that then needs the whole image must seek back, as ToFile(Stream) does. JPEG headers
            // and unrecognised headers both map to ".jpg".
            string retExtension = string.Empty;

            byte[] bytes = new byte[6];
            ImageStream.Read(bytes, 0, bytes.Length);
            ImageFormat fmtImage = GetImageFormat(bytes);

            switch (fmtImage)
            {
                case ImageFormat.Bmp: retExtension = ".bmp"; break;
                case ImageFormat.Gif: retExtension = ".gif"; break;
                case ImageFormat.Png: retExtension = ".png"; break;
                case ImageFormat.Tiff: retExtension = ".tiff"; break;
                default: retExtension = ".jpg"; break;
            }

            return retExtension;
        }
        /// <summary>
        /// Reads a whole file into memory after rejecting null, empty and missing paths. With
        /// bCheckIfReady, it first polls FileSystemUtility.IsFileReady. Failures of the listed
        /// exception types become ImageManagerException naming the path.
        /// </summary>
        public static byte[] GetImageBytesFromPath(string strPathImgfile, bool bCheckIfReady = false)
        {
            string strMethodName = "GetImageBytesFromPath(string strPathImgfile, bool bCheckIfReady = false)";
            System.Text.StringBuilder sbExcMsg = new System.Text.StringBuilder(Resources.USRMSGTXT_LOAD_IMAGE_FAILED);
            sbExcMsg.Replace(Resources.APPSTR_PLACEHOLDER_PARAM1, strPathImgfile);
            byte[] oImageBytes=new byte[0];
            if (strPathImgfile == null)
            {
                throw new ImageManagerException(sbExcMsg.Append(Resources.USRMSGTXT_ARGUMENT_NULL_EXCEPTION).ToString(), strMethodName, "strPathImgfile", "null", null);
            }

            if (strPathImgfile.Length == 0)
            {
                throw new ImageManagerException(sbExcMsg.Append(Resources.USRMSGTXT_ARGUMENT_EXCEPTION).ToString(), strMethodName, "strPathImgfile", "", null);
            }

            if (!File.Exists(strPathImgfile))
            {
                throw new ImageManagerException(sbExcMsg.Append(Resources.USRMSGTXT_FILE_NOT_FOUND_EXCEPTION).ToString(), strMethodName, "strPathImgfile", "", null);
            }

            if (bCheckIfReady)
            {
                bool bFileReady = true;

                // The loop makes up to 10 checks with a 500 ms pause after each failed one except
                // the last. A file that never becomes ready costs nine pauses, about 4.5 s, before
                // the locked-file exception. A file ready on the first check costs no pause,
                // because setting the counter to 0 ends the loop.
                int iMaxAttempts = 10;
                int iWaitTimeMillisec = 500;

                do
                {
                    bFileReady = FileSystemUtility.IsFileReady(strPathImgfile);
                    iMaxAttempts--;
                    if (bFileReady)
                    {
                        iMaxAttempts = 0;
                    }

                    if (iMaxAttempts > 0)
                    {
                        Thread.Sleep(iWaitTimeMillisec);
                    }
                }
                while (iMaxAttempts > 0);

                if (!bFileReady)
                {
                    throw new ImageManagerException(sbExcMsg.Append(Resources.USRMSGTXT_FILE_LOCKED.Replace(Resources.APPSTR_PLACEHOLDER_PARAM1, strPathImgfile)).ToString(), "GetImageBytesFromPath(string strPathImgfile, bool bCheckIfReady = false)", "strPathImgfile", strPathImgfile, null);
                }
            }

            try
            {
                // File.ReadAllBytes opens, reads and closes the file in one call, so no handle
                // stays open afterwards.
                oImageBytes = File.ReadAllBytes(strPathImgfile);
            }
            catch (ArgumentOutOfRangeException exc1)
            {
                throw new ImageManagerException(sbExcMsg.ToString(), strMethodName, "strPathImgfile", strPathImgfile, exc1);
            }
            catch (PathTooLongException exc2)
            {
                throw new ImageManagerException(sbExcMsg.ToString(), strMethodName, "strPathImgfile", strPathImgfile, exc2);
            }
            catch (DirectoryNotFoundException exc3)
            {
                throw new ImageManagerException(sbExcMsg.ToString(), strMethodName, "strPathImgfile", strPathImgfile, exc3);
            }
            catch (FileLoadException exc5)
            {
                throw new ImageManagerException(sbExcMsg.ToString(), strMethodName, "strPathImgfile", strPathImgfile, exc5);
            }
            catch (FileNotFoundException exc6)
            {
                throw new ImageManagerException(sbExcMsg.ToString(), strMethodName, "strPathImgfile", strPathImgfile, exc6);
            }
            catch (InsufficientMemoryException exc7)
            {
                throw new ImageManagerException(sbExcMsg.ToString(), strMethodName, "strPathImgfile", strPathImgfile, exc7);
            }
            catch (OutOfMemoryException exc8)
            {
                throw new ImageManagerException(sbExcMsg.ToString(), strMethodName, "strPathImgfile", strPathImgfile, exc8);
            }
            catch (UnauthorizedAccessException exc9)
            {
                throw new ImageManagerException(sbExcMsg.ToString(), strMethodName, "strPathImgfile", strPathImgfile, exc9);
            }
            catch (NotSupportedException exc10)
            {
                throw new ImageManagerException(sbExcMsg.ToString(), strMethodName, "strPathImgfile", strPathImgfile, exc10);
            }
            catch (System.Security.SecurityException exc11)
            {
                throw new ImageManagerException(sbExcMsg.ToString(), strMethodName, "strPathImgfile", strPathImgfile, exc11);
            }
            catch (IOException exc12)
            {
                throw new ImageManagerException(sbExcMsg.ToString(), strMethodName, "strPathImgfile", strPathImgfile, exc12);
            }

            return oImageBytes;
        }
        /// <summary>
        /// Runs the same checks and readiness polling as GetImageBytesFromPath, but returns an open
        /// FileStream that the caller owns and must dispose. Polling waits 200 ms between checks,
        /// so a file that never becomes ready is given up after nine pauses, about 1.8 s.
        /// AppendLine puts the specific reason on its own line after the failure text.
        /// </summary>
        public static FileStream GetStreamFromPath(string strPathImgfile, bool bCheckIfReady = false)
        {
            string strMethodName = "GetStreamFromPath(string strPathImgfile, bool bCheckIfReady = false)";
            System.Text.StringBuilder sbExcMsg = new System.Text.StringBuilder(Resources.USRMSGTXT_LOAD_IMAGE_FAILED);
            sbExcMsg.Replace(Resources.APPSTR_PLACEHOLDER_PARAM1, strPathImgfile);

            if (strPathImgfile == null)
            {
                throw new ImageManagerException(sbExcMsg.AppendLine(Resources.USRMSGTXT_ARGUMENT_NULL_EXCEPTION).ToString(), strMethodName, "strPathImgfile", "null", null);
            }

            if (strPathImgfile.Length == 0)
            {
                throw new ImageManagerException(sbExcMsg.AppendLine(Resources.USRMSGTXT_ARGUMENT_EXCEPTION).ToString(), strMethodName, "strPathImgfile", "", null);
            }

            if (!File.Exists(strPathImgfile))
            {
                throw new ImageManagerException(sbExcMsg.AppendLine(Resources.USRMSGTXT_FILE_NOT_FOUND_EXCEPTION).ToString(), strMethodName, "strPathImgfile", "", null);
            }

            if (bCheckIfReady)
            {
                bool bFileReady = true;

                int iMaxAttempts = 10;
                int iWaitTimeMillisec = 200;

                do
                {
                    bFileReady = FileSystemUtility.IsFileReady(strPathImgfile);
                    iMaxAttempts--;
                    if (bFileReady)
                    {
                        iMaxAttempts = 0;
                    }

                    if (iMaxAttempts > 0)
                    {
                        Thread.Sleep(iWaitTimeMillisec);
                    }
                }
                while (iMaxAttempts > 0);

                if (!bFileReady)
                {
                    throw new ImageManagerException(sbExcMsg.AppendLine(Resources.USRMSGTXT_FILE_LOCKED.Replace(Resources.APPSTR_PLACEHOLDER_PARAM1, strPathImgfile)).ToString(), strMethodName, "strPathImgfile", strPathImgfile, null);
                }
            }

            try
            {
                // File.OpenRead opens the file for reading with read sharing, so other readers can
                // open it at the same time while writers are blocked.
                return File.OpenRead(strPathImgfile);
            }
            catch (ArgumentOutOfRangeException exc1)
            {
                throw new ImageManagerException(sbExcMsg.ToString(), strMethodName, "strPathImgfile", strPathImgfile, exc1);
            }
            catch (PathTooLongException exc2)
            {
                throw new ImageManagerException(sbExcMsg.ToString(), strMethodName, "strPathImgfile", strPathImgfile, exc2);
            }
            catch (DirectoryNotFoundException exc3)
            {
                throw new ImageManagerException(sbExcMsg.ToString(), strMethodName, "strPathImgfile", strPathImgfile, exc3);
            }
            catch (FileLoadException exc5)
            {
                throw new ImageManagerException(sbExcMsg.ToString(), strMethodName, "strPathImgfile", strPathImgfile, exc5);
            }
            catch (FileNotFoundException exc6)
            {
                throw new ImageManagerException(sbExcMsg.ToString(), strMethodName, "strPathImgfile", strPathImgfile, exc6);
            }
            catch (InsufficientMemoryException exc7)
            {
                throw new ImageManagerException(sbExcMsg.ToString(), strMethodName, "strPathImgfile", strPathImgfile, exc7);
            }
            catch (OutOfMemoryException exc8)
            {
                throw new ImageManagerException(sbExcMsg.ToString(), strMethodName, "strPathImgfile", strPathImgfile, exc8);
            }
            catch (UnauthorizedAccessException exc9)
            {
                throw new ImageManagerException(sbExcMsg.ToString(), strMethodName, "strPathImgfile", strPathImgfile, exc9);
            }
            catch (NotSupportedException exc10)
            {
                throw new ImageManagerException(sbExcMsg.ToString(), strMethodName, "strPathImgfile", strPathImgfile, exc10);
            }
            catch (System.Security.SecurityException exc11)
            {
                throw new ImageManagerException(sbExcMsg.ToString(), strMethodName, "strPathImgfile", strPathImgfile, exc11);
            }
            catch (IOException exc12)
            {
                throw new ImageManagerException(sbExcMsg.ToString(), strMethodName, "strPathImgfile", strPathImgfile, exc12);
            }
        }
        /// <summary>
        /// Estimates the decoded size in bytes as width x height x whole bytes per pixel, counting
        /// formats under 8 bits as 1 byte per pixel. Example: 4000 x 3000 at 32 bits gives
        /// 48,000,000, and a 1-bit 4000 x 3000 image still counts 12,000,000. Depths that are not
        /// multiples of 8 round down, so 12 bits counts as 1 byte.
        /// </summary>
        public static uint CalcImageMemorySize(BitmapFrame bmpFrameSource)
        {
            return Convert.ToUInt32(bmpFrameSource.PixelWidth * bmpFrameSource.PixelHeight * (bmpFrameSource.Format.BitsPerPixel >= 8 ? bmpFrameSource.Format.BitsPerPixel/8 : 1));
        }
        /// <summary>
        /// Scales both sides by one factor so that the longer side equals iMaxDimension. The source
        /// size comes back unchanged when the limit is zero or negative or when both sides already
        /// fit, so the method never enlarges. Example: 1920 x 1080 with a limit of 1280 scales by
        /// 0.6667 to 1280 x 720. Math.Round rounds exact halves to the even neighbour.
        /// </summary>
        public static Size GetDecreasedImageSize(int iSrcWidth, int iSrcHeight, int iMaxDimension)
        {
            Size scaledSize = default(Size);
            scaledSize.Width = iSrcWidth;
            scaledSize.Height = iSrcHeight;

            if (iMaxDimension > 0)
            {
                if (iSrcWidth > iMaxDimension || iSrcHeight > iMaxDimension)
                {
                    float scaleX = (float)iMaxDimension / (float)iSrcWidth;
                    float scaleY = (float)iMaxDimension / (float)iSrcHeight;
                    float scale = Math.Min(scaleX, scaleY);
                    scaledSize.Width = Math.Round(iSrcWidth * scale);
                    scaledSize.Height = Math.Round(iSrcHeight * scale);
                }
            }

            return scaledSize;
        }
        /// <summary>
        /// Copies the pixels into a new bitmap with the same size, format and palette but a new
        /// DPI, which changes only the size WPF lays it out at. For example, 1000 pixels at 300 DPI
        /// span 320 device-independent units, and 1000 units at 96 DPI. The result is not frozen.
        /// </summary>
        public static BitmapSource ConvertImageToDPI(BitmapSource bitmapSrc, double dNewDPI = 96)
        {
            int iWidth = bitmapSrc.PixelWidth;
            int iHeight = bitmapSrc.PixelHeight;
            // The stride is the width times whole bytes per pixel, rounded up. At 24 bits that is
            // (24 + 7) / 8 = 3, so a 1000-pixel row takes 3000 bytes.
            int iBytesPerPixel = (bitmapSrc.Format.BitsPerPixel + 7) / 8;
            int iStride = iWidth * iBytesPerPixel;
            byte[] pixelData = new byte[iStride * iHeight];
            bitmapSrc.CopyPixels(pixelData, iStride, 0);

            return BitmapSource.Create(iWidth, iHeight, dNewDPI, dNewDPI, bitmapSrc.Format, bitmapSrc.Palette, pixelData, iStride);
        }
        /// <summary>
        /// Converts a BitmapImage to another pixel format through FormatConvertedBitmap and freezes
        /// the result when possible.
        /// </summary>
        public static BitmapSource ConvertImageToPixelFormat(BitmapImage source, PixelFormat newformat)
        {
            string strMethodName = "ConvertImageToPixelFormat(BitmapImage source, PixelFormat newformat)";
            System.Text.StringBuilder sbExcMsg = new System.Text.StringBuilder(Resources.USRMSGTXT_LOAD_IMAGE_FAILED);
            sbExcMsg.Replace(Resources.APPSTR_PLACEHOLDER_PARAM1, "");
            // Indexed targets are refused before conversion because no destination palette is
            // supplied. The check compares against the four predefined indexed formats.
            if (newformat == PixelFormats.Indexed1 ||
                newformat == PixelFormats.Indexed2 ||
                newformat == PixelFormats.Indexed4 ||
                newformat == PixelFormats.Indexed8)
            {
                throw new ImageManagerException(sbExcMsg.Append(Resources.USRMSGTXT_URI_FORMAT_EXCEPTION).ToString(), strMethodName, "newformat", "PixelFormats.Indexed?", null);
            }

            FormatConvertedBitmap bmpConverted = new FormatConvertedBitmap();

            try
            {
                bmpConverted.BeginInit();
                bmpConverted.Source = source;
                bmpConverted.DestinationFormat = newformat;
                bmpConverted.EndInit();

                if (bmpConverted.CanFreeze) { bmpConverted.Freeze(); }
            }
            catch (InvalidOperationException ex) { throw new ImageManagerException(sbExcMsg.ToString(), strMethodName + "...bmpConverted", "", "", ex); }

            return bmpConverted;
        }
        /// <summary>
        /// Converte source image to bytes array 
        /// </summary>
        /// <param name="strUriSource"></param>
        /// <returns></returns>
        public static byte[] ToByteArray(this string strUriSource)
        {
            // Parses an absolute URI and passes it to ToByteArray(Uri). Constructor failures are
            // wrapped here, but failures inside the Uri overload are already
            // ImageManagerException.
            string strMethodName = "ToByteArray(string strUriSource)";
            System.Text.StringBuilder sbExcMsg = new System.Text.StringBuilder(Resources.USRMSGTXT_LOAD_IMAGE_FAILED);
            sbExcMsg.Replace(Resources.APPSTR_PLACEHOLDER_PARAM1, strUriSource);
            try
            {
                return ToByteArray(new Uri(strUriSource, UriKind.Absolute));
            }
            catch (ArgumentNullException exc) { throw new ImageManagerException(sbExcMsg.ToString(), strMethodName, "uriSource", "null", exc); }
            catch (ArgumentException exc) { throw new ImageManagerException(sbExcMsg.ToString(), strMethodName, "uriSource", strUriSource, exc); }

            catch (UriFormatException exc) { throw new ImageManagerException(sbExcMsg.ToString(), strMethodName, "uriSource", strUriSource, exc); }
        }
        /// <summary>
        /// Converte source image to bytes array 
        /// </summary>
        /// <param name="uriSource"></param>
        /// <returns></returns>
        public static byte[] ToByteArray(this Uri uriSource)
        {
            // Returns the raw, undecoded bytes behind an absolute URI. Pack resources come through
            // the application's resource stream, file URIs through GetImageBytesFromPath with the
            // readiness check on, and http through WebClient. https and every other scheme are
            // refused with ImageManagerException.
            string strMethodName = "ToByteArray(Uri uriSource)";
            System.Text.StringBuilder sbExcMsg = new System.Text.StringBuilder(Resources.USRMSGTXT_LOAD_IMAGE_FAILED);
            sbExcMsg.Replace(Resources.APPSTR_PLACEHOLDER_PARAM1, uriSource.OriginalString);

            if (!uriSource.IsAbsoluteUri)
            {
                throw new ImageManagerException(sbExcMsg.ToString() + Resources.USRMSGTXT_URI_FORMAT_EXCEPTION, strMethodName, "uriSource", uriSource.OriginalString, null);
            }

            byte[] retBuffer = new Byte[0];

            try
            {
                if (uriSource.Scheme == "pack")
                {
                    // Stream.ToByteArray rewinds the stream before and after reading and leaves it
                    // open, so the resource stream is closed here.
                    using (Stream resStream = Application.GetResourceStream(uriSource).Stream) retBuffer = resStream.ToByteArray();
                }
                else if (uriSource.IsFile)
                {
                    // The readiness check is on here, so a file still locked by another process is
                    // polled for up to about 4.5 s.
                    retBuffer = GetImageBytesFromPath(uriSource.LocalPath, true);
                }
                else if(uriSource.Scheme == "http")
                {
                    // DownloadData blocks until the whole response has arrived, and the using
                    // statement disposes the WebClient right after.
                    using (WebClient client = new WebClient()) retBuffer = client.DownloadData(uriSource);
                }
                else
                {
                    throw new ImageManagerException(sbExcMsg.ToString() + "Il formato del parametro non è gestito.", strMethodName, "uriSource", uriSource.OriginalString, null);
                }
            }
            catch (ArgumentNullException exc) { throw new ImageManagerException(sbExcMsg.ToString(), strMethodName, "uriSource", "null", exc); }
            catch (ArgumentException exc) { throw new ImageManagerException(sbExcMsg.ToString(), strMethodName, "uriSource", uriSource.OriginalString, exc); }
            catch (IOException exc) { throw new ImageManagerException(sbExcMsg.ToString(), strMethodName, "uriSource", uriSource.OriginalString, exc); }

            catch (InvalidOperationException exc) { throw new ImageManagerException(sbExcMsg.ToString() + "Formato non gestito.", strMethodName, "uriSource", "", exc); }

            return retBuffer;
        }
        /// <summary>
        /// Convert a BitmapImage to an array of bytes with flag UriSoure.Scheme == "pack" or cacheoption == onLoad 
        /// </summary>
        /// <param name="imageSource"></param>
        /// <returns></returns>
        public static byte[] ToByteArray(this BitmapImage imageSource)
        {
            // Returns the bytes of the stream the image was created from. An image created from a
            // UriSource has a null StreamSource, which leads to the null-argument
            // ImageManagerException in ToByteArray(Stream).
            return imageSource.StreamSource.ToByteArray();
        }
        /// <summary>
        /// Reads the whole stream from its start into an array. The stream must support Length and
        /// Seek, and a zero-length stream is refused.
        /// </summary>
        public static byte[] ToByteArray(this Stream streamSource)
        {
            string strMethodName = "ToByteArray(Stream streamSource)";
            System.Text.StringBuilder sbExcMsg = new System.Text.StringBuilder(Resources.USRMSGTXT_LOAD_IMAGE_FAILED);
            sbExcMsg.Replace(Resources.APPSTR_PLACEHOLDER_PARAM1, "in memoria");

            if (streamSource == null)
            {
                throw new ImageManagerException(sbExcMsg.Append(Resources.USRMSGTXT_ARGUMENT_NULL_EXCEPTION).ToString(), strMethodName, "streamSource", "null", null);
            }

            if (streamSource.Length == 0)
            {
                throw new ImageManagerException(sbExcMsg.Append(Resources.USRMSGTXT_ARGUMENT_EXCEPTION).ToString(), strMethodName, "streamSource", "", null);
            }

            byte[] retBuffer = new Byte[0];

            try
            {
                streamSource.Seek(0, System.IO.SeekOrigin.Begin);
                // The leaveOpen argument keeps the BinaryReader from closing the caller's stream
                // when it is disposed. ReadBytes does not use the encoding argument.
                using (BinaryReader br = new BinaryReader(streamSource, Encoding.UTF8, true))
                {
                    retBuffer = br.ReadBytes((int)streamSource.Length);
                }
                // The stream is rewound so it is left at position 0 for the caller.
                streamSource.Seek(0, System.IO.SeekOrigin.Begin);
            }
            catch (ArgumentOutOfRangeException exc) { throw new ImageManagerException(sbExcMsg.ToString(), strMethodName, "streamSource", streamSource.Length.ToString(), exc); }
            catch (IOException exc) { throw new ImageManagerException(sbExcMsg.ToString(), strMethodName, "streamSource", "", exc); }
            catch (NotSupportedException exc) { throw new ImageManagerException(sbExcMsg.ToString(), strMethodName, "streamSource", "", exc); }
            catch (ObjectDisposedException exc) { throw new ImageManagerException(sbExcMsg.ToString(), strMethodName, "streamSource", "", exc); }

            return retBuffer;
        }
        /// <summary>
        /// Convert image source to the bytes array intormed by known quality factor
        /// </summary>
        /// <param name="bmpSource"></param>
        /// <returns></returns>
        public static byte[] ToJpegByteArray(this BitmapSource bmpSource, int iQFactor = JpegAdapter.BEST_JPEG_FOTO_QUALITY_LEVEL)
        {
            // Encodes a bitmap as JPEG at iQFactor and returns the bytes.
            string strMethodName = "ToJpegByteArray(this BitmapSource bmpSource)";
            System.Text.StringBuilder sbExcMsg = new System.Text.StringBuilder(Resources.USRMSGTXT_LOAD_IMAGE_FAILED);
            sbExcMsg.Replace(Resources.APPSTR_PLACEHOLDER_PARAM1, "");

            if (bmpSource == null)
            {
                throw new ImageManagerException(sbExcMsg.Append(Resources.USRMSGTXT_ARGUMENT_NULL_EXCEPTION).ToString(), strMethodName, "bmpSource", "null", null);
            }

            byte[] retBuffer = new Byte[0];

            try
            {
                JpegBitmapEncoder encoder = new JpegBitmapEncoder();

                // A BitmapFrame is added as it is, which keeps its metadata and color contexts.
                // Any other source is wrapped in a plain BitmapFrame first.
                if (bmpSource is BitmapFrame)
                {
                    encoder.Frames.Add(bmpSource as BitmapFrame);
                }
                else
                {
                    encoder.Frames.Add(BitmapFrame.Create(bmpSource));
                }

                // JpegBitmapEncoder accepts quality levels from 1 to 100. A value outside that
                // range, such as 0, throws ArgumentOutOfRangeException, which the matching clause
                // wraps.
                encoder.QualityLevel = iQFactor;

                using (MemoryStream stream = new MemoryStream())
                {
                    encoder.Save(stream);
                    stream.Seek(0, System.IO.SeekOrigin.Begin);
                    retBuffer = stream.ToArray();
                }
            }
            catch (NotSupportedException exc) { throw new ImageManagerException(sbExcMsg.ToString(), strMethodName + "...encoder.Save(stream)", "", "", exc); }
            catch (ArgumentOutOfRangeException exc) { throw new ImageManagerException(sbExcMsg.ToString(), strMethodName + "...stream.Position...", "", "", exc); }
            catch (ArgumentException exc) { throw new ImageManagerException(sbExcMsg.ToString(), strMethodName + "...BitmapFrame.Create(...)", "", "", exc); }
            catch (UnauthorizedAccessException exc) { throw new ImageManagerException(sbExcMsg.ToString(), strMethodName + "...stream.ToArray()", "", "", exc); }
            catch (ObjectDisposedException exc) { throw new ImageManagerException(sbExcMsg.ToString(), strMethodName + "...stream.Position...", "", "", exc); }
            catch (InvalidOperationException exc) { throw new ImageManagerException(sbExcMsg.ToString(), strMethodName + "...encoder.Save(stream)", "", "", exc); }

            return retBuffer;
        }
        /// <summary>
        /// Return a stream formed by jpeg imagemined by JpegQFactor value 
        /// </summary>
        /// <param name="bmpSource"></param>
        /// <returns></returns>
        public static Stream ToJpegStream(this BitmapSource bmpSource, int iQFactor = JpegAdapter.BEST_JPEG_FOTO_QUALITY_LEVEL)
        {
            // Encodes the bitmap the same way as ToJpegByteArray but returns the MemoryStream
            // itself, positioned at 0. The caller owns the stream and disposes it.
            string sMethodName = "ToJpegStream(this BitmapSource bmpSource, int iQFactor = JpegAdapter.BEST_JPEG_FOTO_QUALITY_LEVEL)";
            System.Text.StringBuilder sbExcMsg = new System.Text.StringBuilder(Resources.USRMSGTXT_SAVE_IMAGE_FAILED);
            sbExcMsg.Replace(Resources.APPSTR_PLACEHOLDER_PARAM1, "");

            if (bmpSource == null)
            {
                throw new ImageManagerException(sbExcMsg.Append(Resources.USRMSGTXT_ARGUMENT_NULL_EXCEPTION).ToString(), sMethodName, "bmpSource", "null", null);
            }
        
            Action<Exception> OnException = (exc) => {
                throw new ImageManagerException(sbExcMsg.ToString(), sMethodName, "...encoder.Save(stream)", string.Empty, exc);
            };
            
            try
            {
                JpegBitmapEncoder encoder = new JpegBitmapEncoder();
                
                if (bmpSource is BitmapFrame)
                {
                    encoder.Frames.Add(bmpSource as BitmapFrame);
                }
                else
                {
                    encoder.Frames.Add(BitmapFrame.Create(bmpSource));
                }

                encoder.QualityLevel = iQFactor;

                // The stream is not in a using block because it is the return value. On failure it
                // is simply dropped.
                MemoryStream stream = new MemoryStream();
                
                encoder.Save(stream);
                stream.Seek(0, System.IO.SeekOrigin.Begin);
                
                return stream;
            }
            catch (NotSupportedException exc) { OnException(exc); }
            catch (ArgumentOutOfRangeException exc) { OnException(exc); }
            catch (ArgumentException exc) { OnException(exc); }
            catch (UnauthorizedAccessException exc) { OnException(exc); }
            catch (ObjectDisposedException exc) { OnException(exc); }
            catch (IOException exc) { OnException(exc); }

            catch (InvalidOperationException exc) { OnException(exc); }

            return null;
        }
        /// <summary>
        /// Convert a visual element to a bitmapsource image
        /// </summary>
        /// <param name="visualToRender"></param>
        /// <param name="dDesiredDpi"></param>
        /// <param name="dActualWidth"></param>
        /// <param name="dActualHeight"></param>
        /// <param name="dCurrentRenderingDpi"></param>
        /// <returns></returns>
        /// <remarks>il default per wpf è 96dpi, nei dispositivi n7 è 227dpi</remarks>
        public static BitmapSource RenderBitmap(this Visual visualToRender, double dDesiredDpi, double dActualWidth, double dActualHeight, double dCurrentRenderingDpi = DEFAULT_RENDER_DPI)
        {
            // Renders a visual into a Pbgra32 RenderTargetBitmap whose pixel size is the given
            // size scaled by dDesiredDpi / dCurrentRenderingDpi. Example: a 200 x 100 visual
            // rendered for 192 DPI at the default 96 gives 400 x 200 pixels. A desired DPI of 0
            // falls back to 96. The result is not frozen.
            if (dDesiredDpi == 0)
            {
                dDesiredDpi = DEFAULT_RENDER_DPI;
            }

            double dScaleToDesiredDpi = dDesiredDpi / dCurrentRenderingDpi;
            
            try
            {
                // Convert.ToInt32 rounds exact halves to even, so 100.5 becomes 100. Sizes the
                // constructor rejects raise ArgumentOutOfRangeException, which is wrapped below
                // together with the scale factor.
                RenderTargetBitmap bmpSource = new RenderTargetBitmap(Convert.ToInt32(dScaleToDesiredDpi * dActualWidth),
                                                                      Convert.ToInt32(dScaleToDesiredDpi * dActualHeight),
                                                                      dDesiredDpi, dDesiredDpi, PixelFormats.Pbgra32);
                bmpSource.Render(visualToRender);
                return bmpSource;
            }
            catch (ArgumentOutOfRangeException ex)
            {
                System.Text.StringBuilder sbExcMsg = new System.Text.StringBuilder(Resources.USRMSGTXT_SAVE_IMAGE_FAILED);
                sbExcMsg.Replace(Resources.APPSTR_PLACEHOLDER_PARAM1, "");

                throw new ImageManagerException(sbExcMsg.ToString(), "RenderBitmap", "dScaleToDesiredDpi", dScaleToDesiredDpi.ToString(), ex);
            }
        }
        /// <summary>
        /// Convert a visual element to a bitmapsource image
        /// </summary>
        /// <param name="elementToRender"></param>
        /// <param name="dDesiredDpi"></param>
        /// <param name="dCurrentRenderDpi"></param>
        /// <returns></returns>
        /// <remarks>il default per wpf è 96dpi, nei dispositivi n7 è 227dpi</remarks>
        public static BitmapSource RenderBitmap(this UIElement elementToRender, double dDesiredDpi, double dCurrentRenderDpi = DEFAULT_RENDER_DPI)
        {
            // Uses the element's RenderSize, which is set only by layout. An element that was
            // never measured and arranged has a 0 x 0 size.
            if (dDesiredDpi == 0)
            {
                dDesiredDpi = DEFAULT_RENDER_DPI;
            }

            // The same DPI scaling as the Visual overload applies. For example, a 300 x 150
            // element at 144 DPI renders 450 x 225 pixels.
            Size elementSize = elementToRender.RenderSize;

            double dScaleToDesiredDpi = dDesiredDpi / dCurrentRenderDpi;
            
            try
            {
                RenderTargetBitmap bmpSource = new RenderTargetBitmap(Convert.ToInt32(dScaleToDesiredDpi * elementSize.Width),
                                                                       Convert.ToInt32(dScaleToDesiredDpi * elementSize.Height),
                                                                       dDesiredDpi, dDesiredDpi, PixelFormats.Pbgra32);
                bmpSource.Render(elementToRender);
                
                return bmpSource;
            }
            catch (ArgumentOutOfRangeException ex)
            {
                System.Text.StringBuilder sbExcMsg = new System.Text.StringBuilder(Resources.USRMSGTXT_SAVE_IMAGE_FAILED);
                sbExcMsg.Replace(Resources.APPSTR_PLACEHOLDER_PARAM1, "");

                throw new ImageManagerException(sbExcMsg.ToString(), "RenderBitmap", "dScaleToDesiredDpi", dScaleToDesiredDpi.ToString(), ex);
            }
        }
        /// <summary>
        /// Save image source in the file image informed
        /// </summary>
        /// <param name="ImageSource"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool ToFile(this BitmapSource ImageSource, string path)
        {
            // A BitmapImage is written from its original StreamSource, so the file holds the
            // encoded bytes it was decoded from, without resizing or rotation. Any other bitmap is
            // first encoded as JPEG at the default quality.
            if (ImageSource is BitmapImage)
            {
                return ((BitmapImage)ImageSource).StreamSource.ToFile(path);
            }
            else
            {
                return ToJpegStream(ImageSource).ToFile(path);
            }
        }
        /// <summary>
        /// Save image stream in the file image informed
        /// </summary>
        /// <param name="ImageStream"></param>
        /// <param name="sFullpathFileName"></param>
        /// <returns></returns>
        public static bool ToFile(this Stream ImageStream, string sFullpathFileName)
        {
            // Copies the whole stream into the file. File.Create replaces an existing file of the
            // same name. Each listed failure becomes ImageManagerException through this lambda,
            // which always throws.
            bool bres = false;

            Action<Exception> OnException = (exc) => {
                string strMethodName = "ToFile(this Stream ImageStream, string m_FilePath)";
                System.Text.StringBuilder sbExcMsg = new System.Text.StringBuilder(Resources.USRMSGTXT_SAVE_IMAGE_FAILED);
                sbExcMsg.Replace(Resources.APPSTR_PLACEHOLDER_PARAM1, "");

                throw new ImageManagerException(sbExcMsg.ToString(), strMethodName, "uriSource", sFullpathFileName, exc);
            };

            try
            {
                if (!System.IO.Path.HasExtension(sFullpathFileName))
                {
                    // A path without an extension gets one from the header, so "photo" becomes
                    // "photo.png" for PNG data and "photo.jpg" for JPEG or unrecognised data.
                    ImageStream.Seek(0, System.IO.SeekOrigin.Begin);
                    string strImgformat = GetImageFileExtension(ImageStream);
                    sFullpathFileName = Path.ChangeExtension(sFullpathFileName, strImgformat);
                }

                // The stream is rewound again because detecting the extension consumed up to six
                // bytes.
                using (FileStream fs = File.Create(sFullpathFileName) )
                {
                    ImageStream.Seek(0, System.IO.SeekOrigin.Begin);

                    ImageStream.CopyTo(fs);
                }

                bres = true;
            }
            catch (ArgumentNullException exc) { OnException(exc); }
            catch (PathTooLongException exc) { OnException(exc); }
            catch (DirectoryNotFoundException exc) { OnException(exc); }
            catch (FileNotFoundException exc) { OnException(exc); }
            catch (UnauthorizedAccessException exc) { OnException(exc); }
            catch (NotSupportedException exc) { OnException(exc); }
            catch (System.Security.SecurityException exc) { OnException(exc); }
            catch (IOException exc) { OnException(exc); }

            return bres;
        }
        public static bool ToFile(this byte[] byImageBytes, string strOutputFile)
        {
            // Writes the bytes to a new file without overwriting. The chosen name is not returned,
            // so the caller cannot see a renamed file's name.
            string strMethodName = "ToFile(byte[] byImageBytes, string strOutputFile)";
            System.Text.StringBuilder sbExcMsg = new System.Text.StringBuilder(Resources.USRMSGTXT_SAVE_IMAGE_FAILED);
            sbExcMsg.Replace(Resources.APPSTR_PLACEHOLDER_PARAM1, "");

            bool bRes = false;

            if (byImageBytes == null)
            {
                throw new ImageManagerException(sbExcMsg.Append(Resources.USRMSGTXT_ARGUMENT_NULL_EXCEPTION).ToString(), strMethodName, "byImageBytes", "null", null);
            }

            if (strOutputFile == null)
            {
                throw new ImageManagerException(sbExcMsg.Append(Resources.USRMSGTXT_ARGUMENT_NULL_EXCEPTION).ToString(), strMethodName, "strOutputFile", "null", null);
            }

            try
            {
                StringBuilder sbTemp = new StringBuilder(strOutputFile);

                int i = 0;
                // While the name exists, a counter is inserted before the extension. Each attempt
                // is built from the original name, so "photo.jpg" is followed by "photo1.jpg",
                // then "photo2.jpg", never "photo12.jpg".
                while (File.Exists(sbTemp.ToString()))
                {
                    i++;
                    sbTemp.Length = 0;
                    sbTemp.Append(Path.Combine(Path.GetDirectoryName(strOutputFile), Path.GetFileNameWithoutExtension(strOutputFile))).Append(i.ToString()).Append(Path.GetExtension(strOutputFile));
                }
                strOutputFile = sbTemp.ToString();

                File.WriteAllBytes(strOutputFile, byImageBytes);
                bRes = true;
            }
            catch (NotSupportedException exc1) { throw new ImageManagerException(sbExcMsg.ToString(), strMethodName + "...new FileStream", "", "", exc1); }
            catch (ArgumentOutOfRangeException exc2) { throw new ImageManagerException(sbExcMsg.ToString(), strMethodName, "strOutputFile", strOutputFile, exc2); }
            catch (ArgumentNullException exc3) { throw new ImageManagerException(sbExcMsg.ToString(), strMethodName, "strOutputFile", strOutputFile, exc3); }
            catch (ArgumentException exc4) { throw new ImageManagerException(sbExcMsg.ToString(), strMethodName, "strOutputFile", strOutputFile, exc4); }
            catch (PathTooLongException exc5) { throw new ImageManagerException(sbExcMsg.ToString(), strMethodName + "...new FileStream", "strOutputFile", strOutputFile, exc5); }
            catch (DirectoryNotFoundException exc6) { throw new ImageManagerException(sbExcMsg.ToString(), strMethodName + "...new FileStream", "strOutputFile", strOutputFile, exc6); }
            catch (FileNotFoundException exc7) { throw new ImageManagerException(sbExcMsg.ToString(), strMethodName + "...new FileStream", "strOutputFile", strOutputFile, exc7); }
            catch (UnauthorizedAccessException exc8) { throw new ImageManagerException(sbExcMsg.ToString(), strMethodName + "...new FileStream", "strOutputFile", strOutputFile, exc8); }
            catch (System.Security.SecurityException exc9) { throw new ImageManagerException(sbExcMsg.ToString(), strMethodName + "...new FileStream", "strOutputFile", strOutputFile, exc9); }
            catch (IOException exc10) { throw new ImageManagerException(sbExcMsg.ToString(), strMethodName + "...new FileStream", "strOutputFile", strOutputFile, exc10); }
            return bRes;
        }
        /// <summary>
        /// Copia l'immagine nella clipboard
        /// </summary>
        /// <param name="bmpSource"></param>
        public static bool ToClipboard(this BitmapSource bmpSource, System.Text.StringBuilder sbResMsg)
        {
            // Puts the image on the clipboard and retries when the clipboard cannot be opened. A
            // null image returns false and adds nothing to sbResMsg.
            bool bres = false;

            if (bmpSource != null)
            {
                int iAttempts = 5;
                int iTimeout = 200;
                bool iflag = true;
                do
                {
                    try
                    {
                        // WPF's Clipboard must be used from an STA thread. Clear runs before
                        // SetImage so no earlier content remains next to the image.
                        Clipboard.Clear();
                        Clipboard.SetImage(bmpSource);
                        bres = true;
                        iflag = false;
                    }
                    catch (COMException exc)
                    {
                        // Only open-clipboard failures are retried: 5 attempts with 200 ms pauses,
                        // so at most four pauses, 0.8 s. Other COM errors append their message and
                        // stop at once, and other exception types leave the method.
                        if (GeneralUtility.IsOpenClipboardFailed(exc))
                        {
                            iAttempts--;

                            if (iAttempts > 0)
                            {
                                Thread.Sleep(iTimeout);
                            }
                            else
                            {
                                sbResMsg.AppendLine(exc.Message).Append(Resources.USRMSGTXT_OPEN_CLIPBOARD_FAILED_HINT);
                                iflag = false;
                            }
                        }
                        else
                        {
                            sbResMsg.Append(exc.Message);
                            iflag = false;
                        }
                    }
                }
                while (iflag);
            }

            return bres;
        }
        /// <summary>
        /// Loads the file through WIA's ImageFile and reads the date taken from its properties.
        /// Load failures come straight from the WIA COM object, unwrapped.
        /// </summary>
        public static DateTime? GetDateTimeTakenFromPath(string strPathImgfile)
        {
            WIA.ImageFile wiaImage =new WIA.ImageFile();
            wiaImage.LoadFile(strPathImgfile);
            return GetDateTimeTaken(wiaImage);
        }
        /// <summary>
        /// Date taken from the EXIF original date, else from the IFD date; null when neither is
        /// there or parses.
        /// </summary>
        public static DateTime? GetDateTimeTaken(WIA.ImageFile wiaImage)
        {
            // The EXIF original-date property is tried before the IFD date. A property whose value
            // is not a string becomes null, fails the parse, and the loop moves on.
            foreach (string strPropName in new string[] { WIADevice.WiaImageFilePropertyNames.wiaExifDtOrig, WIADevice.WiaImageFilePropertyNames.wiaIFDDateTime })
            {
                DateTime dtTaken;
                if (wiaImage.Properties.Exists(strPropName) &&
                    DateTime.TryParseExact(wiaImage.Properties[strPropName].get_Value() as string, m_DateTimeFormatStrings, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dtTaken))
                {
                    return dtTaken;
                }
            }

            return null;
        }
        /// <summary>
        /// The longer-side size in pixels of generated thumbnails, used when a file carries no
        /// embedded thumbnail.
        /// </summary>
        public const int DEFAULT_THUMBNAIL_RESOLUTION = 128;
        /// <summary>
        /// WPF's device-independent unit is 1/96 inch, so at 96 DPI one pixel equals one unit.
        /// </summary>
        public const double DEFAULT_RENDER_DPI = 96;
        /// <summary>
        /// These formats are tried in order by TryParseExact with the invariant culture. The first
        /// matches the colon-separated EXIF style with seconds; the others accept dashes, missing
        /// seconds or no separators. With DateTimeStyles.None, parsed values have
        /// DateTimeKind.Unspecified.
        /// </summary>
        private static string[] m_DateTimeFormatStrings = new string[] 
        { 
            "yyyy:MM:dd HH:mm:ss", 
            "yyyy:MM:dd HH:mm", 
            "yyyy-MM-dd HH-mm-ss", 
            "yyyy-MM-dd HH-mm",
            "yyyyMMdd HHmmss"
        };
        public enum ImageEncoderTypes
        {
            JPEG,
            BMP,
            PNG,
            TIF,
            GIF,
            WMP
        }
        private delegate void NoArgumentDelegate();
        private delegate BitmapSource NoArgumentRetImageDelegate();
        /// <summary>
        /// This is the decoded-size threshold in bytes that the loaders compare with
        /// CalcImageMemorySize. As a mutable public static field, changing it affects every later
        /// load in the process. Example: 10,000,000 admits a 2000 x 1500 24-bit image (9,000,000)
        /// at full size but not a 2000 x 2000 one (12,000,000).
        /// </summary>
        public static int MAX_DIMENSION_BYTES_LIMIT = 10000000;
    }
}
