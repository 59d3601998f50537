using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyteRix.Models;
using CyteRix.Models.FileBrowser;

namespace RalraRex.Models
{
    /// <summary>
    /// Persistence layer for the FileBrowserTreeVew.
    /// </summary>
    public class FileBrowserStatePersistence : IDisposable, ICloneable
    {

        #region properties

        public FileBrowserCheckRestrictionCollection CheckRestrictions { get; set; }

        public bool changesMade
        {
            get
            {
                return _changesMade;
            }
            set
            {
                _changesMade = value;
            }
        } bool _changesMade;

        public Dictionary<string, bool> includeFolders
        {
            get
            {
                return _includeFolders;
            }
            set
            {
                _includeFolders = value;
            }
        } private Dictionary<string, bool> _includeFolders;

        public Dictionary<string, bool> includeFiles
        {
            get
            {
                return _includeFiles;
            }
            set
            {
                _includeFiles = value;
            }
        } private Dictionary<string, bool> _includeFiles;

        public Dictionary<string, bool> excludeFolders
        {
            get
            {
                return _excludeFolders;
            }
            set
            {
                _excludeFolders = value;
            }
        } private Dictionary<string, bool> _excludeFolders;

        public Dictionary<string, bool> excludeFiles
        {
            get
            {
                return _excludeFiles;
            }
            set
            {
                _excludeFiles = value;
            }
        } private Dictionary<string, bool> _excludeFiles;

        #endregion


        #region constructors

        public FileBrowserStatePersistence()
        {
            CheckRestrictions = new FileBrowserCheckRestrictionCollection();
            // Any change to the restrictions immediately re-applies them to the stored ticks.
            CheckRestrictions.CheckRestrictionChanged += CheckRestrictions_CheckRestrictionChanged;
            _includeFiles = new Dictionary<string, bool>();
            _includeFolders = new Dictionary<string, bool>();
            _excludeFiles = new Dictionary<string, bool>();
            _excludeFolders = new Dictionary<string, bool>();

        }
        #endregion

        private void CheckRestrictions_CheckRestrictionChanged(object sender, EventArgs e)
        {
            preProcessCheckRestrictions();
        }

        /// <summary>
        /// Returns the checkstate of the specified file.
        /// </summary>
        /// <param name="file">The file path.</param>
        public bool getFileCheckState(string file)
        {
            // Precedence runs from explicit file entry, to explicit entry for the parent folder,
            // to nearest ticked or unticked ancestor. Anything unmatched is unticked.
            if (string.IsNullOrEmpty(file))
                return false;
            if (_includeFiles.ContainsKey(file))
                return true;
            if (_excludeFiles.ContainsKey(file))
                return false;
            string dir = getDirFromFilePath(file);
            if (_includeFolders.ContainsKey(dir))
                return true;
            if (_excludeFolders.ContainsKey(dir))
                return false;
            if (dirNearestParentInclusionState(dir) == NearestParentInclusionState.INCLUDED)
                return true;
            if (dirNearestParentInclusionState(dir) == NearestParentInclusionState.EXCLUDED)
                return false;

            //default - unchecked
            return false;
        }

        /// <summary>
        /// Sets the checkstate in memory for the specified file.
        /// </summary>
        /// <param name="filePath">The path of the file to be checked.</param>
        /// <param name="checkState">The CheckState (true = ticked, false = unticked)</param>
        public void setFileCheckState(string filePath, bool checkState)
        {
            if (string.IsNullOrEmpty(filePath)) return;

            // Check check restrictions
            foreach (IFileBrowserCheckRestriction checkRestriction in CheckRestrictions)
                // If not allowed, disallow check
                if (!checkRestriction.isFileCheckAllowed(filePath))
                    checkState = false;


            _changesMade = true;

            // Clear the current check status in memory, just for this file.
            _includeFiles.Remove(filePath);
            _excludeFiles.Remove(filePath);

            string dir = getDirFromFilePath(filePath);
            if (checkState)
            {
                // A file gets its own inclusion entry only when its folder's state would not
                // already tick it. That is the case when the folder is explicitly excluded, or
                // when it is not included and no ancestor inclusion wins.
                if (_excludeFolders.ContainsKey(dir) || (!_includeFolders.ContainsKey(dir) && dirNearestParentInclusionState(filePath) != NearestParentInclusionState.INCLUDED))
                {
                    _includeFiles[filePath] = true;
                }
            }
            else
            {
                // An exclusion entry is needed only under an included ancestor. Anywhere else the
                // file is already unticked by default, so nothing is stored.
                if (!_excludeFolders.ContainsKey(dir) && dirNearestParentInclusionState(filePath) == NearestParentInclusionState.INCLUDED)
                {
                    _excludeFiles[filePath] = true;
                }
            }
        }

