/*
 * Describes a named install step: its async action, the plans it covers, its state and a function
 * that adds its space needs to a SystemSpaceReq.
 */
using System;
using System.Threading.Tasks;

namespace ZALNOLIX.Installers.Engine.Models
{
    public class ApplyAction
    {
        public string Name { get; set; }
        public Func<InstallSession, Task<bool>> Action { get; set; }
        public InstallPlan[] Plans { get; set; }
        public ApplyActionState State { get; set; }
        public Func<InstallSession, SystemSpaceReq, Task<bool>> SpaceRequiredFunc { get; set; }
    }
}
