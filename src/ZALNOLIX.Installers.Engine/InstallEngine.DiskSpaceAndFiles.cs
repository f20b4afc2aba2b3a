/*
 * Estimates disk space before an install, caches the bootstrapper, deletes directory trees with
 * optional backup, and applies single file changes while recording ChangeLog entries.
 * CheckDiskSpaceAsync builds per-drive byte totals in one SystemSpaceReq from file changes,
 * registered apply actions, dependencies and the installer cache, then compares each total with
 * free space. ApplyFileChangeAsync copies or deletes a target, moves the change's State forward
 * and adds the parent folders of removed files to a list the caller owns. DeleteDirectoryAsync
 * works bottom-up and mirrors the tree into a backup folder when one is given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using IWshRuntimeLibrary;
using File = System.IO.File;

using ZALNOLIX.Installers.Engine.Models;

using Newtonsoft.Json;

namespace ZALNOLIX.Installers.Engine
{
    public partial class InstallEngine
    {
        /// <remarks>
        /// Can be called by a background thread so it blocks the thread while the operation
        /// is paused and then reports whether it was canceled.
        /// </remarks>
        private async Task<bool> ResumeActionAsync()
        {
            // The wait runs on a pool thread so the caller awaits instead of blocking; the loop
            // spins until another thread clears _paused.
            return await Task.Factory.StartNew(() =>
            {
                while (_paused)
                {
                }
                // _canceled is read only after the pause ends, so the caller learns whether to
                // stop.
                return _canceled;
            });
        }

        /// <summary>
        /// Checks that enough space is available on the drives for the installation.
        /// </summary>
        /// <param name="plan"></param>
        /// <param name="changeList"></param>
        /// <returns></returns>
        private async Task<bool> CheckDiskSpaceAsync(
          InstallPlan plan,
          IEnumerable<InstallChange> changeList)
        {
            this._session.Log("Start CheckDiskSpace");
            SystemSpaceReq req = new SystemSpaceReq();
            this._session.Log("Start checking disk space for ChangeList");
            // Only FileChange entries count here; other change kinds add nothing to the totals.
            foreach (FileChange change in changeList.OfType<FileChange>())
            {
                // A missing target or source counts as zero bytes.
                long targetLength = 0;
                if (File.Exists(change.TargetPath))
                {
                    targetLength = new FileInfo(change.TargetPath).Length;
                }
                long sourceLength = 0;
                if (File.Exists(change.SourcePath))
                {
                    sourceLength = new FileInfo(change.SourcePath).Length;
                }
                // Add and Modify charge the net growth to the target's drive root: replacing a 3
                // MB file with a 5 MB source charges 2 MB, and a smaller source passes a negative
                // amount.
                if (change.ChangeType == InstallChangeType.Add || change.ChangeType == InstallChangeType.Modify)
                {
                    string directoryRoot = Directory.GetDirectoryRoot(change.TargetPath);
                    req.IncDrive(directoryRoot, (sourceLength - targetLength));
                }
                // Modify and Remove charge the full current target length to BackupDrive, so a
                // Modify counts on both drives.
                if (change.ChangeType == InstallChangeType.Modify || change.ChangeType == InstallChangeType.Remove)
                {
                    req.IncDrive(this.BackupDrive, targetLength);
                }
            }
            this._session.Log("End checking disk space for ChangeList");
            // Only actions whose Plans include this plan are asked; each callback may add to req,
            // and the first false result ends the check before any later action is asked.
            foreach (ApplyAction item in this._beforeApplyActions.Where(ca => ca.Plans.Contains(plan) && ca.SpaceRequiredFunc != null))
            {
                this._session.Log($"Start checking disk space for {item.Name}");
                if (!await item.SpaceRequiredFunc(this._session, req))
                {
                    return false;
                }
                this._session.Log($"End checking disk space for {item.Name}");
            }
            foreach (ApplyAction applyaction in this._afterApplyActions.Where(ca => ca.Plans.Contains(plan) && ca.SpaceRequiredFunc != null))
            {
                this._session.Log($"Start checking disk space for {applyaction.Name}");
                if (!await applyaction.SpaceRequiredFunc(this._session, req))
                {
                    return false;
                }
                this._session.Log($"End checking disk space for {applyaction.Name}");
            }
            // Dependencies are counted only for the Install plan.
            if (plan == InstallPlan.Install)
            {
                foreach (IInstallEngineAction dependency in this._dependencies.Where(dep => dep.SpaceRequiredFunc != null))
                {
                    this._session.Log($"Start checking disk space for {dependency.Name}");
                    if (!await dependency.SpaceRequiredFunc(this._session, req))
                    {
                        return false;
                    }
                    this._session.Log($"End checking disk space for {dependency.Name}");
                }
            }
            this._session.Log("Start checking cached installer disk space");
            string cachePath = this.GetCachePath();
            long cacheSize = EngineUtil.GetDirectorySize(cachePath);
            long installerSize = EngineUtil.GetFileSize(this._bootstrapperPath);
            string cacheRoot = Directory.GetDirectoryRoot(cachePath);
            // The cached installer takes the place of the current cache contents, so the installer
            // size minus the current cache size is charged to the cache drive.
            req.IncDrive(cacheRoot, (installerSize - cacheSize));
            this._session.Log("End checking cached installer disk space");
            this._session.Log("Start calculating available disk space");
            foreach (string drive in req.GetDrives())
            {
                DriveInfo driveInfo = new DriveInfo(drive);
                long driveReq = req.GetDriveReq(drive);
                // The test is strict: 100 MB free against a 100 MB requirement gives zero and
                // fails.
                if (driveInfo.AvailableFreeSpace - driveReq <= 0)
                {
                    // Divides by 1024 × 1024, so 52428800 bytes shows as 50.0 MB.
                    double driveReqMb = driveReq / 1048576.0;
                    string message = $"Insufficient disk space: Installation requires {driveReqMb:0.0} MB of space on drive {drive}.";
                    // The first drive that falls short shows a modal message, logs the error and
                    // ends the check.
                    MessageBox.Show(message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    this._session.Error(message);
                    return false;
                }
            }
            this._session.Log("End calculating available disk space");
            this._session.Log("End CheckDiskSpace");
            return true;
        }

        /// <summary>
        /// Copies bootstrapper to cache
        /// </summary>
        /// <returns>the cache path</returns>
        private async Task<string> CacheBootstrapperAsync(string cachePath)
        {
            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(cachePath);
            FileInfo bootstrapper = new FileInfo(this._bootstrapperPath);
            string destFileName = Path.Combine(cachePath, bootstrapper.Name);
            // Any earlier cached copy is deleted before the new copy is made.
            if (File.Exists(destFileName))
            {
                File.Delete(destFileName);
            }
            await FileCopyAsync(this._bootstrapperPath, destFileName, true);
            // Returns the same path it was given.
            return cachePath;
        }

        /// <summary>
        /// Deletes a directory and all its children.
        /// </summary>
        /// <remarks>
        /// This method handles deletion in the following order:
        /// 1. Files in the root, copied to the backup location first if one is given.
        /// 2. Folders in the root.
        /// 3. Finally root directory.
        /// </remarks>
        private async Task DeleteDirectoryAsync(
          string dir,
          bool writeToLog = true,
          string uniqBackupDir = "")
        {
            // A backup folder also turns on RemoveDirectory entries in the ChangeLog.
            bool addToChangeLog = !string.IsNullOrEmpty(uniqBackupDir);
            DirectoryInfo directoryInfo = new DirectoryInfo(dir);
            // Thumbs.db is matched without regard to case and is neither backed up nor deleted one
            // file at a time.
            var files = directoryInfo.GetFiles("*.*").Where(file => file.Name.ToUpperInvariant() != "THUMBS.DB");
            foreach (FileInfo file in files)
            {
                string sourcePath = file.FullName;
                if (addToChangeLog)
                {
                    string destinationPath = Path.Combine(uniqBackupDir, file.Name);
                    // The file is copied before it is deleted, so the backup holds its content.
                    await FileCopyAsync(sourcePath, destinationPath, writeToLog);
                }
                await DeleteFileAsync(sourcePath, writeToLog, uniqBackupDir);
            }
            foreach (DirectoryInfo subDirectory in directoryInfo.GetDirectories())
            {
                // The backup subfolder takes the source folder's name and is created before
                // recursing so nested files have a place to go; with no backup an empty string is
                // passed, so the recursion skips backup too.
                string subDirectoryBackupDir = addToChangeLog ? Path.Combine(uniqBackupDir, subDirectory.Name) : "";
                if (addToChangeLog) Directory.CreateDirectory(subDirectoryBackupDir);
                await DeleteDirectoryAsync(subDirectory.FullName, writeToLog, subDirectoryBackupDir);
            }
            // The root is deleted last; because recursion finishes first, child RemoveDirectory
            // entries enter the ChangeLog before the parent's.
            await Task.Factory.StartNew(() =>
            {
                if (writeToLog)
                {
                    this._session.Log(string.Format("Deleting directory {0}", dir));
                }
                // The files and subfolders are gone by now. Recursive, so a leftover Thumbs.db does
                // not block the delete.
                Directory.Delete(dir, true);
                if (addToChangeLog)
                {
                    this._session.ChangeLog.Add(new ChangeLogEntry()
                    {
                        Type = ChangeLogEntryType.RemoveDirectory,
                        Path = dir
                    });
                }
            });
        }

        private async Task<bool> ApplyFileChangeAsync(FileChange change, List<string> removeDirList)
        {
            try
            {
                // State is set to Changing before any work; if an exception is thrown it stays
                // Changing.
                change.State = InstallChangeState.Changing;
                string directoryName = Path.GetDirectoryName(change.TargetPath);
                // GetDirectoryName returns null for a root path, which skips folder creation and
                // removal tracking.
                if (directoryName != null && !Directory.Exists(directoryName))
                {
                    // A missing parent folder is created first and owned, so it is removed on
                    // uninstall.
                    this.CreateDirectory(directoryName, writeToLog: true);
                }
                switch (change.ChangeType)
                {
                    case InstallChangeType.Add:
                    case InstallChangeType.Modify:
                        // Add and Modify both copy the source over the target, with logging.
                        await this.FileCopyAsync(change.SourcePath, change.TargetPath, true);
                        // Add records an empty BackupPath because nothing existed before; Modify
                        // records change.BackupPath.
                        this._session.ChangeLog.Add(new ChangeLogEntry()
                        {
                            Type = (change.ChangeType == InstallChangeType.Add) ? ChangeLogEntryType.CreateFile : ChangeLogEntryType.ModifiyFile,
                            Path = change.TargetPath,
                            BackupPath = (change.ChangeType == InstallChangeType.Add) ? "" : change.BackupPath
                        });
                        break;
                    case InstallChangeType.Remove:
                        await this.DeleteFileAsync(change.TargetPath, true, false);
                        // Folders are stored in upper case, so a folder written with a different
                        // case is added only once.
                        if (directoryName != null && !removeDirList.Contains(directoryName.ToUpperInvariant()))
                        {
                            removeDirList.Add(directoryName.ToUpperInvariant());
                        }
                        this._session.ChangeLog.Add(new ChangeLogEntry()
                        {
                            Type = ChangeLogEntryType.RemoveFile,
                            Path = change.TargetPath,
                            BackupPath = change.BackupPath
                        });
                        break;
                    default:
                        // Any other change type throws here, is caught below and gives false.
                        throw new ArgumentOutOfRangeException();
                }
                change.State = InstallChangeState.Changed;
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions are logged through the session and reported as false rather than
                // passed to the caller.
                this._session.Error(ex);
                return false;
            }
        }
    }
}
