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
        private InstallState _state;
        private readonly InstallSession _session;
        private readonly List<IInstallEngineAction> _dependencies;
        private List<InstallChange> _changeList;
        private string _defaultBackupPath;
        private readonly string _productCode;
        private readonly IProgress<ProgressData> _progress;
        private readonly List<ApplyAction> _afterApplyActions;
        private readonly List<ApplyAction> _beforeApplyActions;
        private readonly string _tempPath;
        private bool _canceled;
        private bool _started;
        private readonly string _productName;
        private bool _paused;
        /// <summary>
        /// Every GUID backup folder made in this run, so it can be deleted when backups are
        /// removed.
        /// </summary>
        private readonly List<string> _nonDefaultBackupDirs;
        private readonly string _bootstrapperPath;
        /// <summary>
        /// _sectionCount and _sectionsComplete together drive the overall progress percentage.
        /// </summary>
        private int _sectionCount;
        private int _sectionsComplete;
        private InstallConfiguration _config;
        private bool _reverted;
        private bool _failed;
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

        /// <summary>
        /// Root of the temp path, not the backup path. For example, "D:\Temp\setup" gives "D:\".
        /// </summary>
        public string BackupDrive
        {
            get
            {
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
            // Each action needs at least one plan. It runs only in a pass whose plan equals one of
            // these values.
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
        /// Repair replaces _config with the configuration stored in the registry and starts from
        /// Initialized with the Repair plan. Uninstall delegates to ExecuteUninstallAsync. Any
        /// other type needs a non-empty change list.
        /// </summary>
        public async Task<bool> ExecuteInstallAsync(InstallConfiguration config)
        {
            _config = config;
            var changeList = _config.CreateChangeList();
            InstallPlan neededInstallPlan;
            bool retVal = true;
            if (_config.InstallType == InstallType.Repair)
            {
                InstallConfiguration currentInstall = GetCurrentInstallConfig();
                _config = currentInstall;
                await ExecuteAsync(InstallPlan.UpdateRegUninstallKey, null, config);
                neededInstallPlan = InstallPlan.Repair;
                _state = InstallState.Initialized;
            }
            else if (_config.InstallType == InstallType.Uninstall)
            {
                return await this.ExecuteUninstallAsync();
            }
            else if (changeList.Count == 0)
            {
                throw new Exception("ChangeList is empty");
            }
            else
            {
                _state = InstallState.NotInstalled;
                neededInstallPlan = await this.DoInitializingAsync(InstallPlan.FreshInstall, changeList);
            }

            // Each step returns the next state. NotInstalled, Installed, Failed and Reverted end
            // the loop. Cancellation is checked before every step, and declining the prompt clears
            // the flag and re-checks.
            while (_state != InstallState.NotInstalled &&
                    _state != InstallState.Installed &&
                    _state != InstallState.Failed &&
                    _state != InstallState.Reverted)
            {
                if (await IsCanceled())
                {
                    Messenger.AddInfo("Reverting install");
                    _state = InstallState.Reverting;
                    retVal = Messenger.QueryEx("Are you sure you would like to cancel?", "Cancel");
                    if (retVal)
                    {
                        Messenger.AddWarning("Reverting install");
                    }
                    else
                    {
                        _canceled = false;
                        continue;
                    }
                }

                switch (_state)
                {
                    case InstallState.Initialized:
                        _state = await DoCreatingBackupsAsync(neededInstallPlan);
                        break;
                    case InstallState.BackupCreated:
                        _state = await DoInstallingDependenciesAsync();
                        break;
                    case InstallState.DependenciesInstalled:
                        _state = await DoApplyingAsync();
                        break;
                    case InstallState.Applied:
                        _state = await DoExecutingBeforeApplyActionsAsync(neededInstallPlan);
                        break;
                    case InstallState.BeforeActionsApplied:
                        _state = await DoExecutingAfterApplyActionsAsync(neededInstallPlan);
                        break;
                    case InstallState.AfterActionsApplied:
                        _state = await DoModifyingUninstallKeyAsync(neededInstallPlan);
                        break;
                    case InstallState.WritingUninstallKeys:
                        _state = await DoRemovingBackupsAsync(neededInstallPlan);
                        break;
                    case InstallState.Installed:
                        //do Nothing
                        break;
                    case InstallState.Failed:
                        throw new Exception("Install Failed");
                }
            }

            return retVal;
         }

        public async Task<bool> ExecuteUninstallAsync()
        {
            _config = GetCurrentInstallConfig();

            var changeList = _config.CreateChangeList();

            _state = InstallState.NotInstalled;

            var neededInstallPlan = await DoInitializingAsync(InstallPlan.Uninstall, changeList);

            // Uninstall transitions: backups, then before-apply actions, then reverting applied
            // changes, then dependencies, then finalizing.
            while (_state != InstallState.NotInstalled &&
                    _state != InstallState.Installed &&
                    _state != InstallState.Failed &&
                    _state != InstallState.Reverted)
            {
                if (await IsCanceled())
                {
                    var retVal = this.Session.Query("Are you sure you would like to cancel?", "Cancel");
                    if (retVal)
                    {
                        Messenger.AddWarning("Reverting install");
                        _state = InstallState.Reverting;
                    }
                    else
                    {
                        _canceled = false;
                        continue;
                    }
                }

                switch (_state)
                {
                    case InstallState.Initialized:
                        _state = await DoCreatingBackupsAsync(neededInstallPlan);
                        break;
                    case InstallState.BackupCreated:
                        _state = await DoExecutingBeforeApplyActionsAsync(neededInstallPlan);
                        break;
                    case InstallState.BeforeActionsApplied:
                        _state = await DoRevertingAsync(neededInstallPlan);
                        break;
                    case InstallState.Reverted:
                        _state = await DoUninstallingDependenciesAsync();
                        break;
                    case InstallState.DependenciesUninstalled:
                        // With KeepBackups, finalizing runs straight away. Otherwise the loop
                        // passes through BackupsRemoved, which then finalizes. Both paths end at
                        // Installed.
                        if (!neededInstallPlan.HasFlag(InstallPlan.KeepBackups))
                        {
                            _state = InstallState.BackupsRemoved;
                        }
                        else
                        {
                            await DoFinalizingAsync(neededInstallPlan);
                            _state = InstallState.Installed;
                        }
                        break;
                    case InstallState.BackupsRemoved:
                        await DoFinalizingAsync(neededInstallPlan);
                        _state = InstallState.Installed;
                        break;
                    case InstallState.Installed:
                        //do Nothing
                        break;
                    case InstallState.Failed:
                        throw new Exception("Uninstall Failed");
                }
            }
            return true;
        }

        /// <summary>
        /// compareToPreviousConfig is passed to CreateChangeList. An empty resulting list throws
        /// before anything runs.
        /// </summary>
        public async Task<bool> ExecuteUpdateAsync(InstallConfiguration installConfig, bool compareToPreviousConfig = true)
        {
            _config = installConfig;
            var changeList = _config.CreateChangeList(compareToPreviousConfig);
            InstallPlan neededInstallPlan = InstallPlan.None;
            if (changeList.Count == 0)
            {
                throw new Exception("ChangeList is empty");
            }
            else
            {
                _state = InstallState.NotInstalled;
                neededInstallPlan = await this.DoInitializingAsync(InstallPlan.Update, changeList);
            }

            while (_state != InstallState.NotInstalled &&
                    _state != InstallState.Installed &&
                    _state != InstallState.Failed &&
                    _state != InstallState.Reverted)
            {
                if (await IsCanceled())
                {
                    Messenger.AddInfo("Reverting update");
                    _state = InstallState.Reverting;
                    var retVal = Messenger.QueryEx("Are you sure you would like to cancel?", "Cancel");
                    if (retVal)
                    {
                        Messenger.AddWarning("Reverting update");
                    }
                    else
                    {
                        _canceled = false;
                        continue;
                    }
                }

                switch (_state)
                {
                    case InstallState.Initialized:
                        _state = await DoCreatingBackupsAsync(neededInstallPlan);
                        break;
                    case InstallState.BackupCreated:
                        _state = await DoInstallingDependenciesAsync();
                        break;
                    case InstallState.DependenciesInstalled:
                        _state = await DoApplyingAsync();
                        break;
                    case InstallState.Applied:
                        _state = await DoExecutingBeforeApplyActionsAsync(neededInstallPlan);
                        break;
                    case InstallState.BeforeActionsApplied:
                        _state = await DoExecutingAfterApplyActionsAsync(neededInstallPlan);
                        break;
                    case InstallState.AfterActionsApplied:
                        _state = await DoModifyingUninstallKeyAsync(neededInstallPlan);
                        break;
                    case InstallState.WritingUninstallKeys:
                        _state = await DoRemovingBackupsAsync(neededInstallPlan);
                        break;
                    case InstallState.Installed:
                        //do Nothing
                        break;
                    case InstallState.Failed:
                        throw new Exception("Update Failed");
                }
            }
            return true;
        }

        /// <summary>
        /// Cancel only raises a flag. Running steps act on it at their next checkpoint, and the
        /// state loops ask for confirmation first.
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
        /// Every value is recorded with its data and kind before the tree is deleted, so a revert
        /// can recreate it. A missing key returns without recording anything. The engine must be
        /// running.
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
            foreach (var sKey in subKeys)
            {
                DeleteRegSubKeyTree(baseKey, sKey, writeToLog);
            }
            if (writeToLog)
            {
                _session.Log($"Deleting Registry Key {baseKey.Name}\\{key}");
            }
            baseKey.DeleteSubKeyTree(key);
            _session.ChangeLog.Add(new ChangeLogEntry { Type = ChangeLogEntryType.RemoveRegKey, SubKey = key, BaseKey = baseKey });
        }

        public async Task DeleteDirectoryAsync(string dir, bool writeToLog, bool addToChangeLog)
        {
            if (writeToLog)
            {
                _session.Log($"Deleting directory {dir}");
            }

            // The directory is moved into a new GUID backup folder rather than deleted, so it can
            // be restored. In the log entry, DestPath is the original location and OriginalPath is
            // the backup.
            var uniqBackupDir = GenerateUniqueBackupDir();

            await DeleteDirectoryAsync(dir, writeToLog, uniqBackupDir);

            if (addToChangeLog)
            {
                _session.ChangeLog.Add(new ChangeLogEntry { Type = ChangeLogEntryType.DeleteDir, DestPath = dir, OriginalPath = uniqBackupDir });
            }
        }

        public async Task DeleteFileAsync(string filePath, bool writeToLog, bool addToChangeLog)
        {
            if (writeToLog)
            {
                _session.Log($"Deleting file {filePath}");
            }

            // The file is moved into a new GUID folder rather than deleted. Any file already at
            // the backup path is removed first, because File.Move throws when the destination
            // exists.
            var uniqBackupDir = GenerateUniqueBackupDir();
            var destFileName = Path.GetFileName(filePath);
            var backupPath = Path.Combine(uniqBackupDir, destFileName);
            bool success;
            try
            {
                if (File.Exists(backupPath))
                {
                    File.Delete(backupPath);
                }

                File.Move(filePath, backupPath);
                success = true;
            }
            catch (Exception e)
            {
                _session.LogException("File backup failed." + Environment.NewLine +
                    "File path: " + filePath + Environment.NewLine +
                    "Dest path: " + backupPath, e);
                success = false;
            }

            if (success)
            {
                if (addToChangeLog)
                {
                    _session.ChangeLog.Add(new ChangeLogEntry { Type = ChangeLogEntryType.DeleteFile, DestPath = filePath, OriginalPath = backupPath });
                }
                return;
            }

            // When the move fails, the file is scheduled for removal on reboot. No change log
            // entry is written in that case, so the delete cannot be reverted.
            _session.Log("Scheduling file for delete on reboot");
            try
            {
                EngineUtil.RemoveOnReboot(filePath);
            }
            catch
            {
                _session.Log("Registering file remove on reboot failed");
                _session.Warning("Backup Failed for: " + filePath);
            }
        }

        /// <summary>
        /// Each call creates a new GUID folder, under the default backup path unless another base
        /// is given, and records it in _nonDefaultBackupDirs. DoRemovingBackupsAsync deletes every
        /// recorded folder. Throws before ExecuteAsync has set the default path.
        /// </summary>
        public string GenerateUniqueBackupDir(string baseDir = null)
        {
            if (!_started)
            {
                throw new Exception("Call made to InstallEngine.GenerateUniqueBackupDir while the engine was not running");
            }

            if (baseDir == null)
            {
                baseDir = _defaultBackupPath;
            }
            var rndDir = Guid.NewGuid().ToString();
            var backupDir = Path.Combine(baseDir, rndDir);
            _nonDefaultBackupDirs.Add(backupDir);
            Directory.CreateDirectory(backupDir);
            return backupDir;
        }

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
        /// Builds a unique DBUpdLog&lt;guid&gt;.txt path and creates the folder, but not the file.
        /// </summary>
        public string GenerateUpdLogBackupPath()
        {
            var updLogBackupDir = GetUpdLogBackupDir();
            var rndFileName = Guid.NewGuid();
            var updLogBackupPath = Path.Combine(updLogBackupDir, $"DBUpdLog{rndFileName}.txt");
            return updLogBackupPath;
        }

        /// <summary>
        /// Overwrites an existing target. The copy runs on a thread pool task.
        /// </summary>
        public async Task FileCopyAsync(string sourcePath, string targetPath, bool writeToLog)
        {
            await Task.Factory.StartNew(() =>
            {
                if (writeToLog)
                {
                    _session.Log($"Copying file from {sourcePath} to {targetPath}");
                }
                File.Copy(sourcePath, targetPath, true);
            });
        }

        /// <summary>
        /// File.Move throws if the target already exists.
        /// </summary>
        public async Task FileMoveAsync(string sourcePath, string targetPath, bool writeToLog)
        {
            await Task.Factory.StartNew(() =>
            {
                if (writeToLog)
                {
                    _session.Log($"Copying file from {sourcePath} to {targetPath}");
                }
                File.Move(sourcePath, targetPath);
            });
        }

        /// <summary>
        /// RegistryKey.SetValue picks the value kind from the data's type, for example a string
        /// becomes REG_SZ and an int becomes REG_DWORD.
        /// </summary>
        public void SetRegValue(RegistryKey key, string valueName, object valueData)
        {
            if (!_started)
            {
                throw new Exception("Call made to InstallEngine.SetRegValue while the engine was not running");
            }
            _session.Log($"Setting registry value {valueName} at {key.Name}");
            key.SetValue(valueName, valueData);
        }

        #endregion

        #region Private members
        private async Task ExecuteAsync(InstallPlan plan, List<InstallChange> changeList, InstallConfiguration installConfigForReg)
        {
            // _started and the default backup path must be set first. GenerateUniqueBackupDir,
            // SetRegValue and DeleteRegSubKeyTree throw until then.
            _started = true;
            _defaultBackupPath = GetAppDataBackupDir();

            // A dependency whose DetectAction reports true is marked Skip. Only those still marked
            // DependencyAction.Uninstall are installed, counted for space, and later uninstalled.
            foreach (var dep in _dependencies)
            {
                if (_canceled) return;
                if (dep.DetectAction != null)
                {
                    if (await dep.DetectAction())
                    {
                        dep.DependencyAction = DependencyAction.Skip;
                    }
                }
            }

            var installedDependencies = _dependencies.Where(x => x.DependencyAction == DependencyAction.Uninstall).ToList();
            // Section count is the progress denominator. It is 3 fixed sections, plus one each
            // for: dependencies still to install, removing backups (plan without KeepBackups), and
            // each of the before-apply and after-apply action groups. For example, with
            // dependencies, no KeepBackups and only before-apply actions, the count is 3 + 1 + 1 +
            // 1 = 6.
            _sectionCount = 3;
            if (installedDependencies.Count > 0)
            {
                _sectionCount += 1;
            }
            if (!plan.HasFlag(InstallPlan.KeepBackups))
            {
                _sectionCount += 1;
            }
            // Plans.Contains compares whole enum values. An action registered for Update does not
            // run for a plan value that also carries other flags, such as KeepBackups.
            if (_beforeApplyActions.Count(x => x.Plans.Contains(plan)) > 0)
            {
                _sectionCount += 1;
            }
            if (_afterApplyActions.Count(x => x.Plans.Contains(plan)) > 0)
            {
                _sectionCount += 1;
            }

            var shortVer = EngineUtil.GetShortVer(_config.Info.VersionInfo);

            // Session and Messenger are reset before anything is logged, so the log and messages
            // describe only this run.
            _session.Reset();
            Messenger.Reset();
            Messenger.SetSession(_session);
            _session.Log("Engine Executing");
            _session.Log(MessengerUtil.GenerateTestReport(_config));
            _session.Log("Product: " + _config.Info.DisplayName + Environment.NewLine +
                        "Version: " + shortVer + Environment.NewLine +
                        "Install Type: " + _config.InstallType);
            _session.Log("Install plan: " + plan);
            _session.Log("Temp path: " + _tempPath);
            _session.Log("Bootstrap path: " + _bootstrapperPath);
            _session.Log("Cache path: " + GetCachePath());
            _session.Log("Product Code: " + _productCode);
            _session.Log("Logfile path: " + _session.LogPath);
            if (_canceled) return;
            // Disk space is checked before the change log is stored or the bootstrapper copied. A
            // shortfall leaves nothing written for this run.
            if (!await CheckDiskSpace(plan, changeList))
            {
                _session.Error("Not enough disk space to install");
                Messenger.AddError("Install Failed");
                _state = InstallState.Failed;
                return;
            }
            if (_canceled) return;
            // The plan, initial state, dependencies and rollback flag are stored and written out
            // before the first file or registry change.
            _session.ChangeLog.StoreInstallPlan(plan);
            _session.ChangeLog.StoreInitialState(_state);
            _session.ChangeLog.StoreDependencies(_dependencies);
            _session.ChangeLog.StoreIsRollBack(false);
            _session.ChangeLog.Store(_session.GetWriter(), false, true);

            //Copy bootstrapper cache exe
            _session.Log("Copying Boostrap exe to cache directory");
            string cachePath = null;
            try
            {
                cachePath = await CopyBootstrapperExe(GetCachePath());
                _session.Log("Boostrap exe cached at: " + cachePath);
            }
            catch (Exception e)
            {
                _session.LogException("Failed to copy bootstrapper exe to cache directory", e);
                Messenger.AddError("Install Failed");
                _state = InstallState.Failed;
                return;
            }
            if (_canceled) return;
            // Only NotInstalled runs the full sequence here. The two old-backup states throw, and
            // any other state stops after caching the bootstrapper.
            switch (_state)
            {
                case InstallState.NotInstalled:
                    // Each step bumps _sectionsComplete, which feeds the progress percentage in
                    // later steps.
                    _sectionsComplete = 0;

                    //EXECUTING BACKUPS
                    if (_canceled) return;
                    _state = await DoCreatingBackupsAsync(plan);
                    _sectionsComplete = 1;
                    _session.Log($"Backups created");

                    //INSTALL DEPEDENCIES
                    if (_canceled) return;
                    _state = await DoInstallingDependenciesAsync();
                    if (_canceled) return;
                    _sectionsComplete = 2;
                    _session.Log($"Dependencies installed");

                    //APPLY CHANGES
                    if (_canceled) return;
                    _state = await DoApplyingAsync();
                    if (_canceled) return;
                    _sectionsComplete = 3;
                    _session.Log($"Changed applied");
                    if (_canceled) return;
                    _state = await DoExecutingBeforeApplyActionsAsync(plan);
                    if (_canceled) return;
                    _sectionsComplete = 4;
                    _session.Log($"Executed BeforeApplyActions");

                    //EXECUTE AFFTERAPPLY ACTIONS
                    if (_canceled) return;
                    _state = await DoExecutingAfterApplyActionsAsync(plan);
                    if (_canceled) return;
                    _sectionsComplete = 5;
                    _session.Log($"Executed AfterApplyActions");

                    //MODIFY UNINSTALL KEY
                    if (_canceled) return;
                    _state = await DoModifyingUninstallKeyAsync(plan);
                    if (_canceled) return;
                    _sectionsComplete = 6;
                    _session.Log($"Uninstall key modified");

                    //REMOVE BACKUPS
                    if (_canceled) return;
                    _state = await DoRemovingBackupsAsync(plan);
                    if (_canceled) return;
                    _sectionsComplete = 7;
                    _session.Log($"Backups removed");
                    _session.Log($"Install successful");
                    Messenger.AddInfo("Install Complete");
                    break;
                case InstallState.NotInstalledWithOldBackups:
                case InstallState.InstalledWithOldBackups:
                    throw new Exception("No implementation");
            }
        }

        #region InstallMethods
        private async Task<InstallState> DoInitializingAsync(InstallPlan plan, List<InstallChange> changeList)
        {
            _session.Log("Entered initialization state");
            _session.Log("Bootstrapper path: " + _bootstrapperPath);
            _session.Log("Cache path: " + GetCachePath());
            // All() is true on an empty list. So a session with no log items, or with only errors,
            // switches on action logging and marks every existing item for the log.
            if (Session.LogItems.All(x => x.LogType == LogType.Error))
            {
                _session.LogAction = true;
                _session.LogItems.ForEach(x => x.AddToLog = true);
            }
            var state = InstallState.Initialized;
            var cachePath = GetCachePath();
            var bootstrapIsCached = false;
            // The cache is matched by file name only. A missing bootstrapper only warns.
            if (Directory.Exists(cachePath))
            {
                var files = Directory.GetFiles(cachePath);
                foreach (var file in files)
                {
                    var fileName = Path.GetFileName(file);
                    if (Path.GetFileName(_bootstrapperPath) == fileName)
                    {
                        bootstrapIsCached = true;
                    }
                }
            }
            if (!bootstrapIsCached)
            {
                _session.Warning("Bootstrap not found in cache directory");
            }

            string appDir = null;
            bool appInstalled = false;
            //DETERMINE IF THE APPLICATION IS INSTALLED
            _session.Log("Determining if application is installed");
            // Only FreshInstall treats the product as absent. A plan value not listed here also
            // leaves appInstalled false.
            switch (plan)
            {
                case InstallPlan.FreshInstall:
                    appInstalled = false;
                    break;
                case InstallPlan.UpdateRegUninstallKey:
                    appInstalled = true;
                    break;
                case InstallPlan.Update:
                    appInstalled = true;
                    break;
                case InstallPlan.PreservingBackup:
                    appInstalled = true;
                    break;
                case InstallPlan.Repair:
                    appInstalled = true;
                    break;
                case InstallPlan.Uninstall:
                    appInstalled = true;
                    break;
            }
            if (appInstalled)
            {
                var hitList = new List<RegHit>();
                var appGuid = _productCode;
                var regChanges = changeList.Where(x => x.Type == ChangeType.AddRegistryValue).ToList();
                var fileChanges = changeList.Where(x => x.Type == ChangeType.AddDirectory || x.Type == ChangeType.AddFile).ToList();

                // Indexing [0] throws when the change list has no AddRegistryValue change, or no
                // AddDirectory or AddFile change. Any installed-plan run needs at least one of
                // each.
                var firstRegChange = regChanges[0];
                var firstFileChange = fileChanges[0];
                var registryPath = firstRegChange.ChangeData;
                var diskPath = firstFileChange.ChangeData;
                // The product is found by searching the uninstall keys for the product code. Its
                // directory comes from the InstallLocation value on the parent key of the first
                // hit. No hit or no value ends initialization with Failed.
                var appInUninstallKeys = SearchRegistry(Microsoft.Win32.Registry.LocalMachine, UNINSTALL_KEY, appGuid, ref hitList);
                if (appInUninstallKeys)
                {
                    var pathFromReg = ((RegistryKey)hitList[0].ParentKey).GetValue(INSTALL_LOCATION_REGVALUENAME);
                    if (pathFromReg != null)
                    {
                        appDir = (string)pathFromReg;
                    }
                }
                if (appDir == null)
                {
                    return InstallState.Failed;
                }

                if (plan == InstallPlan.Update)
                {
                    // The comparison ignores case and trailing backslashes. For example,
                    // "C:\Apps\Product\" matches a first file change whose Data is "product", so
                    // no alert is shown. A cancel during the counting process fails
                    // initialization.
                    if (appDir != null && !appDir.ToLower().TrimEnd('\\').EndsWith(firstFileChange.Data.ToLower()))
                    {
                        _session.Log("Alert");
                        await EngineUtil.RunCountingProcessAsync(Resource.BackupAlertText, 5000, this);
                        if (_canceled) return InstallState.Failed;
                    }
                }
            }

            // Here every registered dependency adds a section, whether or not it will be
            // installed.
            _sectionCount = 3;
            if (_dependencies.Count > 0)
            {
                _sectionCount++;
            }
            if (!(plan.HasFlag(InstallPlan.KeepBackups)))
            {
                _sectionCount++;
            }
            if (_beforeApplyActions.Count(x => x.Plans.Contains(plan)) > 0)
            {
                _sectionCount += 1;
            }
            if (_afterApplyActions.Count(x => x.Plans.Contains(plan)) > 0)
            {
                _sectionCount += 1;
            }

            if (_canceled) return InstallState.Failed;
            _session.Log("Determining needed install steps");
            state = await GetNeededInstallStepsAsync(appInstalled, plan);
            _session.Log("Needed install state determined to be: " + state + " [" + (int)state + "]");
            if (_canceled) return InstallState.Failed;
            ClearSuccessfulInstallLog();
            return state;
        }

        private async Task<InstallState> DoCreatingBackupsAsync(InstallPlan plan)
        {
            // Backups are made only when the plan has the PreservingBackup flag. Otherwise the
            // step completes without opening a progress section.
            if (!plan.HasFlag(InstallPlan.PreservingBackup))
            {
                _session.Log("Skipping backup creation since this is a fresh install");
                return InstallState.BackupCreated;
            }

            var section = this.ActivateNewSection(BACKUP_SECTION, 100);
            _session.Log("Entered CreatingBackups state");
            try
            {
                await EngineUtil.RunCopyingAsync(_changeList, this, _defaultBackupPath);
            }
            catch (Exception e)
            {
                _session.LogException("Failed to execute backups", e);
                return InstallState.Failed;
            }
            if (_canceled) return InstallState.Failed;
            _session.Log(string.Format("Backup drive: {0} has space: {1}",
                this.BackupDrive,
                EngineUtil.GetAvailableSpace(this.BackupDrive)));
            this.CloseActivateSection(section);
            _session.Log("Exited CreatingBackups state");
            return InstallState.BackupCreated;
        }

        private async Task<InstallState> DoInstallingDependenciesAsync()
        {
            var installedDependencies = _dependencies.Where(x => x.DependencyAction == DependencyAction.Uninstall).ToList();
            if (!installedDependencies.Any())
            {
                _session.Log("Skipping install dependencies since all dependencies are already installed");
                return InstallState.DependenciesInstalled;
            }
            // Integer division: three dependencies give each a section weight of 33.
            var section = this.ActivateNewSection(INSTALL_DEPENDENCIES_SECTION, (100 / installedDependencies.Count));
            _session.Log("Entered InstallingDependencies state");

            var weaponList = installedDependencies.Select(x => x.Name).ToList();
            var weaponStr = string.Join(", ", weaponList.ToArray());
            _session.Log("Installing: " + weaponStr);
            foreach (var dep in installedDependencies)
            {
                try
                {
                    var retVal = await dep.InstallAction(_session);
                    if (!retVal)
                    {
                        _session.Error("Install of " + dep.Name + " failed");
                        return InstallState.Failed;
                    }
                }
                catch (Exception e)
                {
                    _session.LogException("Failed to install " + dep.Name, e);
                    return InstallState.Failed;
                }
            }
            if (_canceled) return InstallState.Failed;
            // The check only runs once at least one section is complete. If the backup drive drops
            // below RemainingSpaceLimit after dependencies install, backups move to the app data
            // Backup directory. The new path is then saved in the change log so later reverts look
            // there.
            if (_sectionsComplete >= 1)
            {
                if (GetAvailableDriveSpace(_defaultBackupPath) < Resource.RemainingSpaceLimit)
                {
                    _session.Log("Moving backups to App Data Directory");
                    var appDataBackupDir = GetAppDataBackupDir();
                    await EngineUtil.MoveDirectoryAsync(_defaultBackupPath, appDataBackupDir, this);
                    _defaultBackupPath = appDataBackupDir;
                    _session.ChangeLog.SetDefaultBackupPath(appDataBackupDir);
                    _session.ChangeLog.Store(_session.GetWriter());
                }
            }

            this.CloseActivateSection(section);
            _session.Log("Exited InstallingDependencies state");
            return InstallState.DependenciesInstalled;
        }

        private async Task<InstallState> DoApplyingAsync()
        {
            var appliedCount = 0;
            var section = this.ActivateNewSection(APPLY_SECTION, 0);
            _session.Log("Entered Apply state");
            var changeCount = _changeList.Count;
            // Applying stops at the first change that throws or at a cancel. Later changes are not
            // applied, and _state is set to Reverting.
            foreach (var change in _changeList)
            {
                try
                {
                    change.Apply(this);
                }
                catch (Exception e)
                {
                    _session.LogException("Failed to apply change", e);
                    _session.Log("Reverting");
                    _state = InstallState.Reverting;
                    break;
                }
                
                appliedCount++;
                // The disk is named only when TargetDisk is a defined SystemDisk value. Otherwise
                // a single space keeps the message aligned.
                var diskStr = (Enum.IsDefined(typeof(SystemDisk), change.TargetDisk)) ? $" on {change.TargetDisk} " : " ";
                var message = $"{appliedCount}/{changeCount}] Applied {change.Type} {diskStr}({change.Data})";
                _session.Log(message);

                // Percent = (sections complete + fraction of changes applied) / section count *
                // 100. For example, 2 sections done, 5 of 10 changes and 6 sections gives (2.5 /
                // 6) * 100, about 41.7.
                _progress.Report(new ProgressData
                {
                    ProgressPercent = ((_sectionsComplete + (appliedCount * 1.0 / changeCount)) / _sectionCount) * 100,
                    Progress = _sectionsComplete + (appliedCount * 1.0 / changeCount),
                    Message = message,
                    SectionName = APPLY_SECTION,
                    ItemName = Path.GetFileName(change.Data)
                });
                if (_canceled)
                {
                    _session.Log("Reverting");
                    _state = InstallState.Reverting;
                    break;
                }

            }

            if (_state == InstallState.Failed)
            {
                Messenger.AddError("Install Failed");
                _state = InstallState.Reverting;
                return InstallState.Reverting;
            }

            this.CloseActivateSection(section);
            _session.Log("Exited Apply state");
            return InstallState.Applied;
        }
        private async Task<InstallState> DoExecutingBeforeApplyActionsAsync(InstallPlan plan)
        {
            if (_beforeApplyActions.Count(x => x.Plans.Contains(plan)) == 0)
            {
                _session.Log("Skipping BeforeApplyActions since there are none");
                return InstallState.BeforeActionsApplied;
            }
            // Actions run in ascending SpaceNeeded order. The count is known to be non-zero here,
            // so the section weight cannot divide by zero.
            var neededActions = _beforeApplyActions.Where(x => x.Plans.Contains(plan)).OrderBy(x => x.SpaceNeeded);
            var section = this.ActivateNewSection(CUSTOM_ACTIONS_SECTION, 100/neededActions.Count());
            _session.Log("Entered BeforeApplyActions state");
            foreach (var afterAction in neededActions)
            {
                var retVal = await afterAction.Action(this.Session);
                if (!retVal)
                {
                    _session.Log($"{afterAction.Name} has failed. Changing install plan to reverting");
                    plan = InstallPlan.Revert;
                }
            }
            this.CloseActivateSection(section);
            _session.Log("Exited BeforeApplyActions state");
            return InstallState.BeforeActionsApplied;

        }
        private async Task<InstallState> DoExecutingAfterApplyActionsAsync(InstallPlan plan)
        {
            if (_afterApplyActions.Count(x => x.Plans.Contains(plan)) == 0)
            {
                _session.Log("Skipping AfterApplyActions since there are none");
                return InstallState.AfterActionsApplied;
            }
            var neededActions = _afterApplyActions.Where(x => x.Plans.Contains(plan)).OrderBy(x => x.SpaceNeeded);
            var section = this.ActivateNewSection(CUSTOM_ACTIONS_SECTION, 100 / neededActions.Count());
            _session.Log("Entered AfterApplyActions state");
            foreach (var afterAction in neededActions)
            {
                var retVal = await afterAction.Action(this.Session);
                if (!retVal)
                {
                    _session.Log($"{afterAction.Name} has failed. Changing install plan to reverting");
                    plan = InstallPlan.Revert;
                }
            }
            this.CloseActivateSection(section);
            _session.Log("Exited AfterApplyActions state");
            return InstallState.AfterActionsApplied;
        }

        private async Task<InstallState> DoModifyingUninstallKeyAsync(InstallPlan plan)
        {
            if (_canceled) return InstallState.Failed;
            var section = this.ActivateNewSection(UNINSTALL_KEY_SECTION, 100);
            _session.Log("Entered ModifyingUninstallKey state");

            // For any plan but Revert, the cache directory is wiped and rebuilt. It is deleted if
            // present (a missing directory is ignored), recreated, given a fresh copy of the
            // bootstrapper, and then receives the app data Backup folder.
            if (plan != InstallPlan.Revert)
            {
                _session.Log("Creating product install path");
                var productInstallPath = GetCachePath();
                try
                {
                    Directory.Delete(productInstallPath, true);
                }
                catch (DirectoryNotFoundException) { }
                catch (Exception e)
                {
                    _session.LogException("Could not delete product install directory", e);
                    return InstallState.Failed;
                }
                DirectoryInfo cacheDirInfo = null;
                try
                {
                    cacheDirInfo = Directory.CreateDirectory(productInstallPath);
                }
                catch (Exception e)
                {
                    _session.LogException("Could not create product install directory", e);
                    return InstallState.Failed;
                }
                _session.Log("Copying Boostrap exe to product install directory");
                try
                {
                    var cachedBootstrapPath = await CopyBootstrapperExe(productInstallPath);
                    _session.Log("Boostrap exe cached at: " + cachedBootstrapPath);
                }
                catch (Exception e)
                {
                    _session.LogException("Failed to copy bootstrapper exe to product install directory", e);
                    return InstallState.Failed;
                }
                if (_canceled) return InstallState.Failed;
                _session.Log("Copying backup folder to product install directory");
                var backup = Path.Combine(GetAppDataDir(true), "Backup");
                if (Directory.Exists(backup))
                {
                    var backupTarget = Path.Combine(cacheDirInfo.FullName, "Backup");
                    try
                    {
                        // Directory.Move needs the target not to exist and to be on the same
                        // volume. The target was just recreated empty, and both paths sit under
                        // CommonApplicationData.
                        Directory.Move(backup, backupTarget);
                        _session.Log("Backup folder copied.");
                    }
                    catch (Exception e)
                    {
                        _session.LogException($"Could not copy the backups folder to { cacheDirInfo.FullName}", e);
                        return InstallState.Failed;
                    }
                }
                
            }
            var regChanges = new Dictionary<string, object>();
            var changesListSuccess = GetRegChanges(regChanges);
            if (!changesListSuccess)
            {
                return InstallState.Failed;
            }
            // Pins progress to the last section, whatever steps were skipped before.
            _sectionsComplete = _sectionCount - 1;

            RegistryKey localMachine = Registry.LocalMachine;
            var appKey = localMachine.OpenSubKey(UNINSTALL_KEY + _productCode, true);

            // OpenSubKey never creates the key. The product's uninstall key must already exist, or
            // this throws.
            if (appKey == null)
            {
                throw new Exception("Could not Uninstall Key for product with ProductCode = " + _productCode);
            }

            foreach (var regChange in regChanges)
            {
                DeleteRegSubKeyTree(localMachine, UNINSTALL_KEY + _productCode, false);
                SetRegValue(appKey, regChange.Key, regChange.Value);
            }

            this.CloseActivateSection(section);
            _session.Log("Exited ModifyingUninstallKey state");
            return InstallState.WritingUninstallKeys;
        }

        private async Task<InstallState> DoRemovingBackupsAsync(InstallPlan plan)
        {
            if (_canceled) return InstallState.Failed;
            if (plan.HasFlag(InstallPlan.KeepBackups))
            {
                _session.Log("Skipping removal of backups since we are keeping a backup for the next bootstrapper");
                return InstallState.Installed;
            }
            var section = this.ActivateNewSection(REMOVE_BACKUPS_SECTION, 100);
            _session.Log("Entered RemoveBackups state");
            var backupDir = GetAppDataDir();
            // The loop works on a copy because entries are removed from _nonDefaultBackupDirs as
            // it goes. Removing from a list while enumerating it throws.
            var nonDefaultBackupDirs = new List<string>(_nonDefaultBackupDirs);
            foreach (var nonDefaultBackupDir in nonDefaultBackupDirs)
            {
                EngineUtil.DeleteDirectoryIfExists(nonDefaultBackupDir);
                _nonDefaultBackupDirs.Remove(nonDefaultBackupDir);
                var dir = Path.GetDirectoryName(nonDefaultBackupDir);
                // The parent folder is removed only when it holds no files and is not the default
                // backup path.
                if (dir != null && dir != _defaultBackupPath)
                {
                    var isDirEmpty = Directory.GetFiles(dir).Length == 0;
                    if (isDirEmpty)
                    {
                        Directory.Delete(dir);
                    }
                }
            }
            this.CloseActivateSection(section);
            _session.Log("Exited RemoveBackups state");
            return InstallState.BackupsRemoved;
        }

        private async Task<InstallState> DoRevertingAsync(InstallPlan plan)
        {
            _session.Log("Entered Revert state");
            var section = this.ActivateNewSection(REVERTING_SECTION, 100);
            // Only changes marked ChangeApplied are reverted, and FlipChangeListForRevert reorders
            // them first. Changes that never applied are dropped from _changeList for the rest of
            // the run.
            _changeList = _changeList.Where(x => x.ChangeApplied).ToList();
            EngineUtil.FlipChangeListForRevert(_changeList);
            var intCount = 0;
            foreach (var change in _changeList)
            {
                try
                {
                    change.Revert(this);
                    intCount++;
                    var message = $"{intCount}/{_changeList.Count}] Reverted {change.Type} ({change.Data})";
                    _session.Log(message);
                    // Progress here is relative to the revert list alone. For example, 3 of 4
                    // reverted reports 75 percent.
                    _progress.Report(new ProgressData { ProgressPercent = (intCount * 1.0 / _changeList.Count) * 100, Message = message, Progress = intCount * 1.0 / _changeList.Count, SectionName = REVERTING_SECTION, ItemName = Path.GetFileName(change.Data) });
                    if (_canceled) break;
                }
                catch (Exception e)
                {
                    // A failed revert of a delete only warns and the loop continues. A failed
                    // revert of an added file or directory stops the loop. It warns the user only
                    // when the target is the OS disk.
                    if (change is DeleteDirectoryChange)
                    {
                        Session.Warning($"Could not revert deleting directory: {change.Data}");
                    }
                    else if (change is DeleteFileChange)
                    {
                        Session.Warning($"Could not revert deleting file: {change.Data}");
                    }
                    else
                    {
                        Session.LogException($"Could not Revert change: {change.Type} {change.TargetDisk} \\ {change.Data}", e);
                        _session.Log(change.GenerateReport());
                        if (change.Type == ChangeType.AddFile || change.Type == ChangeType.AddDirectory)
                        {
                            if (change.TargetDisk == SystemDisk.OperatingSystem)
                            {
                                _session.Warning($"Could not revert change: {change.Data}");
                            }
                            plan = InstallPlan.Failed;
                            break;
                        }
                    }
                }
            }
            this.CloseActivateSection(section);
            _session.Log("Exited Revert state");
            return InstallState.Reverted;
        }

        private async Task<InstallState> DoUninstallingDependenciesAsync()
        {
            // Per-dependency exceptions are logged and the loop continues. Only a cancel fails
            // this step.
            if (_dependencies.Count(x => x.DependencyAction == DependencyAction.Uninstall) == 0)
            {
                _session.Log("Skipping uninstall dependencies since there are no dependencies");
                return InstallState.DependenciesUninstalled;
            }

            var section = this.ActivateNewSection(UNINSTALL_DEPENDENCIES_SECTION, 100);

            _session.Log("Entered UninstallingDependencies state");
            var depsToInstall = _dependencies.Where(x => x.DependencyAction == DependencyAction.Uninstall).ToList();
            for (var i = 0; i < depsToInstall.Count; i++)
            {
                var dependency = depsToInstall[i];
                try
                {
                    await dependency.InstallAction(this.Session);
                }
                catch (Exception e)
                {
                    _session.LogException($"Could not uninstall {dependency.Name}", e);
                }

                if (_progress != null)
                {
                    var message = $"{i + 1}/{depsToInstall.Count}] Uninstalling {dependency.Name}";
                    _session.Log(message);
                    // Progress uses i rather than i + 1. The first of 4 dependencies reports 0
                    // percent.
                    _progress.Report(new ProgressData { ProgressPercent = ((i * 1.0 / depsToInstall.Count) * 100), Message = message, Progress = i * 1.0 / depsToInstall.Count, SectionName = UNINSTALL_DEPENDENCIES_SECTION, ItemName = dependency.Name });
                }
            }
            if (_canceled) return InstallState.Failed;
            this.CloseActivateSection(section);
            _session.Log("Exited UninstallingDependencies state");
            return InstallState.DependenciesUninstalled;
        }

        private async Task DoFinalizingAsync(InstallPlan plan)
        {
            var section = this.ActivateNewSection(UNINSTALL_KEY_SECTION, 100);
            _session.Log("Entered Finalizing state");

            // Failures in this method only log and return. The callers in ExecuteUninstallAsync
            // move to Installed regardless.
            if (plan != InstallPlan.Revert)
            {
                _session.Log("Creating product install path");
                var productInstallPath = GetCachePath();
                try
                {
                    Directory.Delete(productInstallPath, true);
                }
                catch (DirectoryNotFoundException) { }
                catch (Exception e)
                {
                    _session.LogException("Could not delete product install directory", e);
                    return;
                }
                DirectoryInfo cacheDirInfo = null;
                try
                {
                    cacheDirInfo = Directory.CreateDirectory(productInstallPath);
                }
                catch (Exception e)
                {
                    _session.LogException("Could not create product install directory", e);
                    return;
                }
                if (_canceled) return;
                _session.Log("Copying backup folder to product install directory");
                var backup = Path.Combine(GetAppDataDir(true), "Backup");
                if (Directory.Exists(backup))
                {
                    var backupTarget = Path.Combine(cacheDirInfo.FullName, "Backup");
                    try
                    {
                        Directory.Move(backup, backupTarget);
                        _session.Log("Backup folder copied.");
                    }
                    catch (Exception e)
                    {
                        _session.LogException($"Could not copy the backups folder to { cacheDirInfo.FullName}", e);
                        return;
                    }
                }

            }
            var regChanges = new Dictionary<string, object>();
            var changesListSuccess = GetRegChanges(regChanges);
            if (!changesListSuccess)
            {
                return;
            }
            _sectionsComplete = _sectionCount - 1;

            RegistryKey localMachine = Registry.LocalMachine;
            var appKey = localMachine.OpenSubKey(UNINSTALL_KEY + _productCode, true);

            if (appKey == null)
            {
                throw new Exception("Could not Uninstall Key for product with ProductCode = " + _productCode);
            }

            foreach (var regChange in regChanges)
            {
                DeleteRegSubKeyTree(localMachine, UNINSTALL_KEY + _productCode, false);
                // For an uninstall, no values are written back after the key tree is removed.
                if (plan == InstallPlan.Uninstall)
                {
                    continue;
                }
                SetRegValue(appKey, regChange.Key, regChange.Value);
            }

            this.CloseActivateSection(section);
            _session.Log("Exited Finalizing state");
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
        /// Builds the Windows uninstall entry values. UninstallString points at the bootstrapper
        /// copied into GetCachePath. For example, a file named setup.exe gives "\"&lt;cache
        /// path&gt;\setup.exe\" /uninstall".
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
            regChanges.Add(UNINSTALL_STRING_REGVALUENAME, $"\"{cachedBootstrapPath}\" /uninstall");
            regChanges.Add(DISPLAY_NAME_REGVALUENAME, installInfo.DisplayName);
            regChanges.Add(PRODUCT_CODE_REGVALUENAME, installInfo.ProductCode);
            regChanges.Add(INSTALL_LOCATION_REGVALUENAME, keyRootPath.Path);
            regChanges.Add(DISPLAY_VERSION_REGVALUENAME, shortVer);
            regChanges.Add(PUBLISHER_REGVALUENAME, installInfo.Publisher);
            regChanges.Add(LOG_PATH_REGVALUENAME, _session.LogPath);
            // DisplayIcon is written only when an icon file is set. Its path is install path +
            // IconRelativePath + IconFile.
            if (!String.IsNullOrEmpty(installInfo.IconFile))
            {
                regChanges.Add(DISPLAY_ICON_REGVALUENAME, Path.Combine(keyRootPath.Path, installInfo.IconRelativePath, installInfo.IconFile));
            }
            // The whole configuration is stored as JSON. GetCurrentInstallConfig reads it back for
            // repair and uninstall.
            regChanges.Add(INSTALLCONFIG_REGVALUENAME, JsonConvert.SerializeObject(_config));

            return true;
        }

        private async Task<bool> IsCanceled()
        {
            // While paused, this polls every Resource.WaitDelay. A Cancel issued during a pause is
            // only seen after UnPause.
            while (_paused)
            {
                await TaskEx.Delay(Resource.WaitDelay);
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
            var appDataDir = Path.Combine(commonAppDataDir, ZALNOLIX_INSTALL_ENGINE_DIR_NAME, _productName);
            if (!Directory.Exists(appDataDir) && createIfNotExists)
            {
                Directory.CreateDirectory(appDataDir);
            }
            return appDataDir; 
        }

        /// <summary>
        /// Disk check. Every unapplied change adds its size to the OS drive need. A change adds to
        /// the backup need only when the plan is neither FreshInstall nor has DetectSpaceNeeded,
        /// and its SpaceNeededType is BackupOnly or Both. Each drive must have at least
        /// RemainingSpaceLimit + need + RequiredBufferSpace free. For example, a need of 500 with a
        /// limit of 100 and a buffer of 50 requires 650 bytes.
        /// </summary>
        private async Task<bool> CheckDiskSpace(InstallPlan plan, IEnumerable<InstallChange> changeList)
        {
            var dependencies = _dependencies.Where(x => x.DependencyAction == DependencyAction.Uninstall);
            var neededSpace = 0L;
            var neededBackupSpace = 0L;
            var backupDrive =  Directory.GetDirectoryRoot(_defaultBackupPath);

            foreach (var change in changeList)
            {
                if (!change.ChangeApplied)
                {
                    neededSpace += change.GetSpaceRequired();
                }
                if (plan == InstallPlan.FreshInstall)
                {
                    continue;
                }
                if (plan.HasFlag(InstallPlan.DetectSpaceNeeded))
                {
                    continue;
                }
                if (change.SpaceNeededType == SpaceNeededType.BackupOnly || change.SpaceNeededType == SpaceNeededType.Both)
                {
                    neededBackupSpace += change.GetSpaceRequired();
                }
            }
            var onOsLogPath = backupDrive == @"C:\";
            foreach (var dep in dependencies)
            {
                // The dependency's SpaceRequiredFunc is run only to populate SpaceRequired. A
                // dependency with no func and no value adds nothing to the need.
                if (dep.SpaceRequiredFunc != null)
                {
                    await dep.SpaceRequiredFunc(this.Session, SystemSpaceReq.Dependencies);
                }
                if (dep.SpaceRequired.HasValue)
                {
                    neededSpace += dep.SpaceRequired.Value;
                }
            }

            foreach (ApplyAction applyAction in _beforeApplyActions)
            {
                if (applyAction.Plans.Contains(plan))
                {
                    if (applyAction.State == ApplyActionState.UnApplied)
                    {
                        // Unlike dependencies, an apply action's SpaceRequiredFunc is called
                        // without a null check, so every registered action needs one. The call is
                        // expected to fill in SpaceRequired, which is read right after.
                        await applyAction.SpaceRequiredFunc(this.Session, SystemSpaceReq.BeforeApplyActions);
                        if (applyAction.SpaceRequired.HasValue)
                        {
                            neededSpace += applyAction.SpaceRequired.Value;
                        }
                    }
                }
            }

            foreach (ApplyAction applyAction in _afterApplyActions)
            {
                if (applyAction.Plans.Contains(plan))
                {
                    if (applyAction.State == ApplyActionState.UnApplied)
                    {
                        await applyAction.SpaceRequiredFunc(this.Session, SystemSpaceReq.AfterApplyActions);
                        if (applyAction.SpaceRequired.HasValue)
                        {
                            neededSpace += applyAction.SpaceRequired.Value;
                        }
                    }
                }
            }

            // Without KeepBackups, the backup drive must also keep at least
            // RequiredBackupSpaceAfterInstall bytes free.
            if (!plan.HasFlag(InstallPlan.KeepBackups))
            {
                //Only count space for new backups
                var updDir = Directory.GetDirectoryRoot(_defaultBackupPath);
                if (updDir != backupDrive)
                {
                    _session.Log("AppData drive = " + updDir);
                    //Backups will go to a different drive than the product will be installed on
                    var report = $"ProgramData drive has {EngineUtil.GetAvailableSpace(updDir)} bytes available"
                        + Environment.NewLine
                        + $"ProgramData drive needs {Resource.RequiredBackupSpaceAfterInstall} bytes for update log backup and thumbs file";
                    _session.Log(report);
                    if (EngineUtil.GetAvailableSpace(updDir) < Resource.RequiredBackupSpaceAfterInstall)
                    {
                        return false;
                    }
                }

                var backupDir = Directory.GetDirectoryRoot(_defaultBackupPath);
                _session.Log("Backup drive = " + backupDir);
                //Backups will go to a different drive than the product will be installed on
                var backupReport = $"Backup drive has {EngineUtil.GetAvailableSpace(backupDir)} bytes available"
                    + Environment.NewLine
                    + $"Backup drive needs {Resource.RequiredBackupSpaceAfterInstall} bytes for update log backup and thumbs file";
                _session.Log(backupReport);
                if (EngineUtil.GetAvailableSpace(backupDir) < Resource.RequiredBackupSpaceAfterInstall)
                {
                    return false;
                }
            }

            var spaceLog = $"Check drive space" + Environment.NewLine
                         + $"Required OS Space: {neededSpace + Resource.RemainingSpaceLimit + Resource.RequiredBufferSpace} bytes" + Environment.NewLine
                         + $"OS Drive space available: {EngineUtil.GetAvailableSpace()} bytes" + Environment.NewLine
                         + "*****************" + Environment.NewLine +
                            $"Required Backup Space: {neededBackupSpace + Resource.RemainingSpaceLimit + Resource.RequiredBufferSpace} bytes" + Environment.NewLine
                            + $"Backups Drive space available: {EngineUtil.GetAvailableSpace(backupDrive)} bytes"
                            ;
            _session.Log(spaceLog);
            if (EngineUtil.GetAvailableSpace(backupDrive) < Resource.RemainingSpaceLimit + neededBackupSpace + Resource.RequiredBufferSpace)
            {
                _session.Log("Space requirements not met");
                return false;
            }
            if (EngineUtil.GetAvailableSpace() < Resource.RemainingSpaceLimit + neededSpace + Resource.RequiredBufferSpace)
            {
                _session.Log("Space requirements not met");
                return false;
            }
            _session.Log("Space requirement met");
            return true;
        }

        /// <summary>
        /// The copy keeps the bootstrapper's own file name and overwrites any earlier copy in the
        /// target folder.
        /// </summary>
        private async Task<string> CopyBootstrapperExe(string cachePath)
        {
            var bootstrapperExName = Path.GetFileName(_bootstrapperPath);

            var targetPath = Path.Combine(cachePath, bootstrapperExName);

            await FileCopyAsync(_bootstrapperPath, targetPath, true);

            return targetPath;
        }

        /// <summary>
        /// Path is CommonApplicationData\Package Cache\&lt;product code&gt;. It is used both for
        /// caching the bootstrapper and in UninstallString, so the two must stay the same.
        /// </summary>
        private string GetCachePath()
        {
            var commonAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var cachePath = Path.Combine(commonAppDataPath, @"Package Cache", _productCode);
            return cachePath;
        }

        /// <summary>
        /// Reads the InstallConfig JSON written by GetRegChanges. A missing uninstall key, or an
        /// empty or missing value, throws.
        /// </summary>
        private InstallConfiguration GetCurrentInstallConfig()
        {
            _session.Log("Start GetCurrentInstallConfig");
            var localMachine = Registry.LocalMachine;
            var appKey = localMachine.OpenSubKey(UNINSTALL_KEY + _productCode, true);

            if (appKey == null)
            {
                throw new Exception("Cannot find current install key");
            }

            var installConfigStr = (string)appKey.GetValue(INSTALLCONFIG_REGVALUENAME, "");
            if (string.IsNullOrEmpty(installConfigStr))
            {
                throw new Exception("Cannot find current install configuration");
            }

            var installConfig = JsonConvert.DeserializeObject<InstallConfiguration>(installConfigStr);
            _session.Log("End GetCurrentInstallConfig");
            return installConfig;
        }

        private async Task DeleteDirectoryAsync(string dir, bool writeToLog, string uniqBackupDir)
        {
            if (!Directory.Exists(dir))
            {
                return;
            }
            await EngineUtil.MoveDirectoryAsync(dir, uniqBackupDir, this);
        }

        #endregion
        #endregion
    }
}
