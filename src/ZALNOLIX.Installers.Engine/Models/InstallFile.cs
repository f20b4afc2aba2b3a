namespace ZALNOLIX.Installers.Engine.Models
{
    /// <summary>
    /// A file or shortcut in an install directory. Standard files point to their source folder by
    /// SourceId; the Shortcut fields are set for shortcuts only.
    /// </summary>
    public class InstallFile
    {
        public InstallFileType FileType { get; set; }
        public string Name { get; set; }
        public bool Overwrite { get; set; }
        public int SourceId { get; set; }
        public string ShortcutDescription { get; set; }
        public string ShortcutTargetRootName { get; set; }
        public string ShortcutTargetRelativePath { get; set; }
        public string ShortcutTargetFileName { get; set; }
        public string ShortcutArguments { get; set; }
        public string ShortcutWorkingRootName { get; set; }
        public string ShortcutWorkingRelativePath { get; set; }
        public string ShortcutRelativePath { get; set; }
        public string ShortcutIconRootName { get; set; }
        public string ShortcutIconRelativePath { get; set; }
        public string ShortcutIconFileName { get; set; }
    }
}
