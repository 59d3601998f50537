using System.IO;
using EvveLio.DataTransfer;

namespace CyteRix.VSS
{
    /// <summary>
    /// Opens the files a backup reads: from the live volume, or from its shadow copy.
    /// </summary>
    public interface IFileAccessor : IFileSource
    {
    }

    /// <summary>
    /// Reads the live file, letting other programs go on writing and deleting it.
    /// </summary>
    public class StandardFile : IFileAccessor
    {
        public Stream getFileStream(string path)
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }
    }

    public static class FileAccessorFactory
    {
        /// <summary>
        /// Backups read through the shadow copies; every other data set reads the live files.
        /// </summary>
        public static IFileAccessor getFileAccessor(EvveLio.Request.RequestObjects.DataSet dataSet)
        {
            if (dataSet == EvveLio.Request.RequestObjects.DataSet.BACKUP)
            {
                return new VSSFileAccessor();
            }
            return new StandardFile();
        }
    }
}
