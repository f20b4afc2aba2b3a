using ZALNOLIX.Installers.Engine;
using ZALNOLIX.Installers.Engine.Models;

namespace ZALNOLIX.Installers.Common.Models
{
    /// <summary>
    /// The new build, the installed one (null when not installed) and the oldest build an update
    /// accepts.
    /// </summary>
    public class InstallInfo
    {
        public VersionInfo NewVer { get; set; }
        public VersionInfo InstalledVer { get; set; }
        public VersionInfo MinUpdateVer { get; set; }
        public string NewVerShort => EngineUtil.GetShortVer(NewVer);
        public string InstalledVerShort => InstalledVer == null ? "" : EngineUtil.GetShortVer(InstalledVer);
        public string MinUpdateVerShort => EngineUtil.GetShortVer(MinUpdateVer);
    }
}
