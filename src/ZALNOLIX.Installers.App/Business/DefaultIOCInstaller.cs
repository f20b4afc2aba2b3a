/*
 * Registers the installer's components in a Castle Windsor container: command-line data, the
 * startup view model, and, outside design mode, a navigation service. CommandLineParser.GetArgs
 * runs once during Install, and its result is registered as a fixed instance, so every resolve
 * returns that same object.
 */
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using ZALNOLIX.Installers.Common.Business;
using ZALNOLIX.Installers.Common.Models;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Views;

namespace ZALNOLIX.Installers.App.Business
{
    /// <summary>
    /// Windsor calls Install when this installer is added to a container. Install only registers
    /// components and resolves none.
    /// </summary>
    public class DefaultIOCInstaller : IWindsorInstaller
    {
        /// <summary>
        /// Adds IOC services to the ioc container
        /// </summary>
        /// <param name="container"></param>
        /// <param name="store"></param>
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            //add command line version
            container.Register(Component.For<CommandLineData>()
                .Instance(CommandLineParser.GetArgs())
                .LifestyleSingleton());

            //Startup
            container.Register(Component.For<ViewModels.StandardInstallerViewModel>());

            //general purpose

            if (!ViewModelBase.IsInDesignModeStatic)
            {
                // The designer never gets this service, because it is registered only outside
                // design mode. DependsOn fills the constructor parameter named installerNamespace
                // with this app's namespace.
                container.Register(Component.For<INavigationService>()
                    .ImplementedBy<DefaultNavigationService>()
                    .LifestyleSingleton()
                    .DependsOn(Dependency.OnValue("installerNamespace", "ZALNOLIX.Installers.App"))
                    );
            }
        }
    }
}
