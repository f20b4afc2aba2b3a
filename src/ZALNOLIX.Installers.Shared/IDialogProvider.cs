/*
 * Abstraction for showing a message and returning the user's button choice.
 */
using System.Windows;

namespace ZALNOLIX.Installers.Shared
{
    public interface IDialogProvider
    {
        MessageBoxResult Show(string message, string title, MessageBoxButton buttons, MessageBoxImage errorType);
    }
}
