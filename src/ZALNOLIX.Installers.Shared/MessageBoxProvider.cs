/*
 * Shows a modal WPF message box and passes the user's button choice back unchanged.
 */
using System.Windows;

namespace ZALNOLIX.Installers.Shared
{
    public class MessageBoxProvider : IDialogProvider
    {
        public MessageBoxResult Show(string message, string caption, MessageBoxButton buttons, MessageBoxImage errorType)
        {
           return MessageBox.Show(message, caption, buttons, errorType);
        }
    }
}
