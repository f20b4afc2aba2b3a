namespace ZALNOLIX.Installers.Engine.Models
{
    /// <summary>
    /// A shortcut to add, modify or remove. BackupPath holds the copy kept for undo.
    /// </summary>
    public class ShortcutChange : InstallChange
    {
        public string ShortcutPath { get; set; }
        public string ShortcutRelativePath { get; set; }
        public string TargetPath { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
        public string IconLocation { get; set; }
        public string Description { get; set; }
        public string BackupPath { get; set; }
        public string RootName { get; set; }
    }
}
