/*
 * A registry key by base and path, the form owned-key lists hold.
 */
namespace ZALNOLIX.Installers.Engine.Models
{
    public class InstallRegKey
    {
        public RegistryBaseKey BaseKey { get; set; }
        public string Key { get; set; }
    }
}
