/*
 * An install change whose subject is a single registry entry.
 */
namespace ZALNOLIX.Installers.Engine.Models
{
    public class RegistryChange : InstallChange
    {
        public InstallReg RegistryEntry { get; set; }
    }
}
