/*
 * Adds the InstallEngine's file helpers and its main run loop. Go marks the engine as started and
 * then runs a state machine: each Do* step does its work and returns the next InstallState until
 * Finished is reached. The file helpers check _started, so they only work while Go is running.
 * FileCopyAsync and FileMoveAsync do their blocking file I/O on a task started by
 * Task.Factory.StartNew. The delete wrappers first decide on a backup directory and then pass it
 * to their overloads.
 */
using ZALNOLIX.Installers.Engine.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using IWshRuntimeLibrary;

namespace ZALNOLIX.Installers.Engine
{
    public partial class InstallEngine
    {
        public async Task FileCopyAsync(string sourcePath, string targetPath, bool writeToLog)
        {
            // _started is only true while Go is running, so calling this from outside a run throws
            // before any file is touched.
            if (!this._started)
            {
                throw new Exception("Call made to InstallEngine.FileCopyAsync while the engine was not running");
            }
            await Task.Factory.StartNew((() =>
            {
              if (writeToLog)
                this._session.Log(string.Format("Copying file {0} to {1}", sourcePath, targetPath));

              
              // The read-only flag is cleared first because File.Create cannot truncate a
              // read-only file; a read-only target would make the copy fail.
              if (File.Exists(targetPath))
              {
                FileAttributes attributes = File.GetAttributes(targetPath);
                if (attributes.HasFlag(FileAttributes.ReadOnly))
                {
                  attributes &= ~FileAttributes.ReadOnly;
                  File.SetAttributes(targetPath, attributes);
                }
              }

              using (FileStream fileStream = File.Open(sourcePath, FileMode.Open, FileAccess.Read))
              {
                // File.Create truncates an existing target, so the copy replaces the file's old
                // contents completely.
                using (FileStream destination = File.Create(targetPath))
                  fileStream.CopyTo(destination);
              }
            }));
        }

        public async Task FileMoveAsync(string sourcePath, string targetPath, bool writeToLog)
        {
            if (!this._started)
            {
                throw new Exception("Call made to InstallEngine.FileMoveAsync while the engine was not running");
            }
            await Task.Factory.StartNew((() => 
            {
                if (writeToLog)
                    this._session.Log(string.Format("Moving file {0} to {1}", sourcePath, targetPath));

                
                // File.Move throws if the destination exists, so any existing target is first made
                // writable and deleted.
                if (File.Exists(targetPath))
                {
                  FileAttributes attributes = File.GetAttributes(targetPath);
                  if (attributes.HasFlag(FileAttributes.ReadOnly))
                  {
                    attributes &= ~FileAttributes.ReadOnly;
                    File.SetAttributes(targetPath, attributes);
                  }
                  File.Delete(targetPath);
                }
                File.Move(sourcePath, targetPath);
            }));
        }

        /// <summary>
        /// Attempts to delete a file.
        /// </summary>
        /// <param name="addToChangeLog">
        /// If set to true, the file will also be copied to a temporary
        /// directory to enable restoration if the install is reverted.</param>
        public async Task DeleteFileAsync(string filePath, bool writeToLog, bool addToChangeLog = true)
        {
            if (!this._started)
            {
              throw new Exception("Call made to InstallEngine.DeleteFileAsync while the engine was not running");
            }
            // When addToChangeLog is false, no backup directory is generated and backupDir keeps
            // this initial value.
            string backupDir = "";
            if (addToChangeLog)
              backupDir = GenerateUniqueBackupDir(null);
            // The third argument is a string, so this calls the overload that takes a backup
            // directory rather than this method.
            await this.DeleteFileAsync(filePath, writeToLog, backupDir);
        }

        /// <summary>
        /// Attempts to delete a directory and all files and directories within it.
        /// </summary>
        /// <param name="addToChangeLog">
        /// If set to true, the files will also be copied to a temporary
        /// directory to enable restoration if the install is reverted.</param>
        public async Task DeleteDirectoryAsync(string dir, bool writeToLog, bool addToChangeLog = true)
        {
            if (!this._started)
                throw new Exception("Call made to InstallEngine.DeleteDirectoryAsync while the engine was not running");

            string backupDir = "";
            
            if (addToChangeLog)
                backupDir = GenerateUniqueBackupDir(null);
            
            // Like DeleteFileAsync, this passes the chosen backup directory to the overload that
            // does the actual work.
            await this.DeleteDirectoryAsync(dir, writeToLog, backupDir);
        }

