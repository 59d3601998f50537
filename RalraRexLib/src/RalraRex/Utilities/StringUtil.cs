using System.Linq;

namespace RalraRex.Utilities
{
    /// <summary>
    /// Makes names that come from the server safe to use on a Windows file system.
    /// </summary>
    public static class StringUtil
    {
        /// <summary>
        /// Replaces each character that Windows allows in no file name with "_".
        /// </summary>
        public static string cleanIllegalFileChars(string name)
        {
            return replace(name, "\\/:*?\"<>|");
        }

        /// <summary>
        /// Replaces each character that Windows allows in no path with "_"; separators and the
        /// drive colon stay.
        /// </summary>
        public static string cleanIllegalPathChars(string path)
        {
            return replace(path, "\"<>|");
        }

        private static string replace(string text, string illegal)
        {
            if (text == null)
            {
                return text;
            }
            return new string(text.Select(c => c < 32 || illegal.IndexOf(c) >= 0 ? '_' : c).ToArray());
        }
    }
}
