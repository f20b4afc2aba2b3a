using System.Collections.Generic;

namespace ZALNOLIX.Installers.Engine.Models
{
    /// <summary>
    /// Represents an installed directory with sub files and folders
    /// </summary>
    /// <remarks>
    /// This differs from the FileSource directory in that it does not have a CSIDL
    /// or an Owner.  An installed directory makes up a portion of an installed file
    /// path 
    /// </remarks>
    public class InstallDirectory
    {
        /// <summary>
        /// Files and Directories start empty, never null. Nested Directories let the tree go as
        /// deep as needed.
        /// </summary>
        public InstallDirectory()
        {
            Files = new List<InstallFile>();
            Directories = new List<InstallDirectory>();
        }
        public string Name { get; set; }
        public List<InstallFile> Files { get; set; }
        public List<InstallDirectory> Directories { get; set; }
    }
}
