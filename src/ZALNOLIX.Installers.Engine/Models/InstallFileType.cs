/*
 * Tells whether an InstallFile is a plain file or a shortcut.
 */
namespace ZALNOLIX.Installers.Engine.Models
{
    public enum InstallFileType
    {
        Standard,
        Shortcut
    }
}
