/*
 * The two hives that InstallRegPath and InstallRegKey can point into.
 */
namespace ZALNOLIX.Installers.Engine.Models
{
    public enum RegistryBaseKey
    {
        LocalMachine,
        CurrentUser
    }
}
