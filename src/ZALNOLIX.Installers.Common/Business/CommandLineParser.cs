using System;
using System.Collections.Generic;
using System.Linq;
using ZALNOLIX.Installers.Common.Models;

namespace ZALNOLIX.Installers.Common.Business
{
    /// <summary>
    /// Reads the arguments the bootstrapper passes to the installer.
    /// </summary>
    public static class CommandLineParser
    {
        const string CMD_ARG_BOOTSTRAPPER = "/bootstrapper=";
        const string CMD_ARG_UNINSTALL = "/uninstall";

        public static CommandLineData GetArgs()
        {
            return Parse(Environment.GetCommandLineArgs().Skip(1));
        }

        /// <summary>
        /// /uninstall matches in any case, as the bootstrapper matches it. The bootstrapper quotes
        /// an argument holding spaces whole, so the path arrives as one argument.
        /// </summary>
        public static CommandLineData Parse(IEnumerable<string> args)
        {
            var data = new CommandLineData();
            foreach (var arg in args)
            {
                if (string.Equals(arg, CMD_ARG_UNINSTALL, StringComparison.InvariantCultureIgnoreCase))
                {
                    data.Uninstall = true;
                }
                else if (arg.StartsWith(CMD_ARG_BOOTSTRAPPER, StringComparison.InvariantCultureIgnoreCase))
                {
                    data.BootstrapperPath = arg.Substring(CMD_ARG_BOOTSTRAPPER.Length);
                }
            }
            return data;
        }
    }
}
