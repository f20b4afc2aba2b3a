/*
 * Exposes the startup view model for data binding by resolving it from IOC.Default.
 */
using Castle.Windsor;
using ZALNOLIX.Installers.Common;
using ZALNOLIX.Installers.Common.Business;
using GalaSoft.MvvmLight;

namespace ZALNOLIX.Installers.App.ViewModels
{
    public class ViewModelLocator
    {
        static ViewModelLocator()
        {
        }

        /// <summary>
        /// This resolves on every access, so the registered lifestyle decides whether each call
        /// returns the same instance.
        /// </summary>
        public static StandardInstallerViewModel Main => IOC.Default.Resolve<StandardInstallerViewModel>();

        public static void Cleanup()
        {
        }
    }
}
