/*
 * Holds an image with its thumbnail and EXIF details, and reads the EXIF orientation and date
 * taken from WPF BitmapMetadata. Metadata reads the orientation tag and parses the date only for
 * JPEG and TIFF metadata, then wraps the orientation in an Orientation, which answers one boolean
 * question per orientation it tests. ImageData is a plain holder whose properties callers fill in.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace DRAROTEC.Media.Imaging
    {
    /// <summary>
    /// Immagine caricata da file o trasferita dalla fotocamera, con miniatura e dati EXIF.
    /// </summary>
    public class ImageData
        {
        /// <summary>
        /// A public field created empty with each instance, so it starts non-null; other code may
        /// write into it or replace it.
        /// </summary>
        public MemoryStream m_ImageStream = new MemoryStream();

        public bool IsNew { get; set; }
        public bool IsLoadedFromFileSystem { get; set; }
        public bool IsItemDeletable { get; set; }
        public string FullItemName { get; set; }
        public string ItemDescr { get; set; }
        public DateTime? DateTimeTaken { get; set; }
        public Orientation EXIFOrientation { get; set; }
        public int PixelWidth { get; set; }
        public int PixelHeight { get; set; }
        public int BitsPerPixel { get; set; }
        public int TiffPageNumber { get; set; }
        public double DPI { get; set; }
        public BitmapSource ImageSource { get; set; }
        public BitmapSource ImageThumbnail { get; set; }
        }

    /// <summary>
    /// EXIF orientation and date taken read from an image's metadata.
    /// </summary>
    public class Metadata
        {
        public Metadata(BitmapMetadata bmpMetadata)
            {
            // Stays RotateNoneFlipNone for other formats, or when the tag is missing or not stored
            // as a ushort.
            PhotoOrientation eOrientation = PhotoOrientation.RotateNoneFlipNone;

            // Only JPEG and TIFF carry EXIF; tag 274 is the orientation.
            if (bmpMetadata.Format == "jpg" || bmpMetadata.Format == "tiff")
                {
                // In a JPEG the orientation tag sits inside the APP1 block; in a TIFF it sits
                // directly in the first IFD, hence the two query paths.
                object objOrientation = bmpMetadata.GetQuery(bmpMetadata.Format == "jpg" ? "/app1/ifd/{ushort=274}" : "/ifd/{ushort=274}");
                if (objOrientation is ushort)
                    {
                    // A number that is not a defined PhotoOrientation member still casts without
                    // error, and then every Is property of the resulting Orientation is false.
                    eOrientation = (PhotoOrientation)(ushort)objOrientation;
                    }

                DateTime dtTaken;
                // Parses with the current culture; on failure or a missing date, DateImageTaken
                // stays null.
                if (DateTime.TryParse(bmpMetadata.DateTaken, out dtTaken))
                    {
                    DateImageTaken = dtTaken;
                    }
                }

            Orientation = new Orientation(eOrientation);
            }

        /// <summary>
        /// RotateNoneFlipNone when the metadata has no orientation.
        /// </summary>
        public Orientation Orientation { get; private set; }

        public DateTime? DateImageTaken { get; private set; }
        }

    /// <summary>
    /// Holds one orientation that cannot change after construction; each property compares it with
    /// a single value, so at most one is true.
    /// </summary>
    public class Orientation
        {
        private readonly PhotoOrientation m_PhotoOrientation;

        public Orientation(PhotoOrientation ePhotoOrientation)
            {
            m_PhotoOrientation = ePhotoOrientation;
            }

        public bool IsRotateNoneFlipNone { get { return m_PhotoOrientation == PhotoOrientation.RotateNoneFlipNone; } }
        public bool IsRotateNoneFlipX { get { return m_PhotoOrientation == PhotoOrientation.RotateNoneFlipX; } }
        public bool IsRotate90FlipNone { get { return m_PhotoOrientation == PhotoOrientation.Rotate90FlipNone; } }
        public bool IsRotate90FlipX { get { return m_PhotoOrientation == PhotoOrientation.Rotate90FlipX; } }
        public bool IsRotate180FlipNone { get { return m_PhotoOrientation == PhotoOrientation.Rotate180FlipNone; } }
        public bool IsRotate180FlipX { get { return m_PhotoOrientation == PhotoOrientation.Rotate180FlipX; } }
        public bool IsRotate270FlipNone { get { return m_PhotoOrientation == PhotoOrientation.Rotate270FlipNone; } }
        public bool IsRotate270FlipX { get { return m_PhotoOrientation == PhotoOrientation.Rotate270FlipX; } }
        }
    }
