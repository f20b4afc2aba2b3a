/*
 * Wraps an executable as one step of an install engine. ExecuteAsync dispatches on the plan:
 * Install launches the executable with its arguments and waits for it, and Remove calls a supplied
 * uninstall delegate. Both paths first ask the optional detection delegate through CheckDetected,
 * and they skip the work when the product is already present or already absent. WillInstall and
 * WillUninstall run the same detection without logging, so a caller can preview what ExecuteAsync
 * would do.
 */
using System;
using System.Threading.Tasks;
using ZALNOLIX.Installers.Engine.Models;
using System.Collections.Generic;

namespace ZALNOLIX.Installers.Engine
{
    public class EmbeddedExeInstall : IInstallEngineAction
    {
        private readonly string _installArgs;
        /// <summary>
        /// With Install, Remove is a no-op that reports success. Only InstallRemove lets
        /// WillUninstall return true.
        /// </summary>
        private readonly ExeInstallType _exeInstallType;
        private readonly Func<Task<bool>> _detectFunc;
        private readonly InstallSession _session;
        private readonly string _exeSourcePath;
        private readonly Func<InstallSession, Task<bool>> _uninstallFunc;
        private readonly string _name;
        private readonly Func<InstallSession, SystemSpaceReq, Task<bool>> _spaceRequiredFunc;

        public EmbeddedExeInstall(InstallSession session, string name, string exeSourcePath, string installArgs, Func<InstallSession, Task<bool>> uninstallFunc, ExeInstallType exeinstallType, Func<Task<bool>> detectFunc, Func<InstallSession, SystemSpaceReq, Task<bool>> spaceRequiredFunc)
        {
            _name = name;
            _installArgs = installArgs;
            _uninstallFunc = uninstallFunc;
            _exeSourcePath = exeSourcePath;
            _exeInstallType = exeinstallType;
            _detectFunc = detectFunc;
            _session = session;
            _spaceRequiredFunc = spaceRequiredFunc;
        }

        public async Task<bool> ExecuteAsync(InstallPlan plan)
        {
            switch (plan)
            {
                // Update does nothing and reports success, and no detection runs.
                case InstallPlan.Update:
                    return true;
                // Uninstall
                case InstallPlan.Remove:
                    return await Remove();
                // Install
                case InstallPlan.Install:
                    return await Install();
                default:
                    // Any plan value other than these three throws.
                    throw new ArgumentOutOfRangeException(nameof(plan), plan, null);
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }
        }

        public Func<InstallSession, SystemSpaceReq, Task<bool>> SpaceRequiredFunc
        {
            get
            {
                return _spaceRequiredFunc;
            }
        }

        public async Task<bool> WillInstall(InstallPlan plan)
        {
            if (plan == InstallPlan.Install)
            {
                // This is a preview without logging. A detection exception counts as not
                // installed, so this returns true and predicts an install.
                var installed = await CheckDetected(plan, false);
                return !installed;
            }
            return false;
        }

        public async Task<bool> WillUninstall(InstallPlan plan)
        {
            // An uninstall is predicted only for a Remove plan on an InstallRemove executable.
            // Every other combination returns false without running detection.
            var willRemove = plan == InstallPlan.Remove  && _exeInstallType == ExeInstallType.InstallRemove;
            if (willRemove)
            {
                var installed = await CheckDetected(plan, false);
                return installed;
            }
            return willRemove;
        }

        /// <summary>
        /// Without a detection delegate, the product is assumed present for Remove and absent
        /// otherwise, so Install always launches the executable. A detection exception yields
        /// false, and it is logged only when writeToLog is set.
        /// </summary>
        private async Task<bool> CheckDetected(InstallPlan plan, bool writeToLog)
        {
                if (_detectFunc != null)
                {
                    try
                    {
                        return await _detectFunc();
                    }
                    catch (Exception ex)
                    {
                        if (writeToLog)
                        {
                            _session.Error(ex);
                        }
                        return false;
                    }
                }
                else
                {
                    return plan == InstallPlan.Remove;
                }
        }

        private async Task<bool> Remove()
        {
            if (_exeInstallType == ExeInstallType.Install)
            {
                return true;
            }

            // A detection failure reads as not installed, so Remove then logs that the product was
            // not detected and reports success.
            var installed = await CheckDetected(InstallPlan.Remove, true);

            if (!installed)
            {
                _session.Log($"{Name} not detected");
                return true;
            }

            try
            {
                _session.Log($"Start uninstalling {Name}");
                // A missing delegate yields false. It is logged with the same error message as a
                // delegate that returns false.
                var result = _uninstallFunc != null ? await _uninstallFunc(_session) : false;
                if (!result)
                {
                    _session.Error($"No uninstallation logic provided for {_name}");
                }
                _session.Log($"End uninstalling {Name}");

                return result;
            }
            catch (Exception ex)
            {
                _session.Error(ex);
                return false;
            }
        }

        private async Task<bool> Install()
        {
            var installed = await CheckDetected(InstallPlan.Install, true);
            if (installed)
            {
                _session.Log($"Detected {Name}");
                // An existing installation counts as success without launching the executable.
                return true; 
            }

            try
            {
                _session.Log($"Start installing {Name}");
                // The blocking process wait runs on a separate task, so this method awaits it
                // instead of blocking the caller's thread.
                var result = await Task.Factory.StartNew(() => StartProcessAndWait());
                _session.Log($"End installing {Name}");
                return result;
            }
            catch (Exception ex)
            {
                _session.Error(ex);
                return false;
            }
        }
        private bool StartProcessAndWait() => EngineUtil.StartProcessAndWait(_session, _exeSourcePath, _installArgs, false);
    }
}
