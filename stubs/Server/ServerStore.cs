// Stand-in for the backup, account and sync server (a host that can't be had here). The server's
// state lives in one folder on this machine: $RALRAREX_SERVER_DIR, or <temp>/ralrarex-server.
// state.json holds the account, devices, resources and versions; blobs/ holds stored content.
// Every answer is computed from that state; several processes share it under a file lock.
using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json;

namespace ServerStandIn
{
    public static class ServerStore
    {
        public static string Dir
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("RALRAREX_SERVER_DIR");
                if (String.IsNullOrEmpty(dir))
                {
                    dir = Path.Combine(Path.GetTempPath(), "ralrarex-server");
                }
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static string BlobDir
        {
            get { return Directory.CreateDirectory(Path.Combine(Dir, "blobs")).FullName; }
        }

        private static readonly object _lock = new object();

        /// <summary>
        /// Runs the operation on the current state and saves it, holding the folder's lock file
        /// so that other processes wait.
        /// </summary>
        public static T Update<T>(Func<ServerState, T> operation)
        {
            lock (_lock)
            {
                using (FileStream lockFile = takeLock())
                {
                    string path = Path.Combine(Dir, "state.json");
                    ServerState state = File.Exists(path)
                        ? JsonConvert.DeserializeObject<ServerState>(File.ReadAllText(path))
                        : new ServerState();
                    T result = operation(state);
                    File.WriteAllText(path + ".tmp", JsonConvert.SerializeObject(state, Formatting.Indented));
                    if (File.Exists(path))
                    {
                        File.Replace(path + ".tmp", path, null);
                    }
                    else
                    {
                        File.Move(path + ".tmp", path);
                    }
                    return result;
                }
            }
        }

        public static void Update(Action<ServerState> operation)
        {
            Update<bool>(s => { operation(s); return true; });
        }

        private static FileStream takeLock()
        {
            string lockPath = Path.Combine(Dir, "state.lock");
            for (int i = 0; ; i++)
            {
                try
                {
                    return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException)
                {
                    if (i > 600) throw;
                    Thread.Sleep(50);
                }
            }
        }
    }
}
