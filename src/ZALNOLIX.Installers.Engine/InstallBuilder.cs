using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace ZALNOLIX.Installers.Engine
{
    /// <summary>
    /// Builds an InstallConfiguration in memory. Roots hold directory trees, each file points to a
    /// source folder id, and staged files are expected to lie below the temp path.
    /// </summary>
    public class InstallBuilder
    {
        public InstallBuilder(string tempPath)
        {
            // Source ids are numbered from 0.
            _nextSourceId = 0;
            _config = new Models.InstallConfiguration();
            _tempPath = tempPath;
        }

        public Models.InstallConfiguration Configuration { get { return _config; } }

        /// <summary>
        /// Adds a file to a root directory (which is where the application will manage it after we install).
        /// </summary>
        /// <param name="rootName">The root that will be the parent of the file.</param>
        /// <param name="sourcePath">The source path of the file to add.</param>
        /// <param name="relativeDestPath">The directory path held by the given root to add the source to.</param>
        /// <param name="overwriteOnUpdate">Whether the file is overwritten when updating.</param>
        /// <remarks>This MUST be called before WriteInstaller/WriteExe</remarks>
        public void AddFileToRoot(string rootName, string sourcePath, string relativeDestPath = "", bool overwriteOnUpdate = true)
        {
            // Finds the root by its upper-cased name, or creates it on first use.
            Models.InstallRoot root = _config.Roots.FirstOrDefault(r => r.Name == rootName.ToUpperInvariant()) ??
                                         AddRoot(rootName);
            Models.InstallDirectory rootDir = root.Directory;

            // Subdirectories
            Models.InstallDirectory relativeDir;
            // An empty path means the root directory itself.
            if (relativeDestPath == "")
                relativeDir = rootDir;
            else
                relativeDir = FindSubDir(root, relativeDestPath) ?? CreateSubDir(root, relativeDestPath);

            // FileInfo is used only for the file name.
            var file = new FileInfo(sourcePath);
            string relativePath = GetRelativeSourcePath(sourcePath);
            var installFile = new Models.InstallFile
            {
                FileType = Models.InstallFileType.Standard,
                Name = file.Name,
                Overwrite = overwriteOnUpdate,
                SourceId =
                    FindOrCreateSourceId(relativePath)
            };
            // Nothing checks for duplicates. Adding the same file twice lists it twice.
            relativeDir.Files.Add(installFile);
        }

        /// <summary>
        /// Adds a registry entry
        /// </summary>
        /// <param name="baseKey">The base for the registry path.</param>
        /// <param name="key">The registry path.</param>
        /// <param name="name">The registry variable name.</param>
        /// <param name="data">The data to save in that registry variable.</param>
        /// <remarks>This MUST be called before WriteInstaller/WriteExe</remarks>
        public void AddRegEntry(RegistryKey baseKey, string key, string name, string data)
        {
            // Entries are appended without a duplicate check. A repeated key and name gives two
            // entries.
            _config.RegistryEntries.Add(
                new Models.InstallReg
                {
                    RegPath = new Models.InstallRegPath
                    {
                        BaseKey = EngineUtil.RegKeyToRegBaseKey(baseKey),
                        Key = key,
                        Name = name
                    },
                    Data = data
                }
                );
        }

        /// <summary>
        /// Adds a directory and all its files (and all subdirectories) to a root directory (which is where the application will manage it after we install).
        /// </summary>
        /// <param name="rootName">The name of the root directory.</param>
        /// <param name="sourcePath">The source path of the directory to add.</param>
        /// <param name="relativePath">The directory path held by the given root to add the source to.</param>
        /// <param name="overwriteOnUpdate">Whether the files are overwritten when updating.</param>
        /// <remarks>This MUST be called before the WriteInstaller/WriteExe</remarks>
        public void AddDirectoryToRoot(string rootName, string sourcePath, string relativePath = "", bool overwriteOnUpdate = true)
        {
            Models.InstallRoot root = _config.Roots.FirstOrDefault(r => r.Name == rootName.ToUpperInvariant()) ??
                                         AddRoot(rootName);
            Models.InstallDirectory rootDir = root.Directory;

            var addDir = new DirectoryInfo(sourcePath);

            // Subdirectories
            Models.InstallDirectory relativeDir;
            if (relativePath == "")
                relativeDir = rootDir;
            else
                relativeDir = FindSubDir(root, relativePath) ?? CreateSubDir(root, relativePath);

            AddFilesRecursively(addDir, relativeDir, overwriteOnUpdate);
        }

        /// <summary>
        /// Sets the installation info for the application.
        /// </summary>
        /// <param name="installationInfo">The installation info for the application.</param>
        /// <remarks>This MUST be called before WriteInstaller/WriteExe</remarks>
        public void SetInstallationInfo(Models.InstallationInfo installationInfo)
        {
            // Replaces any info set earlier.
            _config.Info = installationInfo;
        }

        /// <summary>
        /// Adds a hardcoded OS path as a root (which allows you to create directories that exist in normal system folders)
        /// Example:
        ///     builder.AddRootPath("PERSONAL", @"$\My Documents");
        /// </summary>
        /// <param name="name">The name of the root to create. ALWAYS Uppercase</param>
        /// <param name="path">The system path that the root refers to.</param>
        /// <remarks>
        /// This MUST be called before WriteInstaller/WriteExe
        /// This path must exist before you try to run the installer.
        /// </remarks>
        public void AddRootPath(string name, string path)
        {
            AddRootPath(name, path, false);
        }

        /// <summary>
        /// Adds a hardcoded OS path as a root (which allows you to create directories that exist in normal system registry keys)
        /// Example:
        ///     builder.AddKeyRootPath("HKCU_SOFTWARE", @"HKEY_CURRENT_USER\SOFTWARE");
        /// </summary>
        /// <param name="name">The name of the root to create. ALWAYS Uppercase</param>
        /// <param name="path">The system path that the root refers to.</param>
        /// <remarks>
        /// This MUST be called before WriteInstaller/WriteExe
        /// This registry path must exist before you try to run the installer.
        /// </remarks>
        public void AddKeyRootPath(string name, string path)
        {
            AddRootPath(name, path, true);
        }

        /// <summary>
        /// Adds a shortcut to a root (which is where the application will manage it after we install).
        /// </summary>
        /// <param name="rootName">The name of the root that will own it.</param>
        /// <param name="shortcutInfo">The shortcut information to add.</param>
        /// <param name="overwriteOnUpdate">Whether the shortcut is overwritten when updating.</param>
        /// <remarks>This MUST be called before WriteInstaller/WriteExe</remarks>
        public void AddShortcutToRoot(string rootName, Models.ShortcutInfo shortcutInfo, bool overwriteOnUpdate = true)
        {
            Models.InstallRoot root = _config.Roots.FirstOrDefault(r => r.Name == rootName.ToUpperInvariant()) ??
                                         AddRoot(rootName);
            Models.InstallDirectory rootDir = root.Directory;

            // Subdirectories
            Models.InstallDirectory shortcutDir;
            // Null or empty both place the shortcut in the root directory.
            if (String.IsNullOrEmpty(shortcutInfo.RelativePath))
                shortcutDir = rootDir;
            else
                shortcutDir = FindSubDir(root, shortcutInfo.RelativePath) ?? CreateSubDir(root, shortcutInfo.RelativePath);

            var shortcutFile = new Models.InstallFile
            {
                FileType = Models.InstallFileType.Shortcut,
                Name = shortcutInfo.Name + ".lnk",
                ShortcutDescription = shortcutInfo.Description,
                ShortcutTargetRootName = shortcutInfo.TargetRootName,
                ShortcutTargetRelativePath = shortcutInfo.TargetRelativePath,
                ShortcutTargetFileName = shortcutInfo.TargetFileName,
                ShortcutArguments = shortcutInfo.Arguments,
                ShortcutWorkingRootName = shortcutInfo.WorkingRootName,
                ShortcutWorkingRelativePath = shortcutInfo.WorkingRelativePath,
                ShortcutRelativePath = shortcutInfo.RelativePath,
                ShortcutIconRootName = shortcutInfo.IconRootName,
                ShortcutIconRelativePath = shortcutInfo.IconRelativePath,
                ShortcutIconFileName = shortcutInfo.IconFileName,
                Overwrite = overwriteOnUpdate,
                SourceId = -1
            };
            shortcutDir.Files.Add(shortcutFile);
        }
            
        #region Private Fields

        #region Data Builders
        private readonly Models.InstallConfiguration _config;
        #endregion

        #region Sources
        private readonly string _tempPath;
        private int _nextSourceId;
        #endregion
        #endregion

        #region Private Methods

        /// <summary>
        /// Adds a hardcoded OS path as a root (which allows you to create directories that exist in normal system folders or registry keys)
        /// Example:
        ///     AddRootPath("PERSONAL", @"$\My Documents", false);
        /// or
        ///     AddRootPath("HKCU_SOFTWARE", @"HKEY_CURRENT_USER\SOFTWARE", true);
        /// </summary>
        /// <param name="name">The name of the root to create. ALWAYS Uppercase</param>
        /// <param name="path">The system path that the root refers to.</param>
        /// <param name="isKeyRoot">Is this a registry key path?</param>
        /// <remarks>
        /// This MUST be called before WriteInstaller/WriteExe
        /// This path must exist before you try to run the installer.
        /// </remarks>
        private void AddRootPath(string name, string path, bool isKeyRoot)
        {
            // The name is stored exactly as given, with no upper-casing and no uniqueness check.
            // These paths go to RootPaths, separate from the roots built by AddRoot.
            var rootPath = new Models.RootPath
            {
                Name = name,
                Path = path,
                IsKeyRoot = isKeyRoot
            };
            _config.RootPaths.Add(rootPath);
        }

        /// <summary>
        /// Tries to add an InstallRoot by this root name.
        /// </summary>
        /// <param name="rootName">The root name to add.</param>
        /// <returns>The created InstallRoot.</returns>
        /// <exception cref="System.Exception">Throws an exception if the rootName is null or if the rootName already exists.</exception>
        private Models.InstallRoot AddRoot(String rootName)
        {
            if (rootName == null)
            {
                throw new Exception("Root name is null");
            }
            // Root names are stored upper-case. Lookups compare against ToUpperInvariant, so "bin"
            // and "BIN" name the same root.
            string upperRootName = rootName.ToUpperInvariant();
            // Callers look up the root before calling here, so this only throws if a root is added
            // directly twice.
            if (_config.Roots.Exists(r => r.Name == upperRootName))
            {
                throw new Exception("Root name already exists");
            }
            var root = new Models.InstallRoot
            {
                Name = upperRootName,
                Directory = { Name = "" }
            };
            _config.Roots.Add(root);
            return root;
        }


        /// <summary>
        /// Gets the source id from the relative source path given.
        /// </summary>
        /// <param name="relativePath">The relative source path to check.</param>
        /// <param name="sourceId">The sourceId that was found.</param>
        /// <returns>True if a source with that relative path exists.</returns>
        private bool GetSourceId(string relativePath, out int sourceId)
        {
            var sources = _config.Sources;
            // Ordinal, case-sensitive match. "Bin" and "bin" get separate sources.
            var src = sources.FirstOrDefault(s => s.RelativePath == relativePath);
            if (src == null)
            {
                sourceId = 0;
                return false;
            }
            sourceId = src.Id;
            return true;
        }

        /// <summary>
        /// Finds the source id with the relative source path given, or creates a new one if it isn't found.
        /// </summary>
        /// <param name="relativePath">The relative source path to check.</param>
        /// <returns>The source id for that source.</returns>
        private int FindOrCreateSourceId(string relativePath)
        {
            int sourceId;
            bool found = GetSourceId(relativePath, out sourceId);
            if (found) return sourceId;
            // Ids start at 0 and rise by one for each distinct relative folder. A folder seen
            // again reuses its first id, so many files share one source id.
            sourceId = _nextSourceId++;
            _config.Sources.Add(new Models.InstallSource {Id = sourceId, RelativePath = relativePath});
            return sourceId;
        }

        /// <summary>
        /// Converts a full source path of a file to (or directory) into its relative path to the source path.
        /// </summary>
        /// <param name="sourceFilePath">The full source path of a file to be processed.</param>
        /// <returns>The relative path to the source path.</returns>
        private string GetRelativeSourcePath(string sourceFilePath)
        {
            string sourceDir = Path.GetDirectoryName(sourceFilePath);
            // A path at a drive root has no parent folder, so the relative path is null.
            if (sourceDir == null) return null;
            // Skips _tempPath plus one separator; a file lying directly in _tempPath gives "".
            // Example: _tempPath "C:\stage" and file "C:\stage\bin\x\a.dll" give "bin\x".
            string relativePath = sourceDir.Length > _tempPath.Length ? sourceDir.Substring(_tempPath.Length + 1) : "";
            return relativePath;
        }

        /// <summary>
        /// Creates a subdirectory beneath the given root.
        /// </summary>
        /// <param name="root">The root to create a subdirectory under.</param>
        /// <param name="relativePath">The relative path of the subdirectory to create.</param>
        /// <returns>The subdirectory that was created.</returns>
        private static Models.InstallDirectory CreateSubDir(Models.InstallRoot root, string relativePath)
        {
            // Splits on backslash only; a forward slash stays part of a folder name. Each existing
            // segment is reused and each missing one is created. Example: with "a" present,
            // "a\b\c" creates b under a and c under b, and returns c.
            string[] dirNames = relativePath.Split('\\');
            Models.InstallDirectory dir = root.Directory;
            Models.InstallDirectory addDir = dir;

            foreach (string dirName in dirNames)
            {
                // Keep the parent, because the lookup below overwrites addDir with null when the
                // segment is missing.
                Models.InstallDirectory existingDir = addDir;
                addDir = addDir.Directories.FirstOrDefault(d => d.Name == dirName);
                if (addDir != null)
                {
                    continue;
                }
                addDir = new Models.InstallDirectory {Name = dirName};
                existingDir.Directories.Add(addDir);
            }
            return addDir;
        }

        /// <summary>
        /// Trys to find the subdirectory under the given root.
        /// </summary>
        /// <param name="root">The root to search.</param>
        /// <param name="relativePath">The relative path to the subdirectory to search for.</param>
        /// <returns>The subdirectory object (or null if none found).</returns>
        private static Models.InstallDirectory FindSubDir(Models.InstallRoot root, string relativePath)
        {
            string[] dirNames = relativePath.Split('\\');
            Models.InstallDirectory dir = root.Directory;
            Models.InstallDirectory testDir = dir;
            foreach (string dirName in dirNames)
            {
                // Returns null at the first missing segment. Names compare case-sensitively.
                testDir = testDir.Directories.FirstOrDefault(d => d.Name == dirName);
                if (testDir == null)
                    return null;
            }
            return testDir;
        }

        /// <summary>
        /// Recursively adds all the files and subdirectories into the given array.
        /// </summary>
        /// <param name="dir">The DirectoryInfo to use as source.</param>
        /// <param name="dirObj">The InstallDirectory object to modify with all the info we receive.</param>
        /// <param name="overwriteOnUpdate">Whether the files are overwritten when updating.</param>
        private void AddFilesRecursively(DirectoryInfo dir, Models.InstallDirectory dirObj, bool overwriteOnUpdate)
        {
            FileInfo[] files = null;
            try
            {
                files = dir.GetFiles("*.*");
            }
            catch (UnauthorizedAccessException e)
            {
                Debug.WriteLine(e.Message);
            }
            catch (DirectoryNotFoundException e)
            {
                Debug.WriteLine(e.Message);
            }

            // A folder that can't be read or is gone adds nothing, with only debug output. Its
            // subfolders are skipped too.
            if (files == null)
                return;

            // Easier to do it this way to avoid nested loops but also make sure the files are ordered correctly.
            // File order is important!
            var installFiles = files
                .Where(file => file.Name.ToUpperInvariant() != "THUMBS.DB")
                .Select(file => new Models.InstallFile
                {
                    FileType = Models.InstallFileType.Standard, Name = file.Name, Overwrite = overwriteOnUpdate,
                    SourceId = FindOrCreateSourceId(GetRelativeSourcePath(file.FullName))
                });

            foreach (Models.InstallFile installFile in installFiles)
            {
                dirObj.Files.Add(installFile);
            }

            // Do all the subdirectories while we're in the middle of the directory like VERY old filesystems (FAT32) used to
            // This is important as well! It has to be in this order.
            DirectoryInfo[] subDirs = dir.GetDirectories();
            foreach (DirectoryInfo subDir in subDirs)
            {
                var newDir = new Models.InstallDirectory {Name = subDir.Name};
                // The subfolder entry is added before recursing. An unreadable subfolder still
                // shows up as an empty directory.
                dirObj.Directories.Add(newDir);
                AddFilesRecursively(subDir, newDir, overwriteOnUpdate);
            }
        }

        #endregion
    }
}
