namespace ZALNOLIX.Installers.Engine.Models
{
    /// <summary>
    /// The stages Go() runs; each stage returns the next.
    /// </summary>
    public enum InstallState
    {
        Initializing,
        ExecutingBeforeApplyActions,
        CreatingBackups,
        InstallingDependencies,
        Applying,
        ExecutingAfterApplyActions,
        ModifyingUninstallKey,
        RemovingBackups,
        Reverting,
        UninstallingDependencies,
        Finished
    }
}
