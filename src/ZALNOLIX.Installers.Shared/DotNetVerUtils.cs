/*
 * Decides whether the installed .NET Framework 4.x is recent enough by reading its Release value
 * from the registry. If it is not, the user is asked whether to open the download page, and false
 * is returned whatever they answer. Check452OrLater shows a WPF message box directly, while
 * Check452OrLaterImproved asks through an IDialogProvider so that a console or other front end can
 * answer.
 */
using System.Diagnostics;
using System.Windows;
using Microsoft.Win32;

namespace ZALNOLIX.Installers.Shared
{
    public static class DotNetVerUtils
    {
        const string UPD_MSG = "This application requires Microsoft .NET framework version 4.5.2 or later.\r\n\r\n" +
                                    "Would you like to visit the .NET 4.5.2 download page now?";
        const string UPD_CAPTION = ".NET Upgrade Needed";
        const string DOTNET_452_DL_PAGE =
            "https://www.microsoft.com/en-us/download/details.aspx?id=42642";
        public static bool Check452OrLater()
        {
            int releaseKey;
            // Reads the 32-bit registry view whatever the process bitness.
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (RegistryKey ndpKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\"))
            {
                // A missing key or Release value counts as 0, which falls below the threshold and
                // triggers the prompt.
                if (ndpKey?.GetValue("Release") == null)
                    releaseKey = 0;
                else
                    releaseKey = (int) ndpKey.GetValue("Release");
            }

            // Values at or above 379893 pass without any prompt.
            if (releaseKey >= 379893)
                return true;
            
            // Must upgrade
            var result = MessageBox.Show(  UPD_MSG, UPD_CAPTION, MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if( result == MessageBoxResult.Yes )
                Process.Start(DOTNET_452_DL_PAGE);
            return false;
        }

        public static bool Check452OrLaterImproved(IDialogProvider dialogProvider )
        {

            int releaseKey;
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (RegistryKey ndpKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\"))
            {
                if (ndpKey?.GetValue("Release") == null)
                    releaseKey = 0;
                else
                    releaseKey = (int)ndpKey.GetValue("Release");
            }

            if (releaseKey >= 379893)
                return true;

            // Must upgrade
            var result = dialogProvider.Show(UPD_MSG, UPD_CAPTION, MessageBoxButton.YesNo, MessageBoxImage.Warning);
            // Only a Yes answer opens the page; with ConsoleMessageProvider, which always answers
            // OK, it never opens.
            if (result == MessageBoxResult.Yes)
                Process.Start(DOTNET_452_DL_PAGE);
            return false;

        }
    }
}
