using System.IO;
using BplusDotNet;
using RalraRex.Utilities;

namespace CyteRix.PersistentDictionary
{
    /// <summary>
    /// Key sets kept on disk between runs, one file per name in the resource folder.
    /// </summary>
    public static class PersistentDictionary
    {
        public static BplusTree initializeDictionary(string name, bool createIfMissing)
        {
            string path = Path.Combine(SystemInfo.getResourceDir(), name + ".tree");
            if (!createIfMissing && !File.Exists(path))
            {
                throw new FileNotFoundException("no such dictionary", path);
            }
            return new BplusTree(path);
        }
    }
}
