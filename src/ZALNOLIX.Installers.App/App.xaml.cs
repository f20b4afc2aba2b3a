using System.Windows;
using ZALNOLIX.Installers.App.Business;
using ZALNOLIX.Installers.Common.Business;

namespace ZALNOLIX.Installers.App
{
    /// <summary>
    /// Fills the container before the start-up window resolves the view model through
    /// ViewModelLocator.
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            IOC.Default.Install(new DefaultIOCInstaller());
        }
    }
}
