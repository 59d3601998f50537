/*
 * Stores a resource's signature bytes with two hash strings in the signature table, named after
 * the class. The byte array is bound as a parameter on Save and read back on Load, which finds the
 * row by resourceId.
 */
using RalraRex;
using RalraRex.Utilities;
using CyteRix.DatabaseV2;
using System.Data.SQLite;

namespace RalraRex.DatabaseV2
{
    public class signature : StackBase
    {
        public string hash = "";
        public byte[] sig;
        public string resourceId;
        public string sigHash = "";

        static TypeInfo _typeInfo;

        public signature()
            : base()
        {
            SB_Where = "resourceId = @resourceId";
        }

        public void Populate(string hash, byte[] sig, string resourceId, string sigHash)
        {
            this.hash = hash;
            this.sig = sig;
            this.resourceId = resourceId;
            this.sigHash = sigHash;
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
