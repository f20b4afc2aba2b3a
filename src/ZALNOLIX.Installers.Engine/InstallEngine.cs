/*
 * Holds the setup and helper side of an install run: dependency installs, before-apply and
 * after-apply actions tied to install plans, and the flags for cancel, pause, revert and failure.
 * The constructor builds an InstallSession rooted in a per-product folder under
 * CommonApplicationData. The session's log and change log are shared by the registry, backup and
 * config helpers. Helpers that change the registry or create backup folders throw unless _started
 * is set, so they can only be called while a run is in progress. The uninstall registry values
 * come from _config, and GetCurrentInstallConfig reads the same configuration back from the
 * registry as JSON.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using ZALNOLIX.Installers.Engine.Models;
using Newtonsoft.Json;
using System.Windows;

namespace ZALNOLIX.Installers.Engine
{
    public partial class InstallEngine
    {
        /// <summary>
        /// Exposed read-only through State.
        /// </summary>
        private InstallState _state;
        private readonly InstallSession _session;
        /// <summary>
        /// Holds each dependency queued by AddEmbeddedExeInstall and AddCustomInstall, in the order
        /// it was added.
        /// </summary>
        private readonly List<IInstallEngineAction> _dependencies;
        private List<InstallChange> _changeList;
        /// <summary>
        /// Base folder used by GenerateUniqueBackupDir when the caller passes no base.
        /// </summary>
        private string _defaultBackupPath;
        private readonly string _productCode;
        private readonly IProgress<ProgressData> _progress;
        /// <summary>
        /// Each entry is stored with the plans it applies to and starts in the UnApplied state.
        /// </summary>
        private readonly List<ApplyAction> _afterApplyActions;
        private readonly List<ApplyAction> _beforeApplyActions;
        private readonly string _tempPath;
        /// <summary>
        /// Set by Cancel and returned by IsCanceled.
        /// </summary>
        private bool _canceled;
        private bool _started;
        private readonly string _productName;
        /// <summary>
        /// Toggled by Pause and UnPause. While it is true, IsCanceled keeps waiting.
        /// </summary>
        private bool _paused;
        /// <summary>
        /// Holds every folder made by GenerateUniqueBackupDir, including those under the default
        /// base.
        /// </summary>
        private readonly List<string> _nonDefaultBackupDirs;
        private readonly string _bootstrapperPath;
        private int _sectionCount;
        private int _sectionsComplete;
        /// <summary>
        /// GetRegChanges reads _config.Info and serializes the whole object, so it must be set
        /// before GetRegChanges runs.
        /// </summary>
        private InstallConfiguration _config;
        /// <summary>
        /// _reverted and _failed together pick the closing log line in DoFinalizingAsync.
        /// </summary>
        private bool _reverted;
        private bool _failed;
        /// <summary>
        /// This path is relative to HKLM, and the product code is appended to it. For product code
        /// X the key is SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\X.
        /// </summary>
        private const string UNINSTALL_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        private const string UNINSTALL_STRING_REGVALUENAME = "UninstallString";
        private const string DISPLAY_NAME_REGVALUENAME = "DisplayName";
        private const string PRODUCT_CODE_REGVALUENAME = "ProductCode";
        private const string INSTALL_LOCATION_REGVALUENAME = "InstallLocation";
        private const string DISPLAY_VERSION_REGVALUENAME = "DisplayVersion";
        private const string DISPLAY_ICON_REGVALUENAME = "DisplayIcon";
        private const string PUBLISHER_REGVALUENAME = "Publisher";
        private const string INSTALLCONFIG_REGVALUENAME = "InstallConfig";
        private const string BACKUP_SECTION = "Backing up";
        private const string UNINSTALL_DEPENDENCIES_SECTION = "Uninstalling dependencies";
        private const string INSTALL_DEPENDENCIES_SECTION = "Installing dependencies";
        private const string APPLY_SECTION = "Applying changes";
        private const string CUSTOM_ACTIONS_SECTION = "Performing custom actions";
        private const string REVERTING_SECTION = "Reverting changes";
        private const string REMOVE_BACKUPS_SECTION = "Removing backups";
        private const string UNINSTALL_KEY_SECTION = "Finalizing";

        private const string ZALNOLIX_INSTALL_ENGINE_DIR_NAME = "ZALNOLIXInstallEngine";
        private const string LOG_PATH_REGVALUENAME = "LogPath";
        /// <summary>
        /// Poll interval in milliseconds that IsCanceled uses while paused.
        /// </summary>
        private const int WAIT_DELAY = 100;
        #region Constructor

        public InstallEngine(string productCode, string productName, IProgress<ProgressData> progress, string tempPath, string bootstrapperPath)
        {
            _progress = progress;
            _tempPath = tempPath;
            _productCode = productCode;
            _canceled = false;
            _started = false;
            _reverted = false;
            _failed = false;
            _productName = productName;
            _bootstrapperPath = bootstrapperPath;

            // GetAppDataDir runs with its default argument here, so building an engine creates the
            // product's folder under CommonApplicationData.
            _session = new InstallSession(GetAppDataDir());
            _dependencies = new List<IInstallEngineAction>();
            _afterApplyActions = new List<ApplyAction>();
            _beforeApplyActions = new List<ApplyAction>();
            _nonDefaultBackupDirs = new List<string>();
        }
        #endregion
        #region Public members
        public InstallState State
        {
            get
            {
                return _state;
            }
        }

        public string BackupDrive
        {
            get
            {
                // Gives the root of the temp path, for example C:\ for C:\Temp\Setup.
                return Directory.GetDirectoryRoot(_tempPath);
            }
        }

        public string LogPath
        {
            get
            {
                return _session.LogPath;
            }
        }

        public InstallSession Session
        {
            get
            {
                return _session;
            }
        }

        public event EngineStateChangeEventHandler OnEngineStateChange;

        /// <summary>
        /// The dependency shares this engine's session and is only queued here; it runs when the
        /// run processes _dependencies.
        /// </summary>
        public void AddEmbeddedExeInstall(string name, string exeSourcePath, string installArgs, Func<InstallSession, Task<bool>> uninstallFunc, ExeInstallType exeinstallType, Func<Task<bool>> detectAction, Func<InstallSession, SystemSpaceReq, Task<bool>> spaceRequiredFunc)
        {
            var newInstall = new EmbeddedExeInstall(_session, name, exeSourcePath, installArgs, uninstallFunc, exeinstallType, detectAction, spaceRequiredFunc);
            _dependencies.Add(newInstall);
        }

        public void AddCustomInstall(string name, Func<InstallSession, Task<bool>> installFunc, Func<InstallSession, Task<bool>> uninstallFunc, Func<Task<bool>> detectAction, Func<InstallSession, SystemSpaceReq, Task<bool>> spaceRequiredFunc)
        {
            var newInstall = new CustomDependencyInstall(_session, name, installFunc, uninstallFunc, detectAction, spaceRequiredFunc);
            _dependencies.Add(newInstall);
        }

        public void AddAfterApplyAction(string name, Func<InstallSession, Task<bool>> action, Func<InstallSession, SystemSpaceReq, Task<bool>> spaceRequiredFunc, params InstallPlan[] installPlans)
        {
            // A call that passes no plans gets an empty params array, so it throws here at
            // registration.
            if (installPlans == null || installPlans.Count() == 0)
            {
                throw new Exception("AddAfterApplyAction not given plan");
            }
            _afterApplyActions.Add(new ApplyAction { Name = name, Action = action, Plans = installPlans, State= ApplyActionState.UnApplied, SpaceRequiredFunc = spaceRequiredFunc });
        }

        public void AddBeforeApplyAction(string name, Func<InstallSession, Task<bool>> action, Func<InstallSession, SystemSpaceReq, Task<bool>> spaceRequiredFunc, params InstallPlan[] installPlans)
        {
            if (installPlans == null || installPlans.Count() == 0)
            {
                throw new Exception("AddBeforeApplyAction not given plan");
            }

            _beforeApplyActions.Add(new ApplyAction { Name = name, Action = action, Plans = installPlans, State = ApplyActionState.UnApplied, SpaceRequiredFunc = spaceRequiredFunc });
        }

        /// <summary>
        /// Cancel only raises a flag. Running stages act on it at their next checkpoint and turn to
        /// reverting.
        /// </summary>
        public void Cancel()
        {
            _canceled = true;
            _session.Warning("Operation canceled by user");
        }

        public void Pause()
        {
            _paused = true;
        }
        public void UnPause()
        {
            _paused = false;
        }

        /// <summary>
        /// Walks the tree depth-first. Each value's name, data and kind is logged as
        /// RemoveRegValue, then each child key is handled, then the key itself is deleted and
        /// logged as RemoveRegKey. For key A with child B the change log gets A's values, B's
        /// values, B's key and then A's key, so children always come before their parents.
        /// </summary>
        public void DeleteRegSubKeyTree(RegistryKey baseKey, string key, bool writeToLog)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new Exception("DeleteRegSubKeyTree given blank key");
            }

            if (!_started)
            {
                throw new Exception("Call made to InstallEngine.DeleteRegSubKeyTree while the engine was not running");
            }

            var subKey = baseKey.OpenSubKey(key);
            // A key that does not exist is not an error: the method returns without logging or
            // deleting anything.
            if (subKey == null)
                return;
            var valueNames = subKey.GetValueNames();
            foreach (var valueName in valueNames)
            {
                _session.ChangeLog.Add(new ChangeLogEntry
                {
                    Type = ChangeLogEntryType.RemoveRegValue,
                    SubKey = key,
                    BaseKey = baseKey,
                    RegValueName = valueName,
                    RegValueData = subKey.GetValue(valueName),
                    RegValueKind = subKey.GetValueKind(valueName)
                });
            }
            var subKeys = subKey.GetSubKeyNames();
            // The handle is closed before the recursion, so this key is not held open while its
            // children are deleted.
            subKey.Close();
            foreach (var sKey in subKeys)
            {
                // Child paths stay relative to the same base key. For example, "Soft\App" with
                // child "Data" becomes "Soft\App\Data".
                DeleteRegSubKeyTree(baseKey, key + "\\" + sKey, writeToLog);
            }
            if (writeToLog)
            {
                _session.Log($"Deleting Registry Key {baseKey.Name}\\{key}");
            }
            // The recursive calls have already deleted every child, so only this key is left to
            // remove.
            baseKey.DeleteSubKeyTree(key);
            _session.ChangeLog.Add(new ChangeLogEntry { Type = ChangeLogEntryType.RemoveRegKey, SubKey = key, BaseKey = baseKey });
        }

        /// <summary>
        /// Each call creates a new GUID folder, under the default backup path unless another base
        /// is given, and records it in _nonDefaultBackupDirs. DoRemovingBackupsAsync deletes every
        /// recorded folder. Throws while Go() is not running; the default path is set when backups
        /// are created.
        /// </summary>
        public string GenerateUniqueBackupDir(string baseDir = null)
        {
            if (!_started)
            {
                throw new Exception("Call made to InstallEngine.GenerateUniqueBackupDir while the engine was not running");
            }

            if (baseDir == null)
            {
                // If no default path has been set yet, baseDir stays null and Path.Combine throws
                // ArgumentNullException.
                baseDir = _defaultBackupPath;
            }
            var rndDir = Guid.NewGuid().ToString();
            var backupDir = Path.Combine(baseDir, rndDir);
            // The path is recorded before the folder is created, so it is tracked even if
            // CreateDirectory throws.
            _nonDefaultBackupDirs.Add(backupDir);
            Directory.CreateDirectory(backupDir);
            return backupDir;
        }

        /// <summary>
        /// Passing createIfNotExists as false skips only the Backup subfolder. GetAppDataDir is
        /// called with its default, so the parent product folder is still created.
        /// </summary>
        public string GetAppDataBackupDir(bool createIfNotExists = true)
        {
            var appDataDir = GetAppDataDir();
            var appDataBackupDir = Path.Combine(appDataDir, "Backup");
            if (!Directory.Exists(appDataBackupDir) && createIfNotExists)
            {
                Directory.CreateDirectory(appDataBackupDir);
            }
            return appDataBackupDir;
        }

        /// <summary>
        /// Returns a path such as UpdLogBackup\DBUpdLog&lt;guid&gt;.txt. The folder is created, but
        /// the file is not.
        /// </summary>
        public string GenerateUpdLogBackupPath()
        {
            var updLogBackupDir = GetUpdLogBackupDir();
            var rndFileName = Guid.NewGuid();
            var updLogBackupPath = Path.Combine(updLogBackupDir, $"DBUpdLog{rndFileName}.txt");
            return updLogBackupPath;
        }

        public void SetRegValue(RegistryKey key, string valueName, object valueData)
        {
            if (!_started)
            {
                throw new Exception("Call made to InstallEngine.SetRegValue while the engine was not running");
            }
            // Only the value name and key are logged, not the data, and unlike DeleteRegSubKeyTree
            // nothing is added to the change log.
            _session.Log($"Setting registry value {valueName} at {key.Name}");
            // RegistryKey.SetValue infers the registry type from the object, for example a string
            // becomes REG_SZ and an int becomes REG_DWORD.
            key.SetValue(valueName, valueData);
        }

        #endregion

        #region Private members
        #region InstallMethods
        /// <summary>
        /// Ends the run in the session log with its outcome.
        /// </summary>
        private Task DoFinalizingAsync(InstallPlan plan)
        {
            // A run that was not reverted logs "completed". A reverted run logs "a failure" when
            // _failed is set and "a cancel" otherwise.
            if (!_reverted)
            {
                _session.Log($"{plan} completed");
            }
            else
            {
                _session.Log($"{plan} reverted after {(_failed ? "a failure" : "a cancel")}");
            }
            return Task.FromResult(true);
        }

        private string GetUpdLogBackupDir()
        {
            var appDataDir = GetAppDataDir();
            var updLogBackupDir = Path.Combine(appDataDir, "UpdLogBackup");
            if (!Directory.Exists(updLogBackupDir))
            {
                Directory.CreateDirectory(updLogBackupDir);
            }
            return updLogBackupDir;
        }

        /// <summary>
        /// Fills regChanges with the uninstall entry's values. Dictionary.Add throws on a duplicate
        /// name, so the caller must pass a dictionary without these keys. Returns false only when
        /// the bootstrapper file name is null, which Path.GetFileName gives for a null path.
        /// </summary>
        private bool GetRegChanges(IDictionary<string, object> regChanges)
        {
            var keyRootPath = GetKeyRootPath();
            var bootstrapperFilename = Path.GetFileName(_bootstrapperPath);
            if (bootstrapperFilename == null)
            {
                _session.Error("Bootstrapper filename not found");
                return false;
            }
            var cachePath = GetCachePath();
            var cachedBootstrapPath = Path.Combine(cachePath, bootstrapperFilename);

            var installInfo = _config.Info;
            var shortVer = EngineUtil.GetShortVer(installInfo.VersionInfo);
            // Points at the bootstrapper copy in the package cache, quoted and followed by
            // /uninstall. An example is "C:\ProgramData\Package Cache\<product code>\setup.exe"
            // /uninstall.
            regChanges.Add(UNINSTALL_STRING_REGVALUENAME, $"\"{cachedBootstrapPath}\" /uninstall");
            regChanges.Add(DISPLAY_NAME_REGVALUENAME, installInfo.DisplayName);
            regChanges.Add(PRODUCT_CODE_REGVALUENAME, installInfo.ProductCode);
            regChanges.Add(INSTALL_LOCATION_REGVALUENAME, keyRootPath.Path);
            regChanges.Add(DISPLAY_VERSION_REGVALUENAME, shortVer);
            regChanges.Add(PUBLISHER_REGVALUENAME, installInfo.Publisher);
            // Records where the session log is written.
            regChanges.Add(LOG_PATH_REGVALUENAME, _session.LogPath);
            // The icon value is written only when an icon file name is configured.
            if (!String.IsNullOrEmpty(installInfo.IconFile))
            {
                // Joins the install location, the icon's relative folder and the file name into a
                // single path.
                regChanges.Add(DISPLAY_ICON_REGVALUENAME, Path.Combine(keyRootPath.Path, installInfo.IconRelativePath, installInfo.IconFile));
            }
            // The entire configuration is stored as JSON, which GetCurrentInstallConfig
            // deserializes later.
            regChanges.Add(INSTALLCONFIG_REGVALUENAME, JsonConvert.SerializeObject(_config));

            return true;
        }

        private async Task<bool> IsCanceled()
        {
            // While paused, this polls every WAIT_DELAY milliseconds. A Cancel issued during a
            // pause is only seen after UnPause.
            while (_paused)
            {
                await Task.Delay(WAIT_DELAY);
            }
            return _canceled;
        }
        /// <summary>
        /// Path is CommonApplicationData\ZALNOLIXInstallEngine\&lt;product name&gt;. It is created
        /// unless createIfNotExists is false.
        /// </summary>
        private string GetAppDataDir(bool createIfNotExists = true)
        {
            var commonAppDataDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // For product "App" the result is <CommonApplicationData>\ZALNOLIXInstallEngine\App.
            var appDataDir = Path.Combine(commonAppDataDir, ZALNOLIX_INSTALL_ENGINE_DIR_NAME, _productName);
            if (!Directory.Exists(appDataDir) && createIfNotExists)
            {
                Directory.CreateDirectory(appDataDir);
            }
            return appDataDir; 
        }

        /// <summary>
        /// Copies the bootstrapper into cachePath under its own file name and returns the new path.
        /// When cachePath comes from GetCachePath, this is the path that UninstallString refers to.
        /// </summary>
        private async Task<string> CopyBootstrapperExe(string cachePath)
        {
            var bootstrapperExName = Path.GetFileName(_bootstrapperPath);

            var targetPath = Path.Combine(cachePath, bootstrapperExName);

            await FileCopyAsync(_bootstrapperPath, targetPath, true);

            return targetPath;
        }

        private string GetCachePath()
        {
            var commonAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // The cache folder is keyed by product code, while GetAppDataDir keys its folder by
            // product name. Unlike GetAppDataDir, this method does not create the folder.
            var cachePath = Path.Combine(commonAppDataPath, @"Package Cache", _productCode);
            return cachePath;
        }

        public InstallConfiguration GetCurrentInstallConfig()
        {
            _session.Log("Start GetCurrentInstallConfig");
            var localMachine = Registry.LocalMachine;
            // The key is opened with write access even though this method only reads from it.
            var appKey = localMachine.OpenSubKey(UNINSTALL_KEY + _productCode, true);

            if (appKey == null)
            {
                throw new Exception("Cannot find current install key");
            }

            // The empty default makes a missing value take the same throwing path as an empty one.
            // A value that is not a string makes the cast throw.
            var installConfigStr = (string)appKey.GetValue(INSTALLCONFIG_REGVALUENAME, "");
            // The key is closed before the check, so the handle is released on both the error path
            // and the success path.
            appKey.Close();
            if (string.IsNullOrEmpty(installConfigStr))
            {
                throw new Exception("Cannot find current install configuration");
            }

            var installConfig = JsonConvert.DeserializeObject<InstallConfiguration>(installConfigStr);
            _session.Log("End GetCurrentInstallConfig");
            return installConfig;
        }

        #endregion
        #endregion
    }
}
