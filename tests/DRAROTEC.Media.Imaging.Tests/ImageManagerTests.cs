/*
 * Tests ImageManager's static helpers: format and extension from header bytes, reading a file as
 * bytes or a stream with path checks, waiting on a locked file, shrinking sizes, rotation angles
 * and the date taken. The date test builds small JPEG files by hand, a little-endian TIFF
 * structure inside an APP1 Exif segment, so the dates in them are known exactly.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using Xunit;

namespace DRAROTEC.Media.Imaging.Tests
{
    public class ImageManagerTests
    {
        /// <summary>
        /// Every TIFF row, in either byte order and including one with 43 in place of 42, maps to
        /// Tiff; unrecognized bytes give Unknown, as does a two-byte array that begins like the PNG
        /// row but is too short. Unknown still yields the .jpg extension.
        /// </summary>
        [Theory]
        [InlineData(new byte[] { 66, 77, 0, 0, 0, 0 }, ImageManager.ImageFormat.Bmp, ".bmp")]
        [InlineData(new byte[] { 71, 73, 70, 56, 57, 97 }, ImageManager.ImageFormat.Gif, ".gif")]
        [InlineData(new byte[] { 137, 80, 78, 71, 13, 10 }, ImageManager.ImageFormat.Png, ".png")]
        [InlineData(new byte[] { 73, 73, 42, 0, 8, 0 }, ImageManager.ImageFormat.Tiff, ".tiff")]
        [InlineData(new byte[] { 73, 32, 73, 0, 0, 0 }, ImageManager.ImageFormat.Tiff, ".tiff")]
        [InlineData(new byte[] { 77, 77, 42, 0, 0, 0 }, ImageManager.ImageFormat.Tiff, ".tiff")]
        [InlineData(new byte[] { 77, 77, 0, 42, 0, 0 }, ImageManager.ImageFormat.Tiff, ".tiff")]
        [InlineData(new byte[] { 77, 77, 0, 43, 0, 0 }, ImageManager.ImageFormat.Tiff, ".tiff")]
        [InlineData(new byte[] { 255, 216, 255, 224, 0, 16 }, ImageManager.ImageFormat.Jpeg, ".jpg")]
        [InlineData(new byte[] { 0, 1, 2, 3, 4, 5 }, ImageManager.ImageFormat.Unknown, ".jpg")]
        [InlineData(new byte[] { 137, 80 }, ImageManager.ImageFormat.Unknown, ".jpg")]
        public void ImageFormatAndExtensionComeFromTheHeader(byte[] header, ImageManager.ImageFormat format, string extension)
        {
            Assert.Equal(format, ImageManager.GetImageFormat(header));
            // The same header goes in as an array for the format and as a stream at position 0 for
            // the extension.
            Assert.Equal(extension, ImageManager.GetImageFileExtension(new MemoryStream(header)));
        }

        [Fact]
        public void ImageFileIsReadAndBadPathsAreRefused()
        {
            string strPath = Path.GetTempFileName();
            File.WriteAllBytes(strPath, new byte[] { 255, 216, 255, 217 });

            Assert.Equal(new byte[] { 255, 216, 255, 217 }, ImageManager.GetImageBytesFromPath(strPath));
            // The caller owns the returned FileStream; disposing it releases the file.
            using (FileStream fs = ImageManager.GetStreamFromPath(strPath))
            {
                Assert.Equal(4, fs.Length);
            }

            // Null, empty and missing paths all fail alike from both methods, naming
            // strPathImgfile.
            foreach (string strBadPath in new string[] { null, "", strPath + ".missing" })
            {
                Assert.Equal("strPathImgfile", Assert.Throws<ImageManagerException>(() => ImageManager.GetImageBytesFromPath(strBadPath)).ParamName);
                Assert.Equal("strPathImgfile", Assert.Throws<ImageManagerException>(() => ImageManager.GetStreamFromPath(strBadPath)).ParamName);
            }
        }

        [Fact]
        public void FileHeldByAnotherHandleIsAwaitedThenRefused()
        {
            string strPath = Path.GetTempFileName();
            File.WriteAllBytes(strPath, new byte[] { 1, 2, 3 });

            // FileShare.None makes every other open fail until this block ends.
            using (File.Open(strPath, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                // With true as second argument the call is expected to give up with an
                // ImageManagerException carrying the path, not block.
                ImageManagerException exc = Assert.Throws<ImageManagerException>(() => ImageManager.GetImageBytesFromPath(strPath, true));
                Assert.Equal(strPath, exc.ParamValue);
                Assert.StartsWith("GetStreamFromPath", Assert.Throws<ImageManagerException>(() => ImageManager.GetStreamFromPath(strPath, true)).MethodName);
            }

            // Once the handle is closed the same call reads the bytes.
            Assert.Equal(new byte[] { 1, 2, 3 }, ImageManager.GetImageBytesFromPath(strPath, true));
        }

        [Fact]
        public void DecreasedSizeKeepsTheAspectRatioAndNeverEnlarges()
        {
            // 4000x3000 bounded by 1080: the longer side becomes 1080, the other 3000*1080/4000 =
            // 810. Portrait swaps the results, 800x600 already fits and stays, and a bound of 0
            // leaves the size as it is.
            Assert.Equal(new Size(1080, 810), ImageManager.GetDecreasedImageSize(4000, 3000, 1080));
            Assert.Equal(new Size(810, 1080), ImageManager.GetDecreasedImageSize(3000, 4000, 1080));
            Assert.Equal(new Size(800, 600), ImageManager.GetDecreasedImageSize(800, 600, 1080));
            Assert.Equal(new Size(4000, 3000), ImageManager.GetDecreasedImageSize(4000, 3000, 0));
        }

        [Theory]
        [InlineData(PhotoOrientation.RotateNoneFlipNone, 0)]
        [InlineData(PhotoOrientation.RotateNoneFlipX, 0)]
        [InlineData(PhotoOrientation.Rotate90FlipNone, 90)]
        [InlineData(PhotoOrientation.Rotate90FlipX, 90)]
        [InlineData(PhotoOrientation.Rotate180FlipNone, 180)]
        [InlineData(PhotoOrientation.Rotate180FlipX, 180)]
        [InlineData(PhotoOrientation.Rotate270FlipNone, 270)]
        [InlineData(PhotoOrientation.Rotate270FlipX, 270)]
        public void RotationAngleComesFromTheExifOrientation(PhotoOrientation eOrientation, int iAngle)
        {
            // Flip is ignored: each FlipX value gives its FlipNone angle, and null gives 0.
            Assert.Equal(iAngle, ImageManager.GetRotationAngle(new Orientation(eOrientation)));
            Assert.Equal(0, ImageManager.GetRotationAngle(null));
        }

        [Fact]
        public void DateTakenPrefersTheOriginalExifDate()
        {
            string strBoth = WriteExifJpeg("2021:03:04 05:06:07", "2020:01:02 03:04:05");
            string strOnlyDateTime = WriteExifJpeg("2021:03:04 05:06", null);
            string strNeither = WriteExifJpeg(null, null);

            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5), ImageManager.GetDateTimeTakenFromPath(strBoth));
            // A DateTime without seconds still parses, with seconds 0.
            Assert.Equal(new DateTime(2021, 3, 4, 5, 6, 0), ImageManager.GetDateTimeTakenFromPath(strOnlyDateTime));
            Assert.Null(ImageManager.GetDateTimeTakenFromPath(strNeither));
        }

        /// <summary>
        /// A JPEG holding only an EXIF segment: IFD0 with DateTime (306) and a pointer (34665) to
        /// the EXIF IFD with DateTimeOriginal (36867), each left out when null.
        /// </summary>
        private static string WriteExifJpeg(string strDateTime, string strDateTimeOriginal)
        {
            int iIfd0Entries = (strDateTime != null ? 1 : 0) + (strDateTimeOriginal != null ? 1 : 0);
            // Offsets count from the TIFF start: 8-byte header, 2-byte entry count, 12 bytes per
            // entry, 4-byte next-IFD offset. With both dates: 8 + 2 + 24 + 4 = 38.
            int iSubIfdOffset = 8 + 2 + 12 * iIfd0Entries + 4;
            // The EXIF IFD takes 18 bytes (count, one entry, next offset), so with both dates the
            // strings start at 56 and, after the 20-byte DateTime, the original date lands at 76.
            int iDataOffset = iSubIfdOffset + (strDateTimeOriginal != null ? 18 : 0);

            MemoryStream msTiff = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(msTiff);
            // BinaryWriter writes little-endian, matching the II byte order in this header.
            bw.Write(Encoding.ASCII.GetBytes("II*\0"));
            bw.Write(8);
            bw.Write((short)iIfd0Entries);
            if (strDateTime != null)
            {
                // Type 2 is ASCII, counting the closing NUL; the value is always an offset, which
                // holds because every date here is longer than the four bytes TIFF would store
                // inline.
                WriteEntry(bw, 306, 2, strDateTime.Length + 1, iDataOffset);
            }
            if (strDateTimeOriginal != null)
            {
                WriteEntry(bw, 34665, 4, 1, iSubIfdOffset);
            }
            bw.Write(0);
            if (strDateTimeOriginal != null)
            {
                bw.Write((short)1);
                WriteEntry(bw, 36867, 2, strDateTimeOriginal.Length + 1, iDataOffset + (strDateTime != null ? strDateTime.Length + 1 : 0));
                bw.Write(0);
            }
            // Strings go in the order the offsets assumed: DateTime, then DateTimeOriginal.
            foreach (string strDate in new string[] { strDateTime, strDateTimeOriginal })
            {
                if (strDate != null)
                {
                    bw.Write(Encoding.ASCII.GetBytes(strDate + "\0"));
                }
            }

            byte[] tiff = msTiff.ToArray();
            // The APP1 length counts its own two bytes and the six-byte Exif marker but not FF E1,
            // and is written high byte first.
            int iSegmentLength = 2 + 6 + tiff.Length;
            MemoryStream msJpeg = new MemoryStream();
            msJpeg.Write(new byte[] { 0xFF, 0xD8, 0xFF, 0xE1, (byte)(iSegmentLength >> 8), (byte)iSegmentLength }, 0, 6);
            msJpeg.Write(Encoding.ASCII.GetBytes("Exif\0\0"), 0, 6);
            msJpeg.Write(tiff, 0, tiff.Length);
            msJpeg.Write(new byte[] { 0xFF, 0xD9 }, 0, 2);

            string strPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".jpg");
            File.WriteAllBytes(strPath, msJpeg.ToArray());
            return strPath;
        }

        /// <summary>
        /// One 12-byte IFD entry: tag and type as 16 bits, count and value as 32 bits,
        /// little-endian.
        /// </summary>
        private static void WriteEntry(BinaryWriter bw, int iTag, int iType, int iCount, int iValue)
        {
            bw.Write((ushort)iTag);
            bw.Write((ushort)iType);
            bw.Write(iCount);
            bw.Write(iValue);
        }
    }
}
