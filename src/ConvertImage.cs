using System.Windows.Forms;

namespace GaldeBex
{
    /// <summary>
    /// Convert System.Drawing.Image to stdole IPictureDisp, based on AxHost.
    /// </summary>
    public sealed class ConvertImage : AxHost
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ConvertImage"/> class.
        /// </summary>
        private ConvertImage()
            : base(null)
        {
        }

        /// <summary>
        /// Convert System.Drawing.Image to an IPictureDisp object that can be assigned to ImageList picture
        /// </summary>
        /// <param name="image">The image to convert.</param>
        /// <returns>A stdole.IPictureDisp object.</returns>
        public static stdole.IPictureDisp Convert(System.Drawing.Image image)
        {
            // GetIPictureDispFromPicture is a protected static member of AxHost, which is why this
            // class derives from AxHost; the private constructor means it is never instantiated.
            return (stdole.IPictureDisp)ConvertImage.GetIPictureDispFromPicture(image);
        }
    }
}
