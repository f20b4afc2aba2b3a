using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ZALNOLIX.Installers.Engine.Models;
using Microsoft.Win32;

namespace ZALNOLIX.Installers.Engine
{
	public partial class InstallEngine
	{
		/// <summary>
		/// Removes backup folders generated during an install at the end of any install that is not reverting. A failure to remove backups will not result
		/// in the install reverting
		/// </summary>
		/// <returns>InstallState.UninstallingDependencies for a <paramref name="plan"/> of Remove that was not reverted, otherwise InstallState.Finished</returns>
		private async Task<InstallState> DoRemovingBackupsAsync(InstallPlan plan)
		{
			if (!_reverted)
			{
			  _sectionsComplete++;
			}

			_session.Log("Start DoRemovingBackupsAsync");

			//initialize action and completed counts
			int sectionActionCount = 0;
			int sectionActionsComplete = 0;

			//start stage 1 of 2 by counting the action count

			//default is just one
			bool defaultBackupExists = Directory.Exists(_defaultBackupPath);
			// Only folders that exist now are counted, so the progress total matches the deletions
			// attempted.
			if (defaultBackupExists) sectionActionCount++;
			//any additional
			sectionActionCount += _nonDefaultBackupDirs.Count(dir => Directory.Exists(dir));

			//delete default backup first and individual backups last
			try
			{
				if (defaultBackupExists)
				{
					await ReportProgressAsync(new ProgressData
					{
						CurrentSection = REMOVE_BACKUPS_SECTION,
						SectionsComplete = _sectionsComplete,
						SectionCount = _sectionCount,
						CurrentAction = REMOVE_BACKUPS_SECTION,
						SectionActionsComplete = sectionActionsComplete++,
						SectionActionCount = sectionActionCount
					});

					await DeleteDirectoryAsync(_defaultBackupPath, true, false);
				}
			}
			catch (System.Exception ex)
			{
				// Failures are only logged, because backup removal never reverts the install.
				_session.Error(ex);
			}

			// This is a separate try so that a failure on the default backup still lets the other
			// folders be removed. A failure inside the loop stops the remaining folders.
			try
			{
				foreach (var dir in _nonDefaultBackupDirs.Where(dir => Directory.Exists(dir)))
				{
					await ReportProgressAsync(new ProgressData
					{
						CurrentSection = REMOVE_BACKUPS_SECTION,
						SectionsComplete = _sectionsComplete,
						SectionCount = _sectionCount,
						CurrentAction = "Removing data backup",
						SectionActionsComplete = sectionActionsComplete++,
						SectionActionCount = sectionActionCount
					});

					await DeleteDirectoryAsync(dir, true, false);
				}
			}
			catch (System.Exception ex)
			{
				_session.Error(ex);
			}

			// With no backups present the count stays 0, and this report shows 0 of 0.
			await ReportProgressAsync(new ProgressData
			{
			  CurrentSection = REMOVE_BACKUPS_SECTION,
			  SectionsComplete = _sectionsComplete,
			  SectionCount = _sectionCount,
				CurrentAction = "",
				SectionActionsComplete = sectionActionCount,
				SectionActionCount = sectionActionCount
			});

			_session.Log("End DoRemovingBackupsAsync");

			//if we're here we've finished installing or updating and it's safe to remove back-ups
			//we don't care whether it suceeded

				return plan == InstallPlan.Remove && !_reverted ? InstallState.UninstallingDependencies : InstallState.Finished;
		}
	}
}
