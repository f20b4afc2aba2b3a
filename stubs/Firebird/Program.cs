// Stand-in for the Firebird 1.5 setup (Firebird.exe) inside the wizard's payload. It accepts
// /SILENT /DIR="<folder>" /NORESTART /NOCPL, creates the folder and registers the default
// instance there, which is what the installer's DetectFirebird looks for.
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Firebird
{
    class Program
    {
        const string DIR_ARG = "/DIR=";

        static int Main(string[] args)
        {
            var dirArg = args.FirstOrDefault(arg => arg.StartsWith(DIR_ARG, StringComparison.OrdinalIgnoreCase));
            if (dirArg == null)
            {
                Console.Error.WriteLine("Usage: Firebird.exe /SILENT /DIR=\"<folder>\" /NORESTART /NOCPL");
                return 1;
            }
            var dir = dirArg.Substring(DIR_ARG.Length).Trim('"');
            Directory.CreateDirectory(dir);
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Firebird Project\Firebird Server\Instances"))
            {
                key.SetValue("DefaultInstance", dir);
            }
            return 0;
        }
    }
}
