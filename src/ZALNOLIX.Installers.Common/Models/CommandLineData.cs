namespace ZALNOLIX.Installers.Common.Models
{
    public class CommandLineData
    {
        public bool Uninstall { get; set; }

        /// <summary>
        /// The bootstrapper's copy, which the engine caches for uninstall. Null when uninstalling.
        /// </summary>
        public string BootstrapperPath { get; set; }
    }
}
