using System;
using System.IO;
using CyteRix.GlobalSettings;
using System.Windows.Forms;
using CyteRix.NetworkAccess.ImpersonatedExecution;
using CyteRix.RemoteData.Backup;

namespace RalraRex.RemoteData.FileManagement
{
    /// <summary>
    /// Serves both backup and sync, because every rule is read from the IFilterConfiguration passed
    /// in.
    /// </summary>
    public static class FileFilter
    {
        /// <summary>
        /// Accepts a file and determines whether it should be sent to the datacenter.
        /// </summary>
        /// <param name="filePath">The path to the file in question.</param>
        /// <param name="fileAttributes">Needed because the file may not exist in the case of a delete.</param>
        /// <returns>A bool indicating whether the data center will accept the delta.</returns>
        public static bool fileIsAllowed(string filePath, IFilterConfiguration filter, System.IO.FileAttributes fileAttributes, long fileSize, UpsellCounter upsellCounter = null, bool ignoreUserExtensions = false)
        {
            bool isAllowed = true;

            // Upper-casing makes the prefix and extension checks match the upper-case keys that
            // the configurations store.
            filePath = filePath.ToUpper();

            // A size of zero or less is never rejected, and neither is any size when MaxFileSize
            // is zero or less. With a limit of 1000, a size of 1001 is rejected and 1000 passes.
            if (fileSize > 0 && filter.MaxFileSize > 0 && fileSize > filter.MaxFileSize)
            {
                isAllowed = false;
            }

            if (isAllowed && String.IsNullOrEmpty(filePath))
            {
                isAllowed = false;
            }

            if (isAllowed)
            {
                if (!fileHasConformingAttrs(fileAttributes) ||
                    fileHasInvalidPrefix(filePath, filter))
                {
                    isAllowed = false;
                }
            }

            if (isAllowed && !ignoreUserExtensions && fileHasExcludedExtension(filePath, filter))
            {
                isAllowed = false;
            }

            // Every rejection is counted against the upper-cased path, whatever its reason.
            if (!isAllowed && upsellCounter != null)
            {
                upsellCounter.IncrementNotbackedUp(filePath, fileSize);
            }
            
            return isAllowed;
        }

        /// <summary>
        /// Determines whether a folder should be accepted for upload.
        /// </summary>
        public static bool folderIsAllowed(string folderPath, IFilterConfiguration filter)
        {
            if (String.IsNullOrEmpty(folderPath))
            {
                return false;
            }

            // The disallowed-folder lookup is an exact match on the upper-cased path, so
            // subfolders of a listed folder are not matched. The "$" check uses the path as given.
            if (!filter.disallowedFolders.ContainsKey(folderPath.ToUpper()) && folderHasConformingAttrs(folderPath) && !folderPath.StartsWith("$"))
            {
                return true;
            }
            else if (folderPath.StartsWith(Environment.ExpandEnvironmentVariables("%USERPROFILE%")) && folderHasConformingAttrs(folderPath))
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Determines whether a file should be sent to the data center based upon its extension.
        /// </summary>
        /// <param name="filePath">Path to the file.</param>
        /// <returns>If the extension is or isn't in the forbidden list.</returns>
        private static bool fileHasExcludedExtension(string filePath, IFilterConfiguration filter)
        {
            // get the extension
            string extension = IEFunc.getExtension(filePath).TrimStart('.').ToUpper();

            // Keys are stored upper-case without a dot, which matches the trim and ToUpper above.
            if (filter.invalidFileExtensions.ContainsKey(extension))
            {
                return true;
            }
            return false;
        }

        private static bool fileHasInvalidPrefix(string filePath, IFilterConfiguration filter)
        {
            // Only the file name is tested, so a prefix on a parent folder does not reject the
            // file.
            String filename = IEFunc.getFileName(filePath);

            foreach (String prefix in filter.invalidFilePrefixes.Keys)
            {
                if (filename.StartsWith(prefix))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool fileHasConformingAttrs(System.IO.FileAttributes fileAttributes)
        {
            if (!attributesAreValid(fileAttributes))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Gets the attributes of a folder and determines whether they conform to the backup policy.
        /// </summary>
        /// <param name="folderPath">Path to the folder.</param>
        /// <returns>
        /// Whether the folder exists and its attributes conform; false if the attributes couldn't be retrieved.</returns>
        private static bool folderHasConformingAttrs(string folderPath)
        {
            // Any failure reading the folder counts as non-conforming instead of propagating.
            try
            {
                if (!IEFunc.directoryExists(folderPath))
                {
                    return false;
                }
                else
                {
                    return folderAttributesAreValid(IEFunc.getDirectoryAttributes(folderPath));
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool folderAttributesAreValid(System.IO.FileAttributes attributes)
        {
            // Only Temporary and Offline reject a folder; Hidden, System and other attributes
            // pass.
            if ((attributes & System.IO.FileAttributes.Temporary) != 0 ||
                (attributes & System.IO.FileAttributes.Offline) != 0)
            {
                return false;
            }

            return true;
        }
        private static bool attributesAreValid(System.IO.FileAttributes attributes)
        {
            return true;
        }
    }
}
