/*
 * Describes one outgoing action on a resource as a row of the outAction table, named after the
 * class. Unlike inAction, Load finds the row by newPath rather than by resourceId, so newPath must
 * be set before Load. Here initiatedBy is a plain long.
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
    public class outAction : StackBase
    {
        public long initiatedBy;
        public ActionType actionType;
        public string resourceId;
        public ResourceType resourceType;
        public string oldPath = "";
        public string newPath = "";

        static TypeInfo _typeInfo;

        public outAction()
            : base()
        {
            SB_Where = "newPath = @newPath";
        }

        /// <summary>
        /// Populate sets every field, so a populated record is ready for Save or Load.
        /// </summary>
        public void Populate(long initiatedBy, ActionType actionType, string resourceId, ResourceType resourceType, string oldPath, string newPath)
        {
            this.initiatedBy = initiatedBy;
            this.actionType = actionType;
            this.resourceId = resourceId;
            this.resourceType = resourceType;
            this.oldPath = oldPath;
            this.newPath = newPath;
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
