/*
 * Outcome of applying an action: not yet applied, succeeded or failed.
 */
namespace ZALNOLIX.Installers.Engine.Models
{
    public enum ApplyActionState
    {
        UnApplied,
        Success,
        Failure
    }
}
