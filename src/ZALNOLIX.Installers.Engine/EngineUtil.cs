/*
 * Static helpers used by the install engine. They convert between the registry root keys and the
 * RegistryBaseKey enum, and measure file and directory sizes, where missing paths count as 0. They
 * also start external processes and wait for them, logging failures to an InstallSession, and
 * delete directory trees that contain read-only files. Each helper stands alone and shares no
 * state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ZALNOLIX.Installers.Engine.Models;
using Microsoft.Win32;

namespace ZALNOLIX.Installers.Engine
{
    public class EngineUtil
    {
        /// <summary>
        /// Compares by reference against the static Registry.LocalMachine and Registry.CurrentUser
        /// instances, so any other root, such as Registry.ClassesRoot, throws.
        /// </summary>
        public static RegistryBaseKey RegKeyToRegBaseKey(RegistryKey key)
        {
            if (key == Registry.LocalMachine)
            {
                return RegistryBaseKey.LocalMachine;
            }
            if (key == Registry.CurrentUser)
            {
                return RegistryBaseKey.CurrentUser;
            }
            throw new Exception("RegKeyToRegBaseKey given unsupported key: " + key.Name);
        }

        /// <summary>
        /// Reverse of RegKeyToRegBaseKey; enum values other than the two supported roots throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static RegistryKey RegBaseKeytoRegKey(RegistryBaseKey baseKey)
        {
            switch (baseKey)
            {
                case RegistryBaseKey.LocalMachine:
                    return Registry.LocalMachine;
                case RegistryBaseKey.CurrentUser:
                    return Registry.CurrentUser;
                default:
                    throw new ArgumentOutOfRangeException("baseKey", baseKey, null);
            }
        }

        /// <summary>
        /// A missing file yields 0 instead of throwing, which lets size totals skip paths that do
        /// not exist.
        /// </summary>
        public static long GetFileSize(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return 0L;
            }
            var fileInfo = new FileInfo(filePath);
            return fileInfo.Length;
        }

        /// <summary>
        /// Sums the sizes of files at this level and recurses into each subdirectory. For example,
        /// a folder holding a 10-byte file and a subfolder with a 5-byte file gives 15. A missing
        /// directory gives 0.
        /// </summary>
        public static long GetDirectorySize(string searchDirectory)
        {
            if (!Directory.Exists(searchDirectory))
            {
                return 0L;
            }
            var files = Directory.EnumerateFiles(searchDirectory);
            var filesSize = files.Sum(filePath => GetFileSize(filePath));
            var directories = Directory.EnumerateDirectories(searchDirectory);
            var directoriesSize = directories.Sum(dir => GetDirectorySize(dir));
            return filesSize + directoriesSize;
        }

        /// <summary>
        /// Returns true only when the process starts and exits with code 0. A null process, a
        /// nonzero exit code or any exception is logged to the session and gives false.
        /// </summary>
        public static bool StartProcessAndWait(InstallSession session, string filename, string args, bool noWindow = false)
        {
            // The runas verb only takes effect under shell execute, so when noWindow is true the
            // process starts without an elevation request.
            var startInfo = new ProcessStartInfo
            {
                FileName = filename,
                Arguments = args,
                Verb = "runas",
                UseShellExecute = !noWindow,
                CreateNoWindow = noWindow
            };
            try
            {
                using (var process = Process.Start(startInfo))
                {
                    // Process.Start can return null under shell execute when no new process is
                    // started.
                    if (process == null)
                    {
                        session.Error("Process was null");
                        return false;
                    }
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        session.Error(string.Format("Process exited with code {0}", process.ExitCode));
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                session.Error(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs the blocking start-and-wait on a task-pool task so the caller can await it instead
        /// of blocking.
        /// </summary>
        public static async Task<bool> StartProcessAndWaitAsync(InstallSession session, string filename, string args, bool noWindow = false)
        {
            return await Task.Factory.StartNew(() => StartProcessAndWait(session, filename, args, noWindow));
        }

        /// <summary>
        /// Joins the three version parts with dots, for example 2, 5 and 10 give "2.5.10".
        /// </summary>
        public static string GetShortVer(VersionInfo info)
        {
            return info.Major + "." + info.Minor + "." + info.Release;
        }

        public static void DeleteDirectory(string dir)
        {
            var directoryInfo = new DirectoryInfo(dir);
            var files = directoryInfo.GetFiles("*.*");
            foreach (var file in files)
            {
                var filePath = file.FullName;
                // Read-only files are made writable before deletion because File.Delete refuses to
                // remove them.
                if (File.Exists(filePath))
                {
                    var attributes = File.GetAttributes(filePath);
                    if (attributes.HasFlag(FileAttributes.ReadOnly))
                    {
                        attributes &= ~FileAttributes.ReadOnly;
                        File.SetAttributes(filePath, attributes);
                    }
                    File.Delete(filePath);
                }
            }
            // Recursion clears read-only files in every nested level before the final recursive
            // Directory.Delete removes the emptied tree.
            foreach (var subDirectory in directoryInfo.GetDirectories())
            {
                DeleteDirectory(subDirectory.FullName);
            }
            Directory.Delete(dir, true);
        }
    }
}
