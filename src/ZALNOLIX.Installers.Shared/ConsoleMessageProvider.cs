/*
 * Writes only the message to the console and always answers OK, so Yes/No prompts never get Yes.
 */
using System;
using System.Windows;

namespace ZALNOLIX.Installers.Shared
{
    public class ConsoleMessageProvider: IDialogProvider
    {
        public MessageBoxResult Show(string message, string caption, MessageBoxButton buttons, MessageBoxImage errorType)
        {
            Console.WriteLine(message);
            return MessageBoxResult.OK;
        }
    }
}
