using System;
using System.Runtime.InteropServices;

namespace RalraRex.Win32
{
    /// <summary>
    /// Calls into the Windows shell.
    /// </summary>
    public static class Shell
    {
        private const int SHCNE_UPDATEITEM = 0x2000;
        private const uint SHCNF_PATHW = 0x0005;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHChangeNotify")]
        private static extern void SHChangeNotify(int eventId, uint flags, string item1, IntPtr item2);

        /// <summary>
        /// Tells Explorer that the file or folder changed, so it redraws its icon. Where there is no
        /// Windows shell (Mono on Linux) there is nothing to tell.
        /// </summary>
        public static void SHChangeNotify(string path)
        {
            try
            {
                SHChangeNotify(SHCNE_UPDATEITEM, SHCNF_PATHW, path, IntPtr.Zero);
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }
    }
}
