using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Drawing;

namespace Obsidian.UI.FileExplorer
{
    /// <summary>
    /// Wraps SHGetFileInfo to get shell icons as managed Icon objects that own their own copy of
    /// the handle.
    /// </summary>
    public class IconReader
    {
        /// <summary>
        /// Options to specify the size of icons to return.
        /// </summary>
        public enum IconSize
        {
            /// <summary>
            /// Specify large icon - 32 pixels by 32 pixels.
            /// </summary>
            Large = 0,
            /// <summary>
            /// Specify small icon - 16 pixels by 16 pixels.
            /// </summary>
            Small = 1
        }

        /// <summary>
        /// Options to specify whether folders should be in the open or closed state.
        /// </summary>
        public enum FolderType
        {
            /// <summary>
            /// Specify open folder.
            /// </summary>
            Open = 0,

            /// <summary>
            /// Specify closed folder.
            /// </summary>
            Closed = 1
        }

        /// <summary>
        /// Returns an icon for a given file - indicated by the name parameter.
        /// </summary>
        /// <param name="name">Pathname for file.</param>
        /// <param name="size">Large or small</param>
        /// <param name="linkOverlay">Whether to include the link icon</param>
        /// <returns>System.Drawing.Icon</returns>
        public static Icon GetFileIcon(string name, IconSize size,
            bool linkOverlay)
        {
            Shell32.SHFILEINFO shfi = new Shell32.SHFILEINFO();
            // With SHGFI_USEFILEATTRIBUTES the file does not need to exist, so a bare extension
            // such as ".txt" returns that type's icon.
            uint flags = Shell32.SHGFI_ICON | Shell32.SHGFI_USEFILEATTRIBUTES;

            // Flags are combined by addition; this only works because each flag is a separate bit
            // and is added at most once.
            if (true == linkOverlay) flags += Shell32.SHGFI_LINKOVERLAY;

            /* Check the size specified for return. */
            if (IconSize.Small == size)
            {
                flags += Shell32.SHGFI_SMALLICON; /* include the small icon flag */
            }
            else
            {
                flags += Shell32.SHGFI_LARGEICON; /* include the large icon flag */
            }

            // The return value is not checked; if the shell fails, hIcon is left at zero.
            Shell32.SHGetFileInfo(name,
                Shell32.FILE_ATTRIBUTE_NORMAL,
                ref shfi,
                (uint)Marshal.SizeOf(shfi),
                flags);

            // Copy (clone) the returned icon to a new object, thus allowing us 
            // to clean-up properly
            Icon icon = (Icon)Icon.FromHandle(shfi.hIcon).Clone();
            // The shell hands over ownership of hIcon; the clone keeps the image, so the original
            // handle must be destroyed here.
            User32.DestroyIcon(shfi.hIcon);     // Cleanup
            return icon;
        }

        /// <summary>
        /// Used to access system folder icons.
        /// </summary>
        /// <param name="size">Specify large or small icons.</param>
        /// <param name="folderType">Specify open or closed FolderType.</param>
        /// <returns>System.Drawing.Icon</returns>
        public static Icon GetFolderIcon(string folder, IconSize size, FolderType folderType)
        {
            // Without SHGFI_USEFILEATTRIBUTES the shell reads the real path, so drive names give
            // their own drive icon.
            uint flags = Shell32.SHGFI_ICON;

            if (FolderType.Open == folderType)
            {
                flags += Shell32.SHGFI_OPENICON;
            }
            if (IconSize.Small == size)
            {
                flags += Shell32.SHGFI_SMALLICON;
            }
            else
            {
                flags += Shell32.SHGFI_LARGEICON;
            }

            // Get the folder icon
            Shell32.SHFILEINFO shfi = new Shell32.SHFILEINFO();
            Shell32.SHGetFileInfo(folder,
                Shell32.FILE_ATTRIBUTE_DIRECTORY,
                ref shfi,
                (uint)Marshal.SizeOf(shfi),
                flags);

            // The result of this call is discarded; only the clone below is returned.
            Icon.FromHandle(shfi.hIcon);			// Load the icon from an HICON handle
            // Now clone the icon, so that it can be successfully stored in an ImageList
            Icon icon = (Icon)Icon.FromHandle(shfi.hIcon).Clone();

            // The clone has its own copy, so the shell handle can be released here without
            // affecting the returned icon.
            User32.DestroyIcon(shfi.hIcon);		// Cleanup
            return icon;
        }
    }



    public class User32
    {
        [DllImport("User32.dll")]
        public static extern int DestroyIcon(IntPtr hIcon);
    }
}
