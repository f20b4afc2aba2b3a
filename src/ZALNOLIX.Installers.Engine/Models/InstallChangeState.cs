/*
 * Progress values of one install change, from pending through backed up to changed.
 */
namespace ZALNOLIX.Installers.Engine.Models
{
    public enum InstallChangeState
    {
        Pending,
        Changing,
        Backedup,
        Changed
    }
}
