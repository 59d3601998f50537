// Stand-in for the BplusDotNet B+ tree library (outside code, not served): a string map kept in
// one file, each assignment appended as a line "key<TAB>value" and read back on opening.
using System.Collections.Generic;
using System.IO;

namespace BplusDotNet
{
    public class BplusTree
    {
        private string _path;
        private Dictionary<string, string> _entries = new Dictionary<string, string>();

        public BplusTree(string path)
        {
            _path = path;
            if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    int tab = line.IndexOf('\t');
                    if (tab > 0)
                    {
                        _entries[line.Substring(0, tab)] = line.Substring(tab + 1);
                    }
                }
            }
        }

        public bool ContainsKey(string key)
        {
            return _entries.ContainsKey(key);
        }

        public string this[string key]
        {
            get { return _entries[key]; }
            set
            {
                _entries[key] = value;
                File.AppendAllText(_path, key + "\t" + value + "\n");
            }
        }
    }
}
