using System.Collections.Generic;

namespace ZALNOLIX.Installers.Engine.Models
{
    public class InstallConfiguration
    {
        /// <summary>
        /// All lists start empty, never null, so callers can add to them without checks. Info is
        /// the only reference left null here, and it stays null until assigned.
        /// </summary>
        public InstallConfiguration()
        {
            Roots = new List<InstallRoot>();
            Sources = new List<InstallSource>();
            RegistryEntries = new List<InstallReg>();
            RootPaths = new List<RootPath>();
            OwnedDirectories = new List<string>();
            OwnedRegistryKeys = new List<InstallRegKey>();
        }

        /// <summary>
        /// The different library roots accessible to an installed (like "Documents" or "AppData")
        /// </summary>
        /// <remarks>
        /// Will be joined to InstalledRoots when validating against installed configuration
        /// </remarks>
        public List<InstallRoot> Roots { get; set; }

        /// <summary>
        /// The different sources supported overall (like "LocalApp" or "ScreenRecorder"
        /// </summary>
        /// <remarks>
        /// This will be joined with InstalledSource when validating against the installed configuration
        /// </remarks>
        public List<InstallSource> Sources { get; set; }

        /// <summary>
        /// The different registry keys that need to be modified during installation
        /// </summary>
        public List<InstallReg> RegistryEntries { get; set; }

        /// <summary>
        /// A collection of the roots specific to this machine that are possible install locations (like CsidlAppData)
        /// </summary>
        public List<RootPath> RootPaths { get; set; }

        /// <summary>
        /// Basic information about the product being installed. Mainly used for uninstall information.
        /// </summary>
        public InstallationInfo Info { get; set; }

        public List<string> OwnedDirectories { get; set; }
        public List<InstallRegKey> OwnedRegistryKeys { get; set; }
    }
}