        /// <summary>
        /// Determines the checkstate in memory of the specified dir.
        /// </summary>
        /// <param name="dir">The dir.</param>
        /// <returns></returns>
        public CheckState getDirCheckState(string dir)
        {
            try
            {
                if (string.IsNullOrEmpty(dir))
                    return CheckState.UNCHECKED;

                // A drive given as "C:" is normalised to "C:\" so it matches the keys stored by
                // setDirCheckState.
                if (dir.EndsWith(":"))
                    dir += "\\";

                // The checks run in order. An explicitly included folder wins, then inclusion
                // through an ancestor without its own exclusion, then any ticked descendant, which
                // gives the partial state. Each "ticked" result becomes INTERMEDIATE if anything
                // below it is excluded.
                if (_includeFolders.ContainsKey(dir) && !dirContainsExcludedChild(dir))
                {
                    //Included dir with no excluded children
                    return CheckState.CHECKED;
                }
                else if (_includeFolders.ContainsKey(dir) && dirContainsExcludedChild(dir))
                {
                    //Included dir with excluded children
                    return CheckState.INTERMEDIATE;
                }
                else if (!_excludeFolders.ContainsKey(dir) && dirNearestParentInclusionState(dir) == NearestParentInclusionState.INCLUDED && !dirContainsExcludedChild(dir))
                {
                    //Non-excluded dir in included parent, dir contains no excluded childs
                    return CheckState.CHECKED;
                }
                else if (!_excludeFolders.ContainsKey(dir) && dirNearestParentInclusionState(dir) == NearestParentInclusionState.INCLUDED && dirContainsExcludedChild(dir))
                {
                    //Non-excluded dir in included parent, dir contains excluded childs
                    return CheckState.INTERMEDIATE;
                }
                else if (!_excludeFiles.ContainsKey(dir) && dirContainsIncludedChild(dir))
                {
                    return CheckState.INTERMEDIATE;
                }

            }
            catch
            {
            }
            return CheckState.UNCHECKED;
        }

        /// <summary>
        /// Sets the check state directory for the specified dir.
        /// </summary>
        /// <param name="path">The dir.</param>
        /// <param name="checkState">State of the check.</param>
        public void setDirCheckState(string path, bool checkState)
        {
            if (string.IsNullOrEmpty(path)) return;

            // Check check restrictions
            foreach (IFileBrowserCheckRestriction checkRestriction in CheckRestrictions)
                // If not allowed, disallow check
                if (!checkRestriction.isDirectoryAllowed(path))
                    checkState = false;

            //root dirs need a '\' at the end
            if (path.EndsWith(":"))
                path += "\\";

            _changesMade = true;

            if (checkState)
            {
                _excludeFolders.Remove(path);

                //Remove children of this dir from exclusions
                removeChildExclusions(path);

                if (dirNearestParentInclusionState(path) != NearestParentInclusionState.INCLUDED && !_includeFolders.ContainsKey(path))
                {
                    //not overridden by parent exclusions - include dir
                    _includeFolders[path] = true;
                }
            }
            else
            {
                _includeFolders.Remove(path);
                removeChildInclusions(path);
                if (dirNearestParentInclusionState(path) == NearestParentInclusionState.INCLUDED && !_excludeFolders.ContainsKey(path))
                {
                    _excludeFolders[path] = true;
                }
            }
        }

        /// <summary>
        /// Removes any child dir or file inclusions that already exist within a newly included dir.
        /// </summary>
        /// <param name="dir"></param>
        void removeChildInclusions(string dir)
        {
            List<string> toRemove = new List<string>();
            foreach (string filePath in _includeFiles.Keys)
            {
                // Files directly in dir are removed as well as those in deeper folders.
                if (isPathInDir(Path.GetDirectoryName(filePath), dir))
                    toRemove.Add(filePath);
            }
            foreach (string filePath in toRemove)
            {
                _includeFiles.Remove(filePath);
            }
            removeDirChildren(dir, _includeFolders);
        }

