/*
 * Wraps caller-supplied delegates for detecting, installing and uninstalling a dependency into one
 * install engine action. ExecuteAsync dispatches on the plan: Update succeeds without doing
 * anything, Install runs the install delegate only when detection reports the dependency absent,
 * and Remove runs the uninstall delegate only when detection reports it present. Exceptions from
 * the install and uninstall delegates are logged to the session and returned as false, and a
 * detection exception counts as not detected.
 */
using System;
using System.Threading.Tasks;
using ZALNOLIX.Installers.Engine.Models;

namespace ZALNOLIX.Installers.Engine
{
    public class CustomDependencyInstall : IInstallEngineAction
    {
        private readonly InstallSession _session;
        private readonly string _name;
        private readonly Func<InstallSession, Task<bool>> _installFunc;
        private readonly Func<InstallSession, Task<bool>> _uninstallFunc;
        private readonly Func<Task<bool>> _detectFunc;
        /// <summary>
        /// Stored and exposed through SpaceRequiredFunc but never invoked in this class.
        /// </summary>
        private readonly Func<InstallSession, SystemSpaceReq, Task<bool>> _spaceRequiredFunc;

        public CustomDependencyInstall(InstallSession session, string name, Func<InstallSession, Task<bool>> installFunc, Func<InstallSession, Task<bool>> uninstallFunc, Func<Task<bool>> detectFunc, Func<InstallSession, SystemSpaceReq, Task<bool>> spaceRequiredFunc)
        {
            _session = session;
            _name = name;
            _installFunc = installFunc;
            _uninstallFunc = uninstallFunc;
            _detectFunc = detectFunc;
            _spaceRequiredFunc = spaceRequiredFunc;
        }

        public async Task<bool> ExecuteAsync(InstallPlan plan)
        {
            switch (plan)
            {
                case InstallPlan.Update:
                    return true;
                case InstallPlan.Remove:
                    return await RemoveAsync();
                case InstallPlan.Install:
                    return await InstallAsync();
                default:
                    throw new ArgumentOutOfRangeException(nameof(plan), plan, null);
            }
        }

        public string Name => _name;

        public Func<InstallSession, SystemSpaceReq, Task<bool>> SpaceRequiredFunc => _spaceRequiredFunc;

        /// <summary>
        /// True only for an Install plan whose detection reports absent; a throwing detector counts
        /// as absent, so this returns true, and the error is not logged.
        /// </summary>
        public async Task<bool> WillInstall(InstallPlan plan)
        {
            var notDetected = plan == InstallPlan.Install;
            if (notDetected) notDetected = !await CheckDetected(plan, false);

            return notDetected;
        }

        /// <summary>
        /// True only for a Remove plan whose detection reports present; a throwing detector yields
        /// false without logging.
        /// </summary>
        public async Task<bool> WillUninstall(InstallPlan plan)
        {
            var detected = plan == InstallPlan.Remove;
            if (detected) detected = await CheckDetected(plan, false);

            return detected;
        }

        private async Task<bool> RemoveAsync()
        {
            if (!await CheckDetected(InstallPlan.Remove, true))
            {
                _session.Log($"{Name} not detected");
                // Having nothing to remove counts as success.
                return true;
            }

            try
            {
                // A missing uninstall delegate means a detected dependency is left in place while
                // still reporting success.
                if (_uninstallFunc == null)
                    return true;

                _session.Log($"Start uninstalling {Name}");
                var doUninstall = await _uninstallFunc(_session);
                _session.Log($"End uninstalling {Name}");
                return doUninstall;
            }
            catch (Exception ex)
            {
                _session.Error(ex);
                return false;
            }
        }

        private async Task<bool> InstallAsync()
        {
            if (await CheckDetected(InstallPlan.Install, true))
            {
                _session.Log($"Detected {Name}");
                return true;
            }

            try
            {
                _session.Log($"Start installing {Name}");
                var doInstall = await _installFunc(_session);
                _session.Log($"End installing {Name}");
                return doInstall;
            }
            catch (Exception ex)
            {
                _session.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// writeToLog lets the WillInstall and WillUninstall queries probe silently while the
        /// execute paths record detection errors.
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
                        _session.Error(ex);
                    return false;
                }
            }

            // With no detector, Remove treats the dependency as present and Install treats it as
            // absent, so the matching delegate always runs.
            return plan == InstallPlan.Remove;
        }
    }
}
