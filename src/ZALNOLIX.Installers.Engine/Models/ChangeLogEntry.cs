/*
 * One record of a change made during install. It uses file fields (Path, BackupPath), registry
 * fields (root key, subkey, value name, data and kind), or a custom revert function with the name
 * of its originating custom action.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace ZALNOLIX.Installers.Engine.Models
{
    public class ChangeLogEntry
    {
        public ChangeLogEntryType Type { get; set; }
        public string Path { get; set; }
        public string BackupPath { get; set; }
        public RegistryKey BaseKey { get; set; }
        public string SubKey { get; set; }
        public string RegValueName { get; set; }
        public Object RegValueData { get; set; }
        public RegistryValueKind RegValueKind { get; set; }
        public Func<InstallSession, Task<bool>> CustomRevertFunction { get; set; }
        public string OriginatingCustomAction { get; set; }
    }
}
