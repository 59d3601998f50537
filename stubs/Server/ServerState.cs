// Part of the server stand-in (see ServerStore.cs): the state it keeps. Each area adds its own
// fields in a file of its own (partial class).
using System;
using System.Collections.Generic;
using System.Linq;

namespace ServerStandIn
{
    public class ServerResource
    {
        public string id;
        public string parentId;
        public string name;
        public bool isFolder;
        public long size;
        public string checksum;
        public string sighash;
        public double mtime;
        public int version;
        public bool deleted;
        /// <summary>Server time of the last change.</summary>
        public double changed;
        public string dataSet;
    }

    public class ServerDrive
    {
        public string unique_id;
        public string name;
        public string model;
        public long capacity;
        public int partitions;
        public long drive_id;
        public bool licenced;
    }

    public partial class ServerState
    {
        public long nextId = 1;
        /// <summary>Server time at which the device first asked for its licence.</summary>
        public double deviceFirstSeen;
        public string deviceName = "";
        /// <summary>Server time of the device's last online poll.</summary>
        public double deviceLastPoll;
        public string deviceType = "";
        public string currency = "USD";
        public long resolvedPartnerId = 0;
        /// <summary>Storage the account's plan allows, in bytes.</summary>
        public long quotaBytes = 5L * 1024 * 1024 * 1024;
        public long syncQuotaBytes = 2L * 1024 * 1024 * 1024;
        public long maxExternalDrives = 0;
        public List<ServerDrive> drives = new List<ServerDrive>();
        public Dictionary<string, ServerResource> resources = new Dictionary<string, ServerResource>();

        public string NewId()
        {
            return (nextId++).ToString();
        }

        public double Now()
        {
            return Math.Round((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds, 3);
        }

        public long UsedBytes(string dataSet)
        {
            return resources.Values.Where(r => !r.deleted && !r.isFolder && r.dataSet == dataSet).Sum(r => r.size);
        }

        public long FileCount(string dataSet)
        {
            return resources.Values.LongCount(r => !r.deleted && !r.isFolder && r.dataSet == dataSet);
        }
    }
}
