using System.Windows;
using ZALNOLIX.Installers.Shared;

namespace ZALNOLIX.Installers.Bootstrapper
{
    /// <summary>
    /// Runs the bootstrapper as it starts and ends with the bootstrapper's code, which Run returns.
    /// </summary>
    public class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Shutdown(BootstrapApp.Run(new MessageBoxProvider()));
        }
    }
}
