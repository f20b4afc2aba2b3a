/*
 * One planned file change with source, target and backup paths, plus the target path relative to a
 * named root.
 */
namespace ZALNOLIX.Installers.Engine.Models
{
    public class FileChange : InstallChange
    {
        public string SourcePath { get; set; }
        public string TargetPath { get; set; }
        public string BackupPath { get; set; }
        public string TargetRelativePath { get; set; }
        public string RootName { get; set; }
    }
}
