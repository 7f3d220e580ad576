/*
 * Re-encodes an image as JPEG, optionally at a smaller decoded pixel size, keeping the first
 * frame's color contexts and a copy of its metadata. Each constructor stores the target size and
 * quality, then decodes the source to read frame 0, its color contexts and its metadata.
 * Separately, it loads a frozen BitmapImage decoded at the target size. Resize, called directly or
 * through SetImageAlreadyProcessed, wraps that image in a new frame; Encode or SaveAs then hands
 * the encoder this frame, or a copy of the original frame if Resize never ran.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DRAROTEC.Media.Imaging.Properties;

namespace DRAROTEC.Media.Imaging
{
    public class JpegAdapter
    {
        #region Constants

        public const int BEST_JPEG_FOTO_QUALITY_LEVEL = 100;
        public const int DEFAULT_JPEG_FOTO_QUALITY_LEVEL = 90;
        public const int DEFAULT_JPEG_DOCIMG_QUALITY_LEVEL = 5;

        #endregion

        #region Privates

        private readonly string m_FilePath;
        /// <summary>
        /// Byte length of the source, compared with the encoded output in IsSizeDecreased.
        /// </summary>
        private long m_OriginalSize;
        /// <summary>
        /// Target decode size; a zero width or height, the default for the path constructor, leaves
        /// that dimension unset.
        /// </summary>
        private Size m_NewImageSize;
        private int m_iQualityLevel = DEFAULT_JPEG_FOTO_QUALITY_LEVEL;
        private JpegBitmapEncoder m_JpegEncoder = new JpegBitmapEncoder();
        private BitmapDecoder m_ImageDecoder;
        /// <summary>
        /// Starts empty so GetImageByteArray and IsSizeDecreased can be called before Encode;
        /// afterwards it holds the output of the last Encode.
        /// </summary>
        private byte[] m_ImageBytes = new byte[0];
        private ReadOnlyCollection<ColorContext> m_ColorContexts;
        private BitmapImage m_ImageBitmapSource;
        private BitmapFrame m_OriginalFrame0;
        private BitmapFrame m_NewFrame;
        private BitmapMetadata m_Metadata;

        #endregion

        #region Properties

        public BitmapMetadata Metadata
        {
            get
            {
                return m_Metadata;
            }
            set
            {
                m_Metadata = value;
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Only this constructor sets m_FilePath, which Save needs; the target size stays 0 by 0,
        /// so the image is decoded at its full pixel size.
        /// </summary>
        public JpegAdapter(string FilePath, int iQualityLevel = DEFAULT_JPEG_FOTO_QUALITY_LEVEL)
        {
            m_FilePath = FilePath;
            SetupQualityLevel(iQualityLevel);
            SetupFromPath(FilePath);
        }

        public JpegAdapter(byte[] byImageBytes, Size ImageSize, int iQualityLevel = DEFAULT_JPEG_FOTO_QUALITY_LEVEL)
        {
            SetupNewImageSize(ImageSize);
            SetupQualityLevel(iQualityLevel);
            SetupFromByteArray(byImageBytes);
        }

        /// <summary>
        /// The stream is read twice: SetupFromStream reads its Length and rewinds it to decode,
        /// then its bytes feed the BitmapImage, so it must support seeking.
        /// </summary>
        public JpegAdapter(Stream ImageStream, Size ImageSize, int iQualityLevel = DEFAULT_JPEG_FOTO_QUALITY_LEVEL)
        {
            SetupNewImageSize(ImageSize);
            SetupQualityLevel(iQualityLevel);
            SetupFromStream(ImageStream);
            SetupBitmapImage(ImageStream.ToByteArray());
        }

        #endregion

        #region Setups

        private void SetupNewImageSize(Size ImageSize)
        {
            m_NewImageSize = ImageSize;
        }

        private void SetupQualityLevel(int iQualityLevel)
        {
            // A requested 75 becomes 90, and any other value passes unchanged. The value is only
            // checked when Encode or SaveAs assigns it to the encoder's QualityLevel, which
            // accepts 1 to 100.
            m_iQualityLevel = (iQualityLevel == 75) ? DEFAULT_JPEG_FOTO_QUALITY_LEVEL : iQualityLevel;
        }

        private void SetupFromPath(string FilePath)
        {
            byte[] byImageBytes = ImageManager.GetImageBytesFromPath(FilePath, false);
            SetupFromByteArray(byImageBytes);
        }

        private void SetupFromByteArray(byte[] byImageBytes)
        {
            // The decoder caches with OnLoad, so disposing this stream after SetupFromStream
            // leaves the decoded frame usable.
            using (MemoryStream MemStream = new MemoryStream(byImageBytes))
            {
                SetupFromStream(MemStream);
            }
            SetupBitmapImage(byImageBytes);
        }

        private void SetupFromStream(Stream ImageStream)
        {
            m_OriginalSize = ImageStream.Length;
            SetupImageDecoder(ImageStream);
            SetupBitmapFrame();
            SetupColorContexts();
            SetupMetadata();
        }

        private void SetupImageDecoder(Stream ImageStream)
        {
            ImageStream.Position = 0;
            // Rewinding lets a stream whose position has moved be decoded from its start.
            m_ImageDecoder = BitmapDecoder.Create(ImageStream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        }

        private void SetupBitmapFrame()
        {
            if (m_ImageDecoder != null)
            {
                // Only the first frame is kept; any further frames of the source are ignored.
                m_OriginalFrame0 = m_ImageDecoder.Frames[0];
            }
        }

        private void SetupColorContexts()
        {
            if (m_OriginalFrame0 != null)
            {
                m_ColorContexts = m_OriginalFrame0.ColorContexts;
            }
        }

        private void SetupMetadata()
        {
            if (m_ImageDecoder != null && m_OriginalFrame0 != null)
            {
                BitmapMetadata CastMetadata = (BitmapMetadata)m_OriginalFrame0.Metadata;
                if (CastMetadata != null)
                {
                    // Cloning gives a copy that is not frozen and not shared with the decoder's
                    // frame, so a tag written by SetImageAlreadyProcessed goes on the copy only.
                    m_Metadata = CastMetadata.Clone();
                }
            }
            if (m_Metadata == null)
            {
                // This fallback to empty JPEG metadata means m_Metadata is not null after
                // construction, so Resize takes its metadata branch.
                m_Metadata = new BitmapMetadata("jpg");
            }
        }

        private void SetupBitmapImage(byte[] byImageBytes)
        {
            using (MemoryStream MemStream = new MemoryStream(byImageBytes))
            {
                m_ImageBitmapSource = new BitmapImage();
                m_ImageBitmapSource.BeginInit();
                m_ImageBitmapSource.CacheOption = BitmapCacheOption.OnLoad;
                // No DelayCreation, so OnLoad decodes the bytes in EndInit, before the stream is
                // disposed.
                m_ImageBitmapSource.CreateOptions = BitmapCreateOptions.None;
                // For example, a target of 800 by 0 sets only DecodePixelWidth. A 4000 by 3000
                // source then decodes at 800 by 600, because the unset side keeps the aspect
                // ratio; setting both sides may distort it.
                if (m_NewImageSize.Width > 0)
                {
                    m_ImageBitmapSource.DecodePixelWidth = (int)m_NewImageSize.Width;
                }
                if (m_NewImageSize.Height > 0)
                {
                    m_ImageBitmapSource.DecodePixelHeight = (int)m_NewImageSize.Height;
                }
                m_ImageBitmapSource.StreamSource = MemStream;
                m_ImageBitmapSource.EndInit();
                if (m_ImageBitmapSource.CanFreeze)
                {
                    m_ImageBitmapSource.Freeze();
                }
            }
        }
        #endregion

        #region Methods for ImageManager

        public bool ImageAlreadyProcessed()
        {
            // Returns true only when the resized-by XMP tag holds exactly the ImageManager value;
            // a missing tag or a non-string value gives false.
            return (m_Metadata != null
                && m_Metadata.GetQuery(Resources.APPSTR_XMPMETADATA_TAGNAME_RESIZEDBY) as string == Resources.APPSTR_METADATA_TAGVAL_IMAGEMANAGER);
        }

        public void SetImageAlreadyProcessed()
        {
            // When the tag is already present nothing happens here, so a later Encode re-encodes
            // the original frame instead of a resized one.
            if (!ImageAlreadyProcessed())
            {
                if (!m_Metadata.IsFrozen)
                {
                    m_Metadata.SetQuery(
                           Resources.APPSTR_XMPMETADATA_TAGNAME_RESIZEDBY,
                           Resources.APPSTR_METADATA_TAGVAL_IMAGEMANAGER);
                }
                Resize();
            }
        }

        #endregion

        #region Methods for both

        public void Resize()
        {
            if (m_ImageBitmapSource != null)
            {
                if (m_Metadata != null)
                {
                    // Builds the frame from the scaled BitmapImage with no thumbnail, attaching
                    // the metadata and the source color contexts.
                    m_NewFrame = BitmapFrame.Create(m_ImageBitmapSource, null, m_Metadata, m_ColorContexts);
                }
                else
                {
                    m_NewFrame = BitmapFrame.Create(m_ImageBitmapSource);
                }
            }
        }
        
        public void Encode()
        {
            m_JpegEncoder.QualityLevel = m_iQualityLevel;
            AddFrameToEncoder();
            using (MemoryStream MemStream = new MemoryStream())
            {
                m_JpegEncoder.Save(MemStream);
                MemStream.Position = 0;
                m_ImageBytes = MemStream.ToArray();
            }
        }

        private void AddFrameToEncoder()
        {
            // Without a prior Resize, a frame built from the original frame 0 is encoded, so the
            // output keeps the source pixel size.
            if (m_NewFrame == null)
            {
                m_JpegEncoder.Frames.Add(BitmapFrame.Create(m_OriginalFrame0));
            }
            else
            {
                m_JpegEncoder.Frames.Add(m_NewFrame);
            }
        }

        public bool IsSizeDecreased()
        {
            // This is meaningful only after Encode; before it the array is empty, so any non-empty
            // source reports true. Example: a 2,000,000-byte source encoded to 450,000 bytes gives
            // true.
            return (m_OriginalSize > m_ImageBytes.Length);
        }

        public byte[] GetImageByteArray()
        {
            return m_ImageBytes;
        }

        public void Save()
        {
            // m_FilePath is set only by the path constructor, so in that case Save overwrites the
            // source file.
            SaveAs(m_FilePath);
        }

        public void SaveAs(string path)
        {
            m_JpegEncoder.QualityLevel = m_iQualityLevel;
            AddFrameToEncoder();
            // FileMode.Create truncates an existing file before writing.
            using (FileStream ImageStream = File.Open(path, FileMode.Create, FileAccess.ReadWrite))
            {
                m_JpegEncoder.Save(ImageStream);
            }
        }

        public void Clear()
        {
            m_OriginalFrame0 = null;
            // After Clear the encoder is null, so Encode, Save and SaveAs can no longer be used.
            // m_ImageBytes is not reset, so GetImageByteArray still returns the last output.
            m_JpegEncoder = null;
            m_ImageDecoder = null;
            m_ImageBitmapSource = null;
            m_NewFrame = null;
            m_Metadata = null;
        }

        #endregion
    }
}
