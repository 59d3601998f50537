// Stand-in for the Windows Volume Shadow Copy service (a host that can't be had here). A snapshot of
// a volume is the live volume itself: its root is the volume's own root, so reads go to the live
// files.
using System.Collections.Generic;
using System.IO;

namespace VssHost
{
    public static class ShadowCopy
    {
        private static HashSet<string> _snapshots = new HashSet<string>();

        /// <summary>Takes a snapshot of the volume and returns the folder its files are read from.</summary>
        public static string createSnapshot(string volume)
        {
            if (!Directory.Exists(volume))
            {
                throw new DirectoryNotFoundException(volume);
            }
            lock (_snapshots)
            {
                _snapshots.Add(volume);
            }
            return volume;
        }

        public static void deleteSnapshot(string volume)
        {
            lock (_snapshots)
            {
                _snapshots.Remove(volume);
            }
        }
    }
}
