/*
 * Implements the product-specific install, update and removal steps that an install engine calls.
 * These steps cover the shared BDE runtime and its aliases, the Firebird databases (registration,
 * build stamps and update scripts), report forms, old uninstall entries and scheduled backup
 * tasks. Action methods run their work on a Task and route registry writes and file writes through
 * private helpers. Those helpers add a ChangeLogEntry to the session before changing anything.
 * Directory and key-tree deletions are handed to the IInstallEngine instead. Each action's Calc
 * partner sizes the same work beforehand from the same paths and flags, so the estimate and the
 * action look at the same files. All paths derive from CustomActionsConfig: payload under
 * TempPath, databases under DatabasePath, product files under ZALNOLIXPath.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Isql;
using Microsoft.Win32;
using ZALNOLIX.Installers.Common.Models;
using ZALNOLIX.Installers.Engine;
using ZALNOLIX.Installers.Engine.Models;

namespace ZALNOLIX.Installers.Common.Business
{
    /// <summary>
    /// The ZALNOLIX-specific steps the engine runs before and after applying. Every change an
    /// action makes is recorded in the session's change log first, so a failed run reverts it;
    /// a file is copied to a backup folder before it is changed or removed. The Calc methods add
    /// the bytes an action needs to the drive that will hold them.
    /// </summary>
    public class InstallerCustomActions
    {
        private const string FIREBIRD_KEY = @"SOFTWARE\Firebird Project\Firebird Server\Instances";
        private const string FIREBIRD_INSTANCE_REGVALUENAME = "DefaultInstance";
        private const string BDE_KEY = @"SOFTWARE\Borland\Database Engine";
        private const string BDE_SETTINGS_KEY = BDE_KEY + @"\Settings\SYSTEM\INIT";
        /// <summary>
        /// Ends in a backslash so an alias name can be appended directly, giving a subkey such as
        /// ...\DATABASES\ZALNOLIX.
        /// </summary>
        private const string BDE_ALIASES_KEY = BDE_KEY + @"\Settings\DATABASES\";
        private const string BDE_CONFIG_FILE = "IDAPI32.CFG";
        /// <summary>
        /// The value name here is the full BDE folder path, and its data is the number of installed
        /// products that use that folder.
        /// </summary>
        private const string SHARED_DLLS_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\SharedDLLs";
        private const string INSTALLCONFIG_REGVALUENAME = "InstallConfig";
        private const string MAIN_ALIAS = "ZALNOLIX";
        private const string SAMPLE_ALIAS = "ZALNOLIXSample";
        private const string COMPANY_DB_FILE = "ejdb.fdb";
        /// <summary>
        /// Matched case-insensitively against the start of each task name after its leading
        /// backslashes are stripped.
        /// </summary>
        private const string SCHEDULED_BACKUP_PREFIX = "ZALNOLIX Backup";

        private readonly IInstallEngine _engine;
        private readonly CustomActionsConfig _config;

        public InstallerCustomActions(IInstallEngine engine, CustomActionsConfig config)
        {
            _engine = engine;
            _config = config;
        }

        #region Firebird

        public Task<bool> DetectFirebird()
        {
            // A missing key makes OpenSubKey return null, and the null-conditional then yields
            // false rather than throwing.
            using (var key = Registry.LocalMachine.OpenSubKey(FIREBIRD_KEY))
            {
                return Task.FromResult(key?.GetValue(FIREBIRD_INSTANCE_REGVALUENAME) != null);
            }
        }

        public Task<bool> CalcFirebirdDiskReq(InstallSession session, SystemSpaceReq req)
        {
            // Only the size of the Firebird installer file is charged, to the drive root of the
            // Firebird folder; for example, C:\Program Files\Firebird charges C:\.
            req.IncDrive(Directory.GetDirectoryRoot(_config.FirebirdPath), EngineUtil.GetFileSize(PayloadPath("SupportFiles", "Firebird.exe")));
            return Task.FromResult(true);
        }

        #endregion

        #region BDE

        public Task<bool> InstallBdeAsync(InstallSession session)
        {
            return Task.Run(() =>
            {
                // With overwrite set, every payload BDE file replaces any existing copy, and each
                // replaced file is first backed up by CopyFile. The files are copied before the
                // registry is pointed at the folder.
                CopyDirectory(session, PayloadPath("SupportFiles", "BDE"), BdeDir, true);
                SetRegValue(session, BDE_KEY, "DLLPATH", BdeDir);
                SetRegValue(session, BDE_KEY, "CONFIGFILE01", Path.Combine(BdeDir, BDE_CONFIG_FILE));
                return true;
            });
        }

        public Task<bool> CalcBdeDiskReq(InstallSession session, SystemSpaceReq req)
        {
            // Uses the same overwrite flag as InstallBdeAsync so every payload file is counted on
            // the target drive, plus any existing target file on the backup drive.
            ChargeDirectoryCopy(req, PayloadPath("SupportFiles", "BDE"), BdeDir, true);
            return Task.FromResult(true);
        }

        /// <summary>
        /// The product's databases are shared, so the BDE must share local tables.
        /// </summary>
        public Task<bool> UpdateBdeSettingsAsync(InstallSession session)
        {
            return Task.Run(() =>
            {
                // Stored as the string "TRUE", since SetRegValue writes a .NET string as a string
                // value.
                SetRegValue(session, BDE_SETTINGS_KEY, "LOCAL SHARE", "TRUE");
                return true;
            });
        }

        /// <summary>
        /// Counts this product as one more user of the shared BDE folder.
        /// </summary>
        public Task<bool> UpdateBDEUninstallInfoAsync(InstallSession session)
        {
            return Task.Run(() =>
            {
                // A missing count reads as 0, so a first install writes 1, and an existing 2
                // becomes 3. The value is an int, so it is written as a DWORD, and SetRegValue
                // keeps the old count for a revert.
                SetRegValue(session, SHARED_DLLS_KEY, BdeDir, GetBdeUseCount() + 1);
                return true;
            });
        }

        /// <summary>
        /// Lowers the BDE's use count; the last user removes the BDE folder and its key.
        /// </summary>
        public Task<bool> UninstallBDEAsync(InstallSession session)
        {
            return Task.Run(async () =>
            {
                // With a count of 3, this writes 2 and removes nothing. A count of 1 gives 0, and
                // a missing value gives -1; both fall through to full removal.
                var count = GetBdeUseCount() - 1;
                if (count > 0)
                {
                    SetRegValue(session, SHARED_DLLS_KEY, BdeDir, count);
                    return true;
                }
                // The count value is removed first through DeleteRegValue, which logs it for
                // revert. The folder and key-tree deletions are left to the engine.
                DeleteRegValue(session, SHARED_DLLS_KEY, BdeDir);
                if (Directory.Exists(BdeDir))
                {
                    await _engine.DeleteDirectoryAsync(BdeDir, true);
                }
                // BDE_SETTINGS_KEY and BDE_ALIASES_KEY both lie under BDE_KEY, so this also drops
                // the LOCAL SHARE setting and every alias.
                _engine.DeleteRegSubKeyTree(Registry.LocalMachine, BDE_KEY, true);
                return true;
            });
        }

        public Task<bool> CalcUninstallBDEDiskReq(InstallSession session, SystemSpaceReq req)
        {
            // Uses the same threshold as UninstallBDEAsync: a count of 1 or less means the folder
            // will be deleted, so its whole size is charged to the backup drive.
            if (GetBdeUseCount() <= 1)
            {
                req.IncDrive(_engine.BackupDrive, EngineUtil.GetDirectorySize(BdeDir));
            }
            return Task.FromResult(true);
        }

        #endregion

        #region Install folder and aliases

        public Task<bool> CreateDbPathFileAsync(InstallSession session)
        {
            return Task.Run(() =>
            {
                // The file holds the database folder path as plain text. RecordFileChange runs
                // before the write, so a revert either restores the old file or deletes the new
                // one.
                var path = Path.Combine(_config.ZALNOLIXPath, InstallUtil.DB_PATH_FILE);
                RecordFileChange(session, path);
                session.Log($"Writing {path}");
                // WriteAllText replaces the whole file and throws if the product folder does not
                // exist yet.
                File.WriteAllText(path, _config.DatabasePath);
                return true;
            });
        }

        public Task<bool> CreateMainCompanyAliasAsync(InstallSession session)
        {
            // The main alias targets ejdb.fdb directly in DatabasePath; the sample alias targets
            // the same file name in its Demo subfolder.
            return CreateAliasAsync(session, MAIN_ALIAS, MainDb);
        }

        public Task<bool> CreateSampleCompanyAliasAsync(InstallSession session)
        {
            return CreateAliasAsync(session, SAMPLE_ALIAS, SampleDb);
        }

        public Task<bool> RemoveMainCompanyAliasAsync(InstallSession session)
        {
            // The session is not used here; the engine's DeleteRegSubKeyTree is given the whole
            // alias key.
            return RemoveAliasAsync(MAIN_ALIAS);
        }

        public Task<bool> RemoveSampleCompanyAliasAsync(InstallSession session)
        {
            return RemoveAliasAsync(SAMPLE_ALIAS);
        }

        #endregion

        #region Databases

        /// <summary>
        /// Registers the main and sample databases in the system database.
        /// </summary>
        public Task<bool> UpdateSysDbAsync(InstallSession session)
        {
            return Task.Run(() =>
            {
                var sysDb = Path.Combine(_config.DatabasePath, InstallUtil.SYS_DB_FILE);
                // The whole system database file is copied aside before the connection opens, so
                // the inserted rows can be undone by restoring the file.
                RecordFileChange(session, sysDb);
                using (var connection = InstallUtil.OpenDatabase(sysDb))
                {
                    // Each call inserts new rows; nothing here checks for a company that is
                    // already registered.
                    Register(connection, "Main Company", MainDb);
                    Register(connection, "Sample Company", SampleDb);
                }
                return true;
            });
        }

        public Task<bool> CalcUpdateSysDbDiskReq(InstallSession session, SystemSpaceReq req)
        {
            // The size of the payload's system database is taken as the estimate for the backup
            // copy RecordFileChange makes.
            req.IncDrive(_engine.BackupDrive, EngineUtil.GetFileSize(PayloadPath("ZALNOLIXNextGenDatabases", InstallUtil.SYS_DB_FILE)));
            return Task.FromResult(true);
        }

        public Task<bool> FingerprintMainDbAsync(InstallSession session)
        {
            return FingerprintAsync(session, MainDb);
        }

        public Task<bool> FingerprintDemoDbAsync(InstallSession session)
        {
            return FingerprintAsync(session, SampleDb);
        }

        /// <summary>
        /// Runs the payload's update scripts, in name order, on each registered database, then
        /// records the new build in it.
        /// </summary>
        public Task<bool> UpdateDatabasesAsync(InstallSession session)
        {
            return Task.Run(() =>
            {
                // One log for the whole run. Each script is appended with its database before it
                // executes, so the last line names the script that was running if one fails.
                var logPath = _engine.GenerateUpdLogBackupPath();
                session.Log($"Database update log: {logPath}");
                // The order is ordinal and ignores case, so 0100.sql runs before 0200.sql, but
                // 10.sql runs before 9.sql because '1' sorts before '9'.
                var scripts = Directory.GetFiles(PayloadPath("ZALNOLIXNextGenDatabases", "Updates"), "*.sql")
                    .OrderBy(script => script, StringComparer.OrdinalIgnoreCase).ToList();
                foreach (var reg in InstallUtil.GetDbRegList(_config.DatabasePath))
                {
                    // Each registered database is backed up in full before any script touches it,
                    // since scripts change it in place.
                    RecordFileChange(session, reg.Location);
                    using (var connection = InstallUtil.OpenDatabase(reg.Location))
                    {
                        foreach (var script in scripts)
                        {
                            File.AppendAllText(logPath, $"{reg.Location}: {Path.GetFileName(script)}\r\n");
                            // FbScript splits the text into separate statements, and
                            // FbBatchExecution runs them on the already open connection. Any
                            // exception leaves the Task and stops the remaining scripts and
                            // databases.
                            var fbScript = new FbScript(File.ReadAllText(script));
                            fbScript.Parse();
                            var batch = new FbBatchExecution(connection);
                            batch.AppendSqlStatements(fbScript);
                            batch.Execute();
                        }
                        // The build is stamped only after every script has run on this database.
                        // With no WHERE clause, every row of the info table gets the new build.
                        ExecuteNonQuery(connection, $"UPDATE {InstallUtil.INFO_TABLE} SET {InstallUtil.INFO_BUILD_COLUMN} = @build", "@build", NewBuild);
                    }
                }
                return true;
            });
        }

        public Task<bool> CalcUpdateDatabasesDiskReq(InstallSession session, SystemSpaceReq req)
        {
            foreach (var reg in InstallUtil.GetDbRegList(_config.DatabasePath))
            {
                // Mirrors UpdateDatabasesAsync: each registered database is copied whole to the
                // backup drive, so its full size is charged.
                req.IncDrive(_engine.BackupDrive, EngineUtil.GetFileSize(reg.Location));
            }
            return Task.FromResult(true);
        }

        /// <summary>
        /// The payload's sample database replaces the registered sample company.
        /// </summary>
        public Task<bool> RestoreSampleCompanyDbAsync(InstallSession session)
        {
            return Task.Run(() =>
            {
                // CopyFile creates the Demo folder if it is missing and backs up the existing
                // sample database before overwriting it.
                CopyFile(session, PayloadPath("ZALNOLIXNextGenDatabases", "Demo", COMPANY_DB_FILE), SampleDb);
                return true;
            });
        }

        public Task<bool> CalcRestoreSampleCompanyDbDiskReq(InstallSession session, SystemSpaceReq req)
        {
            ChargeCopy(req, PayloadPath("ZALNOLIXNextGenDatabases", "Demo", COMPANY_DB_FILE), SampleDb);
            return Task.FromResult(true);
        }

        #endregion

        #region Update

        /// <summary>
        /// The older installer's own uninstall entry (one without the engine's stored
        /// configuration) is removed, so one entry remains.
        /// </summary>
        public Task<bool> MigratePre394_3Async(InstallSession session)
        {
            return Task.Run(() =>
            {
                string[] oldEntries;
                using (var uninstallKey = Registry.LocalMachine.OpenSubKey(InstallUtil.UNINSTALL_KEY))
                {
                    // The matching names are collected into an array first, so enumeration
                    // finishes and the key is closed before any subkey is deleted.
                    oldEntries = uninstallKey == null ? new string[0] : uninstallKey.GetSubKeyNames().Where(name =>
                    {
                        using (var entry = uninstallKey.OpenSubKey(name))
                        {
                            // If the subkey cannot be opened, the null display name fails the
                            // exact, case-sensitive comparison, and the && stops before
                            // entry.GetValue is reached.
                            return entry?.GetValue(InstallUtil.DISPLAY_NAME_REGVALUENAME) as string == "ZALNOLIX Manufacturing"
                                   && entry.GetValue(INSTALLCONFIG_REGVALUENAME) == null;
                        }
                    }).ToArray();
                }
                foreach (var name in oldEntries)
                {
                    _engine.DeleteRegSubKeyTree(Registry.LocalMachine, InstallUtil.UNINSTALL_KEY + @"\" + name, true);
                }
                return true;
            });
        }

        public Task<bool> CalcMigratePre394_3DiskReq(InstallSession session, SystemSpaceReq req)
        {
            // Only registry values change, which take no disk space worth counting.
            return Task.FromResult(true);
        }

        /// <summary>
        /// Restoring replaces the forms in Reports with the paper size's defaults; updating only
        /// adds the forms Reports lacks.
        /// </summary>
        public Task<bool> ModifyFormsAsync(InstallSession session)
        {
            return Task.Run(() =>
            {
                // With UpdateForms true, overwrite is false and only missing forms are copied;
                // with it false, every form is replaced. A Letter paper type picks CurrentLetter,
                // and any other value picks CurrentA4.
                CopyDirectory(session, DefaultFormsDir, ReportsDir, !_config.UpdateForms);
                return true;
            });
        }

        public Task<bool> CalcModifyFormsDiskReq(InstallSession session, SystemSpaceReq req)
        {
            // Uses the same negated flag so the estimate covers exactly the files ModifyFormsAsync
            // will copy.
            ChargeDirectoryCopy(req, DefaultFormsDir, ReportsDir, !_config.UpdateForms);
            return Task.FromResult(true);
        }

        public Task<bool> RemoveLegacyClientAsync(InstallSession session)
        {
            return Task.Run(async () =>
            {
                if (Directory.Exists(LegacyClientDir))
                {
                    await _engine.DeleteDirectoryAsync(LegacyClientDir, true);
                }
                return true;
            });
        }

        public Task<bool> CalcRemoveLegacyClientReqAsync(InstallSession session, SystemSpaceReq req)
        {
            // The whole client folder is charged to the backup drive, matching the directory the
            // action deletes.
            req.IncDrive(_engine.BackupDrive, EngineUtil.GetDirectorySize(LegacyClientDir));
            return Task.FromResult(true);
        }

        #endregion

        #region Remove

        /// <summary>
        /// Deletes the Backup Manager's scheduled tasks. Each one is exported first, so a revert
        /// creates it again.
        /// </summary>
        public Task<bool> RemovedScheduledBackupsAsync(InstallSession session)
        {
            return Task.Run(() =>
            {
                // CSV without a header puts the quoted task name in the first column. For example,
                // a line starting "\ZALNOLIX Backup Daily", becomes \ZALNOLIX Backup Daily, which
                // passes the prefix test. The name keeps its backslash for the later commands, and
                // Distinct keeps each task once if it is listed on several lines.
                var names = RunSchtasks("/Query /FO CSV /NH").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(line => line.Split(',')[0].Trim('"'))
                    .Where(name => name.TrimStart('\\').StartsWith(SCHEDULED_BACKUP_PREFIX, StringComparison.OrdinalIgnoreCase))
                    .Distinct().ToList();
                foreach (var name in names)
                {
                    // GetTempFileName creates an empty file, which the XML export then overwrites.
                    // The file is kept for the revert closure.
                    var exportPath = Path.GetTempFileName();
                    File.WriteAllText(exportPath, RunSchtasks($"/Query /TN \"{name}\" /XML"));
                    // The revert entry is logged before the delete. It captures name and
                    // exportPath and recreates the task from the exported XML.
                    session.ChangeLog.Add(new ChangeLogEntry
                    {
                        Type = ChangeLogEntryType.Custom,
                        OriginatingCustomAction = $"Delete scheduled task {name}",
                        CustomRevertFunction = revertSession => Task.Run(() =>
                        {
                            RunSchtasks($"/Create /TN \"{name}\" /XML \"{exportPath}\"");
                            return true;
                        })
                    });
                    session.Log($"Deleting scheduled task {name}");
                    // /F skips the confirmation prompt; a failing delete throws from RunSchtasks
                    // and ends the action.
                    RunSchtasks($"/Delete /TN \"{name}\" /F");
                }
                return true;
            });
        }

        #endregion

        #region Private members

        /// <summary>
        /// This folder path is also the value name under SharedDLLs that holds the BDE use count.
        /// </summary>
        private string BdeDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86), "Borland Shared", "BDE");
        private string MainDb => Path.Combine(_config.DatabasePath, COMPANY_DB_FILE);
        private string SampleDb => Path.Combine(_config.DatabasePath, "Demo", COMPANY_DB_FILE);
        private string ReportsDir => Path.Combine(_config.ZALNOLIXPath, "Reports");
        private string DefaultFormsDir => PayloadPath("ZALNOLIXNextGenReports", _config.Paper == PaperType.Letter ? "CurrentLetter" : "CurrentA4");
        private string LegacyClientDir => Path.Combine(_config.ZALNOLIXPath, "Client");
        /// <summary>
        /// Read on each access, from the file version of the payload's installer executable.
        /// </summary>
        private string NewBuild => InstallUtil.GetFileVersion(PayloadPath("ZALNOLIXNextGen", InstallUtil.INSTALL_EXE));

        private string PayloadPath(params string[] parts)
        {
            // Prepends TempPath to the parts; for example, TempPath C:\Tmp with ("SupportFiles",
            // "BDE") gives C:\Tmp\SupportFiles\BDE.
            return Path.Combine(new[] { _config.TempPath }.Concat(parts).ToArray());
        }

        private int GetBdeUseCount()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(SHARED_DLLS_KEY))
            {
                // A DWORD comes back as an int. A missing key, a missing value or a value of
                // another type becomes null through "as int?", and then becomes 0.
                return key?.GetValue(BdeDir) as int? ?? 0;
            }
        }

        private Task<bool> CreateAliasAsync(InstallSession session, string alias, string database)
        {
            return Task.Run(() =>
            {
                // Both values go through SetRegValue, which creates the alias key if needed and
                // logs each value for revert.
                SetRegValue(session, BDE_ALIASES_KEY + alias, "TYPE", "INTRBASE");
                SetRegValue(session, BDE_ALIASES_KEY + alias, "SERVER NAME", database);
                return true;
            });
        }

        private Task<bool> RemoveAliasAsync(string alias)
        {
            return Task.Run(() =>
            {
                _engine.DeleteRegSubKeyTree(Registry.LocalMachine, BDE_ALIASES_KEY + alias, true);
                return true;
            });
        }

        private Task<bool> FingerprintAsync(InstallSession session, string database)
        {
            return Task.Run(() =>
            {
                RecordFileChange(session, database);
                using (var connection = InstallUtil.OpenDatabase(database))
                {
                    // With no WHERE clause, every row of the info table gets the build and this
                    // machine's name.
                    ExecuteNonQuery(connection, $"UPDATE {InstallUtil.INFO_TABLE} SET {InstallUtil.INFO_BUILD_COLUMN} = @build, {InstallUtil.INFO_MACHINE_COLUMN} = @machine",
                        "@build", NewBuild, "@machine", Environment.MachineName);
                }
                return true;
            });
        }

        private static void Register(FbConnection connection, string name, string location)
        {
            ExecuteNonQuery(connection, $"INSERT INTO {InstallUtil.COMPANY_TABLE} ({InstallUtil.COMPANY_NAME_COLUMN}, {InstallUtil.COMPANY_LOCATION_COLUMN}) VALUES (@name, @location)",
                "@name", name, "@location", location);
        }

        /// <summary>
        /// Parameters come as name, value pairs.
        /// </summary>
        private static void ExecuteNonQuery(FbConnection connection, string sql, params object[] parameters)
        {
            using (var command = new FbCommand(sql, connection))
            {
                // Reads the list two at a time; for example, ("@build", "1.0") adds the single
                // parameter @build with the value 1.0.
                for (var i = 0; i < parameters.Length; i += 2)
                {
                    command.Parameters.AddWithValue((string)parameters[i], parameters[i + 1]);
                }
                command.ExecuteNonQuery();
            }
        }

        private static string RunSchtasks(string args)
        {
            // Standard output is redirected so the caller gets the command's text; no console
            // window is shown.
            var startInfo = new ProcessStartInfo("schtasks", args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
            using (var process = Process.Start(startInfo))
            {
                // Output is read to the end before WaitForExit, so a full output pipe cannot block
                // the child while this thread waits for it.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // A non-zero exit discards the output and throws, which fails the calling action.
                if (process.ExitCode != 0)
                {
                    throw new Exception($"schtasks {args} exited with code {process.ExitCode}");
                }
                return output;
            }
        }

        /// <summary>
        /// Records the undo of a value about to be set: removing it, or writing its old data back.
        /// A key that does not exist yet is created and recorded too.
        /// </summary>
        private static void SetRegValue(InstallSession session, string key, string name, object value)
        {
            var baseKey = Registry.LocalMachine;
            var regKey = baseKey.OpenSubKey(key, true);
            if (regKey == null)
            {
                // A key created here is logged as CreateRegKey before any value entry, so the
                // revert knows the key is new.
                regKey = baseKey.CreateSubKey(key);
                session.ChangeLog.Add(new ChangeLogEntry { Type = ChangeLogEntryType.CreateRegKey, BaseKey = baseKey, SubKey = key });
            }
            using (regKey)
            {
                // The old value's kind is kept with its data, so a revert can write it back with
                // the same type, for example a DWORD count as a DWORD.
                var oldValue = regKey.GetValue(name);
                session.ChangeLog.Add(new ChangeLogEntry
                {
                    Type = oldValue == null ? ChangeLogEntryType.CreateRegValue : ChangeLogEntryType.ModifyRegValue,
                    BaseKey = baseKey,
                    SubKey = key,
                    RegValueName = name,
                    RegValueData = oldValue,
                    RegValueKind = oldValue == null ? RegistryValueKind.Unknown : regKey.GetValueKind(name)
                });
                session.Log($"Setting registry value {name} at {regKey.Name}");
                // SetValue picks the kind from the .NET type: a string becomes a string value and
                // an int becomes a DWORD.
                regKey.SetValue(name, value);
            }
        }

        private static void DeleteRegValue(InstallSession session, string key, string name)
        {
            using (var regKey = Registry.LocalMachine.OpenSubKey(key, true))
            {
                // A missing key or value returns without logging anything, so the method can be
                // called whether or not the value exists.
                var oldValue = regKey?.GetValue(name);
                if (oldValue == null)
                {
                    return;
                }
                session.ChangeLog.Add(new ChangeLogEntry
                {
                    Type = ChangeLogEntryType.RemoveRegValue,
                    BaseKey = Registry.LocalMachine,
                    SubKey = key,
                    RegValueName = name,
                    RegValueData = oldValue,
                    RegValueKind = regKey.GetValueKind(name)
                });
                session.Log($"Deleting registry value {name} at {regKey.Name}");
                regKey.DeleteValue(name);
            }
        }

        /// <summary>
        /// Before a file is written: an existing one is copied to a new backup folder, so the
        /// revert copies it back; a new one is deleted by the revert.
        /// </summary>
        private void RecordFileChange(InstallSession session, string path)
        {
            if (!File.Exists(path))
            {
                session.ChangeLog.Add(new ChangeLogEntry { Type = ChangeLogEntryType.CreateFile, Path = path });
                return;
            }
            // Each call gets a new backup folder, so two files with the same name never overwrite
            // each other's backup, and the copy keeps the original file name.
            var backupPath = Path.Combine(_engine.GenerateUniqueBackupDir(), Path.GetFileName(path));
            session.Log($"Backing up {path} to {backupPath}");
            File.Copy(path, backupPath);
            session.ChangeLog.Add(new ChangeLogEntry { Type = ChangeLogEntryType.ModifiyFile, Path = path, BackupPath = backupPath });
        }

        private static void CreateDirectory(InstallSession session, string dir)
        {
            // The recursion stops at the first existing folder or at the root, whose parent is
            // null.
            if (dir == null || Directory.Exists(dir))
            {
                return;
            }
            // Parents are created top down and each created folder is logged. For example, if
            // C:\Data exists, then C:\Data\Demo\Sub logs Demo and then Sub.
            CreateDirectory(session, Path.GetDirectoryName(dir));
            session.Log($"Creating directory {dir}");
            Directory.CreateDirectory(dir);
            session.ChangeLog.Add(new ChangeLogEntry { Type = ChangeLogEntryType.CreateDirectory, Path = dir });
        }

        private void CopyFile(InstallSession session, string source, string target)
        {
            // The order is: folder first, then the backup of any existing target, then the
            // overwriting copy.
            CreateDirectory(session, Path.GetDirectoryName(target));
            RecordFileChange(session, target);
            session.Log($"Copying file {source} to {target}");
            File.Copy(source, target, true);
        }

        /// <summary>
        /// Copies every file below source to the same place below target; without overwrite only
        /// the files target lacks.
        /// </summary>
        private void CopyDirectory(InstallSession session, string source, string target, bool overwrite)
        {
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                // Cuts the source path and its separator, so source C:\T\BDE and file
                // C:\T\BDE\Lang\x.dll give Lang\x.dll. This assumes source has no trailing
                // separator.
                var targetFile = Path.Combine(target, file.Substring(source.Length + 1));
                if (overwrite || !File.Exists(targetFile))
                {
                    CopyFile(session, file, targetFile);
                }
            }
        }

        /// <summary>
        /// The target's drive holds the new file, and the backup drive a copy of the one it
        /// replaces.
        /// </summary>
        private void ChargeCopy(SystemSpaceReq req, string source, string target)
        {
            // The new file's full size is charged to the target's drive root even when it replaces
            // an existing file; the existing file's size goes to the backup drive.
            req.IncDrive(Directory.GetDirectoryRoot(target), EngineUtil.GetFileSize(source));
            req.IncDrive(_engine.BackupDrive, EngineUtil.GetFileSize(target));
        }

        private void ChargeDirectoryCopy(SystemSpaceReq req, string source, string target, bool overwrite)
        {
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                // Selects files the same way CopyDirectory does, so the estimate counts the same
                // files the copy will write.
                var targetFile = Path.Combine(target, file.Substring(source.Length + 1));
                if (overwrite || !File.Exists(targetFile))
                {
                    ChargeCopy(req, file, targetFile);
                }
            }
        }

        #endregion
    }
}
