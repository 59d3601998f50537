// Stand-in for helpers of the vendor client library (outside code, not served).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace EvveLio.Utilities
{
    public static class Hash
    {
        /// <summary>Lower-case hex MD5 of the text in the given encoding.</summary>
        public static string MD5(string text, Encoding encoding)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                return string.Concat(md5.ComputeHash(encoding.GetBytes(text)).Select(b => b.ToString("x2")));
            }
        }
    }
}

namespace EvveLio.DataTransfer
{
    public static partial class FileManager
    {
        /// <summary>The drives of this machine that are ready to be read.</summary>
        public static List<DriveInfo> getLocalDrives()
        {
            return DriveInfo.GetDrives().Where(d => d.IsReady).ToList();
        }
    }
}
