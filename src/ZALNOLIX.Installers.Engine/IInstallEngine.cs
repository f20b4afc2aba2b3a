using System.Threading.Tasks;
using Microsoft.Win32;

namespace ZALNOLIX.Installers.Engine
{
    /// <summary>
    /// What custom actions use of the running engine: backup folders and the removals whose undo
    /// the engine records for its revert.
    /// </summary>
    public interface IInstallEngine
    {
        string BackupDrive { get; }
        string GenerateUniqueBackupDir(string baseDir = null);
        string GenerateUpdLogBackupPath();
        Task DeleteDirectoryAsync(string dir, bool writeToLog, bool addToChangeLog = true);
        void DeleteRegSubKeyTree(RegistryKey baseKey, string key, bool writeToLog);
    }
}
