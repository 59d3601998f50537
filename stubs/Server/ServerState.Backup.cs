// Part of the server stand-in (see ServerStore.cs): the state of the backup service. Content is
// stored once per content key (checksum.sighash) as blobs/<key>; resources of data set BACKUP hang
// under one root folder per device, named "{source:deviceId}".
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ServerStandIn
{
    public class ServerBackup
    {
        public string id, deviceId, type, status;
        public int percent;
        public long filesAdded, filesUpdated, foldersAdded;
        public double started;
    }

    /// <summary>An upload URL handed out and not yet completed: the bytes go to file.</summary>
    public class ServerUpload
    {
        public string datakey, file;
    }

    public class ServerVersion
    {
        public int version;
        public string checksum, sighash;
        public long size;
        public double changed;
    }

    public partial class ServerState
    {
        public Dictionary<string, ServerBackup> backups = new Dictionary<string, ServerBackup>();
        public Dictionary<string, ServerUpload> uploads = new Dictionary<string, ServerUpload>();
        /// <summary>Earlier versions of each resource; the current one is the resource itself.</summary>
        public Dictionary<string, List<ServerVersion>> versions = new Dictionary<string, List<ServerVersion>>();
        public Dictionary<string, string> deviceRoots = new Dictionary<string, string>();
        public List<string> deviceDebug = new List<string>();
        public List<string> riskFiles = new List<string>();

        public static bool HasContent(string datakey, long size)
        {
            return size == 0 || File.Exists(Path.Combine(ServerStore.BlobDir, datakey));
        }

        public ServerResource Child(string parentId, string name)
        {
            return resources.Values.FirstOrDefault(r => r.parentId == parentId && r.name == name && !r.deleted);
        }

        public ServerResource NewResource(string parentId, string name, bool isFolder)
        {
            ServerResource resource = new ServerResource { id = NewId(), parentId = parentId, name = name, isFolder = isFolder, version = 1, mtime = Now(), changed = Now(), dataSet = "BACKUP" };
            resources[resource.id] = resource;
            return resource;
        }

        public bool IsUnder(ServerResource resource, string folderId)
        {
            ServerResource parent;
            while (resource.parentId != null && resources.TryGetValue(resource.parentId, out parent))
            {
                if (parent.id == folderId)
                {
                    return true;
                }
                resource = parent;
            }
            return false;
        }

        public string DeviceRoot(string deviceId)
        {
            string id;
            if (!deviceRoots.TryGetValue(deviceId, out id) || !resources.ContainsKey(id))
            {
                id = deviceRoots[deviceId] = NewResource(null, "{source:" + deviceId + "}", true).id;
            }
            return id;
        }
    }
}
