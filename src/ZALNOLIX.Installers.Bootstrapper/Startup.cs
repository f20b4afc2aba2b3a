/*
 * Process entry point on a single-threaded apartment thread, as WPF requires; it creates an App
 * and returns its Run result as the exit code.
 */
using System;
using System.Runtime.InteropServices;
using ZALNOLIX.Installers.Shared;

namespace ZALNOLIX.Installers.Bootstrapper
{
    public static class Startup
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool FreeConsole();

        [STAThread]
        public static int Main(string[] args)
        {
            var app = new App();
            return app.Run();
        }

        static void OnConsoleComplete()
        {
        }

    }
}
