/*
 * Enumerations for photo metadata: capture flags for exposure program, flash, white balance and
 * color space, and the rotate/flip orientation of an image. Values are set explicitly so they can
 * be cast to and from raw integers.
 */
namespace DRAROTEC.Media.Imaging
    {
    #region Exif flags
    public enum ExposureMode
        {
        Manual					= 0,
        NormalProgram			= 1,
        AperturePriority		= 2,
        ShutterPriority			= 3,
        LowSpeedMode			= 4,
        HighSpeedMode			= 5,
        PortraitMode			= 6,
        LandscapeMode			= 7,
        Unknown					= 8
        }

    public enum FlashMode
        {
        FlashFired				= 0,
        FlashDidNotFire			= 1
        }

    public enum WhiteBalanceMode
        {
        Daylight				= 0,
        Fluorescent				= 1,
        Tungsten				= 2,
        Flash					= 3,
        StandardLightA			= 4,
        StandardLightB			= 5,
        StandardLightC			= 6,
        D55						= 7,
        D65						= 8,
        D75						= 9,
        Other					= 10,
        Unknown					= 11
        }

    public enum ColorRepresentation
        {
        sRGB					= 0,
        Uncalibrated			= 1
        }
    #endregion
    #region Exif image properties
    /// <summary>
    /// Backed by short and numbered from 1, so 0 (the default value of the type) matches no named
    /// member. Each name gives the rotation in degrees, then whether the image is mirrored on X.
    /// </summary>
    public enum PhotoOrientation : short
        {
        RotateNoneFlipNone		= 1,
        RotateNoneFlipX			= 2,
        Rotate180FlipNone		= 3,
        Rotate180FlipX			= 4,
        Rotate90FlipX			= 5,
        Rotate90FlipNone		= 6,
        Rotate270FlipX			= 7,
        Rotate270FlipNone		= 8
        }
    #endregion
    }
