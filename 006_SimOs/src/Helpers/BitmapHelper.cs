using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SimOs.Helpers
{
    public static class BitmapHelper
    {
        /// <summary>
        /// Decodes the image at the device pixel size it is shown at, instead of its full size.
        /// </summary>
        public static BitmapImage? LoadOptimizedBitmap(string uri, double width, double height, Visual visual)
        {
            if (width <= 0 || height <= 0)
            {
                return null;
            }

            DpiScale dpi = VisualTreeHelper.GetDpi(visual);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(uri, UriKind.Absolute);
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            // Only one side is set so the aspect ratio is kept.
            if (width * dpi.DpiScaleX >= height * dpi.DpiScaleY)
            {
                bitmap.DecodePixelWidth = (int)Math.Ceiling(width * dpi.DpiScaleX);
            }
            else
            {
                bitmap.DecodePixelHeight = (int)Math.Ceiling(height * dpi.DpiScaleY);
            }

            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
    }
}
