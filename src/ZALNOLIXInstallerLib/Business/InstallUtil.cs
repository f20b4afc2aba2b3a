/*
 * Answers the wizard's questions from three sources: values under the product key and the
 * machine's uninstall entries in the local-machine registry, file versions of the new and
 * installed main program, and the Firebird system and company databases. GetInstallInfo parses
 * both builds into VersionInfo, and GetCurrentInstallState turns them into one state by comparing
 * them through System.Version. GetInstallInfo also keeps the new build in a static field that
 * CheckDowngrade reads, so it must run before any downgrade check. Every database helper opens its
 * own unpooled connection through OpenDatabase and reads the company list from the system
 * database's company table.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Win32;
using ZALNOLIX.Installers.Common.Models;
using ZALNOLIX.Installers.Engine.Models;

namespace ZALNOLIX.Installers.Common.Business
{
    /// <summary>
    /// The wizard's checks and lookups: installed products, versions, settings and databases.
    /// </summary>
    public static class InstallUtil
    {
        /// <summary>
        /// Opened under the local-machine hive, it holds the AppPath and PaperSize values and is
        /// the key that AddPre394_3DirAndRegOwnership marks as owned.
        /// </summary>
        internal const string PRODUCT_KEY = @"SOFTWARE\Dorbezo Software Ltd\Dorbezo SME\2003";
        /// <summary>
        /// Each subkey is one installed program; IsUninstallEntryPresent scans them by their
        /// DisplayName value.
        /// </summary>
        internal const string UNINSTALL_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        internal const string DISPLAY_NAME_REGVALUENAME = "DisplayName";
        internal const string INSTALL_EXE = "ejsme.exe";
        private const string APP_PATH_REGVALUENAME = "AppPath";
        private const string PAPER_SIZE_REGVALUENAME = "PaperSize";
        /// <summary>
        /// A text file in the install folder whose trimmed contents are the database folder.
        /// </summary>
        internal const string DB_PATH_FILE = "DBPath.txt";
        /// <summary>
        /// Installed builds below this one are reported as TooOld.
        /// </summary>
        private const string MIN_UPDATE_VERSION = "380.0.0.0";
        /// <summary>
        /// Installed builds at or above the minimum but below this one are reported as Pre394_3.
        /// </summary>
        private const string PRE_394_3_VERSION = "394.3.0.0";

        #region Databases
        /// <summary>
        /// The system database in the database folder, whose company table lists each company
        /// database's name and file location.
        /// </summary>
        internal const string SYS_DB_FILE = "System.fdb";
        internal const string COMPANY_TABLE = "COMPANIES";
        internal const string COMPANY_NAME_COLUMN = "NAME";
        internal const string COMPANY_LOCATION_COLUMN = "LOCATION";
        internal const string INFO_TABLE = "INSTALL_INFO";
        internal const string INFO_BUILD_COLUMN = "BUILD";
        internal const string INFO_MACHINE_COLUMN = "MACHINE";
        private const string DB_USER = "SYSDBA";
        private const string DB_PASSWORD = "masterkey";
        #endregion

        /// <summary>
        /// The new build, kept by GetInstallInfo for the downgrade check.
        /// </summary>
        private static VersionInfo _newVersion;

        public static bool IsProcessRunning(string name)
        {
            // The current process is left out, so a running installer that shares the name does
            // not count itself.
            var currentId = Process.GetCurrentProcess().Id;
            return Process.GetProcessesByName(name).Any(process => process.Id != currentId);
        }

        public static bool IsObsoleteZALNOLIXInstalled()
        {
            // Either of the two older display names counts as the obsolete product.
            return IsUninstallEntryPresent("ZALNOLIX Manufacturing (NextGen)") || IsUninstallEntryPresent("Dorbezo SME");
        }

        public static bool IsClientInstalled()
        {
            return IsUninstallEntryPresent("ZALNOLIX Client");
        }

        public static bool IsBetaClientInstalled()
        {
            return IsUninstallEntryPresent("ZALNOLIX Client (Beta)");
        }

        public static bool IsBetaZALNOLIXInstalled()
        {
            return IsUninstallEntryPresent("ZALNOLIX Manufacturing (Beta)");
        }

        /// <summary>
        /// AppPath of the product key, or null when the product is not installed.
        /// </summary>
        public static string GetInstallPath()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(PRODUCT_KEY))
            {
                // A missing key and a value that is not a string both give null.
                return key?.GetValue(APP_PATH_REGVALUENAME) as string;
            }
        }

        public static string GetFileVersion(string path)
        {
            return FileVersionInfo.GetVersionInfo(path).FileVersion;
        }

        /// <summary>
        /// For example, "394.3.1.7" gives 394, 3, 1 and 7. Missing parts are 0.
        /// </summary>
        public static VersionInfo GetZALNOLIXVersion(string fileVersion)
        {
            // Appending four zeros pads short versions: "394.3" becomes 394, 3, 0, 0, 0, 0, of
            // which the first four are used, and parts beyond the fourth are ignored; a part that
            // is not an integer makes int.Parse throw.
            var parts = fileVersion.Split('.').Select(int.Parse).Concat(new int[4]).ToArray();
            return new VersionInfo { Major = parts[0], Minor = parts[1], Release = parts[2], Build = parts[3] };
        }

        /// <summary>
        /// The installed build is read from the main program in the registered install folder.
        /// </summary>
        public static InstallInfo GetInstallInfo(string newExePath)
        {
            var info = new InstallInfo
            {
                NewVer = GetZALNOLIXVersion(GetFileVersion(newExePath)),
                MinUpdateVer = GetZALNOLIXVersion(MIN_UPDATE_VERSION)
            };
            var installPath = GetInstallPath();
            // Without a registered folder or main program, InstalledVer stays null and
            // GetCurrentInstallState reports NotInstalled.
            var installedExe = installPath == null ? null : Path.Combine(installPath, INSTALL_EXE);
            if (installedExe != null && File.Exists(installedExe))
            {
                info.InstalledVer = GetZALNOLIXVersion(GetFileVersion(installedExe));
            }
            // Replaced on every call; CheckDowngrade compares database builds with this value.
            _newVersion = info.NewVer;
            return info;
        }

        public static CurrentInstallState GetCurrentInstallState(InstallInfo info)
        {
            if (info.InstalledVer == null)
            {
                return CurrentInstallState.NotInstalled;
            }
            var compared = Compare(info.InstalledVer, info.NewVer);
            if (compared == 0)
            {
                return CurrentInstallState.Same;
            }
            if (compared > 0)
            {
                return CurrentInstallState.Newer;
            }
            if (Compare(info.InstalledVer, info.MinUpdateVer) < 0)
            {
                return CurrentInstallState.TooOld;
            }
            return Compare(info.InstalledVer, GetZALNOLIXVersion(PRE_394_3_VERSION)) < 0 ? CurrentInstallState.Pre394_3 : CurrentInstallState.Older;
        }

        /// <summary>
        /// A rooted path with valid characters; otherwise a message naming the path and false.
        /// </summary>
        public static bool ValidatePath(string path, string name)
        {
            // "C:\Apps" passes; "Apps" is not rooted and is refused, as is an empty or blank
            // entry.
            if (!string.IsNullOrWhiteSpace(path) && path.IndexOfAny(Path.GetInvalidPathChars()) < 0 && Path.IsPathRooted(path))
            {
                return true;
            }
            MessageBox.Show($"Please enter a valid {name} installation path.", "Invalid Path", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        public static string GetDatabasePathFromInstall(string installPath)
        {
            // Trim drops the trailing line break; a missing file makes ReadAllText throw.
            return File.ReadAllText(Path.Combine(installPath, DB_PATH_FILE)).Trim();
        }

        /// <summary>
        /// The PaperSize value of the product key; Letter when it is absent.
        /// </summary>
        public static PaperType GetPaperSizeSetting()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(PRODUCT_KEY))
            {
                PaperType paper;
                // Without a key or value, the string is null, TryParse fails and Letter is
                // returned; the match is case-sensitive, so "letter" also falls back.
                return Enum.TryParse(key?.GetValue(PAPER_SIZE_REGVALUENAME) as string, out paper) ? paper : PaperType.Letter;
            }
        }

        /// <summary>
        /// An older installer made the install folder and the product key; owning them lets a
        /// later uninstall remove them. Folders are owned upper-cased, as the engine stores them.
        /// </summary>
        public static void AddPre394_3DirAndRegOwnership(InstallConfiguration config, string installPath)
        {
            // List.Contains compares exactly, so the path is upper-cased to match the form already
            // stored.
            var dir = installPath.ToUpperInvariant();
            if (!config.OwnedDirectories.Contains(dir))
            {
                config.OwnedDirectories.Add(dir);
            }
            // A key is matched by base and exact path, so repeated calls add nothing.
            if (!config.OwnedRegistryKeys.Any(key => key.BaseKey == RegistryBaseKey.LocalMachine && key.Key == PRODUCT_KEY))
            {
                config.OwnedRegistryKeys.Add(new InstallRegKey { BaseKey = RegistryBaseKey.LocalMachine, Key = PRODUCT_KEY });
            }
        }

        public static Task<List<DbReg>> GetDbRegListAsync(string databasePath)
        {
            // Runs the blocking query on a thread-pool thread and hands back its list.
            return Task.Run(() => GetDbRegList(databasePath));
        }

        public static bool SysDbContainsMissingDb(string databasePath, out string problemFile)
        {
            // Only the first registration whose file is absent is reported, in list order.
            var missing = GetDbRegList(databasePath).FirstOrDefault(reg => !File.Exists(reg.Location));
            problemFile = missing == null ? null : $"The company database '{missing.Name}' registered at {missing.Location} cannot be found. Correct or remove its registration, then run this installation again.";
            return missing != null;
        }

        /// <summary>
        /// Fails when the database's build is newer than the new build.
        /// </summary>
        public static OperationResult CheckDowngrade(string location, bool showMessage)
        {
            // ExecuteScalar gives the first column of the first row, or null when the table is
            // empty.
            string build;
            using (var connection = OpenDatabase(location))
            using (var command = new FbCommand($"SELECT {INFO_BUILD_COLUMN} FROM {INFO_TABLE}", connection))
            {
                build = command.ExecuteScalar() as string;
            }
            if (string.IsNullOrEmpty(build) || Compare(GetZALNOLIXVersion(build), _newVersion) <= 0)
            {
                return new OperationResult(true);
            }
            var message = $"The database {location} is on build {build}, which is newer than this update. The update will now be cancelled.";
            if (showMessage)
            {
                MessageBox.Show(message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // The message is returned whether or not it was shown, so callers can pass it on.
            return new OperationResult(false, message);
        }

        /// <summary>
        /// Fails, naming the file, when the system database or a registered one has users attached.
        /// </summary>
        public static Task<OperationResult> CheckDbConnections(string databasePath)
        {
            return Task.Run(() =>
            {
                // The system database is checked first, then each registered company file, and the
                // check stops at the first one in use.
                var files = new[] { Path.Combine(databasePath, SYS_DB_FILE) }.Concat(GetDbRegList(databasePath).Select(reg => reg.Location));
                foreach (var file in files)
                {
                    // Each connection is disposed before the next file is opened.
                    using (var connection = OpenDatabase(file))
                    {
                        // This check's own connection is one of the attached users.
                        if (new FbDatabaseInfo(connection).GetActiveUsers().Count > 1)
                        {
                            return new OperationResult(false, $"The database {file} is in use. Close ZALNOLIX Manufacturing on every computer, then try again.");
                        }
                    }
                }
                return new OperationResult(true);
            });
        }

        /// <summary>
        /// The caller owns the open connection and must dispose it; Open throws when the server or
        /// file cannot be reached.
        /// </summary>
        internal static FbConnection OpenDatabase(string file)
        {
            var connection = new FbConnection(new FbConnectionStringBuilder
            {
                DataSource = "localhost",
                Database = file,
                UserID = DB_USER,
                Password = DB_PASSWORD,
                // A pooled connection keeps the file attached after Close, and the server holds an
                // attached file exclusively on Windows, so the run could not back it up.
                Pooling = false
            }.ToString());
            connection.Open();
            return connection;
        }

        internal static List<DbReg> GetDbRegList(string databasePath)
        {
            var list = new List<DbReg>();
            // Reads every row of the company table in the order the server returns them.
            using (var connection = OpenDatabase(Path.Combine(databasePath, SYS_DB_FILE)))
            using (var command = new FbCommand($"SELECT {COMPANY_NAME_COLUMN}, {COMPANY_LOCATION_COLUMN} FROM {COMPANY_TABLE}", connection))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    list.Add(new DbReg { Name = reader.GetString(0), Location = reader.GetString(1) });
                }
            }
            return list;
        }

        private static int Compare(VersionInfo first, VersionInfo second)
        {
            // Both sides must be non-null, which for the new build means GetInstallInfo has run.
            return new Version(first.Major, first.Minor, first.Release, first.Build)
                .CompareTo(new Version(second.Major, second.Minor, second.Release, second.Build));
        }

        private static bool IsUninstallEntryPresent(string displayName)
        {
            using (var uninstallKey = Registry.LocalMachine.OpenSubKey(UNINSTALL_KEY))
            {
                // A missing uninstall key means no entry; otherwise any subkey with a matching
                // name is enough.
                return uninstallKey != null && uninstallKey.GetSubKeyNames().Any(name =>
                {
                    using (var entry = uninstallKey.OpenSubKey(name))
                    {
                        // A subkey that cannot be opened, or that has no string DisplayName, gives
                        // null and does not match; the comparison is exact and case-sensitive.
                        return entry?.GetValue(DISPLAY_NAME_REGVALUENAME) as string == displayName;
                    }
                });
            }
        }
    }
}
