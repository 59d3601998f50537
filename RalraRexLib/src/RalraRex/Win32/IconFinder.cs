using BlackFox.Win32;
using CyteRix.Properties;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;

namespace RalraRex.Win32
{
    public class IconFinder
    {
        public struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        };

        public const uint SHGFI_ICON = 0x100;

        public const uint SHGFI_LARGEICON = 0x0; // 'Large icon

        public const uint SHGFI_SMALLICON = 0x1; // 'Small icon

        [DllImport("shell32.dll")]
        public static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes,
            ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyIcon(IntPtr hIcon);

        // ShellAPI.SHGetFileInfo
        public static Icon getDefaultFileIcon(string file, bool getSmallIcon = true)
        {
            Icon ico = null;
            BlackFox.Win32.Icons.SystemIconSize size = BlackFox.Win32.Icons.SystemIconSize.Small;
            uint flags = SHGFI_SMALLICON;

            if (!getSmallIcon)
            {
                size = BlackFox.Win32.Icons.SystemIconSize.Large;
                flags = SHGFI_LARGEICON;
            }

            // make sure we can properly pass the flags and everything to ShellAPI...
            SHFILEINFO shinfo = new SHFILEINFO();
            try
            {
                SHGetFileInfo(file, 0, ref shinfo, (uint)Marshal.SizeOf(shinfo),
                    SHGFI_ICON | flags);
                // initialize the icon variable with the icon we got from ShellAPI,
                // clone it as the handle is destroyed below
                ico = (Icon)Icon.FromHandle(shinfo.hIcon).Clone();
                // ...dispose resources used by ShellAPI
                DestroyIcon(shinfo.hIcon);
            }
            catch (Exception e)
            {
                Debug.Write(e.ToString());
            }

            // if we were able to get an icon from ShellAPI...
            if (ico != null)
            {
                return ico;
            }
            try
            {
                return Resources.fileIcon32;
            }
            catch (Exception e)
            {
                Debug.Write(e.ToString());
            }

            try
            {
                // ...otherwise, try to get a default icon of the file
                return BlackFox.Win32.Icons.IconFromExtension(System.IO.Path.GetExtension(file),
                    size);
            }
            catch (Exception e)
            {
                Debug.Write(e.ToString());
            }

            return null;
        }

        public static Image getDefaultFileIconImage(string filePath, bool smallIcon = true)
        {
            using (Icon icon = getDefaultFileIcon(filePath, smallIcon))
            {
                return icon.ToBitmap();
            }
        }
    }
}
