using System.Windows;

namespace ZALNOLIX.Installers.Shared
{
    /// <summary>
    /// Contract for showing a message dialog that hands a MessageBoxResult back to the caller.
    /// </summary>
    public interface IDialogProvider
    {
        MessageBoxResult Show(string message, string title, MessageBoxButton buttons, MessageBoxImage errorType);
    }
}
