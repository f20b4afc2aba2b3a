using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ZALNOLIX.Installers.Engine.Models;
using Microsoft.Win32;

namespace ZALNOLIX.Installers.Engine
{
  public partial class InstallEngine
  {
    /// <summary>
    /// Registers, updates or unregisters the install with Windows.
    /// </summary>
    /// <param name="plan">
    /// Whether the install is being registered (for install plans), updated (for update and modify plans) or unregistered (for remove plans).
    /// </param>
    /// <returns>InstallState.Reverting if install engine has been canceled or has failed, otherwise InstallState.RemovingBackups</returns>
    private async Task<InstallState> DoModifyingUninstallKey(InstallPlan plan)
    {
      _session.Log("Start DoModifyingUninstallKey");

      //initialize actions completed and action count

      //start with 1 for final action count increment
      int sectionActionCount = 1;
      // Worked example: an Update whose key exists and that has 3 values to write totals 1 + 3 = 4
      // actions, while an Install of the same values totals 1 + 1 + 3 = 5.
      int sectionActionsComplete = 0;

      RegistryKey hklm = Registry.LocalMachine;
      string uninstallKeyName = UNINSTALL_KEY + _productCode;

      //initialize SubKey for insalled ArpUninstallKeyName
      RegistryKey registrySubKey = null;

      try
      {
        if (!(plan == InstallPlan.Remove || plan == InstallPlan.Install))
        {
          // The key is opened read-only here only to see whether it exists, so an Update that has
          // to create it counts one more action.
          registrySubKey = hklm.OpenSubKey(uninstallKeyName);
          if (registrySubKey == null)
          {
            //need to create key
            sectionActionCount++;
          }
        }
        else
        {
          //need to create or remove key
          sectionActionCount++;
        }


        //if we need to save current, stage 1 of 2 is to count current
        Dictionary<string, object> currentKeyValues = new Dictionary<string, object>();

        if (await IsCanceled())
          return InstallState.Reverting;

        if (plan != InstallPlan.Remove)
        {
          // GetRegChanges fills the dictionary with the values to write, and a false result
          // reverts. Each value then counts as one action.
          if (!GetRegChanges(currentKeyValues))
            return InstallState.Reverting;

          sectionActionCount += currentKeyValues.Count;
        }

        if (await IsCanceled())
          return InstallState.Reverting;

        switch (plan)
        {
          case InstallPlan.Remove:
            await ReportProgressAsync(new ProgressData
            {
              CurrentSection = UNINSTALL_KEY_SECTION,
              SectionsComplete = _sectionsComplete,
              SectionCount = _sectionCount,
              CurrentAction = "Removing uninstall key",
              SectionActionsComplete = sectionActionsComplete++,
              SectionActionCount = sectionActionCount
            });

            DeleteRegSubKeyTree(hklm, uninstallKeyName, true);
            break;
          case InstallPlan.Install:

            await ReportProgressAsync(new ProgressData
            {
              CurrentSection = UNINSTALL_KEY_SECTION,
              SectionsComplete = _sectionsComplete,
              SectionCount = _sectionCount,
              CurrentAction = "Creating uninstall key",
              SectionActionsComplete = sectionActionsComplete++,
              SectionActionCount = sectionActionCount
            });

            //create key, which will overwrite existing uninstall key
            registrySubKey = CreateRegSubKey(hklm, uninstallKeyName, true, false);
            break;
          case InstallPlan.Update:

            //if we're updating, we should already have the key!
            registrySubKey?.Close();
            registrySubKey = hklm.OpenSubKey(uninstallKeyName, true);

            //in case key missing, create without overwriting it
            if (registrySubKey == null)
            {
              await ReportProgressAsync(new ProgressData
              {
                CurrentSection = UNINSTALL_KEY_SECTION,
                SectionsComplete = _sectionsComplete,
                SectionCount = _sectionCount,
                CurrentAction = "Creating uninstall key",
                SectionActionsComplete = sectionActionsComplete++,
                SectionActionCount = sectionActionCount
              });
              registrySubKey = CreateRegSubKey(hklm, uninstallKeyName, true, false);
            }

            break;
          default:
            // Any other plan value throws, and the catch below turns that into Reverting.
            throw new ArgumentOutOfRangeException("plan", plan, null);
        }

        //only if we're not removing
        if (plan != InstallPlan.Remove)
        {
          // For Install this means creating the key failed. For Update it means neither opening
          // nor creating it produced a key.
          if (registrySubKey == null)
          {
            string term = plan == InstallPlan.Install ? "create" : "find";
            throw new Exception(string.Format("Cannot {0} current install key", term));
          }

          foreach (var kvp in currentKeyValues)
          {
            if (await IsCanceled())
              return InstallState.Reverting;

            await ReportProgressAsync(new ProgressData
            {
              CurrentSection = UNINSTALL_KEY_SECTION,
              SectionsComplete = _sectionsComplete,
              SectionCount = _sectionCount,
              CurrentAction = String.Format("Updating registry entry {0}", kvp.Key),
              SectionActionsComplete = sectionActionsComplete++,
              SectionActionCount = sectionActionCount
            });

			// The old value is read before it is overwritten so that the change log holds the
			// prior data for rollback. On an Install the key is new, so it is logged as a set
			// rather than a change.
			object currentKeyValueData = registrySubKey.GetValue(kvp.Key);

            SetRegValue(registrySubKey, kvp.Key, kvp.Value);

            //track changes
            _session.ChangeLog.Add(new ChangeLogEntry
            {
              Type = plan == InstallPlan.Install ? ChangeLogEntryType.CreateRegValue : ChangeLogEntryType.ModifyRegValue,
              SubKey = uninstallKeyName,
              BaseKey = hklm,
              RegValueName = kvp.Key,
							RegValueData = currentKeyValueData,
              RegValueKind = registrySubKey.GetValueKind(kvp.Key)
            });
          }
        }
      }
      catch (System.Exception ex)
      {
        // Any failure in the registry stage is logged and turns into a revert instead of
        // propagating.
        _session.Error(ex);
        return InstallState.Reverting;
      }
      finally
      {
        registrySubKey?.Close();
      }

      // Cancellation is checked again before the package cache is touched, because the cache steps
      // below cannot be interrupted.
      if (await IsCanceled())
        return InstallState.Reverting;

      //before we go on we must copy-in the engine (again).
      string cachePath = GetCachePath();

      //cachePath might be null if we have a very old installation missing cache path value, so don't delete an unspecified cache path
      //with update the cachecpath might be non-null but the cache folder doesn't exist previously
      if (plan != InstallPlan.Install)
      {
        await ReportProgressAsync(new ProgressData
        {
          CurrentSection = UNINSTALL_KEY_SECTION,
          SectionsComplete = _sectionsComplete,
          SectionCount = _sectionCount,
          CurrentAction = "Deleting existing package cache",
          SectionActionsComplete = sectionActionsComplete++,
          SectionActionCount = sectionActionCount
        });

        if (!string.IsNullOrEmpty(cachePath) && Directory.Exists(cachePath))
          await DeleteDirectoryAsync(cachePath, true, false);
      }

      if (plan != InstallPlan.Remove)
      {
        await ReportProgressAsync(new ProgressData
        {
          CurrentSection = UNINSTALL_KEY_SECTION,
          SectionsComplete = _sectionsComplete,
          SectionCount = _sectionCount,
          CurrentAction = "Storing package cache",
          SectionActionsComplete = sectionActionsComplete++,
          SectionActionCount = sectionActionCount
        });
        
        // The bootstrapper is copied even on Update, after the old cache was deleted above, so the
        // cache always holds the current engine. The cache folder is created first.
        await CacheBootstrapperAsync(cachePath);
      }

      // This final report fills the section, setting completed equal to the total and counting the
      // section as done.
      await ReportProgressAsync(new ProgressData
      {
        CurrentSection = UNINSTALL_KEY_SECTION,
        SectionsComplete = ++_sectionsComplete,
        SectionCount = _sectionCount,
        CurrentAction = "",
        SectionActionsComplete = sectionActionCount,
        SectionActionCount = sectionActionCount
      });

      _session.Log("End DoModifyingUninstallKey");

      // Exceptions from the cache delete or copy above are not caught in this method and reach the
      // caller.
      return InstallState.RemovingBackups;
    }
  }
}
