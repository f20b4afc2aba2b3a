using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using ZALNOLIX.Installers.Common.Business;
using ZALNOLIX.Installers.Common.Models;
using ZALNOLIX.Installers.Engine;
using ZALNOLIX.Installers.Engine.Models;

namespace ZALNOLIX.Installers.Tests
{
    /// <summary>
    /// The custom actions as the wizard configures them, on a real engine.
    /// </summary>
    public class InstallerCustomActionsTests : IDisposable
    {
        private readonly string _dir;
        private readonly CustomActionsConfig _config;
        private readonly InstallEngine _engine;

        public InstallerCustomActionsTests()
        {
            _dir = Path.Combine(Path.GetTempPath(), "InstallerCustomActionsTests", Guid.NewGuid().ToString());
            _config = new CustomActionsConfig
            {
                Plan = InstallPlan.Update,
                TempPath = Path.Combine(_dir, "Temp"),
                ZALNOLIXPath = Path.Combine(_dir, "ZALNOLIX"),
                DatabasePath = Path.Combine(_dir, "ZALNOLIX", "Database"),
                Paper = PaperType.A4
            };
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

            Assert.Equal(140, await Charge(actions => actions.CalcRestoreSampleCompanyDbDiskReq));
            _config.UpdateForms = true;
            Assert.Equal(20, await Charge(actions => actions.CalcModifyFormsDiskReq));
            _config.UpdateForms = false;
            Assert.Equal(35, await Charge(actions => actions.CalcModifyFormsDiskReq));
            Assert.Equal(0, await Charge(actions => actions.CalcRemoveLegacyClientReqAsync));
        }

        private async Task<long> Charge(Func<InstallerCustomActions, Func<InstallSession, SystemSpaceReq, Task<bool>>> calc)
        {
            var req = new SystemSpaceReq();
            Assert.True(await calc(new InstallerCustomActions(_engine, _config))(_engine.Session, req));
            return req.GetDriveReq(Directory.GetDirectoryRoot(_dir));
        }

        private static void Write(string path, int size)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, new byte[size]);
        }
    }
}
