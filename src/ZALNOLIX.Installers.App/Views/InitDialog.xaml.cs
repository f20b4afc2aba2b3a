/*
 * Once loaded, this startup window builds the installer view model's page info on a background
 * task, opens the install view unless the model reports it is shutting down, and then closes.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using ZALNOLIX.Installers.App.ViewModels;
using ZALNOLIX.Installers.Common.Business;

namespace ZALNOLIX.Installers.App.Views
{
    /// <summary>
    /// Interaction logic for InitDialog.xaml
    /// </summary>
    public partial class InitDialog : Window
    {
        public InitDialog()
        {
            InitializeComponent();

        }

        /// <summary>
        /// Successfully loads, need to reference it as IOC.Resolve() cannot be 
        /// called from constructor
        /// </summary>
        private async void Window_Loaded(
            object sender,
            RoutedEventArgs e)
        {
            Debug.WriteLine("Init dialog loaded");

            // Runs off the UI thread so the dialog stays responsive; the await resumes on the UI
            // thread, where the new window must be created.
            bool ok = await Task.Factory.StartNew<bool>(() =>
            {
                StandardInstallerViewModel vm = IOC.Default.Resolve<StandardInstallerViewModel>();
                vm.InitPageInfoDict();

                return !vm.ShuttingDown;
            });

            if(ok)
            {

                InstallView iv = new InstallView();
                iv.Show();
                iv = null;
            }

            // Runs on both paths.
            Close();
        }
    }
}
