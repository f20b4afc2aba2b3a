/*
 * Drives CustomDependencyInstall and EmbeddedExeInstall through each plan with fixed detection
 * results, counting how often the test's install and uninstall delegates run. Install counts and
 * succeeds, while Uninstall counts and fails, so an ExecuteAsync result of false shows the
 * uninstall path ran. Embedded setups use /bin/sh as the executable, so their arguments decide the
 * exit code. The session logs to a temp folder that Dispose deletes.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;
using ZALNOLIX.Installers.Engine;
using ZALNOLIX.Installers.Engine.Models;

namespace ZALNOLIX.Installers.Tests
{
    public class DependencyInstallTests : IDisposable
    {
        private readonly string _dir;
        private readonly InstallSession _session;
        /// <summary>
        /// Counts of delegate calls, shared by all installs built in one test.
        /// </summary>
        private int _installs;
        private int _uninstalls;

        public DependencyInstallTests()
        {
            _dir = Path.Combine(Path.GetTempPath(), "DependencyInstallTests", Guid.NewGuid().ToString());
            Directory.CreateDirectory(_dir);
            _session = new InstallSession(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        [Fact]
        public async Task CustomInstallRunsOnlyWhenNotDetectedAndRemovesOnlyWhenDetected()
        {
            // Not detected: install runs only for Install, not for Update, and Remove has nothing
            // to uninstall, so it succeeds without calling Uninstall.
            var absent = Custom(false);
            Assert.True(await absent.WillInstall(InstallPlan.Install));
            Assert.False(await absent.WillInstall(InstallPlan.Update));
            Assert.False(await absent.WillUninstall(InstallPlan.Remove));
            Assert.True(await absent.ExecuteAsync(InstallPlan.Install));
            Assert.True(await absent.ExecuteAsync(InstallPlan.Remove));
            Assert.Equal(1, _installs);
            Assert.Equal(0, _uninstalls);

            // Detected: Install and Update skip the setup and succeed, while Remove calls
            // Uninstall, whose false becomes the result.
            var present = Custom(true);
            Assert.False(await present.WillInstall(InstallPlan.Install));
            Assert.True(await present.WillUninstall(InstallPlan.Remove));
            Assert.True(await present.ExecuteAsync(InstallPlan.Install));
            Assert.True(await present.ExecuteAsync(InstallPlan.Update));
            Assert.False(await present.ExecuteAsync(InstallPlan.Remove));
            Assert.Equal(1, _installs);
            Assert.Equal(1, _uninstalls);
        }

        [Fact]
        public async Task CustomInstallTreatsAFailingDetectorAsAbsent()
        {
            // The detector throws; the install is then treated as absent, and the exception's
            // message goes to the session log.
            var install = new CustomDependencyInstall(_session, "Dep", Install, Uninstall, () => { throw new Exception("detect"); }, null);

            Assert.True(await install.WillInstall(InstallPlan.Install));
            Assert.True(await install.ExecuteAsync(InstallPlan.Remove));
            Assert.Equal(0, _uninstalls);
            Assert.Contains("detect", File.ReadAllText(_session.LogPath));
        }

        [Fact]
        public async Task EmbeddedExeRunsTheSetupAndFailsOnItsExitCode()
        {
            var marker = Path.Combine(_dir, "installed");
            // The marker file shows the shell actually ran; exit 3 yields false and a log line
            // carrying the code.
            var ok = Embedded($"-c \"touch '{marker}'\"", ExeInstallType.Install, false);
            var failing = Embedded("-c \"exit 3\"", ExeInstallType.Install, false);

            Assert.True(await ok.ExecuteAsync(InstallPlan.Install));
            Assert.True(File.Exists(marker));
            Assert.False(await failing.ExecuteAsync(InstallPlan.Install));
            Assert.Contains("Process exited with code 3", File.ReadAllText(_session.LogPath));
            // Detected as present, the failing setup is never run, so the result is true.
            Assert.True(await Embedded("-c \"exit 3\"", ExeInstallType.Install, true).ExecuteAsync(InstallPlan.Install));
        }

        [Fact]
        public async Task EmbeddedExeRemovesOnlyAnInstallRemoveType()
        {
            // An Install type is never removed, even when detected, and Remove still succeeds.
            var installOnly = Embedded("", ExeInstallType.Install, true);
            Assert.False(await installOnly.WillUninstall(InstallPlan.Remove));
            Assert.True(await installOnly.ExecuteAsync(InstallPlan.Remove));

            // InstallRemove is removable when detected; given no uninstall delegate, Remove
            // reports failure and the test's Uninstall is never called.
            var removable = new EmbeddedExeInstall(_session, "Setup", "/bin/sh", "", null, ExeInstallType.InstallRemove, () => Task.FromResult(true), null);
            Assert.True(await removable.WillUninstall(InstallPlan.Remove));
            Assert.False(await removable.ExecuteAsync(InstallPlan.Remove));
            Assert.Equal(0, _uninstalls);
        }

        private CustomDependencyInstall Custom(bool detected)
        {
            return new CustomDependencyInstall(_session, "Dep", Install, Uninstall, () => Task.FromResult(detected), null);
        }

        private EmbeddedExeInstall Embedded(string args, ExeInstallType type, bool detected)
        {
            return new EmbeddedExeInstall(_session, "Setup", "/bin/sh", args, Uninstall, type, () => Task.FromResult(detected), null);
        }

        private Task<bool> Install(InstallSession session)
        {
            _installs++;
            return Task.FromResult(true);
        }

        private Task<bool> Uninstall(InstallSession session)
        {
            _uninstalls++;
            return Task.FromResult(false);
        }
    }
}
