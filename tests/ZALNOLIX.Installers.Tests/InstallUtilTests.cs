/*
 * Checks the static installer helpers. They parse four-part version strings and rank an installed
 * build against the new build and the oldest build that can be updated. They read the install path
 * and paper size from the product key, spot the client by the display name on its uninstall entry,
 * and register pre-394.3 ownership without duplicates. The registry tests write under
 * HKEY_LOCAL_MACHINE, so they need rights to it, and each deletes what it wrote in a finally block
 * so a failed assertion leaves no key behind for the next run.
 */
using System;
using Microsoft.Win32;
using Xunit;
using ZALNOLIX.Installers.Common.Business;
using ZALNOLIX.Installers.Common.Models;
using ZALNOLIX.Installers.Engine.Models;

namespace ZALNOLIX.Installers.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection run one after another, which keeps the classes that write
    /// the same registry keys from racing each other.
    /// </summary>
    [Collection("Registry")]
    public class InstallUtilTests
    {
        const string PRODUCT_KEY = @"SOFTWARE\Dorbezo Software Ltd\Dorbezo SME\2003";
        const string UNINSTALL_ENTRY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\InstallUtilTests";

        [Fact]
        public void VersionStringsHaveFourParts()
        {
            var version = InstallUtil.GetZALNOLIXVersion("394.3.1.7");
            Assert.Equal(new[] { 394, 3, 1, 7 }, new[] { version.Major, version.Minor, version.Release, version.Build });
            // A string with only two parts still parses, and the missing build becomes 0.
            Assert.Equal(0, InstallUtil.GetZALNOLIXVersion("394.3").Build);
        }

        [Theory]
        [InlineData(null, CurrentInstallState.NotInstalled)]
        [InlineData("400.1.0.0", CurrentInstallState.Same)]
        [InlineData("400.1.0.1", CurrentInstallState.Newer)]
        [InlineData("379.9.9.9", CurrentInstallState.TooOld)]
        [InlineData("380.0.0.0", CurrentInstallState.Pre394_3)]
        [InlineData("394.2.9.9", CurrentInstallState.Pre394_3)]
        [InlineData("394.3.0.0", CurrentInstallState.Older)]
        public void InstallStateComparesTheInstalledBuild(string installed, CurrentInstallState state)
        {
            var info = new InstallInfo
            {
                NewVer = InstallUtil.GetZALNOLIXVersion("400.1.0.0"),
                InstalledVer = installed == null ? null : InstallUtil.GetZALNOLIXVersion(installed),
                MinUpdateVer = InstallUtil.GetZALNOLIXVersion("380.0.0.0")
            };

            Assert.Equal(state, InstallUtil.GetCurrentInstallState(info));
        }

        [Fact]
        public void InstallPathAndPaperSizeAreReadFromTheProductKey()
        {
            try
            {
                // With no product key present, the path is null and the paper size falls back to
                // Letter.
                Assert.Null(InstallUtil.GetInstallPath());
                Assert.Equal(PaperType.Letter, InstallUtil.GetPaperSizeSetting());

                using (var key = Registry.LocalMachine.CreateSubKey(PRODUCT_KEY))
                {
                    key.SetValue("AppPath", @"C:\Apps\ZALNOLIX");
                    key.SetValue("PaperSize", PaperType.A4.ToString());
                }

                Assert.Equal(@"C:\Apps\ZALNOLIX", InstallUtil.GetInstallPath());
                Assert.Equal(PaperType.A4, InstallUtil.GetPaperSizeSetting());
            }
            finally
            {
                // Passing false stops DeleteSubKeyTree from throwing when the key was never
                // created.
                Registry.LocalMachine.DeleteSubKeyTree(PRODUCT_KEY, false);
            }
        }

        [Fact]
        public void UninstallEntriesAreFoundByDisplayName()
        {
            try
            {
                Assert.False(InstallUtil.IsClientInstalled());
                using (var key = Registry.LocalMachine.CreateSubKey(UNINSTALL_ENTRY))
                {
                    key.SetValue("DisplayName", "ZALNOLIX Client");
                }

                Assert.True(InstallUtil.IsClientInstalled());
                Assert.False(InstallUtil.IsBetaClientInstalled());
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(UNINSTALL_ENTRY, false);
            }
        }

        [Fact]
        public void Pre394_3OwnershipIsAddedOnce()
        {
            var config = new InstallConfiguration();

            InstallUtil.AddPre394_3DirAndRegOwnership(config, @"C:\Apps\Zalnolix");
            InstallUtil.AddPre394_3DirAndRegOwnership(config, @"C:\Apps\Zalnolix");

            // Both calls passed the same folder, which is stored once and in upper case, along
            // with a single key under the product key.
            Assert.Equal(new[] { @"C:\APPS\ZALNOLIX" }, config.OwnedDirectories);
            var key = Assert.Single(config.OwnedRegistryKeys);
            Assert.Equal(RegistryBaseKey.LocalMachine, key.BaseKey);
            Assert.Equal(PRODUCT_KEY, key.Key);
        }
    }
}
