namespace ZALNOLIX.Installers.Engine.Models
{
    /// <summary>
    /// A registry value: its base key, key path and value name.
    /// </summary>
    public class InstallRegPath
    {
        public RegistryBaseKey BaseKey { get; set; }
        public string Key { get; set; }
        public string Name { get; set; }
    }
}
