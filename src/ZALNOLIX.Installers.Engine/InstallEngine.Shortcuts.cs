/*
 * Applies shortcut changes for the install engine and records each one in the session's change
 * log. ApplyShortcutChangeAsync makes sure the shortcut's folder exists, then adds, replaces or
 * deletes the shortcut according to the change type. For removals it also collects parent folders
 * in a caller-supplied list. Blocking work such as writing shortcuts, reporting progress and
 * deleting files is wrapped in task-pool tasks so callers can await it. DeleteFileAsync can first
 * copy the file to a backup folder and then log the removal together with its backup path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ZALNOLIX.Installers.Engine.Models;

namespace ZALNOLIX.Installers.Engine
{
    public partial class InstallEngine
    {
        /// <summary>
        /// Returns false instead of throwing: any failure is logged to the session and leaves the
        /// change in the Changing state. Only a change that runs to completion reaches Changed, and
        /// only then is its log entry added.
        /// </summary>
        private async Task<bool> ApplyShortcutChangeAsync(ShortcutChange change, List<string> removeDirList)
        {
            try
            {
                change.State = InstallChangeState.Changing;
                var shortcutDirectory = Path.GetDirectoryName(change.ShortcutPath);
                // Creates the folder before writing so a shortcut under a new Start menu or
                // desktop subfolder can be saved.
                if (shortcutDirectory != null && !Directory.Exists(shortcutDirectory))
                {
                    CreateDirectory(shortcutDirectory, true);
                }

                switch (change.ChangeType)
                {
                    case InstallChangeType.Add:
                        _session.Log(string.Format("Creating shortcut file {0}", change.ShortcutPath));
                        await CreateShortcutAsync(change);
                        // The log entry is added only after the shortcut has been written, so a
                        // failed creation leaves no entry behind.
                        _session.ChangeLog.Add(new ChangeLogEntry
                        {
                            Type = ChangeLogEntryType.CreateFile,
                            Path = change.ShortcutPath
                        });
                        break;
                    case InstallChangeType.Modify:
                        _session.Log(string.Format("Creating shortcut file {0}", change.ShortcutPath));
                        // The existing shortcut is deleted first and then written again; the entry
                        // keeps the change's BackupPath so it can be linked to the earlier file.
                        await DeleteFileAsync(change.ShortcutPath, false, false);
                        await CreateShortcutAsync(change);
                        _session.ChangeLog.Add(new ChangeLogEntry
                        {
                            Type = ChangeLogEntryType.ModifiyFile,
                            Path = change.ShortcutPath,
                            BackupPath = change.BackupPath
                        });
                        break;
                    case InstallChangeType.Remove:
                        _session.Log(string.Format("Deleting shortcut file {0}", change.ShortcutPath));
                        var parentDirectory = Path.GetDirectoryName(change.ShortcutPath);
                        // Parent folders are stored upper-cased and only once, so paths that
                        // differ only in letter case count as one entry.
                        if (parentDirectory != null && !removeDirList.Contains(parentDirectory.ToUpperInvariant()))
                        {
                            removeDirList.Add(parentDirectory.ToUpperInvariant());
                        }
                        await DeleteFileAsync(change.ShortcutPath, false, false);
                        _session.ChangeLog.Add(new ChangeLogEntry
                        {
                            Type = ChangeLogEntryType.RemoveFile,
                            Path = change.ShortcutPath,
                            BackupPath = change.BackupPath
                        });
                        break;
                    default:
                        // An unknown change type is caught below and reported as a failure.
                        throw new ArgumentOutOfRangeException();
                }

                change.State = InstallChangeState.Changed;
            }
            catch (Exception ex)
            {
                _session.Error(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Moves the ReportProgress call onto a task-pool task.
        /// </summary>
        private async Task ReportProgressAsync(ProgressData progress)
        {
            await Task.Factory.StartNew(() =>
            {
                ReportProgress(progress);
                return true;
            });
        }

        /// <summary>
        /// Shortcut creation goes through COM, so it runs on a task-pool task instead of the
        /// caller's thread.
        /// </summary>
        private static async Task CreateShortcutAsync(ShortcutChange change)
        {
            await Task.Factory.StartNew(() =>
            {
                ShortcutUtils.CreateShortcut(change);
                return true;
            });
        }

        /// <summary>
        /// A non-empty uniqBackupDir turns on backup and logging: the file is copied into that
        /// folder under its own name before deletion. The removal is logged only if the file
        /// actually existed.
        /// </summary>
        private async Task DeleteFileAsync(string filePath, bool writeToLog, string uniqBackupDir)
        {
            var addToChangeLog = !string.IsNullOrEmpty(uniqBackupDir);
            var backupFilePath = "";
            if (addToChangeLog)
            {
                var fileName = Path.GetFileName(filePath);
                if (fileName != null)
                {
                    backupFilePath = Path.Combine(uniqBackupDir, fileName);
                }
                // The copy finishes before deletion starts, so the backup exists by the time the
                // original is removed.
                await FileCopyAsync(filePath, backupFilePath, writeToLog);
            }

            await Task.Factory.StartNew(() =>
            {
                if (writeToLog)
                {
                    _session.Log(string.Format("Deleting file {0}", filePath));
                }
                // A file that is already gone is skipped without error and gets no change-log
                // entry.
                if (File.Exists(filePath))
                {
                    var attributes = File.GetAttributes(filePath);
                    if (attributes.HasFlag(FileAttributes.ReadOnly))
                    {
                        attributes &= ~FileAttributes.ReadOnly;
                        File.SetAttributes(filePath, attributes);
                    }
                    File.Delete(filePath);
                    if (addToChangeLog)
                    {
                        _session.ChangeLog.Add(new ChangeLogEntry
                        {
                            Type = ChangeLogEntryType.RemoveFile,
                            Path = filePath,
                            BackupPath = backupFilePath
                        });
                    }
                }
            });
        }
    }
}
