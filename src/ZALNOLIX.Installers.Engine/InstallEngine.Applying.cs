/*
 * Runs three consecutive steps of the install state machine: the custom actions that precede
 * applying, the applying of the computed change list to files, shortcuts and the registry, and the
 * custom actions that follow. Each step returns the next InstallState, and any cancellation, false
 * result or caught exception returns Reverting instead. Every step reports progress once per item
 * and then once more at its end, where it increments the shared _sectionsComplete counter. The
 * return values chain the steps: before-apply actions lead to CreatingBackups, applying leads to
 * ExecutingAfterApplyActions, and after-apply actions lead to ModifyingUninstallKey.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZALNOLIX.Installers.Engine.Models;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace ZALNOLIX.Installers.Engine
{
    public partial class InstallEngine
    {
        /// <summary>
        /// Walks _changeList in order and picks the handler by the runtime type of each change. A
        /// change of any other type is skipped without a progress report, yet the final report
        /// still shows actionCount of actionCount because the total is the whole list.
        /// </summary>
        private async Task<InstallState> DoApplyingAsync()
        {
            _session.Log("Start DoApplyingAsync");
            // Filled by the file and shortcut handlers and read only after the loop, when
            // RemoveEmptyDirectories runs over it; regKeys works the same way for the registry
            // handler and RemoveEmptyRegKeys.
            List<string> directories = new List<string>();
            List<InstallRegKey> regKeys = new List<InstallRegKey>();
            // Post-incremented in each report, so the count shown is the number done before the
            // current item: the first of 5 changes reports 0 of 5.
            int actionsComplete = 0;
            int actionCount = _changeList.Count;

            try
            {
                foreach (InstallChange change in _changeList)
                {
                    // Checked before each change, so a change that has started is never
                    // interrupted; changes applied before the check stay in place when Reverting
                    // is returned.
                    if (await IsCanceled())
                    {
                        return InstallState.Reverting;
                    }

                    if (change is FileChange)
                    {
                        FileChange fileChange = (FileChange)change;
                        await ReportProgressAsync(new ProgressData
                        {
                            CurrentSection = APPLY_SECTION,
                            SectionsComplete = _sectionsComplete,
                            SectionCount = _sectionCount,
                            CurrentAction = string.Format("{0} {1}", ChangeTypeToStr(fileChange.ChangeType), fileChange.TargetPath),
                            SectionActionsComplete = actionsComplete++,
                            SectionActionCount = actionCount
                        });

                        // A false result stops the loop at once, and the changes after this one
                        // are never attempted.
                        if (!await ApplyFileChangeAsync(fileChange, directories))
                        {
                            return InstallState.Reverting;
                        }
                    }
                    else if (change is ShortcutChange)
                    {
                        ShortcutChange shortcutChange = (ShortcutChange)change;
                        await ReportProgressAsync(new ProgressData
                        {
                            CurrentSection = APPLY_SECTION,
                            SectionsComplete = _sectionsComplete,
                            SectionCount = _sectionCount,
                            CurrentAction = string.Format("{0} {1}", ChangeTypeToStr(shortcutChange.ChangeType), shortcutChange.ShortcutPath),
                            SectionActionsComplete = actionsComplete++,
                            SectionActionCount = actionCount
                        });

                        if (!await ApplyShortcutChangeAsync(shortcutChange, directories))
                        {
                            return InstallState.Reverting;
                        }
                    }
                    else if (change is RegistryChange)
                    {
                        RegistryChange registryChange = (RegistryChange)change;
                        InstallRegPath regPath = registryChange.RegistryEntry.RegPath;
                        // Built only for the progress text: a Key of "Software\App" and a Name of
                        // "Version" give the base key string followed by "\Software\App\Version".
                        string fullPath = BaseKeyToStr(regPath.BaseKey) + "\\" + regPath.Key + "\\" + regPath.Name;
                        await ReportProgressAsync(new ProgressData
                        {
                            CurrentSection = APPLY_SECTION,
                            SectionsComplete = _sectionsComplete,
                            SectionCount = _sectionCount,
                            CurrentAction = string.Format("{0} {1}", ChangeTypeToStr(registryChange.ChangeType), fullPath),
                            SectionActionsComplete = actionsComplete++,
                            SectionActionCount = actionCount
                        });

                        // Unlike the file and shortcut handlers this one is synchronous and is not
                        // awaited.
                        if (!ApplyRegistryChange(registryChange, regKeys))
                        {
                            return InstallState.Reverting;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches anything thrown inside the loop, progress reporting included; the
                // cleanup below lies outside the try.
                _session.Error(ex);
                return InstallState.Reverting;
            }

            // Cleanup runs only after every change has succeeded; because of the short-circuit,
            // registry keys are not cleaned up when removing directories fails.
            if (!RemoveEmptyDirectories(directories) || !RemoveEmptyRegKeys(regKeys))
            {
                return InstallState.Reverting;
            }

            // The pre-increment makes this report count the applying section as finished.
            await ReportProgressAsync(new ProgressData
            {
                CurrentSection = APPLY_SECTION,
                SectionsComplete = ++_sectionsComplete,
                SectionCount = _sectionCount,
                CurrentAction = "",
                SectionActionsComplete = actionCount,
                SectionActionCount = actionCount
            });

            _session.Log("End DoApplyingAsync");
            return InstallState.ExecutingAfterApplyActions;
        }

        /// <summary>
        /// Runs the before-apply actions that list the given plan. actionCount counts only those
        /// actions, so the progress total matches the number of actions that actually run.
        /// </summary>
        private async Task<InstallState> DoExecutingBeforeApplyActionsAsync(InstallPlan plan)
        {
            _session.Log("Start DoExecutingBeforeApplyActionsAsync");
            int actionCount = _beforeApplyActions.Count(a => a.Plans.Contains(plan));
            int actionsComplete = 0;

            foreach (ApplyAction action in _beforeApplyActions)
            {
                // Cancellation is checked on every entry, including the ones skipped just below
                // for another plan.
                if (await IsCanceled())
                {
                    return InstallState.Reverting;
                }

                if (!action.Plans.Contains(plan))
                    continue;

                await ReportProgressAsync(new ProgressData
                {
                    CurrentSection = CUSTOM_ACTIONS_SECTION,
                    SectionsComplete = _sectionsComplete,
                    SectionCount = _sectionCount,
                    CurrentAction = string.Format("Custom Action: {0}", action.Name),
                    SectionActionsComplete = actionsComplete++,
                    SectionActionCount = actionCount
                });

                _session.Log("Start " + action.Name);
                try
                {
                    // The delegate receives the session; true records Success, while false records
                    // Failure and returns Reverting before the remaining actions run.
                    bool success = await action.Action(_session);
                    if (success)
                    {
                        action.State = ApplyActionState.Success;
                    }
                    else
                    {
                        action.State = ApplyActionState.Failure;
                        return InstallState.Reverting;
                    }
                }
                catch (Exception ex)
                {
                    // When the delegate throws, the exception is logged and Reverting is returned
                    // without assigning action.State here.
                    _session.Error(ex);
                    return InstallState.Reverting;
                }

                // Logged only when the action succeeded, because both failure paths return
                // earlier.
                _session.Log("End " + action.Name);
            }

            await ReportProgressAsync(new ProgressData
            {
                CurrentSection = CUSTOM_ACTIONS_SECTION,
                SectionsComplete = ++_sectionsComplete,
                SectionCount = _sectionCount,
                CurrentAction = "",
                SectionActionsComplete = actionCount,
                SectionActionCount = actionCount
            });

            _session.Log("End DoExecutingBeforeApplyActionsAsync");
            // Backups are created only after every matching before-apply action has succeeded.
            return InstallState.CreatingBackups;
        }

        /// <summary>
        /// Follows the same steps as the before-apply method, but over _afterApplyActions, and on
        /// success moves on to updating the uninstall key.
        /// </summary>
        private async Task<InstallState> DoExecutingAfterApplyActionsAsync(InstallPlan plan)
        {
            _session.Log("Start DoExecutingAfterApplyActionsAsync");
            int actionCount = _afterApplyActions.Count(a => a.Plans.Contains(plan));
            int actionsComplete = 0;

            foreach (ApplyAction action in _afterApplyActions)
            {
                if (await IsCanceled())
                {
                    return InstallState.Reverting;
                }

                // Actions whose Plans do not contain this plan are skipped and do not advance
                // actionsComplete.
                if (!action.Plans.Contains(plan))
                    continue;

                await ReportProgressAsync(new ProgressData
                {
                    CurrentSection = CUSTOM_ACTIONS_SECTION,
                    SectionsComplete = _sectionsComplete,
                    SectionCount = _sectionCount,
                    CurrentAction = string.Format("Custom Action: {0}", action.Name),
                    SectionActionsComplete = actionsComplete++,
                    SectionActionCount = actionCount
                });

                _session.Log("Start " + action.Name);
                try
                {
                    bool success = await action.Action(_session);
                    if (success)
                    {
                        action.State = ApplyActionState.Success;
                    }
                    else
                    {
                        action.State = ApplyActionState.Failure;
                        // A failing after-apply action also reverts, although the change list has
                        // already been applied by then.
                        return InstallState.Reverting;
                    }
                }
                catch (Exception ex)
                {
                    _session.Error(ex);
                    return InstallState.Reverting;
                }

                _session.Log("End " + action.Name);
            }

            // Raises _sectionsComplete one more time, so the whole run adds three sections through
            // these methods.
            await ReportProgressAsync(new ProgressData
            {
                CurrentSection = CUSTOM_ACTIONS_SECTION,
                SectionsComplete = ++_sectionsComplete,
                SectionCount = _sectionCount,
                CurrentAction = "",
                SectionActionsComplete = actionCount,
                SectionActionCount = actionCount
            });

            _session.Log("End DoExecutingAfterApplyActionsAsync");
            return InstallState.ModifyingUninstallKey;
        }
    }
}
