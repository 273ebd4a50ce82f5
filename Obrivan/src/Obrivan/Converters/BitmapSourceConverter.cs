/*
 * Turns a System.Drawing Bitmap into a WPF BitmapSource for binding; converting back throws
 * NotSupportedException.
 */
using System;
using System.Windows.Data;
using System.Drawing;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Windows;
using System.Runtime.InteropServices;

namespace Obrivan.Converters
{
    public class BitmapSourceConverter : IValueConverter
    {
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        private static BitmapSource GetBitmapSource(Bitmap bitmap)
        {
            // GetHbitmap creates a GDI bitmap handle that the caller must free, so it is released
            // in finally with gdi32 DeleteObject even if the conversion throws.
            IntPtr hBitmap = bitmap.GetHbitmap();
            try
            {
                // IntPtr.Zero means no palette, Int32Rect.Empty takes the whole image, and
                // FromEmptyOptions keeps its size.
                return Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }
            finally
            {
                DeleteObject(hBitmap);
            }
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return GetBitmapSource(value as Bitmap);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
