namespace ZALNOLIX.Installers.Engine.Models
{
    /// <summary>
    /// Install runs the setup only; InstallRemove also uninstalls it on removal.
    /// </summary>
    public enum ExeInstallType
    {
        Install,
        InstallRemove
    }
}
