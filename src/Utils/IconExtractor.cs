using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
namespace Core.Utils
{
    public static class IconExtractor
    {
        /// <summary>
        /// Returns a PNG data URI for the icon at iconIndex in file, or null if the handle cannot be
        /// turned into a bitmap.
        /// </summary>
        public static string ExtractToBase64Png(string file, int iconIndex, bool largeIcon)
        {
            IntPtr large, small;
            // Asks for one icon; both large and small handles are filled and largeIcon picks which
            // is used.
            NativeMethods.ExtractIconEx(file, iconIndex, out large, out small, 1);
            try
            {
                using (Icon icon = Icon.FromHandle(largeIcon ? large : small))
                using (Bitmap bmp = icon.ToBitmap())
                {
                    return ConvertBitmapToBase64Png(bmp);
                }
            }
            catch
            {
                return null;
            }
            finally
            {
                // Icon.FromHandle does not take over the handles, so both are destroyed here.
                NativeMethods.DestroyIcon(large);
                NativeMethods.DestroyIcon(small);
            }
        }

        /// <summary>
        /// Returns null on any load failure, such as a missing file or an unsupported format.
        /// </summary>
        public static string ImageToBase64Png(string file)
        {
            try
            {
                using (var bmp = new Bitmap(file))
                {
                    return ConvertBitmapToBase64Png(bmp);
                }
            }
            catch
            {
                return null;
            }
        }

        private static string ConvertBitmapToBase64Png(Bitmap bitmap)
        {
            byte[] imageBytes;
            using (MemoryStream stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                imageBytes = stream.ToArray();
            }
            // The data-URI prefix lets the string be used directly as an image source.
            return "data:image/png;base64," + Convert.ToBase64String(imageBytes);
        }
    }
}
