/*
 * Turns one or two install configurations into a flat list of file, shortcut and registry changes
 * for an install, an update or an uninstall. Each public Build method calls Init to start a fresh
 * change list and record the old and new configurations. It then walks every root's directory tree
 * through the recursive BuildFileChanges, which pairs files and subdirectories across the two
 * sides, and finally appends the registry changes. The Add helpers turn each directory into an
 * absolute path using the user's chosen root paths and the temp folder. The build state lives in
 * instance fields, so builds on one instance must not overlap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZALNOLIX.Installers.Engine.Models;

namespace ZALNOLIX.Installers.Engine {

    /// <summary>
    /// Builds lists of file/shortcut/registry changes to install/update/uninstall
    /// based on install configsuration(s).
    /// </summary>
    public class InstallChangeListBuilder {

        /// <summary>
        /// Initializes a new instance of the <see cref="InstallChangeListBuilder"/> class.
        /// </summary>
        /// <param name="tempPath">path to temp location where user file sources are unzipped.</param>
        /// <param name="rootPaths">paths that user selected for each file source(s).</param>
        public InstallChangeListBuilder(string tempPath, List<RootPath> rootPaths) {
            // Base folder for sources; file source paths are built as this path, then the source's
            // relative path, then the file name.
            _tempPath = tempPath;
            // Maps root names to the absolute folders the user chose. GetRootPath looks names up
            // here by exact match.
            _rootPaths = rootPaths;
        }

        /// <summary>
        /// Filled by the helpers during one build. Init replaces it with a new list, so a list
        /// returned by an earlier build is left as it was.
        /// </summary>
        List<InstallChange> _changes;
        /// <summary>
        /// Set by Init. Remove helpers use it to locate directories in the old tree; it is null
        /// during an install.
        /// </summary>
        InstallConfiguration _oldConfig;
        /// <summary>
        /// Set by Init. Add and update helpers, and source lookup, use it; it is null during an
        /// uninstall.
        /// </summary>
        InstallConfiguration _newConfig;
        List<RootPath> _rootPaths;
        string _tempPath;

        /// <summary>
        /// Builds a list of changes required to install the given configuration
        /// </summary>
        /// <param name="config">configuration.</param>
        /// <returns>enumerable of changes to the install's file system and registry.</returns>
        public List<InstallChange> BuildInstall(InstallConfiguration config) {
            // A null old side makes every file, shortcut and registry entry come out as an Add.
            Init(null, config);
            foreach (var root in config.Roots) {
                BuildFileChanges(root.Name, null, root.Directory);
            }
            BuildRegistryChanges(null, config);
            return _changes;
        }

        /// <summary>
        /// Builds a list of changes required to update one configuration to another.
        /// </summary>
        /// <param name="oldConfig">existing configuration.</param>
        /// <param name="newConfig">new configuration.</param>
        /// <returns>enumerable of changes to the install's file system and registry.</returns>
        public List<InstallChange> BuildUpdate(InstallConfiguration oldConfig, InstallConfiguration newConfig) {
            Init(oldConfig, newConfig);
            // Covers roots present in either configuration, with old roots first and then roots
            // that only the new one has.
            foreach (var rootName in GetMergedRootList(oldConfig, newConfig)) {
                var oldRoot = oldConfig.Roots.FirstOrDefault(r => r.Name == rootName);
                var newRoot = newConfig.Roots.FirstOrDefault(r => r.Name == rootName);
                // A root that exists on only one side gives a null directory here.
                // BuildFileChanges then treats that whole tree as added or removed.
                var oldDir = oldRoot == null ? null : oldRoot.Directory;
                var newDir = newRoot == null ? null : newRoot.Directory;
                BuildFileChanges(rootName, oldDir, newDir);
            }
            // Registry changes are appended after all file changes, so they always come last in
            // the returned list.
            BuildRegistryChanges(oldConfig, newConfig);
            return _changes;
        }

        /// <summary>
        /// Builds a list of changes required to uninstall the given configuration
        /// </summary>
        /// <param name="config">configuration.</param>
        /// <returns>enumerable of changes to the install's file system and registry.</returns>
        public List<InstallChange> BuildUninstall(InstallConfiguration config) {
            // A null new side makes every entry come out as a Remove. The remove helpers only need
            // the old tree.
            Init(config, null);
            foreach (var root in config.Roots) {
                BuildFileChanges(root.Name, root.Directory, null);
            }
            BuildRegistryChanges(config, null);
            return _changes;
        }

        #region Helper methods

        void Init(InstallConfiguration oldConfig, InstallConfiguration newConfig) {
            _changes = new List<InstallChange>();
            _oldConfig = oldConfig;
            _newConfig = newConfig;
        }

        /// <summary>
        /// Pairs registry entries by the BaseKey, Key and Name of their RegPath. Each pair becomes
        /// Add, Remove or Modify.
        /// </summary>
        void BuildRegistryChanges(InstallConfiguration oldConfig, InstallConfiguration newConfig) {
            // The public methods always pass at least one configuration, so this only guards
            // direct misuse.
            if (oldConfig == null && newConfig == null) {
                throw new Exception("BuildRegistryChanges given null configs");
            }

            if (oldConfig == null) {
                var changes = newConfig.RegistryEntries.Select(regEntry => new RegistryChange {ChangeType = InstallChangeType.Add, RegistryEntry = regEntry});
                foreach (var change in changes) {
                    _changes.Add(change);
                }
            } else if (newConfig == null) {
                var changes = oldConfig.RegistryEntries.Select(regEntry => new RegistryChange {ChangeType = InstallChangeType.Remove, RegistryEntry = regEntry});
                foreach (var change in changes) {
                    _changes.Add(change);
                }
            } else {
                // Builds a merged key list: all old paths, then any new path whose BaseKey, Key
                // and Name triple is not already present. For example, if old has A and B and new
                // has B and C, the merged list is A, B, C. That yields Remove for A, Modify for B
                // and Add for C.
                var mergedRegPaths = oldConfig.RegistryEntries.Select(registryEntry => registryEntry.RegPath).ToList();
                foreach (var newRegPath in newConfig.RegistryEntries.Select(registryEntry => registryEntry.RegPath)) {
                    var exists = mergedRegPaths.Any(regPath => regPath.BaseKey == newRegPath.BaseKey && regPath.Key == newRegPath.Key && regPath.Name == newRegPath.Name);
                    if (!exists) {
                        mergedRegPaths.Add(newRegPath);
                    }
                }
                foreach (var path in mergedRegPaths) {
                    var oldReg = oldConfig.RegistryEntries.FirstOrDefault(regEntry => regEntry.RegPath.BaseKey == path.BaseKey && regEntry.RegPath.Key == path.Key && regEntry.RegPath.Name == path.Name);
                    var newReg = newConfig.RegistryEntries.FirstOrDefault(regEntry => regEntry.RegPath.BaseKey == path.BaseKey && regEntry.RegPath.Key == path.Key && regEntry.RegPath.Name == path.Name);
                    if (oldReg == null) {
                        var change = new RegistryChange {ChangeType = InstallChangeType.Add, RegistryEntry = newReg};
                        _changes.Add(change);
                    } else if (newReg == null) {
                        var change = new RegistryChange {ChangeType = InstallChangeType.Remove, RegistryEntry = oldReg};
                        _changes.Add(change);
                    } else {
                        // An entry on both sides is always emitted as Modify with the new entry,
                        // even when nothing in it differs.
                        var change = new RegistryChange {ChangeType = InstallChangeType.Modify, RegistryEntry = newReg};
                        _changes.Add(change);
                    }
                }
            }
        }

        /// <summary>
        /// Root names are compared exactly, and old names keep their order. A new-only name is
        /// added once, because the filter checks the list as it grows.
        /// </summary>
        static IEnumerable<string> GetMergedRootList(InstallConfiguration oldConfig, InstallConfiguration newConfig) {
            var rootList = oldConfig.Roots.Select(oldRoot => oldRoot.Name).ToList();
            foreach (var newRoot in newConfig.Roots.Where(newRoot => !rootList.Contains(newRoot.Name))) {
                rootList.Add(newRoot.Name);
            }
            return rootList;
        }

        /// <summary>
        /// Handles the files at this level first, then recurses into subdirectories. A null side
        /// means that whole subtree exists only on the other side.
        /// </summary>
        void BuildFileChanges(string rootName, InstallDirectory oldDir, InstallDirectory newDir) {
            if (oldDir == null && newDir == null) {
                throw new Exception("BuildFileChanges given null directories");
            }

            foreach (var fileName in GetMergedFileList(oldDir, newDir)) {
                // The merged names are already upper-cased, so "Readme.TXT" in old pairs with
                // "README.txt" in new.
                var oldFile = oldDir == null ? null : oldDir.Files.FirstOrDefault(file => file.Name.ToUpperInvariant() == fileName);
                var newFile = newDir == null ? null : newDir.Files.FirstOrDefault(file => file.Name.ToUpperInvariant() == fileName);
                // Every merged name came from one of the two directories, so reaching this throw
                // means the lists disagree with the directories.
                if (oldFile == null && newFile == null) {
                    throw new Exception("BuildFileChanges given two null files");
                }

                // A file found only in the new tree is inserted. Its FileType picks a plain file
                // copy or a shortcut creation.
                if (oldFile == null) {
                    switch (newFile.FileType) {
                        case InstallFileType.Standard:
                            AddFileInsert(rootName, newDir, newFile);
                            break;

                        case InstallFileType.Shortcut:
                            AddShortcutInsert(rootName, newDir, newFile);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                } else if (newFile == null) {
                    switch (oldFile.FileType) {
                        case InstallFileType.Standard:
                            AddFileRemove(rootName, oldDir, oldFile);
                            break;

                        case InstallFileType.Shortcut:
                            AddShortcutRemove(rootName, oldDir, oldFile);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                } else {
                    // For a file on both sides, only the new file's type matters. A standard file
                    // is re-copied only when its Overwrite flag is set, otherwise it gets no
                    // change. A shortcut is always emitted as Modify.
                    switch (newFile.FileType) {
                        case InstallFileType.Standard:
                            if (newFile.Overwrite) {
                                AddFileUpdate(rootName, newDir, newFile);
                            }
                            break;

                        case InstallFileType.Shortcut:
                            AddShortcutUpdate(rootName, newDir, newFile);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }
            }

            // Subdirectories are paired by upper-cased name, like files. One missing on a side
            // recurses with null, so all of its contents become inserts or removes.
            foreach (var dirName in GetMergedDirList(oldDir, newDir)) {
                var oldSubDir = oldDir == null ? null : oldDir.Directories.FirstOrDefault(dir => dir.Name.ToUpperInvariant() == dirName);
                var newSubDir = newDir == null ? null : newDir.Directories.FirstOrDefault(dir => dir.Name.ToUpperInvariant() == dirName);
                // Names come from one of the two directories, so this throw is only reached if the
                // lists and directories disagree.
                if (oldSubDir == null && newSubDir == null) {
                    throw new Exception("BuildFileChanges given two null files");
                }
                BuildFileChanges(rootName, oldSubDir, newSubDir);
            }
        }

        /// <summary>
        /// The shortcut's own location comes from the new tree. Target, working folder and icon are
        /// each resolved against their own root name, so they may point into a different root than
        /// the shortcut.
        /// </summary>
        void AddShortcutUpdate(string rootName, InstallDirectory newDir, InstallFile newFile) {
            var shortcutRelativePath = GetTargetRelativePath(_newConfig, rootName, newDir);
            //Create shortcut path by joining root path and target relative path
            var shortcutPath = Path.Combine(GetRootPath(rootName), shortcutRelativePath, newFile.Name);
            // If a root name is not in the user's root paths, GetRootPath returns null, and
            // Path.Combine throws ArgumentNullException.
            var targetPath = Path.Combine(GetRootPath(newFile.ShortcutTargetRootName), newFile.ShortcutTargetRelativePath, newFile.ShortcutTargetFileName);
            var targetWorkingPath = Path.Combine(GetRootPath(newFile.ShortcutWorkingRootName), newFile.ShortcutWorkingRelativePath);
            var targetIconPath = Path.Combine(GetRootPath(newFile.ShortcutIconRootName), newFile.ShortcutIconRelativePath, newFile.ShortcutIconFileName);

            var change = new ShortcutChange {
                                                ChangeType = InstallChangeType.Modify,
                                                Description = newFile.ShortcutDescription,
                                                ShortcutPath = shortcutPath,
                                                ShortcutRelativePath = shortcutRelativePath,
                                                TargetPath = targetPath,
                                                Arguments = newFile.ShortcutArguments,
                                                WorkingDirectory = targetWorkingPath,
                                                IconLocation = targetIconPath,
                                                RootName = rootName
                                            };
            _changes.Add(change);
        }

        /// <summary>
        /// SourcePath points into the unpacked temp folder. For example, temp "C:\T", source path
        /// "src1" and file "a.dll" give "C:\T\src1\a.dll".
        /// </summary>
        void AddFileUpdate(string rootName, InstallDirectory newDir, InstallFile newFile) {
            // The directory belongs to the new tree, so it must be located in the new
            // configuration.
            var targetrelativePath = GetTargetRelativePath(_newConfig, rootName, newDir);
            var change = new FileChange {
                                            ChangeType = InstallChangeType.Modify,
                                            SourcePath = Path.Combine(_tempPath, GetSourceRelativePath(newFile.SourceId), newFile.Name),
                                            TargetPath = Path.Combine(GetRootPath(rootName), targetrelativePath, newFile.Name),
                                            TargetRelativePath = targetrelativePath,
                                            RootName = rootName
                                        };
            _changes.Add(change);
        }

        /// <summary>
        /// Only the location is needed to delete a shortcut, so target, icon and working folder
        /// stay unset. The directory belongs to the old tree, so the old configuration is searched.
        /// </summary>
        void AddShortcutRemove(string rootName, InstallDirectory oldDir, InstallFile oldFile) {
            var shortcutRelativePath = GetTargetRelativePath(_oldConfig, rootName, oldDir);
            //Create shortcut path by joining root path and target relative path
            var shortcutPath = Path.Combine(GetRootPath(rootName), shortcutRelativePath, oldFile.Name);

            var change = new ShortcutChange {ChangeType = InstallChangeType.Remove, ShortcutPath = shortcutPath, ShortcutRelativePath = shortcutRelativePath, RootName = rootName};
            _changes.Add(change);
        }

        /// <summary>
        /// A removal has no source, so SourcePath is left unset.
        /// </summary>
        void AddFileRemove(string rootName, InstallDirectory oldDir, InstallFile oldFile) {
            var targetrelativePath = GetTargetRelativePath(_oldConfig, rootName, oldDir);
            var change = new FileChange {ChangeType = InstallChangeType.Remove, TargetPath = Path.Combine(GetRootPath(rootName), targetrelativePath, oldFile.Name), TargetRelativePath = targetrelativePath, RootName = rootName};
            _changes.Add(change);
        }

        /// <summary>
        /// Same path building as AddShortcutUpdate, but the change is recorded as Add.
        /// </summary>
        void AddShortcutInsert(string rootName, InstallDirectory newDir, InstallFile newFile) {
            var shortcutRelativePath = GetTargetRelativePath(_newConfig, rootName, newDir);
            //Create shortcut path by joining root path and target relative path
            var shortcutPath = Path.Combine(GetRootPath(rootName), shortcutRelativePath, newFile.Name);
            //Create other paths using same method
            var targetPath = Path.Combine(GetRootPath(newFile.ShortcutTargetRootName), newFile.ShortcutTargetRelativePath, newFile.ShortcutTargetFileName);
            var targetWorkingPath = Path.Combine(GetRootPath(newFile.ShortcutWorkingRootName), newFile.ShortcutWorkingRelativePath);
            var targetIconPath = Path.Combine(GetRootPath(newFile.ShortcutIconRootName), newFile.ShortcutIconRelativePath, newFile.ShortcutIconFileName);

            //Now create new change record and populate with relative and absolute paths.
            var change = new ShortcutChange {
                                                ChangeType = InstallChangeType.Add,
                                                Description = newFile.ShortcutDescription,
                                                ShortcutPath = shortcutPath,
                                                ShortcutRelativePath = shortcutRelativePath,
                                                TargetPath = targetPath,
                                                Arguments = newFile.ShortcutArguments,
                                                WorkingDirectory = targetWorkingPath,
                                                IconLocation = targetIconPath,
                                                RootName = rootName
                                            };
            _changes.Add(change);
        }

        /// <summary>
        /// The target is the root folder, then the directory path within the root, then the file
        /// name.
        /// </summary>
        void AddFileInsert(string rootName, InstallDirectory newDir, InstallFile newFile) {
            var targetRelativePath = GetTargetRelativePath(_newConfig, rootName, newDir);
            //Create target absolute path by joining root path and target relative path
            var targetPath = Path.Combine(GetRootPath(rootName), targetRelativePath, newFile.Name);
            var change = new FileChange {
                                            ChangeType = InstallChangeType.Add,
                                            SourcePath = Path.Combine(_tempPath, GetSourceRelativePath(newFile.SourceId), newFile.Name),
                                            TargetPath = targetPath,
                                            TargetRelativePath = targetRelativePath,
                                            RootName = rootName
                                        };
            _changes.Add(change);
        }

        /// <summary>
        /// The configuration passed must be the one whose tree contains the directory. The search
        /// matches directory objects, not names, so a directory from the other tree is never found.
        /// </summary>
        string GetTargetRelativePath(InstallConfiguration config, string rootName, InstallDirectory directory) {
            var rootDir = GetRootByName(config, rootName);
            var relativePath = FindTargetRelativePath(rootDir.Directory, directory);
            return relativePath;
        }

        //Given a start directory (probably the root directory), searches its sub directories
        //to see if they equal the search directory.  If so, returns a path of directories to get to that directory.
        string FindTargetRelativePath(InstallDirectory currDir, InstallDirectory searchDir) {
            // Matching uses == on the directory objects rather than names. This keeps same-named
            // directories in different places apart.
            if (currDir == searchDir) {
                // A match returns its own name. Each level on the way back prefixes its name, so a
                // search for "x86" under root "" then "bin" ends as "bin\x86".
                return searchDir.Name;
            }
            foreach (var subDir in currDir.Directories) {
                var result = FindTargetRelativePath(subDir, searchDir);
                if (result != null) {
                    // A level with an empty name, such as a nameless root, adds no separator, so
                    // the path does not start with a backslash.
                    if (currDir.Name == "") {
                        return result;
                    } else {
                        return currDir.Name + "\\" + result;
                    }
                }
            }
            // Null tells the caller's loop to try the next sibling. At the top level it means the
            // directory is not in this tree.
            return null;
        }

        InstallRoot GetRootByName(InstallConfiguration config, string rootName) {
            return config.Roots.FirstOrDefault(root => root.Name == rootName);
        }

        /// <summary>
        /// Sources are looked up only in the new configuration. Callers are the insert and update
        /// helpers, which run only when one exists.
        /// </summary>
        string GetSourceRelativePath(int sourceId) {
            if (_newConfig == null) {
                return null;
            }
            var source = _newConfig.Sources.FirstOrDefault(s => s.Id == sourceId);
            // An unknown source id gives null. Path.Combine in the callers then throws
            // ArgumentNullException.
            return source == null ? null : source.RelativePath;
        }

        /// <summary>
        /// Names are upper-cased so pairing is case-insensitive. Old names come first, and a name
        /// repeated within or across the two sides appears once.
        /// </summary>
        IEnumerable<string> GetMergedDirList(InstallDirectory oldDir, InstallDirectory newDir) {
            var dirList = new List<string>();
            if (oldDir != null) {
                foreach (var dir in oldDir.Directories.Where(dir => !dirList.Contains(dir.Name.ToUpperInvariant()))) {
                    dirList.Add(dir.Name.ToUpperInvariant());
                }
            }
            if (newDir != null) {
                foreach (var dir in newDir.Directories.Where(dir => !dirList.Contains(dir.Name.ToUpperInvariant()))) {
                    dirList.Add(dir.Name.ToUpperInvariant());
                }
            }
            return dirList;
        }

        /// <summary>
        /// Same merge as GetMergedDirList, applied to file names.
        /// </summary>
        IEnumerable<string> GetMergedFileList(InstallDirectory oldDir, InstallDirectory newDir) {
            var fileList = new List<string>();
            if (oldDir != null) {
                foreach (var file in oldDir.Files.Where(file => !fileList.Contains(file.Name.ToUpperInvariant()))) {
                    fileList.Add(file.Name.ToUpperInvariant());
                }
            }
            if (newDir != null) {
                foreach (var file in newDir.Files.Where(file => !fileList.Contains(file.Name.ToUpperInvariant()))) {
                    fileList.Add(file.Name.ToUpperInvariant());
                }
            }
            return fileList;
        }

        /// <summary>
        /// An exact name match against the user's root paths. A root with no chosen path gives
        /// null.
        /// </summary>
        string GetRootPath(string rootName) {
            var rootPath = _rootPaths.FirstOrDefault(rp => rp.Name == rootName);
            return rootPath == null ? null : rootPath.Path;
        }

        #endregion //Helper methods
    }
}
