using System.Windows;
using GalaSoft.MvvmLight.Views;
using ZALNOLIX.Installers.Common.Business;

namespace ZALNOLIX.Installers.App.Views
{
    /// <summary>
    /// The wizard's window: the current page's heading, the frame the navigation service drives,
    /// and the Forward and Cancel buttons.
    /// </summary>
    public partial class InstallView : Window
    {
        public InstallView()
        {
            InitializeComponent();

            // The first page was chosen before this window existed; the frame shows it now.
            ((DefaultNavigationService)IOC.Default.Resolve<INavigationService>()).Frame = PageFrame;
        }
    }
}
