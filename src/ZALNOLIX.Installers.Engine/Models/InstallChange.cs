/*
 * Base for planned install changes: a change type plus a state that starts as Pending.
 */
namespace ZALNOLIX.Installers.Engine.Models
{
    public abstract class InstallChange
    {
        protected InstallChange()
        {
            State = InstallChangeState.Pending;
        }
        public InstallChangeType ChangeType { get; set; }
        public InstallChangeState State { get; set; }
    }
}
