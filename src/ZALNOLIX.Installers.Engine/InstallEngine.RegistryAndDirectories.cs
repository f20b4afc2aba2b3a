/*
 * Applies registry value changes and creates registry keys and directories one path level at a
 * time. Each level it creates is added to the ownership lists in _config (OwnedRegistryKeys, and
 * OwnedDirectories in upper case) and to _session.ChangeLog. A later cleanup pass sorts candidate
 * keys or directories so children come before parents and deletes only owned entries that are
 * empty. When a Remove change deletes a value, ApplyRegistryChange records the value's key in a
 * caller-supplied list of the same type RemoveEmptyRegKeys accepts. The cleanup methods and
 * ApplyRegistryChange report failure by logging through _session.Error and returning false rather
 * than throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ZALNOLIX.Installers.Engine.Models;
using Microsoft.Win32;

namespace ZALNOLIX.Installers.Engine
{
    public partial class InstallEngine
    {
        /// <summary>
        /// Gives the hive name as it appears at the start of RegistryKey.Name, for building full
        /// paths in log messages; any other enum value throws.
        /// </summary>
        static string BaseKeyToStr(RegistryBaseKey baseKey)
        {
            switch (baseKey)
            {
                case RegistryBaseKey.LocalMachine:
                    return "HKEY_LOCAL_MACHINE";
                case RegistryBaseKey.CurrentUser:
                    return "HKEY_CURRENT_USER";
            }
            throw new Exception("RegistryBaseKey not included in BaseKeyToStr");
        }

        /// <summary>
        /// Maps a change type to a present-participle word, for example Modify to "Updating"; an
        /// unmapped value throws.
        /// </summary>
        static string ChangeTypeToStr(InstallChangeType changeType)
        {
            switch (changeType)
            {
                case InstallChangeType.Add:
                    return "Adding";
                case InstallChangeType.Modify:
                    return "Updating";
                case InstallChangeType.Remove:
                    return "Removing";
            }
            throw new Exception("InstallChangeType not included in ChangeTypeToActionStr");
        }

        /// <summary>
        /// Deletes owned registry keys from the list that hold no values and no subkeys, deepest
        /// first, and then climbs to their owned parents. An emptied key's owned parent is appended
        /// to the end of the working list, so it is examined after the child has been deleted. For
        /// example, with owned Software\Vendor and Software\Vendor\App and only App in the list,
        /// deleting App queues Software\Vendor, which is then deleted too if it is now empty. Any
        /// exception stops the pass with false, and keys not yet processed are left alone.
        /// </summary>
        private bool RemoveEmptyRegKeys(ICollection<InstallRegKey> removeRegKeyList)
        {
            try
            {
                // Children-first order matters: a parent only becomes empty once its children are
                // gone, and a parent handled first would be kept.
                List<InstallRegKey> sortedRegKeyList = SortRegKeyListChildrenFirst(removeRegKeyList);
                while (sortedRegKeyList.Count > 0)
                {
                    InstallRegKey key = sortedRegKeyList.First();

                    // Keys this installer does not own are never deleted, even when empty.
                    bool isOwnedRegistryKey = _config.OwnedRegistryKeys.Any(ownedKey => ownedKey.BaseKey == key.BaseKey && ownedKey.Key == key.Key);
                    if (!isOwnedRegistryKey)
                    {
                        sortedRegKeyList.Remove(key);
                        continue;
                    }

                    RegistryKey baseKey = EngineUtil.RegBaseKeytoRegKey(key.BaseKey);

                    // Opened read-only, only to inspect its contents; a key that no longer exists
                    // is simply dropped from the list.
                    RegistryKey regKey = baseKey.OpenSubKey(key.Key);
                    if (regKey == null)
                    {
                        sortedRegKeyList.Remove(key);
                        continue;
                    }

                    using (regKey)
                    {
                        bool hasValues = regKey.GetValueNames().Any();
                        bool hasSubKeys = regKey.SubKeyCount > 0;
                        if (!hasValues && !hasSubKeys)
                        {
                            // The parent is found through the key's full Name, so it is opened
                            // from its own hive rather than through the InstallRegKey path.
                            RegistryKey parentKey = GetRegKeyParent(regKey);
                            var parentName = parentKey?.Name;
                            parentKey?.Close();
                            if (parentName != null)
                            {
                                // RegistryKey.Name starts with the hive name, for example
                                // "HKEY_LOCAL_MACHINE\Software\Vendor"; cutting at the first
                                // backslash leaves "Software\Vendor", the form used in
                                // OwnedRegistryKeys. A hive root has no backslash, so nothing is
                                // queued above it.
                                int chopIndex = parentName.IndexOf("\\", StringComparison.Ordinal);
                                if (chopIndex > -1)
                                {
                                    string parentPath = parentName.Substring(chopIndex + 1);

                                    var possibleDeletedParentKey = new InstallRegKey() {BaseKey = key.BaseKey, Key = parentPath};
                                    bool isOwnedParentKey = _config.OwnedRegistryKeys.Any(ownedKey => ownedKey.BaseKey == possibleDeletedParentKey.BaseKey && ownedKey.Key == possibleDeletedParentKey.Key);
                                    // Checking the working list keeps a parent shared by several
                                    // children from being queued more than once.
                                    bool isInThisRemoveList = sortedRegKeyList.Any(listKey => listKey.BaseKey == possibleDeletedParentKey.BaseKey && listKey.Key == possibleDeletedParentKey.Key);
                                    if (isOwnedParentKey && !isInThisRemoveList)
                                    {
                                        sortedRegKeyList.Add(possibleDeletedParentKey);
                                    }
                                }
                            }
                            // The parent is queued before this delete, but since it is appended to
                            // the end it is only examined after the delete has run.
                            baseKey.DeleteSubKey(key.Key);
                        }
                    }
                    sortedRegKeyList.Remove(key);
                }

                return true;
            }
            catch (Exception ex)
            {
                _session.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Opens, read-only, the key one level above the given key. For the Name
        /// "HKEY_LOCAL_MACHINE\Software\Vendor\App", rootIndex is 18 and lastIndex is 34, so the
        /// sub-path is "Software\Vendor\", including the trailing separator. For a key directly
        /// under a hive both indexes are equal and the sub-path is empty. Any name not starting
        /// with HKEY_CURRENT_USER is resolved against HKEY_LOCAL_MACHINE. The caller must close the
        /// returned key.
        /// </summary>
        private RegistryKey GetRegKeyParent(RegistryKey key)
        {
            int rootIndex = key.Name.IndexOf("\\", StringComparison.Ordinal);
            int lastIndex = key.Name.LastIndexOf("\\", StringComparison.Ordinal);
            string subPath = key.Name.Substring(rootIndex + 1, lastIndex - rootIndex);
            RegistryKey rootKey = key.Name.StartsWith("HKEY_CURRENT_USER", StringComparison.Ordinal) ? Registry.CurrentUser : Registry.LocalMachine;
            RegistryKey baseKey = rootKey.OpenSubKey(subPath);
            return baseKey;
        }

        /// <summary>
        /// Works like RemoveEmptyRegKeys, but for directories. It deletes owned, empty directories
        /// deepest first and appends an owned parent of each deleted directory so the parent is
        /// checked afterwards. Ownership is looked up with the upper-cased path, because
        /// OwnedDirectories stores paths in upper case.
        /// </summary>
        private bool RemoveEmptyDirectories(IEnumerable<string> removeDirList)
        {
            try
            {
                List<string> sortedDirList = SortDirListChildrenFirst(removeDirList);
                while (sortedDirList.Count > 0)
                {
                    string dir = sortedDirList.First();
                    
                    // Directories that are missing or not owned are dropped without being touched.
                    if (!Directory.Exists(dir) || !_config.OwnedDirectories.Contains(dir.ToUpperInvariant()))
                    {
                        sortedDirList.Remove(dir);
                        continue;
                    }

                    DirectoryInfo di = new DirectoryInfo(dir);
                    //  a directory holding only Thumbs.db counts as empty
                    bool hasFiles = di.GetFiles("*.*").Any(file => file.Name.ToUpperInvariant() != "THUMBS.DB");
                    bool hasDirs = di.GetDirectories().Length > 0;
                    if (!hasFiles && !hasDirs)
                    {
                        // Parents are queued in upper case, the same form stored in
                        // OwnedDirectories; Directory.Exists still finds them because Windows
                        // paths are case-insensitive.
                        DirectoryInfo parent = di.Parent;
                        if (parent != null)
                        {
                            string parentDir = parent.FullName.ToUpperInvariant();
                            if (_config.OwnedDirectories.Contains(parentDir) && !sortedDirList.Contains(parentDir))
                            {
                                sortedDirList.Add(parentDir);
                            }
                        }
                        // A recursive delete, so a leftover Thumbs.db goes away together with the
                        // directory.
                        Directory.Delete(dir, true);
                    }
                    sortedDirList.Remove(dir);
                }

                return true;
            }
            catch (Exception ex)
            {
                _session.Error(ex);
                return false;
            }
        }
        /// <summary>
        /// Orders existing directories so each comes before all of its ancestors in the list. On
        /// each pass it takes the first entry that has no descendant still waiting, moves it to the
        /// result and starts over. For example, [C:\App, C:\App\Data, C:\App\Data\Logs] becomes
        /// [C:\App\Data\Logs, C:\App\Data, C:\App]. Entries missing on disk are dropped rather than
        /// sorted. The cost grows roughly with the cube of the list length, since each pass rescans
        /// all pairs.
        /// </summary>
        private static List<string> SortDirListChildrenFirst(IEnumerable<string> origDirList)
        {
            //  loop through list
            //    - find directories with no child paths in the given list
            //    - add path to the new list
            //    - remove path from the original list
            //  keep track of the dirs we add so we don't loop again

            List<string> sortedDirList = new List<string>();
            // Works on a copy, so the caller's collection is never changed.
            List<string> targetList = origDirList.ToList();
            while (targetList.Count > 0)
            {
                //  C# does not allow collection modification during enumeration, so run the loop until a dir is found
                //  commit to outer loop if dir deleted
                foreach (string before in targetList)
                {
                    //  skip if no longer exists on disc
                    if (!Directory.Exists(before))
                    {
                        // Removing during the foreach invalidates its enumerator, so every removal
                        // is followed by a break back to the while loop, which starts a fresh
                        // enumeration.
                        targetList.Remove(before);
                        if (sortedDirList.Contains(before))
                        {
                            sortedDirList.Remove(before);
                        }
                        break;
                    }

                    //  find if before is a child of another folder in the list
                    //  if so, there is another folder underneath it, so it isn't a candidate
                    bool childFound = false;
                    bool removeDeadDirSignalled = false;
                    foreach (string possibleChild in targetList)
                    {
                        // Plain string equality, so an entry is not tested against itself.
                        if (possibleChild == before)
                        {
                            continue;
                        }

                        //  cleanup phantom folder and return to outer loop
                        if (!Directory.Exists(possibleChild))
                        {
                            //  if it's hanging out in the first list, it was checked before it could have been made a child
                            //  return to outer loop if the folder is removed
                            targetList.Remove(possibleChild);
                            if (sortedDirList.Contains(possibleChild))
                            {
                                sortedDirList.Remove(possibleChild);
                            }
                            removeDeadDirSignalled = true;
                            break;
                        }

                        if (!IsChildDir(before, possibleChild))
                        {
                            continue;
                        }
                        childFound = true;
                        break;
                    }

                    //  return to outer loop if a folder is removed
                    if (removeDeadDirSignalled)
                    {
                        break;
                    }
                    //  try next candidate if it has a child
                    if (childFound)
                    {
                        continue;
                    }

                    // No remaining entry lies below this one, so it can safely be emptied before
                    // anything still in the list.
                    sortedDirList.Add(before);
                    targetList.Remove(before);
                    break;
                }
            }
            return sortedDirList;
        }

        //  check whether or not possibleChild is a child of dir
        private static bool IsChildDir(string dir, string possibleChildDir)
        {
            // Compares the full parent chain of possibleChildDir, ignoring case, so any depth
            // counts: C:\App is a parent of C:\App\Data\Logs. The path must exist on disk, or the
            // result is false.
            if (!Directory.Exists(possibleChildDir))
            {
                return false;
            }

            DirectoryInfo parentInfo = new DirectoryInfo(possibleChildDir);

            for (DirectoryInfo checkDir = parentInfo.Parent; checkDir != null; checkDir = checkDir.Parent)
            {
                // DirectoryInfo.FullName carries no trailing separator except at a drive root, so
                // dir must be written the same way to match.
                if(string.Equals(checkDir.FullName, dir, StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The registry version of SortDirListChildrenFirst. It uses IsChildRegKey for ancestry,
        /// does not check whether keys exist, and tells entries apart by object reference instead
        /// of by path text.
        /// </summary>
        private static List<InstallRegKey> SortRegKeyListChildrenFirst(ICollection<InstallRegKey> origRegKeyList)
        {
            //  loop through list
            //    - find registry keys with no child paths in the given list
            //    - add path to the new list
            //    - remove path from the original list
            //  keep track of the dirs we add so we don't loop again

            List<InstallRegKey> sortedRegKeyList = new List<InstallRegKey>();
            // Works on a copy; the caller's collection is not changed.
            List<InstallRegKey> targetList = origRegKeyList.ToList();
            while (targetList.Count > 0)
            {
                //  C# does not allow collection modification during enumeration, so run the loop until a dir is found
                //  commit to outer loop if dir deleted
                foreach (InstallRegKey key in targetList)
                {
                    //  find if key is a child of another key in the list
                    //  if so, there is another key underneath it, so it isn't a candidate
                    bool childFound = false;
                    foreach (InstallRegKey possibleChild in targetList)
                    {
                        // Reference comparison skips only the same object; two separate
                        // InstallRegKey objects with the same path are both compared.
                        if (ReferenceEquals(possibleChild, key))
                        {
                            continue;
                        }

                        if (!IsChildRegKey(key, possibleChild))
                        {
                            continue;
                        }
                        childFound = true;
                        break;
                    }

                    //  try next candidate if it has a child
                    if (childFound)
                    {
                        continue;
                    }

                    // Removal is followed by break so the outer loop re-enumerates the modified
                    // list.
                    sortedRegKeyList.Add(key);
                    targetList.Remove(key);
                    break;
                }
            }
            return sortedRegKeyList;
        }

        //  check whether or not possibleChildKey is a child of key
        private static bool IsChildRegKey(InstallRegKey key, InstallRegKey possibleChildKey)
        {
            if (key.BaseKey != possibleChildKey.BaseKey)
            {
                return false;
            }

            if (!possibleChildKey.Key.StartsWith(key.Key))
            {
                return false;
            }

            //  key: Software\Microsoft
            //  p-c: Software\Microsoft\Windows
            //  not: Software\MicrosoftWindows
            int checkIndex = key.Key.Length;
            char checkChar = possibleChildKey.Key[checkIndex];
            return checkChar == '\\';
        }

        /// <summary>
        /// Adds, modifies or removes one registry value and marks the change Changing and then
        /// Changed. For Add, and for Modify when the key is missing, the key path is created level
        /// by level and the new levels become owned. Removing a value from a key that does not
        /// exist counts as success with a warning. For a Remove, the key is recorded in
        /// removeRegKeyList once. The previous data is stored in the change log as a string entry,
        /// and it is null for an Add. On an exception the state stays Changing and false is
        /// returned.
        /// </summary>
        private bool ApplyRegistryChange(RegistryChange change, ICollection<InstallRegKey> removeRegKeyList)
        {
            change.State = InstallChangeState.Changing;
            
            try
            {
                InstallRegPath regPath = change.RegistryEntry.RegPath;
                RegistryKey baseKey = EngineUtil.RegBaseKeytoRegKey(regPath.BaseKey);
                // These paths are built only for log and warning messages; all registry access
                // goes through baseKey with the relative regPath.Key.
                string fullPath = BaseKeyToStr(regPath.BaseKey) + "\\" + regPath.Key +  "\\" + regPath.Name;
                string fullKeyPath = BaseKeyToStr(regPath.BaseKey) + "\\" + regPath.Key;
                
                _session.Log($"{InstallChangeTypeToVerb(change.ChangeType)} registry value {fullPath}");

                RegistryKey newKey;
                if (change.ChangeType != InstallChangeType.Add)
                {
                    // Opened writable, since the value is then deleted or overwritten through this
                    // handle.
                    newKey = baseKey.OpenSubKey(regPath.Key, true);

                    if (newKey == null)
                    {
                        if (change.ChangeType == InstallChangeType.Remove)
                        {
                            change.State = InstallChangeState.Changed;
                            _session.Warning($"Registry key {fullKeyPath} missing");
                            return true;
                        }

                        newKey = CreateRegSubKey(baseKey, regPath.Key, true, true);
                    }
                }
                else
                {
                    newKey = CreateRegSubKey(baseKey, regPath.Key, true, true);
                }

                if (newKey == null)
                {
                    _session.Error("Unable to find registry key: " + regPath.Key);
                    return false;
                }

                using (newKey)
                {
                    string origValueData = null;
                    if (change.ChangeType != InstallChangeType.Add)
                    {
                        // The value is read before it is changed, so the change log keeps the data
                        // that existed before.
                        origValueData = (string)newKey.GetValue(regPath.Name);
                    }

                    if (change.ChangeType == InstallChangeType.Remove)
                    {
                        newKey.DeleteValue(regPath.Name);

                        // Each key is listed only once, even when several of its values are
                        // removed.
                        var deadKeyPath = removeRegKeyList.Where(path => path.BaseKey == regPath.BaseKey && path.Key == regPath.Key).FirstOrDefault();
                        if(deadKeyPath == null)
                        {
                            removeRegKeyList.Add(new InstallRegKey() { BaseKey = regPath.BaseKey, Key = regPath.Key });
                        }
                    }
                    else
                    {
                        SetRegValue(newKey, regPath.Name, change.RegistryEntry.Data);
                    }
                    change.State = InstallChangeState.Changed;

                    _session.ChangeLog.Add(new ChangeLogEntry()
                    {
                        Type = InstallChangeTypeToLogEntryType(change.ChangeType),
                        SubKey = regPath.Key,
                        BaseKey = baseKey,
                        RegValueName = regPath.Name, 
                        RegValueData = origValueData,
                        RegValueKind = RegistryValueKind.String
                    });

                    return true;
                }
            }
            catch (Exception ex)
            {
                _session.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Maps a change type to the change log entry type for registry values; an unmapped value
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        static ChangeLogEntryType InstallChangeTypeToLogEntryType(InstallChangeType changeType)
        {
            switch (changeType)
            {
                case InstallChangeType.Add:
                    return ChangeLogEntryType.CreateRegValue;

                case InstallChangeType.Modify:
                    return ChangeLogEntryType.ModifyRegValue;

                case InstallChangeType.Remove:
                    return ChangeLogEntryType.RemoveRegValue;
            }
            throw new ArgumentOutOfRangeException();
        }

        /// <summary>
        /// Gives the verb that opens each registry change log line; an unmapped value throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        static string InstallChangeTypeToVerb(InstallChangeType changeType)
        {
            switch (changeType)
            {
                case InstallChangeType.Add:
                    return "Adding";
                case InstallChangeType.Modify:
                    return "Modifying";
                case InstallChangeType.Remove:
                    return "Removing";
            }
            throw new ArgumentOutOfRangeException();
        }

        /// <summary>
        /// Opens or creates a key path one level at a time and returns a writable handle to the
        /// deepest level, which the caller must dispose. For "Software\Vendor\App" where only
        /// Software exists, it opens Software and then creates Software\Vendor and
        /// Software\Vendor\App. That adds two CreateRegKey change log entries and, when
        /// applyOwnership is set, two owned keys. Levels that already exist are neither logged nor
        /// owned.
        /// </summary>
        private RegistryKey CreateRegSubKey(RegistryKey baseKey, string key, bool writeToLog, bool applyOwnership)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new Exception("CreateRegSubKey given blank key");
            }

            string[] parts = key.Split('\\');
            string keyPath = "";
            RegistryKey retKey = null;
            foreach (string part in parts)
            {
                if (!string.IsNullOrEmpty(keyPath))
                {
                    keyPath += @"\";
                }
                keyPath += part;

                // Only the last level's handle is returned, so each earlier handle is closed
                // before the next level is opened.
                retKey?.Close();
                retKey = baseKey.OpenSubKey(keyPath, true);
                if (retKey != null)
                {
                    //  part already exists
                    continue;
                }

                if(writeToLog)
                {
                    _session.Log($"Creating registry key {baseKey.Name}\\{keyPath}");
                }

                retKey = baseKey.CreateSubKey(keyPath);
                // The enum is derived from baseKey so ownership entries match the BaseKey/Key
                // pairs that RemoveEmptyRegKeys compares against.
                RegistryBaseKey baseKeyEnum = EngineUtil.RegKeyToRegBaseKey(baseKey);

                //  take ownership unless it's already owned
                if (applyOwnership && !_config.OwnedRegistryKeys.Any(regKey => regKey.BaseKey == baseKeyEnum && regKey.Key == keyPath))
                {
                    _config.OwnedRegistryKeys.Add(new InstallRegKey() {BaseKey = baseKeyEnum, Key = keyPath});
                }

                _session.ChangeLog.Add(new ChangeLogEntry() {
                    Type = ChangeLogEntryType.CreateRegKey,
                    SubKey = keyPath,
                    BaseKey = baseKey
                });
            }

            if (retKey == null)
            {
                throw new Exception("CreateRegSubKey returned null key");
            }
            return retKey;
        }

        /// <summary>
        /// Creates each missing directory from the drive root down. For example, "C:\Program
        /// Files\App\bin" with only "C:\Program Files" present creates App and then bin. Each new
        /// level is logged, owned in upper case and recorded as a CreateDirectory change log entry.
        /// Only backslash-separated paths beginning with a drive such as "C:" are accepted;
        /// anything else throws.
        /// </summary>
        private void CreateDirectory(string targetDir, bool writeToLog)
        {
            if (string.IsNullOrEmpty(targetDir))
            {
                throw new Exception("Attempted to create directory with empty path");
            }

            //  starting at the root folder, check whether each directory exists, and create it if it doesn't
            string[] parts = targetDir.Split(new char[] {'\\'}, StringSplitOptions.RemoveEmptyEntries);
            string driveLetter = parts[0];
            if (!driveLetter.EndsWith(":"))
            {
                throw new Exception($"File path does not start with drive letter: {driveLetter}");
            }

            // Skips the drive part, which has already been taken as the root for building the
            // path.
            List<string> dirNames = parts.Where((val, idx) => idx != 0).ToList();
            string buildPath = driveLetter + "\\";
            foreach (string part in dirNames)
            {
                buildPath = Path.Combine(buildPath, part);
                if (Directory.Exists(buildPath))
                {
                    continue;
                }

                if (writeToLog)
                {
                    _session.Log($"Creating directory {buildPath}");
                }
                Directory.CreateDirectory(buildPath);
                //  the directory might already be owned, so only add it if it isn't
                if (!_config.OwnedDirectories.Contains(buildPath.ToUpperInvariant()))
                {
                    _config.OwnedDirectories.Add(buildPath.ToUpperInvariant());
                }

                _session.ChangeLog.Add(new ChangeLogEntry()
                {
                    Type = ChangeLogEntryType.CreateDirectory,
                    Path = buildPath
                });
            }
        }

        /// <summary>
        /// Returns the first configured root path marked as the key root, or null when none is
        /// marked.
        /// </summary>
        private RootPath GetKeyRootPath()
        {
            RootPath keyRootPath = _config.RootPaths.Where(rootPath => rootPath.IsKeyRoot).FirstOrDefault();
            return keyRootPath;
        }

        /// <summary>
        /// Passes the progress data unchanged to the engine's progress reporter.
        /// </summary>
        private void ReportProgress(ProgressData progress)
        {
            _progress.Report(progress);
        }
    }
}
