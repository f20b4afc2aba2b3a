using System;
using System.Windows.Controls;
using GalaSoft.MvvmLight.Views;

namespace ZALNOLIX.Installers.Common.Business
{
    /// <summary>
    /// Navigates the wizard's frame to the page whose file name is the key, inside the installer's
    /// assembly. A key set before the window gives its frame is shown once the frame is set.
    /// </summary>
    public class DefaultNavigationService : INavigationService
    {
        private readonly string _installerNamespace;
        private Frame _frame;

        public DefaultNavigationService(string installerNamespace)
        {
            _installerNamespace = installerNamespace;
        }

        public string CurrentPageKey { get; private set; }

        public Frame Frame
        {
            get { return _frame; }
            set
            {
                _frame = value;
                Navigate();
            }
        }

        public void GoBack()
        {
            _frame?.GoBack();
        }

        public void NavigateTo(string pageKey)
        {
            CurrentPageKey = pageKey;
            Navigate();
        }

        public void NavigateTo(string pageKey, object parameter)
        {
            NavigateTo(pageKey);
        }

        private void Navigate()
        {
            if (_frame != null && CurrentPageKey != null)
            {
                _frame.Dispatcher.Invoke(() => _frame.Navigate(new Uri($"/{_installerNamespace};component/Views/{CurrentPageKey}", UriKind.Relative)));
            }
        }
    }
}
