/*
 * Checks EngineUtil's registry hive mapping, directory and file sizing, recursive deletion and
 * short version text, along with how SystemSpaceReq sums space per drive name.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;
using ZALNOLIX.Installers.Engine;
using ZALNOLIX.Installers.Engine.Models;

namespace ZALNOLIX.Installers.Tests
{
    public class EngineUtilTests
    {
        [Fact]
        public void RegistryRootsMapBothWaysForTheTwoSupportedHives()
        {
            Assert.Equal(RegistryBaseKey.LocalMachine, EngineUtil.RegKeyToRegBaseKey(Registry.LocalMachine));
            Assert.Equal(RegistryBaseKey.CurrentUser, EngineUtil.RegKeyToRegBaseKey(Registry.CurrentUser));
            Assert.Same(Registry.CurrentUser, EngineUtil.RegBaseKeytoRegKey(RegistryBaseKey.CurrentUser));
            // The Users hive is unsupported and raises a plain Exception; Assert.Throws wants that
            // exact type.
            Assert.Throws<Exception>(() => EngineUtil.RegKeyToRegBaseKey(Registry.Users));
            // 7 lies outside the enum, so the reverse mapping throws ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => EngineUtil.RegBaseKeytoRegKey((RegistryBaseKey)7));
        }

        [Fact]
        public void SizesAddUpRecursivelyAndMissingPathsCountZero()
        {
            var dir = Path.Combine(Path.GetTempPath(), "EngineUtilTests", Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllBytes(Path.Combine(dir, "a"), new byte[100]);
            File.WriteAllBytes(Path.Combine(dir, "sub", "b"), new byte[50]);
            // The read-only file checks that DeleteDirectory still removes the whole tree.
            File.SetAttributes(Path.Combine(dir, "sub", "b"), FileAttributes.ReadOnly);

            // 100 bytes at the top plus 50 in sub give 150; missing paths count as 0 rather than
            // throwing.
            Assert.Equal(150, EngineUtil.GetDirectorySize(dir));
            Assert.Equal(0, EngineUtil.GetDirectorySize(Path.Combine(dir, "none")));
            Assert.Equal(0, EngineUtil.GetFileSize(Path.Combine(dir, "none")));

            EngineUtil.DeleteDirectory(dir);
            Assert.False(Directory.Exists(dir));
        }

        [Fact]
        public void ShortVersionLeavesOutTheFourthPart()
        {
            Assert.Equal("2.1.7", EngineUtil.GetShortVer(new VersionInfo { Major = 2, Minor = 1, Release = 7, Build = 9 }));
        }

        [Fact]
        public void SpaceRequirementsSumPerExactDriveName()
        {
            var req = new SystemSpaceReq();
            req.IncDrive(@"C:\", 100);
            req.IncDrive(@"C:\", 50);
            // Drive names are compared exactly, so c:\ gets its own total: 100 + 50 = 150 for C:\,
            // -20 for c:\ and 0 for an unseen drive, with drives listed in first-use order.
            req.IncDrive(@"c:\", -20);

            Assert.Equal(150, req.GetDriveReq(@"C:\"));
            Assert.Equal(-20, req.GetDriveReq(@"c:\"));
            Assert.Equal(0, req.GetDriveReq(@"D:\"));
            Assert.Equal(new[] { @"C:\", @"c:\" }, req.GetDrives());
        }
    }
}
