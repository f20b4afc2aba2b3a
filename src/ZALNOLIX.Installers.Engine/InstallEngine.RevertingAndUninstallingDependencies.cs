/*
 * Undoes the changes of a failed or canceled run and removes dependencies, as two async engine
 * states that each return the InstallState to move to next. DoRevertingAsync walks the session's
 * change log from newest to oldest. It undoes each file, directory, registry or custom entry,
 * reports progress under the reverting section and then hands over to RemovingBackups.
 * DoUninstallingDependenciesAsync removes every dependency that says it will uninstall, in reverse
 * list order, and hands over to Finished. Both methods read and write the shared _sectionsComplete
 * and _sectionCount fields used by the progress reports, and DoRevertingAsync also sets the
 * _failed and _reverted fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using ZALNOLIX.Installers.Engine.Models;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using IWshRuntimeLibrary;

namespace ZALNOLIX.Installers.Engine
{
    public partial class InstallEngine: IInstallEngine
    {
        /// <summary>
        /// Undoes every change log entry, logging each failure instead of stopping, and always
        /// returns RemovingBackups once the plan is recognised.
        /// </summary>
        private async Task<InstallState> DoRevertingAsync(InstallPlan plan)
        {
            // Any plan other than Install or Update gets the "uninstallation" caption, so Remove
            // reads "An error has occured during uninstallation."
            var failureCaption = plan == InstallPlan.Install ? "installation" : (plan == InstallPlan.Update ? "update" : "uninstallation");

            // A canceled run skips this error box and leaves _failed unset, and the user gets a
            // warning after reverting instead.
            if (!_canceled)
            {
                // MessageBox.Show is modal, so no entry is undone until the user clicks OK.
                MessageBox.Show(
                    string.Format("An error has occured during {0}.  {1}",
                        failureCaption,
                        "Any changes to your system will now be reverted."),
                        "Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                _failed = true;
            }

            _session.Log("Start DoRevertingAsync");
            // Taken once before the loop, this count is the denominator of every reverting report,
            // including entries that later fail.
            var reversionActionCount = _session.ChangeLog.Count;
            int revertActionsCompleted = 0;
            // Set before any entry is undone, so it stays true even if every undo fails.
            _reverted = true;

            switch (plan)
            {
                case InstallPlan.Install:
                case InstallPlan.Update:
                    // Overall progress is set to a fixed offset from the end of the section list,
                    // not to the section where the run stopped. A removal leaves one more section
                    // outstanding. With the counts Go sets, an install shows 5 of 7 complete, an
                    // update 4 of 6 and a removal 4 of 7.
                    _sectionsComplete = _sectionCount - 2;
                    break;

                case InstallPlan.Remove:
                    _sectionsComplete = _sectionCount - 3;
                    break;

                // An unrecognised plan throws here with no catch in this method, after the flags
                // are set but before any entry is undone.
                default:
                    throw new ArgumentOutOfRangeException("plan", plan, null);
            }
            
            // Newest entries are undone first. A file written into a directory the run created is
            // deleted before that directory is. A value modified twice gets its second backup
            // restored first and its first backup last, which leaves the original data in place.
            for (var i = _session.ChangeLog.Count - 1; i >= 0; --i)
            {
                var entry = _session.ChangeLog[i];

                // Each entry has its own try, so one failed undo is logged through _session.Error
                // and the loop moves on to the next entry.
                try
                {
                    switch (entry.Type)
                    {
                        case ChangeLogEntryType.CreateDirectory:
                            // The post-increment reports the count before this action runs, so
                            // with 3 entries the reports read 0, 1 and 2 of 3, each naming the
                            // action about to run.
                            await ReportProgressAsync(new ProgressData
                            {
                                CurrentSection = REVERTING_SECTION,
                                SectionsComplete = _sectionsComplete,
                                SectionCount = _sectionCount,
                                CurrentAction = string.Format("Deleting directory {0}", entry.Path),
                                SectionActionsComplete = revertActionsCompleted++,
                                SectionActionCount = reversionActionCount
                            });

                            await DeleteDirectoryAsync(entry.Path, true, false);

                            break;

                        case ChangeLogEntryType.RemoveDirectory:
                            await ReportProgressAsync(new ProgressData
                            {
                                CurrentSection = REVERTING_SECTION,
                                SectionsComplete = _sectionsComplete,
                                SectionCount = _sectionCount,
                                CurrentAction = string.Format("Creating directory {0}", entry.Path),
                                SectionActionsComplete = revertActionsCompleted++,
                                SectionActionCount = reversionActionCount
                            });

                            // Directory.CreateDirectory runs on a separate task and does not fail
                            // when the directory already exists.
                            await Task.Factory.StartNew(() => Directory.CreateDirectory(entry.Path));
                            break;

                        case ChangeLogEntryType.CreateFile:
                            await ReportProgressAsync(new ProgressData
                            {
                                CurrentSection = REVERTING_SECTION,
                                SectionsComplete = _sectionsComplete,
                                SectionCount = _sectionCount,
                                CurrentAction = string.Format("Deleting file {0}", entry.Path),
                                SectionActionsComplete = revertActionsCompleted++,
                                SectionActionCount = reversionActionCount
                            });
                            await DeleteFileAsync(entry.Path, true, false);
                            break;

                        case ChangeLogEntryType.ModifiyFile:
                        case ChangeLogEntryType.RemoveFile:
                            await ReportProgressAsync(new ProgressData
                            {
                                CurrentSection = REVERTING_SECTION,
                                SectionsComplete = _sectionsComplete,
                                SectionCount = _sectionCount,
                                CurrentAction = string.Format("Rerverting file {0}", entry.Path),
                                SectionActionsComplete = revertActionsCompleted++,
                                SectionActionCount = reversionActionCount
                            });

                            // Modified and removed files are both undone the same way, by copying
                            // the saved copy at BackupPath back to the original path.
                            await FileCopyAsync(entry.BackupPath, entry.Path, true);
                            break;

                        case ChangeLogEntryType.CreateRegKey:
                            {
                                // Registry undos are also written to the session log, while file
                                // and directory undos only appear in progress reports.
                                var currentAction = string.Format("Deleting Registry Key {0}\\{1}", entry.BaseKey.Name, entry.SubKey);
                                _session.Log(currentAction);
                                await ReportProgressAsync(new ProgressData
                                {
                                    CurrentSection = REVERTING_SECTION,
                                    SectionsComplete = _sectionsComplete,
                                    SectionCount = _sectionCount,
                                    CurrentAction = currentAction,
                                    SectionActionsComplete = revertActionsCompleted++,
                                    SectionActionCount = reversionActionCount
                                });

                                // DeleteSubKeyTree removes the key with all its subkeys and
                                // values, and it throws when the key no longer exists. The outer
                                // catch logs that and moves on.
                                entry.BaseKey.DeleteSubKeyTree(entry.SubKey);
                                break;
                            }

                        case ChangeLogEntryType.CreateRegValue:
                            {
                                var currentAction = string.Format("Deleting Registry Value {0} at {1}\\{2}", entry.RegValueName, entry.BaseKey.Name, entry.SubKey);
                                _session.Log(currentAction);
                                await ReportProgressAsync(new ProgressData
                                {
                                    CurrentSection = REVERTING_SECTION,
                                    SectionsComplete = _sectionsComplete,
                                    SectionCount = _sectionCount,
                                    CurrentAction = currentAction,
                                    SectionActionsComplete = revertActionsCompleted++,
                                    SectionActionCount = reversionActionCount
                                });
                                // The key is opened writable. OpenSubKey returns null when the key
                                // is gone, and then there is no value to delete.
                                using (var regKey = entry.BaseKey.OpenSubKey(entry.SubKey, true))
                                {
                                    if (regKey != null)
                                    {
                                        // DeleteValue throws when the value is already absent,
                                        // which the outer catch logs.
                                        regKey.DeleteValue(entry.RegValueName);
                                    }
                                }
                                break;
                            }

                        case ChangeLogEntryType.RemoveRegKey:
                            {
                                var currentAction = string.Format("Creating Registry Key {0}\\{1}", entry.BaseKey.Name, entry.SubKey);
                                _session.Log(currentAction);
                                await ReportProgressAsync(new ProgressData
                                {
                                    CurrentSection = REVERTING_SECTION,
                                    SectionsComplete = _sectionsComplete,
                                    SectionCount = _sectionCount,
                                    CurrentAction = currentAction,
                                    SectionActionsComplete = revertActionsCompleted++,
                                    SectionActionCount = reversionActionCount
                                });
                                // CreateSubKey opens the key if it exists or creates it. The
                                // null-conditional Close releases the handle and skips a null
                                // result.
                                entry.BaseKey.CreateSubKey(entry.SubKey)?.Close();
                                break;
                            }

                        case ChangeLogEntryType.ModifyRegValue:
                        case ChangeLogEntryType.RemoveRegValue:
                            {
                                var currentAction = string.Format("Reverting Registry Value {0} at {1}\\{2}", entry.RegValueName, entry.BaseKey.Name, entry.SubKey);
                                _session.Log(currentAction);
                                await ReportProgressAsync(new ProgressData
                                {
                                    CurrentSection = REVERTING_SECTION,
                                    SectionsComplete = _sectionsComplete,
                                    SectionCount = _sectionCount,
                                    CurrentAction = currentAction,
                                    SectionActionsComplete = revertActionsCompleted++,
                                    SectionActionCount = reversionActionCount
                                });
                                // A missing key leaves the value unrestored without any error
                                // being logged.
                                using (var regKey = entry.BaseKey.OpenSubKey(entry.SubKey, true))
                                {
                                    if (regKey != null)
                                    {
                                        // Writes the data saved in RegValueData back under the
                                        // same name, for both a modified and a removed value.
                                        SetRegValue(regKey, entry.RegValueName, entry.RegValueData);
                                    }
                                }
                                break;
                            }

                        case ChangeLogEntryType.Custom:
                            // This inner try logs a custom revert's exception itself, so the outer
                            // catch is not reached for custom entries.
                            try
                            {
                                var currentAction = string.Format("Reverting {0}", entry.OriginatingCustomAction);
                                _session.Log(currentAction);
                                await ReportProgressAsync(new ProgressData
                                {
                                    CurrentSection = REVERTING_SECTION,
                                    SectionsComplete = _sectionsComplete,
                                    SectionCount = _sectionCount,
                                    CurrentAction = currentAction,
                                    SectionActionsComplete = revertActionsCompleted++,
                                    SectionActionCount = reversionActionCount
                                });

                                // The revert function receives the session and returns false on
                                // failure. That result is only logged and does not stop the
                                // remaining entries.
                                var success = await entry.CustomRevertFunction(_session);

                                if (!success)
                                {
                                    _session.Error(string.Format("Error occured during the reversion of custom action {0}",
                                        entry.OriginatingCustomAction));
                                }
                            }
                            catch (Exception ex)
                            {
                                _session.Error(ex);
                            }

                            break;

                        default:
                            // Thrown inside the per-entry try, so an unknown entry type is logged
                            // and skipped rather than ending the revert.
                            throw new ArgumentOutOfRangeException();
                    }
                }
                catch (Exception ex)
                {
                    _session.Error(ex);
                }
            }

            // The final report always shows every reverting action as complete, however many
            // failed.
            await ReportProgressAsync(new ProgressData
            {
                CurrentSection = REVERTING_SECTION,
                SectionsComplete = _sectionsComplete,
                SectionCount = _sectionCount,
                CurrentAction = "",
                SectionActionsComplete = reversionActionCount,
                SectionActionCount = reversionActionCount
            });

            _session.Log("End DoRevertingAsync");
            // For a canceled run this warning appears only after all entries have been processed.
            if (_canceled)
            {
                MessageBox.Show(
                    string.Format("Operation canceled.  {0}",
                        "Any changes to your system will now be reverted."),
                        "Warning",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
            }
            // The next state is RemovingBackups whether or not any undo failed.
            return InstallState.RemovingBackups;
        }

        /// <summary>
        /// Removes dependencies with the Remove plan, counting only those that will uninstall, and
        /// always returns Finished.
        /// </summary>
        private async Task<InstallState> DoUninstallingDependenciesAsync()
        {
            _session.Log("Start DoUninstallingDependenciesAsync");

            var dependencesToUninstall = new List<IInstallEngineAction>();
            int dependenciesToUninstallCount = 0;

            // Walks the dependency list backwards, so for [A, B, C] the removal order is C, B, A.
            for (var i = _dependencies.Count - 1; i >= 0; --i)
            {
                dependencesToUninstall.Add(_dependencies[i]);
                // WillUninstall is asked here only to size the progress count, and it is asked
                // again for each dependency in the loop below.
                if (await _dependencies[i].WillUninstall(InstallPlan.Remove)) dependenciesToUninstallCount++;
            }

            int uninstallActionsCompleted = 0;

            foreach (var dependency in dependencesToUninstall)
            {
                var willUninstall = await dependency.WillUninstall(InstallPlan.Remove);

                // Dependencies that will not uninstall are skipped without a report and do not
                // advance the action count.
                if (!willUninstall) continue;

                // As in reverting, the post-increment makes the first report read 0 of the count.
                // With three dependencies of which two will uninstall, the reports read 0 of 2 and
                // 1 of 2.
                await ReportProgressAsync(new ProgressData
                {
                    CurrentSection = UNINSTALL_DEPENDENCIES_SECTION,
                    SectionsComplete = _sectionsComplete,
                    SectionCount = _sectionCount,
                    CurrentAction = string.Format("Uninstalling {0}", dependency.Name),
                    SectionActionsComplete = uninstallActionsCompleted++,
                    SectionActionCount = dependenciesToUninstallCount
                });

                // A false result is logged as an error and the loop continues with the next
                // dependency. An exception here is not caught in this method.
                var result = await dependency.ExecuteAsync(InstallPlan.Remove);

                if (!result)
                {
                    _session.Error(string.Format("Unabled to uninstall dependency {0}", dependency.Name));
                }
            }

            // The pre-increment stores the new value in the field and reports that same value, so
            // a count of 4 becomes 5 in both. This marks the dependency section as done.
            await ReportProgressAsync(new ProgressData
            {
                CurrentSection = UNINSTALL_DEPENDENCIES_SECTION,
                SectionsComplete = ++_sectionsComplete,
                SectionCount = _sectionCount,
                CurrentAction = "",
                SectionActionsComplete = dependenciesToUninstallCount,
                SectionActionCount = dependenciesToUninstallCount
            });

            _session.Log("End DoUninstallingDependenciesAsync");

            // The next state is Finished even when some dependencies failed to uninstall.
            return InstallState.Finished;
        }
    }
}
