/*
 * Describes one action on a resource as a row of the inAction table, named after the class. The
 * row holds who started it, its kind, the resource's type, old and new paths, parent, time,
 * checksum and size. failed_inAction shares these fields but has its own table. Load finds the row
 * by resourceId and parses any enum-typed field back from the column's text.
 */
using RalraRex;
using RalraRex.Utilities;
using CyteRix.DatabaseV2;
using System.Data.SQLite;
using System.Reflection;
using EvveLio.Request.RequestObjects;
using RalraRex.Sync;

namespace RalraRex.DatabaseV2
{
    public class inAction : StackBase
    {
        public Initiator initiatedBy;
        public ActionType actionType;
        public string resourceId;
        public string name = "";
        public ResourceType resourceType;
        public string oldPath = "";
        public string newPath = "";
        public string parentResourceId;
        public double mtime = 0;
        public string checksum = "";
        public long size = 0;

        static TypeInfo _typeInfo;

        public inAction() : base()
        {
            SB_Where = "resourceId = @resourceId";
        }

        /// <summary>
        /// mtime arrives as an int and is stored in the double field.
        /// </summary>
        public void Populate(Initiator initiatedBy, ActionType actionType,       string resourceId, string name, ResourceType resourceType, string oldPath,             string newPath, string parentResourceId, int mtime,  string checksum, long size)
        {
            this.initiatedBy = initiatedBy;
            this.actionType = actionType;
            this.resourceId = resourceId;
            this.name = name;
            this.resourceType = resourceType;
            this.oldPath = oldPath;
            this.newPath = newPath;
            this.parentResourceId = parentResourceId;
            this.mtime = mtime;
            this.checksum = checksum;
            this.size = size;
        }

        protected override TypeInfo getTypeInfo()
        {
            if (_typeInfo == null)
            {
                _typeInfo = initTypeInfo();
            }
            return _typeInfo;
        }
    }
}
