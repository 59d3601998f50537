using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using RalraRex.Utilities;

namespace CyteRix.VSS
{
    /// <summary>
    /// Reads files through shadow copies of the drives they are on, so open files are read as
    /// they were when the snapshot was taken. A file on a drive without a snapshot is read live.
    /// </summary>
    public class VSSFileAccessor : IFileAccessor
    {
        /// <summary>Set once the snapshots asked for by startSnapshotAsync exist (or failed).</summary>
        public static ManualResetEvent startingDone = new ManualResetEvent(false);

        private static Dictionary<string, string> _snapshotRoots = new Dictionary<string, string>();

        public static void startSnapshotAsync(List<string> drives)
        {
            startingDone.Reset();
            ThreadPool.QueueUserWorkItem(o =>
            {
                foreach (string drive in drives)
                {
                    try
                    {
                        string root = VssHost.ShadowCopy.createSnapshot(drive);
                        lock (_snapshotRoots)
                        {
                            _snapshotRoots[drive] = root;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.logException(ex, Logger.LogFile.BACKUP);
                    }
                }
                startingDone.Set();
            });
        }

        public static void stopSnapshotAsync()
        {
            List<string> drives;
            lock (_snapshotRoots)
            {
                drives = _snapshotRoots.Keys.ToList();
                _snapshotRoots.Clear();
            }
            ThreadPool.QueueUserWorkItem(o =>
            {
                foreach (string drive in drives)
                {
                    try
                    {
                        VssHost.ShadowCopy.deleteSnapshot(drive);
                    }
                    catch (Exception ex)
                    {
                        Logger.logException(ex, Logger.LogFile.BACKUP);
                    }
                }
            });
        }

        public Stream getFileStream(string path)
        {
            lock (_snapshotRoots)
            {
                // The longest drive name that starts the path is the drive the file is on.
                foreach (string drive in _snapshotRoots.Keys.OrderByDescending(d => d.Length))
                {
                    if (path.StartsWith(drive, StringComparison.OrdinalIgnoreCase))
                    {
                        path = Path.Combine(_snapshotRoots[drive], path.Substring(drive.Length));
                        break;
                    }
                }
            }
            return new StandardFile().getFileStream(path);
        }
    }
}
