/*
 * Tallies files and bytes per file category for files that were backed up and files that were not,
 * and turns the tallies into a per-category result. The constructor maps upper-case extensions to
 * categories. IncrementBackedUp and IncrementNotbackedUp map a path to a category and feed
 * IncrementSuccessCounter or IncrementFailCounter. Those add to four dictionaries, each guarded by
 * a lock on itself, which result then reads back.
 */
using System.Collections.Generic;
using CyteRix.GlobalSettings;

namespace CyteRix.RemoteData.Backup
{
    public class UpsellCounter
    {
        private Dictionary<string, CounterType> _lookup;
        public Dictionary<CounterType, long> bytes;

        public Dictionary<CounterType, long> files;
        public Dictionary<CounterType, long> failBytes;
        public Dictionary<CounterType, long> failFiles;

        public UpsellCounter()
        {
            // create look up table to translate extensions to categories
            _lookup = new Dictionary<string, CounterType>();
            // The lists are applied in order, so an extension present in more than one list ends
            // up in the category of the last one.
            foreach (string x in FileExtensions.VIDEOS)
                _lookup[x.ToUpper()] = CounterType.VIDEO;

            foreach (string x in FileExtensions.PHOTOS)
                _lookup[x.ToUpper()] = CounterType.PHOTOS;

            foreach (string x in FileExtensions.DOCUMENTS)
                _lookup[x.ToUpper()] = CounterType.DOCUMENTS;

            foreach (string x in FileExtensions.MUSIC)
                _lookup[x.ToUpper()] = CounterType.MUSIC;

            // initialise member objects
            bytes = new Dictionary<CounterType, long>();
            files = new Dictionary<CounterType, long>();
            failBytes = new Dictionary<CounterType, long>();
            failFiles = new Dictionary<CounterType, long>();
        }

        /// <summary>
        /// Files whose extension is in no list are not counted as failures at all, unlike
        /// IncrementBackedUp, which puts them under OTHER. Any exception, such as from a null path,
        /// is swallowed and nothing is counted.
        /// </summary>
        public void IncrementNotbackedUp(string filePath, long fileSize)
        {
            try
            {
                // Example: 'trip/Clip.Mp4' gives '.Mp4', then 'Mp4', then the key 'MP4'; a path
                // with no extension gives the empty key.
                var ext = System.IO.Path.GetExtension(filePath).Trim('.').ToUpper();
                if (_lookup.ContainsKey(ext))
                    IncrementFailCounter(_lookup[ext], 1, fileSize);
            }
            catch(System.Exception) {}
        }

        public void IncrementBackedUp(string filePath, long fileSize)
        {
            try
            {
                var ext = System.IO.Path.GetExtension(filePath).Trim('.').ToUpper();

                CounterType bucket = CounterType.OTHER;
                if (_lookup.ContainsKey(ext))
                    bucket = _lookup[ext];

                IncrementSuccessCounter(bucket, 1, fileSize);
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Counts of zero or less are ignored, so a zero-byte file adds to files but creates no
        /// bytes entry.
        /// </summary>
        public void IncrementSuccessCounter(CounterType counter, long addFiles, long addBytes)
        {
            if (addFiles > 0)
            {
                lock (files)
                {
                    try
                    {
                        // The first increment for a category throws because the key is absent; the
                        // catch then starts that entry at addFiles.
                        files[counter] += addFiles;
                    }
                    catch (System.Exception)
                    {
                        files[counter] = addFiles;
                    }
                }
            }

            if (addBytes > 0)
            {
                lock (bytes)
                {
                    try
                    {
                        bytes[counter] += addBytes;
                    }
                    catch (System.Exception)
                    {
                        bytes[counter] = addBytes;
                    }
                }
            }
        }

        /// <summary>
        /// Same scheme as IncrementSuccessCounter, applied to the failure dictionaries.
        /// </summary>
        public void IncrementFailCounter(CounterType counter, long addFiles, long addBytes)
        {
            if (addFiles > 0)
            {
                lock (failFiles)
                {
                    try
                    {
                        failFiles[counter] += addFiles;
                    }
                    catch(System.Exception)
                    {
                        failFiles[counter] = addFiles;
                    }
                }
            }
            
            if (addBytes > 0)
            {
                lock (failBytes)
                {
                    try
                    {
                        failBytes[counter] += addBytes;
                    }
                    catch (System.Exception)
                    {
                        failBytes[counter] = addBytes;
                    }
                }
            }
        }

        /// <summary>
        /// Each category with a success count is reported as a success, with bytes defaulting to 0.
        /// A category with only failures is reported only if it is FILEMAX5 or OTHER. Failures in
        /// other categories are left out, and a category with neither count is skipped.
        /// </summary>
        public Dictionary<CounterType, RalraRex.InterApp.Remoting.RemotedObjects.UpsellCounterResultItem> result()
        {
            var ret = new Dictionary<CounterType, RalraRex.InterApp.Remoting.RemotedObjects.UpsellCounterResultItem>();
            foreach(CounterType c in System.Enum.GetValues(typeof(CounterType)))
                if (files.ContainsKey(c) || failFiles.ContainsKey(c)) // if neither is defined no point in wasting CPU and BW
                {
                    if (files.ContainsKey(c))
                        ret[c] = new RalraRex.InterApp.Remoting.RemotedObjects.UpsellCounterResultItem()
                        {
                            fileCount = files[c],
                            bytes = bytes.ContainsKey(c) ? bytes[c] : 0,
                            isSuccessCount = true
                        };
                    else if (c == CounterType.FILEMAX5 || c == CounterType.OTHER)
                        ret[c] = new RalraRex.InterApp.Remoting.RemotedObjects.UpsellCounterResultItem()
                        {
                            fileCount = failFiles.ContainsKey(c) ? failFiles[c] : 0,
                            bytes = failBytes.ContainsKey(c) ? failBytes[c] : 0,
                            isSuccessCount = false
                        };
                }

            return ret;
        }
    }
}
