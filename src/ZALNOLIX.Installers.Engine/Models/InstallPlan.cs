/*
 * What the run does; ApplyPlan builds a different change list for each value.
 */
namespace ZALNOLIX.Installers.Engine.Models
{
    public enum InstallPlan
    {
        Install,
        Update,
        Remove
    }
}
