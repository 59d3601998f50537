// Stand-in for BlackFox.Win32.Icons (outside code, not served), which asks the Windows shell for
// a file type's icon. The shell is a host that can't be had here, so every extension gets the
// same generic icon in the size asked for.
using System.Drawing;

namespace BlackFox.Win32
{
    public static class Icons
    {
        public enum SystemIconSize { Large, Small }

        public static Icon IconFromExtension(string extension, SystemIconSize size)
        {
            int side = size == SystemIconSize.Small ? 16 : 32;
            return new Icon(SystemIcons.Application, side, side);
        }
    }
}