        /// <summary>
        /// Removes any child dir or file Exlcusions that already exist within a new forceful inclusion dir.
        /// </summary>
        /// <param name="dir"></param>
        void removeChildExclusions(string dir)
        {
            List<string> toRemove = new List<string>();
            foreach (string filePath in _excludeFiles.Keys)
            {
                // Files directly inside dir are removed here as well.
                if (isPathInDir(Path.GetDirectoryName(filePath), dir))
                    toRemove.Add(filePath);
            }
            foreach (string filePath in toRemove)
            {
                _excludeFiles.Remove(filePath);
            }
            removeDirChildren(dir, _excludeFolders);
        }

        /// <summary>
        /// Determines whether this directory has an included or excluded state derrived from each 
        /// </summary>
        /// <param name="dir"></param>
        /// <returns></returns>
        NearestParentInclusionState dirNearestParentInclusionState(string dir)
        {
            string nearestExcludedParent = dirNearestExcludedParent(dir);
            string nearestIncludedParent = dirNearestIncludedParent(dir);

            if (string.IsNullOrEmpty(nearestExcludedParent) && string.IsNullOrEmpty(nearestIncludedParent))
                return NearestParentInclusionState.NONE;
            else if (nearestIncludedParent.Length > nearestExcludedParent.Length)
                return NearestParentInclusionState.INCLUDED;
            else if (nearestIncludedParent.Length < nearestExcludedParent.Length)
                return NearestParentInclusionState.EXCLUDED;


            return NearestParentInclusionState.NONE;
        }

        string dirNearestIncludedParent(string dir)
        {
            string ret = "";
            if (_includeFolders.ContainsKey(getDirFromFilePath(dir)))
            {
                ret = getDirFromFilePath(dir);
                return ret;
            }
            else
            {
                if (!string.IsNullOrEmpty(getDirFromFilePath(dir)))
                    ret = dirNearestIncludedParent(getDirFromFilePath(dir));
            }
            return ret;
        }

        string dirNearestExcludedParent(string dir)
        {
            string ret = "";
            if (_excludeFolders.ContainsKey(getDirFromFilePath(dir)))
            {
                ret = getDirFromFilePath(dir);
                return ret;
            }
            else
            {
                if (!string.IsNullOrEmpty(getDirFromFilePath(dir)))
                    ret = dirNearestExcludedParent(getDirFromFilePath(dir));
            }
            return ret;
        }

        bool dirContainsIncludedChild(string dir)
        {
            if (dirContainsIncludedDir(dir) || dirContainsIncludedFile(dir)) return true;
            return false;
        }

        void removeDirChildren(string parentDir, Dictionary<string, bool> dictToRemove)
        {
            List<string> toRemove = new List<string>();
            foreach (string dir in dictToRemove.Keys)
            {
                string[] comparisonComponents = dir.Split(Path.DirectorySeparatorChar);
                string[] parentComponents = parentDir.Split(Path.DirectorySeparatorChar);
                int nLoops = parentComponents.Length > comparisonComponents.Length ? comparisonComponents.Length : parentComponents.Length;
                string comparisonPath = "";
                string parentPath = "";
                //loop through the components comparing to the parentdir, if they are equal then we have
                //a hit - the path we are testing is a child of the parent dir.
                for (var i = 0; i < nLoops; i++)
                {
                    comparisonPath += comparisonComponents[i] + Path.DirectorySeparatorChar;
                    parentPath += parentComponents[i] + Path.DirectorySeparatorChar;
                    if (i == parentComponents.Length - 1 && parentPath == comparisonPath)
                        toRemove.Add(dir);
                }
                //root check - not sure why this is required - a hole in the algorithm above somewhere..
                if (parentDir.Length == 3 && dir.Contains(parentDir))
                {
                    toRemove.Add(dir);

                }
            }
            foreach (string dir in toRemove)
            {
                dictToRemove.Remove(dir);
            }
        }

        bool dirContainsIncludedDir(string dir)
        {
            foreach (string includedDir in _includeFolders.Keys)
            {
                string[] comparisonComponents = includedDir.Split(Path.DirectorySeparatorChar);
                string[] parentComponents = dir.Split(Path.DirectorySeparatorChar);
                int nLoops = parentComponents.Length > comparisonComponents.Length ? comparisonComponents.Length : parentComponents.Length;
                string comparisonPath = "";
                string parentPath = "";
                //loop through the components comparing to the parentdir, if they are equal then we have
                //a hit - the path we are testing is a child of the parent dir.
                for (var i = 0; i < nLoops; i++)
                {
                    comparisonPath += comparisonComponents[i] + Path.DirectorySeparatorChar;
                    parentPath += parentComponents[i] + Path.DirectorySeparatorChar;
                    if (i == parentComponents.Length - 1 && parentPath == comparisonPath)
                        return true;
                }
                //root check - not sure why this is required - a hole in the algorithm above somewhere..
                if (dir.Length == 3 && includedDir.Contains(dir))
                {
                    return true;
                }
            }
            return false;
        }

