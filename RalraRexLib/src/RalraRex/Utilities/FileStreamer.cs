using System;
using System.IO;
using System.Linq;
using System.Text;
using Ionic.Zlib;

namespace RalraRex.Utilities
{
    /// <summary>
    /// Writes UTF-8 lines to a queue file and reads them back, optionally through a Deflate stream.
    /// Writing and reading share one file, so both handles open with FileShare.ReadWrite. One
    /// instance is used for one write pass followed by reads.
    /// </summary>
    public class FileStreamer:IDisposable
    {
        private long readPosition = 0;//tracks the stream read position
        private string filePath;
        private FileStream outputFileStream;
        private FileStream inputFileStream;
        public Stream writeStream;
        private Stream readStream;
        private StreamReader streamReader;
        public volatile bool writtingComplete;
        private bool compressed = false;

        /// <summary>
        /// class that handles writting and reading to a text file while zipping it using ionic zip for x platform support
        /// </summary>
        /// <param name="streamingFilePath"></param>
        public FileStreamer(string streamingFilePath,bool useCompression)
        {
            // When set, the writer compresses and the reader decompresses. A file must be read
            // with the same setting it was written with.
            compressed = useCompression;
            this.filePath = streamingFilePath;
        }

        /// <summary>
        /// fromReadPosition is a byte offset in the text of the file (after inflating, when
        /// compressed), not a line count. It is applied only when the read streams are rebuilt,
        /// and only if it is greater than zero.
        /// Returns false if the old file cannot be deleted or the streams cannot be opened.
        /// </summary>
        public bool init(bool deleteIfExists,int fromReadPosition=0)
        {
            this.readPosition = fromReadPosition;
            return initStreamFile(deleteIfExists);
        }

        /// <summary>
        /// sets up the filestreamer
        /// </summary>
        /// <param name="deleteExisting"></param>
        private bool initStreamFile(bool deleteExisting)
        {

            // Deleting first means a locked file fails here with false, before any stream has been
            // opened.
            if (deleteExisting && File.Exists(filePath))
            {
                try
                {
                    File.Delete(filePath);
                }
                catch (Exception)
                {
                    return false;
                }
            }


            // OpenOrCreate keeps existing content, but the write stream starts at position 0.
            // Writes therefore overwrite the file from the start rather than append.
            FileMode fileMode = FileMode.OpenOrCreate;
            if (deleteExisting)
            {
                fileMode = FileMode.Create;
            }
            try
            {
                // FileShare.ReadWrite lets the read handle opened by initReadStreams coexist with
                // this write handle.
                outputFileStream = new FileStream(filePath, fileMode, FileAccess.Write, FileShare.ReadWrite);
                if (compressed)
                    writeStream = new DeflateStream(outputFileStream, CompressionMode.Compress);
                else
                    writeStream = outputFileStream;
                // Readers are opened straight away so readLine works even before finishWrite.
                // Until the writer flushes, a reader may see no data.
                initReadStreams();
            }
            catch (Exception)
            {

                return false;
            }


            return true;

        }

        /// <summary>
        /// (re)sets up the reading stream
        /// </summary>
        /// <param name="initInputFileStream"></param>
        /// <param name="initReadStream"></param>
        /// <param name="initStreamReader"></param>
        private void initReadStreams(bool initInputFileStream = true, bool initReadStream = true, bool initStreamReader = true)
        {
            // Each flag disposes one layer and then rebuilds it. The layers depend on each other
            // (file stream, then optional inflater, then StreamReader), so rebuilding a lower
            // layer alone leaves the upper layers wrapping a disposed stream.
            if (initInputFileStream && inputFileStream != null)
            {
                try
                {
                    inputFileStream.Dispose();
                }
                catch (Exception)
                {

                }
            }

            if (initReadStream && readStream != null)
            {
                try
                {
                    readStream.Dispose();
                }
                catch (Exception)
                {

                }
            }

            if (initStreamReader && streamReader != null)
            {
                try
                {
                    streamReader.Dispose();
                }
                catch (Exception)
                {

                }
            }



            if (initInputFileStream)
            {
                // OpenOrCreate lets the reader open a file the writer has not yet created on disk.
                inputFileStream = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite);
                inputFileStream.Seek(0, SeekOrigin.Begin);
            }


            if (initReadStream)
            {
                // leaveOpen is true, so disposing the inflater does not close inputFileStream. The
                // file handle is released separately in Dispose.
                if (compressed)
                    readStream = new DeflateStream(inputFileStream, CompressionMode.Decompress, true);
                else
                    readStream = inputFileStream;
            }

