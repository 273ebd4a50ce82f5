using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Interop;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Obrivan.Utils;

namespace Obsidian.UI.FileExplorer
{
    /// <summary>
    /// Converts System.Drawing icons to WPF ImageSource objects and caches the shell icons per key
    /// in a static dictionary.
    /// </summary>
    public static class IconFileTypeExtractor
    {
        /// <summary>
        /// Keyed by extension, drive name or "." for folders. It is shared by all callers for the
        /// life of the process.
        /// </summary>
        private static readonly Dictionary<string, ImageSource> _CachedImages =
            new Dictionary<string, ImageSource>();

        [DllImport("gdi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// This path is not cached, so a new image is made on every call. The GDI bitmap handle
        /// from GetHbitmap has to be freed with DeleteObject after the copy, or it leaks. A failed
        /// delete raises a Win32Exception.
        /// </summary>
        public static ImageSource ToImageSource(this Icon icon)
        {
            var bitmap = icon.ToBitmap();
            var hBitmap = bitmap.GetHbitmap();

            var imageSource = Imaging.CreateBitmapSourceFromHBitmap(
                 hBitmap,
                 IntPtr.Zero,
                 Int32Rect.Empty,
                 BitmapSizeOptions.FromEmptyOptions());

            if (!DeleteObject(hBitmap))
            {
                throw new Win32Exception();
            }

            return imageSource;
        }

        /// <summary>
        /// The factory makes the image for a key, and GetValueOrCreate keeps the result in
        /// _CachedImages.
        /// </summary>
        public static ImageSource GetIcon(string ext)
        {
            return _CachedImages.GetValueOrCreate(ext,
                key =>
                {
                    ImageSource img;

                    // "." asks for the small closed-folder icon. Any other key asks for a small
                    // file icon, with no link overlay, for that name.
                    using (Icon icon = key == "."
                            ? IconReader.GetFolderIcon(key,
                                                     IconReader.IconSize.Small, IconReader.FolderType.Closed)
                            : IconReader.GetFileIcon(key,
                            IconReader.IconSize.Small,
                            false))
                    {
                        // The 16x16 rectangle matches the small icon size requested above. The
                        // Icon is disposed once this bitmap source has been built from its handle.
                        img = Imaging.CreateBitmapSourceFromHIcon(
                            icon.Handle, new Int32Rect(0, 0, 16, 16),
                            System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());

                    }
                    // A frozen image cannot be changed, so the one cached instance can be shared
                    // by all elements and threads.
                    img.Freeze();
                    return img;
                }
            );
        }
    }
}