        bool dirContainsIncludedFile(string dir)
        {
            foreach (string includedFile in _includeFiles.Keys)
            {
                string fileDir = Path.GetDirectoryName(includedFile);
                if (isPathInDir(fileDir, dir))
                    return true;
            }
            return false;
        }

        bool dirContainsExcludedChild(string dir)
        {
            if (dirContainsExcludedChildDir(dir) || dirContainsExcludedChildFile(dir)) return true;
            return false;
        }

        bool dirContainsExcludedChildDir(string dir)
        {
            foreach (string excludedDir in _excludeFolders.Keys)
            {
                if (isPathInDir(excludedDir, dir) && excludedDir != dir) return true;
            }
            return false;
        }

        bool dirContainsExcludedChildFile(string dir)
        {
            foreach (string excludedFile in _excludeFiles.Keys)
            {
                string fileDir = Path.GetDirectoryName(excludedFile);
                if (isPathInDir(fileDir, dir))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Whether path is dir itself or lies below it; "C:\data2" does not lie below "C:\data".
        /// </summary>
        bool isPathInDir(string path, string dir)
        {
            return (path + Path.DirectorySeparatorChar).StartsWith(dir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal);
        }

        /// <summary>
        /// Gets the dir from a file path.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <returns></returns>
        string getDirFromFilePath(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
                return "";

            // Paths of three characters or fewer count as a drive root and have no parent, e.g.
            // "C:\" gives "".
            if (filePath.Length <= 3)   //root dir - (C:\)
            {
                return "";
            }

            // Cutting at the last backslash: "C:\a\b.txt" gives "C:\a", and "C:\a" gives "C:",
            // which then becomes "C:\".
            int cutOff = filePath.LastIndexOf(Path.DirectorySeparatorChar);
            if (cutOff < 1) cutOff = 0;
            string dir = filePath.Substring(0, cutOff);
            if (dir.EndsWith(":"))
                dir += "\\";


            return dir;
        }
        
        /// <summary>
        /// Performs object memory disposal
        /// </summary>
        public void Dispose()
        {
            _excludeFiles = null;
            _excludeFolders = null;
            _includeFiles = null;
            _includeFolders = null;
        }

        public void printDebugData()
        {
            foreach (string s in _includeFolders.Keys)
            {
            }

            foreach (string s in _includeFiles.Keys)
            {
            }

            foreach (string s in _excludeFolders.Keys)
            {
            }

            foreach (string s in _excludeFiles.Keys)
            {
            }

        }

        /// <summary>
        /// Scan the check state for dirs/files which would not be viewable due to
        /// check restrictions - allow the view to be selective by removing dirs/files
        /// which are not allowed.
        /// </summary>
        public void preProcessCheckRestrictions()
        {
            try
            {
                foreach (var dir in includeFolders.Keys.ToList())
                {
                    if(!CheckRestrictions.isDirAllowed(dir))
                        setDirCheckState(dir, false);
                }

                foreach (var file in includeFiles.Keys.ToList())
                {
                    setFileCheckState(file, true);
                }
            }
            catch(Exception)
            {}
        }

        /// <summary>
        /// Only the explicit IDisposable call disposes the restrictions. The public Dispose only
        /// drops the four dictionaries, and later calls then fail on null.
        /// </summary>
        void IDisposable.Dispose()
        {
            CheckRestrictions.Dispose();
        }

        public object Clone()
        {
            // The four dictionaries are copied, so edits through the clone leave this instance as
            // it is. The clone keeps this instance's restrictions.
            return new FileBrowserStatePersistence()
            {
                CheckRestrictions = this.CheckRestrictions,
                includeFiles = new Dictionary<string, bool>(this.includeFiles),
                excludeFiles = new Dictionary<string, bool>(this.excludeFiles),
                includeFolders = new Dictionary<string, bool>(this.includeFolders),
                excludeFolders = new Dictionary<string, bool>(this.excludeFolders)
            };
        }
    }

}
