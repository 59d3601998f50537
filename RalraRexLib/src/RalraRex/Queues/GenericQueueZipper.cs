/*
 * Holds one queue segment. Items go to an in-memory list until it reaches MAX_BUFFER_SIZE, and
 * each later item is written as a JSON line to a file through a FileStreamer. Pop serves the list
 * first and reads file lines only after finishWrite has closed the writer and set allowFileRead.
 * endOfQueue reports when both parts are drained, and Dispose releases both streamers and can
 * delete the file.
 */
using System;
using System.Collections.Generic;
using RalraRex.Utilities;
using System.IO;
using Newtonsoft.Json;
using Logger = RalraRex.Utilities.Logger;
using CyteRix.Utilities;

namespace RalraRex.Queues
{
    public class GenericQueueZipper<T>
    {
        /// <summary>
        /// Formatting.None keeps each item on one line, which the line-per-item file needs;
        /// reference loops are skipped instead of raising an error.
        /// </summary>
        JsonSerializerSettings _jsonSettings = new JsonSerializerSettings() { ReferenceLoopHandling = ReferenceLoopHandling.Ignore, Formatting = Formatting.None };

        public FileStreamer zipperWrite;
        public FileStreamer zipperRead;
        /// <summary>
        /// Set by finishWrite; until then Pop ignores the file.
        /// </summary>
        public bool allowFileRead { get; set; }

        List<T> _buffer = new List<T>();
        bool compressed = false;
        string filePath;
        /// <summary>
        /// True once any item was written to the file; finishWrite and Pop check it to decide
        /// whether the file matters.
        /// </summary>
        private bool fileUsed = false;
        private bool _hasBeenWritten = false;
        public bool hasBeenWritten
        {
            get
            {
                return _hasBeenWritten;
            }
            set
            {
                _hasBeenWritten = value;
            }
        }

        public GenericQueueZipper(string queueName, bool useCompression, int maxBufferSize = 10000)
        {
            this.compressed = useCompression;
            MAX_BUFFER_SIZE = maxBufferSize;
            this._buffer = new List<T>();
            // Trailing backslashes are trimmed before one is added, so a directory ending in a
            // backslash plus the name abc gives that directory's abc.queue.
            string fileName = SystemInfo.getResourceDir().TrimEnd(new char[] { '\\' }) + "\\" + queueName + ".queue";
            this.filePath = fileName;
            this.zipperWrite = new FileStreamer(fileName, useCompression);
            // Separate write and read streamers are opened on the same file; the reader is used
            // only after finishWrite.
            this.zipperWrite.init(true,0);
            this.zipperRead = new FileStreamer(fileName, useCompression);
            this.zipperRead.init(false,0);
        }
        /// <summary>
        /// Counts buffered and spilled items alike; Pop never lowers it.
        /// </summary>
        public long totalAdded = 0;
        int MAX_BUFFER_SIZE = 10000;
        /// <summary>
        /// Call when writing is done
        /// </summary>
        public void finishWrite()
        {
            try
            {
                this.zipperWrite.finishWrite();
                this.allowFileRead = true;
                // With nothing spilled, the file is not needed, so both streamers are released and
                // it is deleted, leaving Pop to serve the buffer alone.
                if (!fileUsed)
                {
                    try
                    {
                        this.zipperRead.Dispose();
                        this.zipperWrite.Dispose();
                        File.Delete(this.filePath);
                    }
                    catch (Exception e)
                    {
                        Logger.logException(e, Logger.LogFile.CORE);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.logException(e, Logger.LogFile.CORE);
            }
        }

        public void AddQueueItem(T item)
        {
            if (!_hasBeenWritten)
            {
                _hasBeenWritten = true;
            }
            // Items beyond MAX_BUFFER_SIZE go to the file as one JSON line each, so the first
            // items stay in memory and later ones on disk; with a size of 100 the 101st item is
            // the first written to disk. Once the file is used, every later item goes there too,
            // even when a Pop has freed room in the buffer, so no item overtakes the file's.
            if (this._buffer.Count >= MAX_BUFFER_SIZE || fileUsed)
            {
                // Locking the writer keeps concurrent adds from interleaving lines.
                lock (this.zipperWrite)
                {
                    string json = JsonConvert.SerializeObject(item, _jsonSettings);
                    if (SPDebug.FullTrace)
                    {
                        Logger.logMessage(json, Logger.LogFile.ZIP_QUEUES_IN);
                    }
                    this.zipperWrite.writeLine(json);
                    this.totalAdded++;
                }
                if (!fileUsed) { fileUsed = true; }
            }
            else
            {
                lock (this._buffer)
                {
                    this._buffer.Add(item);
                    this.totalAdded++;
                }
            }
        }
        public T Pop()
        {
            lock (this._buffer)
            {
                if (this._buffer.Count > 0)
                {
                    // Taking from the front returns buffered items in insertion order, ahead of
                    // every file item, all of which were added later.
                    T ret = this._buffer[0];
                    this._buffer.RemoveAt(0);
                    return ret;
                }
            }
            // Before writing is finished, or when nothing was spilled, json stays empty, so an
            // empty buffer yields default.
            string json = "";
            //Pop from the file
            if (allowFileRead && fileUsed)
            {
                lock (this.zipperRead)
                {
                    json = this.zipperRead.readLine();
                    if (SPDebug.FullTrace)
                    {
                        Logger.logMessage(json, Logger.LogFile.ZIP_QUEUES_OUT);
                    }
                }
            }
            return deserialize(json);
        }
        private T deserialize(string str)
        {
            // End of file, an empty line and JSON that fails to parse all give default(T), which
            // callers treat as no item.
            if (string.IsNullOrEmpty(str))
            {
                return default(T);
            }
            try
            {
                return JsonConvert.DeserializeObject<T>(str);
            }
            catch (Exception)
            {
            }
            return default(T);
        }
        public bool endOfQueue()
        {
            try
            {
                // A failing end-of-stream check counts as the end, so callers drop the segment.
                return this.zipperRead.endOfReadStream() && this._buffer.Count == 0 && this.allowFileRead;
            }
            catch (Exception)
            {
                //Could be weird endOfReadStream exceptions e.g. arguement exceptions
            }
            return true;
        }

        public void Dispose(bool delete)
        {
            try
            {
                if (zipperWrite != null)
                {
                    this.zipperWrite.Dispose();
                }
            }
            catch (Exception)
            {
            }
            try
            {
                if (zipperRead != null)
                {
                    this.zipperRead.Dispose();
                }
            }
            catch (Exception)
            {
            }

            // Deletion errors, like the stream errors above, are swallowed, so Dispose does not
            // throw.
            if (delete)
            {
                try
                {
                    File.Delete(this.filePath);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
