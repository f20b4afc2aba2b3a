/*
 * Holds a four-part build number as plain integers; nothing here parses, validates or compares
 * them.
 */
namespace ZALNOLIX.Installers.Engine.Models
{
    /// <summary>
    /// A four-part version, Major.Minor.Release.Build.
    /// </summary>
    public class VersionInfo
    {
        public int Major { get; set; }
        public int Minor { get; set; }
        public int Release { get; set; }
        public int Build { get; set; }
    }
}
