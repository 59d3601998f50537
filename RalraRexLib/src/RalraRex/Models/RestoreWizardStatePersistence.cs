/*
 * Keeps the restore wizard's checked and excluded items in four in-memory lists. A folder's check
 * state is read by searching the checked-folder list for its id, and helpers search a list by id
 * or by exact path.
 */
using System.Collections.Generic;
using EvveLio.DataTransfer;
using EvveLio;
using RalraRex.DatabaseV2;

namespace RalraRex.Models
{
    class RestoreWizardStatePersistence
    {
        private List<CheckedItem> _checkedFiles;
        private List<CheckedItem> _excludeFiles;
        private List<CheckedItem> _checkedFolders;
        private List<CheckedItem> _excludeFolders;

        public RestoreWizardStatePersistence()
        {
            _checkedFiles = new List<CheckedItem>();
            _excludeFiles = new List<CheckedItem>();
            _checkedFolders = new List<CheckedItem>();
            _excludeFolders = new List<CheckedItem>();
        }

        public void setDirCheckState(long folderId, string fullPath, long parent)
        {
            itemContains(folderId, _checkedFolders);
        }

        public void setFileCheckState(long fileId, string fullPath, long parent)
        {

        }

        /// <summary>
        /// Only the checked-folder list is consulted; an id not found there is UNCHECKED.
        /// </summary>
        public RestoreCheckState getDirCheckState(long folderId)
        {
            if(itemContains(folderId, _checkedFolders))
            {
                return RestoreCheckState.CHECKED;
            }
            return RestoreCheckState.UNCHECKED;
        }

        /// <summary>
        /// Linear scan that stops at the first item with this id.
        /// </summary>
        private bool itemContains(long id, List<CheckedItem> list)
        {
            foreach (CheckedItem item in list)
            {
                if(item.itemId == id)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Compares with ==, an exact, case-sensitive string match.
        /// </summary>
        private bool itemContains(string path, List<CheckedItem> list)
        {
            foreach (CheckedItem item in list)
            {
                if (item.fullPath == path)
                {
                    return true;
                }
            }
            return false;
        }

    }
}
