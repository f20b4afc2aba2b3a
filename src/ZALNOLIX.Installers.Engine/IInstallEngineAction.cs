using System;
using System.Threading.Tasks;
using ZALNOLIX.Installers.Engine.Models;

namespace ZALNOLIX.Installers.Engine
{
    /// <summary>
    /// A dependency the engine installs before applying and uninstalls after a removal.
    /// </summary>
    public interface IInstallEngineAction
    {
        string Name { get; }
        Func<InstallSession, SystemSpaceReq, Task<bool>> SpaceRequiredFunc { get; }
        Task<bool> ExecuteAsync(InstallPlan plan);
        Task<bool> WillInstall(InstallPlan plan);
        Task<bool> WillUninstall(InstallPlan plan);
    }
}
