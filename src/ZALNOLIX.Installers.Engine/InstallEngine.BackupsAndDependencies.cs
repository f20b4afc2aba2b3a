/*
 * Backs up what the install will overwrite, then installs dependencies, as two phases of the
 * install engine's state machine. DoCreatingBackupsAsync copies each existing file or shortcut
 * targeted by a non-Add change into a BackupFiles folder under _tempPath, mirroring its root name
 * and relative path, and records the copy location in the change's BackupPath.
 * DoInstallingDependenciesAsync runs every dependency action that reports it will install. Both
 * check for cancellation before each item and report progress under their own section. Each
 * increments the shared _sectionsComplete counter once when it finishes, then returns the next
 * InstallState, or Reverting on cancel or failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Threading.Tasks;
using Newtonsoft.Json;
using IWshRuntimeLibrary;
using ZALNOLIX.Installers.Engine.Models;
using System.Linq;

namespace ZALNOLIX.Installers.Engine
{
    public partial class InstallEngine
    {
        #region Creating Backups

        private async Task<InstallState> DoCreatingBackupsAsync(InstallPlan plan)
        {
            // On success an Install plan moves on to installing its dependencies and any other plan
            // to Applying. Cancel and every failure return Reverting instead.
            var state = plan == InstallPlan.Install ? InstallState.InstallingDependencies : InstallState.Applying;

            _session.Log("Start DoCreatingBackupsAsync");

            try
            {
                // The backup root is kept in a field shared across the partial class, and
                // CreateDirectory does nothing if the folder already exists.
                _defaultBackupPath = Path.Combine(_tempPath, "BackupFiles");
                Directory.CreateDirectory(_defaultBackupPath);

                // Only file and shortcut changes are backed up, so other change kinds are neither
                // touched here nor counted in the section's action total.
                List<InstallChange> changes = _changeList.Where(c => c is FileChange || c is ShortcutChange).ToList();
                int actionCount = changes.Count;
                int actionsComplete = 0;

                foreach (var change in changes)
                {
                    var canceled = await IsCanceled();

                    if (canceled)
                    {
                        return InstallState.Reverting;
                    }

                    // An Add change has no earlier file to preserve, so it is marked Backedup
                    // without copying but still counts as one progress step.
                    if (change.ChangeType == InstallChangeType.Add)
                    {
                        // The post-increment reports the count before this item, so the first item
                        // of N shows 0 of N.
                        await ReportProgressAsync(new ProgressData
                        {
                            CurrentSection = BACKUP_SECTION,
                            SectionsComplete = _sectionsComplete,
                            SectionCount = _sectionCount,
                            CurrentAction = "",
                            SectionActionsComplete = actionsComplete++,
                            SectionActionCount = actionCount
                        }
                        );
                        change.State = InstallChangeState.Backedup;
                    }
                    else
                    {
                        //Try to back up the file
                        string targetFile;
                        if (change is FileChange)
                        {
                            targetFile = ((FileChange)change).TargetPath;
                        }
                        else
                        {
                            targetFile = ((ShortcutChange)change).ShortcutPath;
                        }

                        await ReportProgressAsync(new ProgressData
                        {
                            CurrentSection = BACKUP_SECTION,
                            SectionsComplete = _sectionsComplete,
                            SectionCount = _sectionCount,
                            CurrentAction = $"Backing up {targetFile}",
                            SectionActionsComplete = actionsComplete++,
                            SectionActionCount = actionCount
                        }
                        );

                        // A missing target is not an error: the change is marked Backedup with no
                        // BackupPath set, and the loop moves on.
                        if (!File.Exists(targetFile))
                        {
                            _session.Warning($"Unable to find file {targetFile} for backup");
                            change.State = InstallChangeState.Backedup;
                            continue;
                        }

                        var filename = Path.GetFileName(targetFile);
                        if (filename == null)
                        {
                            var msg = $"Could not extract filename from InstallChange during backup creation:  {targetFile}";
                            _session.Error(msg);
                            return InstallState.Reverting;
                        }

                        string backupFile;
                        if (change is FileChange)
                        {
                            var fc = ((FileChange)change);
                            // With RootName "App", TargetRelativePath "bin\x86" and file "a.dll",
                            // the copy goes to _tempPath\BackupFiles\App\bin\x86\a.dll. Mirroring
                            // the root and relative path keeps same-named files from different
                            // folders apart.
                            backupFile = Path.Combine(_defaultBackupPath, fc.RootName, fc.TargetRelativePath, filename);
                            fc.BackupPath = backupFile;
                        }
                        else
                        {
                            var fc = (ShortcutChange)change;
                            backupFile = Path.Combine(_defaultBackupPath, fc.RootName, fc.ShortcutRelativePath, filename);
                            fc.BackupPath = backupFile;
                        }

                        var backupDir = Path.GetDirectoryName(backupFile);
                        if (backupDir == null)
                        {
                            var msg = "Could not extract directory from InstallChange backup path during backup creation: " +
                                      $" {backupFile}";
                            _session.Error(msg);
                            return InstallState.Reverting;
                        }

                        if (!Directory.Exists(backupDir))
                            Directory.CreateDirectory(backupDir);

                        _session.Log($"Backing up {targetFile} to {backupFile}");
                        // State is set to Backedup only after the copy finishes, so an exception
                        // leaves the change in its earlier state while the catch returns
                        // Reverting.
                        await FileCopyAsync(targetFile, backupFile, false);
                        change.State = InstallChangeState.Backedup;
                    }
                }

                // The closing report marks all actions done and pre-increments the shared section
                // counter, so the section counts as complete only when the loop ends; every early
                // return skips this.
                await
                    ReportProgressAsync(new ProgressData
                    {
                        CurrentSection = BACKUP_SECTION,
                        SectionsComplete = ++_sectionsComplete,
                        SectionCount = _sectionCount,
                        CurrentAction = "",
                        SectionActionsComplete = actionCount,
                        SectionActionCount = actionCount
                    }
                    );
            }
            catch (Exception ex)
            {
                _session.Error(ex);
                return InstallState.Reverting;

            }

            _session.Log("End DoCreatingBackupsAsync");
            return state;


        }

        #endregion

        #region Installing Dependencies

        /// <summary>
        /// Returns Applying when every dependency that will install succeeds. There is no try/catch
        /// here, so exceptions thrown by an action reach the caller.
        /// </summary>
        private async Task<InstallState> DoInstallingDependenciesAsync()
        {
            var state = InstallState.Applying;

            _session.Log("Start DoInstallingDependenciesAsync");

            //Figure out the total number of action to take place and report it for the progress updates
            var actionCount = 0;
            // WillInstall is called once in this counting pass and again in the loop below, so the
            // progress total matches only if both calls give the same answer; for example, three
            // dependencies with two willing give an actionCount of 2.
            foreach (var engineAction in _dependencies)
            {
                if (await engineAction.WillInstall(InstallPlan.Install))
                {
                    actionCount++;
                }
            }

            int actionsComplete = 0;
            foreach (var engineAction in _dependencies)
            {
                // Cancellation is checked only between dependencies, not while an ExecuteAsync
                // call is running.
                var canceled = await IsCanceled();

                if (canceled)
                {
                    return InstallState.Reverting;
                }

                //Skip actions that will not be installed
                var willInstall = await engineAction.WillInstall(InstallPlan.Install);
                if (!willInstall)
                    continue;

                await ReportProgressAsync(new ProgressData
                {
                    CurrentSection = INSTALL_DEPENDENCIES_SECTION,
                    SectionsComplete = _sectionsComplete,
                    SectionCount = _sectionCount,
                    CurrentAction = $"Installing {engineAction.Name}",
                    SectionActionsComplete = actionsComplete++,
                    SectionActionCount = actionCount
                }
                );

                // A false result stops the loop, skips the remaining dependencies and the closing
                // progress report, and sends the engine to Reverting.
                if (!await engineAction.ExecuteAsync(InstallPlan.Install))
                {
                    return InstallState.Reverting;
                }
            }
            // As in the backup phase, the section counter is advanced only here, after every
            // dependency has run.
            await
                ReportProgressAsync(new ProgressData
                {
                    CurrentSection = INSTALL_DEPENDENCIES_SECTION,
                    SectionsComplete = ++_sectionsComplete,
                    SectionCount = _sectionCount,
                    CurrentAction = "",
                    SectionActionsComplete = actionCount,
                    SectionActionCount = actionCount
                }
                );

            _session.Log("End DoInstallingDependenciesAsync");
            return state;
        }

        #endregion
    }
}
