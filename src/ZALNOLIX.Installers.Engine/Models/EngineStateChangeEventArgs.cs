/*
 * Event data that carries an InstallState, which is set in the constructor and cannot be changed
 * from outside.
 */
using System;

namespace ZALNOLIX.Installers.Engine.Models
{
    public class EngineStateChangeEventArgs : EventArgs
    {
        public EngineStateChangeEventArgs(InstallState state)
        {
            State = state;
        }

        public InstallState State { get; private set; }
    }
}
