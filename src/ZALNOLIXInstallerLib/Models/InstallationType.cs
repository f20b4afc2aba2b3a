/*
 * Lists the installation kinds: two standard paper sizes, or custom.
 */
namespace ZALNOLIX.Installers.Common.Models
{
    public enum InstallationType
    {
        StandardLetter,
        StandardA4,
        Custom
    }
}
