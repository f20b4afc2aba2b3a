namespace ZALNOLIX.Installers.Engine
{
    /// <summary>
    /// What custom actions use of the running engine.
    /// </summary>
    public interface IInstallEngine
    {
        string BackupDrive { get; }
        string GenerateUniqueBackupDir(string baseDir = null);
        string GenerateUpdLogBackupPath();
    }
}
