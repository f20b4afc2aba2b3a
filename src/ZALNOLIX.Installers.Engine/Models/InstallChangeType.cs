/*
 * Kind of install change: adding, modifying or removing an item.
 */
namespace ZALNOLIX.Installers.Engine.Models
{
    public enum InstallChangeType
    {
        Add,
        Modify,
        Remove
    }
}
