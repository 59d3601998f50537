/*
 * Wraps file-system calls so that each one runs through IE.executeMethod on the impersonating
 * worker thread, or inline when the caller is already that thread. Each method blocks until the
 * call finishes, returns its result cast to the declared type, and rethrows on the caller any
 * exception the call raised.
 */
using System.IO;

namespace CyteRix.NetworkAccess.ImpersonatedExecution
{
    static class IEFunc
    {
        /// <summary>
        /// Returns full paths, as Directory.GetFiles does.
        /// </summary>
        public static string[] getFiles(string path)
        {
            return IE.executeMethod<string[]>(() =>
            {
                return Directory.GetFiles(path);
            });
        }

        public static FileInfo[] getFileInfos(DirectoryInfo dirInfo)
        {
            return IE.executeMethod<FileInfo[]>(() =>
            {
                return dirInfo.GetFiles();
            });
        }

        public static string[] getDirectories(string path)
        {
            return IE.executeMethod<string[]>(() =>
            {
                return Directory.GetDirectories(path);
            });
        }

        public static DirectoryInfo[] getDirectoryInfos(DirectoryInfo dirInfo)
        {
            return IE.executeMethod<DirectoryInfo[]>(() =>
            {
                return dirInfo.GetDirectories();
            });
        }

        public static DirectoryInfo getParentDirectory(string path)
        {
            return IE.executeMethod<DirectoryInfo>(() =>
            {
                return Directory.GetParent(path);
            });
        }

        /// <summary>
        /// Only opening the stream runs on the worker. Later reads on the returned stream happen on
        /// whatever thread the caller uses.
        /// </summary>
        public static System.IO.Stream getFileStream(VSS.IFileAccessor fileAccessor, string path)
        {
            return IE.executeMethod<System.IO.Stream>(() =>
            {
                return fileAccessor.getFileStream(path);
            });
        }

        public static string getFileName(string filePath)
        {
            return IE.executeMethod<string>(() =>
            {
                return System.IO.Path.GetFileName(filePath);
            });
        }

        public static string getExtension(string fileName)
        {
            return IE.executeMethod<string>(() =>
            {
                return System.IO.Path.GetExtension(fileName);
            });
        }

        /// <summary>
        /// Directory.Exists reports false rather than throwing when the path is inaccessible.
        /// </summary>
        public static bool directoryExists(string dir)
        {
            return IE.executeMethod<bool>(() =>
            {
                return System.IO.Directory.Exists(dir);
            });
        }

        /// <summary>
        /// The constructor does not touch the disk. Properties read later from this object load on
        /// the caller's thread.
        /// </summary>
        public static DirectoryInfo getDirectoryInfo(string folderPath)
        {
            return IE.executeMethod<DirectoryInfo>(() =>
            {
                return new DirectoryInfo(folderPath);
            });
        }

        /// <summary>
        /// Reading Attributes is where the disk access happens, so it is done inside the worker
        /// call.
        /// </summary>
        public static System.IO.FileAttributes getDirectoryAttributes(string folderPath)
        {
            return IE.executeMethod<System.IO.FileAttributes>(() =>
            {
                return new DirectoryInfo(folderPath).Attributes;
            });
        }

        public static FileInfo[] getFileInfos(string folderPath)
        {
            return IE.executeMethod<FileInfo[]>(() =>
            {
                return new DirectoryInfo(folderPath).GetFiles();
            });
        }

        public static System.IO.FileAttributes getFileAttributes(string filePath)
        {
            return IE.executeMethod<System.IO.FileAttributes>(() =>
            {
               return File.GetAttributes(filePath);
            });
        }

        /// <summary>
        /// Length throws FileNotFoundException when the file does not exist. The exception is
        /// rethrown to the caller.
        /// </summary>
        public static long getFileSize(string filePath)
        {
            return IE.executeMethod<long>(() =>
            {
                return new FileInfo(filePath).Length;
            });
        }
    }
}
