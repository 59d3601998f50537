using System.Collections.Generic;

namespace CyteRix.GlobalSettings
{
    /// <summary>
    /// File types by kind, as extensions without the dot. Callers compare them upper-cased.
    /// </summary>
    public static class FileExtensions
    {
        /// <summary>
        /// Entries are lower-case with no dot, so an extension must be normalized to that form,
        /// e.g. ".MP4" to "mp4", before comparing.
        /// </summary>
        public static readonly List<string> VIDEOS = new List<string> { "avi", "mp4", "m4v", "mov", "wmv", "mpg", "mpeg", "mkv", "flv", "3gp", "webm", "vob", "mts", "m2ts" };

        public static readonly List<string> PHOTOS = new List<string> { "jpg", "jpeg", "png", "gif", "bmp", "tif", "tiff", "heic", "raw", "cr2", "nef", "psd" };

        public static readonly List<string> DOCUMENTS = new List<string> { "doc", "docx", "xls", "xlsx", "ppt", "pptx", "pdf", "txt", "rtf", "odt", "ods", "odp", "csv", "pst" };

        public static readonly List<string> MUSIC = new List<string> { "mp3", "wav", "wma", "aac", "m4a", "flac", "ogg", "aiff" };
    }
}
