/*
 * Runs the installer's database custom actions against real Firebird database files. The
 * constructor unpacks the payload zip embedded in the wizard assembly into a temp folder, copies
 * its System.fdb and the main and demo ejdb.fdb into the database folder, and pairs a session with
 * InstallerCustomActions on a local engine. One test installs, then checks registrations,
 * fingerprints, backups, open connections and missing-file detection. The other installs, restores
 * the sample company and runs an added update script. Query reads one row back over a direct
 * localhost connection.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FirebirdSql.Data.FirebirdClient;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Win32;
using Xunit;
using ZALNOLIX.Installers.App.ViewModels;
using ZALNOLIX.Installers.Common.Business;
using ZALNOLIX.Installers.Common.Models;
using ZALNOLIX.Installers.Engine;
using ZALNOLIX.Installers.Engine.Models;

namespace ZALNOLIX.Installers.Tests
{
    /// <summary>
    /// The database steps on copies of the payload's own databases, on this machine's Firebird
    /// server. The engine is the test's own, since the real one makes backup folders only while
    /// Go runs.
    /// </summary>
    public class DatabaseTests : IDisposable
    {
        private readonly string _dir;
        private readonly CustomActionsConfig _config;
        private readonly InstallSession _session;
        private readonly InstallerCustomActions _actions;
        private readonly string _mainDb;
        private readonly string _sampleDb;

        public DatabaseTests()
        {
            // xUnit builds a new class instance for each test, so each test gets its own folder
            // and its own database copies.
            _dir = Path.Combine(Path.GetTempPath(), "DatabaseTests", Guid.NewGuid().ToString());
            _config = new CustomActionsConfig
            {
                TempPath = Path.Combine(_dir, "Temp"),
                ZALNOLIXPath = Path.Combine(_dir, "ZALNOLIX"),
                DatabasePath = Path.Combine(_dir, "ZALNOLIX", "Database")
            };
            _mainDb = Path.Combine(_config.DatabasePath, "ejdb.fdb");
            _sampleDb = Path.Combine(_config.DatabasePath, "Demo", "ejdb.fdb");

            // The payload as the wizard unpacks it, and its databases where applying puts them.
            using (var payload = typeof(StandardInstallerViewModel).Assembly.GetManifestResourceStream("ZALNOLIX.Installers.App.Data.ZALNOLIXNextGenInstall.zip"))
            {
                // Null filters extract every entry, overwriting anything present; the final two
                // flags restore entry dates and let the extractor close the resource stream.
                new FastZip().ExtractZip(payload, _config.TempPath, FastZip.Overwrite.Always, null, null, null, true, true);
            }
            // The system database and both company databases are copied; the Demo subfolder is
            // created first for the sample one.
            foreach (var database in new[] { "System.fdb", "ejdb.fdb", Path.Combine("Demo", "ejdb.fdb") })
            {
                var target = Path.Combine(_config.DatabasePath, database);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(Path.Combine(_config.TempPath, "ZALNOLIXNextGenDatabases", database), target);
            }
            _session = new InstallSession(_dir);
            _actions = new InstallerCustomActions(new TestEngine(_dir), _config);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        [Fact]
        public async Task FreshInstallRegistersAndFingerprintsBothCompanies()
        {
            await InstallDatabasesAsync();

            // The system database lists the main company first, then the sample one, both at their
            // full paths.
            var companies = await InstallUtil.GetDbRegListAsync(_config.DatabasePath);
            Assert.Equal(new[] { _mainDb, _sampleDb }, companies.Select(reg => reg.Location));
            Assert.Equal(new object[] { "400.1.0.0", Environment.MachineName }, Query(_sampleDb, "SELECT BUILD, MACHINE FROM INSTALL_INFO"));
            // Each database was backed up before it changed, and no connection stays attached.
            Assert.All(_session.ChangeLog, entry => Assert.True(File.Exists(entry.BackupPath)));
            Assert.True((await InstallUtil.CheckDbConnections(_config.DatabasePath)).Success);

            string problemFile;
            // Deleting a registered company's file flips the check to true and names that file in
            // problemFile.
            Assert.False(InstallUtil.SysDbContainsMissingDb(_config.DatabasePath, out problemFile));
            File.Delete(_sampleDb);
            Assert.True(InstallUtil.SysDbContainsMissingDb(_config.DatabasePath, out problemFile));
            Assert.Contains(_sampleDb, problemFile);
        }

        [Fact]
        public async Task UpdateRestoresTheSampleCompanyAndRunsTheScriptsOnEveryDatabase()
        {
            await InstallDatabasesAsync();
            // The script is added only after install, so only the update step can run it; it
            // creates an empty table.
            File.WriteAllText(Path.Combine(_config.TempPath, "ZALNOLIXNextGenDatabases", "Updates", "001.sql"), "CREATE TABLE SCRIPT_RAN (ID INTEGER);");

            Assert.True(await _actions.RestoreSampleCompanyDbAsync(_session));
            Assert.True(await _actions.UpdateDatabasesAsync(_session));

            // COUNT(*) comes back as a 64-bit integer, so 0L proves the script's table exists in
            // the main database.
            Assert.Equal(new object[] { "400.1.0.0", Environment.MachineName, 0L }, Query(_mainDb, "SELECT BUILD, MACHINE, (SELECT COUNT(*) FROM SCRIPT_RAN) FROM INSTALL_INFO"));
            // After the restore the sample company has the build but a null machine, and the
            // update script still reached it.
            Assert.Equal(new object[] { "400.1.0.0", DBNull.Value, 0L }, Query(_sampleDb, "SELECT BUILD, MACHINE, (SELECT COUNT(*) FROM SCRIPT_RAN) FROM INSTALL_INFO"));
        }

        /// <summary>
        /// The install's database actions, in the order OnConfigureEngine registers them.
        /// </summary>
        private async Task InstallDatabasesAsync()
        {
            Assert.True(await _actions.UpdateSysDbAsync(_session));
            Assert.True(await _actions.FingerprintMainDbAsync(_session));
            Assert.True(await _actions.FingerprintDemoDbAsync(_session));
        }

        /// <summary>
        /// The values of the query's first row.
        /// </summary>
        private static object[] Query(string database, string sql)
        {
            // Pooling is off, so closing the connection detaches from the database instead of
            // keeping it in a pool.
            var connectionString = new FbConnectionStringBuilder { DataSource = "localhost", Database = database, UserID = "SYSDBA", Password = "masterkey", Pooling = false }.ToString();
            using (var connection = new FbConnection(connectionString))
            {
                connection.Open();
                using (var command = new FbCommand(sql, connection))
                using (var reader = command.ExecuteReader())
                {
                    // Fails the test when the query returns no row.
                    Assert.True(reader.Read());
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    return row;
                }
            }
        }

        /// <summary>
        /// Creates each backup folder at once under the test folder with a new GUID name; its
        /// delete methods throw, so any call to them fails the test.
        /// </summary>
        private class TestEngine : IInstallEngine
        {
            private readonly string _dir;

            public TestEngine(string dir)
            {
                _dir = dir;
            }

            public string BackupDrive => Directory.GetDirectoryRoot(_dir);

            public string GenerateUniqueBackupDir(string baseDir = null)
            {
                return Directory.CreateDirectory(Path.Combine(_dir, "Backups", Guid.NewGuid().ToString())).FullName;
            }

            public string GenerateUpdLogBackupPath()
            {
                return Path.Combine(_dir, "DBUpdLog.txt");
            }

            public Task DeleteDirectoryAsync(string dir, bool writeToLog, bool addToChangeLog = true)
            {
                throw new NotSupportedException();
            }

            public void DeleteRegSubKeyTree(RegistryKey baseKey, string key, bool writeToLog)
            {
                throw new NotSupportedException();
            }
        }
    }
}
