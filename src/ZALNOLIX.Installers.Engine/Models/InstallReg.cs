/*
 * Pairs a registry value's path with the data it holds.
 */
namespace ZALNOLIX.Installers.Engine.Models
{
    public class InstallReg
    {
        public InstallRegPath RegPath { get; set; }
        public string Data { get; set; }
    }
}
