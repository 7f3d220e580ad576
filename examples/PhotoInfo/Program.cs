using System;
using DRAROTEC.Media.Imaging;

namespace PhotoInfo
{
    /// <summary>
    /// Prints the format read from the header and the date taken of each image path given.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            foreach (string strPath in args)
            {
                try
                {
                    ImageManager.ImageFormat fmtImage = ImageManager.GetImageFormat(ImageManager.GetImageBytesFromPath(strPath));
                    DateTime? dtTaken = ImageManager.GetDateTimeTakenFromPath(strPath);
                    Console.WriteLine("{0}: {1}, scattata {2}", strPath, fmtImage, dtTaken.HasValue ? dtTaken.Value.ToString("yyyy-MM-dd HH:mm:ss") : "-");
                }
                catch (ImageManagerException exc)
                {
                    Console.WriteLine("{0}: {1}", strPath, exc.UserMessage);
                }
            }
        }
    }
}
