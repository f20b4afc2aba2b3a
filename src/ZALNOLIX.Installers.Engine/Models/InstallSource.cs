namespace ZALNOLIX.Installers.Engine.Models
{
    /// <summary>
    /// A source folder, relative to the temp path, that files point to by Id.
    /// </summary>
    public class InstallSource
    {
        public int Id { get; set; }
        public string RelativePath { get; set; }
    }
}
