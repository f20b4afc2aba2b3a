/*
 * Finds the repository root by walking up from the test binaries' folder to the first folder
 * holding the solution file, and gives the stubs folder beneath it.
 */
using System;
using System.IO;

namespace ZALNOLIX.Installers.Tests
{
    /// <summary>
    /// Folders of the repository the tests run from.
    /// </summary>
    public static class TestPaths
    {
        public static string Root
        {
            get
            {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "ZALNOLIX.Installers.sln")))
                {
                    dir = dir.Parent;
                }
                return dir.FullName;
            }
        }

        public static string Stubs => Path.Combine(Root, "stubs");
    }
}
