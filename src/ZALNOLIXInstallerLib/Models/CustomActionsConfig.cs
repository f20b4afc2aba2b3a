/*
 * Carries the wizard's choices to the custom actions as plain settable properties: product, plan,
 * the temporary, install, database and Firebird folders, paper size and two flags.
 */
using ZALNOLIX.Installers.Engine.Models;

namespace ZALNOLIX.Installers.Common.Models
{
    /// <summary>
    /// The wizard's choices the custom actions work from.
    /// </summary>
    public class CustomActionsConfig
    {
        public ProductType ProductType { get; set; }
        public InstallPlan Plan { get; set; }
        public string TempPath { get; set; }
        public string ZALNOLIXPath { get; set; }
        public string DatabasePath { get; set; }
        public string FirebirdPath { get; set; }
        public PaperType Paper { get; set; }
        public bool RestoreSampleCo { get; set; }
        public bool UpdateForms { get; set; }
    }
}
