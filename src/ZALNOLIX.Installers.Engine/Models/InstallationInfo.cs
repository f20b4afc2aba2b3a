/*
 * Product details such as display name, publisher, version, product code and icon, used to
 * describe the installed product.
 */
namespace ZALNOLIX.Installers.Engine.Models
{
    public class InstallationInfo
    {
        public InstallationInfo()
        {
            // The icon fields start as empty strings, while the other string properties stay null
            // until they are set.
            IconRelativePath = "";
            IconFile = "";
        }
        public string DisplayName { get; set; }
        public string Publisher { get; set; }
        public VersionInfo VersionInfo { get; set; }
        public string ProductCode { get; set; }
        public string IconFile { get; set; }
        public string IconRelativePath { get; set; }
    }
}
