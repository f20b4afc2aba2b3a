namespace ZALNOLIX.Installers.Engine.Models
{
    /// <summary>
    /// A shortcut to add to a root. Target, working folder and icon each name their own root.
    /// </summary>
    public class ShortcutInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string TargetRootName { get; set; }
        public string TargetRelativePath { get; set; }
        public string TargetFileName { get; set; }
        public string Arguments { get; set; }
        public string WorkingRootName { get; set; }
        public string WorkingRelativePath { get; set; }
        public string IconRootName { get; set; }
        public string IconRelativePath { get; set; }
        public string IconFileName { get; set; }
        public string RelativePath { get; set; }
    }
}
