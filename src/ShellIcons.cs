/*
 * Looks up the small shell icon for a path with SHGetFileInfo and returns it as a managed Bitmap,
 * or null when none is available. SHGFI_USEFILEATTRIBUTES makes the shell judge by name and the
 * given attribute instead of reading the disk, so the path need not exist.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows.Forms;

namespace MirScriptEditor
{
    public static class ShellIcons
    {
        private const uint SHGFI_ICON = 0x100;
        private const uint SHGFI_SMALLICON = 0x1;
        private const uint SHGFI_USEFILEATTRIBUTES = 0x10;
        private const uint FILE_ATTRIBUTE_NORMAL = 0x80;
        private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;

        /// <summary>
        /// Sequential layout with fixed 260- and 80-character buffers mirrors the native structure;
        /// its marshaled size is passed as cbFileInfo.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes,
            ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        public static Image GetIcon(string path, bool folder)
        {
            SHFILEINFO fi = new SHFILEINFO();
            uint flags = SHGFI_ICON | SHGFI_SMALLICON | SHGFI_USEFILEATTRIBUTES;
            // folder selects the directory attribute; otherwise a normal file is assumed.
            uint attr = folder ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL;
            try
            {
                SHGetFileInfo(path, attr, ref fi, (uint)Marshal.SizeOf(fi), flags);
                if (fi.hIcon == IntPtr.Zero) return null;
                try
                {
                    // Icon.FromHandle does not own the handle, so the bitmap copy is taken before
                    // the finally block destroys it.
                    using (Icon icon = Icon.FromHandle(fi.hIcon))
                        return icon.ToBitmap();
                }
                finally { DestroyIcon(fi.hIcon); }
            }
            catch { return null; }
        }
    }
}