        /// <summary>
        /// Manages the progress and control flow of the engine
        /// </summary>
        public async Task Go(
          InstallPlan plan,
          List<InstallChange> changeList,
          InstallConfiguration installConfigForReg)
        {
            this._state = InstallState.Initializing;
            // _started is set before the loop so the file helpers accept calls made by the Do*
            // steps during this run.
            this._started = true;
            this._config = installConfigForReg;
            // Sets how many progress sections this plan has; for example, Update gives 6. A plan
            // value not listed here leaves _sectionCount as it was.
            switch (plan)
            {
              case InstallPlan.Install:
                this._sectionCount = 7;
                break;
              case InstallPlan.Update:
                this._sectionCount = 6;
                break;
              case InstallPlan.Remove:
                this._sectionCount = 7;
                break;
            }
            this._sectionsComplete = 0;
            try
            {
                // Each pass handles the current state, and the value returned by its handler
                // becomes the next state. The loop ends only when a handler returns Finished.
                while (this._state != InstallState.Finished)
                {
                    // Subscribers are told about each state before it runs. Because the loop exits
                    // on Finished, no event is raised for Finished itself.
                    if (this.OnEngineStateChange != null)
                    this.OnEngineStateChange(this, new EngineStateChangeEventArgs(this._state));
                    switch (this._state)
                    {
                      case InstallState.Initializing:
                        this._state = await this.DoInitializingAsync(plan, changeList);
                        break;
                      case InstallState.ExecutingBeforeApplyActions:
                        this._state = await this.DoExecutingBeforeApplyActionsAsync(plan);
                        break;
                      case InstallState.CreatingBackups:
                        this._state = await this.DoCreatingBackupsAsync(plan);
                        break;
                      case InstallState.InstallingDependencies:
                        this._state = await this.DoInstallingDependenciesAsync();
                        break;
                      case InstallState.Applying:
                        this._state = await this.DoApplyingAsync();
                        break;
                      case InstallState.ExecutingAfterApplyActions:
                        this._state = await this.DoExecutingAfterApplyActionsAsync(plan);
                        break;
                      case InstallState.ModifyingUninstallKey:
                        this._state = await this.DoModifyingUninstallKey(plan);
                        break;
                      case InstallState.RemovingBackups:
                        this._state = await this.DoRemovingBackupsAsync(plan);
                        break;
                      case InstallState.Reverting:
                        this._state = await this.DoRevertingAsync(plan);
                        break;
                      case InstallState.UninstallingDependencies:
                        this._state = await this.DoUninstallingDependenciesAsync();
                        break;
                      case InstallState.Finished:
                        break;
                      default:
                        // This exception is caught below and passed to _session.Error, like any
                        // other exception from a step.
                        throw new ArgumentOutOfRangeException();
                    }
                }
                // DoFinalizingAsync only runs if the loop ends normally. If any step throws, the
                // catch block skips it.
                await this.DoFinalizingAsync(plan);
            }
            catch (Exception ex)
            {
                this._session.Error(ex);
            }
            // Runs whether the loop ends normally or through the catch block, so the file helpers
            // reject calls once the run is over.
            this._started = false;
        }
        
        private async Task<InstallState> DoInitializingAsync(
            InstallPlan plan,
            List<InstallChange> changeList)
        {
            // Any plan other than Install or Update is logged as "Uninstallation".
            this._session.Log(string.Format("Start {0}", plan == InstallPlan.Install ? "Installation" : (plan == InstallPlan.Update ? "Update" : "Uninstallation")));
            // If the disk space check fails, the run ends at once: Finished stops the loop, and
            // _session.Plan and _changeList are never set for this run.
            if (!await this.CheckDiskSpaceAsync(plan, changeList))
              return InstallState.Finished;
            this._session.Log("Start DoInitializingAsync");
            this._session.Plan = plan;
            this._changeList = changeList;
            this._session.Log("End DoInitializingAsync");
            // The plan and change list are stored before this state is returned, so later steps
            // can read them.
            return InstallState.ExecutingBeforeApplyActions;
        }
    }
}
