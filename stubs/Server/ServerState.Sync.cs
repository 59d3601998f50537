// Part of the server stand-in (see ServerStore.cs): the sync folder's operations on the shared
// resources. Sync resources have dataSet "SYNC" and hang below one root folder; file content is
// kept in blobs/ under its md5.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ServerStandIn
{
    public partial class ServerState
    {
        public const string SYNC = "SYNC";

        public ServerResource SyncRoot()
        {
            ServerResource root = resources.Values.FirstOrDefault(r => r.dataSet == SYNC && String.IsNullOrEmpty(r.parentId));
            return root ?? SyncAdd("", "Sync", true, 0, "");
        }

        private ServerResource SyncChild(string parentId, string name)
        {
            return resources.Values.FirstOrDefault(r => r.dataSet == SYNC && !r.deleted && r.parentId == parentId && r.name == name);
        }

        private bool SyncFolderExists(string id)
        {
            ServerResource folder;
            return resources.TryGetValue(id ?? "", out folder) && folder.isFolder && !folder.deleted && folder.dataSet == SYNC;
        }

        private ServerResource SyncAdd(string parentId, string name, bool isFolder, long size, string checksum)
        {
            ServerResource r = new ServerResource { id = NewId(), parentId = parentId, name = name, isFolder = isFolder, size = size, checksum = checksum, mtime = Now(), version = 1, changed = Now(), dataSet = SYNC };
            resources[r.id] = r;
            return r;
        }

        /// <summary>The folder of that name in the parent, made if missing; null if the parent is gone.</summary>
        public ServerResource SyncMkdir(string parentId, string name)
        {
            if (!SyncFolderExists(parentId)) return null;
            ServerResource existing = SyncChild(parentId, name);
            if (existing != null) return existing.isFolder ? existing : null;
            return SyncAdd(parentId, name, true, 0, "");
        }

        /// <summary>
        /// Stores the content under its md5 and makes it the parent's file of that name: a new
        /// file, or a new version of the one already there.
        /// </summary>
        public ServerResource SyncPut(string parentId, string name, string localPath, string checksum)
        {
            if (!SyncFolderExists(parentId)) return null;
            string blob = Path.Combine(ServerStore.BlobDir, checksum);
            if (!File.Exists(blob)) File.Copy(localPath, blob);
            long size = new FileInfo(blob).Length;
            ServerResource file = SyncChild(parentId, name);
            if (file == null) return SyncAdd(parentId, name, false, size, checksum);
            if (file.isFolder) return null;
            if (file.checksum != checksum)
            {
                file.checksum = checksum;
                file.size = size;
                file.version++;
                file.mtime = file.changed = Now();
            }
            return file;
        }

        public ServerResource SyncMove(string id, string parentId, string name)
        {
            ServerResource r;
            if (!resources.TryGetValue(id, out r) || r.deleted || !SyncFolderExists(parentId)) return null;
            ServerResource other = SyncChild(parentId, name);
            if (other != null && other != r) return null;
            r.parentId = parentId;
            r.name = name;
            r.changed = Now();
            return r;
        }

        /// <summary>Marks the resources and all below them deleted; gives every id that is gone.</summary>
        public List<ServerResource> SyncDelete(IEnumerable<string> ids)
        {
            List<ServerResource> gone = new List<ServerResource>();
            foreach (string id in ids)
            {
                ServerResource r;
                if (!resources.TryGetValue(id, out r))
                {
                    r = new ServerResource { id = id, deleted = true, changed = Now() };
                }
                else if (!r.deleted)
                {
                    r.deleted = true;
                    r.changed = Now();
                    SyncDelete(resources.Values.Where(c => c.parentId == id && !c.deleted).Select(c => c.id).ToList());
                }
                gone.Add(r);
            }
            return gone;
        }

        /// <summary>Every sync resource but the root changed after the given server time, oldest first.</summary>
        public List<ServerResource> SyncChanges(double since)
        {
            return resources.Values.Where(r => r.dataSet == SYNC && !String.IsNullOrEmpty(r.parentId) && r.changed > since)
                .OrderBy(r => r.changed).ToList();
        }
    }
}
