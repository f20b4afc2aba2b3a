namespace ZALNOLIX.Installers.Engine.Models
{
    /// <summary>
    /// A named root (upper-cased) holding a directory tree. Directory exists from construction.
    /// </summary>
    public class InstallRoot
    {
        public InstallRoot()
        {
            Directory = new InstallDirectory();
        }
        public string Name { get; set; }
        public InstallDirectory Directory { get; set; }
    }
}