            if (initStreamReader)
            {
                streamReader = new StreamReader(readStream);
            }

            // Resumes from a saved offset. The StreamReader buffer is discarded so that text read
            // before the seek is not returned. An inflater cannot start inside Deflate data, so
            // with compression the text before the offset is inflated again and skipped.
            if (initInputFileStream && readPosition > 0)
            {
                if (compressed)
                {
                    byte[] skipped = new byte[4096];
                    for (long left = readPosition; left > 0; )
                    {
                        int count = readStream.Read(skipped, 0, (int)Math.Min(skipped.Length, left));
                        if (count <= 0) break;
                        left -= count;
                    }
                }
                else
                    inputFileStream.Seek(readPosition, SeekOrigin.Begin);
                readStream.Flush();
                streamReader.DiscardBufferedData();
            }

        }

        /// <summary>
        /// writes a line of text to the file
        /// </summary>
        /// <param name="str"></param>
        public void writeLine(string str)
        {
            // The lock serialises concurrent writers, so the bytes of two lines never interleave.
            // Each line ends in Environment.NewLine ("\r\n" on Windows, 2 bytes).
            lock (this)
            {
                str += Environment.NewLine;
                byte[] bytes=System.Text.Encoding.UTF8.GetBytes(str);
                writeStream.Write(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// closes filestream for writting and opens it up for reading
        /// </summary>
        public void finishWrite()
        {

            //avoid re-doing this process
            //can be called by the parent two times to ensure it will happen
            if(writtingComplete) return;

            // Closing the Deflate stream writes its final block. Only after that is the file
            // complete enough for the reader, which is rebuilt from offset 0 or from readPosition.
            try
            {
                lock (this)
                {
                    writeStream.Flush();
                    writeStream.Close();
                    outputFileStream.Close();
                    writeStream.Dispose();
                    outputFileStream.Dispose();
                    initReadStreams();
                }
            }
            catch (Exception)
            {

            }

            // Set even if closing threw. A second call then does nothing, and the caller cannot
            // tell a failed close from a successful one.
            writtingComplete = true;

        }


        /// <summary>
        /// reads a line from the textstream
        /// </summary>
        /// <returns></returns>
        public string readLine()
        {
            // Returns null at end of stream. Returns "" when the reader's base stream is gone or
            // unreadable. Errors are logged to ZIP_QUEUES and then rethrown.
            try
            {
                lock (this)
                {
                    string line = null;
                    if (streamReader.BaseStream != null && streamReader.BaseStream.CanRead)
                    {
                        if (streamReader.EndOfStream)
                        {
                            return null;
                        }

                        // The StreamReader reads ahead in blocks, so the file position is past
                        // the line just returned; the saved position is the end of that line in
                        // the text, as writeLine wrote it.
                        line = streamReader.ReadLine();

                        //now store the read position
                        readPosition += Encoding.UTF8.GetByteCount(line + Environment.NewLine);

                        return line;
                    }



                }


            }
            catch (Exception ex)
            {
                Logger.logException(ex, Logger.LogFile.ZIP_QUEUES);
                throw;
            }

            return "";
        }

        /// <summary>
        /// indicates if the end of stream is reached or if the reader disposed
        /// </summary>
        /// <returns></returns>
        public bool endOfReadStream()
        {
            

            try
            {
                // Any exception while probing counts as end of stream. Callers looping on this
                // method will stop instead of throwing.
                if (streamReader == null || streamReader.BaseStream == null || !streamReader.BaseStream.CanRead || streamReader.EndOfStream)
                {
                    return true;
                }
            }
            catch (Exception)
            {
                return true;
            }



            return false;
        }


        /// <summary>
        /// Every stream is released in its own try block, so one failure does not stop the others
        /// from closing. Each step also copes with a field that was never set, because the
        /// NullReferenceException is caught.
        /// </summary>
        public void Dispose()
        {


            if (writeStream != null)
            {
                try
                {
                    writeStream.Dispose();
                }
                catch (Exception)
                {

                }
            }

            if (readStream != null)
            {
                try
                {
                    readStream.Dispose();
                }
                catch (Exception)
                {

                }
            }

            try
            {
                inputFileStream.Close();
            }
            catch (Exception)
            {

            }

            try
            {
                outputFileStream.Close();
            }
            catch (Exception)
            {

            }

            try
            {
                outputFileStream.Dispose();
            }
            catch (Exception)
            {

            }

            try
            {
                inputFileStream.Dispose();
            }
            catch (Exception)
            {


            }

            try
            {
                streamReader.Dispose();
            }
            catch (Exception)
            {

            }
        }
    }
}
