/*
 * Delegate type for engine state-change handlers, receiving the sender and event arguments.
 */
namespace ZALNOLIX.Installers.Engine.Models
{
    public delegate void EngineStateChangeEventHandler(object sender, EngineStateChangeEventArgs e);
}
