/*
 * Checks that the bootstrapper's private static ExtractResources unpacks exactly the wizard's
 * build output, with .pdb files left out, byte for byte into a fresh temp folder. It also checks
 * that the wizard view model's private GetTempFileList names the same files. Both methods are
 * reached through reflection, and the temp folder is deleted even when an assertion fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using GalaSoft.MvvmLight.Views;
using Xunit;
using ZALNOLIX.Installers.App.ViewModels;
using ZALNOLIX.Installers.Bootstrapper;
using ZALNOLIX.Installers.Common.Models;

namespace ZALNOLIX.Installers.Tests
{
    public class BootstrapperTests
    {
        [Fact]
        public void ExtractsTheWizardsBuildOutputItEmbeds()
        {
            // BaseDirectory ends in a separator, so it is trimmed first; for a test folder ending
            // in bin/Debug/ this yields Debug, which picks the wizard's bin folder of the same
            // configuration.
            var configuration = Path.GetFileName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            var wizardDir = Path.Combine(TestPaths.Root, "src", "ZALNOLIX.Installers.App", "bin", configuration);
            var needed = Directory.GetFiles(wizardDir).Where(file => Path.GetExtension(file) != ".pdb").Select(Path.GetFileName).OrderBy(name => name);
            var tempPath = Path.Combine(Path.GetTempPath(), "BootstrapperTests", Guid.NewGuid().ToString());
            try
            {
                typeof(BootstrapApp).GetMethod("ExtractResources", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { tempPath });

                // Names are sorted on both sides, so the comparison ignores the order the file
                // system returns them in.
                Assert.Equal(needed, Directory.GetFiles(tempPath).Select(Path.GetFileName).OrderBy(name => name));
                Assert.All(needed, name => Assert.Equal(File.ReadAllBytes(Path.Combine(wizardDir, name)), File.ReadAllBytes(Path.Combine(tempPath, name))));
            }
            finally
            {
                Directory.Delete(tempPath, true);
            }

            // The wizard hands the same files to the cleanup program.
            var vm = new StandardInstallerViewModel(null as INavigationService, new CommandLineData());
            var tempFiles = (List<string>)typeof(StandardInstallerViewModel).GetMethod("GetTempFileList", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(vm, null);
            Assert.Equal(needed, tempFiles.OrderBy(name => name));
        }
    }
}
