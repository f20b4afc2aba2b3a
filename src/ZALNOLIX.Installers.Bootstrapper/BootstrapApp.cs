/*
 * Self-extracting bootstrapper. Run first checks the installed framework, then checks that the
 * temp drive can hold the embedded package plus a copy of this executable. It then creates a fresh
 * per-session temp folder, copies itself there (except for uninstall), extracts the embedded files
 * into its Installer subfolder and launches the installer with this process's arguments forwarded.
 * Sizing and extraction both read the same resource file list, so they agree on which files are
 * involved. Failures are reported through the supplied dialog provider and as negative return
 * codes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using ZALNOLIX.Installers.Shared;


namespace ZALNOLIX.Installers.Bootstrapper
{
    public static class BootstrapApp
    {
        /// <summary>
        /// Prefix of every embedded resource name; ResourceUtil appends "." and a file name to it.
        /// </summary>
        const string RESOURCE_NAMESPACE = "ZALNOLIX.Installers.Bootstrapper.Package";
        const string INSTALLER_FILENAME = "ZALNOLIX.Installers.App.exe";

        const string INSUFFICIENT_DISK_SPACE_MSG = "Insufficient disk space to extract the ZALNOLIX Manufacturing installion software";
        const string INSUFFICIENT_DISK_SPACE_CAPTION = "Insufficient Disk Space";
        const string BOOTSTRAPPER_VSHOST_FILENAME = "ZALNOLIX.Installers.Bootstrapper.vshost.exe";
        const string BOOTSTRAPPER_FILENAME = "ZALNOLIX.Installers.Bootstrapper.exe";

        // Installer command line argument(s)
        const string CMD_ARG_BOOTSTRAPPER = "/bootstrapper=";// pass bootstrapper path too istaller
        const string CMD_ARG_UNINSTALL = "/uninstall";
        const string CMD_ARG_DEBUG = "/debug";

        /// <summary>
        /// Builds the installer's command line from this process's arguments plus the bootstrapper
        /// copy path, quoting any argument that contains a space. For example, "/debug" and a path
        /// "C:\T x\B.exe" give /debug "/bootstrapper=C:\T x\B.exe". The installer is started
        /// without waiting for it, and 0 is returned.
        /// </summary>
        private static int ExecuteInstaller(string installerTempPath, string bootstrapperTempPath)
        {
            // GetArgList builds a new list on each call, so adding to it here does not change what
            // later calls see.
            var argList = GetArgList();

            string arg = "";

            if (bootstrapperTempPath != null)
            {
                argList.Add($"{CMD_ARG_BOOTSTRAPPER}{bootstrapperTempPath}");
            }

            foreach (string s in argList)
            {
                string quotedArg = s.Contains(" ") ? $"\"{s}\"" : s;
                arg = (string.IsNullOrEmpty(arg) ? quotedArg : arg + " " + quotedArg);
            }

            Process.Start(Path.Combine(installerTempPath, INSTALLER_FILENAME),arg);

            return 0;
        }

        /// <summary>
        /// Returns true only when free space on the temp path's drive exceeds the summed size of
        /// all embedded resources plus this executable, which CopyBootstrapper copies. For example,
        /// 40 MB of resources and a 10 MB executable need more than 50 MB free; exactly 50 MB
        /// returns false. A missing resource makes GetResourceSize throw rather than return a size.
        /// </summary>
        private static bool CheckDiskSpace(string tempPath)
        {
            var fileList = GetResourceFileList();

            long totalSize = fileList.Sum(file => ResourceUtil.GetResourceSize(RESOURCE_NAMESPACE, file));

            var fullPath = Process.GetCurrentProcess().MainModule.FileName;
            var info = new FileInfo(fullPath);

            totalSize += info.Length;

            // The session folder does not exist yet, so free space is read from the root of its
            // path instead.
            var tempRoot = Directory.GetDirectoryRoot(tempPath);

            var di = new DriveInfo(tempRoot);
            var diskSpace = di.AvailableFreeSpace;
            
            var diff = diskSpace - totalSize;
            return diff > 0;
        }

        private static void ExtractResources(string tempPath)
        {
            var fileList = GetResourceFileList();

            foreach (var file in fileList)
            {
                ResourceUtil.ExtractResource(tempPath, RESOURCE_NAMESPACE, file);
            }
        }


        /// <summary>
        /// Each name must match an embedded resource under RESOURCE_NAMESPACE, or sizing and
        /// extraction throw; a file added to the package must also be added here.
        /// </summary>
        private static IEnumerable<string> GetResourceFileList()
        {
          var fileNames = new List<string>
            {
                "Castle.Core.dll",
                "Castle.Windsor.dll",
                "CommonServiceLocator.dll",
                INSTALLER_FILENAME,
                INSTALLER_FILENAME + ".config",
                "ZALNOLIX.Installers.Cleanup.exe",
                "ZALNOLIX.Installers.Cleanup.exe.config",
                "ZALNOLIX.Installers.Engine.dll",
                "ZALNOLIX.Installers.Common.dll",
                "ZALNOLIXInstallerLib.dll",
                "FirebirdSql.Data.FirebirdClient.dll",
                "GalaSoft.MvvmLight.dll",
                "GalaSoft.MvvmLight.Extras.dll",
                "GalaSoft.MvvmLight.Platform.dll",
                "ICSharpCode.SharpZipLib.dll",
                "Interop.IWshRuntimeLibrary.dll",
                "Newtonsoft.Json.dll",
                "System.Buffers.dll",
                "System.Memory.dll",
                "System.Numerics.Vectors.dll",
                "System.Runtime.CompilerServices.Unsafe.dll",
                "System.Threading.Tasks.Extensions.dll",
                "System.Windows.Interactivity.dll"
            };
            return fileNames;
        }

        /// <summary>
        /// Return codes: 0 once the installer is launched, -2 for too little disk space, -3 when
        /// the framework check fails.
        /// </summary>
        public static int Run(IDialogProvider dialogProvider)
        {
            // Checked first, so a debugger can attach before any registry or disk work; the match
            // is exact and case-sensitive, unlike the uninstall check.
            if (GetArgList().Contains(CMD_ARG_DEBUG))
            {
                dialogProvider.Show("Attach debugger to bootsrapper then click OK ...", "Debug Mode",
                   MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            // Each call yields a new GUID folder, so the path is fetched once and reused for both
            // the copy and the extraction.
            var sessionTempPath = ResourceUtil.GetTempPath();
            var installerTempPath = Path.Combine(sessionTempPath, "Installer");
 
            if (DotNetVerUtils.Check452OrLaterImproved(dialogProvider))
            {
                if (CheckDiskSpace(sessionTempPath))
                {
                    // Must exist before CopyBootstrapper, since File.Copy does not create the
                    // destination folder; ExtractResource creates the Installer subfolder itself.
                    Directory.CreateDirectory(sessionTempPath);

                   // For uninstall no copy is made and no /bootstrapper argument is passed.
                   string bootstrapperTempPath = IsUninstall() ? null : CopyBootstrapper(sessionTempPath);

                    ExtractResources(installerTempPath);

                    return ExecuteInstaller(installerTempPath, bootstrapperTempPath);
                }
                dialogProvider.Show(INSUFFICIENT_DISK_SPACE_MSG, INSUFFICIENT_DISK_SPACE_CAPTION, MessageBoxButton.OK, MessageBoxImage.Error);
                return -2;
            }
            return -3;
        }

        public static List<string> GetArgList()
        {
            // The first element of GetCommandLineArgs is the program path, so it is skipped.
            var args = Environment.GetCommandLineArgs().Skip(1).ToList();
            return args;
        }

        private static bool IsUninstall()
        {
            var args = Environment.GetCommandLineArgs().Skip(1).ToList();
            
            // Case-insensitive exact match, so /UNINSTALL counts but /uninstall=x does not.
            return args.Any(arg => string.Equals(arg, CMD_ARG_UNINSTALL, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Copies the running executable into the session folder and returns the copy's path. When
        /// the Visual Studio hosting process is the running file, the real bootstrapper beside it
        /// is copied instead. File.Copy does not overwrite, which holds here because the folder is
        /// new.
        /// </summary>
        private static string CopyBootstrapper(string tempPath)
        {
            var fullPath = Process.GetCurrentProcess().MainModule.FileName;
            var info = new FileInfo(fullPath);

            var newPath = Path.Combine(tempPath, info.Name);
            if (info.Name == BOOTSTRAPPER_VSHOST_FILENAME)
            {
                string dir = Path.GetDirectoryName(fullPath);
                if (dir != null)
                {
                    fullPath = Path.Combine(dir, BOOTSTRAPPER_FILENAME);
                    newPath = Path.Combine(tempPath, BOOTSTRAPPER_FILENAME); 
                }
            }
            File.Copy(fullPath, newPath);
            return newPath;
        }
    }
}
