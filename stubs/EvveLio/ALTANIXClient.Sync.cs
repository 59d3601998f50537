// Stand-in for the vendor transport's sync folder calls (see ALTANIXClient.cs): each one is answered
// from the server stand-in's state.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvveLio.Request.RequestObjects;
using ServerStandIn;

namespace EvveLio.Request.RequestObjects
{
    /// <summary>A sync resource as the server lists it.</summary>
    public class SyncItem
    {
        public string resource_id;
        public string parent_resource_id;
        public string name;
        /// <summary>"file" or "folder".</summary>
        public string resource_type;
        /// <summary>"delete" or "update".</summary>
        public string action;
        public double server_time;
        public long size;
        public string md5;
    }
}

namespace EvveLio
{
    public partial class ALTANIXClient
    {
        private static SyncItem toItem(ServerResource r)
        {
            return r == null ? null : new SyncItem
            {
                resource_id = r.id, parent_resource_id = r.parentId ?? "", name = r.name ?? "",
                resource_type = r.isFolder ? "folder" : "file", action = r.deleted ? "delete" : "update",
                server_time = r.changed, size = r.size, md5 = r.checksum ?? ""
            };
        }

        public SyncItem getSyncRoot()
        {
            return ServerStore.Update(s => toItem(s.SyncRoot()));
        }

        public SyncItem createSyncFolder(string parentId, string name)
        {
            return ServerStore.Update(s => toItem(s.SyncMkdir(parentId, name)));
        }

        public SyncItem uploadSyncFile(string parentId, string name, string localPath, string md5)
        {
            return ServerStore.Update(s => toItem(s.SyncPut(parentId, name, localPath, md5)));
        }

        public SyncItem moveSyncResource(string resourceId, string parentId, string name)
        {
            return ServerStore.Update(s => toItem(s.SyncMove(resourceId, parentId, name)));
        }

        public List<SyncItem> deleteSyncResources(IEnumerable<string> resourceIds)
        {
            return ServerStore.Update(s => s.SyncDelete(resourceIds).Select(toItem).ToList());
        }

        public bool downloadSyncFile(string resourceId, string localPath)
        {
            string checksum = ServerStore.Update(s =>
            {
                ServerResource r;
                return s.resources.TryGetValue(resourceId, out r) && !r.deleted && !r.isFolder ? r.checksum : null;
            });
            if (checksum == null) return false;
            File.Copy(Path.Combine(ServerStore.BlobDir, checksum), localPath, true);
            return true;
        }

        public List<SyncItem> getSyncChanges(double since)
        {
            return ServerStore.Update(s => s.SyncChanges(since).Select(toItem).ToList());
        }
    }
}
