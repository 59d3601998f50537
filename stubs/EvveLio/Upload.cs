// Stand-in for the upload side of the vendor client library (outside code, not served). The signed
// and resumable URLs the server stand-in hands out are file URLs into its upload area; the Uploader
// writes the bytes there, resuming a resumable upload from the bytes already stored.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using EvveLio.Request.RequestObjects;
using EvveLio.Request.RequestObjects.File;
using Newtonsoft.Json;

namespace EvveLio.DataTransfer
{
    /// <summary>What the file readers of the vendor library read through.</summary>
    public interface IFileSource
    {
        Stream getFileStream(string path);
    }

    public static partial class FileManager
    {
        public static byte[] getByteArrayFromFile(string path, IFileSource fileSource)
        {
            using (Stream stream = fileSource.getFileStream(path))
            using (MemoryStream memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }

    public class UploadRequest
    {
        public string Url, Bucket, UploadKey, Checksum;
        public DateTime UrlExpiry;
        public bool IsResumableUrl, AttemptResume;
        [JsonIgnore]
        public ManualResetEvent PauseHandle;
        [JsonIgnore]
        public object UserState;

        public static UploadRequest fromDataCheckItem(FileDataCheckResponseItem item)
        {
            return new UploadRequest { Url = item.upload_url, Bucket = item.bucket, UploadKey = item.upload_key, UrlExpiry = item.url_expiry };
        }

        public static UploadRequest fromResumeableUploadItem(ResumableUploadUrl item)
        {
            return new UploadRequest
            {
                Url = item.upload_url,
                Bucket = item.bucket,
                UploadKey = item.upload_key,
                UrlExpiry = DateTime.UtcNow.AddSeconds(item.url_lifetime),
                IsResumableUrl = true
            };
        }
    }

    public class UploadProgressEventArgs : EventArgs
    {
        public object userState;
        public long transferred;
    }

    public class Uploader : IDisposable
    {
        private const int CHUNK = 65536;
        private UploadRequest _request;

        public Uploader(UploadRequest request)
        {
            _request = request;
        }

        /// <summary>
        /// Sends the stream to the request's URL, waiting while the pause handle is reset and
        /// reporting the bytes sent after each chunk. A resumable upload that is resumed starts
        /// after the bytes the URL already holds.
        /// </summary>
        public void upload(EventHandler<UploadProgressEventArgs> progressChanged, Stream data)
        {
            if (_request == null || String.IsNullOrEmpty(_request.Url))
            {
                throw new IOException("no upload URL");
            }
            string target = new Uri(_request.Url).LocalPath;
            long offset = 0;
            if (_request.IsResumableUrl && _request.AttemptResume && File.Exists(target))
            {
                offset = Math.Min(new FileInfo(target).Length, data.Length);
            }
            data.Seek(offset, SeekOrigin.Begin);
            using (FileStream output = new FileStream(target, FileMode.OpenOrCreate, FileAccess.Write))
            {
                output.SetLength(offset);
                output.Seek(offset, SeekOrigin.Begin);
                byte[] buffer = new byte[CHUNK];
                long transferred = offset;
                int read;
                while ((read = data.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (_request.PauseHandle != null)
                    {
                        _request.PauseHandle.WaitOne();
                    }
                    output.Write(buffer, 0, read);
                    output.Flush();
                    transferred += read;
                    if (progressChanged != null)
                    {
                        progressChanged(this, new UploadProgressEventArgs { userState = _request.UserState, transferred = transferred });
                    }
                }
            }
        }

        public void Dispose()
        {
        }
    }
}

namespace EvveLio.Async
{
    /// <summary>Thrown from an upload's progress callback to abort the upload.</summary>
    public class AbortUploadException : Exception
    {
    }

    public static class Sleeper
    {
        public static void Sleep(int milliseconds)
        {
            Thread.Sleep(milliseconds);
        }
    }

    /// <summary>Each Sleep waits twice as long as the one before, from 1 s up to 64 s.</summary>
    public class ExponentialBackoff
    {
        private int _next = 1000;

        public void Sleep()
        {
            Thread.Sleep(_next);
            _next = Math.Min(_next * 2, 64000);
        }
    }
}

namespace EvveLio.Utilities
{
    public static class ObjectUtils
    {
        /// <summary>
        /// The named field or property of each object, joined by commas, each in single quotes
        /// (doubled inside) when quote is true.
        /// </summary>
        public static string csvFromObjectCollection(object[] items, string member, bool quote)
        {
            return String.Join(",", items.Select(o =>
            {
                var field = o.GetType().GetField(member);
                object value = field != null ? field.GetValue(o) : o.GetType().GetProperty(member).GetValue(o, null);
                string text = Convert.ToString(value);
                return quote ? "'" + text.Replace("'", "''") + "'" : text;
            }));
        }
    }
}
