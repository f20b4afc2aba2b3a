/*
 * Drives the installer wizard's view model without a window. It covers the command-line parser,
 * the change lists that an install and a pre-394.3 update build from the view model's
 * configuration, and the enabling of the forward command on the licence page. The view model is
 * built with PageKeys, which only records the last page key. GetInstallConfig reaches the view
 * model's private configuration builder by reflection. The tests that call InitPageInfoDict delete
 * the view model's temp folder in a finally block.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using GalaSoft.MvvmLight.Views;
using Xunit;
using ZALNOLIX.Installers.App.ViewModels;
using ZALNOLIX.Installers.Common.Business;
using ZALNOLIX.Installers.Common.Models;
using ZALNOLIX.Installers.Engine;
using ZALNOLIX.Installers.Engine.Models;

namespace ZALNOLIX.Installers.Tests
{
    /// <summary>
    /// The wizard's view model without its window: the navigation service is the test's own, since
    /// the real one drives a WPF frame.
    /// </summary>
    [Collection("Registry")]
    public class WizardTests
    {
        [Fact]
        public void CommandLineTakesTheBootstrappersArguments()
        {
            // The mixed-case /UnInstall still sets Uninstall, and the text after the equals sign
            // is kept whole, spaces included.
            var data = CommandLineParser.Parse(new[] { "/UnInstall", @"/bootstrapper=C:\My Temp\ZALNOLIX.Installers.Bootstrapper.exe" });

            Assert.True(data.Uninstall);
            Assert.Equal(@"C:\My Temp\ZALNOLIX.Installers.Bootstrapper.exe", data.BootstrapperPath);
            // An unrelated switch leaves Uninstall false.
            Assert.False(CommandLineParser.Parse(new[] { "/debug" }).Uninstall);
        }

        [Fact]
        public void InstallPlansThePayloadIntoTheChosenFolders()
        {
            var vm = new StandardInstallerViewModel(new PageKeys(), new CommandLineData());
            vm.InitPageInfoDict();
            try
            {
                Assert.False(vm.ShuttingDown);
                Assert.Equal(InstallPlan.Install, vm.Plan);
                Assert.Equal("InstallWelcomePage.xaml", vm.CurrentPage);
                Assert.Equal("This wizard will install ZALNOLIX Manufacturing (Build 400.1.0) on your computer", vm.Description);

                vm.ZALNOLIXPath = "/opt/zalnolix";
                var database = Path.Combine("/opt/zalnolix", "Database");
                // Setting the install folder moves the database path to its Database subfolder.
                Assert.Equal(database, vm.DatabasePath);

                var config = GetInstallConfig(vm);
                var changes = new InstallChangeListBuilder(vm.TempPath, config.RootPaths).BuildInstall(config);

                Assert.All(changes, change => Assert.Equal(InstallChangeType.Add, change.ChangeType));
                var files = changes.OfType<FileChange>().ToDictionary(change => change.TargetPath, change => change.SourcePath);
                // Files bound for the install folder itself are combined with an empty subfolder,
                // so their targets are built the same way here; the program file comes from its
                // staging folder under the temp path.
                Assert.Equal(Path.Combine(vm.TempPath, "ZALNOLIXNextGen", "ejsme.exe"), files[Path.Combine("/opt/zalnolix", "", "ejsme.exe")]);
                Assert.Contains(Path.Combine(database, "", "System.fdb"), files.Keys);
                Assert.Contains(Path.Combine(database, "Demo", "ejdb.fdb"), files.Keys);
                Assert.Contains(Path.Combine("/opt/zalnolix", @"CurrentSampleCo\Data", "ejdb.fdb"), files.Keys);
                // With no paper chosen, the Letter forms are staged, and a fresh install puts them
                // straight into Reports.
                Assert.Equal(Path.Combine(vm.TempPath, "ZALNOLIXNextGenReports", "CurrentLetter", "Invoice.rpt"), files[Path.Combine("/opt/zalnolix", "Reports", "Invoice.rpt")]);
                Assert.Equal(9, changes.OfType<ShortcutChange>().Count());
                var registry = changes.OfType<RegistryChange>().ToDictionary(change => change.RegistryEntry.RegPath.Name, change => change.RegistryEntry.Data);
                Assert.Equal("/opt/zalnolix", registry["AppPath"]);
                // The registry changes record the chosen folder and paper size as the AppPath and
                // PaperSize values that the install helpers read back.
                Assert.Equal("Letter", registry["PaperSize"]);
            }
            finally
            {
                // The temp folder exists once the view model is set up, so the test removes it
                // even when an assertion fails.
                Directory.Delete(vm.TempPath, true);
            }
        }

        [Fact]
        public void Pre394_3UpdateKeepsTheCustomersDatabasesAndFormsAndReplacesTheProgram()
        {
            var vm = new StandardInstallerViewModel(new PageKeys(), new CommandLineData());
            vm.InitPageInfoDict();
            try
            {
                vm.ZALNOLIXPath = "/opt/zalnolix";
                var config = GetInstallConfig(vm);

                // That install stored no configuration, so ApplyPlan compares the new one with itself.
                var changes = new InstallChangeListBuilder(vm.TempPath, config.RootPaths).BuildUpdate(config, config);

                // Every change is a Modify, since this update replaces what is already installed.
                Assert.All(changes, change => Assert.Equal(InstallChangeType.Modify, change.ChangeType));
                var files = changes.OfType<FileChange>().Select(change => change.TargetPath).ToList();
                Assert.Contains(Path.Combine("/opt/zalnolix", "", "ejsme.exe"), files);
                Assert.Contains(Path.Combine("/opt/zalnolix", @"CurrentSampleCo\Data", "ejdb.fdb"), files);
                // In this update the Letter forms go to Reports\CurrentLetter rather than Reports
                // itself, leaving the forms already in Reports alone. Nothing is planned under
                // Database, so the existing databases stay as they are.
                Assert.Contains(Path.Combine("/opt/zalnolix", @"Reports\CurrentLetter", "Invoice.rpt"), files);
                Assert.DoesNotContain(Path.Combine("/opt/zalnolix", "Reports", "Invoice.rpt"), files);
                Assert.DoesNotContain(files, file => file.StartsWith(Path.Combine("/opt/zalnolix", "Database")));
            }
            finally
            {
                Directory.Delete(vm.TempPath, true);
            }
        }

        [Fact]
        public void ForwardEnablesAsSoonAsTheLicenceIsAccepted()
        {
            var vm = new StandardInstallerViewModel(new PageKeys(), new CommandLineData());
            vm.CurrentPage = "LicensePage.xaml";
            var raised = 0;
            // Counts CanExecuteChanged raises to check that accepting the licence announces the
            // change exactly once.
            vm.ForwardCmd.CanExecuteChanged += (sender, e) => raised++;

            // Before the licence is accepted, the forward command is disabled on the licence page.
            Assert.False(vm.ForwardCmd.CanExecute(null));
            vm.License = SoftwareLicense.Accepted;

            Assert.Equal(1, raised);
            Assert.True(vm.ForwardCmd.CanExecute(null));
        }

        private static InstallConfiguration GetInstallConfig(StandardInstallerViewModel vm)
        {
            // Reflection reaches the private GetInstallConfig; if that method is renamed,
            // GetMethod returns null and the Invoke call throws.
            return (InstallConfiguration)typeof(StandardInstallerViewModel)
                .GetMethod("GetInstallConfig", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(vm, null);
        }

        /// <summary>
        /// Stands in for the navigation service: navigating only records the page key and ignores
        /// any parameter, and GoBack does nothing.
        /// </summary>
        private class PageKeys : INavigationService
        {
            public string CurrentPageKey { get; private set; }

            public void GoBack()
            {
            }

            public void NavigateTo(string pageKey)
            {
                CurrentPageKey = pageKey;
            }

            public void NavigateTo(string pageKey, object parameter)
            {
                CurrentPageKey = pageKey;
            }
        }
    }
}
