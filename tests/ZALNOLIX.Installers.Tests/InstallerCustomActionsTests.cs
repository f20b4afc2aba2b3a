/*
 * Runs the wizard's custom actions and the engine's file helpers against a real InstallEngine in a
 * throwaway temp folder. It checks their effects on disk and in the registry, and the undo entries
 * they leave in the session's change log. Each test gets its own folder from the constructor, and
 * Dispose deletes it. The disk requirement tests go through Charge. Actions that back files up or
 * touch the registry first need StartEngine to put the engine into its started state.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;
using ZALNOLIX.Installers.Common.Business;
using ZALNOLIX.Installers.Common.Models;
using ZALNOLIX.Installers.Engine;
using ZALNOLIX.Installers.Engine.Models;

namespace ZALNOLIX.Installers.Tests
{
    /// <summary>
    /// The custom actions as the wizard configures them, and the engine helpers they call, on a
    /// real engine.
    /// </summary>
    [Collection("Registry")]
    public class InstallerCustomActionsTests : IDisposable
    {
        private readonly string _dir;
        private readonly CustomActionsConfig _config;
        private readonly InstallEngine _engine;

        public InstallerCustomActionsTests()
        {
            // A new GUID per instance gives each test its own folder, since xUnit builds a fresh
            // class instance for every test.
            _dir = Path.Combine(Path.GetTempPath(), "InstallerCustomActionsTests", Guid.NewGuid().ToString());
            _config = new CustomActionsConfig
            {
                Plan = InstallPlan.Update,
                TempPath = Path.Combine(_dir, "Temp"),
                ZALNOLIXPath = Path.Combine(_dir, "ZALNOLIX"),
                DatabasePath = Path.Combine(_dir, "ZALNOLIX", "Database"),
                Paper = PaperType.A4
            };
            // Only the install folder exists up front; each test writes the rest of its files
            // through Write.
            Directory.CreateDirectory(_config.ZALNOLIXPath);
            _engine = new InstallEngine("{InstallerCustomActionsTests}", "ZALNOLIXTests", null, _config.TempPath, "");
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        [Fact]
        public async Task DbPathFileIsWrittenWithItsUndoAndReadBack()
        {
            var actions = new InstallerCustomActions(_engine, _config);

            Assert.True(await actions.CreateDbPathFileAsync(_engine.Session));

            // GetDatabasePathFromInstall reads back the DBPath.txt the action just wrote, and the
            // log's last entry is the CreateFile record that lets the engine undo that write.
            Assert.Equal(_config.DatabasePath, InstallUtil.GetDatabasePathFromInstall(_config.ZALNOLIXPath));
            var entry = _engine.Session.ChangeLog.Last();
            Assert.Equal(ChangeLogEntryType.CreateFile, entry.Type);
            Assert.Equal(Path.Combine(_config.ZALNOLIXPath, "DBPath.txt"), entry.Path);
        }

        [Fact]
        public async Task DiskRequirementsChargeNewFilesAndTheBackupsOfReplacedOnes()
        {
            Write(Path.Combine(_config.TempPath, "ZALNOLIXNextGenDatabases", "Demo", "ejdb.fdb"), 100);
            Write(Path.Combine(_config.DatabasePath, "Demo", "ejdb.fdb"), 40);
            Write(Path.Combine(_config.TempPath, "ZALNOLIXNextGenReports", "CurrentA4", "a.rpt"), 10);
            Write(Path.Combine(_config.TempPath, "ZALNOLIXNextGenReports", "CurrentA4", "b.rpt"), 20);
            Write(Path.Combine(_config.ZALNOLIXPath, "Reports", "a.rpt"), 5);

            // 140 is the 100-byte staged sample database plus the 40-byte one already in place,
            // which is charged for its backup.
            Assert.Equal(140, await Charge(actions => actions.CalcRestoreSampleCompanyDbDiskReq));
            _config.UpdateForms = true;
            // The forms figure depends on UpdateForms: 20 with it set and 35 without, which equals
            // the two staged forms (10 and 20) plus the 5-byte form already in Reports.
            Assert.Equal(20, await Charge(actions => actions.CalcModifyFormsDiskReq));
            _config.UpdateForms = false;
            Assert.Equal(35, await Charge(actions => actions.CalcModifyFormsDiskReq));
            // No Client folder was written in this test, so removing the legacy client is charged
            // nothing.
            Assert.Equal(0, await Charge(actions => actions.CalcRemoveLegacyClientReqAsync));
        }

        [Fact]
        public async Task LegacyClientIsRemovedWithABackupOfEachFile()
        {
            var client = Path.Combine(_config.ZALNOLIXPath, "Client");
            Write(Path.Combine(client, "a.exe"), 10);
            Write(Path.Combine(client, "sub", "b.dll"), 20);
            Write(Path.Combine(client, "Thumbs.db"), 5);
            // The removal backs each file up, which needs the started engine and its backup
            // folder.
            StartEngine();

            Assert.True(await new InstallerCustomActions(_engine, _config).RemoveLegacyClientAsync(_engine.Session));

            Assert.False(Directory.Exists(client));
            var removed = _engine.Session.ChangeLog.Where(e => e.Type == ChangeLogEntryType.RemoveFile).ToList();
            // Only the two program files appear as RemoveFile entries, in this order; Thumbs.db is
            // absent from the log even though the whole folder is gone.
            Assert.Equal(new[] { "a.exe", "b.dll" }, removed.Select(e => Path.GetFileName(e.Path)));
            Assert.All(removed, e => Assert.True(File.Exists(e.BackupPath)));
        }

        [Fact]
        public async Task BdesLastUserRemovesItsKeyAndRecordsTheValuesOfEverySubkey()
        {
            const string BDE_KEY = @"SOFTWARE\Borland\Database Engine";
            var actions = new InstallerCustomActions(_engine, _config);
            StartEngine();
            try
            {
                // The alias is created first, so the key holds a database subkey whose values the
                // uninstall must log before it deletes the key.
                Assert.True(await actions.CreateMainCompanyAliasAsync(_engine.Session));
                Assert.True(await actions.UninstallBDEAsync(_engine.Session));

                Assert.Null(Registry.LocalMachine.OpenSubKey(BDE_KEY));
                // The subkey is compared ignoring case, matching how registry key names compare.
                Assert.Contains(_engine.Session.ChangeLog, e => e.Type == ChangeLogEntryType.RemoveRegValue &&
                    string.Equals(e.SubKey, BDE_KEY + @"\Settings\DATABASES\ZALNOLIX", StringComparison.OrdinalIgnoreCase) && e.RegValueName == "SERVER NAME");
            }
            finally
            {
                // This runs even after a failed assertion, so the engine key does not carry over
                // into other tests.
                Registry.LocalMachine.DeleteSubKeyTree(BDE_KEY, false);
            }
        }

        [Fact]
        public async Task FileMoveReplacesAReadOnlyTarget()
        {
            var source = Path.Combine(_dir, "new.txt");
            var target = Path.Combine(_dir, "old.txt");
            Write(source, 2);
            Write(target, 1);
            File.SetAttributes(target, FileAttributes.ReadOnly);
            StartEngine();

            // The target must end up holding the source's 2 bytes even though it was read-only.
            await _engine.FileMoveAsync(source, target, true);

            Assert.False(File.Exists(source));
            Assert.Equal(2, new FileInfo(target).Length);
        }

        /// <summary>
        /// Leaves the engine as Go and its backup stage do before a custom action runs: started,
        /// with its backup folder in the temp path. Go itself shows message boxes, which Mono
        /// cannot run.
        /// </summary>
        private void StartEngine()
        {
            // GetField returns null if these private field names change, and SetValue then throws
            // a NullReferenceException, so a rename in InstallEngine breaks these tests here.
            typeof(InstallEngine).GetField("_started", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(_engine, true);
            typeof(InstallEngine).GetField("_defaultBackupPath", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(_engine, Path.Combine(_config.TempPath, "BackupFiles"));
        }

        /// <summary>
        /// Runs one disk requirement calculation on fresh actions, asserts that it succeeded, and
        /// returns the bytes charged to the drive holding the test folder; every file in these
        /// tests lies under that folder, so that one drive carries the whole charge.
        /// </summary>
        private async Task<long> Charge(Func<InstallerCustomActions, Func<InstallSession, SystemSpaceReq, Task<bool>>> calc)
        {
            var req = new SystemSpaceReq();
            Assert.True(await calc(new InstallerCustomActions(_engine, _config))(_engine.Session, req));
            return req.GetDriveReq(Directory.GetDirectoryRoot(_dir));
        }

        private static void Write(string path, int size)
        {
            // Creates any missing parent folders first, so a test can write a deep path in one
            // call; the file holds size zero bytes.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, new byte[size]);
        }
    }
}
